/*
 * Keeps five parts of the slow page in step with the mod: the time line, the pause badge, the
 * speed chip, the pause overlay and the speed buttons. Each Sync method asks a core decision
 * (ShouldSend, or ButtonsSync.Next) whether to send, sends a script through WebUi, and records
 * what it sent. Each decision gets the part's last-sent value, its confirmation flag and whether
 * the page generation changed since that part's last send. The page's reply arrives later and
 * marks the send confirmed; for the buttons, it also updates what is on the page and brings
 * clicks.
 */
using System;
using System.Collections.Generic;
using TimeControl.Core;
using Vuplex.WebView;
using Il2CppAction = Il2CppSystem.Action<string>;

namespace TimeControl.Adapters;

/// <summary>The pause surfaces' state sent to the slow page: the combined time line, the badge, the
/// speed chip, the buttons, and the overlay. A sent value counts as shown only once the page confirms
/// it; until then it is sent again on the next refresh.</summary>
internal sealed class PageClockLink
{
    /// <summary>
    /// One reply tracker per part, so each part's replies are reported under its own name.
    /// </summary>
    readonly PageReply _clockReply;
    readonly PageReply _badgeReply;
    readonly PageReply _buttonsReply;
    readonly PageReply _overlayReply;
    readonly PageReply _chipReply;
    /// <summary>
    /// Callbacks built once and reused for every buttons send; they tell the reply handler whether
    /// that send carried a view or a removal.
    /// </summary>
    readonly Il2CppAction _onButtonsShownReply;
    readonly Il2CppAction _onButtonsRemovedReply;
    /// <summary>
    /// The page generation at each part's last accepted send, compared with the current generation
    /// to tell the decision whether the page has been read again since.
    /// </summary>
    int _clockGeneration;
    int _badgeGeneration;
    int _overlayGeneration;
    SpeedChipView? _lastChipSent;
    int _chipGeneration;
    /// <summary>The page read the buttons were last drawn for, and the view whose markup the page holds.</summary>
    int _buttonsGeneration;
    SpeedButtonsView? _drawnScriptView;
    /// <summary>Button presses reported by the speed buttons (levels 0 to 4), not yet taken.</summary>
    readonly List<int> _speedClicks = new();
    string _lastClockSent = "";
    /// <summary>
    /// True at start, so nothing is treated as awaiting a reply before the first send.
    /// </summary>
    bool _isLastClockConfirmed = true;
    string _lastBadgeSent = "";
    bool _isLastBadgeConfirmed = true;
    string _lastOverlaySent = "";
    bool _isLastOverlayConfirmed = true;
    bool _isLastChipConfirmed = true;
    ButtonsOnPage _buttonsOnPage = ButtonsOnPage.Start;
    /// <summary>
    /// Cached markup for _drawnScriptView, reused while that same view is drawn again.
    /// </summary>
    string _drawnScript = "";

    public PageClockLink(Action<string> log)
    {
        _clockReply = new PageReply("page clock", log);
        _badgeReply = new PageReply("pause badge", log);
        _buttonsReply = new PageReply("speed buttons", log);
        _overlayReply = new PageReply("pause overlay", log);
        _chipReply = new PageReply("speed chip", log);
        _onButtonsShownReply = new Action<string>(r => TakeButtonsReply(wasShownWhenSent: true, reply: r));
        _onButtonsRemovedReply = new Action<string>(r => TakeButtonsReply(wasShownWhenSent: false, reply: r));
    }

    /// <summary>Sends the combined time line when it is about to change or a periodic refresh is due.
    /// A refused send is retried on the next refresh.</summary>
    public void Sync(string slowLabel, bool isRefreshDue, int generation, string? pageText)
    {
        _clockReply.Report();
        if (!PageClock.ShouldSend(slowLabel, _lastClockSent, _isLastClockConfirmed, isRefreshDue, generation != _clockGeneration, pageText)) return;
        IWebView? view = WebUi.View(_clockReply);
        if (view is null) return;
        // When WebUi.Send refuses, no field changes, so the next call still compares against the
        // older last-sent value and sends again.
        if (!WebUi.Send(view, PageClock.Script(new PageClockUpdate(slowLabel)), new Action<string>(r => ConfirmClock(slowLabel, r)), _clockReply)) return;
        _lastClockSent = slowLabel;
        // Stays unconfirmed until ConfirmClock sees a settled reply for this exact label.
        _isLastClockConfirmed = false;
        _clockGeneration = generation;
    }

    void ConfirmClock(string sent, string reply)
    {
        _clockReply.Take(reply);
        // The label check ignores late replies to an older send: if label A's reply arrives after
        // B was sent, A differs from B and B stays unconfirmed.
        if (HudPages.IsSettled(reply) && sent == _lastClockSent) _isLastClockConfirmed = true;
    }

    /// <summary>Sends the pause badge when its content is about to change or a periodic refresh is due.
    /// A refused send is retried on the next refresh.</summary>
    public void SyncBadge(string? text, HudPage page, bool isRefreshDue, int generation)
    {
        _badgeReply.Report();
        if (!PauseBadge.ShouldSend(text, _lastBadgeSent, _isLastBadgeConfirmed, isRefreshDue, generation != _badgeGeneration)) return;
        IWebView? view = WebUi.View(_badgeReply);
        if (view is null) return;
        // The lambda captures this call's text, so the confirmation is matched against what this
        // send carried.
        if (!WebUi.Send(view, PauseBadge.Script(text, page), new Action<string>(r => ConfirmBadge(text, r)), _badgeReply)) return;
        _lastBadgeSent = text;
        _isLastBadgeConfirmed = false;
        _badgeGeneration = generation;
    }

    void ConfirmBadge(string? sent, string reply)
    {
        _badgeReply.Take(reply);
        // Null text is matched the same way, so a removal is confirmed when its reply settles
        // while null is still the last value sent.
        if (HudPages.IsSettled(reply) && sent == _lastBadgeSent) _isLastBadgeConfirmed = true;
    }

    /// <summary>Sends the speed chip view when its content is about to change or a periodic refresh
    /// is due; a null view removes the chip.</summary>
    public void SyncSpeedChip(SpeedChipView? view, HudPage page, bool isRefreshDue, int generation)
    {
        _chipReply.Report();
        if (!SpeedChip.ShouldSend(view, _lastChipSent, _isLastChipConfirmed, isRefreshDue, generation != _chipGeneration)) return;
        IWebView? webView = WebUi.View(_chipReply);
        if (webView is null) return;
        if (!WebUi.Send(webView, SpeedChip.Script(view, page), new Action<string>(r => ConfirmChip(view, r)), _chipReply)) return;
        _lastChipSent = view;
        _isLastChipConfirmed = false;
        _chipGeneration = generation;
    }

    void ConfirmChip(SpeedChipView? sent, string reply)
    {
        _chipReply.Take(reply);
        if (!HudPages.IsSettled(reply)) return;
        // Compares the captured view with the last one sent, so a reply for an earlier view does
        // not confirm a newer one.
        if (sent == _lastChipSent) _isLastChipConfirmed = true;
    }

    /// <summary>Sends the pause overlay styles when they are about to change or a periodic refresh
    /// is due.</summary>
    public void SyncPauseOverlay(string css, bool isRefreshDue, int generation)
    {
        _overlayReply.Report();
        if (!PauseBadge.ShouldSend(css, _lastOverlaySent, _isLastOverlayConfirmed, isRefreshDue, generation != _overlayGeneration)) return;
        IWebView? view = WebUi.View(_overlayReply);
        if (view is null) return;
        if (!WebUi.Send(view, PauseOverlay.Script(css), new Action<string>(r => ConfirmOverlay(css, r)), _overlayReply)) return;
        _lastOverlaySent = css;
        _isLastOverlayConfirmed = false;
        _overlayGeneration = generation;
    }

    void ConfirmOverlay(string sent, string reply)
    {
        _overlayReply.Take(reply);
        // Confirmed only on the exact reply "ok" together with a matching css string.
        if (reply == "ok" && sent == _lastOverlaySent) _isLastOverlayConfirmed = true;
    }

    /// <summary>Sends the buttons' view when it is about to change or a periodic refresh is due, removes
    /// the buttons when there is no view, and otherwise collects the clicks since the last send when a
    /// poll is due. The page's markup is built at most once per view.</summary>
    public void SyncSpeedButtons(SpeedButtonsView? view, bool isRefreshDue, bool isPollDue, int generation)
    {
        _buttonsReply.Report();
        // With no buttons, clicks not yet taken are dropped, so they are not acted on after the
        // buttons are gone.
        if (view is null) _speedClicks.Clear();
        ButtonsScript next = ButtonsSync.Next(view, _buttonsOnPage, isRefreshDue, generation != _buttonsGeneration);
        // A Collect is sent only when a poll is due; Draw and removal are sent as soon as
        // ButtonsSync.Next asks for them.
        if (next == ButtonsScript.None || (next == ButtonsScript.Collect && !isPollDue)) return;
        IWebView? webView = WebUi.View(_buttonsReply);
        if (webView is null) return;
        string script = ButtonsScriptFor(next, view);
        // The callback is chosen by whether a view exists, so TakeButtonsReply knows whether this
        // send was meant to show the buttons.
        if (!WebUi.Send(webView, script, view is not null ? _onButtonsShownReply : _onButtonsRemovedReply, _buttonsReply)) return;
        // The on-page state advances only after an accepted send; a refused send leaves it
        // unchanged for the next call.
        _buttonsOnPage = ButtonsSync.AfterSending(next, view, _buttonsOnPage);
        // Only a draw records the generation, so later page reads are always compared against the
        // last draw.
        if (next == ButtonsScript.Draw) _buttonsGeneration = generation;
    }

    string ButtonsScriptFor(ButtonsScript next, SpeedButtonsView? view)
    {
        // A Draw or Collect arriving without a view falls through to the removal script.
        return next switch
        {
            ButtonsScript.Draw when view is SpeedButtonsView drawn => DrawScript(drawn),
            ButtonsScript.Collect when view is SpeedButtonsView shown => SpeedButtons.CollectScript(shown.Page),
            _ => SpeedButtons.RemovalScript()
        };
    }

    string DrawScript(SpeedButtonsView view)
    {
        // When the view equals the last one drawn, the cached markup is returned without being
        // rebuilt.
        if (_drawnScriptView == view) return _drawnScript;
        _drawnScript = SpeedButtons.Script(view);
        _drawnScriptView = view;
        return _drawnScript;
    }

    /// <summary>Takes the speed buttons' button presses recorded since the last take (1 to 4), emptying
    /// the buffer.</summary>
    public IReadOnlyList<int> TakeSpeedClicks()
    {
        // Returns the shared empty array, with no allocation, when nothing was pressed.
        if (_speedClicks.Count == 0) return Array.Empty<int>();
        // Copied before clearing, so the array the caller holds is not emptied later.
        int[] clicks = _speedClicks.ToArray();
        _speedClicks.Clear();
        return clicks;
    }

    void TakeButtonsReply(bool wasShownWhenSent, string reply)
    {
        // ButtonsSync decides from this reply both the new on-page state and which clicks to
        // accept.
        ButtonsReply accepted = ButtonsSync.TakeReply(_buttonsOnPage, wasShownWhenSent, reply);
        // Any reply that SpeedButtons.IsOk accepts reaches the tracker as plain "ok"; other
        // replies reach it unchanged.
        _buttonsReply.Take(SpeedButtons.IsOk(reply) ? PageReply.Ok : reply);
        _buttonsOnPage = accepted.OnPage;
        if (accepted.Clicks.Count == 0) return;
        _speedClicks.AddRange(accepted.Clicks);
        // ClockTicker is asked for a check only when this reply brought clicks.
        ClockTicker.WantCheck();
    }
}
