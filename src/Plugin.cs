/*
 * Reads the plugin's settings from its BepInEx config file, builds the speed, alert and clock
 * settings from them and starts the in-game ticker component. Settings that wait for a restart are
 * read once with .Value and frozen into SpeedSettings and captured locals. The others stay as
 * ConfigEntry objects, and the callback handed to OptionalLive.Watch reads them afresh to rebuild
 * AlertSettings and ClockSettings. SpeedPatches, AlertsConfig, KeysConfig, AlertSignals and
 * WaitConfig all share one Harmony instance, and every part logs through one TimeLog. The static
 * hooks on ClockTicker and GameClock are filled in before AddComponent creates the ticker.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using TimeControl.Adapters;
using TimeControl.Core;
using UnityEngine;

namespace TimeControl;

/// <summary>
/// Adds extra slower and faster speeds to the game's speed bar, and a pause key.
/// </summary>
[BepInPlugin(Guid, "Time Control", Version)]
[BepInDependency("com.dev.lorrinex.exiledtoolkit", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Serves both as the BepInEx plugin id and as the Harmony instance id, so every patch this
    /// plugin applies is grouped under it.
    /// </summary>
    private const string Guid = "com.dev.lorrinex.timecontrol";
    /// <summary>
    /// Shown in the plugin attribute and on the start line written to the time log.
    /// </summary>
    private const string Version = "0.10.6";

    /// <summary>
    /// Binds every config entry first, then opens the log, applies the fixed speed patches and sets
    /// up the watched live settings, and adds the ClockTicker component only after its static hooks
    /// are set.
    /// </summary>
    public override void Load()
    {
        // Only writes a notice; the bindings below happen whether or not the toolkit is present.
        if (!OptionalLive.IsToolkitInstalled)
        {
            Log.LogInfo("Exiled's Toolkit is not installed, so settings are read once at start. " +
                "Install Toolkit 0.4.0 or newer to change settings in game without a restart.");
        }

        // Read once as raw text; SlowGear.ParseSpeeds turns it into speeds when SpeedSettings is
        // built, so edits made during the session don't reach the speed patches.
        string speedsText = Config.Bind("SlowButton", "SlowSpeeds", "0.5,0.25",
            new ConfigDescription(
                "Extra slower speeds for the Slow button and the ` (~) key, separated by commas, " +
                "each from 0.05 to 0.95. The first press is the game's own slow; pressing slow " +
                "again moves on to these speeds, and after the last back to the game's own. " +
                "Leave it empty to keep only the game's own slow. Takes effect at the next game start.\n" +
                "慢速按钮和 ` (~) 键额外的更慢速度，用逗号分隔，每个在 0.05 到 0.95 之间。" +
                "第一次按是游戏原本的慢速；已经在慢速时再按一次，会依次换到这些速度，" +
                "最后一个之后回到游戏原本的慢速。留空则只保留游戏原本的慢速。下次启动游戏时生效。",
                null, ["ModManager.Restart"])).Value;
        // Also read once; FastGear.ParseMultiples converts it for SpeedSettings, so this list is
        // fixed for the session.
        string fastMultiplesText = Config.Bind("FastButton", "FastSpeeds", "2",
            new ConfigDescription(
                "Extra speeds above the game's Fastest speed, as multiples of it, separated by " +
                "commas, each from 1.1 to 10. Pressing the Fastest button or the 3 key while " +
                "already at Fastest moves to the next one, and after the last back to Fastest. " +
                "Speeds are capped at 40x. Leave it empty to keep the game's own Fastest button. " +
                "Takes effect at the next game start.\n" +
                "比游戏极速更快的额外速度，按极速的倍数填写，用逗号分隔，每个在 1.1 到 10 之间。" +
                "已经在极速时再按极速按钮或 3 键，会换到下一档，最后一档之后回到极速。速度上限为 40 倍。" +
                "留空则保留游戏原本的极速按钮。下次启动游戏时生效。",
                null, ["ModManager.Restart"])).Value;
        // Kept as a ConfigEntry rather than its value so the watch callback reads the current
        // setting every time it runs; the same holds for the other entries listed after that
        // callback.
        ConfigEntry<bool> isIdleFreezeOn = Config.Bind("Clock", "IdleFreeze", true,
            "Pause the game while your character is idle with nothing queued, and resume it " +
            "on your next order. Works at home, before the disaster and on expeditions. Pick " +
            "a speed or press the pause key (Space by default) while it is paused to let time " +
            "run until your next order.\n" +
            "角色空闲、没有待执行的指令时暂停游戏，你下达下一个指令时自动恢复。" +
            "在安全屋、灾前筹备和外出探索时都有效。暂停时选一个速度或按暂停键（默认 Space），" +
            "时间会一直走到你下达下一个指令。");
        // The raw value is not used directly: IdlePause.ClampDelay passes it through before it
        // reaches ClockSettings.
        ConfigEntry<float> idleDelay = Config.Bind("Clock", "IdleFreezeDelaySeconds", IdlePause.DefaultDelaySeconds,
            new ConfigDescription(
                "How many real seconds your character stands idle before the game pauses, so a " +
                "short gap between two orders does not pause it. 0 pauses as soon as nothing is queued.\n" +
                "角色空闲多少秒（现实时间）后才暂停游戏，这样两个指令之间的短暂空档不会触发暂停。" +
                "设为 0 则一没有待执行的指令就立刻暂停。",
                null, ["ModManager.ShowWhen=IdleFreeze"]));
        // A plain bool captured at start and used in SpeedSettings, in every ClockSettings the
        // callback builds and on the start log line, so a change waits for a restart.
        bool isSleepFastForwardOn = Config.Bind("Sleep", "FastForwardSleep", true,
            new ConfigDescription(
                "Run sleep and naps at the fastest FastSpeeds speed (or at Fastest if FastSpeeds " +
                "is empty), instead of the game's own sleep speed-up. A speed you pick while " +
                "asleep is kept until you wake. Off keeps the game's own sleep speed-up. Takes " +
                "effect at the next game start.\n" +
                "睡觉和打盹时以 FastSpeeds 里最快的速度运行（FastSpeeds 留空时用极速），代替游戏自带的睡眠加速。" +
                "睡着时你选的速度会一直保持到醒来。关闭则保留游戏自带的睡眠加速。下次启动游戏时生效。",
                null, ["ModManager.Restart"])).Value;
        ConfigEntry<bool> isPauseOnWakeOn = Config.Bind("Sleep", "PauseOnWake", true,
            "Pause the game when your character wakes from sleep or a nap, however it ends. " +
            "Your next order or the pause key (Space by default) brings back the speed you had " +
            "before the sleep.\n" +
            "角色从睡觉或打盹中醒来时暂停游戏，不管是怎么醒的。" +
            "下达下一个指令或按暂停键（默认 Space）会恢复睡前的速度。");
        // Parsed into a KeyCode by ParseKey; text that names no key falls back to KeyCode.None,
        // which leaves the pause toggle off.
        string pauseKeyText = Config.Bind("Keys", "PauseToggleKey", "Space",
            new ConfigDescription(
                "The key that pauses the game and, on the next press, brings back the speed you " +
                "had. Works at home, before the disaster and on expeditions. The game uses Space for camera " +
                "follow (centering the camera on your character), so while this is Space the mod " +
                "moves camera follow to CenterCameraKey. A key the game uses for anything else does " +
                "not pause. None turns it off. Takes effect at the next game start.\n" +
                "暂停游戏的按键，再按一次恢复之前的速度。在安全屋、灾前筹备和外出探索时都有效。" +
                "游戏原本用 Space（空格键）做镜头跟随，所以这里设为 Space 时，本模组会把镜头跟随改到 " +
                "CenterCameraKey 设置的键。如果这个键已被游戏用于其他功能，按下不会暂停。设为 None 则关闭。" +
                "下次启动游戏时生效。",
                null, ["ModManager.Restart"])).Value;
        // Falls back to KeyCode.G when the text names no key, so a typo here keeps camera follow
        // on G rather than turning it off.
        string centerCameraKeyText = Config.Bind("Keys", "CenterCameraKey", "G",
            new ConfigDescription(
                "The key for camera follow (centering the camera on your character) when " +
                "PauseToggleKey is Space, which is the game's own key for camera follow. By " +
                "default the game does not use G for anything else. A key you set for camera " +
                "follow in the game's key settings still wins. None leaves camera follow with " +
                "no key. Takes effect at the next game start.\n" +
                "当 PauseToggleKey 为 Space 时，镜头跟随（把镜头对准你的角色）改用的按键；" +
                "Space 原本是游戏的镜头跟随键。游戏默认没有把 G 用在别处。" +
                "你在游戏「按键」设置里给镜头跟随设的键仍然优先。设为 None 则镜头跟随没有按键。" +
                "下次启动游戏时生效。",
                null, ["ModManager.Restart"])).Value;
        // Captured once like the sleep setting and fed both to SpeedSettings and to each
        // ClockSettings.
        bool isExpeditionOn = Config.Bind("Expedition", "TimeControlOnExpeditions", true,
            new ConfigDescription(
                "Let the pause key, the game's speed keys (1, 2, 3, 4 for pause and ` (~) for " +
                "slow, by default), the SlowSpeeds and FastSpeeds speeds, the idle pause and the " +
                "alert pauses work on expeditions. Pausing there also stops the exposure meter. " +
                "Off leaves expeditions at the game's own pace and hides the mod's speed buttons there. Takes " +
                "effect at the next game start.\n" +
                "外出探索时启用暂停键、游戏的速度键（默认 1、2、3，4 为暂停，` (~) 为慢速）、" +
                "SlowSpeeds 和 FastSpeeds 的速度、空闲暂停和事件暂停。" +
                "外出探索中暂停时，暴露值也会停止上涨。关闭则外出探索保持游戏原本的速度，" +
                "也不显示本模组的速度按钮。下次启动游戏时生效。",
                null, ["ModManager.Restart"])).Value;
        // The three alert switches feed AlertSettings together with the queue and extra alert
        // options that AlertsConfig holds.
        ConfigEntry<bool> isPauseOnWaveOn = Config.Bind("Alerts", "PauseOnWave", true,
            "Pause the game once when a zombie wave starts. Pick a speed or press the pause " +
            "key (Space by default) to carry on; the same wave does not pause the game again.\n" +
            "尸潮开始时暂停游戏一次。选一个速度或按暂停键（默认 Space）继续；同一波尸潮不会再暂停。");
        ConfigEntry<bool> isPauseOnEmergencyOn = Config.Bind("Alerts", "PauseOnEmergency", true,
            "Pause the game once when an emergency starts. Pick a speed or press the pause key (Space by default) to carry on.\n" +
            "危机事件开始时暂停游戏一次。选一个速度或按暂停键（默认 Space）继续。");
        ConfigEntry<bool> isPauseOnDroneArrivalOn = Config.Bind("Alerts", "PauseOnDroneArrival", false,
            "Pause the game once when a trade drone comes home from a trip. Pick a speed or " +
            "press the pause key (Space by default) to carry on.\n" +
            "交易无人机出行归来时暂停游戏一次。选一个速度或按暂停键（默认 Space）继续。");
        ConfigEntry<bool> isIdleBadgeOn = Config.Bind("Display", "IdleBadge", true,
            new ConfigDescription(
                "Show a small \"Paused: idle\" badge next to the speed buttons while the idle " +
                "pause holds the game. It goes away as soon as time runs again.\n" +
                "空闲暂停期间，在速度按钮旁显示一个小标记「已暂停：空闲」。时间重新走动后立刻消失。",
                null, ["ModManager.ShowWhen=Clock.IdleFreeze"]));
        ConfigEntry<bool> isPauseKeyBadgeOn = Config.Bind("Display", "PauseKeyBadge", true,
            "Show a small \"Paused\" badge next to the speed buttons while a pause you made " +
            "with a key holds the game: the pause key anywhere, or the game's own pause key " +
            "(4 by default) before the disaster and on expeditions. It goes away as soon as time runs again.\n" +
            "你用按键暂停游戏时，在速度按钮旁显示一个小标记「已暂停」：任何地方按暂停键，" +
            "或在灾前筹备和外出探索时按游戏自带的暂停键（默认 4）。时间重新走动后立刻消失。");
        ConfigEntry<bool> isAlertBadgeOn = Config.Bind("Display", "AlertBadge", true,
            "Show a small badge naming the alert, such as \"Paused: wave\", next to the speed " +
            "buttons while an alert pause holds the game. It goes away as soon as time runs again.\n" +
            "因尸潮、危机等事件暂停时，在速度按钮旁显示一个写明原因的小标记，例如「已暂停：尸潮」。时间重新走动后立刻消失。");
        ConfigEntry<bool> areSpeedButtonsOn = Config.Bind("Display", "SpeedButtons", true,
            "Show speed buttons (slow, normal, fast, fastest and pause) before the disaster and on " +
            "expeditions, where the game has none. They work like the game's own buttons at home, " +
            "using your SlowSpeeds and FastSpeeds. On expeditions they only show when " +
            "TimeControlOnExpeditions is on.\n" +
            "在灾前筹备和外出探索时显示速度按钮（慢速、正常速度、快速、极速、暂停），游戏在这些时候没有这些按钮。" +
            "用法和安全屋里游戏自带的按钮一样，并使用你的 SlowSpeeds 和 FastSpeeds。" +
            "外出探索时只有开启 TimeControlOnExpeditions 才会显示。");
        // Passed raw to PauseOverlay.Css, while the log line shows it through
        // PauseOverlay.ClampOpacity.
        ConfigEntry<float> pauseOverlayOpacity = Config.Bind("Display", "PauseOverlayOpacity", PauseOverlay.DefaultOpacity,
            "How visible the game's own paused banner across the lower middle of the screen is, " +
            "from 0 (hidden) to 1 (as the game draws it). Lower values let you read the phone's " +
            "reply choices under it. Clicks always pass through the banner.\n" +
            "游戏自带的暂停横条（横跨屏幕中下方）有多明显，0 为隐藏，1 为游戏原样。" +
            "数值越低，越容易看清下面手机里的回复选项。点击总是会穿过横条。");

        // One TimeLog is shared by every part; its Write and WriteFileOnly methods are handed out
        // below as plain delegates. The file sits in the BepInEx root folder.
        var timeLog = new TimeLog(Log, Path.Combine(Paths.BepInExRootPath, "time-control.log"));
        timeLog.TrimIfLarge();
        // Marks each session's start in the log, after trimming, with the two settings that can't
        // change until a restart.
        timeLog.Write($"===== Time Control {Version} started: sleep fast-forward {OnOff(isSleepFastForwardOn)}, on expeditions {OnOff(isExpeditionOn)}");
        // Holds only values frozen at start: parsed slow speeds, fast multiples, both keys and the
        // two captured bools.
        var settings = new SpeedSettings(
            SlowGear.ParseSpeeds(speedsText),
            FastGear.ParseMultiples(fastMultiplesText),
            ParseKey("PauseToggleKey", pauseKeyText, UnityEngine.KeyCode.None, "pause toggle off", timeLog.Write),
            ParseKey("CenterCameraKey", centerCameraKeyText, UnityEngine.KeyCode.G,
                "using G", timeLog.Write),
            isSleepFastForwardOn,
            isExpeditionOn);
        // A single instance is handed to every patch group below.
        var harmony = new Harmony(Guid);
        SpeedPatches.Apply(harmony, settings, timeLog.Write);
        // Must run before the watch below, whose callback reads AlertsConfig.IsQueuePauseOn and
        // AlertsConfig.MoreOn.
        AlertsConfig.Bind(Config, harmony, timeLog.Write);
        KeysConfig.Bind(Config, harmony, timeLog.Write);

        // The callback rebuilds settings from the entries listed after it together with the
        // captured startup values, logs the result, and hands it on: the alerts to
        // AlertSignals.Use along with the shared Harmony instance, and the clock settings to
        // ClockTicker.Settings.
        OptionalLive.Watch(() =>
        {
            var alerts = new AlertSettings(
                isPauseOnWaveOn.Value,
                isPauseOnEmergencyOn.Value,
                isPauseOnDroneArrivalOn.Value,
                AlertsConfig.IsQueuePauseOn,
                AlertsConfig.MoreOn,
                ClockTicker.Settings.Alerts.IsDangerWhileHoldingOn);
            var clock = new ClockSettings(
                isIdleFreezeOn.Value,
                IdlePause.ClampDelay(idleDelay.Value),
                isSleepFastForwardOn,
                isPauseOnWakeOn.Value,
                isExpeditionOn,
                alerts,
                new BadgeSettings(isIdleBadgeOn.Value, isPauseKeyBadgeOn.Value, isAlertBadgeOn.Value),
                areSpeedButtonsOn.Value,
                PauseOverlay.Css(pauseOverlayOpacity.Value));
            // Formats the idle delay with one optional decimal, so 3.0 logs as after 3s and 1.5 as
            // after 1.5s; the opacity gets up to two decimals.
            timeLog.Write(
                $"idle pause {(clock.IsIdleFreezeOn ? $"after {clock.IdleFreezeDelaySeconds:0.#}s" : "off")}, " +
                $"pause on waking {OnOff(clock.IsPauseOnWakeOn)}, " +
                $"pause on wave {OnOff(alerts.IsWaveOn)}, on emergency {OnOff(alerts.IsEmergencyOn)}, " +
                $"on drone arrival {OnOff(alerts.IsDroneArrivalOn)}, " +
                $"on queue empty {OnOff(alerts.IsQueueEmptyOn)}, " +
                $"idle badge {OnOff(clock.Badges.IsIdleBadgeOn)}, " +
                $"pause key badge {OnOff(clock.Badges.IsPauseKeyBadgeOn)}, " +
                $"alert badge {OnOff(clock.Badges.IsAlertBadgeOn)}, " +
                $"speed buttons before the disaster and on expeditions {OnOff(clock.AreSpeedButtonsOn)}, " +
                $"game's paused banner opacity {PauseOverlay.ClampOpacity(pauseOverlayOpacity.Value):0.##}");
            AlertSignals.Use(harmony, alerts, timeLog.Write);
            // Assigned last, once the alert signals have been set up for the same settings.
            ClockTicker.Settings = clock;
        },
            isIdleFreezeOn, idleDelay, isPauseOnWakeOn,
            isPauseOnWaveOn, isPauseOnEmergencyOn, isPauseOnDroneArrivalOn,
            isIdleBadgeOn, isPauseKeyBadgeOn, isAlertBadgeOn, areSpeedButtonsOn, pauseOverlayOpacity);
        // Binds the alarm, wake and wait settings and sets ClockTicker.WaitPage, so it also has to
        // run before the component is added.
        WaitConfig.Bind(Config, harmony, timeLog.Write);

        // These statics are set before AddComponent, which creates the ClockTicker instance, so
        // the ticker has its log delegates, page links and language check in place.
        ClockTicker.Log = timeLog.Write;
        GameClock.Log = timeLog.Write;
        ClockTicker.LogFileOnly = timeLog.WriteFileOnly;
        ClockTicker.Page = new PageClockLink(timeLog.Write);
        ClockTicker.Watch = new PageWatcher(timeLog.Write);
        ClockTicker.IsChinese = GameLanguage.IsChinese;
        AddComponent<ClockTicker>();
    }

    private static string OnOff(bool isOn)
    {
        return isOn ? "on" : "off";
    }

    /// <summary>
    /// Trims the text and matches it against KeyCode names ignoring case, so " space " gives
    /// KeyCode.Space, and None parses as KeyCode.None without a log line. Enum.TryParse also
    /// accepts a number as the enum's underlying value. On failure it logs the setting name, the
    /// raw text and what the fallback means, then returns the fallback.
    /// </summary>
    private static KeyCode ParseKey(string setting, string text, KeyCode fallback, string fallbackMeaning, Action<string> log)
    {
        if (Enum.TryParse(text.Trim(), true, out KeyCode key))
        {
            return key;
        }

        log($"{setting} '{text}' is not a Unity key name, {fallbackMeaning}");
        return fallback;
    }
}
