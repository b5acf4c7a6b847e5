/*
 * Runs a fast-forward wait as a pure state machine. Begin moves to Waiting and returns a
 * FastForward command. After that, each call to Next takes the current state and a WaitSnapshot
 * and returns a WaitStep: the new state plus a command for the caller to carry out. Cancel and
 * FollowBrew change a wait between steps. The speed in force before the wait travels through
 * Waiting and AfterSleep, so whichever command ends the wait can hand it back. Every ending
 * returns to Start.
 */
using System;

namespace TimeControl.Core;

/// <summary>
/// One step of fast-forwarding the game until a goal is reached.
///
/// It never sets the speed. It tells you what to do to the speed, and the state to check again with.
/// </summary>
public abstract record WaitUntil
{
    /// <summary>
    /// Records compare by value, so any Idle instance equals this one.
    /// </summary>
    public static readonly WaitUntil Start = new Idle();

    /// <summary>
    /// Only the nested records below can derive, which keeps the Next switch complete for every
    /// state that can be built.
    /// </summary>
    private WaitUntil()
    {
    }

    public static bool CanWait(GameTimer timer) => timer is GameTimer.DayClock or GameTimer.PrologueCountdown;

    public static WaitStep Begin(WaitUntil state, WaitGoal goal, GameSpeed running, GameTimer timer, int fastestGear)
    {
        // A wait restarted from Waiting or AfterSleep keeps the speed saved by the first wait, so
        // it restores the speed from before any waiting. Only a start from Idle saves the running
        // speed.
        var before = state is Waiting s ? s.Before : state is AfterSleep t ? t.Before : running;
        // A negative gear is clamped to zero, e.g. fastestGear -1 gives GameSpeed(3, 0).
        var speed = new GameSpeed(PauseToggle.Triple, Math.Max(fastestGear, 0));
        return new WaitStep(new Waiting(goal, before, timer), new WaitCommand.FastForward(speed));
    }

    public static WaitStep Cancel(WaitUntil state)
        => state is not Waiting w ? Stay(state) : new WaitStep(Start, new WaitCommand.Restore(w.Before));

    /// <summary>Whether <paramref name="state"/> is still waiting.</summary>
    public static bool IsWaiting(WaitUntil state) => state is Waiting;

    /// <summary>
    /// Moves a waited brew goal back to the moment the brew was done, when that moment
    /// is earlier than the goal. Returns the state unchanged otherwise.
    /// </summary>
    public static WaitUntil FollowBrew(WaitUntil state, long? brewDoneAt, ClockReading reading)
    {
        if (state is not Waiting { Goal: WaitGoal.At { Kind: WaitKind.Brew } brew } waiting)
            return state;
        // With no known done time, the current clock total is used. Example: goal 500 and brew
        // done at 420 moves the goal to 420, so the next Next arrives because the reading is at
        // least 420.
        var arrived = brewDoneAt ?? reading.Total;
        if (arrived >= brew.Total)
            return state;
        return waiting with { Goal = brew with { Total = arrived } };
    }

    public static WaitStep Next(WaitUntil state, WaitSnapshot seen)
        => state switch
        {
            Idle => Stay(state),
            Waiting waiting => Wait(waiting, seen),
            AfterSleep afterSleep => WakeUp(afterSleep, seen),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "a wait state Next does not handle"),
        };

    private static WaitStep Wait(Waiting waiting, WaitSnapshot seen)
    {
        // Sleep is checked first. A watched sleep ends the wait and passes the saved speed on. An
        // unwatched one parks in AfterSleep, which restores the speed after waking.
        if (seen.IsAsleep)
            return seen.IsSleepWatched
                ? new WaitStep(Start, new WaitCommand.HandToSleep(waiting.Before))
                : Stay(new AfterSleep(waiting.Before));

        // A speed change by hand ends the wait without any command, so the player's choice stands.
        if (seen.WasSpeedChangedByHand)
            return Stay(Start);

        // Paused while the game is held somewhere else: keep waiting.
        if (seen.IsPaused && seen.IsHeldAway)
            return Stay(waiting);

        // A changed or unsupported timer, or a missing clock reading, ends the wait and restores
        // the saved speed.
        if (!CanWait(seen.Timer) || seen.Timer != waiting.Timer || seen.Reading is not { } reading)
            return new WaitStep(Start, new WaitCommand.Restore(waiting.Before));

        // Reached only when paused and not held away, so play resumes at the saved speed.
        if (seen.IsPaused)
            return new WaitStep(Start, new WaitCommand.ResumeTo(waiting.Before));

        return waiting.Goal switch
        {
            // The comparison is inclusive.
            WaitGoal.At goal when reading.Total >= goal.Total
                => new WaitStep(Start, new WaitCommand.Arrive(waiting.Before)),
            WaitGoal.At => Stay(waiting),
            WaitGoal.QueueDone queue => WaitForQueue(waiting, queue, seen),
            _ => throw new ArgumentOutOfRangeException(nameof(seen), waiting.Goal, "a wait goal Next does not handle"),
        };
    }

    private static WaitStep WakeUp(AfterSleep afterSleep, WaitSnapshot seen)
    {
        // Keep out of the game's way until it is no longer asleep and no longer
        // fast-forwarding on its own.
        if (seen.IsAsleep || seen.IsGameFastForwarding)
            return Stay(afterSleep);

        if (seen.WasSpeedChangedByHand)
            return Stay(Start);

        return new WaitStep(Start, new WaitCommand.Restore(afterSleep.Before));
    }

    private static WaitStep WaitForQueue(Waiting waiting, WaitGoal.QueueDone queue, WaitSnapshot seen)
    {
        // Any busy snapshot resets the empty time to zero, so only continuous emptiness counts.
        if (seen.IsBusy)
            return Stay(waiting with { Goal = new WaitGoal.QueueDone(0) });

        // Example: 0.2 s already empty plus 0.15 s elapsed is 0.35, which is not below 0.3, so the
        // wait arrives.
        var empty = queue.EmptySeconds + seen.ElapsedSeconds;
        if (empty < QueueRunOut.SettleSeconds)
            return Stay(waiting with { Goal = new WaitGoal.QueueDone(empty) });

        return new WaitStep(Start, new WaitCommand.Arrive(waiting.Before));
    }

    private static WaitStep Stay(WaitUntil state) => new(state, WaitCommand.Nothing);

    public sealed record Idle : WaitUntil;

    /// <summary>
    /// A later snapshot with a different Timer ends the wait.
    /// </summary>
    public sealed record Waiting(WaitGoal Goal, GameSpeed Before, GameTimer Timer) : WaitUntil;

    public sealed record AfterSleep(GameSpeed Before) : WaitUntil;
}
