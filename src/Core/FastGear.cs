/*
 * The fast counterpart of SlowGear: the gears above the game's Fastest speed, each a multiple of
 * it. ParseMultiples turns the player's text into the multiples, PressFrom classifies a press from
 * the speed being left, and GearAfter turns that into the next gear. HeldScale and HoldKeyScale
 * give the scale to hold, capped at MostScale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TimeControl.Core;

/// <summary>The gears above the game's Fastest speed, and the state of pressing one.</summary>
public static class FastGear
{
    /// <summary>Gear 0: the game's own Fastest; gear n is the nth multiple.</summary>
    public const int GamesOwn = 0;

    /// <summary>The smallest multiple of Fastest a gear plays.</summary>
    public const float Lowest = 1.1f;

    /// <summary>The largest multiple of Fastest.</summary>
    public const float Highest = 10f;

    /// <summary>No held speed goes past this scale.</summary>
    public const float MostScale = 40f;

    /// <summary>
    /// The multiples the fast gears play, read from the player's comma-separated text. An entry
    /// that is not a finite number is dropped, every multiple is clamped to the range between
    /// <see cref="Lowest"/> and <see cref="Highest"/>, and repeats are kept once. Empty text
    /// leaves only the game's own Fastest.
    /// </summary>
    public static IReadOnlyList<float> ParseMultiples(string text)
    {
        List<float> multiples = new();
        foreach (string token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float multiple)
                || !float.IsFinite(multiple))
                continue;

            // Clamped before the repeat check, so 20 and 10 leave a single 10.
            float clamped = Math.Clamp(multiple, Lowest, Highest);
            if (!multiples.Contains(clamped))
                multiples.Add(clamped);
        }

        return multiples;
    }

    /// <summary>The hold key's multiple of Fastest, from 1 to <see cref="Highest"/>; not a finite number gives 1.</summary>
    public static float ClampHoldMultiple(float multiple)
        => float.IsFinite(multiple) ? Math.Clamp(multiple, 1f, Highest) : 1f;

    /// <summary>The readout of a multiple: 2 gives "2x", 1.5 gives "1.5x".</summary>
    public static string Label(float multiple)
        => multiple.ToString("0.##", CultureInfo.InvariantCulture) + "x";

    /// <summary>
    /// The scale a fast gear holds: the game's Fastest times the multiple, capped at
    /// <see cref="MostScale"/>, or null when that is no faster than the game's own Fastest.
    /// </summary>
    public static float? HeldScale(float gameFast, float multiple)
    {
        float scale = Math.Min(gameFast * multiple, MostScale);
        return scale > gameFast ? scale : null;
    }

    /// <summary>The gear if it is one of the count gears or the game's own, else the game's own.</summary>
    public static int Valid(int gear, int count)
        => gear >= GamesOwn && gear <= count ? gear : GamesOwn;

    /// <summary>What pressing Fastest means, read from the speed being left.</summary>
    public static FastPress PressFrom(bool isPaused, int level)
    {
        // A pause wins over the level.
        if (isPaused) return FastPress.FromPause;
        return level == PauseToggle.Triple ? FastPress.FromFastSpeed : FastPress.FromOtherSpeed;
    }

    /// <summary>
    /// The gear after a change to <paramref name="level"/>. At level 3, a press from the fast
    /// speed moves to the next gear and after the last back to the game's own; one from pause
    /// keeps the gear, and one from another speed resets it. Leaving for another running level
    /// resets the gear, and a pause keeps it.
    /// </summary>
    public static int GearAfter(int gear, int count, int level, FastPress from)
    {
        int valid = Valid(gear, count);
        if (level == PauseToggle.Paused) return valid;
        if (level != PauseToggle.Triple) return GamesOwn;
        return from switch
        {
            FastPress.FromFastSpeed  => valid == count ? GamesOwn : valid + 1,
            FastPress.FromPause      => valid,
            FastPress.FromOtherSpeed => GamesOwn,
            _                        => throw new ArgumentOutOfRangeException(nameof(from), from, "a fast press GearAfter does not handle"),
        };
    }

    /// <summary>
    /// The scale the game's hold-to-speed-up key runs at: the game's Fastest times the multiple,
    /// capped at <see cref="MostScale"/>, or null for a multiple of 1 or less (the game's own).
    /// </summary>
    public static float? HoldKeyScale(float gameFast, float multiple)
        => multiple <= 1f ? null : Math.Min(gameFast * multiple, MostScale);

    /// <summary>The gear, counted from 1, of the largest multiple; the game's own for none.</summary>
    public static int FastestGear(IReadOnlyList<float> multiples)
    {
        int fastest = GamesOwn;
        for (int index = 0; index < multiples.Count; index++)
        {
            if (fastest == GamesOwn || multiples[index] > multiples[fastest - 1])
                fastest = index + 1;
        }

        return fastest;
    }
}
