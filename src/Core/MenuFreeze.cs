/*
 * A small state machine decides, frame by frame, whether a frozen game should be lifted. The
 * caller passes its current state and each seen frame to Next, keeps the returned state for the
 * next call, and unfreezes when Lifts is true.
 */
namespace TimeControl.Core;

/// <summary>A seen frame: frozen?, player menu open?, sprint held?, elapsed seconds.</summary>
public readonly record struct FreezeSnapshot(
    bool IsFrozen,
    bool IsPlayerMenuOpen,
    bool IsHeld,
    float Elapsed)       ;

/// <summary>What the gate asks the patch to do with a seen frame.</summary>
public readonly record struct FreezeStep(MenuFreeze State, bool Lifts);

/// <summary>How long the frozen game changes its face.</summary>
public abstract record MenuFreeze
{
    /// <summary>Seconds a frozen menu may age before its face counts as final.</summary>
    public const float LateSeconds = 1f;

    /// <summary>
    /// The private constructor lets only the nested records derive from MenuFreeze.
    /// </summary>
    private MenuFreeze() { }

    /// <summary>No freeze under way: the starting state.</summary>
    public sealed record Running : MenuFreeze;

    /// <summary>Frozen, but the real face still comes - just a little late.</summary>
    public sealed record New(float Age) : MenuFreeze;

    /// <summary>Freeze still over a real sprint: the face is final; no rerender.</summary>
    public sealed record Games : MenuFreeze;

    /// <summary>Freeze gone: back to live.</summary>
    public static readonly MenuFreeze Start = new Running();

    /// <summary>What the gate does with a seen frame.</summary>
    public static FreezeStep Next(MenuFreeze state, FreezeSnapshot seen)
    {
        // Checked first, so an unfrozen frame resets even a Games state.
        if (!seen.IsFrozen) return new FreezeStep(Start, Lifts: false); // freeze gone: back to live
        if (state is Games) return new FreezeStep(state, Lifts: false); // freeze still over a sprint: keep final face
        // Reached only before Games, so a final face is never lifted here.
        if (seen.IsPlayerMenuOpen && !seen.IsHeld) return new FreezeStep(Start, true); // player menu open without sprint: lift
        // Age grows only from New and restarts at zero otherwise; New(0.6) plus 0.5 seconds gives
        // 1.1, above LateSeconds, so the state becomes Games.
        float age = state is New n ? n.Age + seen.Elapsed : 0f; // still frozen: let the blink grow
        return new FreezeStep(age > LateSeconds ? new Games() : new New(age), Lifts: false);
    }
}
