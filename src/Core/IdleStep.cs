/*
 * Pairs the next idle pause state with the command the caller must carry out.
 */
namespace TimeControl.Core;

public readonly record struct IdleStep(IdlePause State, IdleCommand Command);
