/*
 * Wake settings are a wake time in seconds, waking on alerts, or both, and IsAnyOn is true when
 * either is set.
 *
 * A state machine for automatic sleep, advanced one turn at a time. Next takes the current state,
 * what the game shows and the settings, and returns a step with the next state and a command; the
 * caller must pass that state back in on the next turn. Awake waits for the player to fall asleep.
 * Asleep waits for an alert or the wake time. Woken waits until the player is up before returning
 * to Start.
 */
using System;

namespace TimeControl.Core;

public readonly record struct SleepUntilStep(SleepUntil State, SleepUntilCommand Command);

/// <summary>The two ways to wake.</summary>
public readonly record struct SleepUntilSettings(int? WakeAtSecond, bool IsWakeOnAlertOn)
{
	public bool IsAnyOn => WakeAtSecond != null || IsWakeOnAlertOn;
}

/// <summary>The auto sleep feature over time.
/// The part that passes with just the clock, without the game.</summary>
public abstract record SleepUntil
{
  /// <summary>Moving from being awake to sleeping.</summary>
  public sealed record Awake : SleepUntil;

  /// <summary>Asleep and will wake when the world reaches the recorded time.</summary>
  /// <param name="WakeAt">The game time to wake, in seconds; null if unknown.</param>
  public sealed record Asleep(long? WakeAt) : SleepUntil;

  /// <summary>Woken after Sleep and moving back to Awake.</summary>
  /// <param name="ByAlert">Whether woken by an alert rather than by reaching the wake time.</param>
  public sealed record Woken(bool ByAlert) : SleepUntil;

  /// <summary>The state with nothing slept yet.</summary>
  public static readonly SleepUntil Start = new Awake();

  /// <summary>
  /// The private constructor leaves the nested records as the only cases, so the switch's discard
  /// arm throws only for a null state.
  /// </summary>
  private SleepUntil() { }

  /// <summary>Decides a step from the state, what has been seen, and the settings.</summary>
  public static SleepUntilStep Next(SleepUntil state, SleepUntilSnapshot seen, SleepUntilSettings settings) =>
      state switch
      {
        Awake => Watch(seen, settings),
        Asleep asleep => Sleep(asleep, seen, settings),
        Woken woken => Rise(woken, seen),
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "a sleep until state Next does not handle"),
      };

  private static SleepUntilStep Watch(SleepUntilSnapshot seen, SleepUntilSettings settings)
  {
    // If any of these checks fails, the machine stays at Start, so a sleep is tracked only while
    // the player is asleep, can be woken, and at least one feature is on.
    if (!seen.IsAsleep || !seen.IsWakeable || !settings.IsAnyOn)
      return Stay(Start);
    // WakeAt stays null when no wake second is set or no clock reading exists, and then only an
    // alert can end the sleep.
    return Stay(new Asleep(settings.WakeAtSecond is int second && seen.Reading is ClockReading reading
        ? reading.Next(second) : null));
  }

  private static SleepUntilStep Sleep(Asleep asleep, SleepUntilSnapshot seen, SleepUntilSettings settings)
  {
    if (!seen.IsAsleep)
      return Stay(Start);
    // The alert is checked before the wake time, so when both hold in the same turn, ByAlert is
    // recorded as true.
    if (settings.IsWakeOnAlertOn && seen.IsNewAlert)
      return new SleepUntilStep(new Woken(true), SleepUntilCommand.Wake);
    if (asleep.WakeAt is long wakeAt && seen.Reading is ClockReading reading && reading.Total >= wakeAt)
      return new SleepUntilStep(new Woken(false), SleepUntilCommand.Wake);
    return Stay(asleep);
  }

  /// <summary>
  /// Stays Woken while the player is still asleep or the game is fast-forwarding; the pause
  /// command is issued only after an alert wake while unpaused.
  /// </summary>
  private static SleepUntilStep Rise(Woken woken, SleepUntilSnapshot seen) =>
      seen.IsAsleep || seen.IsGameFastForwarding
          ? Stay(woken)
          : new SleepUntilStep(Start, woken.ByAlert && !seen.IsPaused
              ? SleepUntilCommand.Pause : SleepUntilCommand.None);

  private static SleepUntilStep Stay(SleepUntil state) => new(state, SleepUntilCommand.None);
}
