/*
 * Decides, one tick at a time, whether the game should be held paused because the window is in the
 * background or a menu is open. Each tick the caller fills an AwaySnapshot and passes it to Next
 * with the previous state. Next picks a handler by state and returns an AwayStep holding the next
 * state and at most one command: pause, or resume at a stored speed. The caller must feed the
 * returned State back in on the following tick. Badge reads the same state to choose the paused
 * notice.
 */
using System;

namespace TimeControl.Core;

/// <summary>
/// What the caller read this tick.
/// </summary>
public readonly record struct AwaySnapshot(AwayReason? Away, bool CanPause, bool IsPaused, GameSpeed Running,
    bool WasSpeedChangedByHand, bool IsBusy = false, bool HasNewOrder = false, float Elapsed = 0f,
    bool HasNewJob = false);

/// <summary>
/// Where the tick left off, and the command it asks for.
/// </summary>
public readonly record struct AwayStep(AwayPause State, bool IsPausing, GameSpeed? ResumeAt);

/// <summary>
/// The away pause as a sequential machine.
/// <list type="bullet">
///   <item>Running with a reason out, it pauses at once.</item>
///   <item>Running an order while the menu stays open, it waits until the game has been idle for
///   a second, then pauses again.</item>
///   <item>Paused with a reason out, it tells its own pause from pressing Pause, and puts the
///   speed back when the reason goes.</item>
///   <item>Anything else, it lets go.</item>
/// </list>
/// A new object every step, each holding what it carried over.
/// </summary>
public abstract record AwayPause
{
    /// <summary>
    /// One shared Watching instance; since records compare by value, it equals any other Watching.
    /// </summary>
    public static readonly AwayPause Start = new Watching();

    /// <summary>
    /// With a private constructor, only the nested records can derive, so the switch in Next covers
    /// every state it can be given.
    /// </summary>
    private AwayPause()
    {
    }

    public sealed record Watching() : AwayPause;

    public sealed record Holding(AwayReason Reason, GameSpeed ResumeAt) : AwayPause;

    public sealed record RunningOrder(float IdleFor = 0f) : AwayPause;

    /// <summary>
    /// The machine stays out of the way in this state until the reason clears, even if the game is
    /// paused.
    /// </summary>
    public sealed record Released() : AwayPause;

    public const float SettleSeconds = 1f;

    public static AwayStep Next(AwayPause state, AwaySnapshot seen) => state switch
    {
        Watching => Watch(seen),
        Holding holding => Hold(holding, seen),
        RunningOrder running => RunOrder(running, seen),
        Released => seen.Away is null ? Stay(Start) : Stay(state),
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "an away pause state Next does not handle"),
    };

    /// <summary>
    /// The line written while our own away pause holds the game; empty with the alert badge off,
    /// null otherwise.
    /// </summary>
    public static string? Badge(AwayPause state, BadgeSettings badges, bool isPaused, bool isChinese) =>
        state is Holding { Reason: var reason } && isPaused
            ? badges.IsAlertBadgeOn
                ? BadgeText(reason).Pick(isChinese)
                : ""
            : null;

    public static Phrase BadgeText(AwayReason reason) => reason switch
    {
        AwayReason.Background => Texts.PausedInBackground,
        AwayReason.Menu => Texts.PausedMenuOpen,
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "an away reason with no badge text"),
    };

    /// <summary>
    /// Only a reason that appears while the game runs and can be paused is taken as its own pause.
    /// The running speed is kept then so it can be put back later.
    /// </summary>
    private static AwayStep Watch(AwaySnapshot seen)
    {
        if (seen.Away is not { } reason)
        {
            return Stay(Start);
        }

        if (seen.IsPaused || !seen.CanPause)
        {
            return Stay(new Released());
        }

        return new AwayStep(new Holding(reason, seen.Running), IsPausing: true, ResumeAt: null);
    }

    private static AwayStep Hold(Holding holding, AwaySnapshot seen)
    {
        // A speed change by hand, or finding the game unpaused, means someone else took over, so
        // no resume is sent.
        if (seen.WasSpeedChangedByHand || !seen.IsPaused)
        {
            return Stay(seen.Away is null ? Start : new Released());
        }

        if (seen.Away is not { } reason)
        {
            return new AwayStep(Start, IsPausing: false, ResumeAt: holding.ResumeAt);
        }

        // A new job outranks a new order: it resumes and lets go instead of waiting to pause
        // again.
        if (reason == AwayReason.Menu && seen.HasNewJob)
        {
            return new AwayStep(new Released(), IsPausing: false, ResumeAt: holding.ResumeAt);
        }

        if (reason == AwayReason.Menu && seen.HasNewOrder)
        {
            // The idle timer starts at zero, so the order gets at least SettleSeconds of quiet
            // before the menu pause returns.
            return new AwayStep(new RunningOrder(0f), IsPausing: false, ResumeAt: holding.ResumeAt);
        }

        return Stay(holding with { Reason = reason });
    }

    private static AwayStep RunOrder(RunningOrder running, AwaySnapshot seen)
    {
        if (seen.Away is not { } reason)
        {
            return Stay(Start);
        }

        if (seen.WasSpeedChangedByHand || seen.IsPaused || !seen.CanPause)
        {
            return Stay(new Released());
        }

        // Going to the background during an order pauses at once, with no settling wait.
        if (reason == AwayReason.Background)
        {
            return new AwayStep(new Holding(reason, seen.Running), IsPausing: true, ResumeAt: null);
        }

        if (seen.HasNewJob)
        {
            return Stay(new Released());
        }

        // Any activity resets the idle timer rather than adding to it.
        if (seen.IsBusy || seen.HasNewOrder)
        {
            return Stay(new RunningOrder(0f));
        }

        // With IdleFor 0.7 and Elapsed 0.4, idleFor is 1.1, which is at least 1, so it pauses and
        // stores the current Running speed to resume at.
        float idleFor = running.IdleFor + seen.Elapsed;
        return idleFor < SettleSeconds
            ? Stay(new RunningOrder(idleFor))
            : new AwayStep(new Holding(reason, seen.Running), IsPausing: true, ResumeAt: null);
    }

    private static AwayStep Stay(AwayPause state) => new(state, IsPausing: false, ResumeAt: null);
}
