/*
 * Tracks whether the speed buttons are drawn, possibly owing a redraw, or removed, possibly
 * unconfirmed.
 */
namespace TimeControl.Core;

/// <summary>What the player is shown of the speed buttons.</summary>
public abstract record ButtonsOnPage
{
    /// <summary>
    /// The private constructor keeps the cases closed.
    /// </summary>
    private ButtonsOnPage()
    {
    }

    public sealed record Drawn(SpeedButtonsView View, bool NeedsRedraw) : ButtonsOnPage;

    public sealed record Removed(bool IsConfirmed) : ButtonsOnPage;

    public static readonly ButtonsOnPage Start = new Removed(true);
}
