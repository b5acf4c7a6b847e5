namespace TimeControl.Core;

/// <summary>One look at the game's danger flag, what it said, and when the next is due.</summary>
public readonly record struct DangerWatch(float NextReadAt, bool IsWaveActive)
{
    /// <summary>How often the danger flag is read, in the clock's own seconds.</summary>
    public const float ReadSeconds = 0.25f;

    /// <summary>The watch when nothing has been read.</summary>
    public static readonly DangerWatch Start = new(0, false);

    /// <summary>Whether the reading is due, in the clock's own seconds.</summary>
    public bool IsDue(float now) => now >= NextReadAt;

    /// <summary>The reading taken now.</summary>
    public DangerWatch Read(float now, bool isWaveActive) => new(now + ReadSeconds, isWaveActive);
}
