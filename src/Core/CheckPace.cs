/*
 * Paces a recurring check to every tenth of a clock second, or at once when wanted. Callers pass
 * the stored pace to Take and store the returned Pace in its place.
 */
namespace TimeControl.Core;

/// <summary>One of the recurring things just fallen due - what the wait was, and where it stood.</summary>
/// <param name="Pace">Where the wait stands now; keep it in the place of the old one.</param>
/// <param name="ElapsedSeconds">
/// How long the wait had run since it was last taken, in the clock's own seconds; zero on
/// the first take.
/// </param>
public readonly record struct CheckDue(CheckPace Pace, float ElapsedSeconds);

/// <summary>
/// When the next check is due, and when the last one was taken.
/// </summary>
public readonly record struct CheckPace(float NextAt, float LastAt)
{
    /// <summary>How far apart the checks are, in the clock's own seconds.</summary>
    public const float Seconds = 0.1f;

    /// <summary>The wait when none has been taken.</summary>
    public static readonly CheckPace Start = new(0f, -1f);

    /// <summary>Takes the wait if it has come up or is wanted, or returns null.</summary>
    /// <param name="now">The clock's own seconds now.</param>
    public static CheckDue? Take(CheckPace pace, float now, bool isWanted)
    {
        // When the check is neither due nor wanted, the stored pace stays as it was.
        if (now < pace.NextAt && !isWanted)
        {
            return null;
        }

        // Zero on the first take, else the seconds since the last one.
        float elapsed = pace.LastAt < 0 ? 0 : now - pace.LastAt;

        // The next due time counts from now, not from the old NextAt: with LastAt 0.9 and now
        // 1.03, elapsed is 0.13 and the next check falls at 1.13.
        return new CheckDue(new CheckPace(now + Seconds, now), elapsed);
    }
}
