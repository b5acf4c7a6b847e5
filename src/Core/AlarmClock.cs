/*
 * Steps an immutable alarm state once per frame. Next takes the previous state, a snapshot and the
 * current settings, and returns the new state with the ring that fired, if any, so the caller must
 * feed the returned state back in. Both alarm times are dropped whenever the timer changes,
 * waiting is impossible or there is no reading. A one-off alarm is marked spent after ringing,
 * while a daily one is rescheduled.
 */
namespace TimeControl.Core;

public readonly record struct AlarmStep(AlarmClock State, AlarmRing? Rang);

public sealed record AlarmClock(long? SetAlarmAt, long? QuickAlarmAt, GameTimer Timer,
                                AlarmSettings ArmedFor, AlarmSettings? SpentOnce)
{
    public static readonly AlarmClock Start = new(null, null, GameTimer.Other, default, null);

    /// <summary>
    /// Keeps ArmedFor and SpentOnce, so a spent one-off alarm stays spent in a new world, but drops
    /// both times and the timer.
    /// </summary>
    public static AlarmClock ForNewWorld(AlarmClock state)
        => Start with { ArmedFor = state.ArmedFor, SpentOnce = state.SpentOnce };

    public static bool CanRingUnder(GameTimer timer) => WaitUntil.CanWait(timer);

    /// <summary>
    /// Follow runs first so a timer change clears old alarms before the quick one is set; e.g.
    /// Total 1000 and 2 hours give 1000 + 7200 = 8200.
    /// </summary>
    public static AlarmClock SetQuick(AlarmClock state, ClockReading reading,
                                      GameTimer timer, int hours)
        => Follow(state, timer) with { QuickAlarmAt = reading.Total + hours * 3600L };

    public static AlarmClock CancelQuick(AlarmClock state)
        => state with { QuickAlarmAt = null };

    public static AlarmStep Next(AlarmClock state, AlarmSnapshot seen,
                                 AlarmSettings settings)
    {
        if (!CanRingUnder(seen.Timer) || seen.Reading is not { } reading)
        {
            // Records the timer so the next frame's Follow sees no change; ArmedFor and SpentOnce
            // survive.
            return Stay(state with { SetAlarmAt = null, QuickAlarmAt = null,
                                     Timer = seen.Timer });
        }

        var armed = Arm(Follow(state, seen.Timer), reading, settings);
        // Rings only when it can be confirmed; otherwise nothing changes and the ring waits for a
        // later check.
        if (!seen.CanRing) return Stay(armed);

        if (armed.QuickAlarmAt is { } quick && reading.Total >= quick)
            return new AlarmStep(armed with { QuickAlarmAt = null }, AlarmRing.Quick);

        // Only one ring per step: if both are due, quick rings now and set on the next call.
        if (armed.SetAlarmAt is not { } set || reading.Total < set)
            return Stay(armed);

        // Recording SpentOnce stops Arm from re-arming the same one-off settings.
        var next = settings is { IsDaily: true, SecondOfDay: { } second }
            ? armed with { SetAlarmAt = reading.Next(second) }
            : armed with { SetAlarmAt = null, SpentOnce = settings };
        return new AlarmStep(next, AlarmRing.Set);
    }

    private static AlarmClock Follow(AlarmClock state, GameTimer timer) =>
        state.Timer != timer
            ? state with { SetAlarmAt = null, QuickAlarmAt = null, Timer = timer }
            : state;

    private static AlarmClock Arm(AlarmClock state, ClockReading reading,
                                  AlarmSettings settings)
    {
        // New settings clear SpentOnce, so a fresh one-off alarm can arm.
        if (state.ArmedFor != settings)
        {
            state = state with { SetAlarmAt = null, ArmedFor = settings, SpentOnce = null };
        }

        // Arms only when no time is set, a second of day exists and these settings aren't spent.
        return state.SetAlarmAt is not null ||
               settings.SecondOfDay is not { } second ||
               state.SpentOnce == settings
            ? state
            : state with { SetAlarmAt = reading.Next(second) };
    }

    private static AlarmStep Stay(AlarmClock state) => new(state, null);
}
