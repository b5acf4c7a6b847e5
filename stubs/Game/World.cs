/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the battle world that holds
 * every manager, its entrance, the global time scale and the game-wide tools, keys and counters.
 * Entering a save builds a new world at the chosen stage; each frame the world runs its clock,
 * orders and trip home by the running time, unless a menu has stopped it (IsPause).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameCore.Scripts;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>The live world and its managers.</summary>
public class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
{
    /// <summary>Orders and their action sources.</summary>
    public ActionManager _ActionManager = new();

    /// <summary>The characters and furniture.</summary>
    public AgentManager _AgentManager = new();

    /// <summary>The running behaviour trees (orders, sleeps).</summary>
    public BTEffectManager _BTEffectManager = new();

    /// <summary>Statistics the game gathers, such as crop states.</summary>
    public DataCollectionManager _DataCollectionManager = new();

    /// <summary>Emergencies and planned waves.</summary>
    public DynamicEventManager _DynamicEventManager = new();

    /// <summary>Expeditions.</summary>
    public ExploreManager _ExploreManager = new();

    /// <summary>The clock.</summary>
    public GameTimeManager _GameTimeManager = new();

    /// <summary>The phone's messages.</summary>
    public PhoneSMSManager _PhoneSMSManager = new();

    /// <summary>The house's power.</summary>
    public PowerManager _PowerManager = new();

    /// <summary>Trade drones.</summary>
    public StrangerTradeActiveManager _StrangerTradeActiveManager = new();

    /// <summary>Workbench jobs.</summary>
    public ToolTableManager _ToolTableManager = new();

    /// <summary>Zombie waves.</summary>
    public TowerWaveManager _TowerWaveManager = new();

    /// <summary>True while the world's logic is stopped, e.g. for a menu.</summary>
    public bool IsPause { get; set; }

    /// <summary>Stops the world's logic.</summary>
    public void OnPause() => IsPause = true;

    /// <summary>Starts the world's logic again.</summary>
    public void OnResume() => IsPause = false;

    /// <summary>The time of day a loaded save starts at: 08:00 on day 1.</summary>
    public const long StartSecond = 8 * 3600;

    /// <summary>The length of the countdown before the disaster: three days.</summary>
    public const int CountdownSeconds = 3 * 86400;

    /// <summary>Game seconds the trip home from an expedition takes.</summary>
    public const float TripHomeSeconds = 600f;

    /// <summary>Game seconds left of the trip home, while one runs.</summary>
    public float TripHomeLeft { get; private set; }

    /// <summary>A new world at the stage, with its leading role; the live one from now on.</summary>
    public static BattleLogicWorld Build(WorldStateType stage)
    {
        var world = new BattleLogicWorld();
        GameTimeManager time = world._GameTimeManager;
        time.WorldStateType = stage;
        time.TotalSeconds = StartSecond;
        if (stage == WorldStateType.Prologue) time.Timer = new CountDownTimer { StartTime = (int)StartSecond, Duration = CountdownSeconds };
        var role = new LeadingRole();
        role.AddAgentComponent(new AgentStateComponent());
        world._AgentManager.LeadingRole = role;
        world._ActionManager.Sources[role.InstanceId] = new ActionSource { Owner = role };
        time.IsGameStart = true;
        TimeManager.SetBattleTimeScale(time.BattleTimeScale);
        Set(world);
        return world;
    }

    /// <summary>The world's work for one frame of the given real seconds.</summary>
    public void Tick(float realSeconds)
    {
        GameTimeManager time = _GameTimeManager;
        time.UpdateIdleSlowdown();
        float units = IsPause ? 0f : realSeconds * time.BattleTimeScale;
        if (units <= 0f) return;
        float seconds = units * Toolset.GameSecondsPerRealSecond;
        time.Advance(seconds);
        _ActionManager.Tick(this, units);
        if (!_ExploreManager._hasEndProcessed || (TripHomeLeft -= seconds) > 0f) return;
        _ExploreManager._hasEndProcessed = false;
        time.WorldStateType = WorldStateType.Start;
    }

    /// <summary>The player ends the expedition: it is being finished, and the trip home starts.</summary>
    public void EndExpedition()
    {
        if (_GameTimeManager.WorldStateType != WorldStateType.Expedition) return;
        _ExploreManager._hasEndProcessed = true;
        TripHomeLeft = TripHomeSeconds;
    }
}

/// <summary>Loads a save or a new game into a world.</summary>
public class GameEntrance : BaseSingleton<GameEntrance>
{
    /// <summary>The stage of the save the player chose.</summary>
    public WorldStateType Chosen { get; set; } = WorldStateType.Start;

    /// <summary>Enters the chosen save: builds its world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterBattle()
    {
        BattleLogicWorld.Build(Chosen);
    }
}

/// <summary>The global battle time scale.</summary>
public static class TimeManager
{
    /// <summary>Sets the scale every battle system runs at, which Unity's frame time follows.</summary>
    public static void SetBattleTimeScale(float scale)
    {
        UnityEngine.Time.timeScale = scale;
    }
}

/// <summary>The game's helper functions.</summary>
public static class Toolset
{
    /// <summary>Game seconds in one real second at normal speed.</summary>
    public static float GameSecondsPerRealSecond { get; set; } = 60f;

    /// <summary>The game-time length of the given clock seconds, in the units trees count in.</summary>
    public static float GetGameTime_Float(float clockSeconds) => clockSeconds / GameSecondsPerRealSecond;
}

/// <summary>Game-wide constants.</summary>
public static class GameKey
{
    /// <summary>The factor float attributes are stored at.</summary>
    public static float Attr_ScalingRatio = 100f;
}

/// <summary>Named counters the game's scripts keep.</summary>
public static class GameCounter
{
    private static readonly Dictionary<string, long> Counters = new();

    /// <summary>The counter's value, 0 when never set.</summary>
    public static long GetCounter(string key) => Counters.TryGetValue(key, out long value) ? value : 0L;

    /// <summary>Sets a counter.</summary>
    public static void SetCounter(string key, long value) => Counters[key] = value;
}

/// <summary>The game's configuration tables.</summary>
public class ConfigManager : BaseSingleton<ConfigManager>
{
    /// <summary>Loads the action table: work, and a sleep that may be cut short.</summary>
    public ConfigManager()
    {
        Actions[ActionManager.WorkAction] = new Config_Action();
        Actions[ActionManager.SleepAction] = new Config_Action { IsFast = true };
    }

    /// <summary>Actions by id.</summary>
    public Dictionary<int, Config_Action> Actions { get; } = new();

    /// <summary>Crisis events by id.</summary>
    public Dictionary<int, CrisisEventConfig> CrisisEvents { get; } = new();

    /// <summary>The action's configuration, or null.</summary>
    public Config_Action Get_Config_Action(int actionId) => Actions.TryGetValue(actionId, out Config_Action config) ? config : null;

    /// <summary>The crisis event's configuration, or null.</summary>
    public CrisisEventConfig GetCrisisEvents(int eventId) => CrisisEvents.TryGetValue(eventId, out CrisisEventConfig config) ? config : null;
}

/// <summary>An action's configuration.</summary>
public class Config_Action : Il2CppObjectBase
{
    /// <summary>True for an action that may be cut short, such as a sleep.</summary>
    public bool IsFast { get; set; }
}

/// <summary>A crisis event's configuration.</summary>
public class CrisisEventConfig : Il2CppObjectBase
{
    /// <summary>How the crisis shows: 1 is a zombie wave.</summary>
    public int _CrisisShowType_k__BackingField;
}
