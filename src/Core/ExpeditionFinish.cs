/*
 * A small state machine for the end of an expedition. Each tick the caller passes Next the current
 * state and a FinishSnapshot, keeps the returned state and carries out the step: while the
 * expedition is being finished, a paused game is resumed at the last running level so the trip
 * home runs, and a pause that was refused is told of. Once the finish is over the state goes back
 * to Start.
 */
using System;

namespace TimeControl.Core;

public abstract record ExpeditionFinish
{
    public static readonly ExpeditionFinish Start = new Watching();
    private static readonly ExpeditionFinish InFinish = new Finishing();

    /// <summary>
    /// The private constructor leaves the two nested records as the only states.
    /// </summary>
    private ExpeditionFinish()
    {
    }

    /// <summary>No expedition is being finished.</summary>
    public sealed record Watching : ExpeditionFinish;

    /// <summary>The trip home is running and is not to be held paused.</summary>
    public sealed record Finishing : ExpeditionFinish;

    /// <summary>A pause, level 0, is refused while the expedition ends.</summary>
    public static bool RefusesSpeed(int level, bool isExpeditionEnding) => isExpeditionEnding && level == PauseToggle.Paused;

    public static FinishStep Next(ExpeditionFinish state, FinishSnapshot seen) => state switch
    {
        Watching or Finishing => seen.IsFinishing
            ? new FinishStep(InFinish, seen.IsPaused ? seen.RunningLevel : null, seen.WasPauseRefused)
            : new FinishStep(Start, null, false),
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "an expedition finish state Next does not handle"),
    };
}
