/*
 * Binds the key, wheel and clock-display settings, installs the speed key and hold key patches
 * once, and keeps SpeedPatches in step with the entries through a local Apply handed to
 * OptionalLive.Watch. Apply turns the key names into Unity KeyCode values, the comma list into
 * custom speeds through SpeedLadder.ParseCustom, and the countdown switches into
 * CountdownSettings, then stores all of it as one KeysSettings. The hold-key multiple is stored
 * separately, after FastGear.ClampHoldMultiple, and both results are logged.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TimeControl.Adapters;
using TimeControl.Core;
using UnityEngine;

namespace TimeControl
{
    internal static class KeysConfig
    {
        public static void Bind(ConfigFile config, Harmony harmony, Action<string> log)
        {
            // Keys are stored as text rather than as KeyCode, so any Unity key name can be typed;
            // ParseKey turns the text into a KeyCode each time Apply runs.
            var holdFastKeyText = config.Bind(
                "Keys", "HoldFastKey", "X",
                "Hold this key to run the game at the fastest speed the mod has (the fastest FastSpeeds speed, or "
                + "Fastest if FastSpeeds is empty). Letting go brings back the speed you had, and if the game was "
                + "paused it pauses again. Works at home, before the disaster and on expeditions when "
                + "TimeControlOnExpeditions is on, but not while your character sleeps. A key the game uses for "
                + "anything else does nothing. None turns it off."
                + "\n"
                + "\u6309\u4f4f\u8fd9\u4e2a\u952e\u65f6\uff0c\u6e38\u620f\u4ee5\u672c\u6a21\u7ec4\u6700\u5feb\u7684"
                + "\u901f\u5ea6\u8fd0\u884c\uff08FastSpeeds \u91cc\u6700\u5feb\u7684\u901f\u5ea6\uff0cFastSpeeds "
                + "\u7559\u7a7a\u65f6\u7528\u6781\u901f\uff09\u3002\u677e\u5f00\u540e\u6062\u590d\u4e4b\u524d\u7684"
                + "\u901f\u5ea6\uff1b\u5982\u679c\u4e4b\u524d\u662f\u6682\u505c\u7684\uff0c\u4f1a\u91cd\u65b0\u6682"
                + "\u505c\u3002\u5728\u5b89\u5168\u5c4b\u3001\u707e\u524d\u7b79\u5907\u548c\u5916\u51fa\u63a2\u7d22"
                + "\uff08\u9700\u5f00\u542f TimeControlOnExpeditions\uff09\u65f6\u6709\u6548\uff0c\u89d2\u8272\u7761"
                + "\u89c9\u65f6\u65e0\u6548\u3002\u5982\u679c\u8fd9\u4e2a\u952e\u5df2\u88ab\u6e38\u620f\u7528\u4e8e"
                + "\u5176\u4ed6\u529f\u80fd\uff0c\u6309\u4f4f\u4e0d\u4f1a\u6709\u4f5c\u7528\u3002\u8bbe\u4e3a None "
                + "\u5219\u5173\u95ed\u3002");

            // Parsed with the same fallback as HoldFastKey. The two are independent entries, so
            // nothing here stops both from naming the same key.
            var holdSlowKeyText = config.Bind(
                "Keys", "HoldSlowKey", "K",
                "Hold this key to run the game at the slowest SlowSpeeds speed. Letting go brings back the speed "
                + "you had, and if the game was paused it pauses again. Does nothing while SlowSpeeds is empty. "
                + "While both hold keys are down, HoldFastKey wins. Works where HoldFastKey does. A key the "
                + "game uses for anything else does nothing. None turns it off."
                + "\n"
                + "\u6309\u4f4f\u8fd9\u4e2a\u952e\u65f6\uff0c\u6e38\u620f\u4ee5 "
                + "SlowSpeeds \u91cc\u6700\u6162\u7684\u901f\u5ea6\u8fd0\u884c\u3002\u677e\u5f00\u540e\u6062\u590d"
                + "\u4e4b\u524d\u7684\u901f\u5ea6\uff1b\u5982\u679c\u4e4b\u524d\u662f\u6682\u505c\u7684\uff0c\u4f1a"
                + "\u91cd\u65b0\u6682\u505c\u3002SlowSpeeds \u7559\u7a7a\u65f6\u65e0\u6548\u3002\u4e24\u4e2a\u6309"
                + "\u4f4f\u952e\u540c\u65f6\u6309\u4e0b\u65f6\u4ee5 HoldFastKey \u4e3a\u51c6\u3002\u751f\u6548\u8303"
                + "\u56f4\u4e0e HoldFastKey \u76f8\u540c\u3002\u5982\u679c\u8fd9\u4e2a\u952e\u5df2\u88ab\u6e38\u620f"
                + "\u7528\u4e8e\u5176\u4ed6\u529f\u80fd\uff0c\u6309\u4f4f\u4e0d\u4f1a\u6709\u4f5c\u7528\u3002\u8bbe\u4e3a"
                + " None \u5219\u5173\u95ed\u3002");

            // Kept as one comma-separated string. SpeedLadder.ParseCustom reads it in Apply, and
            // DescribeCustom reports the parsed places, with an empty place shown as none.
            var customSpeedsText = config.Bind(
                "Keys", "SpeedKeys5To9", "",
                "Custom speeds for the keys 5, 6, 7, 8 and 9, separated by commas in that order, each from 0.05 to 40 "
                + "(for example 0.75,1.5,6). Leave a place empty to skip that key. Pressing the key runs the game at "
                + "that speed, and also resumes a pause. The speed is kept until you pick another, and pausing and resuming "
                + "brings it back; any other speed change, sleep included, lets it go. Works where HoldFastKey "
                + "does. The game keeps 5 to 9 for its quick actions, which it has switched off for now; if a game "
                + "update turns them back on, a key set here does both. Empty turns them all off."
                + "\n"
                + "\u6570\u5b57\u952e 5\u30016\u30017\u30018\u30019 \u7684\u81ea\u5b9a\u4e49" + "\u901f\u5ea6\uff0c\u6309\u8fd9\u4e2a"
                + "\u987a\u5e8f\u7528\u9017\u53f7\u5206\u9694\uff0c\u6bcf\u4e2a\u5728 0.05 \u5230 40 \u4e4b\u95f4"
                + "\uff08\u4f8b\u5982 0.75,1.5,6\uff09\u3002\u67d0\u4e2a\u4f4d\u7f6e\u7559\u7a7a\u5219\u8df3\u8fc7"
                + "\u5bf9\u5e94\u7684\u952e\u3002\u6309\u4e0b\u8be5\u952e\u65f6\u6e38\u620f\u4ee5\u8fd9\u4e2a"
                + "\u901f\u5ea6\u8fd0\u884c\uff0c\u6682\u505c\u4e2d\u6309\u4e0b\u4e5f\u4f1a\u6062\u590d\u8fd0"
                + "\u884c\u3002\u8fd9\u4e2a\u901f\u5ea6\u4f1a\u4e00\u76f4\u4fdd\u6301\u5230\u4f60\u9009\u522b\u7684"
                + "\u901f\u5ea6\uff0c\u6682\u505c\u540e\u518d\u6062\u590d\u4e5f\u4f1a\u56de\u5230\u8fd9\u4e2a"
                + "\u901f\u5ea6\uff1b\u4efb\u4f55\u5176\u4ed6\u901f\u5ea6\u53d8\u5316\uff08\u5305\u62ec\u7761"
                + "\u89c9\uff09\u90fd\u4f1a\u53d6\u6d88\u5b83\u3002\u751f\u6548\u8303\u56f4\u4e0e HoldFastKey "
                + "\u76f8\u540c\u3002\u6e38\u620f\u628a 5 \u5230 9 \u7559\u7ed9\u300c\u5e38\u7528\u884c\u4e3a"
                + "\u300d\uff0c\u76ee\u524d\u6e38\u620f\u5df2\u5173\u95ed\u8fd9\u4e2a\u529f\u80fd\uff1b"
                + "\u5982\u679c\u6e38\u620f\u66f4\u65b0\u540e\u91cd\u65b0\u542f\u7528\uff0c\u8fd9\u91cc"
                + "\u8bbe\u7f6e\u7684\u952e\u4f1a\u540c\u65f6\u89e6\u53d1\u4e24\u8005\u3002\u7559\u7a7a"
                + "\u5219\u5168\u90e8\u5173\u95ed\u3002");

            // Bound without an acceptable range, so any float reaches Apply, which stores
            // FastGear.ClampHoldMultiple of it in SpeedPatches.HoldKeyMultiple.
            var gameHoldSpeed = config.Bind(
                "Keys", "GameHoldKeySpeed", 1f,
                "How fast the game runs while you hold the game's own hold-to-speed-up key (Shift by default), as a "
                + "multiple of the game's Fastest speed, from 1 to 10. 1 keeps the game's own speed-up, which "
                + "runs at Fastest. Holding the key does nothing while the game already runs at that speed or "
                + "faster. Speeds are capped at 40x."
                + "\n"
                + "\u6309\u4f4f\u6e38\u620f\u81ea\u5e26\u7684\u300c\u6309\u4f4f\u52a0\u901f\u300d\u952e\uff08\u9ed8"
                + "\u8ba4 Shift\uff09\u65f6\u7684\u901f\u5ea6\uff0c\u6309\u6e38\u620f\u6781\u901f\u7684\u500d\u6570"
                + "\u586b\u5199\uff0c\u5728 1 \u5230 10 \u4e4b\u95f4\u3002"
                + "1 \u4fdd\u6301\u6e38\u620f\u539f\u672c\u7684\u52a0\u901f\uff0c\u5373\u6781\u901f"
                + "\u3002\u6e38\u620f\u5df2\u7ecf\u4ee5\u8fd9\u4e2a\u901f\u5ea6\u6216\u66f4\u5feb\u8fd0\u884c"
                + "\u65f6\uff0c\u6309\u4f4f\u65e0\u6548\u3002\u901f\u5ea6\u4e0a\u9650\u4e3a 40 "
                + "\u500d\u3002");

            // Only a flag here; Apply passes it into KeysSettings as IsWheelOn.
            var isWheelOn = config.Bind(
                "Keys", "SpeedWheel", true,
                "Turn the mouse wheel over the speed buttons to step through every speed, slowest to fastest: "
                + "the SlowSpeeds speeds, the game's own speeds, the FastSpeeds speeds and the SpeedKeys5To9 speeds. "
                + "Wheel up is faster. Turning it over the buttons does not zoom the camera. Does nothing "
                + "while paused."
                + "\n"
                + "\u5728\u901f\u5ea6\u6309\u94ae\u4e0a\u6eda\u52a8\u9f20\u6807\u6eda\u8f6e\uff0c\u53ef\u4ee5\u6309"
                + "\u4ece\u6162\u5230\u5feb\u7684\u987a\u5e8f\u9010\u6863\u5207\u6362\u6240\u6709\u901f\u5ea6"
                + "\uff1aSlowSpeeds \u7684\u901f\u5ea6\u3001\u6e38\u620f\u81ea\u5e26\u7684\u901f\u5ea6\u3001"
                + "FastSpeeds \u7684\u901f\u5ea6\u548c SpeedKeys5To9 \u7684\u901f\u5ea6\u3002"
                + "\u5411\u4e0a\u6eda\u52a8\u52a0\u5feb\u3002\u5728\u6309\u94ae\u4e0a\u6eda\u52a8\u65f6\u955c\u5934"
                + "\u4e0d\u4f1a\u7f29\u653e\u3002\u6682\u505c\u65f6\u65e0\u6548\u3002");

            // The three display switches sit in their own Display section but are applied in the
            // same Apply as the keys.
            var isOrderFinishOn = config.Bind(
                "Display", "OrderFinishTime", true,
                "Show, under the clock at home, the game time your character's current order will be done, such as "
                + "\"Current order done at 14:30\". Only the order being carried out counts, not the ones queued "
                + "after it."
                + "\n"
                + "\u5728\u5b89\u5168\u5c4b\u7684\u65f6\u949f\u4e0b\u65b9\u663e\u793a\u89d2\u8272\u5f53\u524d\u884c"
                + "\u4e3a\u5b8c\u6210\u7684\u6e38\u620f\u65f6\u95f4\uff0c\u4f8b\u5982\u300c\u5f53\u524d\u884c\u4e3a"
                + "\u5b8c\u6210\u4e8e 14:30\u300d\u3002\u53ea\u8ba1\u7b97\u6b63\u5728\u6267\u884c\u7684\u884c"
                + "\u4e3a\uff0c\u4e0d\u5305\u62ec\u6392\u5728\u540e\u9762\u7684\u3002");

            // The night and wave switches reach KeysSettings only as a pair, wrapped in
            // CountdownSettings.
            var isNightCountdownOn = config.Bind(
                "Display", "NightCountdown", true,
                "Show, under the clock at home, how much game time is left until night falls, such as \"Night in "
                + "3h 20m\". It shows during the day only."
                + "\n"
                + "\u5728\u5b89\u5168\u5c4b\u7684\u65f6\u949f\u4e0b\u65b9\u663e\u793a\u8ddd\u79bb\u5165\u591c\u8fd8"
                + "\u5269\u591a\u5c11\u6e38\u620f\u65f6\u95f4\uff0c\u4f8b\u5982\u300c\u8ddd\u5165\u591c 3"
                + "\u5c0f\u65f620\u5206\u949f\u300d\u3002\u53ea\u5728\u767d\u5929\u663e\u793a\u3002");

            var isWaveCountdownOn = config.Bind(
                "Display", "WaveCountdown", true,
                "Show, under the clock at home, how much game time is left until the next zombie wave, such as "
                + "\"Wave in 1h 5m\". It counts the waves the game has planned for today and the wave a "
                + "lure rig calls in."
                + "\n"
                + "\u5728\u5b89\u5168\u5c4b\u7684\u65f6\u949f\u4e0b\u65b9\u663e\u793a\u8ddd\u79bb\u4e0b\u4e00\u6ce2"
                + "\u5c38\u6f6e\u8fd8\u5269\u591a\u5c11\u6e38\u620f\u65f6\u95f4\uff0c\u4f8b\u5982\u300c\u8ddd\u5c38"
                + "\u6f6e 1\u5c0f\u65f65\u5206\u949f\u300d\u3002\u5305\u62ec\u6e38\u620f\u4e3a\u4eca\u5929"
                + "\u5b89\u6392\u7684\u5c38\u6f6e\u548c\u300c\u5f15\u8bf1\u88c5\u7f6e\u300d\u5f15\u6765\u7684"
                + "\u5c38\u6f6e\u3002");

            // Assigned once per Bind, outside Apply, like the patches below.
            CountdownSignals.Log = log;

            // Both patch sets are applied once here, not in Apply; later setting changes only
            // replace SpeedPatches.KeySettings and HoldKeyMultiple.
            SpeedPatches.ApplyKeys(harmony);
            SpeedPatches.ApplyHoldKey(harmony);
            // ClockTicker gets a KeysPage built with the same logger on every Bind.
            ClockTicker.SpeedKeysPage = new KeysPage(log);

            // Passes all eight entries Apply reads, so a change to any of them reaches the watched
            // set.
            OptionalLive.Watch(
                Apply,
                gameHoldSpeed, holdFastKeyText, holdSlowKeyText, customSpeedsText, isWheelOn, isOrderFinishOn,
                isNightCountdownOn, isWaveCountdownOn);

            void Apply()
            {
                // Argument order is fast key, slow key, parsed custom speeds, wheel, order finish
                // time, then the two countdown switches. A bad key name does not stop the rest,
                // since ParseKey logs it and falls back to KeyCode.None.
                var settings = new KeysSettings(
                    ParseKey("HoldFastKey", holdFastKeyText.Value, log),
                    ParseKey("HoldSlowKey", holdSlowKeyText.Value, log),
                    SpeedLadder.ParseCustom(customSpeedsText.Value),
                    isWheelOn.Value,
                    isOrderFinishOn.Value,
                    new CountdownSettings(isNightCountdownOn.Value, isWaveCountdownOn.Value));
                // Reports the parsed values, so a mistyped key shows here as None after ParseKey's
                // own warning.
                log($"hold fast key {settings.HoldFastKey}, hold slow key {settings.HoldSlowKey}, "
                    + $"speed keys 5 to 9 {DescribeCustom(settings)}, "
                    + $"speed wheel {OnOff(settings.IsWheelOn)}, order finish time {OnOff(settings.IsOrderFinishOn)}, "
                    + $"night countdown {OnOff(settings.Countdowns.IsNightOn)}, "
                    + $"wave countdown {OnOff(settings.Countdowns.IsWaveOn)}");
                // Replaced as a whole on each run rather than field by field.
                SpeedPatches.KeySettings = settings;
                SpeedPatches.HoldKeyMultiple = FastGear.ClampHoldMultiple(gameHoldSpeed.Value);
                // A multiple of 1 or less after clamping is described as the game's own speed;
                // anything above it is FastGear.Label of the multiple followed by " of Fastest".
                log("game's hold-to-speed-up key at " + (SpeedPatches.HoldKeyMultiple <= 1f
                    ? "the game's own speed"
                    : FastGear.Label(SpeedPatches.HoldKeyMultiple) + " of Fastest"));
            }
        }

        private static string DescribeCustom(KeysSettings settings)
        {
            // Reports "off" when no place holds a speed, an empty sequence included. Otherwise it
            // lists every place in order, "none" for a skipped key and SlowGear.Label for a set
            // one, so places {null, 1.5, null} come out as none, the label of 1.5, none.
            if (!settings.CustomSpeeds.Any(speed => speed != null))
            {
                return "off";
            }
            return string.Join(", ", settings.CustomSpeeds.Select(speed => speed == null ? "none" : SlowGear.Label(speed.Value)));
        }

        private static string OnOff(bool isOn) => isOn ? "on" : "off";

        private static KeyCode ParseKey(string setting, string text, Action<string> log)
        {
            // Trims and matches case-insensitively, so " none " or "NONE" gives KeyCode.None
            // without a warning, which is how None turns a hold key off.
            if (Enum.TryParse(text.Trim(), true, out KeyCode key))
            {
                return key;
            }
            // An empty or unknown name is logged with the raw, untrimmed text and falls back to
            // the same KeyCode.None.
            log(setting + " '" + text + "' is not a Unity key name, so that hold key is off");
            return KeyCode.None;
        }
    }
}
