/*
 * Decides whether a rest earns the buff and which wake reward follows it. BuffHold keeps at most
 * one held sleep value.
 */
namespace TimeControl.Core;

public static class SleepRest
{
	/// <summary>The shortest rest that earns the Rested buff.</summary>
	public const float MinHours = 3f;

	public static bool EarnsBuff(float slept, float needed) => slept >= needed;

	public static WakeReward Plan(bool earnsBuff, bool hasFinishStep, bool rewardPending)
		=> hasFinishStep
			? earnsBuff           ? WakeReward.Finished      : WakeReward.BuffHeldBack
			: earnsBuff && rewardPending ? WakeReward.TimedRewardFired : WakeReward.NothingMore;
}

public sealed class BuffHold
{
	private long? _held;

	public bool IsAny => _held != null;

	public void Hold(long sleep) => _held = sleep;
	public void Clear() => _held = null;

	/// <summary>
	/// Succeeds only for the held value and clears it, so a second Take for the same sleep returns
	/// false.
	/// </summary>
	public bool Take(long sleep)
	{
		if (_held != sleep) return false;
		_held = null;
		return true;
	}
}
