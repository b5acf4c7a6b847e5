/*
 * Models the custom game-speed hold as a closed set of records. Next advances the state each tick
 * from the pause flag, the current level and whether others changed the speed. HeldScale yields a
 * speed to reapply only in the Held state. A pause moves Held to Suspended, and unpausing resumes
 * it only at the same level; otherwise the state falls back to Start.
 */
namespace TimeControl.Core;

public readonly record struct FinishSnapshot(
    bool IsFinishing, bool IsPaused, int RunningLevel, bool WasPauseRefused);

public readonly record struct FinishStep(
    ExpeditionFinish State, int? ResumeAt, bool TellsOfRefusal);



/// <summary>The custom-time hold, as a closed hierarchy — each subtype is one live mode.</summary>
public abstract record CustomHold
{
    /// <summary>
    /// Start is one shared None instance; because records compare by value, any None equals it.
    /// </summary>
    public static readonly CustomHold Start = new None();
    /// <summary>
    /// The private constructor limits subtypes to the nested records, which is why Next can treat
    /// any other state as an error.
    /// </summary>
    private CustomHold() { }

    /// <summary>The speed to reapply each frame this tick, or absent if none.</summary>
    public static float? HeldScale(CustomHold state)
        => state is Held h ? h.Scale : null;

    /// <summary>
    /// The next hold state: a held speed is suspended while the game pauses,
    /// dropped if others changed it, and taken up again only at the level it
    /// was set at. A state outside the three kinds is rejected.
    /// </summary>
    public static CustomHold Next(CustomHold state, bool isPaused, int level, bool wasChangedByOthers) => state switch
    {
        None => state,
        Held h => isPaused ? new Suspended(h.Scale, h.Level) : wasChangedByOthers ? Start : state,
        Suspended s => !isPaused ? level == s.Level ? new Held(s.Scale, s.Level) : Start : state,
        _ => throw new System.ArgumentOutOfRangeException(nameof(state), state, "a custom hold state Next does not handle"),
    };

    /// <summary>No custom speed is held.</summary>
    public sealed record None : CustomHold;

    /// <summary>A custom speed is held at the level it was set at.</summary>
    public sealed record Held(float Scale, int Level) : CustomHold;

    /// <summary>The game has paused the custom-speed hold and now owns the speed.</summary>
    public sealed record Suspended(float Scale, int Level) : CustomHold;
}
