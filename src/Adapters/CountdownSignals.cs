/*
 * Reads the game values behind the notes under the clock: the clock's total seconds, the leading
 * role's current order's time left, the trigger hours of planned waves and the seconds until a
 * lure's wave. Each public reader runs its read through Read, so a failing game call yields a
 * fixed fallback (null, zero or an empty list) and is logged only once per reader label. The lure
 * countdown depends on a total-seconds value the caller first takes from TotalSeconds.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using TimeControl.Core;

namespace TimeControl.Adapters;

internal static class CountdownSignals
{
    internal static Action<string> Log = static _ => { /* replaced once the log exists */ };

    private const int WaveShowType = 1;
    private const int LureWaveComing = 1;

    private const string LureTier = "zombielure.tier";
    private const string LurePhase = "zombielure.phase";
    private const string LureStartSecond = "zombielure.start_sec";

    /// <summary>
    /// Labels of readers that have already failed; it keeps each label's failure to a single log
    /// line.
    /// </summary>
    private static readonly HashSet<string> LoggedFailures = [];

    public static long? TotalSeconds(GameTimeManager? time) =>
        Read("the game clock", time, static t => (long?)t.GetTotalSeconds(), null);

    public static int OrderSecondsLeft() =>
        Read("the current order's time left", 0, static _ => ReadOrderSecondsLeft(), 0);

    public static IReadOnlyList<int> WaveHours() =>
        Read("the planned waves", 0, static _ => ReadWaveHours(), Array.Empty<int>());

    /// <summary>
    /// The seconds are passed as state so the lambda stays static and captures nothing.
    /// </summary>
    public static int LureSecondsLeft(long totalSeconds) =>
        Read("the lure rig's wave", totalSeconds,
             static seconds => ReadLureSecondsLeft(seconds), 0);

    /// <summary>
    /// Yields null before the world exists, so the readers below treat a missing world as nothing
    /// to report.
    /// </summary>
    private static BattleLogicWorld? World() =>
        BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;

    private static int ReadOrderSecondsLeft()
    {
        BattleLogicWorld? world = World();
        if (world == null)
        {
            return 0;
        }
        // Each step returns zero when a link in the chain is missing: no leading role, no action
        // source, no current task, or no effect duration.
        long actorId = world._AgentManager?.GetLeadingRoleId() ?? 0L;
        long taskId = actorId == 0L ? 0L : world._ActionManager?.GetActionSource(actorId)?._CurrentTaskBt_k__BackingField ?? 0L;
        return taskId == 0L ? 0 : world._BTEffectManager?.GetDuration(taskId) ?? 0;
    }

    private static IReadOnlyList<int> ReadWaveHours()
    {
        global::Il2CppSystem.Collections.Generic.List<DynamicEventArgs>? events =
            World()?._DynamicEventManager?._CacheArgs_k__BackingField;
        // A missing world, cache or config manager, or an empty cache, all give the empty list.
        if (events == null || events.Count == 0 || !ConfigManager.IsInstanceCreated)
        {
            return Array.Empty<int>();
        }
        ConfigManager config = ConfigManager.Instance;
        var hours = new List<int>();
        for (int i = 0; i < events.Count; i++)
        {
            DynamicEventArgs? args = events[i];
            if (args == null)
            {
                continue;
            }
            CrisisEventConfig? crisis = config?.GetCrisisEvents(args._EventId_k__BackingField);
            // A missing config entry also fails this check, because a null show type never equals
            // WaveShowType, so such events are skipped.
            if (crisis?._CrisisShowType_k__BackingField != WaveShowType)
            {
                continue;
            }
            // Hours are kept in the cache's order and can repeat.
            hours.Add(args._TriggerHour_k__BackingField);
        }
        return hours;
    }

    private static int ReadLureSecondsLeft(long totalSeconds)
    {
        // A countdown is reported only while the tier counter is positive and the phase counter
        // equals LureWaveComing.
        if (GameCounter.GetCounter(LureTier) <= 0
            || GameCounter.GetCounter(LurePhase) != LureWaveComing)
        {
            return 0;
        }
        // Example: start second 5000 at total 4000 gives 5000 - 1 - 4000 = 999. A result of zero
        // or less, or one above int.MaxValue, becomes 0.
        long left = GameCounter.GetCounter(LureStartSecond) - 1 - totalSeconds;
        return left is <= 0 or > int.MaxValue ? 0 : (int)left;
    }

    private static T Read<TState, T>(
        string what, TState state, Func<TState, T> read, T unknown)
    {
        try
        {
            return read(state);
        }
        catch (Exception failure)
        {
            // HashSet.Add returns true only the first time a label is seen, so later failures of
            // that reader go unlogged but still return unknown.
            if (LoggedFailures.Add(what))
            {
                Log($"could not read {what}, so the note under the clock that needs it is left off "
                    + $"(logged once): {failure.Message}");
            }
            return unknown;
        }
    }
}
