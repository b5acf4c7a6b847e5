/*
 * Turns a clock reading in seconds into countdown text under the in-game clock. NightIn and WaveIn
 * compute the seconds remaining, Text joins one line per enabled countdown, and Script hands that
 * text to ClockNotes, which removes the element when the text is empty.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace TimeControl.Core;

public readonly record struct CountdownSettings(bool IsNightOn, bool IsWaveOn);

/// <summary>
/// The countdowns that sit under the in-game clock. They are always measured
/// from now to a future moment - until night falls, or until the wave - and
/// shown to the minute.
/// </summary>
public static class Countdowns
{
    public const string ElementId = "tc-countdown";

    private const int SecondsPerHour = ClockHour.Hour;
    private const int SecondsPerDay = ClockHour.Day;

    // The clock's dawn and nightfall.
    private const int DayStarts = ClockHour.Morning;
    private const int NightStarts = AlertMemory.NightStartHour * SecondsPerHour;

    /// <summary>
    /// Seconds until night falls, or <c>null</c> if it is already night.
    /// </summary>
    public static int? NightIn(long clockSeconds)
    {
        // Only the time of day matters. For example, 100000 seconds is 13600 seconds into the
        // second day, before DayStarts, so the result is null. A negative reading leaves a
        // negative remainder, which also counts as night.
        int intoDay = (int)(clockSeconds % SecondsPerDay);
        // At 10:00 (36000) the result is 68400 - 36000 = 32400 seconds, nine hours.
        return intoDay is < DayStarts or >= NightStarts ? null : NightStarts - intoDay;
    }

    /// <summary>
    /// Seconds until the wave: the nearest clock hour from <paramref name="waveHours"/>
    /// still ahead today, or the lure's seconds left - whichever comes sooner.
    /// <c>null</c> if neither is pending.
    /// </summary>
    public static int? WaveIn(long clockSeconds, IEnumerable<int> waveHours, int lureSecondsLeft)
    {
        int intoDay = (int)(clockSeconds % SecondsPerDay);

        // A lure with no seconds left is ignored. Otherwise the lure is the starting candidate
        // that a wave hour must beat.
        int? nearest = lureSecondsLeft > 0 ? lureSecondsLeft : null;
        foreach (int hour in waveHours)
        {
            // Hours already reached today give an offset of zero or less and are skipped, so the
            // search never rolls over into the next day. At 10:00 with hours 6 and 22, the result
            // is 79200 - 36000 = 43200 unless the lure is sooner.
            int offset = hour * SecondsPerHour - intoDay;
            if (offset > 0 && offset < (nearest ?? int.MaxValue))
                nearest = offset;
        }
        return nearest;
    }

    /// <summary>
    /// Both countdowns, one per toggle. Empty while nothing is to be shown,
    /// so <see cref="ClockNotes.Script"/> takes the element out.
    /// </summary>
    public static string Text(int? nightIn, int? waveIn, CountdownSettings settings, bool isChinese)
    {
        var lines = new List<string>();
        // Zero and negative values are dropped as well as null, so a finished countdown vanishes
        // instead of reading zero.
        if (settings.IsNightOn && nightIn is { } night && night > 0)
            lines.Add(Line(KeysTexts.NightIn, night, isChinese));

        if (settings.IsWaveOn && waveIn is { } wave && wave > 0)
            lines.Add(Line(KeysTexts.WaveIn, wave, isChinese));

        return string.Join("\n", lines);
    }

    /// <summary>
    /// To the minute: every leftover second is rounded up, so a
    /// countdown never reads a minute that hasn't quite run out.
    /// </summary>
    public static string Duration(int seconds, bool isChinese)
    {
        // For example, 3601 seconds is about 60.02 minutes, rounded up to 61, which reads as 1
        // hour and 1 minute. 59 seconds reads as 1 minute.
        int minutes = (int)Math.Ceiling(Math.Max(seconds, 0) / 60.0);
        int hours = minutes / 60;
        int minute = minutes % 60;

        string h = hours + KeysTexts.Hours.Pick(isChinese);
        string m = minute + KeysTexts.Minutes.Pick(isChinese);

        // A Chinese counter already is its own gap.
        if (hours == 0) return m;
        if (minute == 0) return h;
        return isChinese ? h + m : h + " " + m;
    }

    /// <summary>
    /// The script that shows the countdowns under the clock. Empty text
    /// takes the element out.
    /// </summary>
    public static string Script(string text) => ClockNotes.Script(ElementId, text);

    private static string Line(Phrase label, int seconds, bool isChinese) =>
        label.Pick(isChinese) + " " + Duration(seconds, isChinese);
}
