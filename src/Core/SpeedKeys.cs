namespace TimeControl.Core;

/// <summary>
/// When the speed keys, the pause key and the game's own speed keys are ours to handle.
/// </summary>
public static class SpeedKeys
{
    /// <summary>Whether the keys work in this mode: the normal mode, or any mode on an expedition.</summary>
    public static bool IsModeForKeys(bool isNormalMode, GameTimer timer) =>
        isNormalMode || timer == GameTimer.Expedition;

    /// <summary>Whether the pause key works: after a disaster, on a countdown or on an expedition.</summary>
    public static bool IsPauseKeyLive(bool isAfterDisaster, GameTimer timer) =>
        (isAfterDisaster || GameTimers.IsCountdown(timer) || timer == GameTimer.Expedition);

    /// <summary>
    /// Whether the game's own speed keys are ours: on an expedition, or on a countdown unless it is after a disaster.
    /// </summary>
    public static bool AreGameKeysOurs(bool isAfterDisaster, GameTimer timer) =>
        timer == GameTimer.Expedition ||
        (!isAfterDisaster && GameTimers.IsCountdown(timer));
}
