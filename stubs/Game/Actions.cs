/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): orders (action sources with
 * their current action and queued parent actions) and the behaviour trees that carry them out.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>Who queued an order.</summary>
public enum ActionSourceType
{
    System = 0,
    Player = 1,
}

/// <summary>An action being carried out.</summary>
public class ActionData : Il2CppObjectBase
{
    /// <summary>The action's configuration id.</summary>
    public int ActionId { get; set; }
}

/// <summary>A queued order.</summary>
public class ParentAction : Il2CppObjectBase
{
    /// <summary>Who queued it.</summary>
    public ActionSourceType SourceType { get; set; }

    /// <summary>The order's id in the queue.</summary>
    public long ListId { get; set; }
}

/// <summary>One agent's orders.</summary>
public class ActionSource : Il2CppObjectBase
{
    /// <summary>The behaviour tree running the current action, 0 when none.</summary>
    public long _CurrentTaskBt_k__BackingField;

    /// <summary>The action being carried out, or null.</summary>
    public ActionData CurrentAction { get; set; }

    /// <summary>The queued orders.</summary>
    public Il2CppSystem.Collections.Generic.List<ParentAction> ParentList { get; set; } = new();

    /// <summary>The behaviour tree running the current action, 0 when none.</summary>
    public long CurrentTaskBt
    {
        get => _CurrentTaskBt_k__BackingField;
        set => _CurrentTaskBt_k__BackingField = value;
    }
}

/// <summary>Every agent's orders.</summary>
public class ActionManager : Il2CppObjectBase
{
    /// <summary>Action sources by agent instance id.</summary>
    public Dictionary<long, ActionSource> Sources { get; } = new();

    /// <summary>The agent's orders, or null.</summary>
    public ActionSource GetActionSource(long instanceId) => Sources.TryGetValue(instanceId, out ActionSource source) ? source : null;

    /// <summary>Ends the agent's current action at once, as if it had finished.</summary>
    public void CompleteCurrentAction(long instanceId)
    {
        ActionSource source = GetActionSource(instanceId);
        if (source == null) return;
        BattleLogicWorld world = BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;
        world?._BTEffectManager?.EndBt(source.CurrentTaskBt);
        source.CurrentAction = null;
        source.CurrentTaskBt = 0L;
    }
}

/// <summary>A delayed event queued on a behaviour tree.</summary>
public class DelayArgs : Il2CppObjectBase
{
    /// <summary>The event's message number.</summary>
    public int EventMsg { get; set; }
}

/// <summary>A running behaviour tree.</summary>
public class EffectBtArgs : Il2CppObjectBase
{
    /// <summary>The tree's id.</summary>
    public long InstanceId { get; set; }

    /// <summary>The tree's configuration name.</summary>
    public string ConfigName { get; set; }

    /// <summary>The tree's whole life.</summary>
    public float MaxLifeDuration { get; set; }

    /// <summary>The life left.</summary>
    public float CurLifeDuration { get; set; }

    /// <summary>True once the tree is being ended.</summary>
    public bool IsEnding { get; set; }

    /// <summary>Delayed events still to come.</summary>
    public Il2CppSystem.Collections.Generic.List<DelayArgs> DelayArgsList { get; set; } = new();
}

/// <summary>A behaviour tree's configuration.</summary>
public class BtConfig : Il2CppObjectBase
{
    /// <summary>The tree's event steps by message number.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppObjectBase> SearchEventMap { get; set; } = new();
}

/// <summary>Runs the behaviour trees.</summary>
public class BTEffectManager : Il2CppObjectBase
{
    /// <summary>Running trees by id.</summary>
    public Dictionary<long, EffectBtArgs> Trees { get; } = new();

    /// <summary>Tree configurations by name.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, BtConfig> ConfigDict { get; set; } = new();

    /// <summary>Events queued by AddCacheEvent, in order.</summary>
    public List<(long Tree, int EventMsg)> CacheEvents { get; } = new();

    /// <summary>The tree, or null.</summary>
    public EffectBtArgs GetBtArgsById(long id) => Trees.TryGetValue(id, out EffectBtArgs args) ? args : null;

    /// <summary>True while the tree is being ended.</summary>
    public bool IsBtEnding(long id) => GetBtArgsById(id)?.IsEnding == true;

    /// <summary>The tree's game seconds left, 0 when it is not running.</summary>
    public int GetDuration(long taskId)
    {
        EffectBtArgs args = GetBtArgsById(taskId);
        return args == null ? 0 : (int)(args.CurLifeDuration * Toolset.GameSecondsPerRealSecond);
    }

    /// <summary>Queues an event on the tree, fired on its next tick.</summary>
    public void AddCacheEvent(EffectBtArgs args, int eventMsg) => CacheEvents.Add((args.InstanceId, eventMsg));

    /// <summary>Ends the tree.</summary>
    public void EndBt(long id)
    {
        if (Trees.Remove(id, out EffectBtArgs args)) args.IsEnding = true;
    }
}

/// <summary>The effect that adds a buff to the one who ran the tree.</summary>
public class AE_AddAttackerBuff : Il2CppObjectBase
{
    /// <summary>Buffs added so far, by tree id.</summary>
    public List<long> Added { get; } = new();

    /// <summary>Adds the buff; true when it was added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Run(EffectBtArgs args)
    {
        if (args == null) return false;
        Added.Add(args.InstanceId);
        return true;
    }
}
