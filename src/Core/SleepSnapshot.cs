namespace TimeControl.Core;

/// <summary>What the game looks like this turn, passed in as plain values.</summary>
public readonly record struct SleepSnapshot(
  bool IsAsleep,
  bool IsGameFastForwarding,
  bool IsBusy,
  bool IsPaused,
  GameSpeed Running,
  bool WasSpeedChangedByHand,
  bool IsLeavingExpedition);
