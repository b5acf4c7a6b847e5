/*
 * Builds a rule that dims the paused speed strip and the script that writes it into the SpeedUp
 * frame. Css clamps the opacity and gives no rule at full opacity. Script removes the style
 * element for an empty rule, otherwise creates it once and updates its text only when it differs.
 */
using System.Globalization;

namespace TimeControl.Core;

/// <summary>
/// The mod's own look for the speed bar while the game is paused: a <c>style</c> element that
/// dims the paused strip and lets clicks pass through it.
/// </summary>
public static class PauseOverlay
{
    public const float DefaultOpacity = 0.5f;

    /// <summary>
    /// Passed to FindFrame as well as returned at the end of each successful path.
    /// </summary>
    private const string Ok = "ok";

    private const string PageFile = "SpeedUp";

    /// <summary> The id of the style element the mod writes. </summary>
    private const string StyleId = "tc-pause-overlay-style";

    /// <summary>
    /// Clamps a configured opacity into 0..1; anything not finite falls back to the default.
    /// </summary>
    public static float ClampOpacity(float opacity) =>
        float.IsFinite(opacity) ? Math.Clamp(opacity, 0f, 1f) : DefaultOpacity;

    /// <summary>
    /// The CSS for a configured opacity — empty at 100%, so the style element is removed.
    /// </summary>
    public static string Css(float opacity)
    {
        var clamped = ClampOpacity(opacity);
        // At most two decimals with a dot in any culture: 0.5 writes 0.5 and 0.333 writes 0.33;
        // the rule's !important lets it win over the page's own strip styles.
        var text = clamped.ToString("0.##", CultureInfo.InvariantCulture);
        return clamped is < 1f and >= 0f
            ? $".speedup-strip.is-pause{{opacity:{text}!important;pointer-events:none!important;}}"
            : "";
    }

    /// <summary>
    /// The write: puts the CSS into the speed bar's frame, or removes the element when the CSS
    /// is empty.
    /// </summary>
    public static string Script(string css) =>
        "(function(){try{" + HudPages.FindFrame(PageFile, "'" + Ok + "'")
        + $"var d=w.document,s=d.getElementById('{StyleId}'),c={PauseBadge.Quote(css)};"
        + "if(!c.length){if(s&&s.parentNode)s.parentNode.removeChild(s);return '" + Ok + "';}"
        + "if(!s){s=d.createElement('style');s.id='" + StyleId + "';(d.head||d.body).appendChild(s);}"
        + "if(s.textContent!==c)s.textContent=c;return '" + Ok + "';}catch(e){return 'error: '+e;}})()";
}
