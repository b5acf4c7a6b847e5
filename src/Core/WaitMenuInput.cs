namespace TimeControl.Core;

/// <summary>
/// Everything the wait menu needs to build itself, held as plain values:
/// the current page, the pending wait, the clock reading, the alarms and the player's state.
/// </summary>
public readonly record struct WaitMenuInput(
    HudPage Page,
    WaitUntil Wait,
    ClockReading Reading,
    long? QuickAlarmAt,
    int? AlarmSecond,
    bool IsBrewing,
    bool IsBusy,
    bool CanStartWait,
    bool IsChinese);
