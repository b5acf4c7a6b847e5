/*
 * Immutable record of the game timer, clock reading, pause, sleep and busy flags, and elapsed
 * seconds.
 */
namespace TimeControl.Core;

public readonly record struct WaitSnapshot(
    GameTimer Timer,
    ClockReading? Reading,
    bool IsPaused,
    bool WasSpeedChangedByHand,
    bool IsBusy,
    bool IsAsleep,
    bool IsSleepWatched,
    bool IsGameFastForwarding,
    float ElapsedSeconds,
    bool IsHeldAway = false);
