/*
 * Each tick, Next turns the state and a snapshot into the next state, plus an optional speed to
 * slow to or to restore. Slowed keeps the speed that was running when slowing began, so that speed
 * can come back when work returns.
 */
namespace TimeControl.Core;
using static System.Math;

public readonly record struct QueueSlowStep(QueueSlow State, GameSpeed? SlowTo, GameSpeed? RestoreTo);

public abstract record QueueSlow
{
	public sealed record Watching(float? QueueEmptySeconds) : QueueSlow;
	public sealed record Slowed(GameSpeed Before) : QueueSlow;

	private QueueSlow() { }

	public static readonly QueueSlow Start = new Watching(null);

	public static QueueSlowStep Next(QueueSlow state, QueueSlowSnapshot seen, GameSpeed target) => state switch
	{
		Watching watching => Watch(watching, seen, target),
		Slowed slowed     => HoldSlow(slowed, seen),
		_ => throw new ArgumentOutOfRangeException(nameof(state), state, "a queue slow state Next does not handle"),
	};

	public static bool IsFaster(GameSpeed speed, GameSpeed than) => Rank(speed) > Rank(than);

	static QueueSlowStep Watch(Watching watching, QueueSlowSnapshot seen, GameSpeed target)
	{
		var (empty, settled) = QueueRunOut.Track(watching.QueueEmptySeconds, seen.IsBusy, seen.ElapsedSeconds);
		return settled && seen.CanSlow && !seen.IsPaused && IsFaster(seen.Running, target)
			? new(new Slowed(seen.Running), target, null)
			: Stay(new Watching(empty));
	}

	/// <summary>
	/// A speed change made by hand, or losing CanSlow, drops back to watching with no restore.
	/// Otherwise an empty queue stays slowed, and a busy one restores Before and restarts the timer
	/// at 0.
	/// </summary>
	static QueueSlowStep HoldSlow(Slowed slowed, QueueSlowSnapshot seen)
		=> seen.WasSpeedChangedByHand || !seen.CanSlow
			? Stay(new Watching(seen.IsBusy ? 0f : null))
			: !seen.IsBusy
				? Stay(slowed)
				: new(new Watching(0f), null, slowed.Before);

	/// <summary>
	/// Negative gears count as 0, so Triple in gear 2 ranks 6, above Double at 3, any unlisted
	/// level (Normal) at 2 and Slow at 1.
	/// </summary>
	static int Rank(GameSpeed speed) => speed.Level switch
	{
		PauseToggle.Paused => 0,
		PauseToggle.Slow   => 1,
		PauseToggle.Double => 3,
		PauseToggle.Triple => 4 + Max(speed.Gear, 0),
		_                  => 2,
	};

	static QueueSlowStep Stay(QueueSlow state) => new(state, null, null);
}
