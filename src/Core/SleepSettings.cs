namespace TimeControl.Core;

/// <summary>The part of the settings the sleep actuator reads.</summary>
public readonly record struct SleepSettings(
  bool IsFastForwardOn,
  bool IsPauseOnWakeOn,
  int FastestGear);
