/*
 * Keeps a speed suffix such as 2x on the clock page's slow-speed text: ShouldSend weighs the last
 * write against a fresh read, IsShown checks the read text, and Script builds JavaScript that
 * rewrites the text with a sanitized label.
 */
namespace TimeControl.Core;

/// <summary>The slow label to write into the clock page.</summary>
public readonly record struct PageClockUpdate(string SlowLabel)    ;

/// <summary>Keep the 2x badge on the clock page's slow line.</summary>
public static class PageClock
{
    /// <summary>Whether the badge needs a write.</summary>
    public static bool ShouldSend(
        string slowLabel, string? lastSent, bool isLastSentConfirmed, bool isRefreshDue, bool hasPageChanged, string? pageText)
    {
        // An unchanged label skips the write while it is confirmed or no refresh is due, and after
        // a page change only if it is empty; a due refresh still rewrites when the read text lacks
        // it.
        if (slowLabel == lastSent && ((!isRefreshDue || isLastSentConfirmed) && (!hasPageChanged || IsNeutral(slowLabel))))
            return isRefreshDue && pageText != null && !IsShown(slowLabel, pageText);
        return true;
    }

    /// <summary>Whether a slow label shows on the page text, right after its bare part.</summary>
    public static bool IsShown(string slowLabel, string pageText)
    {
        // Example: "Slow 2x" with label "2x" has bare length 4; the space sits at 4, then '2' and
        // 'x' match, ending at 7, the full length.
        int length = BareLength(pageText);
        if (length == 0) return true;
        // An empty label is shown only when no speed suffix remains.
        if (IsNeutral(slowLabel)) return pageText.Length == length;
        int at = length + 1;
        if (pageText.Length < at || pageText[length] != ' ') return false;
        foreach (char ch in slowLabel)
            if (IsLabelChar(ch))
            {
                if (at >= pageText.Length || pageText[at] != ch) return false;
                at += 1;
            }
        return at == pageText.Length;
    }

    static int BareLength(string text)
    {
        int end = text.Length - 1;
        // Walks back over 'x', digits and an optional dot with digits, and needs a space before
        // them; "Slow 1.5x" gives 4.
        if (end < 0 || text[end] != 'x') return text.Length; // no speed suffix
        int digits = end -= 1;
        while (end >= 0 && text[end] is >= '0' and <= '9') end -= 1;
        if (end == digits) return text.Length; // no digits before the x
        if (end >= 0 && text[end] == '.')
        {
            int fraction = end -= 1;
            while (end >= 0 && text[end] is >= '0' and <= '9') end -= 1;
            if (end == fraction) return text.Length; // no digits before the dot
        }
        if (end < 0 || text[end] != ' ') return text.Length; // the line is only speed
        return end; // the line up to the space is the bare text
    }

    public static bool IsNeutral(string slowLabel) => slowLabel.Length == 0;

    public static string Script(PageClockUpdate update)
    {
        string suffix = update.SlowLabel.Length == 0 ? "" : " " + Sanitize(update.SlowLabel);
        return "(function(){" +
            "try{" +
                HudPages.FindFrame(HudPage.Home) +
                "var s=w.eval('state');" +
                "var t=String(s.i18n_speedSlow||''),b=t.replace(/ \\d+(\\.\\d+)?x$/,'')," +
                $"n=b+'{suffix}';" +
                "if(b.length&&t!==n)s.i18n_speedSlow=n;" +
                "return 'ok';" +
            "}catch(e){return 'error: '+e;}" +
        "})()";
    }

    /// <summary>Once safely in the script that gets eval'd: digits, dots, speed letters only.</summary>
    internal static string Sanitize(string label)
    {
        // Dropping every other character keeps quotes out of the script string.
        char[] buf = new char[label.Length];
        int n = 0;
        foreach (char ch in label)
            if (IsLabelChar(ch))
                buf[n++] = ch;
        return new string(buf, 0, n);
    }

    static bool IsLabelChar(char ch) => ch is >= '0' and <= '9' || ch == '.' || ch == 'x';
}
