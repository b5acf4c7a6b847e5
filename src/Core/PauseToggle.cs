/*
 * Maps the pause key onto a speed level: pause when running, otherwise resume at the last running
 * level. Any value outside 1 to 4 resumes at Normal, so Target(true, 0) and Target(true, 9) both
 * give 1.
 */
namespace TimeControl.Core;

/// <summary>
/// Which speed level the pause key writes.
/// </summary>
public static class PauseToggle
{
    // The speed levels, named once so a call site says which speed it means.
    public const int Paused = 0;
    public const int Normal = 1;
    public const int Double = 2;
    public const int Triple = 3;
    public const int Slow = 4;

    /// <summary>
    /// What the key writes: pauses a running game, and resumes a paused one at the last
    /// running level.
    /// </summary>
    public static int Target(bool isPaused, int lastRunningLevel) =>
        isPaused ? RunningLevel(lastRunningLevel) : Paused;

    /// <summary>The level to resume at; anything outside the running levels falls back to Normal.</summary>
    public static int RunningLevel(int level) => level is >= Normal and <= Slow ? level : Normal;
}
