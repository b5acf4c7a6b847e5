/*
 * Lays out a small state machine for the one-time pause at a session start. A session begins at
 * Entered, and each frame's StartSnapshot is passed to Next with the current state. Next returns a
 * StartStep that holds the following state and a flag that is true only when a pause should be
 * requested. The caller must store that returned state for the next frame. Once the state is Spent
 * it never changes again.
 */
using System;

namespace TimeControl.Core;

// StartPause, the small step that runs at the start of a new game or a loaded save.
//
// At each start we read the clock for a few frames. Once the game reports a
// timer that can wait while in normal mode, we ask for a pause once and then
// stand down. If the clock is off or on an expedition, we stand down without
// a pause. If the game never shows such a timer, we give up after a handful
// of checks and keep our hands off the rest of the save.
//
// Pure and with no Unity in it, so the step logic can be pinned down directly.
public abstract record StartPause
{
    // Checks made before we stand down.
    public const int MostChecks = 20;

    /// <summary>
    /// Records compare by value, so any Spent instance equals Done.
    /// </summary>
    public static readonly StartPause Done = new Spent();
    public static readonly StartPause Entered = new Armed(MostChecks);

    /// <summary>
    /// A private constructor lets only the nested records derive, so Spent and Armed are the only
    /// states; the throw arm is then reached only by a null state.
    /// </summary>
    private StartPause()
    {
    }

    public sealed record Spent : StartPause;

    // Still watching after a start. ChecksLeft counts check frames left to
    // spend, of 20 fixed at entry. At 1 the next clean check gives up, so we
    // examine at most 20 frames.
    public sealed record Armed(int ChecksLeft) : StartPause;

    public static StartStep Next(StartPause state, StartSnapshot seen)
        => state switch
        {
            Spent => Stay(state),
            Armed armed => Settle(armed, seen),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "a start pause state Next does not handle"),
        };

    private static StartStep Settle(Armed armed, StartSnapshot seen)
    {
        // This check runs first, so a timer that could wait still ends the watch without a pause
        // when the clock is off or on an expedition.
        if (!seen.IsOn || seen.Timer == GameTimer.Expedition)
        {
            return Stay(Done);
        }
        if (WaitUntil.CanWait(seen.Timer) && seen.IsNormalMode)
        {
            return new StartStep(Done, true);
        }
        // From Entered, frames that neither end nor pause step ChecksLeft 20, 19, …, 1; the check
        // at 1 turns into Done. A count of 0 or below also goes straight to Done.
        return Stay(armed.ChecksLeft > 1 ? armed with { ChecksLeft = armed.ChecksLeft - 1 } : Done);
    }

    private static StartStep Stay(StartPause state) => new(state, false);
}
