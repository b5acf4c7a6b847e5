namespace TimeControl.Core;

/// <summary>Everything the alarm check reads off the game, gathered in one place.</summary>
public readonly record struct AlarmSnapshot(GameTimer Timer, ClockReading? Reading, bool CanRing);
