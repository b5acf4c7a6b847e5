/*
 * Decides what the pause badge says and builds the JavaScript that writes it into the HUD. Text
 * checks idle before alert and alert before the pause key, so with the idle badge off an idle
 * pause shows nothing even when an alert is holding too. ShouldSend decides whether a write is
 * needed: the same non-empty text goes out again after a page change, but empty text does not.
 * Script turns the text into code that places a chip beside the speed buttons or at the top
 * centre, or removes it from every frame when empty, and Quote embeds the text in that code.
 */
using System.Text;

namespace TimeControl.Core;

/// <summary>
/// The badge that names who paused the game.
/// </summary>
public static class PauseBadge
{
    /// <summary>
    /// The same id finds an existing badge, names a new one and drives the removal script, so each
    /// frame holds at most the one element these writes reuse.
    /// </summary>
    private const string ElementId = "tc-pause-badge";
    private const string NativeChipClass = "idle-slow-chip";
    /// <summary>
    /// Added to both placements: the badge is partly transparent and never takes clicks, so the
    /// buttons under or beside it stay usable.
    /// </summary>
    private const string SeeThrough = "opacity:0.75;pointer-events:none;";
    private const string BesideButtons =
        "top:50%;bottom:auto;left:calc(100% + 6px);right:auto;transform:translateY(-50%);" + SeeThrough;
    /// <summary>
    /// Used when the frame has no speed-controls: fixed to the viewport 12px from the top, centred
    /// horizontally and drawn above other content.
    /// </summary>
    private const string TopCentre =
        "position:fixed;top:12px;left:50%;right:auto;bottom:auto;transform:translateX(-50%);z-index:9999;" + SeeThrough;

    /// <summary>
    /// What the badge says right now; empty when the game is not paused or the badge for this
    /// pause is switched off.
    /// </summary>
    public static string Text(
        BadgeSettings settings, bool isPaused, bool isIdleHolding, bool isPauseKeyHolding,
        Alert? alertHolding = null, bool isChinese = false) => !isPaused
            ? ""
            : isIdleHolding
                ? settings.IsIdleBadgeOn ? Texts.PausedIdle.Pick(isChinese) : ""
                : alertHolding is { } alert
                    ? settings.IsAlertBadgeOn ? AlertText(alert).Pick(isChinese) : ""
                    : !isPauseKeyHolding || !settings.IsPauseKeyBadgeOn
                        ? ""
                        : Texts.Paused.Pick(isChinese);

    /// <summary>
    /// The badge text for a pause caused by an alert.
    /// </summary>
    public static Phrase AlertText(Alert alert) => alert switch
    {
        Alert.Wave => Texts.PausedWave,
        Alert.Emergency => Texts.PausedEmergency,
        Alert.DroneArrival => Texts.PausedDroneBack,
        Alert.QueueEmpty => Texts.PausedQueueEmpty,
        Alert.HouseHit => Texts.PausedHouseHit,
        Alert.TrapHit => Texts.PausedTrapHit,
        Alert.PowerOut => Texts.PausedPowerOut,
        Alert.LowSatiety => Texts.PausedLowSatiety,
        Alert.LowMorale => Texts.PausedLowMorale,
        Alert.LowStamina => Texts.PausedLowStamina,
        Alert.LowHealth => Texts.PausedLowHealth,
        Alert.LowVitality => Texts.PausedLowVitality,
        Alert.Sick => Texts.PausedSick,
        Alert.PhoneMessage => Texts.PausedPhoneMessage,
        Alert.TradeMessage => Texts.PausedTradeMessage,
        Alert.PlantRipe => Texts.PausedPlantRipe,
        Alert.Dusk => Texts.PausedDusk,
        Alert.Dawn => Texts.PausedDawn,
        _ => throw new ArgumentOutOfRangeException(nameof(alert), alert, "an alert with no badge text"),
    };

    /// <summary>
    /// Whether the badge's text has to be written now: when it changed, when a refresh is due
    /// and the last write was not confirmed, or when the pages changed while there is text.
    /// </summary>
    public static bool ShouldSend(string text, string? lastSent, bool isLastSentConfirmed, bool isRefreshDue,
        bool hasPageChanged) =>
        text != lastSent
            ? true
            : (isRefreshDue && !isLastSentConfirmed) || (hasPageChanged && text.Length > 0);

    /// <summary>
    /// The write: the badge beside the speed buttons, or at the top centre when there are none;
    /// with empty text the badge is removed from every page.
    /// </summary>
    public static string Script(string text, HudPage page = HudPage.Home)
    {
        // The write first runs HudPages.RemoveFromFrames for this page, then the FindFrame
        // snippet, which must leave the target window in w. It rewrites the style on every run, so
        // a moved or restyled badge is put back, but touches textContent only when it differs.
        if (text.Length != 0)
            return "(function(){try{" + HudPages.RemoveFromFrames(ElementId, page) + HudPages.FindFrame(page)
                + $"var d=w.document,b=d.getElementById('{ElementId}'),t={Quote(text)};"
                + "if(!t.length){if(b&&b.parentNode)b.parentNode.removeChild(b);return 'ok';}"
                + "if(!b){b=d.createElement('div');b.id='" + ElementId + "';b.className='" + NativeChipClass + "';}"
                + "var a=d.querySelector('.speed-controls');"
                + "if(a){if(b.parentNode!==a)a.appendChild(b);b.style.cssText='" + BesideButtons + "';}"
                + "else{if(b.parentNode!==d.body)d.body.appendChild(b);b.style.cssText='" + TopCentre + "';}"
                + "if(b.textContent!==t)b.textContent=t;return 'ok';}catch(e){return 'error: '+e;}})()";
        // Every page: a badge left behind in another frame goes too.

        return Removal;
    }

    /// <summary>
    /// The text as a single-quoted JavaScript string, with everything outside printable ASCII escaped.
    /// </summary>
    public static string Quote(string text)
    {
        var builder = new StringBuilder("'", text.Length + 2);
        foreach (var character in text)
        {
            if (character is '\'' or '\\')
                builder.Append('\\').Append(character);
            else if (character is >= ' ' and <= '~')
                builder.Append(character);
            else
                builder.Append("\\u").Append(((int)character).ToString("x4"));
        }
        return builder.Append('\'').ToString();
    }

    /// <summary>
    /// Built once: it carries no text and no page, so every empty write returns this same script.
    /// </summary>
    private static readonly string Removal =
        "(function(){try{" + HudPages.RemoveFromFrames(ElementId, null) + "return 'ok';}catch(e){return 'error: '+e;}})()";
}
