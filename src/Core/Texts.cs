/*
 * Holds texts the mod shows as fixed Phrase pairs, each with an English and a Chinese form.
 * Callers take a phrase field and call Pick with the current language flag to get the string to
 * display. All gathers the same phrases into one list for code that needs to walk them all.
 * Nothing here changes after type initialisation.
 */
using System.Collections.Generic;

namespace TimeControl.Core;

// One English and Chinese phrase. Pick returns the text for the language the
// caller names, so every string in this mod reads in the player's own tongue.
public readonly record struct Phrase(string En, string Zh)
{
    /// <summary>
    /// Returns one side of the pair as stored, with no fallback, so an empty Zh is shown as empty
    /// even when En has text.
    /// </summary>
    public string Pick(bool isChinese) => isChinese ? Zh : En;
}

// English and Chinese texts the mod shows: the pause reasons on the HUD
// line and the speed button tooltips.
public static class Texts
{
    // The reasons named when time pauses, shown on the HUD line.
    public static readonly Phrase PausedIdle = new("Paused: idle", "已暂停：空闲");
    /// <summary>
    /// This is the only pause text without a reason after the colon.
    /// </summary>
    public static readonly Phrase Paused = new("Paused", "已暂停");
    public static readonly Phrase PausedWave = new("Paused: wave", "已暂停：尸潮");
    public static readonly Phrase PausedEmergency = new("Paused: emergency", "已暂停：危机事件");
    public static readonly Phrase PausedDroneBack = new("Paused: drone back", "已暂停：无人机归来");
    public static readonly Phrase PausedQueueEmpty = new("Paused: queue empty", "已暂停：队列已空");
    public static readonly Phrase PausedHouseHit = new("Paused: house attacked", "已暂停：丧尸攻门");
    public static readonly Phrase PausedTrapHit = new("Paused: trap attacked", "已暂停：陷阱遭攻击");
    public static readonly Phrase PausedPowerOut = new("Paused: power out", "已暂停：停电");
    public static readonly Phrase PausedLowSatiety = new("Paused: low satiety", "已暂停：饱腹偏低");
    public static readonly Phrase PausedLowMorale = new("Paused: low morale", "已暂停：心态偏低");
    public static readonly Phrase PausedLowStamina = new("Paused: low stamina", "已暂停：精力偏低");
    /// <summary>
    /// The field name and the text differ here: the English shown is "low fitness" and the Chinese
    /// reads health.
    /// </summary>
    public static readonly Phrase PausedLowHealth = new("Paused: low fitness", "已暂停：健康偏低");
    public static readonly Phrase PausedLowVitality = new("Paused: low life", "已暂停：生命偏低");
    public static readonly Phrase PausedSick = new("Paused: sick", "已暂停：生病");
    public static readonly Phrase PausedPhoneMessage = new("Paused: new message", "已暂停：新短信");
    public static readonly Phrase PausedTradeMessage = new("Paused: trade message", "已暂停：交易短信");
    public static readonly Phrase PausedPlantRipe = new("Paused: crop ripe", "已暂停：作物成熟");
    public static readonly Phrase PausedDusk = new("Paused: evening", "已暂停：晚上");
    public static readonly Phrase PausedDawn = new("Paused: morning", "已暂停：清晨");
    /// <summary>
    /// Like the other pause texts, this is only the wording; the rule for when it applies lives
    /// elsewhere.
    /// </summary>
    public static readonly Phrase PausedInBackground = new("Paused: in background", "已暂停：游戏在后台");
    public static readonly Phrase PausedMenuOpen = new("Paused: menu open", "已暂停：界面已打开");

    // The speed button tooltips, named by intent not by multiplier.
    public static readonly Phrase SpeedSlow = new("Slow", "慢速");
    /// <summary>
    /// These labels name intent, so the multiplier each one maps to is set outside this file.
    /// </summary>
    public static readonly Phrase SpeedNormal = new("Normal", "正常速度");
    public static readonly Phrase SpeedFast = new("Fast", "快速");
    public static readonly Phrase SpeedFastest = new("Fastest", "极速");
    /// <summary>
    /// Pause sits among the speed labels as the pause button's tooltip.
    /// </summary>
    public static readonly Phrase SpeedPause = new("Pause", "暂停");

    /// <summary>
    /// Static initialisers run in textual order, so All must stay below the fields it lists; placed
    /// above them, it would capture default Phrase values with null strings. A new phrase appears
    /// here only if it is added to this list by hand.
    /// </summary>
    public static IReadOnlyList<Phrase> All { get; } = new[]
    {
        PausedIdle, Paused, PausedWave, PausedEmergency, PausedDroneBack, PausedQueueEmpty,
        PausedHouseHit, PausedTrapHit, PausedPowerOut,
        PausedLowSatiety, PausedLowMorale, PausedLowStamina, PausedLowHealth, PausedLowVitality, PausedSick,
        PausedPhoneMessage, PausedTradeMessage, PausedPlantRipe,
        PausedDusk, PausedDawn,
        PausedInBackground, PausedMenuOpen,
        SpeedSlow, SpeedNormal, SpeedFast, SpeedFastest, SpeedPause,
    };
}
