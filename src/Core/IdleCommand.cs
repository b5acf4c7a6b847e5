/*
 * Commands the idle pause machine emits: do nothing, pause the game, or resume at a stored speed
 * level.
 */
namespace TimeControl.Core;

public abstract record IdleCommand
{
    public static readonly IdleCommand Nothing = new None();
    public static readonly IdleCommand PauseGame = new Pause();

    private IdleCommand()
    {
    }

    public sealed record None : IdleCommand;
    public sealed record Pause : IdleCommand;
    public sealed record Resume(int Level) : IdleCommand;
}
