namespace TimeControl.Core;

/// <summary>What the Alarm settings ask; null SecondOfDay turns the alarm off.</summary>
/// <param name="SecondOfDay">The daily alarm time, or null for no alarm.</param>
/// <param name="IsDaily">Whether the alarm rings every day rather than once.</param>
public readonly record struct AlarmSettings(int? SecondOfDay, bool IsDaily);
