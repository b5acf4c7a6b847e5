/*
 * Per-tick view of game conditions that the idle pause machine reads.
 */
namespace TimeControl.Core;

public readonly record struct IdleSnapshot(
    bool CanFreeze,
    bool IsBusy,
    bool IsPaused,
    float ElapsedSeconds,
    int RunningLevel,
    bool IsLeavingExpedition);
