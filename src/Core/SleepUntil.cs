/*
 * Wake settings are a wake time in seconds, waking on alerts, or both, and IsAnyOn is true when
 * either is set.
 */
namespace TimeControl.Core;

public readonly record struct SleepUntilStep(SleepUntil State, SleepUntilCommand Command);

/// <summary>The two ways to wake.</summary>
public readonly record struct SleepUntilSettings(int? WakeAtSecond, bool IsWakeOnAlertOn)
{
	public bool IsAnyOn => WakeAtSecond != null || IsWakeOnAlertOn;
}
