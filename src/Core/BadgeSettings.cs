namespace TimeControl.Core;

/// <summary>
/// The switches for the pause badge, one for each kind of pause.
/// </summary>
public readonly record struct BadgeSettings(bool IsIdleBadgeOn, bool IsPauseKeyBadgeOn, bool IsAlertBadgeOn);
