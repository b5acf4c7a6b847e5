/*
 * Holds the slow-speed range, three pure helpers and one cached readout. ParseSpeeds turns the
 * player's text into the extended gears. PressFrom classifies a slow press from the pause and
 * slow-gear flags, and NextIndex turns that classification and the gear count into the next gear
 * index, or GamesOwn. Label formats a speed and keeps the last result in a static field shared by
 * all callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TimeControl.Core;

/// <summary>The gears between the game's own speeds, and the state of pressing one.</summary>
public static class SlowGear
{
    /// <summary>Not a speed: the game's own 0.25x/0.5x/1x/2x.</summary>
    public const int GamesOwn = -1;

    /// <summary>Where the range begins.</summary>
    public const float Slowest = 0.05f;

    /// Where it ends.
    public const float Fastest = 0.95f;

    /// <summary>
    /// The last readout built, so the same speed hands back the same string
    /// for as many frames as the game holds it.
    /// </summary>
    private static SpeedLabel? _lastLabel;

    /// <summary>
    /// The speeds the EXTENDED gear plays, read from the player's own box.
    ///
    /// Comma-, semicolon- or space-separated. An entry that is not a finite
    /// number is dropped, every speed is clamped to the range between
    /// <see cref="Slowest"/> and <see cref="Fastest"/>, and repeats are kept once.
    /// </summary>
    public static IReadOnlyList<float> ParseSpeeds(string text)
    {
        // Kept in first-seen order, so the gears play in the order typed.
        List<float> speeds = new();
        // Doubled separators leave no empty tokens, for example "0.1,,0.3 2" gives "0.1", "0.3"
        // and "2".
        string[] tokens = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string token in tokens)
        {
            // Invariant culture makes the dot the only decimal point, and Float style also accepts
            // exponents such as "5e-2".
            if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float speed))
                continue;
            // "NaN" and "Infinity" parse successfully, so they are dropped here rather than
            // clamped.
            if (!float.IsFinite(speed))
                continue;

            // Out-of-range entries snap to the ends, for example 2 becomes 0.95 and 0 becomes
            // 0.05.
            float clamped = Math.Clamp(speed, Slowest, Fastest);
            // Repeats are checked after clamping, so typing both 1 and 2 leaves a single 0.95.
            if (!speeds.Contains(clamped))
                speeds.Add(clamped);
        }

        // Empty or all-invalid text yields an empty list, which NextIndex answers with GamesOwn.
        return speeds;
    }

    /// <summary>
    /// What pressing slow means, from the two things it was written against.
    ///
    /// Read before the handler changes anything — speed is the one thing a gear
    /// press sets on its way in.
    /// </summary>
    public static SlowPress PressFrom(bool isPaused, bool isSlowGearActive)
    {
        // A pause wins over the slow-gear flag.
        if (isPaused) return SlowPress.FromPause;
        return isSlowGearActive ? SlowPress.FromSlowSpeed : SlowPress.FromOtherSpeed;
    }

    /// <summary>
    /// Where the next slow press lands the player, in this order of speed.
    ///
    /// <paramref name="current"/> is the gear of the speed in hand, or
    /// <see cref="GamesOwn"/> for the game's own; anything out of range counts
    /// as the game's own. With no gears at all, the game's own is the answer.
    /// </summary>
    public static int NextIndex(int current, int count, SlowPress from)
    {
        if (count <= 0)
            return GamesOwn;

        // With count 3, a current of 5 or -4 is treated as GamesOwn.
        int gear = current >= GamesOwn && current < count ? current : GamesOwn;

        // With count 3, repeated slow presses cycle -1, 0, 1, 2 and back to -1. A press from pause
        // keeps the gear, and one from any other speed resets to the game's own.
        return from switch
        {
            SlowPress.FromSlowSpeed  => gear == count - 1 ? GamesOwn : gear + 1,
            SlowPress.FromPause      => gear,
            SlowPress.FromOtherSpeed => GamesOwn,
            _                        => throw new ArgumentOutOfRangeException(nameof(from), from, "a slow press NextIndex does not handle"),
        };
    }

    /// The readout for a speed, rebuilt only when the speed changes.
    public static string Label(float speed)
    {
        SpeedLabel? cached = _lastLabel;
        // Bit patterns are compared, so a cached NaN matches NaN, while 0 and -0 count as
        // different speeds.
        if (cached is not null && BitConverter.SingleToInt32Bits(cached.Speed) == BitConverter.SingleToInt32Bits(speed))
            return cached.Text;

        // At most two decimals and no trailing zeros: 0.5 gives "0.5x", 0.05 gives "0.05x", 1
        // gives "1x".
        string text = speed.ToString("0.##", CultureInfo.InvariantCulture) + "x";
        // Speed and text are replaced as one object, so a reader never sees one half without the
        // other.
        _lastLabel = new SpeedLabel(speed, text);
        return text;
    }

    /// <summary>A readout and the speed it showed — the cache's two halves, which only ever change together.</summary>
    private sealed record SpeedLabel(float Speed, string Text);
}
