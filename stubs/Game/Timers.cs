/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the timers the game clock
 * runs on. ITimer is an interface in the game; wrapped, it is a class the timers derive from.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>A clock the time manager drives.</summary>
public class ITimer : Il2CppObjectBase
{
}

/// <summary>The day clock: counts game seconds up.</summary>
public class CountUpTimer : ITimer
{
}

/// <summary>Time that stands still.</summary>
public class FrozenTimer : ITimer
{
}

/// <summary>A countdown, such as the one before the disaster.</summary>
public class CountDownTimer : ITimer
{
    /// <summary>The time of day, in seconds, the countdown began at.</summary>
    public int StartTime;

    /// <summary>The countdown's whole length in game seconds.</summary>
    public int Duration { get; set; }

    /// <summary>Game seconds run so far.</summary>
    public int Elapsed { get; set; }

    /// <summary>Game seconds left.</summary>
    public int Left => Duration - Elapsed;

    /// <summary>True once no time is left.</summary>
    public bool IsCompleted => Elapsed >= Duration;

    /// <summary>The seconds run so far, as every game timer reports its time.</summary>
    public int GetTime() => Elapsed;
}
