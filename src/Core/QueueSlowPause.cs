/*
 * Holds the input to the queue-empty auto-slow: the player's settings, and a snapshot taken at each
 * poll for one evaluation step.
 */
namespace TimeControl.Core;

/// <summary> Whether the queue-empty auto-slow is on, and what it slows to. </summary>
/// <param name="IsOn">Whether the auto-slow is on.</param>
/// <param name="Target">Which speed the auto-slow writes.</param>
public readonly record struct QueueSlowSettings(bool IsOn, QueueSlowTarget Target)
{
    /// <summary>
    /// The first GameSpeed number follows PauseToggle's levels, Slow 4, Double 2 and Normal 1; any
    /// Target other than Slow or Fast, an undefined enum value included, falls back to (1, 0).
    /// </summary>
    public GameSpeed TargetSpeed => Target switch
    {
        QueueSlowTarget.Slow => new GameSpeed(PauseToggle.Slow, 0),
        QueueSlowTarget.Fast => new GameSpeed(PauseToggle.Double, 0),
        _ => new GameSpeed(PauseToggle.Normal, 0),
    };
}

/// <summary>
/// Poll-time state for one evaluation step of the auto-slow.
/// </summary>
/// <param name="CanSlow">Whether the queue is in a state the auto-slow applies to.</param>
/// <param name="IsPaused">Whether any pause is active.</param>
/// <param name="IsBusy">Whether the queue is not empty.</param>
/// <param name="Running">The speed the player chose.</param>
/// <param name="ElapsedSeconds">Poll step length, for the settle timer.</param>
/// <param name="WasSpeedChangedByHand">Whether the speed was changed by hand since the last poll.</param>
public readonly record struct QueueSlowSnapshot(
    bool CanSlow,
    bool IsPaused,
    bool IsBusy,
    GameSpeed Running,
    float ElapsedSeconds,
    bool WasSpeedChangedByHand);
