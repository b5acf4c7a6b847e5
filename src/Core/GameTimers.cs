/*
 * Sorts the game's clock into a GameTimer, and answers which timers the plug-in works under.
 */
namespace TimeControl.Core;

/// <summary>The kinds of game timer, and what each allows.</summary>
public static class GameTimers
{
    /// <summary>
    /// The kind of timer: an expedition world is Expedition; a countdown is PrologueCountdown, or
    /// CountdownOver once completed; a count-up timer is the DayClock; anything else Other.
    /// </summary>
    public static GameTimer Classify(bool isCountUp, bool isCountDown, bool isFrozen, bool isExpedition, bool isCountdownCompleted)
    {
        if (isExpedition) return GameTimer.Expedition;
        if (isCountDown) return isCountdownCompleted ? GameTimer.CountdownOver : GameTimer.PrologueCountdown;
        // A frozen timer is neither: time is held, so it counts as Other.
        return isCountUp && !isFrozen ? GameTimer.DayClock : GameTimer.Other;
    }

    /// <summary>The timer as the plug-in treats it: an expedition counts only while the setting is on.</summary>
    public static GameTimer Controlled(GameTimer timer, bool isExpeditionOn)
        => timer == GameTimer.Expedition && !isExpeditionOn ? GameTimer.Other : timer;

    /// <summary>True for the timers the pauses work under: the day clock, the countdown and expeditions.</summary>
    public static bool IsPausable(GameTimer timer)
        => timer is GameTimer.DayClock or GameTimer.PrologueCountdown or GameTimer.Expedition;

    /// <summary>True before the disaster, while the prologue countdown runs.</summary>
    public static bool IsCountdown(GameTimer timer) => timer == GameTimer.PrologueCountdown;
}
