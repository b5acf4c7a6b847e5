/*
 * Keeps the speed buttons' page in step with the wanted view, so the page is asked only when
 * needed. Next compares the wanted view with the remembered page state and picks draw, collect,
 * remove or nothing. After sending, AfterSending gives the state to remember. The caller keeps that value
 * with the request so TakeReply can read the answer against it. The ButtonsOnPage value the caller
 * holds is the only shared state, and each method returns a new value rather than changing it.
 */
using System;
using System.Collections.Generic;

namespace TimeControl.Core;

/// <summary>
/// What the speed buttons' page is, written down, so the page can be asked about it only when
/// there is something to ask.
/// </summary>
public static class ButtonsSync
{
    /// <summary>A reply that changes nothing, for replies that carry no clicks.</summary>
    private static readonly IReadOnlyList<int> NoClicks = Array.Empty<int>();

    /// <summary>What to send the page next.</summary>
    public static ButtonsScript Next(
        SpeedButtonsView? view, ButtonsOnPage onPage, bool isRefreshDue, bool hasPageChanged) => (view, onPage) switch
        {
            // Already the page the player has: collect from it.
            ({ } shown, ButtonsOnPage.Drawn { NeedsRedraw: false } drawn) when drawn.View == shown
                && !hasPageChanged => ButtonsScript.Collect,

            // Owed a redraw, but nothing has changed and no refresh is due yet: wait.
            ({ } shown, ButtonsOnPage.Drawn { NeedsRedraw: true } drawn) when drawn.View == shown
                && !hasPageChanged
                && !isRefreshDue => ButtonsScript.None,

            // Anything else to show: draw it.
            ({ }, _) => ButtonsScript.Draw,

            // Nothing to show while the page is up: remove it.
            (null, ButtonsOnPage.Drawn) => ButtonsScript.Remove,

            // A removal not yet confirmed: send it again once the refresh is due.
            (null, ButtonsOnPage.Removed { IsConfirmed: false }) when isRefreshDue => ButtonsScript.Remove,

            _ => ButtonsScript.None,
        };

    /// <summary>What remembering the page after <paramref name="sent"/> comes to.</summary>
    public static ButtonsOnPage AfterSending(ButtonsScript sent, SpeedButtonsView? view, ButtonsOnPage onPage) =>
        sent switch
        {
            ButtonsScript.Draw => view is { } shown ? new ButtonsOnPage.Drawn(shown, false) : onPage,
            ButtonsScript.Remove => new ButtonsOnPage.Removed(false),
            _ => onPage,
        };

    /// <summary>Works out what an answer off the page means, given what the page was.</summary>
    /// <param name="onPage">What the page was when the answer's question was sent - see <see cref="AfterSending"/>.</param>
    /// <param name="wasShownWhenSent">Whether the player was looking at the page then.</param>
    public static ButtonsReply TakeReply(ButtonsOnPage onPage, bool wasShownWhenSent, string reply)
    {
        // Read once, because several switch guards below test it.
        bool isOk = SpeedButtons.IsOk(reply);

        // Arms are tried in order. A Drawn page answered while shown, with a reply that fails IsOk
        // but passes IsClosedReply, stops at the second arm, so it keeps its state with no clicks
        // instead of being marked for redraw. Replies to requests sent while the page was not
        // shown never mark a redraw. A removal counts as confirmed only when it was sent while the
        // page was not shown.
        return (onPage, isOk, wasShownWhenSent) switch
        {
            // The draw was answered while the player had the page: take the clicks it returned.
            (ButtonsOnPage.Drawn, _, true) when isOk => new ButtonsReply(onPage, SpeedButtons.Clicks(reply)),
            (ButtonsOnPage.Drawn, _, true) when HudPages.IsClosedReply(reply) =>
                new ButtonsReply(onPage, NoClicks),

            // The draw wasn't taken: it is owed again.
            (ButtonsOnPage.Drawn drawn, _, true) when !isOk => new ButtonsReply(
                drawn with
                {
                    NeedsRedraw = true,
                },
                NoClicks),

            // The removal was taken: the page is known to be gone.
            (ButtonsOnPage.Removed, _, false) when isOk => new ButtonsReply(
                new ButtonsOnPage.Removed(IsConfirmed: true),
                NoClicks),

            // Anything else leaves the page as it was.
            _ => new ButtonsReply(onPage, NoClicks),
        };
    }
}
