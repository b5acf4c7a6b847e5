/*
 * Keeps the in-game wait menu overlay in step with the tracked wait, sending at most one script
 * per Sync call. That script is either a full draw or removal script when PauseBadge.ShouldSend
 * asks for one, or otherwise a collect script on a due refresh. Replies arrive later through
 * callbacks. These record success in PageReply, confirm the last sent script and buffer clicks for
 * TakeClicks. _lastSent, _isLastSentConfirmed and _sentGeneration carry state between calls, so a
 * failed send or an unconfirmed reply leads to another send.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using TimeControl.Core;
using Vuplex.WebView;

namespace TimeControl.Adapters;

//
//  Wait menu overlay: paint the bar, remove it, and collect clicks again.
//  At most one refresh per call.
//
//     What's here:
//       - Sync: one send per change · TakeClicks: clicks gathered from replies
//
internal sealed class WaitPageLink
{
    private readonly PageReply _reply;
    /// <summary>
    /// Converted once and reused for every collect send. Draw sends need a fresh delegate each time
    /// because each one captures the script it sent.
    /// </summary>
    private readonly Il2CppSystem.Action<string> _onCollectReply;
    private readonly List<int> _clicks = new();

    /// <summary>
    /// Cache for ScriptFor: the last input a script was built from, and that script.
    /// </summary>
    private WaitMenuInput? _builtInput;
    private string _builtScript = "";
    private int _sentGeneration;
    /// <summary>
    /// Empty when the last accepted send was a removal or nothing has been sent yet; AddClicks
    /// ignores replies in that state.
    /// </summary>
    private string _lastSent = "";
    private bool _isLastSentConfirmed = true;

    public WaitPageLink(Action<string> log)
    {
        _reply = new PageReply("wait menu", log);
        _onCollectReply = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
            (Action<string>)TakeCollectReply
        );
    }

    //       Usage :
    //       - One web post per call. Change repaints. refresh pulls collect clicks.
    //
    //     What's here:
    //       - input: tracked wait or null remove · isRefreshDue: at most one collect this call
    //       - generation: replace token; current menu skips resend
    //
    public void Sync(WaitMenuInput? input, bool isRefreshDue, int generation)
    {
        _reply.Report();
        if (!input.HasValue)
        {
            // With no tracked wait, any buffered clicks are dropped so TakeClicks hands out
            // nothing for a menu that is going away.
            _clicks.Clear();
        }

        string script = input.HasValue ? ScriptFor(input.Value) : "";
        if (
            PauseBadge.ShouldSend(
                script,
                _lastSent,
                _isLastSentConfirmed,
                isRefreshDue,
                generation != _sentGeneration
            )
        )
        {
            IWebView view = WebUi.View(_reply);
            if (view == null)
            {
                // Nothing is recorded, so the same send decision comes up again on the next call.
                return;
            }

            if (
                !WebUi.Send(
                    view,
                    script.Length > 0 ? script : WaitMenu.RemovalScript(),
                    DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
                        TakeReply(script)
                    ),
                    _reply
                )
            )
            {
                // A throwing send also leaves the link state untouched, so it is retried on the
                // next call.
                return;
            }

            _lastSent = script;
            _isLastSentConfirmed = false;
            _sentGeneration = generation;
            // Returning here keeps the collect below from going out in the same call.
            return;
        }

        // A collect is sent only for a tracked menu with a built script, and only when a refresh
        // is due.
        if (isRefreshDue && input.HasValue && script.Length > 0)
        {
            IWebView view = WebUi.View(_reply);
            if (view != null)
            {
                WebUi.Send(view, WaitMenu.CollectScript(input.Value.Page), _onCollectReply, _reply);
            }
        }
    }

    //  Rebuild only when the menu changes.
    private string ScriptFor(WaitMenuInput input)
    {
        // Only the previous input is compared, so alternating between two menus rebuilds the
        // script every time.
        if (_builtInput.HasValue && WaitMenu.IsSameMenu(_builtInput.Value, input))
        {
            return _builtScript;
        }

        _builtScript = WaitMenu.Script(WaitMenu.View(input));
        _builtInput = input;
        return _builtScript;
    }

    public IReadOnlyList<int> TakeClicks()
    {
        if (_clicks.Count == 0)
        {
            return Array.Empty<int>();
        }

        // The caller gets a copy and the buffer is cleared, so each click is handed out once.
        int[] clicks = _clicks.ToArray();
        _clicks.Clear();
        return clicks;
    }

    //  Map reply to link state; confirm only the script still last sent.
    private Action<string> TakeReply(string sent)
    {
        return (reply) =>
        {
            bool ok = WaitMenu.IsOk(reply);
            _reply.Take(ok ? PageReply.Ok : reply);
            // The sent == _lastSent check stops a late reply to an older script from confirming a
            // newer one. A closed-page reply also counts as confirmation.
            if ((ok || HudPages.IsClosedReply(reply)) && sent == _lastSent)
            {
                _isLastSentConfirmed = true;
            }

            AddClicks(reply);
        };
    }

    //  A failed refresh drops the confirmation so the next sync resends.
    //
    private void TakeCollectReply(string reply)
    {
        bool ok = WaitMenu.IsOk(reply);
        _reply.Take(ok ? PageReply.Ok : reply);
        if (!ok && !HudPages.IsClosedReply(reply))
        {
            _isLastSentConfirmed = false;
        }

        AddClicks(reply);
    }

    //  Nothing painted or no clicks: the click buffer stays as it is.
    private void AddClicks(string reply)
    {
        if (_lastSent.Length == 0)
        {
            return;
        }

        IReadOnlyList<int> clicks = WaitMenu.Clicks(reply);
        if (clicks.Count == 0)
        {
            return;
        }

        _clicks.AddRange(clicks);
        ClockTicker.WantCheck();
    }
}
