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
    /// <summary>The clock time, in seconds, the countdown is counted from.</summary>
    public int StartTime;

    /// <summary>Seconds left.</summary>
    public int Left { get; set; }

    /// <summary>True once no time is left.</summary>
    public bool IsCompleted => Left <= 0;

    /// <summary>The seconds left.</summary>
    public int GetTime() => Left;
}
