/*
 * A state machine that pauses the game after an idle delay and resumes it when activity returns.
 * Each tick the caller passes Next the current state and a fresh IdleSnapshot, keeps the returned
 * state and carries out its command. Watching adds up idle time, Frozen holds the speed level to
 * restore, and Released stops re-freezing until the game is busy or freezing is not allowed.
 */
using System;

namespace TimeControl.Core;

public abstract record IdlePause
{
    public const float DefaultDelaySeconds = 3f;

    public static readonly IdlePause Start = new Watching(0f);
    private static readonly IdlePause LetRun = new Released();

    private IdlePause()
    {
    }

    public sealed record Watching(float IdleSeconds) : IdlePause;
    public sealed record Frozen(int ResumeLevel) : IdlePause;
    public sealed record Released : IdlePause;

    public static float ClampDelay(float seconds)
    {
        // NaN or infinite delays fall back to the 3 second default, and negative delays become
        // zero.
        if (!float.IsFinite(seconds))
        {
            return DefaultDelaySeconds;
        }

        return Math.Max(0f, seconds);
    }

    public static bool CanFreeze(bool isIdleFreezeOn, GameTimer timer, bool isFastForwarding, bool isHoldingSpeedUp = false)
        => isIdleFreezeOn && GameTimers.IsPausable(timer) && !isFastForwarding && !isHoldingSpeedUp;

    public static IdleStep Next(IdlePause state, IdleSnapshot seen, float delaySeconds) => state switch
    {
        Watching watching => Watch(watching, seen, delaySeconds),
        Frozen frozen => Hold(frozen, seen),
        Released => Stay(seen.IsBusy || !seen.CanFreeze ? Start : LetRun),
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "an idle pause state Next does not handle"),
    };

    private static IdleStep Watch(Watching watching, IdleSnapshot seen, float delaySeconds)
    {
        if (!seen.CanFreeze || seen.IsBusy || seen.IsPaused || seen.IsLeavingExpedition)
        {
            return Stay(Start);
        }

        // A tick with no elapsed time keeps the idle time counted so far instead of resetting it.
        if (seen.ElapsedSeconds <= 0f)
        {
            return Stay(watching);
        }

        var idleSeconds = watching.IdleSeconds + seen.ElapsedSeconds;
        // Example: with a 3 second delay, 2.5 seconds counted plus 0.6 elapsed gives 3.1, so the
        // game freezes.
        if (idleSeconds < delaySeconds)
        {
            return Stay(new Watching(idleSeconds));
        }

        return new IdleStep(new Frozen(PauseToggle.RunningLevel(seen.RunningLevel)), IdleCommand.PauseGame);
    }

    private static IdleStep Hold(Frozen frozen, IdleSnapshot seen)
    {
        // The game was unpaused without a Resume command from here, so Released blocks another
        // freeze.
        if (!seen.IsPaused)
        {
            return Stay(LetRun);
        }

        if (seen.IsBusy || seen.IsLeavingExpedition || !seen.CanFreeze)
        {
            return new IdleStep(Start, new IdleCommand.Resume(frozen.ResumeLevel));
        }

        return Stay(frozen);
    }

    private static IdleStep Stay(IdlePause state) => new(state, IdleCommand.Nothing);
}
