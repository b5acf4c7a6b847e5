/*
 * Turns typed hours into seconds of the day, wraps any second count into one day, measures the
 * span to a time's next occurrence and formats a time as hours and minutes, all with the invariant
 * culture.
 */
using System.Globalization;

namespace TimeControl.Core;

/// <summary>How a wall clock's hour is read out as seconds of the day.</summary>
public static class ClockHour
{
    /// <summary>Seconds in a day.</summary>
    public const int Day = 24 * 60 * 60;

    /// <summary>Seconds in an hour.</summary>
    public const int Hour = 60 * 60;

    /// <summary>07:00, in seconds of the day.</summary>
    public const int Morning = 7 * Hour;

    /// <summary>A fullwidth colon, read as a normal one.</summary>
    private const char FullWidthColon = '：';

    /// <summary>
    /// The hour written as a number of hours (9) or hours and minutes (9:30); null when
    /// the text is empty.
    /// </summary>
    /// <returns>False on anything else, which is rather not answered than answered at random.</returns>
    public static bool TryParse(string? text, out int? secondOfDay)
    {
        secondOfDay = null;
        // Null reads as empty, and only surrounding whitespace is trimmed.
        string normalized = (text ?? "").Trim().Replace(FullWidthColon, ':');

        if (normalized.Length == 0)
        {
            // Empty input succeeds with a null time.
            return true;
        }

        string[] parts = normalized.Split(':');

        // More than one colon fails, as does an hour over 23.
        if (parts.Length > 2 || !TryPart(parts[0], 23, out int hour))
        {
            return false;
        }

        int minute = 0;

        if (parts.Length == 2)
        {
            // Minutes take exactly two digits.
            if (parts[1].Length != 2 || !TryPart(parts[1], 59, out minute))
            {
                return false;
            }
        }

        // For 9:30, 9 * 3600 + 30 * 60 gives 34200; a bare 9 gives 32400.
        secondOfDay = hour * Hour + minute * 60;

        return true;
    }

    /// <summary>
    /// The seconds from one time of day until the next time the clock reads the other -
    /// a whole day when they are the same.
    /// </summary>
    public static int SecondsUntil(int fromSecondOfDay, int toSecondOfDay)
    {
        // Wrap uses (x % Day + Day) % Day because the C# remainder keeps the dividend's sign: from
        // 23:00 (82800) to 01:00 (3600) is -79200, which wraps to 7200.
        int span = Wrap((long)toSecondOfDay - fromSecondOfDay);

        return span == 0 ? Day : span;
    }

    /// <summary>The time of day written as 08:05.</summary>
    public static string Label(int secondOfDay)
    {
        // Out-of-range input is wrapped first, so -60 prints as 23:59.
        int wrapped = Wrap(secondOfDay);

        return (wrapped / Hour).ToString("00", CultureInfo.InvariantCulture) +
               ":" +
               (wrapped % Hour / 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// <paramref name="seconds"/> brought back into the day - 64-bit so a moment counted
    /// from the game's start wraps as exactly as one counted from midnight.
    /// </summary>
    internal static int Wrap(long seconds) => (int)((seconds % Day + Day) % Day);

    /// <summary>
    /// One part: one or two digits and nothing else, no more than <paramref name="most"/>.
    /// </summary>
    private static bool TryPart(string text, int most, out int value)
    {
        int length = text.Length;

        // NumberStyles.None rejects signs and spaces, so " 9", "+9" and "-1" fail, and the length
        // test rejects "009".
        if (length >= 1 &&
            length <= 2 &&
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) &&
            value <= most)
        {
            return true;
        }

        // The value is reset because TryParse may have set it to a number over the limit.
        value = 0;

        return false;
    }
}
