/*
 * Build gathers candidate scales into LadderSteps, each pairing a scale with the SpeedTarget it
 * sets. It drops any scale within SameSpeed of one already added and sorts the rest slowest first.
 * Walk then moves a signed number of rungs from the current scale. ParseCustom turns the settings
 * text into the nullable customs Build takes, and LevelFor maps a scale back to a game level.
 */
using System.Globalization;

namespace TimeControl.Core;

/// <summary>
/// The ladder of speeds a speed key steps along — the game's levels, the slow speeds, the held fast-forward gears and
/// the custom speeds, slowest first — the walk along it, and (<see cref="ParseCustom"/>) the reading of the custom speeds.
/// </summary>
public static class SpeedLadder
{
    /// <summary>At most this many custom speeds are read.</summary>
    public const int MaxCustomSpeeds = 5;

    /// <summary>The range custom speeds are clamped to, as multiples of the normal speed.</summary>
    public const float SlowestCustom = 0.05f;
    public const float FastestCustom = 40f;

    /// <summary>How close two scales are to count as the same speed.</summary>
    public const float SameSpeed = 0.001f;

    /// <summary>
    /// Reads a comma-separated list of custom speeds: a token that is not a finite number reads as none, the others are
    /// clamped to the range; at most <see cref="MaxCustomSpeeds"/> are read.</summary>
    public static IReadOnlyList<float?> ParseCustom(string? text)
    {
        List<float?> speeds = [];
        if (string.IsNullOrWhiteSpace(text))
            return speeds;
        foreach (string token in text.Split(','))
        {
            // The cap is checked before adding, so tokens past the fifth are never read, and an
            // unreadable token still fills a place as null. For example, "2, x, 0.01, 100" gives
            // [2, null, 0.05, 40].
            if (speeds.Count == MaxCustomSpeeds)
                break;
            speeds.Add(float.TryParse(token.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float custom) &&
                       float.IsFinite(custom)
                ? Math.Clamp(custom, SlowestCustom, FastestCustom)
                : (float?)null);
        }
        return speeds;
    }

    /// <summary>
    /// The level a scale is at, given the ×2 and ×3 scales: below ×2 it is ×1, below ×3 it is ×2, else ×3.
    /// </summary>
    public static int LevelFor(float scale, float doubleScale, float fastScale) =>
        scale < doubleScale ? PauseToggle.Normal : scale < fastScale ? PauseToggle.Double : PauseToggle.Triple;

    /// <summary>
    /// Insertion order sets priority, because AddIfNew keeps only the first rung at a scale. The
    /// game's levels win over slow speeds, which win over fast gears, which win over custom speeds
    /// at the same scale. For example, a custom 2 with doubleScale 2 adds nothing.
    /// </summary>
    public static IReadOnlyList<LadderStep> Build(
        IReadOnlyList<float> slowSpeeds, float doubleScale, float fastScale,
        IReadOnlyList<float> fastMultiples, IReadOnlyList<float?> customs)
    {
        List<LadderStep> steps = [];
        AddIfNew(steps, 1f, Level(PauseToggle.Normal, 0));
        AddIfNew(steps, doubleScale, Level(PauseToggle.Double, 0));
        AddIfNew(steps, fastScale, Level(PauseToggle.Triple, 0));
        for (int index = 0; index < slowSpeeds.Count; index++)
            AddIfNew(steps, slowSpeeds[index], new SpeedTarget.SlowSpeed(index));
        // Each held fast-forward multiple is a rung of its own, at the ×3 level's gear.
        for (int index = 0; index < fastMultiples.Count; index++)
            if (FastGear.HeldScale(fastScale, fastMultiples[index]) is { } heldScale)
                AddIfNew(steps, heldScale, Level(PauseToggle.Triple, index + 1));
        // The custom speeds join the ladder where their scales put them.
        foreach (float? custom in customs)
            if (custom is float speed)
                AddIfNew(steps, speed, new SpeedTarget.Custom(speed));
        // Near-equal scales were already dropped, so no two rungs tie and the order is fully set
        // by scale.
        steps.Sort((a, b) => a.Scale.CompareTo(b.Scale));
        return steps;
    }

    /// <summary>
    /// The rung a step lands on from the current scale, or null where there is none to move to. When the scale is one of
    /// the ladder's rungs (within <see cref="SameSpeed"/>) the step moves from it, clamped to the ends; when it is not,
    /// the step takes the first rung in its direction.
    /// </summary>
    public static LadderStep? Walk(IReadOnlyList<LadderStep> ladder, float currentScale, int steps)
    {
        // Zero steps, or an empty ladder, mean there is nothing to move to.
        if (steps == 0 || ladder.Count == 0)
            return null;
        int last = ladder.Count - 1;
        int index = IndexOf(ladder, currentScale);
        if (index >= 0)
        {
            int moved = Math.Clamp(index + steps, 0, last);
            // Example, with the ladder [0.5, 1, 2, 3]: from 1 with +5, the index clamps to 3 and
            // the result is 3. From 3 with +1, the index stays at 3 and the result is null, so
            // pressing past an end does nothing.
            return moved == index ? null : ladder[moved];
        }
        if (steps > 0)
        {
            int above = FirstAbove(ladder, currentScale);
            // Off the ladder, the first step up lands on the lowest faster rung. From 1.5, +1
            // gives 2 and +2 gives 3. A scale above every rung gives null.
            return above >= 0 ? ladder[Math.Min(above + steps - 1, last)] : null;
        }
        int below = LastBelow(ladder, currentScale);
        // From 1.5, -1 gives 1 (index 1 + (-1) + 1), and -3 clamps to index 0, which is 0.5. A
        // scale below every rung gives null.
        return below >= 0 ? ladder[Math.Max(below + steps + 1, 0)] : null;
    }

    /// <summary>
    /// Gear 0 marks a plain game level. Held fast-forward gears are numbered index + 1, so they
    /// never collide with it.
    /// </summary>
    private static SpeedTarget Level(int level, int gear) => new SpeedTarget.Level(new GameSpeed(level, gear));

    private static void AddIfNew(List<LadderStep> steps, float scale, SpeedTarget target)
    {
        // NaN, infinities, zero and negative scales are never added, and neither is a scale within
        // SameSpeed of an existing rung.
        if (float.IsFinite(scale) && scale > 0 && IndexOf(steps, scale) < 0)
            steps.Add(new LadderStep(scale, target));
    }

    private static int IndexOf(IReadOnlyList<LadderStep> ladder, float scale)
    {
        // The first rung within SameSpeed counts as a match, so 1.0005 is found as the rung at 1.
        for (int index = 0; index < ladder.Count; index++)
            if (Math.Abs(ladder[index].Scale - scale) <= SameSpeed) return index;
        return -1;
    }

    /// <summary>The lowest rung faster than the speed — what a step up from an off-ladder speed means.</summary>
    private static int FirstAbove(IReadOnlyList<LadderStep> ladder, float scale)
    {
        for (int index = 0; index < ladder.Count; index++)
            if (ladder[index].Scale > scale) return index;
        return -1;
    }

    /// <summary>The fastest rung slower than the speed — what a step down from an off-ladder speed means.</summary>
    private static int LastBelow(IReadOnlyList<LadderStep> ladder, float scale)
    {
        for (int index = ladder.Count - 1; index >= 0; index--)
            if (ladder[index].Scale < scale) return index;
        return -1;
    }
}
