/*
 * Builds JavaScript that runs in a web view's document and reaches into each iframe window, where
 * it hooks wheel listeners on speed-control elements and counts notches in a queue kept on that
 * window. The on and off scripts hook the listeners, set the flag and drain the queue, while the
 * poll script only drains it. Every script returns 'ok', or 'ok:' followed by the summed count,
 * and IsOk and Steps read that reply back.
 */
using System;
using System.Globalization;

namespace TimeControl.Core;

public static class SpeedWheel
{
    private const string Ok = "ok";
    private const string StepsPrefix = "ok:";
    private const string StepsQueue = "__tcWheelSteps";
    private const string IsOnFlag = "__tcWheelOn";
    private const string HookedMark = "__tcWheel";

    /// <summary>
    /// Both variants are built once, when the type loads, because only the flag value differs
    /// between them.
    /// </summary>
    private static readonly string OnScript = Build(isOn: true);
    private static readonly string OffScript = Build(isOn: false);

    /// <summary>
    /// Drains without hooking: it reads and zeroes each frame's queue and skips any frame whose
    /// window throws on access, so queues of 2 and -1 give 'ok:1'.
    /// </summary>
    public static readonly string PollScript =
        "(function(){try{var fs=document.querySelectorAll('iframe'),sum=0;"
      + "for(var i=0;i<fs.length;i++){var c=fs[i].contentWindow;if(!c)continue;"
      + $"try{{if(!c.{StepsQueue})continue;sum+=c.{StepsQueue};c.{StepsQueue}=0;}}catch(e){{continue;}}"
      + "}return sum?'ok:'+sum:'ok';}catch(e){return 'error: '+e;}})()";

    /// <remarks>
    /// The '<c>false</c>' script leaves the wheel listeners in place but sets the flag that makes them
    /// ignore the wheel; the '<c>true</c>' script sets it back.
    /// </remarks>
    public static string Script(bool isOn) => isOn ? OnScript : OffScript;

    private static string Build(bool isOn)
    {
        // Turning the wheel up (negative deltaY) counts +1, turning it down counts -1, and a zero
        // delta queues nothing; preventDefault keeps the page from scrolling while the flag is on.
        var hook =
            "var hook=function(c){return function(e){"
          + $"if(!c.{IsOnFlag})return;"
          + "if(e.preventDefault)e.preventDefault();if(e.stopPropagation)e.stopPropagation();"
          + "var s=e.deltaY<0?1:e.deltaY>0?-1:0;"
          + $"if(s)c.{StepsQueue}=(c.{StepsQueue}||0)+s;}};}};";

        var bindings =
            "for(var i=0;i<fs.length;i++){var c=fs[i].contentWindow;if(!c)continue;"

              // The wheel only means something on the countdown and home pages.
          + $"try{{if(!/\\/({HudPages.FileName(HudPage.Countdown)}|{HudPages.FileName(HudPage.Home)})\\.html/i.test(String(c.location)))continue;}}catch(e){{continue;}}"

              // The flag sits on the frame's window, so listeners hooked earlier follow the latest
              // on/off setting, and an element that is already hooked is skipped.
          + $"c.{IsOnFlag}={(isOn ? "true" : "false")};"

          + $"var gs=c.document.querySelectorAll('.speed-controls');"
          + $"for(var j=0;j<gs.length;j++){{if(gs[j].{HookedMark})continue;gs[j].{HookedMark}=true;"
          + $"gs[j].addEventListener('wheel',hook(c),{{passive:false}});}}"

          + $"sum+=c.{StepsQueue}||0;c.{StepsQueue}=0;}}";

        return
            "(function(){try{var fs=document.querySelectorAll('iframe'),sum=0;"
          + hook
          + bindings
          + "return sum?'ok:'+sum:'ok';}catch(e){return 'error: '+e;}})()";
    }

    /// <summary>
    /// Any reply that starts with 'ok:' counts as success even when its count fails to parse, and a
    /// null reply is not ok.
    /// </summary>
    public static bool IsOk(string reply) => reply == Ok || (reply?.StartsWith(StepsPrefix, StringComparison.Ordinal) ?? false);

    /// Notches queued since the last poll, positive for the wheel turned up. A bare
    /// '<c>ok</c>' queues nothing.
    public static int Steps(string reply)
    {
        if (reply == null || !reply.StartsWith(StepsPrefix, StringComparison.Ordinal))
            return 0;

        // The text after the prefix is parsed with the invariant culture and an optional sign, so
        // 'ok:-3' yields -3 and 'ok:abc' yields 0.
        return int.TryParse(reply[StepsPrefix.Length..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var steps)
            ? steps
            : 0;
    }
}
