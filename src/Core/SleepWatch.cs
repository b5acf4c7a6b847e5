/*
 * Tracks sleep as three records, Awake, Asleep and WakePaused, and a pure step function, Next,
 * that takes the current state, a snapshot of the game and the settings. It returns the next state
 * together with a command. Nothing is stored here: the caller must pass each step's state into the
 * next call, starting from Start. Awake becomes Asleep when unpaused sleep is seen and a feature
 * is on, remembering the running speed. Asleep becomes WakePaused or Start at morning. WakePaused
 * returns to Start when the pause lifts or the character becomes busy (a new order).
 */
using System;

namespace TimeControl.Core;

/// <summary>
/// Together with <see cref="SleepSnapshot"/>, this answers one question: are we asleep?
///
/// The states are a sequence, and a sequence is a tree. State and result are one
/// value, so every pairing is forced and there is nothing to forget.
/// </summary>
public abstract record SleepWatch
{
    /// <summary>
    /// The private constructor lets only the sealed nested records derive, so Next's discard arm
    /// can only be reached by a null state.
    /// </summary>
    private SleepWatch()
    {
    }

    /// <summary>Not asleep as far as anyone has looked.</summary>
    public static readonly SleepWatch Start = new Awake();

    /// <summary>Awake, and watching for sleep.</summary>
    public sealed record Awake : SleepWatch;

    /// <summary>
    /// Asleep, and waiting for the morning.
    ///
    /// <paramref name="Before"/> is the speed to hand back. <paramref name="IsHeld"/>
    /// is whether it matters: it is held when fast-forward was switched on for the
    /// night, until the speed is changed by hand.
    /// </summary>
    public sealed record Asleep(GameSpeed Before, bool IsHeld) : SleepWatch;

    /// <summary>
    /// Awake, and paused on waking. Waiting for the pause to lift, or for the
    /// character to become busy (a new order).
    /// </summary>
    public sealed record WakePaused(GameSpeed ResumeAt, bool WasBusy) : SleepWatch;

    /// <summary>Move the watch along, and say what to do about it.</summary>
    public static SleepStep Next(SleepWatch state, SleepSnapshot seen, SleepSettings settings) => state switch
    {
        Awake          => Watch(seen, settings),
        Asleep a       => Sleep(a, seen, settings),
        WakePaused p   => HoldOnWaking(p, seen),
        _              => throw new ArgumentOutOfRangeException(nameof(state), state, "a sleep state Next does not handle"),
    };

    /// <summary>Awake: look for a bed. One read a frame, nothing else.</summary>
    private static SleepStep Watch(SleepSnapshot seen, SleepSettings settings)
    {
        // Not asleep, or asleep under a pause: nothing to do.
        if (!seen.IsAsleep || seen.IsPaused)
            return Stay(Start);

        // Neither feature is on, so there is no speed worth remembering.
        if (!settings.IsFastForwardOn && !settings.IsPauseOnWakeOn)
            return Stay(Start);

        // Before captures the speed running when sleep is first seen, before any fast-forward
        // replaces it; IsHeld is true only when fast-forward is on.
        Asleep asleep = new(seen.Running, IsHeld: settings.IsFastForwardOn);
        // With only pause-on-wake on, no speed change is issued, but the state still moves to
        // Asleep so the morning can be caught and Before resumed later.
        if (!settings.IsFastForwardOn)
            return Stay(asleep);

        // Fast-forward to the fastest gear, never to a negative one.
        return new SleepStep(asleep, new SleepCommand.FastForward(Math.Max(settings.FastestGear, 0)));
    }

    /// <summary>Asleep: hold the night through, and pass the morning on.</summary>
    private static SleepStep Sleep(Asleep asleep, SleepSnapshot seen, SleepSettings settings)
    {
        // A game fast-forward that outlasts the sleep flag still counts as night, so the morning
        // is taken only once both have cleared.
        if (seen.IsAsleep || seen.IsGameFastForwarding)
        {
            // Still asleep. A hand on the speed lets go of it, so the morning
            // is then left with whatever the game has.
            if (!asleep.IsHeld || !seen.WasSpeedChangedByHand)
                return Stay(asleep);

            // Dropping the hold turns the morning's Restore into Nothing, while Before stays for
            // PauseOnWake to resume at.
            return Stay(asleep with { IsHeld = false });
        }

        // Morning. Pause on waking, unless an expedition is being left, which
        // is left with the game.
        if (settings.IsPauseOnWakeOn && !seen.IsLeavingExpedition)
            return new SleepStep(new WakePaused(asleep.Before, seen.IsBusy),
                                 new SleepCommand.PauseOnWake(asleep.Before));

        // Hand the speed back only if it was still held.
        return new SleepStep(Start, asleep.IsHeld ? new SleepCommand.Restore(asleep.Before) : SleepCommand.Nothing);
    }

    /// <summary>Awake, holding on the pause until it lifts.</summary>
    private static SleepStep HoldOnWaking(WakePaused paused, SleepSnapshot seen)
    {
        // The pause was lifted, by the player or by the game.
        if (!seen.IsPaused)
            return new SleepStep(Start, SleepCommand.LetTimeRun);

        // Becoming busy while paused resumes at the held speed.
        if (seen.IsBusy && !paused.WasBusy)
            return new SleepStep(Start, new SleepCommand.Resume(paused.ResumeAt));

        // Still holding; remember whether the busy flag was seen. WasBusy is refreshed every
        // frame, so Resume fires only when busy goes from false to true; a character already busy
        // at waking must go idle before another order can trigger it.
        return Stay(paused with { WasBusy = seen.IsBusy });
    }

    /// <summary>
    /// The step for every frame without a transition: same state, no command.
    /// </summary>
    private static SleepStep Stay(SleepWatch state) => new SleepStep(state, SleepCommand.Nothing);
}
