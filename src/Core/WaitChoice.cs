/*
 * Models the closed set of requests a wait-menu button can make: a timed wait, an alarm some hours
 * ahead, or cancelling either.
 */
namespace TimeControl.Core;

/// <summary>
/// What a wait-menu button asks for.
/// </summary>
public abstract record WaitChoice
{
    /// <summary>
    /// Private, so only the nested records can derive, and a switch over these four choices covers
    /// every case.
    /// </summary>
    private WaitChoice()
    {
    }

    /// <summary>Wait for <paramref name="Hours"/> of the given <paramref name="Kind"/>.</summary>
    public sealed record WaitFor(WaitKind Kind, int Hours = 0) : WaitChoice;

    /// <summary>Set an alarm <paramref name="Hours"/> ahead.</summary>
    public sealed record AlarmIn(int Hours) : WaitChoice;

    /// <summary>Stop the pending wait.</summary>
    public sealed record CancelWait : WaitChoice;

    /// <summary>Clear the quick alarm.</summary>
    public sealed record CancelAlarm : WaitChoice;
}
