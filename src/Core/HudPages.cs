/*
 * Builds JavaScript snippets that work on the HUD page iframes inside the web view, and classifies
 * the replies those scripts send back. FindFrame matches a frame by its location against a page's
 * FileName and returns a quoted closed reply when none matches. IsClosedReply and IsSettled
 * compare a reply against that same text without the quotes. Because the FindFrame snippet ends in
 * a bare return, it must be placed inside a function body. RemoveFromFrames instead wraps itself
 * in a function that is called at once.
 */
namespace TimeControl.Core
{
    /// <summary>
    /// The mod's HUD pages in the web view: the file each one loads, and scripts that
    /// find or clean up their frames.
    /// </summary>
    public static class HudPages
    {
        /// <summary>The page's file name without any extension, for <c>Open</c>
        /// to resolve and for a frame's own URL to be recognised by.</summary>
        public static string FileName(HudPage page) => page switch
        {
            HudPage.Countdown => "CoreUI0",
            HudPage.Home => "CoreUI1",
            _ => throw new System.ArgumentOutOfRangeException(nameof(page), page, "a HUD page with no file"),
        };

        /// <summary>A snippet that leaves the page's frame as <c>w</c>, or returns
        /// the closed reply if no such frame is open.</summary>
        internal static string FindFrame(HudPage page) =>
            FindFrame(FileName(page), "'no " + FileName(page) + " frame'");

        /// <summary>What <see cref="FindFrame(HudPage)"/> replies when the page is not
        /// on screen.</summary>
        private static readonly string ClosedCountdown = "no " + FileName(HudPage.Countdown) + " frame";
        /// <summary>
        /// These hold the closed-reply text without the single quotes that FindFrame puts around it
        /// in the script, which is the form the reply comes back in. For example, with Home absent
        /// the reply is the text "no " followed by FileName(Home) and " frame".
        /// </summary>
        private static readonly string ClosedHome = "no " + FileName(HudPage.Home) + " frame";

        /// <summary>Whether a reply is either page's absence — closed, not a failure.</summary>
        public static bool IsClosedReply(string reply) =>
            reply == ClosedCountdown || reply == ClosedHome;

        /// <summary>
        /// Whether a reply settles a request: the script's "ok", or the page's absence.
        /// </summary>
        public static bool IsSettled(string reply) => reply == "ok" || IsClosedReply(reply);

        /// <summary>A snippet that finds the iframe whose URL names
        /// <paramref name="fileName"/>, or returns <paramref name="replyWhenClosed"/>.</summary>
        internal static string FindFrame(string fileName, string replyWhenClosed) =>
            "var fs=document.querySelectorAll('iframe'),w=null;"
            + "for(var i=0;i<fs.length;i++){var c=fs[i].contentWindow;if(!c)continue;"
            + "try{if(!/\\/" + fileName + "\\.html/i.test(String(c.location)))continue;}catch(e){continue;}"
            + "w=c;break;}"
            + "if(!w)return " + replyWhenClosed + ";";

        /// <summary>
        /// Removes the element with <paramref name="elementId"/> from every iframe this
        /// document can reach, skipping the frame of <paramref name="keepOn"/>'s page.
        /// </summary>
        internal static string RemoveFromFrames(string elementId, HudPage? keepOn = null)
        {
            // The keep clause tests the frame's location case-insensitively for the kept page's
            // file name followed by .html. Unlike FindFrame, it does not require a slash before
            // the name. With keepOn null, no frame is skipped.
            string keep = keepOn is { } kept
                ? "if(/" + FileName(kept) + "\\.html/i.test(String(c.location)))continue;"
                : "";
            // Each frame gets its own try, so a frame whose location or document throws on access
            // is passed over and the loop goes on. An element is removed only when it has a parent
            // node.
            return "(function(){var fs=document.querySelectorAll('iframe');"
                + "for(var i=0;i<fs.length;i++){try{var c=fs[i].contentWindow;if(!c)continue;"
                + keep + "var o=c.document.getElementById('" + elementId + "');"
                + "if(o&&o.parentNode)o.parentNode.removeChild(o);}catch(e){}}})();";
        }
    }
}
