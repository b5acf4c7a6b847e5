/*
 * A small state machine decides, frame by frame, whether a frozen game should be lifted. The
 * caller passes its current state and each seen frame to Next, keeps the returned state for the
 * next call, and unfreezes when Lifts is true.
 */
namespace TimeControl.Core;

/// <summary>A seen frame: frozen?, player menu open?, held screen open?, elapsed seconds.</summary>
public readonly record struct FreezeSnapshot(
    bool IsFrozen,
    bool IsPlayerMenuOpen,
    bool IsHeldScreenOpen,
    float Elapsed)       ;

/// <summary>What the gate asks the patch to do with a seen frame.</summary>
public readonly record struct FreezeStep(MenuFreeze State, bool Lifts);

/// <summary>How long the game has been frozen, and whether the freeze is the game's own.</summary>
public abstract record MenuFreeze
{
    /// <summary>Seconds a freeze may age before it counts as the game's own.</summary>
    public const float LateSeconds = 1f;

    /// <summary>
    /// The private constructor lets only the nested records derive from MenuFreeze.
    /// </summary>
    private MenuFreeze() { }

    /// <summary>No freeze under way: the starting state.</summary>
    public sealed record Running : MenuFreeze;

    /// <summary>Frozen, and a player menu may still show up a little late.</summary>
    public sealed record New(float Age) : MenuFreeze;

    /// <summary>Frozen past LateSeconds: the game's own freeze, never lifted.</summary>
    public sealed record GamesOwn : MenuFreeze;

    /// <summary>Freeze gone: back to live.</summary>
    public static readonly MenuFreeze Start = new Running();

    /// <summary>What the gate does with a seen frame.</summary>
    public static FreezeStep Next(MenuFreeze state, FreezeSnapshot seen)
    {
        // Checked first, so an unfrozen frame resets even a GamesOwn state.
        if (!seen.IsFrozen) return new FreezeStep(Start, Lifts: false); // freeze gone: back to live
        if (state is GamesOwn) return new FreezeStep(state, Lifts: false); // the game's own freeze: leave it
        // Reached only before GamesOwn, so the game's own freeze is never lifted here.
        if (seen.IsPlayerMenuOpen && !seen.IsHeldScreenOpen) return new FreezeStep(Start, true); // player menu open, no held screen: lift
        // Age grows only from New and restarts at zero otherwise; New(0.6) plus 0.5 seconds gives
        // 1.1, above LateSeconds, so the state becomes GamesOwn.
        float age = state is New n ? n.Age + seen.Elapsed : 0f; // still frozen: let the age grow
        return new FreezeStep(age > LateSeconds ? new GamesOwn() : new New(age), Lifts: false);
    }
}
