/*
 * Immutable pair; value equality compares both the state and command.
 */
namespace TimeControl.Core {
    public readonly record struct SleepStep(SleepWatch State, SleepCommand Command);
}
