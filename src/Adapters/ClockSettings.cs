/*
 * Bundles the clock options into one immutable record, with the alert and badge settings nested as
 * their own values.
 */
using TimeControl.Core;

namespace TimeControl.Adapters;

internal sealed record ClockSettings(
    bool IsIdleFreezeOn,
    float IdleFreezeDelaySeconds,
    bool IsSleepFastForwardOn,
    bool IsPauseOnWakeOn,
    bool IsExpeditionOn,
    AlertSettings Alerts,
    BadgeSettings Badges,
    bool AreSpeedButtonsOn,
    string PauseOverlayCss);
