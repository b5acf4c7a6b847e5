/*
 * Binds the settings that decide when the clock pauses itself and pushes their combined values
 * into ClockTicker and MoreAlertSignals. The settings cover screens that pause while open, what
 * happens when the order queue empties, and one-shot alert pauses. Bind runs in a fixed order: it
 * first pulls a removed queue key out of the file's orphaned entries, then binds every entry and
 * carries the old queue value over. It then rebuilds the alert toggle list and hands a local
 * Apply, together with all entries, to OptionalLive.Watch. Apply reads every entry afresh each
 * time it runs, so ClockTicker's values always come from one pass over the settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TimeControl.Adapters;
using TimeControl.Core;

namespace TimeControl
{
    internal static class AlertsConfig
    {
        private const string ClockSection = "Clock";
        private const string AlertsSection = "Alerts";
        private const string RetiredQueueKey = "PauseOnQueueEmpty";
        private const string CarryOn = " Pick a speed or press the pause key (Space by default) to carry on.\n";
        /// <summary>
        /// Closing text joined after the line break of every one-shot alert description below; all
        /// ten Toggle calls use it.
        /// </summary>
        private const string CarryOnChinese = "\u9009\u4e00\u4e2a\u901f\u5ea6\u6216\u6309\u6682\u505c\u952e\uff08\u9ed8\u8ba4 Space\uff09\u7ee7\u7eed\u3002";
        /// <summary>
        /// Shared tail for the five screen settings. Each description starts with its own lead-in,
        /// such as "Pause the game while your bag is open", and this fragment begins with ", and"
        /// to finish that sentence. It ends in a line break, so the second text sits on its own
        /// line; that text is built from a short screen-specific prefix plus MenuKeptChinese.
        /// </summary>
        private const string MenuKept = ", and "
            + "bring back your speed when you close it. Giving an order while it is open, such as a craft, "
            + "runs the game until the order is done, then it pauses again. Starting a machine there, such as "
            + "a stove cooking, runs the game until you close it. If you change the speed yourself while it "
            + "is open, your choice is kept.\n";
        private const string MenuKeptChinese = "\u65f6\u6682\u505c\u6e38\u620f\uff0c\u5173\u95ed\u65f6\u6062\u590d\u539f\u6765\u7684\u901f\u5ea6\u3002"
            + "\u6253\u5f00\u671f\u95f4\u4e0b\u8fbe\u6307\u4ee4\uff08\u4f8b\u5982\u5236\u4f5c\uff09\u4f1a\u8ba9\u6e38\u620f\u8fd0\u884c\u5230\u6307\u4ee4\u5b8c\u6210\uff0c\u7136\u540e\u518d\u6b21\u6682\u505c\u3002"
            + "\u5728\u5176\u4e2d\u542f\u52a8\u8bbe\u5907\uff08\u4f8b\u5982\u5f00\u59cb\u70f9\u996a\uff09\u4f1a\u8ba9\u6e38\u620f\u4e00\u76f4\u8fd0\u884c\u5230\u4f60\u5173\u95ed\u754c\u9762\u3002"
            + "\u5982\u679c\u6253\u5f00\u671f\u95f4\u4f60\u81ea\u5df1\u6539\u4e86\u901f\u5ea6\uff0c\u5219\u4fdd\u7559\u4f60\u7684\u9009\u62e9\u3002";

        /// <summary>
        /// True only once Bind has stored the entry and it is set to Pause. Before Bind runs, the
        /// null-conditional makes the comparison false. Off and Slow also give false, because Slow
        /// is carried through QueueSlowSettings in Apply instead.
        /// </summary>
        public static bool IsQueuePauseOn => _onQueueEmpty?.Value == QueueEmptyAction.Pause;

        /// <summary>
        /// Pairs each bool switch with the alerts it controls, filled by Toggle in call order. One
        /// switch can own several alerts, as PauseOnLowNeed does with five. MoreOn and the list
        /// handed to OptionalLive.Watch both read it, so an alert switch only counts if it was
        /// added through Toggle.
        /// </summary>
        private static readonly List<(ConfigEntry<bool> Setting, Alert[] Alerts)> AlertToggles = new();
        /// <summary>
        /// Stores the entry itself, not its value, so IsQueuePauseOn follows later changes to it,
        /// including the one MigrateQueueSetting may make.
        /// </summary>
        private static ConfigEntry<QueueEmptyAction> _onQueueEmpty;

        /// <summary>
        /// Builds the set from scratch on every read. Starting from AlertSet.None, each alert is
        /// passed to With together with its switch's current value; for example, PauseOnLowNeed
        /// true gives With(alert, true) for all five low-need alerts. An empty AlertToggles, as
        /// before Bind, yields None.
        /// </summary>
        public static AlertSet MoreOn
        {
            get
            {
                var set = AlertSet.None;
                foreach (var (setting, alerts) in AlertToggles)
                {
                    foreach (var alert in alerts)
                    {
                        set = set.With(alert, setting.Value);
                    }
                }
                return set;
            }
        }

        public static void Bind(ConfigFile config, Harmony harmony, Action<string> log)
        {
            // Must run before anything saves the file: TakeRetired drops the old entry from the
            // orphaned entries, and the Save inside MigrateQueueSetting then writes the file
            // without it. The result is null when the key was never there or could not be read.
            var retired = TakeRetired(config, RetiredQueueKey, log);

            // The screen pauses live in the Clock section and default to true, unlike the alert
            // switches made by Toggle, which default to false.
            var isFocusLossOn = config.Bind(
                ClockSection, "PauseOnFocusLoss", true,
                "Pause the game when its window goes to the background, for example after Alt+Tab, and bring back "
                + "your speed when you switch back. If you change the speed yourself in the meantime, your choice is "
                + "kept. Works at home, before the disaster, on expeditions (with TimeControlOnExpeditions on) and "
                + "during sleep fast-forward."
                + "\n"
                + "\u6e38\u620f\u7a97\u53e3\u5207\u5230\u540e\u53f0\u65f6\uff08\u4f8b\u5982\u6309 Alt+Tab \u540e\uff09\u6682\u505c\u6e38\u620f\uff0c\u5207\u56de\u6765\u65f6\u6062\u590d\u539f\u6765\u7684\u901f\u5ea6"
                + "\u3002\u5982\u679c\u671f\u95f4\u4f60\u81ea\u5df1\u6539\u4e86\u901f\u5ea6\uff0c\u5219\u4fdd\u7559\u4f60\u7684\u9009\u62e9\u3002"
                + "\u5728\u5b89\u5168\u5c4b\u3001\u707e\u524d\u7b79\u5907\u3001\u5916\u51fa\u63a2\u7d22\uff08\u9700\u5f00\u542f TimeControlOnExpeditions"
                + "\uff09\u548c\u7761\u7720\u5feb\u8fdb\u65f6\u90fd\u6709\u6548\u3002");

            var isBagOn = config.Bind(
                ClockSection, "PauseInBag", true,
                "Pause the game while your bag is open"
                + MenuKept
                + "\u6253\u5f00\u80cc\u5305" + MenuKeptChinese);

            var isWorkbenchOn = config.Bind(
                ClockSection, "PauseAtWorkbench", true,
                "Pause the game while the workbench window is open"
                + MenuKept
                + "\u6253\u5f00\u5de5\u4f5c\u53f0\u754c\u9762" + MenuKeptChinese);

            var isPhoneOn = config.Bind(
                ClockSection, "PauseInPhone", true,
                "Pause the game while the phone is open"
                + MenuKept
                + "\u6253\u5f00\u624b\u673a" + MenuKeptChinese);

            var isTradeOn = config.Bind(
                ClockSection, "PauseInTrade", true,
                "Pause the game while the trade window is open"
                + MenuKept
                + "\u6253\u5f00\u4ea4\u6613\u754c\u9762" + MenuKeptChinese);

            // Like the four above, this description is a screen lead-in, then MenuKept, then a
            // screen-specific second prefix and MenuKeptChinese.
            var isOtherMenusOn = config.Bind(
                ClockSection, "PauseInOtherMenus", true,
                "Pause the game while any other menu you open to use something is open: cooking, a brewing barrel, a "
                + "heater, a machine, a shop, the drones, the codex, the map and the like"
                + MenuKept
                + "\u6253\u5f00\u5176\u4ed6\u4f7f\u7528\u7c7b\u754c\u9762\uff08\u70f9\u996a\u3001\u917f\u9152" + "\u6876\u3001\u7535\u6696\u5668\u3001\u5404\u79cd\u8bbe\u5907\u3001\u5546\u5e97\u3001\u65e0\u4eba\u673a\u3001\u56fe\u9274" + "\u3001\u5730\u56fe\u7b49\uff09"
                + MenuKeptChinese);

            // Defaults to Off; MigrateQueueSetting may overwrite it right after binding, from the
            // removed key's value.
            var onQueueEmpty = config.Bind(
                AlertsSection, "OnQueueEmpty", QueueEmptyAction.Off,
                "What happens when your character "
                + "finishes the last order in their queue. Off does nothing. Slow drops the game to "
                + "QueueEmptySlowSpeed if it runs faster, and brings your speed back on your next order unless "
                + "you change the speed yourself in between. Pause pauses the game once; unlike IdleFreeze, it pauses right "
                + "away and stays paused until you pick a speed or press the pause key (Space by default).\n"
                + "\u89d2\u8272\u505a\u5b8c\u961f\u5217\u91cc\u6700\u540e\u4e00\u4e2a\u6307\u4ee4\u65f6\u600e\u4e48\u505a"
                + "\u3002Off \u4e0d\u505a\u4efb\u4f55\u4e8b\u3002Slow \u5728\u6e38\u620f\u6bd4 QueueEmptySlowSpeed "
                + "\u5feb\u65f6\u964d\u5230\u8fd9\u4e2a\u901f\u5ea6\uff0c"
                + "\u4f60\u4e0b\u8fbe\u4e0b\u4e00\u4e2a\u6307\u4ee4\u65f6\u6062\u590d\u539f\u6765\u7684\u901f\u5ea6\uff0c\u9664\u975e\u671f\u95f4\u4f60\u81ea\u5df1\u6539\u4e86\u901f\u5ea6\u3002"
                + "Pause \u6682\u505c\u6e38\u620f\u4e00\u6b21\uff1b\u4e0e IdleFreeze \u4e0d\u540c\uff0c\u5b83\u4f1a\u7acb\u523b"
                + "\u6682\u505c\uff0c\u5e76\u4e00\u76f4\u505c\u7740\uff0c\u76f4\u5230\u4f60\u9009\u4e00\u4e2a\u901f\u5ea6\u6216\u6309\u6682\u505c\u952e"
                + "\uff08\u9ed8\u8ba4 Space\uff09\u3002");

            // Only matters for Slow: Apply pairs it with a flag that is true just when
            // OnQueueEmpty is Slow.
            var slowSpeed = config.Bind(
                AlertsSection, "QueueEmptySlowSpeed", QueueSlowTarget.Normal,
                new ConfigDescription(
                    "The speed OnQueueEmpty = Slow drops the game to: Slow (the slow speed you last used), Normal or Fast. "
                    + "It only slows the game down, never speeds it up.\n"
                    + "OnQueueEmpty \u4e3a Slow \u65f6\u964d\u5230\u7684\u901f\u5ea6\uff1aSlow \u4e3a\u6162\u901f"
                    + "\uff08\u4f60\u4e0a\u6b21\u7528\u7684\u6162\u901f\uff09\uff0cNormal \u4e3a\u6b63\u5e38\u901f\u5ea6"
                    + "\uff0cFast \u4e3a\u5feb\u901f\u3002\u53ea\u4f1a\u8ba9\u6e38\u620f\u53d8\u6162\uff0c\u4e0d\u4f1a\u53d8\u5feb\u3002",
                    null, "ModManager.ShowWhen=OnQueueEmpty=Slow"));
            _onQueueEmpty = onQueueEmpty;
            // Runs after the new entry is bound, so the migrated value can be written straight
            // onto it.
            MigrateQueueSetting(config, onQueueEmpty, retired, log);

            // Emptied before the Toggle calls so that a second Bind does not leave each switch in
            // the list twice, which would also add it twice to the watched settings.
            AlertToggles.Clear();

            Toggle(
                config, "PauseOnHouseHit",
                "Pause the game once when zombies first damage the house, a door or a window during a wave. Pick a "
                + "speed or press the pause key (Space by default) to carry on."
                + "\n"
                + "\u5c38\u6f6e\u4e2d\u4e27\u5c38\u7b2c\u4e00\u6b21\u7834\u574f\u623f\u5c4b\u3001\u95e8\u6216"
                + "\u7a97\u6237\u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002" + CarryOnChinese,
                Alert.HouseHit);

            Toggle(
                config, "PauseOnTrapHit",
                "Pause the game once when zombies first damage a trap during a wave. Pick a speed or press the pause "
                + "key (Space by default) to carry on."
                + "\n"
                + "\u5c38\u6f6e\u4e2d\u4e27\u5c38\u7b2c\u4e00\u6b21\u7834\u574f\u9677\u9631\u65f6\u6682\u505c\u6e38\u620f"
                + "\u4e00\u6b21\u3002" + CarryOnChinese,
                Alert.TrapHit);

            Toggle(
                config, "PauseOnPowerOut",
                "Pause the game once when the power goes out. Pick a speed or press the pause key (Space by default) "
                + "to carry on."
                + "\n"
                + "\u505c\u7535\u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002" + CarryOnChinese,
                Alert.PowerOut);

            // Kept because Apply's log line mentions the low-need percent only while this switch
            // is on.
            var isLowNeedOn = Toggle(
                config, "PauseOnLowNeed",
                "Pause the game once when your character's satiety, morale, stamina, fitness or life falls to "
                + "LowNeedPercent of its maximum or below. It pauses again for the same need only after it has "
                + "risen a little above that. Pick a speed or press the pause key (Space by default) to carry on."
                + "\n"
                + "\u89d2\u8272\u7684\u9971\u8179\u3001\u5fc3\u6001\u3001\u7cbe\u529b\u3001\u5065\u5eb7\u6216\u751f\u547d"
                + "\u964d\u5230\u6700\u5927\u503c\u7684 LowNeedPercent \u6216\u4ee5\u4e0b\u65f6\u6682\u505c\u6e38\u620f"
                + "\u4e00\u6b21\u3002\u540c\u4e00\u9879\u8981\u5148\u56de\u5347\u5230\u7a0d\u9ad8\u4e8e\u8fd9\u4e2a\u503c"
                + "\uff0c\u624d\u4f1a\u518d\u6b21\u6682\u505c\u3002" + CarryOnChinese,
                Alert.LowSatiety, Alert.LowMorale, Alert.LowStamina, Alert.LowHealth, Alert.LowVitality);

            // Bound with a 1 to 90 range. Apply still passes the value through
            // AlertMemory.ClampPercent before storing it in ClockTicker.LowNeedPercent, and the
            // log prints that stored value.
            var lowNeedPercent = config.Bind(
                AlertsSection, "LowNeedPercent", 20,
                new ConfigDescription(
                    "How low a need has to fall, in percent of its maximum, for PauseOnLowNeed to pause the game. "
                    + "From 1 to 90.\n"
                    + "\u9700\u6c42\u964d\u5230\u6700\u5927\u503c\u7684\u767e\u5206\u4e4b\u51e0\u65f6\uff0c"
                    + "PauseOnLowNeed \u4f1a\u6682\u505c\u6e38\u620f\u3002\u8303\u56f4 1 \u5230 90\u3002",
                    new AcceptableValueRange<int>(1, 90), "ModManager.ShowWhen=PauseOnLowNeed"));

            Toggle(
                config, "PauseOnSick",
                "Pause the game once when your character falls ill. Pick a speed or press the pause key (Space by "
                + "default) to carry on."
                + "\n"
                + "\u89d2\u8272\u751f\u75c5\u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002" + CarryOnChinese,
                Alert.Sick);

            Toggle(
                config, "PauseOnPhoneMessage",
                "Pause the game once when a new text message arrives on the phone. Trade messages have their own "
                + "setting, PauseOnTradeMessage. Pick a speed or press the pause key (Space by default) to carry on."
                + "\n"
                + "\u624b\u673a\u6536\u5230\u65b0\u77ed\u4fe1\u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002"
                + "\u4ea4\u6613\u77ed\u4fe1\u7531 PauseOnTradeMessage \u5355\u72ec\u8bbe\u7f6e\u3002" + CarryOnChinese,
                Alert.PhoneMessage);

            Toggle(
                config, "PauseOnTradeMessage",
                "Pause the game once when a new trade message arrives on the phone. Pick a speed or press the pause "
                + "key (Space by default) to carry on."
                + "\n"
                + "\u624b\u673a\u6536\u5230\u65b0\u7684\u4ea4\u6613\u77ed\u4fe1\u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21"
                + "\u3002" + CarryOnChinese,
                Alert.TradeMessage);

            Toggle(
                config, "PauseOnCropRipe",
                "Pause the game once when a crop is ready to harvest. Several ripening at once pause it once. Pick a "
                + "speed or press the pause key (Space by default) to carry on."
                + "\n"
                + "\u4f5c\u7269\u6210\u719f\u53ef\u4ee5\u6536\u83b7\u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002"
                + "\u51e0\u682a\u540c\u65f6\u6210\u719f\u53ea\u6682\u505c\u4e00\u6b21\u3002" + CarryOnChinese,
                Alert.PlantRipe);

            Toggle(
                config, "PauseOnDusk",
                "Pause the game once when evening comes, at 19:00 game time. Pick a speed or press the pause key "
                + "(Space by default) to carry on."
                + "\n"
                + "\u6e38\u620f\u65f6\u95f4\u5230\u665a\u4e0a 19:00 \u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002"
                + CarryOnChinese,
                Alert.Dusk);

            Toggle(
                config, "PauseOnDawn",
                "Pause the game once when morning comes, at 7:00 game time. Sleeping through it does not pause the "
                + "game. Pick a speed or press the pause key (Space by default) to carry on."
                + "\n"
                + "\u6e38\u620f\u65f6\u95f4\u5230\u6e05\u6668 7:00 \u65f6\u6682\u505c\u6e38\u620f\u4e00\u6b21\u3002"
                + "\u7761\u89c9\u65f6\u7ecf\u8fc7\u8fd9\u4e2a\u65f6\u95f4\u4e0d\u4f1a\u6682\u505c\u3002" + CarryOnChinese,
                Alert.Dawn);

            // A plain bool not made through Toggle, so it is neither in AlertToggles nor in
            // MoreOn; Apply copies it to IsDangerWhileHoldingOn on the alert settings.
            var isDangerWhileHoldingOn = config.Bind(
                AlertsSection, "DangerPausesWhileHolding", true,
                "While you hold the game's hold-to-speed-up key (Shift by default), danger alerts still pause the "
                + "game: a zombie wave starting, an emergency, zombies damaging the house or a trap, and low "
                + "life. Each one still needs its own setting switched on. Set this to false and no alert pauses "
                + "the game while the key is held. Other alerts never pause it while the key is held."
                + "\n"
                + "\u6309\u4f4f\u6e38\u620f\u7684\u300c\u6309\u4f4f\u52a0\u901f\u300d\u952e\uff08\u9ed8\u8ba4 Shift\uff09"
                + "\u65f6\uff0c\u5371\u9669\u63d0\u9192\u4ecd\u4f1a\u6682\u505c\u6e38\u620f\uff1a\u5c38\u6f6e\u5f00"
                + "\u59cb\u3001\u5371\u673a\u4e8b\u4ef6\u3001\u4e27\u5c38\u7834\u574f\u623f\u5c4b\u6216\u9677\u9631"
                + "\u3001\u751f\u547d\u8fc7\u4f4e\u3002\u6bcf\u4e00\u9879\u4ecd\u9700\u6253\u5f00\u5404\u81ea\u7684"
                + "\u8bbe\u7f6e\u3002\u8bbe\u4e3a false \u65f6\uff0c\u6309\u4f4f\u8fd9\u4e2a\u952e\u671f\u95f4"
                + "\u4efb\u4f55\u63d0\u9192\u90fd\u4e0d\u4f1a\u6682\u505c\u6e38\u620f\u3002"
                + "\u5176\u4ed6\u63d0\u9192\u5728\u6309\u4f4f\u671f\u95f4\u4ece\u4e0d\u6682\u505c"
                + "\u6e38\u620f\u3002");

            // Holds every entry Apply reads directly; the alert switches, which Apply reaches
            // through MoreOn, are appended just below.
            var settings = new List<ConfigEntryBase>
            {
                isFocusLossOn, isBagOn, isWorkbenchOn, isPhoneOn, isTradeOn, isOtherMenusOn,
                onQueueEmpty, slowSpeed, lowNeedPercent, isDangerWhileHoldingOn
            };
            // Taken from AlertToggles rather than listed by hand, so any later Toggle call joins
            // the watched entries without changing this list.
            foreach (var (setting, _) in AlertToggles)
            {
                settings.Add(setting);
            }

            // Called once per Bind, outside Apply, so it does not depend on any setting value.
            MachineJobs.Apply(harmony, log);

            // Apply is a local function, so it captures the bound entries directly and reads their
            // current values whenever it runs.
            OptionalLive.Watch(Apply, settings.ToArray());

            void Apply()
            {
                // Read once into a local so the alert settings, the log line and
                // MoreAlertSignals.Use all get the same set rather than three separate rebuilds.
                var additions = MoreOn;
                // Built fresh from the six screen entries on every run; its fields are read back
                // for the log line below.
                var away = new AwaySettings(
                    isFocusLossOn.Value, isBagOn.Value, isWorkbenchOn.Value, isPhoneOn.Value,
                    isTradeOn.Value, isOtherMenusOn.Value);
                // For example, OnQueueEmpty = Slow with QueueEmptySlowSpeed = Normal gives (true,
                // Normal) here while IsQueueEmptyOn below is false. With Pause it is the other way
                // round, and Off leaves both off.
                var queueSlowing = new QueueSlowSettings(
                    onQueueEmpty.Value == QueueEmptyAction.Slow, slowSpeed.Value);
                // Only the Pause action reaches the alert settings; Slow travels in queueSlowing
                // instead.
                var alertSettings = ClockTicker.Settings.Alerts with
                {
                    IsQueueEmptyOn = IsQueuePauseOn,
                    MoreOn = additions,
                    IsDangerWhileHoldingOn = isDangerWhileHoldingOn.Value,
                };
                // The with expression gives a new Settings value carrying the same members with the
                // updated Alerts, and the whole value is assigned back to ClockTicker.Settings below.
                var clockSettings = ClockTicker.Settings with { Alerts = alertSettings };
                // Settings, Away and QueueSlowing are all replaced on every run, so a screen or
                // queue change takes effect through the same Apply as an alert change.
                ClockTicker.Settings = clockSettings;
                ClockTicker.Away = away;
                ClockTicker.QueueSlowing = queueSlowing;
                ClockTicker.LowNeedPercent = AlertMemory.ClampPercent(lowNeedPercent.Value);

                // The queue part gains " to <speed>" only for Slow. The alert list prints "none"
                // for an empty set or else the enabled names joined by commas. The low-need
                // percent appears only while PauseOnLowNeed is on.
                log($"pause on focus loss {OnOff(away.IsFocusLossOn)}, in bag {OnOff(away.IsBagOn)}, "
                    + $"at workbench {OnOff(away.IsWorkbenchOn)}, in phone {OnOff(away.IsPhoneOn)}, "
                    + $"in trade {OnOff(away.IsTradeOn)}, in other menus {OnOff(away.IsOtherMenusOn)}, "
                    + $"on queue empty {onQueueEmpty.Value}"
                    + (queueSlowing.IsOn ? $" to {slowSpeed.Value}" : "") + ", "
                    + $"more alerts on: {(additions.IsEmpty ? "none" : string.Join(", ", Names(additions)))}"
                    + (isLowNeedOn.Value ? $", low need at {ClockTicker.LowNeedPercent}%" : "")
                    + $", danger alerts while holding speed-up {OnOff(isDangerWhileHoldingOn.Value)}");

                // Runs last, after ClockTicker holds the new values, and on every Apply with the
                // full current set rather than only the switches that changed.
                MoreAlertSignals.Use(harmony, additions, log);
            }
        }

        /// adds a switch for its alerts and keeps it with the others
        private static ConfigEntry<bool> Toggle(ConfigFile config, string key, string description, params Alert[] alerts)
        {
            // Every alert switch goes into the Alerts section and starts off. The pair is recorded
            // in bind order, which is also the order MoreOn walks.
            var setting = config.Bind(AlertsSection, key, false, description);
            AlertToggles.Add((setting, alerts));
            return setting;
        }

        /// moves the queue setting that was removed onto the enum one, so the player keeps
        /// what they had. The mod owns this file, so the old entry is taken out of it
        private static void MigrateQueueSetting(
            ConfigFile config,
            ConfigEntry<QueueEmptyAction> onQueueEmpty,
            string retiredValue,
            Action<string> log)
        {
            // Only a result that differs from the current value is written and logged, so a run
            // with nothing to move changes nothing here.
            var migrated = QueueEmptyActions.FromRetired(retiredValue, onQueueEmpty.Value);
            if (migrated != onQueueEmpty.Value)
            {
                onQueueEmpty.Value = migrated;
                log($"{RetiredQueueKey} = {retiredValue} moved to OnQueueEmpty = {migrated}");
            }
            // Saves whenever an old value was taken, even when nothing changed, because
            // TakeRetired has already dropped the key from the orphaned entries and a save is what
            // takes it out of the file.
            if (retiredValue != null)
            {
                Save(config, log);
            }
        }

        /// BepInEx keeps entries it does not recognise as orphaned, and writes them back
        /// unchanged on the next save. Removing the key is how this file stops having it
        private static string TakeRetired(ConfigFile config, string key, Action<string> log)
        {
            try
            {
                // Finds OrphanedEntries by name through reflection with both public and non-public
                // instance flags, so the property is found whichever access it has. A missing
                // property, or a value that is not an IDictionary, gives null and changes nothing.
                var orphanedProperty = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (!(orphanedProperty?.GetValue(config) is IDictionary orphaned))
                {
                    return null;
                }
                // Looks the entry up with a new ConfigDefinition for the Alerts section and the
                // given key, which matches the stored definition by section and key.
                var definition = new ConfigDefinition(AlertsSection, key);
                if (!orphaned.Contains(definition))
                {
                    return null;
                }
                // Returns the raw text as stored; parsing it is left to
                // QueueEmptyActions.FromRetired in MigrateQueueSetting.
                var value = orphaned[definition] as string;
                orphaned.Remove(definition);
                return value;
            }
            catch (Exception e)
            {
                // Any reflection or dictionary failure is logged with the key and turned into
                // null, so Bind carries on as if the old key were absent.
                log("could not read the old " + key + " setting: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs save failures instead of throwing them, so a file that cannot be written does not
        /// stop Bind from finishing.
        /// </summary>
        private static void Save(ConfigFile config, Action<string> log)
        {
            try
            {
                config.Save();
            }
            catch (Exception e)
            {
                log("could not save the settings file after moving " + RetiredQueueKey + ": " + e.Message);
            }
        }

        private static IEnumerable<string> Names(AlertSet set)
        {
            // Yields names lazily in the order Enum.GetValues returns the Alert values, checking
            // each with Has; a set holding several low-need alerts lists each one separately.
            foreach (Alert alert in Enum.GetValues(typeof(Alert)))
            {
                if (set.Has(alert))
                    yield return alert.ToString();
            }
        }

        private static string OnOff(bool isOn) => isOn ? "on" : "off";
    }
}
