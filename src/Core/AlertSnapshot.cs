namespace TimeControl.Core;

/// <summary>
/// What an alert-paused fast-forward sees during one frame.
/// </summary>
public readonly record struct AlertSnapshot(bool CanPause, bool IsPaused, bool IsWaveActive,
                                            int EmergenciesFired, int DronesLanded,
                                            bool IsBusy, float ElapsedSeconds,
                                            bool WasSpeedChangedByHand,
                                            AlertSet MoreRaised = default,
                                            bool IsHoldingSpeedUp = false,
                                            bool IsUnderWaitedTimer = true);
