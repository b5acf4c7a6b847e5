namespace TimeControl.Core;

/// <summary>
/// What the alert pause sees on one check.
/// </summary>
public readonly record struct AlertSnapshot(bool CanPause, bool IsPaused, bool IsWaveActive,
                                            int EmergenciesFired, int DronesLanded,
                                            bool IsBusy, float ElapsedSeconds,
                                            bool WasSpeedChangedByHand,
                                            AlertSet MoreRaised = default,
                                            bool IsHoldingSpeedUp = false,
                                            bool IsUnderPausableTimer = true);
