/*
 * Tracks whether the HUD has changed. Script runs in the web view and folds every frame's
 * location, object tags, button geometry, bottom-left bar and, on two pages, the state words into
 * a rolling 32-bit hash. Read turns the reply into a PageLook, and Next folds each look into a
 * PageGeneration that callers start from PageGeneration.Start. The tags and root name are stored
 * on the page's own objects, so they last between runs against one document. From generation 3
 * with hash 42, a read of 42 keeps 3, a read of 7 gives 4, and a failed read gives 4 with no look,
 * so the next good read counts again.
 */
namespace TimeControl.Core;

/// <summary>
/// Whether the HUD pages still look the way they did on the last read.
///
/// The count lives only in memory, so a restart of the game starts it again from zero.
/// </summary>
public static class PageWatch
{
    /// <summary>
    /// Hashes what every HUD frame shows: its location, the tags of its hosts, the geometry of
    /// the speed buttons and the bottom-left bar, and, on the countdown and home pages, the
    /// speed and hotkey words of the page state. Replies <c>ok:</c>, the hash, <c>|</c> and the
    /// home page's slow-speed word.
    /// </summary>
    public static readonly string Script =
        "(function(){try{var R=document,fs=R.querySelectorAll('iframe'),h=0,st='';" +
        "var add=function(v){v=String(v);for(var k=0;k<v.length;k++)h=(h*31+v.charCodeAt(k))|0;" +
        "h=(h*31+124)|0;};" +
        // Each host gets its own tag, and the root a random name, so a re-created host reads
        // differently from the one it replaced.
        "var tag=function(o){if(!o.__tcTag)o.__tcTag=R.__tcTagN=(R.__tcTagN||0)+1;return o.__tcTag;};" +
        "if(!R.__tcRoot)R.__tcRoot=String(Date.now())+String(Math.random());add(R.__tcRoot);" +
        "var K=" + StateKeys + ",A=['.clock-group','.queue-flow-wrapper','.action-group-middle'];" +
        "for(var i=0;i<fs.length;i++){try{var c=fs[i].contentWindow;if(!c)continue;var f=String(c.location),d=c.document;" +
        "add(f);add(tag(c));" +
        "var gs=d.querySelectorAll('.speed-controls');for(var j=0;j<gs.length;j++){add(tag(gs[j]));var bs=gs[j].querySelectorAll('.speed-btn');" +
        "for(var b=0;b<bs.length;b++)add(bs[b].offsetLeft+','+bs[b].offsetTop+','+bs[b].offsetWidth);}" +
        "for(var a=0;a<A.length;a++){var e=d.querySelector(A[a]);add(e?tag(e):0);}" +
        "var bl=d.querySelector('.bottom-left');add(!bl?'-':c.getComputedStyle(bl).display==='none'?'h':Math.round(bl.getBoundingClientRect().right));" +
        "if(!/\\/(" + HudPages.FileName(HudPage.Countdown) + "|" + HudPages.FileName(HudPage.Home) + ")\\.html/i.test(f))continue;" +
        // A page with no state yet has no words to count.
        "var s=null;try{s=c.eval('state');}catch(e){}if(!s)continue;" +
        "for(var n=0;n<K.length;n++)add(s[K[n]]);" +
        "if(/\\/" + HudPages.FileName(HudPage.Home) + "\\.html/i.test(f))st=String(s.i18n_speedSlow||'');}" +
        "catch(e){continue;}}" +
        "return 'ok:'+h+'|'+st;}catch(e){return 'error: '+e;}})()";

    /// <summary>
    /// Only a successful reply starts with this; the script's failure reply begins with 'error: ',
    /// so Read gives null for it.
    /// </summary>
    private const string Prefix = "ok:";

    /// <summary>
    /// A JavaScript array literal spliced into Script as K; the values are hashed in this order, so
    /// reordering or adding keys changes every hash for those pages.
    /// </summary>
    private const string StateKeys =
        "['i18n_speedNormal','i18n_speedFast','i18n_speedMax','i18n_speedPause','i18n_hotkey','i18n_hotkeySpeedSlow','i18n_hotkeySpeed1x','i18n_hotkeySpeed2x','i18n_hotkeySpeed3x','i18n_hotkeySpeedPause']";

    /// <summary>
    /// The look a reply of <see cref="Script"/> describes, or <c>null</c> when it does not parse.
    /// </summary>
    public static PageLook? Read(string? reply)
    {
        if (reply == null || !reply.StartsWith(Prefix, StringComparison.Ordinal))
            return null;
        // The separator is found, not assumed: the number before it has no fixed width.
        var separator = reply.IndexOf('|', Prefix.Length);
        if (separator < 0)
            return null;
        var value = reply.AsSpan(Prefix.Length, separator - Prefix.Length);
        // The script's |0 keeps the hash a signed 32-bit value, so a leading minus must be
        // accepted: 'ok:-17|x' gives hash -17 and text 'x', while 'ok:|' fails the parse and gives
        // null. The text is everything after the first '|', so a slow-speed word containing '|'
        // stays whole.
        return int.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? new PageLook(number, reply[(separator + 1)..]) : null;
    }

    /// <summary>
    /// The generation this read leaves: the same one when the hash is unchanged, otherwise the
    /// next one.
    /// </summary>
    public static PageGeneration Next(PageGeneration seen,
        PageLook? look) => seen.Last is { } last && look is { } now && last.Hash == now.Hash
            ? seen with { Last = now }
            : new PageGeneration(seen.Number + 1, look);
}

/// <summary>
/// How many times the HUD pages have changed, and the last look read.
/// </summary>
public readonly record struct PageGeneration(int Number, PageLook? Last)
{
    /// <summary>
    /// Has no last look, so Next on it always returns generation 1 with whatever was read.
    /// </summary>
    public static readonly PageGeneration Start = new(0, null);
}
