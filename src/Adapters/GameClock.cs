/*
 * Wraps the world's game clock: finds the live time manager, sorts its timer into a GameTimer
 * kind, pushes a chosen speed into the game, and reports whether the leading role is asleep or an
 * expedition is being finished. The other adapters use Find and IsLive to know whether a held
 * manager is still current before acting on it. Reads that can fail during world changes return
 * false instead of throwing.
 */
using System;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.Scripts;
using TimeControl.Core;

namespace TimeControl.Adapters;

internal static class GameClock
{
    internal static Action<string> Log = static _ => { /* replaced once the log exists */ };

    public static GameTimeManager? Find() =>
        BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance?._GameTimeManager : null;

    /// <summary>
    /// Compares native pointers, so two managed wrappers over the same game object count as the
    /// same clock. The caller must pass a non-null time when a world exists; with no world it
    /// returns false first.
    /// </summary>
    public static bool IsLive(GameTimeManager? time)
    {
        GameTimeManager? current = Find();
        return current != null && current.Pointer == time!.Pointer;
    }

    /// <summary>
    /// Each TryCast yields null unless the timer is of that type; the flags plus expedition state
    /// and completion of a countdown go to GameTimers.Classify, which picks the kind.
    /// </summary>
    public static GameTimer Timer(GameTimeManager time)
    {
        ITimer? timer = time.Timer;
        CountDownTimer? countDown = timer?.TryCast<CountDownTimer>();
        return GameTimers.Classify(
            timer?.TryCast<CountUpTimer>() != null,
            countDown != null,
            timer?.TryCast<FrozenTimer>() != null,
            time.WorldStateType == WorldStateType.Expedition,
            countDown?.IsCompleted ?? false);
    }

    /// <summary>
    /// The speed is written to the manager, the global battle time scale, the maximum delta time
    /// and the countdown timer sync, so every one of these runs at the same value.
    /// </summary>
    public static void HoldSpeed(GameTimeManager time, float speed)
    {
        time.BattleTimeScale = speed;
        TimeManager.SetBattleTimeScale(speed);
        time.ApplyGmMaxDeltaTime(speed);
        time.NotifyCountDownTimerScaleSync();
    }

    /// <summary>
    /// Returns false when there is no world, no leading role or no state component; otherwise it
    /// returns what IsStateExit reports for the sleep state.
    /// </summary>
    public static bool IsLeadingRoleAsleep()
    {
        if (!BattleLogicWorld.IsInstanceCreated)
        {
            return false;
        }
        LeadingRole? leader = BattleLogicWorld.Instance?._AgentManager?.GetLeadingRole();
        if (leader == null)
        {
            return false;
        }
        return leader.GetAgentComponent<AgentStateComponent>()
                   ?.IsStateExit(AgentState.Sleep) ?? false;
    }

    /// <summary>
    /// Set after the first failed read so that failure is logged just once.
    /// </summary>
    private static bool _hasLoggedEndUnreadable;

    public static bool IsExpeditionEnding(GameTimer timer)
    {
        // Only an expedition timer with a live world is checked; every other case answers false
        // without touching the explore manager.
        if (timer != GameTimer.Expedition || !BattleLogicWorld.IsInstanceCreated)
        {
            return false;
        }
        try
        {
            return BattleLogicWorld.Instance?._ExploreManager?._hasEndProcessed ?? false;
        }
        catch (Exception failed)
        {
            if (!_hasLoggedEndUnreadable)
            {
                Log("could not read whether the expedition is being finished, so pauses are not "
                    + $"lifted for the trip home: {failed.Message}");
            }
            _hasLoggedEndUnreadable = true;
            return false;
        }
    }
}
