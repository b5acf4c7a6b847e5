/*
 * Holds which alerts pause the game, plus whether danger alerts pause while speed-up is held.
 */
namespace TimeControl.Core;

/// <summary>
/// Which alerts pause the game.
/// </summary>
public readonly record struct AlertSettings(bool IsWaveOn, bool IsEmergencyOn,
                                            bool IsDroneArrivalOn, bool IsQueueEmptyOn,
                                            AlertSet MoreOn = default,
                                            bool IsDangerWhileHoldingOn = true)
{
    public static readonly AlertSet Danger = AlertSet.Of(
        Alert.Wave, Alert.Emergency, Alert.HouseHit, Alert.TrapHit, Alert.LowVitality);

    /// <summary>
    /// Ignores IsDangerWhileHoldingOn.
    /// </summary>
    public bool IsAnyOn =>
        IsWaveOn || IsEmergencyOn || IsDroneArrivalOn || IsQueueEmptyOn || !MoreOn.IsEmpty;

    /// <summary>
    /// Independent of the per-alert flags: only the five Danger alerts count.
    /// </summary>
    public bool PausesWhileHolding(Alert alert) => IsDangerWhileHoldingOn && Danger.Has(alert);
}
