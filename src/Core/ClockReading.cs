namespace TimeControl.Core;

/// <summary>What the game's clock read: seconds in total, and the time of day.</summary>
public readonly record struct ClockReading(long Total, int SecondOfDay)
{
    /// <summary>
    /// When time of day is <paramref name="secondOfDay"/>, counted the way
    /// <see cref="ClockHour.SecondsUntil"/> counts it - a whole day when it is right now.
    /// </summary>
    public long Next(int secondOfDay) => Total + ClockHour.SecondsUntil(SecondOfDay, secondOfDay);

    /// <summary>Time of day <paramref name="total"/> seconds in.</summary>
    public int SecondOfDayAt(long total) => ClockHour.Wrap(SecondOfDay + (total - Total));
}
