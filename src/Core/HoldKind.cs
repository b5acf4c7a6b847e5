/*
 * Which hold is active: fast, slow, or game key; Fast is 0.
 */
namespace TimeControl.Core;

public enum HoldKind
{
    Fast,
    Slow,
    GameKey,
}
