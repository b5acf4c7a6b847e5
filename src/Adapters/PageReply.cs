/*
 * Holds the latest reply of one overlay and logs only changes. Take stores the reply, storing null
 * as "no reply". Report logs a new value once, logging Ok as "reachable again".
 */
using System;

namespace TimeControl.Adapters;

//
//  Overlay reply, log when it changes. ok on a fresh link.
//
//     What's here:
//       - Report: log ok or stuck reply · Take: store last reply
//
internal sealed class PageReply
{
    public const string Ok = "ok";

    private readonly string _name;
    private readonly Action<string> _log;
    private string _reply = Ok;
    private string _lastLogged = Ok;

    //  Fresh link, reply already ok. First stuck reply still logs.
    //
    public PageReply(string name, Action<string> log)
    {
        _name = name;
        _log = log;
    }

    public void Take(string reply)
    {
        _reply = reply ?? "no reply";
    }

    //       Usage : WaitPageLink.Sync runs before send or collect.
    public void Report()
    {
        // Because of this check, repeated identical failures log only once.
        if (_reply == _lastLogged)
        {
            return;
        }

        _lastLogged = _reply;
        _log(_reply == Ok ? $"{_name}: reachable again" : $"{_name}: {_reply}");
    }
}
