/*
 * The stand-in host: plays BepInEx (loads the plug-in from its folder, prints the log), Unity (a frame loop
 * with a fixed real-time step, the keyboard, the window's focus) and the game's player (enters
 * saves, gives orders, opens menus, clicks the page), one command at a time.
 */
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;
using TimeControl;
using UnityEngine;
using Vuplex.WebView;

namespace Host;

/// <summary>One run of the game with the plug-in loaded, driven by commands.</summary>
public sealed class Session
{
    /// <summary>Real seconds of one frame.</summary>
    public const float Step = 0.05f;

    private const string Help = """
        commands (keys are Unity KeyCode names; menus are screen names with or without WebUI_/UI_,
        or bag, workbench, phone, trade):
          enter home|countdown|expedition   load a save after the disaster, before it, or on an expedition
          wait <seconds>                    let real time pass (frames of 0.05 s)
          key|hold|release <key>            press once / hold down / let go of a key
          set <Section>.<Key> <value>       change a setting as the in-game settings would (file saved)
          status                            the world, timer, speed, clock, character and buffs
          countdown over                    complete the countdown before the disaster
          expedition end                    finish the expedition; the trip home takes 10 game minutes
          order <seconds>                   queue an order lasting that many seconds at normal speed
          sleep <hours>                     queue a sleep of that many game hours
          menu <name> open|close            open or close a game screen (screens stop world time)
          focus off|on                      the game window loses or gets the focus
          click speed <level>|wait <id>     click a speed button or a wait menu item on the page
          wheel <notches>                   turn the mouse wheel over the speed buttons
          typing on|off                     a text field has the keyboard
          rebind on|off|<action>            a key is being rebound (on: Pause, or the action's name or number)
          page reload                       the game rebuilds its HUD pages
          lang zh|en                        the game's language
          wave on|off, damage house|trap, emergency, drone, load drones, crop, need <name> <percent>,
          sick, message [trade], power off|on, plan wave <hour>, lure <seconds>, craft [minutes],
          machine stove|brew|dye|shredder|compressor, brew <hours>     what happens around the house
          quit
        """;

    private static readonly Dictionary<string, string> MenuNames = new()
    {
        ["bag"] = nameof(WebUI_BackpackUI), ["workbench"] = nameof(WebUI_ToolTable),
        ["phone"] = nameof(WebUI_PhoneSMS), ["trade"] = nameof(WebUI_TradeUI),
    };

    private readonly TextWriter _output;
    private readonly Plugin _plugin;
    private readonly PageView _page = new();
    private readonly ReduxUISystem _ui = new();
    private readonly HotKeyManager _keys = new();
    private readonly CameraTouch _camera = new();
    private readonly Dictionary<(Type, string), MethodInfo> _calls = new();
    private Seen _seen = new(null, null, 0, false, 0, 0);

    /// <summary>What the host last saw of the game, to tell what the game did by itself.</summary>
    private sealed record Seen(BattleLogicWorld World, WorldStateType? Stage, int Ran, bool IsAsleep, int Buffs, int Orders);

    /// <summary>Points BepInEx at the folder, installs the toolkit if asked, starts the game and loads the plug-in.</summary>
    public Session(string folder, bool isToolkitInstalled, TextWriter output)
    {
        _output = output;
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        Paths.SetRoot(folder);
        PageView.Folder = folder;
        Logger.Listeners.Add(Say);
        if (isToolkitInstalled)
        {
            // A bare PluginInfo stored under the GUID of the plug-in's declared dependency stands
            // for the installed toolkit. BepInEx's chainloader fills this table only with plug-ins
            // it has found and loaded, so no toolkit code is loaded here.
            IL2CPPChainloader.Instance.Plugins[typeof(Plugin).GetCustomAttribute<BepInDependency>()!.DependencyGUID] = new PluginInfo();
        }
        _ui.WebUILayer.canvasWebViewPrefab = new CanvasWebViewPrefab { WebView = _page };
        ReduxUISystem.Set(_ui);
        HotKeyManager.Set(_keys);
        GameEntrance.Set(new GameEntrance());
        ConfigManager.Set(new ConfigManager());
        SettingManager.Set(new SettingManager());
        _plugin = new Plugin();
        try
        {
            _plugin.Load();
        }
        catch (Exception e)
        {
            Say($"[Error  : BepInEx] loading Time Control failed: {e}");
        }
    }

    /// <summary>The live world, null before a save is entered.</summary>
    public BattleLogicWorld World => BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;

    /// <summary>The game's web view page.</summary>
    public PageView Page => _page;

    /// <summary>Prints a line.</summary>
    public void Say(string line) => _output.WriteLine(line);

    /// <summary>Runs one command line; false for quit.</summary>
    public bool Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return true;
        Say("> " + line);
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        words[0] = words[0].ToLowerInvariant();
        string arg = words.Length > 1 ? words[1].ToLowerInvariant() : "";
        try
        {
            switch (words[0])
            {
                case "quit": return false;
                case "help": Say(Help); break;
                case "wait" when Number(arg) is float seconds: Frames((int)MathF.Round(seconds / Step)); break;
                case "key" or "hold" or "release" when Enum.TryParse(words.ElementAtOrDefault(1), true, out KeyCode key):
                    if (words[0] != "release") Input.Press(key);
                    if (words[0] == "key") Frames(1);
                    if (words[0] != "hold") Input.Release(key);
                    if (words[0] != "key") Frames(1);
                    break;
                case "set" when words.Length > 1: Set(words[1], line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? ""); break;
                case "status": Status(); break;
                case "enter" when Stages.TryGetValue(arg, out WorldStateType stage):
                    GameEntrance.Instance.Chosen = stage;
                    GameEntrance.Instance.EnterBattle();
                    Say($"[game] entered a save: {Describe(stage)}");
                    Frames(1);
                    break;
                // Unity's Application.isFocused is read-only and follows the real window. This
                // host writes it directly, then runs one frame so components see the change.
                case "focus" when OnOff(arg) is bool isOn: Application.isFocused = isOn; Frames(1); break;
                case "typing" when OnOff(arg) is bool isOn: ExiledToolkit.Typing.IsActive = HotKeyManager.IsUGUIFocused = isOn; break;
                case "rebind" when OnOff(arg) is bool isOn: _keys._listeningAction = isOn ? HotKeyAction.Pause : null; break;
                case "rebind" when Enum.TryParse(words.ElementAtOrDefault(1), true, out HotKeyAction action): _keys._listeningAction = action; break;
                case "page" when arg == "reload": _page.Reload(); break;
                case "lang" when arg is "zh" or "en": SettingManager.Instance.Language = arg; break;
                case "menu" when words.Length == 3 && Screen(words[1]) is Type screen && words[2].ToLowerInvariant() is "open" or "close":
                    if (words[2].ToLowerInvariant() == "open") _ui.Open(screen);
                    else _ui.Close(screen);
                    Frames(1);
                    break;
                case "click" when arg == "speed" && Number(words.ElementAtOrDefault(2)) is float level: _page.QueueSpeedClick((int)level); break;
                case "click" when arg == "wait" && words.Length == 3: _page.QueueWaitClick(words[2]); break;
                case "wheel" when Number(arg) is float notches:
                    if (!_page.QueueWheel((int)notches)) Say("[host] the page's wheel is not listening");
                    break;
                default:
                    if (!RunInWorld(words) && !AlertCommands.Run(this, words)) Say($"[host] not understood: {line} (help lists the commands)");
                    break;
            }
        }
        catch (NoWorldException)
        {
            Say("[host] no world yet: enter a save first");
        }
        return true;
    }

    /// <summary>Runs the given number of frames: Unity's time, the page, the game, then every component.</summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each frame advances time by the fixed Step of 0.05 s, whatever real time has passed,
            // while Unity's frame delta follows the real elapsed time. For example, wait 1 runs 20
            // frames and advances time by exactly 1 s.
            Time.Step(Step);
            Guard(_page.DeliverReplies);
            if (World is { } world) Guard(() => world.Tick(Step));
            Guard(_keys.Update);
            Guard(_camera.Update);
            // Update goes to every listed component with no check that it is enabled or that its
            // GameObject is active, both of which Unity requires before sending Update. The
            // ToArray snapshot lets a call add or remove components without breaking the loop.
            foreach (MonoBehaviour component in BasePlugin.Components.ToArray()) Call(component, "Update");
            foreach (MonoBehaviour component in BasePlugin.Components.ToArray()) Call(component, "LateUpdate");
            Input.EndFrame();
            Report();
        }
    }

    private static readonly Dictionary<string, WorldStateType> Stages = new()
    {
        ["home"] = WorldStateType.Start, ["countdown"] = WorldStateType.Prologue, ["expedition"] = WorldStateType.Expedition,
    };

    /// <summary>The commands that need a world.</summary>
    private bool RunInWorld(string[] words)
    {
        string arg = words.ElementAtOrDefault(1)?.ToLowerInvariant();
        switch (words[0])
        {
            case "countdown" when arg == "over":
                if (Live()._GameTimeManager.Timer is CountDownTimer countdown) countdown.Elapsed = countdown.Duration;
                else Say("[host] no countdown runs");
                return true;
            case "expedition" when arg == "end":
                Live().EndExpedition();
                return true;
            case "order" or "sleep" when Number(arg) is float length:
                bool isSleep = words[0] == "sleep";
                ParentAction order = Live()._ActionManager.Order(Live()._AgentManager.GetLeadingRoleId(),
                    isSleep ? ActionManager.SleepAction : ActionManager.WorkAction, isSleep ? length * 60f : length);
                Say($"[game] {words[0]} {order.ListId} queued");
                return true;
            default:
                return false;
        }
    }

    private BattleLogicWorld Live() => World ?? throw new NoWorldException();

    private void Set(string name, string value)
    {
        int dot = name.IndexOf('.');
        if (dot < 0 || !_plugin.Config.TryGetEntry(new ConfigDefinition(name[..dot], name[(dot + 1)..]), out ConfigEntryBase entry))
        {
            Say($"[host] no setting {name}");
            return;
        }
        entry.SetSerializedValue(value);
        Say($"[host] {entry.Definition} = {entry.GetSerializedValue()}");
    }

    private void Status()
    {
        if (World is not { } world)
        {
            Say("world: none");
            return;
        }
        GameTimeManager time = world._GameTimeManager;
        LeadingRole role = world._AgentManager.GetLeadingRole();
        ActionSource orders = world._ActionManager.GetActionSource(role.InstanceId);
        EffectBtArgs task = world._BTEffectManager.GetBtArgsById(orders.CurrentTaskBt);
        bool isAsleep = role.GetAgentComponent<AgentStateComponent>().IsStateExit(AgentState.Sleep);
        long clock = time.GetTotalSeconds();
        Say($"world: {Describe(time.WorldStateType)}");
        Say("timer: " + time.Timer switch
        {
            CountDownTimer { IsCompleted: true } => "countdown over",
            CountDownTimer countdown => $"countdown, {countdown.Left / 3600}:{countdown.Left / 60 % 60:00} left",
            _ => world._ExploreManager._hasEndProcessed ? $"day clock, expedition being finished ({world.TripHomeLeft / 60f:0.#} min of the trip home left)" : "day clock",
        });
        Say($"speed level: {time.GetSpeedLevel()}");
        Say($"time scale: {time.BattleTimeScale.ToString("0.###", CultureInfo.InvariantCulture)}x");
        Say($"paused: {(time.IsPausedScale() ? "yes" : "no")}");
        Say($"menus: {(_ui.OpenNames.Any() ? string.Join(", ", _ui.OpenNames) : "none")}{(world.IsPause ? ", world stopped" : "")}");
        Say($"clock: day {clock / 86400 + 1} {clock / 3600 % 24:00}:{clock / 60 % 60:00}");
        Say("character: " + (task == null ? "idle"
            : (isAsleep ? "asleep" : "busy") + $", {task.CurLifeDuration.ToString("0.#", CultureInfo.InvariantCulture)} s at normal speed left"
              + (orders.ParentList.Count > 1 ? $", {orders.ParentList.Count - 1} more queued" : "")));
        var buffs = role.GetAgentComponent<BuffComponent>()?.Buffs.Items.Select(b => b.config?.Name) ?? [];
        Say($"buffs: {(buffs.Any() ? string.Join(", ", buffs) : "none")}");
        Say($"hover tests: {_camera.HoverTests}");
    }

    /// <summary>Prints what the game did by itself in the frame.</summary>
    private void Report()
    {
        BattleLogicWorld world = World;
        LeadingRole role = world?._AgentManager.GetLeadingRole();
        BuffComponent buffs = role?.GetAgentComponent<BuffComponent>();
        var seen = new Seen(world, world?._GameTimeManager.WorldStateType, _keys.Ran.Count,
            role?.GetAgentComponent<AgentStateComponent>()?.IsStateExit(AgentState.Sleep) == true, buffs?.Buffs.Count ?? 0,
            role == null ? 0 : world._ActionManager.GetActionSource(role.InstanceId).ParentList.Count);
        bool isSameWorld = world != null && world == _seen.World;
        if (isSameWorld && seen.Stage != _seen.Stage) Say($"[game] the world is now {Describe(seen.Stage.Value)}");
        for (int i = _seen.Ran; i < seen.Ran; i++) Say($"[game] key action {_keys.Ran[i]}");
        if (seen.IsAsleep != _seen.IsAsleep) Say(seen.IsAsleep ? "[game] the character fell asleep" : "[game] the character woke up");
        if (isSameWorld && seen.Buffs > _seen.Buffs) Say($"[game] buff gained: {buffs.Buffs[seen.Buffs - 1].config?.Name}");
        if (isSameWorld && seen.Orders < _seen.Orders) Say("[game] an order is done");
        _seen = seen;
    }

    private static string Describe(WorldStateType stage) => stage switch
    {
        WorldStateType.Start => "home, after the disaster",
        WorldStateType.Prologue => "before the disaster",
        WorldStateType.Expedition => "on an expedition",
        _ => stage.ToString(),
    };

    private static Type Screen(string name) => ReduxUISystem.ScreenType(MenuNames.GetValueOrDefault(name.ToLowerInvariant(), name));

    private static float? Number(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && float.IsFinite(value) ? value : null;

    private static bool? OnOff(string text) => text switch { "on" => true, "off" => false, _ => null };

    /// <summary>Calls a component's Unity message (private methods included), as Unity does.</summary>
    private void Call(MonoBehaviour component, string message)
    {
        Type type = component.GetType();
        if (!_calls.TryGetValue((type, message), out MethodInfo method))
        {
            _calls[(type, message)] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        }
        if (method != null) Guard(() => method.Invoke(component, null));
    }

    /// <summary>Logs an exception and goes on, as Unity does with a throwing Update.</summary>
    private void Guard(Action work)
    {
        try
        {
            work();
        }
        catch (Exception e)
        {
            Say($"[Error  : Unity] {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}");
        }
    }

    private sealed class NoWorldException : Exception
    {
    }
}
