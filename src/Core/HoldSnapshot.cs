/*
 * What the hold keys see each tick, and where a hold began.
 */
namespace TimeControl.Core;

/// <summary>
/// The keys down this tick, whether a hold may run, whether others changed the speed, and the
/// speed now, for <see cref="HoldKeys.Next"/>.
/// </summary>
public readonly record struct HoldSnapshot(
    bool IsFastDown, bool IsSlowDown, bool CanHold, bool WasChangedByOthers, HeldFrom Now, bool IsGameKeyDown);

/// <summary>Where a hold began: paused or not, by the pause key or not, and the speed running.</summary>
public sealed record HeldFrom(bool WasPaused, bool WasPausedByKey, SpeedTarget Running);
