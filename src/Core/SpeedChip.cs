/*
 * Shows a small tag on one speed button while a key is held. View chooses the button and its text,
 * and ShouldSend resends when the view changed, when a refresh is due and the last send was
 * unconfirmed, or when the page changed while a chip is shown. Script looks up the button by
 * data-level in the first .speed-controls element. On the page's own controls, which carry no
 * levels, it picks by position instead. The chip is appended to that container and placed from the
 * button's offsetLeft and offsetTop, so it moves with the row. If no button is found or the text
 * is empty, any existing chip is removed and the script still replies "ok".
 */
namespace TimeControl.Core;

/// <summary>
/// A chip on one of the speed buttons that shows the gear a held key has the game at — on the ×3 button for a held
/// fast-forward, on the slow button for a held slow-down.
/// </summary>
public static class SpeedChip
{
    private const string ElementId = "tc-speed-chip";

    /// <summary>
    /// translate(-50%,-50%) centres the chip on the computed corner point, and pointer-events:none
    /// lets clicks reach the button underneath. The string ends in a semicolon because the script
    /// appends left and top to it.
    /// </summary>
    private const string Look =
        $"position:absolute;transform:translate(-50%,-50%);z-index:5;" +
        $"pointer-events:none;background-color:#FFC107;color:#1e1e1e;" +
        $"font-size:8px;font-weight:bold;line-height:10px;padding:0 3px;" +
        $"border-radius:5px;white-space:nowrap;box-shadow:0 0 2px rgba(0,0,0,0.6);";

    /// <summary>
    /// The chip's inset from its button's top-right corner, in pixels.
    /// </summary>
    private const int CornerInset = 3;

    /// <summary>The chip to show, or none.</summary>
    /// <remarks>
    /// None while paused; a held fast-forward wins over a held slow-down.
    /// </remarks>
    public static SpeedChipView? View(bool isPaused, float? heldSlow, float? heldFast)
    {
        // Fast is checked first, so with both held the chip goes on the ×3 button. For example,
        // heldSlow 0.5 and heldFast 6 give (3, SlowGear.Label(6)).
        if (!isPaused && heldFast is float scale)
            return new SpeedChipView(PauseToggle.Triple, SlowGear.Label(scale));
        if (!isPaused && heldSlow is float slowSpeed)
            return new SpeedChipView(PauseToggle.Slow, SlowGear.Label(slowSpeed));
        // Pausing, or holding nothing, gives null, and Script turns null into the removal script.
        return null;
    }

    /// <summary>The scale a running hold-key fast-forward puts the game at, or none while it is not running.</summary>
    public static float? HoldKeyFast(bool isHoldKeyRunning, float gameFastSpeed, float multiple) =>
        !isHoldKeyRunning ? null : FastGear.HoldKeyScale(gameFastSpeed, multiple);

    /// <summary>Whether a frame owes a redraw.</summary>
    public static bool ShouldSend(
        SpeedChipView? view, SpeedChipView? lastSent, bool isLastSentConfirmed, bool isRefreshDue, bool hasPageChanged) =>
        !Equals(view, lastSent) || (isRefreshDue && !isLastSentConfirmed) || (hasPageChanged && view is not null);

    /// <summary>Puts the chip on its button, or takes it off when there is none to show.</summary>
    public static string Script(SpeedChipView? view, HudPage page = HudPage.Home) =>
        view is { } v
            ? $"(function(){{try{{{HudPages.RemoveFromFrames(ElementId, page)}{HudPages.FindFrame(page)}" +
              $"var d=w.document,c=d.getElementById('{ElementId}'),t={PauseBadge.Quote(PageClock.Sanitize(v.Label))}," +
              $"L={v.Level},a=d.querySelector('.speed-controls'),b=null;" +
              // The page's own speed controls carry no levels: there the slow button is the first of five and ×3
              // the one before last.
              $"if(a&&t.length){{var bs=a.querySelectorAll('.speed-btn');for(var i=0;i<bs.length;i++)if(bs[i].getAttribute('data-level')===String(L))b=bs[i];" +
              $"if(!b&&bs.length>=4&&bs[0].getAttribute('data-level')===null)b=L===4?(bs.length===5?bs[0]:null):bs[bs.length-2];}}" +
              $"if(!b){{if(c&&c.parentNode)c.parentNode.removeChild(c);return 'ok';}}" +
              $"if(!c){{c=d.createElement('div');c.id='{ElementId}';}}if(c.parentNode!==a)a.appendChild(c);" +
              $"var css='{Look}left:'+(b.offsetLeft+b.offsetWidth-{CornerInset})+'px;top:'+(b.offsetTop+{CornerInset})+'px;';" +
              $"if(c.getAttribute('data-tc-css')!==css){{c.style.cssText=css;c.setAttribute('data-tc-css',css);}}if(c.textContent!==t)c.textContent=t;return 'ok';}}catch(e){{return 'error: '+e;}}}})()"
            : Removal;

    private static readonly string Removal =
        $"(function(){{try{{{HudPages.RemoveFromFrames(ElementId)}return 'ok';}}catch(e){{return 'error: '+e;}}}})()";
}
