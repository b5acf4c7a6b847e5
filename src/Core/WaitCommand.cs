/*
 * Closed set of wait actions: the private constructor lets only the nested records derive from
 * WaitCommand.
 */
namespace TimeControl.Core;

public abstract record WaitCommand
{
	/// <summary>
	/// Shared None instance; records compare by value, so any new None also equals it.
	/// </summary>
	public static readonly WaitCommand Nothing = new None();

	private WaitCommand()
	{
	}

	public sealed record None : WaitCommand;

	public sealed record FastForward(GameSpeed Speed) : WaitCommand;

	public sealed record Arrive(GameSpeed Before) : WaitCommand;

	public sealed record ResumeTo(GameSpeed Before) : WaitCommand;

	public sealed record Restore(GameSpeed Before) : WaitCommand;

	public sealed record HandToSleep(GameSpeed Before) : WaitCommand;
}
