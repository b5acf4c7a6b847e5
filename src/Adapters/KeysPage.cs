/*
 * Keeps three parts of the web overlay in step with the mod: the speed wheel, the order finish
 * label and the countdowns. Each Sync method sends a script through WebUi only when something
 * changed, a refresh is due or the generation moved, and records what was sent only after the send
 * succeeds. Reply callbacks then mark that send as confirmed, but only if it is still the latest
 * one. Wheel replies also carry steps, which add up until TakeWheelSteps drains them.
 */
using System;
using TimeControl.Core;
using Vuplex.WebView;

namespace TimeControl.Adapters
{
    internal sealed class KeysPage
    {
        private readonly PageReply _wheelReply;
        private readonly PageReply _orderReply;
        private readonly PageReply _countdownReply;
        private readonly Il2CppSystem.Action<string> _onWheelOnReply;
        private readonly Il2CppSystem.Action<string> _onWheelOffReply;
        int _wheelSteps;
        bool _isLastWheelSentOn;
        bool _isWheelOnConfirmed;
        int _wheelGeneration;
        bool _isWheelOffConfirmed = true;
        int _orderGeneration;
        int _countdownGeneration;
        string _lastOrderSent = "";
        bool _isLastOrderConfirmed = true;
        string _lastCountdownSent = "";
        bool _isLastCountdownConfirmed = true;

        public KeysPage(Action<string> log)
        {
            _wheelReply = new PageReply("speed wheel", log);
            _orderReply = new PageReply("order finish time", log);
            _countdownReply = new PageReply("countdowns", log);
            // Both wheel callbacks are made once and reused for every send, and each remembers
            // whether its script turned the wheel on or off.
            _onWheelOnReply = new Action<string>(reply => TakeWheelReply(true, reply));
            _onWheelOffReply = new Action<string>(reply => TakeWheelReply(false, reply));
        }

        public void SyncWheel(bool isOn, bool isPollDue, int generation)
        {
            _wheelReply.Report();
            // Off and already confirmed off: nothing to send or poll.
            if (!isOn && _isWheelOffConfirmed)
            {
                return;
            }
            bool isStateChanged = isOn != _isLastWheelSentOn;
            if (!isStateChanged && !isPollDue)
            {
                return;
            }
            // A full on/off script is sent when the state changed, when the wheel is off, when on
            // is not yet confirmed, or when the generation moved. Otherwise only the poll script
            // goes out. Example: on, confirmed, same generation and poll due gives a poll; an
            // unconfirmed off is resent on every due poll until a reply confirms it.
            bool isArming = isStateChanged || !isOn || !_isWheelOnConfirmed || generation != _wheelGeneration;
            IWebView view = WebUi.View(_wheelReply);
            if (view == null)
            {
                return;
            }
            string script = isArming ? SpeedWheel.Script(isOn) : SpeedWheel.PollScript;
            if (!WebUi.Send(view, script, isOn ? _onWheelOnReply : _onWheelOffReply, _wheelReply))
            {
                return;
            }
            // A poll does not change what was last sent, so the sent state stays as it was.
            if (!isArming)
            {
                return;
            }
            // Recorded only after a successful arming send, so a failed send is retried on a later
            // call.
            _isLastWheelSentOn = isOn;
            _isWheelOffConfirmed = false;
            _isWheelOnConfirmed = false;
            _wheelGeneration = generation;
        }

        public int TakeWheelSteps()
        {
            int steps = _wheelSteps;
            _wheelSteps = 0;
            return steps;
        }

        private void TakeWheelReply(bool wasOn, string reply)
        {
            bool isConfirmed = SpeedWheel.IsOk(reply);
            int steps = SpeedWheel.Steps(reply);
            _wheelReply.Take(isConfirmed ? PageReply.Ok : reply);
            // Confirmation only counts when the reply's on/off matches the state last sent, so a
            // late reply to an older script cannot confirm a newer one.
            if (isConfirmed && wasOn && _isLastWheelSentOn)
            {
                _isWheelOnConfirmed = true;
            }
            if (isConfirmed && !wasOn && !_isLastWheelSentOn)
            {
                _isWheelOffConfirmed = true;
            }
            if (steps == 0)
            {
                return;
            }
            _wheelSteps += steps;
            // Steps arrived, so the clock is asked to check again.
            ClockTicker.WantCheck();
        }

        public void SyncOrderFinish(string label, bool isRefreshDue, int generation)
        {
            _orderReply.Report();
            // Whether the generation moved is passed as a plain flag.
            if (!PauseBadge.ShouldSend(label, _lastOrderSent, _isLastOrderConfirmed, isRefreshDue, generation != _orderGeneration))
            {
                return;
            }
            IWebView view = WebUi.View(_orderReply);
            if (view == null)
            {
                return;
            }
            // The lambda captures this label, so its reply can only confirm this exact send.
            if (!WebUi.Send(view, OrderFinish.Script(label), new Action<string>(reply => ConfirmOrder(label, reply)), _orderReply))
            {
                return;
            }
            // Marked unconfirmed until ConfirmOrder sees a settled reply for this label.
            _lastOrderSent = label;
            _isLastOrderConfirmed = false;
            _orderGeneration = generation;
        }

        // Confirms the exact label reported at send time.
        private void ConfirmOrder(string sent, string reply)
        {
            _orderReply.Take(reply);
            // A reply for a label that has since been replaced is logged but does not confirm
            // anything.
            if (HudPages.IsSettled(reply) && sent == _lastOrderSent)
            {
                _isLastOrderConfirmed = true;
            }
        }

        public void SyncCountdown(string text, bool isRefreshDue, int generation)
        {
            _countdownReply.Report();
            if (!PauseBadge.ShouldSend(text, _lastCountdownSent, _isLastCountdownConfirmed, isRefreshDue, generation != _countdownGeneration))
            {
                return;
            }
            IWebView view = WebUi.View(_countdownReply);
            if (view == null)
            {
                return;
            }
            // Works the same way as the order label: the captured text ties the reply to this
            // send.
            if (!WebUi.Send(view, Countdowns.Script(text), new Action<string>(reply => ConfirmCountdown(text, reply)), _countdownReply))
            {
                return;
            }
            _lastCountdownSent = text;
            _isLastCountdownConfirmed = false;
            _countdownGeneration = generation;
        }

        // Confirms the exact text reported at send time.
        private void ConfirmCountdown(string sent, string reply)
        {
            _countdownReply.Take(reply);
            // A settled reply confirms only if its text is still the last one sent.
            if (HudPages.IsSettled(reply) && sent == _lastCountdownSent)
            {
                _isLastCountdownConfirmed = true;
            }
        }
    }
}
