/*
 * Value records for a start snapshot of on state, timer and mode, and a pause step.
 */
namespace TimeControl.Core;

public readonly record struct StartSnapshot(bool IsOn, GameTimer Timer, bool IsNormalMode);

public readonly record struct StartStep(StartPause State, bool ShouldPause);
