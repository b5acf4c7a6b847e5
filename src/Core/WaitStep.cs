/*
 * Pairs a wait state with the command chosen for it.
 */
namespace TimeControl.Core;

public readonly record struct WaitStep(WaitUntil State, WaitCommand Command);
