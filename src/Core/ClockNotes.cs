/*
 * Builds a self-invoking JavaScript string that puts a text note inside the page's clock group, or
 * only takes the note out when the text is empty. Each script returns 'ok' or an error message, so
 * the caller can see what happened.
 */
#nullable enable
namespace TimeControl.Core;

internal static class ClockNotes
{
    private const string Style = "display:block;margin-top:2px;font-size:12px;line-height:1.3;color:#B3E5FC;" +
        "text-align:center;white-space:pre-line;pointer-events:none;text-shadow:0 1px 2px rgba(0,0,0,0.8);";

    public static string Script(string elementId, string text, string? belowId = null)
    {
        // Empty text yields a removal-only script, so a blank note is never created.
        if (text.Length == 0)
            return "(function(){try{" + HudPages.RemoveFromFrames(elementId) + "return 'ok';}catch(e){return 'error: '+e;}})()";
        // When belowId names an element in the same clock group, appending it again after a newly
        // attached note keeps that element underneath the note.
        string move = belowId == null ? ""
            : "var k=d.getElementById('" + belowId + "');if(k&&k.parentNode===g)g.appendChild(k);";
        // If the page has no clock group, any stray note is removed. The text is only rewritten
        // when it differs, so repeated calls leave an unchanged note alone.
        return "(function(){try{" + HudPages.RemoveFromFrames(elementId, HudPage.Home) + HudPages.FindFrame(HudPage.Home) +
            $"var d=w.document,n=d.getElementById('{elementId}'),t={PauseBadge.Quote(text)}," +
            "g=d.querySelector('.clock-group');" +
            "if(!g){if(n&&n.parentNode)n.parentNode.removeChild(n);return 'no clock on the page';}" +
            $"if(!n){{n=d.createElement('div');n.id='{elementId}';}}" +
            "if(n.parentNode!==g){g.appendChild(n);" + move + "}" +
            "n.style.cssText='" + Style + "';" +
            "if(n.textContent!==t)n.textContent=t;return 'ok';}catch(e){return 'error: '+e;}})()";
    }
}
