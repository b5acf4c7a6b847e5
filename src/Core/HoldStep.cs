namespace TimeControl.Core
{
    /// <summary>
    /// Where the hold keys go next, and what the world should do about it.
    /// <see cref="HoldKeys.Next"/> decides; it runs no command.
    /// </summary>
    public readonly record struct HoldStep(HoldKeys State, HoldCommand Command);
}
