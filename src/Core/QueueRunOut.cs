/*
 * Debounces the empty queue: the caller keeps the returned timer and passes it back on each tick.
 */
namespace TimeControl.Core;

/// <summary>
/// When the queue has been empty long enough for the auto-pause.
/// </summary>
public static class QueueRunOut
{
    public const float SettleSeconds = 0.3f;

    /// <summary>
    /// Advances the debounce timer by one tick and reports whether the auto-pause should fire.
    /// </summary>
    public static (float? Timer, bool ShouldPause) Track(float? emptySeconds, bool isBusy, float elapsedSeconds)
    {
        // Busy: the timer restarts from zero.
        if (isBusy)
        {
            return (0f, false);
        }

        // Idle without a prior busy observation: no timer.
        if (emptySeconds is not { } seconds)
        {
            return (null, false);
        }

        var accumulated = seconds + elapsedSeconds;
        // With 0.3 needed, a timer of 0.2 plus a 0.15 tick reaches 0.35 and fires, returning null
        // so it fires only once until the queue is busy again.
        return accumulated >= SettleSeconds ? ((float?)null, true) : (accumulated, false);
    }
}
