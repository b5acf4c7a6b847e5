/*
 * Asks the slow page for its state and folds each reply into a running PageGeneration. Look sends
 * the read script, and the reply arrives later on the reused callback. There, PageWatch.Read
 * parses the reply and PageWatch.Next works out the new generation, whose number is exposed for
 * comparison.
 */
using System;
using TimeControl.Core;
using Vuplex.WebView;

namespace TimeControl.Adapters;

/// <summary>Reads the slow page through the embedded-browser engine and keeps the latest read taken
/// in, with a count of how many times the page has changed.</summary>
internal sealed class PageWatcher
{
    readonly PageReply _reply;
    readonly Il2CppSystem.Action<string> _onReply;
    PageGeneration _seen = PageGeneration.Start;

    public PageWatcher(Action<string> log)
    {
        _reply = new PageReply("page watch", log);
        _onReply = new Action<string>(r => Take(r));
    }

    /// <summary>How many times a page read has found the page changed.</summary>
    public int Generation => _seen.Number;

    /// <summary>The settings pane's part of the latest page read taken in, or null before the first
    /// read.</summary>
    public string? SlowText => _seen.Last?.SlowText;

    /// <summary>Requests a read, if the slow page has a receiver.</summary>
    public void Look()
    {
        _reply.Report();
        IWebView? view = WebUi.View(_reply);
        if (view is not null) WebUi.Send(view, PageWatch.Script, _onReply, _reply);
    }

    void Take(string reply)
    {
        PageLook? look = PageWatch.Read(reply);
        // A reply that parses is reported to the tracker as "ok"; otherwise the raw reply is
        // passed on.
        _reply.Take(look is not null ? PageReply.Ok : reply);
        _seen = PageWatch.Next(_seen, look);
    }
}
