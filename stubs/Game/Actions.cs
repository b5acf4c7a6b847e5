/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): orders (action sources with
 * their current action and queued parent actions) and the behaviour trees that carry them out. A
 * queued order starts when the one before it ends; its tree lives for the order's length, counted
 * down by running time. A sleep puts its agent in the Sleep state with the game's sleep speed-up,
 * and ending its tree (in time or early) runs the tree's finish step, which gives Vim and Vigor.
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

    /// <summary>The action it carries out.</summary>
    public int ActionId { get; set; }

    /// <summary>Its length, in the units trees count in (seconds at normal speed).</summary>
    public float Life { get; set; }
}

/// <summary>One agent's orders.</summary>
public class ActionSource : Il2CppObjectBase
{
    /// <summary>The behaviour tree running the current action, 0 when none.</summary>
    public long _CurrentTaskBt_k__BackingField;

    /// <summary>The agent the orders are for.</summary>
    public Agent Owner { get; set; }

    /// <summary>The action being carried out, or null.</summary>
    public ActionData CurrentAction { get; set; }

    /// <summary>The queued orders, the one being carried out first.</summary>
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
    /// <summary>The plain work action.</summary>
    public const int WorkAction = 1;

    /// <summary>Sleeping in a bed.</summary>
    public const int SleepAction = 2;

    private long _nextListId;

    /// <summary>Action sources by agent instance id.</summary>
    public Dictionary<long, ActionSource> Sources { get; } = new();

    /// <summary>The agent's orders, or null.</summary>
    public ActionSource GetActionSource(long instanceId) => Sources.TryGetValue(instanceId, out ActionSource source) ? source : null;

    /// <summary>Queues a player's order for the agent; it starts once the orders before it are done.</summary>
    public ParentAction Order(long instanceId, int actionId, float life)
    {
        var order = new ParentAction { SourceType = ActionSourceType.Player, ListId = ++_nextListId, ActionId = actionId, Life = life };
        GetActionSource(instanceId)?.ParentList.Add(order);
        return order;
    }

    /// <summary>Runs the orders for the given running time (tree units): starts, counts down and ends them.</summary>
    public void Tick(BattleLogicWorld world, float units)
    {
        foreach (ActionSource source in Sources.Values)
        {
            if (source.CurrentAction == null && source.ParentList.Count > 0) Begin(world, source, source.ParentList[0]);
            EffectBtArgs tree = world._BTEffectManager.GetBtArgsById(source.CurrentTaskBt);
            if (tree == null) continue;
            tree.CurLifeDuration -= units;
            if (tree.CurLifeDuration <= 0f) Finish(world, source);
        }
    }

    /// <summary>Ends the agent's current action at once, as if it had finished.</summary>
    public void CompleteCurrentAction(long instanceId)
    {
        ActionSource source = GetActionSource(instanceId);
        BattleLogicWorld world = BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;
        if (source?.CurrentAction != null && world != null) Finish(world, source);
    }

    private static void Begin(BattleLogicWorld world, ActionSource source, ParentAction order)
    {
        bool isSleep = order.ActionId == SleepAction;
        EffectBtArgs tree = world._BTEffectManager.Start(isSleep ? "Sleep" : "Work", order.Life, source.Owner);
        source.CurrentAction = new ActionData { ActionId = order.ActionId };
        source.CurrentTaskBt = tree.InstanceId;
        if (!isSleep) return;
        source.Owner?.GetAgentComponent<AgentStateComponent>()?.States.Add(AgentState.Sleep);
        world._GameTimeManager.StartTempSpeedUp(SpeedUpType.Holding, order.Life);
    }

    private static void Finish(BattleLogicWorld world, ActionSource source)
    {
        bool isSleep = source.CurrentAction?.ActionId == SleepAction;
        world._BTEffectManager.EndBt(source.CurrentTaskBt);
        source.CurrentAction = null;
        source.CurrentTaskBt = 0L;
        if (source.ParentList.Count > 0) source.ParentList.Items.RemoveAt(0);
        if (!isSleep) return;
        source.Owner?.GetAgentComponent<AgentStateComponent>()?.States.Remove(AgentState.Sleep);
        world._GameTimeManager.StopTempSpeedUp();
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

    /// <summary>The agent running the tree.</summary>
    public Agent Caster { get; set; }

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
    /// <summary>The event a tree's finish step answers.</summary>
    public const int FinishEvent = 3;

    private long _nextTree;

    /// <summary>Sets up the game's tree configurations: a sleep's finish step gives Vim and Vigor.</summary>
    public BTEffectManager()
    {
        var sleep = new BtConfig();
        sleep.SearchEventMap[FinishEvent] = new AE_AddAttackerBuff { BuffName = "Vim and Vigor" };
        ConfigDict["Sleep"] = sleep;
        ConfigDict["Work"] = new BtConfig();
    }

    /// <summary>Running trees by id.</summary>
    public Dictionary<long, EffectBtArgs> Trees { get; } = new();

    /// <summary>Tree configurations by name.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, BtConfig> ConfigDict { get; set; } = new();

    /// <summary>Events queued by AddCacheEvent, in order.</summary>
    public List<(long Tree, int EventMsg)> CacheEvents { get; } = new();

    /// <summary>Starts a tree of the named configuration with the given life.</summary>
    public EffectBtArgs Start(string configName, float life, Agent caster)
    {
        var args = new EffectBtArgs { InstanceId = ++_nextTree, ConfigName = configName, Caster = caster, MaxLifeDuration = life, CurLifeDuration = life };
        Trees[args.InstanceId] = args;
        return args;
    }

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

    /// <summary>Queues an event on the tree, fired on its next tick or as it ends.</summary>
    public void AddCacheEvent(EffectBtArgs args, int eventMsg) => CacheEvents.Add((args.InstanceId, eventMsg));

    /// <summary>Ends the tree: its queued events fire, then its finish step runs.</summary>
    public void EndBt(long id)
    {
        if (!Trees.TryGetValue(id, out EffectBtArgs args)) return;
        args.IsEnding = true;
        foreach ((long tree, int msg) in CacheEvents.ToArray())
        {
            if (tree == id) Fire(args, msg);
        }
        CacheEvents.RemoveAll(e => e.Tree == id);
        Fire(args, FinishEvent);
        Trees.Remove(id);
    }

    private void Fire(EffectBtArgs args, int msg)
    {
        if (ConfigDict.TryGetValue(args.ConfigName ?? "", out BtConfig config)
            && config.SearchEventMap.TryGetValue(msg, out Il2CppObjectBase step)
            && step is AE_AddAttackerBuff buff)
        {
            buff.Run(args);
        }
    }
}

/// <summary>The effect that adds a buff to the one who ran the tree.</summary>
public class AE_AddAttackerBuff : Il2CppObjectBase
{
    /// <summary>The buff it adds.</summary>
    public string BuffName { get; set; }

    /// <summary>Adds the buff to the tree's caster; true when it was added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Run(EffectBtArgs args)
    {
        BuffComponent buffs = args?.Caster?.GetAgentComponent<BuffComponent>();
        if (buffs == null) return false;
        buffs.AddBuff(new Config_Buff { Name = BuffName, IsGood = true });
        return true;
    }
}
