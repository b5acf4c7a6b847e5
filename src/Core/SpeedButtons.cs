/*
 * Builds JavaScript that runs in the game's webview to place a row of five speed buttons on a HUD
 * page, light the active level, fill each tooltip, and hand back the clicks as a reply string.
 * Each button's onclick handler pushes its data-level onto a page-side array. Every script here
 * empties that array and replies "ok" or "ok:" followed by comma-separated levels, and IsOk and
 * Clicks read that reply back on this side. Script adds the stylesheet and the element only when
 * they are missing, places the row, syncs the active class and tooltips, and collects, all in one
 * call. CollectScript only collects, and RemovalScript takes the row off every frame. When the
 * page has speed controls of its own, Script removes ours and only collects.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TimeControl.Core;

/// <summary>
/// The speed buttons — slow, ×1, ×2, ×3 and pause — put onto a HUD page of the game's webview. Their clicks are queued
/// on the page and collected by the scripts here.
/// </summary>
public static class SpeedButtons
{
    /// <summary>
    /// Level is the number a click reports and the one compared with the active level (0 pause, 1
    /// normal, 2 and 3 faster, 4 slow). NameText and KeyText are keys the page script looks up in
    /// the page's state object, and Name is the fallback used when that lookup finds nothing.
    /// </summary>
    private readonly record struct Button(int Level, string NameText, Phrase Name, string KeyText, string Icon);

    /// <summary>The buttons, slowest first, and the icon on each.</summary>
    private static readonly Button[] Buttons =
    [
        new(PauseToggle.Slow, "i18n_speedSlow", Texts.SpeedSlow, "i18n_hotkeySpeedSlow", "<path d=\"M9 4v11l8-5.5z\"/><rect x=\"5\" y=\"17.5\" width=\"14\" height=\"2\" rx=\"1\"/>"),
        new(PauseToggle.Normal, "i18n_speedNormal", Texts.SpeedNormal, "i18n_hotkeySpeed1x", "<path d=\"M8 5v14l11-7z\"/>"),
        new(PauseToggle.Double, "i18n_speedFast", Texts.SpeedFast, "i18n_hotkeySpeed2x", "<path d=\"M4 18l8.5-6L4 6v12zm9-12v12l8.5-6L13 6z\"/>"),
        new(PauseToggle.Triple, "i18n_speedMax", Texts.SpeedFastest, "i18n_hotkeySpeed3x", "<path d=\"M2 18l6-6-6-6v12zm7-12v12l6-6-6-6zm7 0v12l6-6-6-6z\"/>"),
        new(PauseToggle.Paused, "i18n_speedPause", Texts.SpeedPause, "i18n_hotkeySpeedPause", "<path d=\"M6 5h4v14H6zm8 0h4v14h-4z\"/>"),
    ];

    /// <summary>
    /// Whether the buttons are shown: switched on, on a countdown or an expedition, and in a mode the keys work in.
    /// </summary>
    public static bool ShouldShow(bool isOn, bool isNormalMode, GameTimer timer) =>
        isOn &&
        (GameTimers.IsCountdown(timer) || timer == GameTimer.Expedition) &&
        SpeedKeys.IsModeForKeys(isNormalMode, timer);

    /// <summary>The page that keeps the buttons — a countdown keeps them on its own page.</summary>
    public static HudPage Page(GameTimer timer) =>
        GameTimers.IsCountdown(timer) ? HudPage.Countdown : HudPage.Home;

    /// <summary>What the buttons show; while paused the pause button (level 0) is the one alight.</summary>
    public static SpeedButtonsView View(GameTimer timer, bool isPaused, int speedLevel, string slowLabel, bool isChinese = false) =>
        new(Page(timer), isPaused ? PauseToggle.Paused : speedLevel, slowLabel, isChinese);

    /// <summary>Whether a reply from the buttons' scripts means they ran as they should.</summary>
    public static bool IsOk(string? reply) => reply == Ok || reply?.StartsWith(ClicksPrefix, System.StringComparison.Ordinal) == true;

    /// <summary>The levels the clicks in a reply asked for, in order; a token that is not a button's level is dropped.</summary>
    public static IReadOnlyList<int> Clicks(string? reply)
    {
        // A null reply, an error reply, NotOnPage and a bare "ok" all give an empty list.
        if (reply is null || !reply.StartsWith(ClicksPrefix, System.StringComparison.Ordinal))
            return [];
        List<int> clicks = [];
        // Example: "ok:2,0,x,7" splits into "2", "0", "x" and "7". "x" fails to parse and 7 is not
        // a button level, so the result is [2, 0]. Repeated clicks are kept, in queue order.
        foreach (string token in reply[ClicksPrefix.Length..].Split(','))
        {
            // NumberStyles.None rejects signs and whitespace, so "-1" and " 1" are dropped rather
            // than read.
            if (int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int level) &&
                IsButtonLevel(level))
                clicks.Add(level);
        }
        return clicks;
    }

    /// <summary>The id of the buttons' element on the page.</summary>
    internal const string ElementId = "tc-speed-buttons";

    private const string StyleId = "tc-speed-style";
    private const string ClicksQueue = "__tcSpeedClicks";
    /// <summary>
    /// "ok" and "ok:" must match the replies the page scripts build. IsOk accepts either one, and
    /// Clicks parses only what follows the prefix.
    /// </summary>
    private const string Ok = "ok";
    private const string ClicksPrefix = "ok:";

    /// <summary>The reply when the buttons' element is not on the page.</summary>
    public const string NotOnPage = "buttons not on the page";

    /// <summary>Takes the queued clicks off the page and empties the queue.</summary>
    private const string DefineTakeClicks =
        "var take=function(){var q=w.__tcSpeedClicks||[];w.__tcSpeedClicks=[];" +
        "return q.length?'ok:'+q.join(','):'ok';};";

    /// <summary>The buttons' own stylesheet at our ids — grey chrome, amber active; tooltips render above the button.</summary>
    private const string Style =
        "#tc-speed-buttons{position:relative;display:flex;gap:4px;background-color:rgba(30,30,30,0.85);padding:2px;border-radius:6px;border:1px solid rgba(255,255,255,0.12);width:fit-content;}" +
        "#tc-speed-buttons .speed-btn{position:relative;width:30px;height:30px;background:transparent;border:1px solid transparent;border-radius:4px;color:rgba(255,255,255,0.6);font-size:10px;cursor:pointer;transition:all 0.2s;padding:0;display:flex;align-items:center;justify-content:center;line-height:1;outline:none;}" +
        "#tc-speed-buttons .speed-btn:active{transform:scale(0.95);}" +
        "#tc-speed-buttons .speed-btn.active{background-color:rgba(255,193,7,0.15);color:#FFC107;border-color:rgba(255,193,7,0.3);font-weight:bold;box-shadow:inset 0 0 4px rgba(255,193,7,0.2);}" +
        "#tc-speed-buttons .speed-tooltip{position:absolute;bottom:130%;left:50%;transform:translateX(-50%);background-color:rgba(20,20,20,0.95);border:1px solid rgba(255,255,255,0.2);border-radius:4px;padding:6px 10px;color:#eee;font-size:12px;font-weight:normal;white-space:nowrap;pointer-events:none;opacity:0;visibility:hidden;transition:opacity 0.2s ease,visibility 0.2s ease,transform 0.2s ease;box-shadow:0 4px 12px rgba(0,0,0,0.5);z-index:200;}" +
        "#tc-speed-buttons .speed-tooltip::after{content:\"\";position:absolute;top:100%;left:50%;transform:translateX(-50%);border-width:5px 5px 0 5px;border-style:solid;border-color:rgba(20,20,20,0.95) transparent transparent transparent;}" +
        "#tc-speed-buttons .speed-btn:hover{background-color:rgba(255,255,255,0.1);color:white;}" +
        "#tc-speed-buttons .speed-btn:hover .speed-tooltip{opacity:1;visibility:visible;transform:translateX(-50%) translateY(-2px);}" +
        "#tc-speed-buttons .idle-slow-chip{position:absolute;bottom:calc(100% + 6px);right:0;background-color:rgba(30,30,30,0.85);border:1px solid rgba(255,193,7,0.3);border-radius:4px;padding:2px 7px;color:#FFC107;font-size:10.5px;white-space:nowrap;pointer-events:none;}";

    /// <summary>
    /// Puts the buttons onto the view's page, lights the active level and collects what the clicks asked for, in one round trip.
    /// </summary>
    public static string Script(SpeedButtonsView view) =>
        $"(function(){{try{{{HudPages.RemoveFromFrames(ElementId, view.Page)}{HudPages.FindFrame(view.Page)}" +
        $"var d=w.document,g=d.getElementById('{ElementId}');if(!g)w.__tcSpeedClicks=[];" +
        $"var take=function(){{var q=w.__tcSpeedClicks||[];w.__tcSpeedClicks=[];return q.length?'{ClicksPrefix}'+q.join(','):'{Ok}';}};" +
        // Where the page already has speed controls of its own, ours are taken off.
        $"if(d.querySelector('.speed-controls:not(#{ElementId})')){{if(g&&g.parentNode)g.parentNode.removeChild(g);return take();}}" +
        $"if(!d.getElementById('{StyleId}')){{var st=d.createElement('style');st.id='{StyleId}';st.textContent='{Style}';(d.head||d.body).appendChild(st);}}" +
        $"if(!g){{g=d.createElement('div');g.id='{ElementId}';g.className='speed-controls';g.setAttribute('data-interactive','');" +
        $"var L=[{IconList()}];for(var i=0;i<L.length;i++){{var bt=d.createElement('button');bt.className='speed-btn';bt.setAttribute('data-level',String(L[i][0]));bt.innerHTML=L[i][1]+'<div class=\"speed-tooltip\"></div>';" +
        $"bt.onclick=function(){{(w.__tcSpeedClicks=w.__tcSpeedClicks||[]).push(+this.getAttribute('data-level'));}};g.appendChild(bt);}}}}" +
        $"var put=function(p,css){{if(g.parentNode!==p)p.appendChild(g);if(g.getAttribute('data-tc-css')!==css){{g.style.cssText=css;g.setAttribute('data-tc-css',css);}}}};" +
        $"{Placement(view.Page)}" +
        $"var s=null;try{{s=w.eval('state');}}catch(e){{}}var T={{{TooltipTable(view.SlowLabel, view.IsChinese)}}},bs=g.querySelectorAll('.speed-btn');" +
        $"for(var j=0;j<bs.length;j++){{var b=bs[j],l=+b.getAttribute('data-level'),k=T[l];if(!k)continue;var on=l==={view.ActiveLevel.ToString(CultureInfo.InvariantCulture)};" +
        $"if(b.classList.contains('active')!==on)b.classList.toggle('active',on);var t=(s&&s[k[0]]?String(s[k[0]]):k[1])+(s&&s.i18n_hotkey&&s[k[2]]?' ('+s.i18n_hotkey+':'+s[k[2]]+')':'');" +
        $"var tt=b.querySelector('.speed-tooltip');if(tt&&tt.textContent!==t)tt.textContent=t;}}return take();" +
        $"}}catch(e){{return 'error: '+e;}}}})()";

    /// <summary>Collects the clicks queued on the page's buttons, without redrawing them.</summary>
    public static string CollectScript(HudPage page) =>
        page == HudPage.Countdown ? CollectOnCountdown : CollectAtHome;

    /// <summary>
    /// The collect scripts depend only on the page, so each is built once, when the type
    /// initialises. Script is rebuilt on every call because it embeds the view's active level and
    /// tooltip text.
    /// </summary>
    private static readonly string CollectOnCountdown = BuildCollect(HudPage.Countdown);
    private static readonly string CollectAtHome = BuildCollect(HudPage.Home);

    /// <summary>
    /// When our element is missing, the queue is cleared, so clicks queued before it went are never
    /// reported. The reply is then "ok" if the page has a speed-controls element of its own and
    /// NotOnPage if it has none, and IsOk rejects NotOnPage. A thrown exception comes back as
    /// "error: " plus the message, which IsOk also rejects.
    /// </summary>
    private static string BuildCollect(HudPage page) =>
        $"(function(){{try{{{HudPages.FindFrame(page)}var d=w.document;" +
        $"if(!d.getElementById('{ElementId}')){{w.__tcSpeedClicks=[];return d.querySelector('.speed-controls')?'{Ok}':'{NotOnPage}';}}" +
        $"var take=function(){{var q=w.__tcSpeedClicks||[];w.__tcSpeedClicks=[];return q.length?'{ClicksPrefix}'+q.join(','):'{Ok}';}};" +
        "return take();" +
        $"}}catch(e){{return 'error: '+e;}}}})()";

    /// <summary>Takes the buttons back off every frame.</summary>
    public static string RemovalScript() => Removal;

    /// <summary>
    /// Calls RemoveFromFrames with no page, unlike Script, which passes the view's page.
    /// </summary>
    private static readonly string Removal =
        $"(function(){{try{{{HudPages.RemoveFromFrames(ElementId)}return '{Ok}';}}catch(e){{return 'error: '+e;}}}})()";

    /// <summary>Where the buttons go on the page.</summary>
    private static string Placement(HudPage page)
    {
        string script;
        switch (page)
        {
            // The row is fixed on the body at the panel's right edge plus 14 px, rounded. For
            // example, an edge at 312.4 gives left:326px. With no panel, or a hidden one, it falls
            // back to 30px, and a hidden panel also hides the row. put rewrites cssText only when
            // the string differs from the one kept in data-tc-css, so an unchanged frame leaves
            // the style alone.
            case HudPage.Countdown:
                // Fixed to the right of the bottom-left panel, and hidden while that panel is.
                script = "var bl=d.querySelector('.bottom-left'),hid=!!bl&&w.getComputedStyle(bl).display==='none';var x=bl&&!hid?Math.round(bl.getBoundingClientRect().right)+14:30;put(d.body,'position:fixed;bottom:30px;left:'+x+'px;z-index:25;'+(hid?'display:none;':''));";
                break;
            // put with empty CSS clears any fixed positioning the element carried from being
            // placed on the body.
            case HudPage.Home:
                // The Home page's queue flow row, else its middle action group, else fixed at the bottom left.
                script = "var p=d.querySelector('.queue-flow-wrapper')||d.querySelector('.action-group-middle');if(p)put(p,'');else put(d.body,'position:fixed;bottom:14px;left:84px;z-index:25;');";
                break;
            default:
                // Page only returns Countdown or Home. Any other page passed in through a view
                // makes Script throw while building, rather than return a script.
                throw new System.ArgumentOutOfRangeException(nameof(page), page, "a HUD page with no place for the speed buttons");
        }
        return script;
    }

    /// <summary>The <c>[level, icon]</c> pairs, in the element's own markup.</summary>
    private static string IconList() => string.Join(",", Buttons.Select(button =>
        $"[{button.Level},'<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"currentColor\">{button.Icon}</svg>']"));

    /// <summary>The tooltip table, keyed by level: the page's text key for the name, our own name, and the page's key for the hotkey.</summary>
    private static string TooltipTable(string slowLabel, bool isChinese)
    {
        // If PageClock.Sanitize leaves nothing, there is no suffix and the slow tooltip is just
        // its name.
        string suffix = PageClock.Sanitize(slowLabel) is { Length: > 0 } label ? " " + label : "";
        return string.Join(",", Buttons.Select(button =>
        {
            string name = button.Name.Pick(isChinese);
            // Only the slow button, level 4, carries the label. For example, a name "Slow" with
            // the label "0.5x" becomes "Slow 0.5x".
            string tooltip = button.Level == PauseToggle.Slow ? name + suffix : name;
            // Each entry reads level:['name key', quoted fallback, 'hotkey key']. The page script
            // shows state[name key] when the page has it and the fallback otherwise. It appends "
            // (" + state.i18n_hotkey + ":" + the hotkey + ")" only when the state has both
            // entries.
            return $"{button.Level}:['{button.NameText}',{PauseBadge.Quote(tooltip)},'{button.KeyText}']";
        }));
    }

    /// <summary>
    /// Levels 0 to 4 are exactly the levels in Buttons. Clicks uses this check to drop anything
    /// else the page queued.
    /// </summary>
    private static bool IsButtonLevel(int level) =>
        level is >= PauseToggle.Paused and <= PauseToggle.Slow;
}
