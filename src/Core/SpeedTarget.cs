/*
 * Models a speed choice as one of three closed cases and turns each into display text; a ladder
 * step pairs a scale with the target it reaches.
 */
using System;

namespace TimeControl.Core;

public abstract record SpeedTarget
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so null is the only value that
    /// reaches the throwing arm.
    /// </summary>
    private SpeedTarget()
    {
    }

    public sealed record Level(GameSpeed Speed) : SpeedTarget;

    public sealed record SlowSpeed(int Index) : SpeedTarget;

    public sealed record Custom(float Scale) : SpeedTarget;
}

public readonly record struct LadderStep(float Scale, SpeedTarget Target);

public static class SpeedTargets
{
    public static string Describe(SpeedTarget target)
    {
        return target switch
        {
            SpeedTarget.Level level => level.Speed.Gear > 0
                                          ? $"speed level {level.Speed.Level} on fast gear {level.Speed.Gear}"
                                          : $"speed level {level.Speed.Level}",
            SpeedTarget.SlowSpeed slow => $"slow speed {slow.Index + 1}",
            SpeedTarget.Custom custom => "custom speed " + SlowGear.Label(custom.Scale),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, "a speed target with no description"),
        };
    }
}
