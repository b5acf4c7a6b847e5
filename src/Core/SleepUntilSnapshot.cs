namespace TimeControl.Core;

/// <summary>What we can see of the game this tick.</summary>
public readonly record struct SleepUntilSnapshot(
	bool IsAsleep,
	bool IsWakeable,
	ClockReading? Reading,
	bool IsNewAlert,
	bool IsGameFastForwarding,
	bool IsPaused);
