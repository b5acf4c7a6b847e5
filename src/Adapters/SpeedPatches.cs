/*
 * Extends the game's speed control by hooking its GameTimeManager, HotKeyManager and CameraTouch
 * through Harmony. Apply copies the speed settings and places the hooks, and ApplyHoldKey and
 * ApplyKeys add the hold-key and number-key hooks. Every speed change is funnelled through
 * ChangeGameSpeed: the prefix records who asked and where the press started, and the postfixes
 * then pick one of our slow speeds or fast gears and hold its exact scale. The game's key update
 * drives the pause key, the game's speed keys, the hold keys and the custom speed keys. Outside
 * code asks through the Take methods, which read a flag and clear it, so each event is reported
 * once.
 */
#pragma warning disable Harmony003
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.Scripts;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TimeControl.Core;
using UnityEngine;

namespace TimeControl.Adapters;

/// Hooks the game's GameTimeManager and picks which game speed stands in for
/// the slow speed, with the fast multiple, pausing and resuming, so the fast
/// speeds, the pause key and the sleeping fast-forward all follow one
/// settings file. Each hook can be switched off alone: a hook that cannot be
/// placed is logged and skipped without turning off the others.
internal static partial class SpeedPatches
{
    /// <summary>
    /// The level a pause resumes at. CurrentSpeed reports it while paused and TogglePause resumes
    /// to it, so it has to hold a running level, which SetResumeSpeed sets.
    /// </summary>
    internal static int LastRunningLevel = PauseToggle.Normal;

    /// The multiple the hold-to-speed-up keys drive. Set with the settings at
    /// startup and when a settings change is applied.
    public static float HoldKeyMultiple = 1f;

    // Who is changing the speed: the game's own key, one of our speed keys,
    // the carousel button, or this mod itself.
    private enum ChangeSource { Game, Player, Button, Mod }

    // Counts the game's own speed changes made within one frame.
    private static readonly SpeedChangeFanOut FanOut = new();

    /// <summary>
    /// The slow speeds and fast multiples from the settings. An empty list means that gear is left
    /// entirely to the game: OwnsSlowGear and OwnsFastGear test the counts, and Apply places the
    /// gear's hooks only when its list has entries.
    /// </summary>
    private static IReadOnlyList<float> _slowSpeeds = Array.Empty<float>();
    private static IReadOnlyList<float> _fastMultiples = Array.Empty<float>();
    private static KeyCode _pauseKey = KeyCode.None;
    private static KeyCode _centerCameraKey = KeyCode.None;
    /// <summary>
    /// Index into _slowSpeeds of the slow speed being held. -1 means the game's own slow speed, and
    /// any index outside the list counts the same way through IsOnOurSlowSpeed.
    /// </summary>
    private static int _slowIndex = SlowGear.GamesOwn;
    /// <summary>
    /// Where the last slow or fast press started, recorded by BeforeSpeedChange before the game
    /// changes level and read by the postfixes to pick the next index or gear.
    /// </summary>
    private static SlowPress _slowPressFrom = SlowPress.FromOtherSpeed;
    /// <summary>
    /// The chosen fast gear, counted from 1. Zero means the game's own high speed with no multiple
    /// of ours applied.
    /// </summary>
    private static int _fastGear = FastGear.GamesOwn;
    private static FastPress _fastPressFrom = FastPress.FromOtherSpeed;
    /// <summary>
    /// Set only for the length of one ChangeSpeedAs call and put back to Game in its finally block,
    /// so any change the game makes by itself is seen as the game's.
    /// </summary>
    private static ChangeSource _changeSource = ChangeSource.Game;
    /// <summary>
    /// A no-op until Apply installs the real logger, so logging before Apply writes nothing instead
    /// of throwing.
    /// </summary>
    private static Action<string> _log = _ => { };

    /// The hold keys and custom speed keys.
    internal static KeysSettings KeySettings = KeysSettings.Off;
    /// <summary>
    /// Passed to GameTimers.Controlled, so expedition timers count as controlled only when the
    /// setting is on. It also changes the hook description in KeysHooked.
    /// </summary>
    private static bool _isExpeditionOn;

    /// <summary>
    /// Updated on every key update by RememberGameMode and set to false if the mode cannot be read.
    /// </summary>
    private static bool _isNormalMode;

    // Whether the first pass of the game's key handling has moved centering
    // the camera off the pause key and logged the game's own pause key.
    private static bool _areKeysSetUp;
    /// <summary>
    /// Each of these keeps its warning to one log line for the session, through LogOnce.
    /// </summary>
    private static bool _hasLoggedPauseKeyIgnored;
    private static bool _hasLoggedPauseKeyTaken;

    /// <summary>
    /// Counts every hook failure in the session. Only the first MaxLoggedFailures are written out,
    /// so an error that repeats every frame cannot flood the log.
    /// </summary>
    private static int _failures;
    private const int MaxLoggedFailures = 3;

    /// Hooks the game where its speeds change and where its keys are read.
    public static void Apply(
        HarmonyLib.Harmony harmony,
        SpeedSettings settings,
        Action<string> log)
    {
        // The settings are copied before any hook is placed, because OwnsSlowGear, OwnsFastGear
        // and the log lines built below read these fields.
        _slowSpeeds = settings.SlowSpeeds;
        _fastMultiples = settings.FastMultiples;
        _pauseKey = settings.PauseKey;
        _centerCameraKey = settings.CenterCameraKey;
        _isExpeditionOn = settings.IsExpeditionOn;
        _log = log;
        // Who is moving the speed: the game's own key, one of our speed keys,
        // or the carousel's button. Every path to the game's speed goes
        // through ChangeGameSpeed, so this is where they are told apart.
        Patch(harmony, typeof(GameTimeManager), "ChangeGameSpeed", "BeforeSpeedChange",
            null, false, "speed changes watched",
            "leftover game worlds cannot be detected and the slow button keeps the game's behaviour");
        // The slow hooks are placed only when slow speeds are configured. Without them, level 4
        // remains the game's own slow speed.
        if (OwnsSlowGear)
        {
            // A postfix, so it runs after the game has set its own slow scale and can then replace
            // that scale with the chosen one.
            Patch(harmony, typeof(GameTimeManager), "ChangeGameSpeed", null, "HoldChosenSlowSpeed",
                false,
                "slow button goes on from the game's own slow to "
                + string.Join(" then ", SlowLabels()),
                "the slow button keeps the game's behaviour");
            // The game's idle slowdown would drop our slow speeds, so it is
            // skipped while one of them is held.
            Patch(harmony, typeof(GameTimeManager), "UpdateIdleSlowdown",
                "SkipGameIdleSlowdownOnOurSpeeds", null, false,
                "the game's own idle slowdown is off while one of our slow speeds is held",
                "the game may drop our slow speeds to 0.3x when idle");
        }
        // With no fast multiples, level 3 keeps the game's own high speed.
        if (OwnsFastGear)
        {
            Patch(harmony, typeof(GameTimeManager), "ChangeGameSpeed", null,
                "HoldChosenFastSpeed", false,
                "fast button goes on to "
                + string.Join(" then ", FastLabels())
                + " the game's high speed",
                "the fast button keeps the game's behaviour");
        }
        // Only the Holding kind of the game's temporary speed-up is skipped. Other kinds still
        // run.
        if (settings.IsSleepFastForwardOn)
        {
            Patch(harmony, typeof(GameTimeManager), "StartTempSpeedUp",
                "SkipGameSleepSpeedUp", null, false,
                "the game's own sleep speed-up is replaced by the sleep fast-forward",
                "the game's own sleep speed-up takes over from the sleep fast-forward partway through a sleep");
        }
        // The camera's hover-highlight test rides the game's own time, so
        // without this it only runs while time runs.
        Patch(harmony, typeof(CameraTouch), "Update", "KeepHoverTestOnRealTime", null, false,
            "hover highlight works while paused",
            "objects will not highlight on hover while paused");

        // The field lookup comes before the key hook is placed, so the pointer is ready, or
        // zeroed, before the first key update reads it.
        FindListeningActionField();
        // isLast gives this prefix Priority.Last, so it runs after the other prefixes on Update.
        // Its __runOriginal argument reports whether some prefix skipped the game's Update.
        Patch(harmony, typeof(HotKeyManager), "Update", "HandleSpeedKeys", null, true,
            KeysHooked(settings.PauseKey),
            "the pause key and the game's speed keys before the disaster and on expeditions will not work");
    }

    /// <summary>
    /// Builds the success line for the key hook. Its wording depends on the pause key and on
    /// whether expeditions are on.
    /// </summary>
    private static string KeysHooked(KeyCode pauseKey)
    {
        string timing = _isExpeditionOn
            ? "in the countdown to the disaster and on expeditions"
            : "in the countdown to the disaster";
        return pauseKey == KeyCode.None
            ? "the game's speed keys work " + timing
            : $"{pauseKey} toggles pause, and the game's speed keys work {timing}";
    }

    /// The slow speed the timer should hold now, or none when the slow gear
    /// is not on one of our slow speeds or the game's slow gear is not
    /// running.
    public static float? HeldSlowSpeed(GameTimeManager time)
    {
        // Both conditions must hold. An index that points at one of our speeds gives nothing while
        // the game's slow gear is off, so the stored choice can survive a trip through another
        // speed.
        return IsOnOurSlowSpeed && time.IsSlowGearActive ? _slowSpeeds[_slowIndex] : null;
    }

    // Whether the slow gear is on one of our slow speeds.
    private static bool IsOnOurSlowSpeed => _slowIndex >= 0 && _slowIndex < _slowSpeeds.Count;

    /// The fast speed the timer should hold now, or null while the game's own
    /// fast speeds or a pause hold the scale.
    public static float? HeldFastSpeed(GameTimeManager time)
    {
        // Gear 0 means the game's own high speed, which needs no override.
        if (!OwnsFastGear || _fastGear == FastGear.GamesOwn)
        {
            return null;
        }

        // The game's level 3 is its high speed. While paused, or at any other level, the game's
        // own scale stays in place.
        if (time.IsPausedScale() || time.GetSpeedLevel() != PauseToggle.Triple)
        {
            return null;
        }

        // FastMultiple is safe to call here because OwnsFastGear has already ruled out an empty
        // list.
        return FastGear.HeldScale(time.ChapterSpeedUp2, FastMultiple());
    }

    /// The speed of a running game or, while it is paused, of its gear; what
    /// the carousel puts back when the player resumes after a change.
    public static GameSpeed CurrentSpeed(GameTimeManager time, bool isPaused)
    {
        // While paused, the game's level is the pause itself, so the level to report comes from
        // LastRunningLevel. The gear is the stored fast gear in both cases.
        return GameSpeed.Of(isPaused ? LastRunningLevel : time.GetSpeedLevel(), _fastGear);
    }

    /// Puts a speed back when the player resumes without changing the gear.
    public static void SetResumeSpeed(GameSpeed speed)
    {
        LastRunningLevel = speed.Level;
        // FastGear.Valid limits the gear to what the current multiples allow, so a stored speed
        // cannot point past the list.
        _fastGear = FastGear.Valid(speed.Gear, _fastMultiples.Count);
    }

    /// Drops everything kept for a game that is going, so nothing from one
    /// game is resumed into the next.
    public static void ForgetWorld()
    {
        // Resets the fast gear and the pause flags. The slow index and LastRunningLevel are not
        // touched here.
        _fastGear = FastGear.GamesOwn;
        _isPausedByKey = false;
        _wasPauseRefused = false;
    }

    /// Whether the game's own speed was changed for a reason the timer did
    /// not ask for, clearing the answer: the timer gives way to it at once.
    public static bool TakeSpeedChangedByHand()
    {
        // Read and clear, so a single change is reported to the timer once.
        bool changed = _wasChangedByHand;
        _wasChangedByHand = false;
        return changed;
    }

    /// Whether the player asked for a pause the game would not take, clearing
    /// the answer.
    public static bool TakePauseRefused()
    {
        bool refused = _wasPauseRefused;
        _wasPauseRefused = false;
        return refused;
    }

    /// The most speed changes one frame made, seen and not taken yet, since
    /// the last call.
    public static int TakeLargestFanOut()
    {
        // FanOut counts only changes whose source is Game, as BeforeSpeedChange records them.
        return FanOut.TakeLargest();
    }

    /// Changes the game's speed as this mod, so the change goes through here
    /// rather than straight to the game.
    public static void ChangeSpeed(GameTimeManager time, int level)
    {
        // Attributed to Mod, so BeforeSpeedChange does not set _wasChangedByHand or _isPausedByKey
        // for it.
        ChangeSpeedAs(time, level, ChangeSource.Mod);
    }

    /// Changes to one of our own gears: the change names the gear instead of
    /// only asking for a level.
    public static void ChangeSpeed(GameTimeManager time, GameSpeed speed)
    {
        // HoldChosenFastSpeed and HoldChosenSlowSpeed read _forcedFastGear and _forcedSlowIndex
        // during the change below and use them instead of stepping, so the slow speed in use
        // stays. The finally block clears both, even if the change throws, so later presses step
        // normally.
        _forcedFastGear = speed.Gear;
        _forcedSlowIndex = _slowIndex;
        try
        {
            ChangeSpeed(time, speed.Level);
        }
        finally
        {
            _forcedFastGear = null;
            _forcedSlowIndex = null;
        }
    }

    /// A change the carousel's button asks for.
    public static void PressSpeedButton(GameTimeManager time, int level)
    {
        ChangeSpeedAs(time, level, ChangeSource.Button);
    }

    private static void ChangeSpeedForPlayer(GameTimeManager time, int level)
    {
        ChangeSpeedAs(time, level, ChangeSource.Player);
    }

    /// <summary>
    /// The single path by which this class asks the game for a speed. It checks the expedition
    /// refusal, then tags the call with its source for BeforeSpeedChange.
    /// </summary>
    private static void ChangeSpeedAs(GameTimeManager time, int level, ChangeSource source)
    {
        // A refused level is not passed to the game. The refusal is recorded in the flag
        // TakePauseRefused reports, whatever level was asked for.
        if (IsRefusedForTripHome(time, level))
        {
            _wasPauseRefused = true;
            return;
        }
        _changeSource = source;
        try
        {
            time.ChangeGameSpeed(level);
        }
        finally
        {
            // Restored in finally, so a change that throws cannot leave a later game-made change
            // attributed to the player or the mod.
            _changeSource = ChangeSource.Game;
        }
    }

    /// Whether an ending expedition refuses this speed level.
    private static bool IsRefusedForTripHome(GameTimeManager time, int level)
    {
        // The expedition state is read from the timer GameTimers.Controlled picks, which also
        // depends on _isExpeditionOn.
        return ExpeditionFinish.RefusesSpeed(
            level,
            GameClock.IsExpeditionEnding(GameTimers.Controlled(GameClock.Timer(time), _isExpeditionOn)));
    }

    /// The multiple of the current fast gear, the first gear's when none is
    /// chosen.
    private static float FastMultiple()
    {
        // Maps the gear, counted from 1, to a list index and limits it to the list. With three
        // multiples, gear 0 gives index 0, gear 2 gives index 1, and gear 5 gives index 2. Callers
        // call it only when the list has entries.
        return _fastMultiples[Math.Clamp(_fastGear, 1, _fastMultiples.Count) - 1];
    }

    /// <summary>
    /// The slow speed labels, in order, for the log line that describes the slow button's cycle.
    /// </summary>
    private static IEnumerable<string> SlowLabels()
    {
        foreach (float speed in _slowSpeeds)
        {
            yield return SlowGear.Label(speed);
        }
    }

    private static IEnumerable<string> FastLabels()
    {
        foreach (float multiple in _fastMultiples)
        {
            yield return FastGear.Label(multiple);
        }
    }

    /// <summary>
    /// Places one prefix or postfix, or both, on the named method. Any exception from looking up
    /// the method or from patching is caught and logged together with its consequence, so the
    /// remaining hooks still get placed.
    /// </summary>
    private static void Patch(
        HarmonyLib.Harmony harmony,
        Type type,
        string method,
        string? prefix,
        string? postfix,
        bool isLast,
        string done,
        string consequence)
    {
        try
        {
            harmony.Patch(
                AccessTools.Method(type, method),
                prefix == null ? null : Hook(prefix, isLast),
                postfix == null ? null : Hook(postfix, isLast));
            _log(done);
        }
        catch (Exception ex)
        {
            _log($"could not hook {type.Name}.{method}, {consequence}: {ex.Message}");
        }
    }

    private static HarmonyMethod Hook(string name, bool isLast)
    {
        // isLast makes the hook run after the others on the same method.
        return new HarmonyMethod(typeof(SpeedPatches), name) { priority = isLast ? Priority.Last : Priority.Normal };
    }

    /// <summary>
    /// Looks up the native pointers that tell whether the game is waiting for a key during
    /// rebinding. A zero field pointer means that check is not available, and the log line reports
    /// what follows from that.
    /// </summary>
    private static void FindListeningActionField()
    {
        try
        {
            // Il2CppInterop gives the native class of HotKeyManager, and the field is found by its
            // name in the game's native code.
            _listeningActionField = IL2CPP.GetIl2CppField(
                Il2CppClassPointerStore<HotKeyManager>.NativeClassPtr, "_listeningAction");
            _listeningActionClass = Il2CppClassPointerStore<Il2CppSystem.Nullable<HotKeyAction>>.NativeClassPtr;
        }
        catch (Exception ex)
        {
            _listeningActionField = IntPtr.Zero;
            _log("could not look up the key rebinding state: " + ex.Message);
        }

        // Both pointers are needed, so if either one is missing the field is zeroed and the case
        // is logged.
        if (_listeningActionField == IntPtr.Zero || _listeningActionClass == IntPtr.Zero)
        {
            _listeningActionField = IntPtr.Zero;
            _log("the key rebinding state was not found, so the pause key also works while a key is being rebound");
        }
    }

    // While one of our slow speeds is held, the game's idle slowdown is
    // skipped.
    private static bool SkipGameIdleSlowdownOnOurSpeeds(GameTimeManager __instance) => HeldSlowSpeed(__instance) is null;

    // The game's own temporary speed-up runs unless it is the holding kind.
    private static bool SkipGameSleepSpeedUp(SpeedUpType speedUpType) =>
        speedUpType != SpeedUpType.Holding;

    // Notes who is changing the speed and where the slow and fast presses
    // start from, before the game changes it.
    private static void BeforeSpeedChange(GameTimeManager __instance, int speed)
    {
        // A failure here must not stop the game's own speed change, so it is caught and counted.
        try
        {
            // Recorded before the IsLive check, so game-made changes on any GameTimeManager
            // instance count toward the per-frame fan-out, keyed by frame and native pointer.
            if (_changeSource == ChangeSource.Game)
            {
                FanOut.Record(Time.frameCount, __instance.Pointer.ToInt64());
            }

            // For an instance that is not live, the hand flag and the press origins keep their
            // earlier values.
            if (!GameClock.IsLive(__instance))
            {
                return;
            }

            // Changes by the game, the player and the button all count as by hand. Only this mod's
            // own changes are left out.
            if (_changeSource != ChangeSource.Mod)
            {
                _wasChangedByHand = true;
            }

            // A pause the player asked for is the pause key's.
            _isPausedByKey = speed == PauseToggle.Paused && _changeSource == ChangeSource.Player;

            // Read before the game applies the new level, so the press origin describes the speed
            // being left.
            bool wasPaused = __instance.IsPausedScale();
            _slowPressFrom = SlowGear.PressFrom(wasPaused, __instance.IsSlowGearActive);
            _fastPressFrom = FastGear.PressFrom(wasPaused, __instance.GetSpeedLevel());
        }
        catch (Exception ex)
        {
            // On failure, both presses fall back to FromOtherSpeed, the same start the fields have
            // at load.
            _slowPressFrom = SlowPress.FromOtherSpeed;
            _fastPressFrom = FastPress.FromOtherSpeed;
            Fail("reading the speed before a change", ex);
        }
    }

    /// <summary>
    /// A postfix on ChangeGameSpeed. It acts only for level 4, the game's slow gear, after the game
    /// has applied its own slow scale.
    /// </summary>
    private static void HoldChosenSlowSpeed(GameTimeManager __instance, int speed)
    {
        if (speed != PauseToggle.Slow)
        {
            return;
        }
        try
        {
            if (!GameClock.IsLive(__instance))
            {
                return;
            }

            // A forced index, set by ChangeSpeed or ApplyTarget, replaces the step. -1 forces the
            // game's own slow. Otherwise the index advances from where the press started.
            _slowIndex = _forcedSlowIndex ?? SlowGear.NextIndex(_slowIndex, _slowSpeeds.Count, _slowPressFrom);
            // An index outside the list leaves the game's own slow scale in place and is logged as
            // such.
            float? held = IsOnOurSlowSpeed ? _slowSpeeds[_slowIndex] : null;
            if (held is float scale)
            {
                GameClock.HoldSpeed(__instance, scale);
            }

            // The log line is written only when the held speed changes, so pressing again at the
            // same speed stays silent.
            if (held == _lastLoggedHeld)
            {
                return;
            }

            _lastLoggedHeld = held;
            _log("slow button: " + (held is float chosen
                ? "holding " + SlowGear.Label(chosen)
                : "the game's own slow"));
        }
        catch (Exception ex)
        {
            Fail("holding the slow speed", ex);
        }
    }

    /// <summary>
    /// Runs for every level, not only 3, so GearAfter can update or reset the gear when the player
    /// leaves the high speed. The held scale is applied only for level 3.
    /// </summary>
    private static void HoldChosenFastSpeed(GameTimeManager __instance, int speed)
    {
        try
        {
            if (!GameClock.IsLive(__instance))
            {
                return;
            }

            // A named gear is used only when the change is to level 3. Any other level steps the
            // gear through GearAfter.
            _fastGear = speed == PauseToggle.Triple && _forcedFastGear is int forced
                ? FastGear.Valid(forced, _fastMultiples.Count)
                : FastGear.GearAfter(_fastGear, _fastMultiples.Count, speed, _fastPressFrom);

            if (speed != PauseToggle.Triple)
            {
                return;
            }

            // Null while paused or at gear 0, and then the game's own high-speed scale stays in
            // place.
            if (HeldFastSpeed(__instance) is float scale)
            {
                GameClock.HoldSpeed(__instance, scale);
            }

            LogFastSpeed(__instance);
        }
        catch (Exception ex)
        {
            Fail("holding the fast speed", ex);
        }
    }

    /// <summary>
    /// Describes the fast speed now in effect. The line is compared as a whole with the last one
    /// written, so a repeat is skipped.
    /// </summary>
    private static void LogFastSpeed(GameTimeManager time)
    {
        int highest = time.ChapterSpeedUp2;
        string line = HeldFastSpeed(time) is float held
            ? $"fast button: holding {held:0.##}x ({FastGear.Label(FastMultiple())}"
                + $" the game's high speed of {highest}x)"
                + (held < highest * FastMultiple() ? $", capped at {FastGear.MostScale:0}x" : "")
            : $"fast button: the game's high speed of {highest}x";
        if (line == _lastLoggedFast)
        {
            return;
        }
        _lastLoggedFast = line;
        _log(line);
    }

    // Tops up the camera's hover-test timer with the real time the game's
    // scaled time left out, so hovering works while paused.
    private static void KeepHoverTestOnRealTime(CameraTouch __instance)
    {
        try
        {
            // HoverClock.TopUp gets both frame times, so the top-up follows from the gap between
            // real time and scaled time. When there is nothing to add, the timer is left alone.
            float topUp = HoverClock.TopUp(Time.deltaTime, Time.unscaledDeltaTime);
            if (topUp > 0f)
            {
                // Adds to the camera's own timer instead of calling its test, so the game's Update
                // still decides when the hover test runs.
                __instance.testActionTimer += topUp;
            }
        }
        catch (Exception ex)
        {
            Fail("keeping hover testing on real time", ex);
        }
    }

    /// Answers the pause key and the game's own speed keys before the game's
    /// HotKeyManager.Update runs, where the game is started and its keys are for
    /// the game.
    private static void HandleSpeedKeys(HotKeyManager __instance, bool __runOriginal)
    {
        // Both of these run on every key update, before the early exit, so the one-time setup and
        // the stored mode do not wait for a key press.
        SetUpKeysOnce();

        RememberGameMode(__instance);

        // Returns when a prefix skipped the game's Update, which leaves the game's choice to
        // ignore keys in place. It also returns when no key went down this frame.
        if (!__runOriginal || !Input.anyKeyDown)
        {
            return;
        }

        try
        {
            GameTimeManager? time = GameClock.Find();
            if (time == null || !time.IsGameStart)
            {
                return;
            }

            // The world state decides which keys SpeedKeys treats as ours, together with the
            // controlled timer.
            bool isAfterDisaster = __instance._worldStateType == WorldStateType.Start;
            GameTimer timer = GameTimers.Controlled(GameClock.Timer(time), _isExpeditionOn);
            // A pause toggle ends the frame, so the same press cannot also fire one of the game's
            // speed keys. An ignored pause key falls through to the checks below.
            if (IsPauseKeyDown() && TogglePause(__instance, time, isAfterDisaster, timer))
            {
                return;
            }

            // The game's speed keys answer only where the keys are for the
            // game and the speed keys are ours there.
            if (AreKeysForTheGame(__instance, timer)
                && SpeedKeys.AreGameKeysOurs(isAfterDisaster, timer))
            {
                AnswerGameSpeedKeys(time);
            }
        }
        catch (Exception ex)
        {
            Fail("handling the speed keys", ex);
        }
    }

    // Remembers whether the game is in its normal mode.
    private static void RememberGameMode(HotKeyManager keys)
    {
        try
        {
            // Kept for IsNormalMode, which outside code reads between key updates.
            _isNormalMode = keys._gameMode == GameMode.Normal;
        }
        catch (Exception ex)
        {
            _isNormalMode = false;
            Fail("reading the game's mode", ex);
        }
    }

    private static bool IsPauseKeyDown()
    {
        // KeyCode.None switches the pause key off.
        return _pauseKey != KeyCode.None && Input.GetKeyDown(_pauseKey);
    }

    private static bool TogglePause(HotKeyManager keys, GameTimeManager time, bool isAfterDisaster, GameTimer timer)
    {
        // The ignored case writes the whole key state once, to show why the key did nothing in
        // that spot.
        if (!AreKeysForTheGame(keys, timer) || !SpeedKeys.IsPauseKeyLive(isAfterDisaster, timer))
        {
            LogOnce(ref _hasLoggedPauseKeyIgnored,
                $"{_pauseKey} pressed where it does not pause (mode {keys._gameMode}," +
                $" world {keys._worldStateType}, timer {timer}," +
                $" menu holding time {keys._isTimePaused}, input off {keys._isInputDisabled}," +
                " typing " +
                $"{keys._isTextInputActive || HotKeyManager.IsUGUIInputFocused() || OptionalLive.IsTyping()}" +
                "); logged once");
            return false;
        }

        // A pause key the game also binds gives way to the game's action. TogglePause returns
        // false, so the game's speed keys are still checked.
        if (IsGameKey(_pauseKey))
        {
            LogOnce(ref _hasLoggedPauseKeyTaken,
                $"{_pauseKey} is bound to one of the game's own actions, so it does not pause: rebind" +
                " that action in the game's key settings or pick another PauseToggleKey; logged once");
            return false;
        }

        // Sent as the player's change, so BeforeSpeedChange marks the pause as the pause key's.
        // PauseToggle.Target chooses between pausing and resuming to LastRunningLevel.
        ChangeSpeedForPlayer(time, PauseToggle.Target(time.IsPausedScale(), LastRunningLevel));
        return true;
    }

    /// <summary>
    /// The first bound key pressed this frame wins, in the order of GameSpeedKeys, and only one
    /// change is made per frame.
    /// </summary>
    private static void AnswerGameSpeedKeys(GameTimeManager time)
    {
        foreach ((HotKeyAction action, int level) in GameSpeedKeys)
        {
            if (Input.GetKeyDown(HotKeyManager.Bind(action)))
            {
                ChangeSpeedForPlayer(time, level);
                return;
            }
        }
    }

    // The first time the game's keys are handled, moves centering the camera
    // off the pause key and logs the game's own pause key.
    private static void SetUpKeysOnce()
    {
        if (_areKeysSetUp)
        {
            return;
        }
        // Set before the work, so a failure inside either step is logged once and not retried
        // every frame. Each step catches its own errors.
        _areKeysSetUp = true;
        MoveCenterCameraOffPauseKey();
        LogGamePauseKey();
    }

    // Moves the default bind of centering the camera on your character off
    // the pause key when the two share a key, then logs where it ended up.
    private static void MoveCenterCameraOffPauseKey()
    {
        try
        {
            // This edits the game's default bindings. The player's saved binding is read back
            // below to see what actually changed.
            Il2CppSystem.Collections.Generic.Dictionary<HotKeyAction, KeyCode>? dict = HotKeyBinding.Defaults;
            if (dict == null || !dict.TryGetValue(HotKeyAction.CenterCameraOnSelf, out KeyCode old))
            {
                return;
            }
            // CenterCameraKey.Move gives no value when nothing needs to move, and then the
            // defaults are left as they are.
            if (CenterCameraKey.Move((int)old, (int)_pauseKey, (int)_centerCameraKey) is not int moved)
            {
                return;
            }
            dict[HotKeyAction.CenterCameraOnSelf] = (KeyCode)moved;
            KeyCode applied = HotKeyManager.Bind(HotKeyAction.CenterCameraOnSelf);
            // If the saved binding still sits on the pause key, the default changed but the pause
            // key keeps yielding to the camera, which this line reports.
            _log(applied == _pauseKey
                ? $"centering the camera moved off {old} by default, but the game's key settings" +
                  $" keep it on {_pauseKey}, so {_pauseKey} does not pause until it is rebound there"
                : $"centering the camera on your character moved from {old} to {applied}, so {_pauseKey} pauses");
        }
        catch (Exception ex)
        {
            _log($"could not move centering the camera off {_pauseKey}, so {_pauseKey} may not pause: {ex.Message}");
        }
    }

    // Logs which key the game's own pause action uses.
    private static void LogGamePauseKey()
    {
        try
        {
            _log($"the game's own pause key is {HotKeyManager.Bind(HotKeyAction.Pause)}");
        }
        catch (Exception ex)
        {
            _log("could not read the game's pause key: " + ex.Message);
        }
    }

    /// <summary>
    /// The flag is passed by ref so each caller keeps its own once-only state.
    /// </summary>
    private static void LogOnce(ref bool hasLogged, string line)
    {
        if (hasLogged)
        {
            return;
        }
        hasLogged = true;
        _log(line);
    }

    // Whether the keys are for the game now: a mode the keys work in, no
    // menu holding time, input on, no typing and no key being rebound.
    private static bool AreKeysForTheGame(HotKeyManager keys, GameTimer timer)
    {
        // Every one of these must hold. The first asks SpeedKeys whether the mode and timer allow
        // our keys, and the rest test the game's own input states and any text entry.
        return SpeedKeys.IsModeForKeys(keys._gameMode == GameMode.Normal, timer)
            && !keys._isTimePaused
            && !keys._isInputDisabled
            && !keys._isTextInputActive
            && !IsRebindingAKey(keys)
            && !HotKeyManager.IsUGUIInputFocused()
            && !OptionalLive.IsTyping();
    }

    private static void Fail(string doing, Exception ex)
    {
        // The counter keeps rising past the limit. Calls beyond MaxLoggedFailures are counted but
        // not written.
        _failures++;
        if (_failures <= MaxLoggedFailures)
        {
            // The whole exception, stack included, goes to the log for the first few failures.
            _log($"failed {doing} (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }

    // --- hold-to-speed-up keys ------------------------------------------

    /// Hooks the game's own hold-to-speed-up key: its target is raised to
    /// the hold key's speed before the game runs and the speed is held after.
    public static void ApplyHoldKey(HarmonyLib.Harmony harmony)
    {
        // Prefix and postfix work as a pair: the prefix passes the old high speed to the postfix
        // through __state.
        Patch(harmony, typeof(GameTimeManager), "OnHoldSpeedBoost",
            "RaiseGameHoldTarget", "HoldGameHoldSpeed", false,
            "the game's hold-to-speed-up key runs at GameHoldKeySpeed",
            "the game's hold-to-speed-up key keeps the game's own speed");
    }

    /// Whether the game's hold-to-speed-up key was pressed while the game
    /// was paused and is still held.
    public static bool IsGameKeyHeldFromPause { get; private set; }

    /// The speed for while the game's own hold key is held: the hold key's
    /// speed, or the game's fast level when there is none.
    public static SpeedTarget GameKeyTarget(GameTimeManager time)
    {
        // FastGear.HoldKeyScale turns the game's high speed and HoldKeyMultiple into a custom
        // scale. With no scale, the target falls back to level 3 at gear 0, the game's own high
        // speed.
        return FastGear.HoldKeyScale(time.ChapterSpeedUp2, HoldKeyMultiple) is float scale
            ? new SpeedTarget.Custom(scale)
            : new SpeedTarget.Level(new GameSpeed(PauseToggle.Triple, FastGear.GamesOwn));
    }

    /// Whether the game's hold-to-speed-up key is busy now.
    public static bool IsHoldingGameKey(GameTimeManager time)
    {
        // The game's own boost stops while paused, so the pause flag keeps a key that is held
        // through a pause counted as busy.
        return time.IsHoldBoostActive() || IsGameKeyHeldFromPause;
    }

    // Remembers whether the game's hold key is down while the game is
    // paused, and raises the game's high speed to the hold key's speed while
    // the key is held, keeping the old value for HoldGameHoldSpeed.
    private static void RaiseGameHoldTarget(GameTimeManager __instance, bool held, out int __state)
    {
        // Asks the timer to check on every call, whether the key went down or up, and before
        // anything here can fail.
        ClockTicker.WantCheck();
        try
        {
            // Releasing the key clears the pause flag. A press while running leaves it as it was.
            if (!held)
            {
                IsGameKeyHeldFromPause = false;
            }
            else if (GameClock.IsLive(__instance) && __instance.IsPausedScale())
            {
                IsGameKeyHeldFromPause = true;
            }
        }
        catch (Exception ex)
        {
            IsGameKeyHeldFromPause = false;
            Fail("reading the game's hold-to-speed-up key", ex);
        }
        // -1 tells the postfix there is nothing to put back.
        __state = -1;
        if (!held
            || FastGear.HoldKeyScale(__instance.ChapterSpeedUp2, HoldKeyMultiple) is not float scale)
        {
            return;
        }
        // The game's high speed is raised to the hold speed rounded up, so its whole-number target
        // reaches at least that speed. For example, 3 with a scale of 4.5 becomes 5, and the
        // postfix then trims to 4.5.
        __state = __instance.ChapterSpeedUp2;
        __instance.ChapterSpeedUp2 = Math.Max(__state, (int)Math.Ceiling(scale));
    }

    private static void HoldGameHoldSpeed(GameTimeManager __instance, int __state)
    {
        // No raise took place in the prefix, so there is nothing to restore or hold.
        if (__state < 0)
        {
            return;
        }
        // Puts the game's high speed back to what it was before the raise.
        __instance.ChapterSpeedUp2 = __state;
        // The scale is worked out again from the restored value, so it matches what the prefix
        // used.
        if (!__instance.IsHoldBoostActive()
            || FastGear.HoldKeyScale(__state, HoldKeyMultiple) is not float scale)
        {
            return;
        }
        // Written only when the game's scale differs from the target by more than the tolerance,
        // which avoids resetting the same value on every call.
        if (Math.Abs(__instance.BattleTimeScale - scale) > HoldKeyTolerance)
        {
            GameClock.HoldSpeed(__instance, scale);
        }
    }

    /// Hooks the game for the hold keys and the custom speed keys:
    /// ChangeGameSpeed is watched for changes nothing of ours asked for, and
    /// the game's key update reads HoldFastKey, HoldSlowKey and
    /// SpeedKeys5To9.
    public static void ApplyKeys(HarmonyLib.Harmony harmony)
    {
        // A separate prefix from BeforeSpeedChange, so the hold keys see outside changes even when
        // Apply placed no slow or fast hooks.
        Patch(harmony, typeof(GameTimeManager), "ChangeGameSpeed", "NoteChangeByOthers", null,
            false, "speed changes watched for the hold keys",
            "a hold key may put back a speed after something else changed it");
        // Placed last, like HandleSpeedKeys, so it sees whether a prefix skipped the game's
        // Update.
        Patch(harmony, typeof(HotKeyManager), "Update", "TrackSpeedKeys", null, true,
            "hold keys and custom speed keys read",
            "HoldFastKey, HoldSlowKey and SpeedKeys5To9 will not work");
    }

    /// The fast level at the highest fast gear.
    public static SpeedTarget FastestTarget => new SpeedTarget.Level(new GameSpeed(PauseToggle.Triple, FastestGear));

    /// The lowest of our slow speeds, the first when several share it, or
    /// null when the mod does not own the slow speed.
    public static SpeedTarget? SlowestTarget
    {
        get
        {
            if (!OwnsSlowGear)
            {
                return null;
            }
            int slowest = 0;
            // Uses a strict comparison, so ties keep the earliest entry. With 0.5, 0.25, 0.25 the
            // result is index 1.
            for (int i = 1; i < _slowSpeeds.Count; i++)
            {
                if (_slowSpeeds[i] < _slowSpeeds[slowest])
                {
                    slowest = i;
                }
            }
            return new SpeedTarget.SlowSpeed(slowest);
        }
    }

    /// The ladder of speeds from the slow speeds through the game's speeds
    /// and the fast multiples, with the custom speeds.
    public static IReadOnlyList<LadderStep> Ladder(GameTimeManager time, IReadOnlyList<float?> customSpeeds)
    {
        // The ladder uses the game's two speed-up values as they are now, so it follows any change
        // the game makes to them.
        return SpeedLadder.Build(
            _slowSpeeds, time.ChapterSpeedUp1, time.ChapterSpeedUp2, _fastMultiples, customSpeeds);
    }

    /// The game's speed level a custom speed sits on.
    public static int CustomLevel(GameTimeManager time, float scale)
    {
        return SpeedLadder.LevelFor(scale, time.ChapterSpeedUp1, time.ChapterSpeedUp2);
    }

    /// The speed the player chose: a held custom speed, a suspended one while
    /// paused, one of our slow speeds, or the game's own level and gear.
    public static SpeedTarget CurrentTarget(GameTimeManager time, bool isPaused, CustomHold custom)
    {
        // A held custom speed wins over every other case. A suspended one counts only while the
        // game is paused.
        if (custom is CustomHold.Held held)
        {
            return new SpeedTarget.Custom(held.Scale);
        }
        if (custom is CustomHold.Suspended suspended && isPaused)
        {
            return new SpeedTarget.Custom(suspended.Scale);
        }

        GameSpeed speed = CurrentSpeed(time, isPaused);
        // Level 4 stands for one of our slow speeds only while the index is inside the list.
        // Otherwise it is reported as the game's own level 4.
        return speed.Level == PauseToggle.Slow && IsOnOurSlowSpeed
            ? new SpeedTarget.SlowSpeed(_slowIndex)
            : new SpeedTarget.Level(speed);
    }

    /// Puts a chosen speed in effect, the same way its key would.
    public static void ApplyTarget(GameTimeManager time, SpeedTarget target)
    {
        // While this flag is on, NoteChangeByOthers ignores the change, so our own keys are not
        // reported as someone else's change.
        _isKeysChanging = true;
        try
        {
            switch (target)
            {
                case SpeedTarget.Level { Speed: var speed }:
                    // The change names its fast gear and leaves our slow
                    // speeds.
                    _forcedFastGear = speed.Gear;
                    // -1 steers HoldChosenSlowSpeed to the game's own slow if the level is 4, so a
                    // plain level leaves our slow speeds.
                    _forcedSlowIndex = SlowGear.GamesOwn;
                    ChangeSpeedAs(time, speed.Level, ChangeSource.Player);
                    break;
                case SpeedTarget.SlowSpeed { Index: var index }:
                    // The change to level 4 steps the index the usual way first. PinSlowSpeed then
                    // replaces it with the index asked for.
                    ChangeSpeedAs(time, PauseToggle.Slow, ChangeSource.Player);
                    PinSlowSpeed(time, index);
                    break;
                case SpeedTarget.Custom { Scale: var scale }:
                    // Gear 0 keeps HoldChosenFastSpeed from applying a multiple, so the exact
                    // custom scale below is the one that stays.
                    _forcedFastGear = FastGear.GamesOwn;
                    ChangeSpeedAs(time, CustomLevel(time, scale), ChangeSource.Player);
                    // While paused, only the level is set, and the scale waits for the resume.
                    if (!time.IsPausedScale())
                    {
                        GameClock.HoldSpeed(time, scale);
                    }
                    break;
            }
        }
        finally
        {
            // All three overrides are cleared even if the change throws, so the next ordinary
            // press is not steered.
            _forcedFastGear = null;
            _forcedSlowIndex = null;
            _isKeysChanging = false;
        }
    }

    /// Pauses the day, attributed to the pause keys the way the key would be.
    public static void PauseForKeys(GameTimeManager time, bool isPauseKeysOwn)
    {
        _isKeysChanging = true;
        try
        {
            // Attributed to Player only when the pause keys are the mod's own. Then
            // BeforeSpeedChange marks the pause as the key's. Otherwise it counts as a mod change.
            ChangeSpeedAs(time, PauseToggle.Paused, isPauseKeysOwn ? ChangeSource.Player : ChangeSource.Mod);
        }
        finally
        {
            _isKeysChanging = false;
        }
    }

    /// Puts the speed a pause will resume at into the place the resume reads.
    public static void SetResumeTarget(GameTimeManager time, SpeedTarget target)
    {
        switch (target)
        {
            case SpeedTarget.Level { Speed: var speed }:
                SetResumeSpeed(speed);
                // A plain level resumes without our slow speed, and setting -1 makes level 4 the
                // game's own slow.
                _slowIndex = SlowGear.GamesOwn;
                break;
            case SpeedTarget.SlowSpeed { Index: var index }:
                SetResumeSpeed(new GameSpeed(PauseToggle.Slow, 0));
                // The index is limited to the list. Math.Max keeps the upper bound at 0 for an
                // empty list, and then IsOnOurSlowSpeed stays false.
                _slowIndex = Math.Clamp(index, 0, Math.Max(_slowSpeeds.Count - 1, 0));
                break;
            case SpeedTarget.Custom { Scale: var scale }:
                // Only the level the custom scale sits on is stored. The slow index is left as it
                // was.
                SetResumeSpeed(new GameSpeed(CustomLevel(time, scale), 0));
                break;
        }
    }

    /// Whether the game's speed changed for a reason nothing of ours asked
    /// for, clearing the answer: a held key gives way to it at once.
    public static bool TakeChangedByOthers()
    {
        bool changed = _wasChangedByOthers;
        _wasChangedByOthers = false;
        return changed;
    }

    /// The custom speed a number key chose, cleared.
    public static float? TakeCustomSpeedPressed()
    {
        float? pressed = _customSpeedPressed;
        _customSpeedPressed = null;
        return pressed;
    }

    /// Whether a hold key is down now: it counts as down for a grace time
    /// after the last frame it was seen down, because key events can miss
    /// frames.
    public static bool IsHoldKeyDown(HoldKind kind, float now)
    {
        // Times are in seconds on the caller's clock. TrackSpeedKeys stores them from
        // Time.unscaledTime, so callers pass times from the same clock. Seen at 10.0, the key
        // still counts as down at 10.2 and is up at 10.3. The starting value of negative infinity
        // reads as up.
        return now - (kind == HoldKind.Fast ? _fastKeySeenAt : _slowKeySeenAt)
               <= HeldKeyGraceSeconds;
    }

    /// Whether the mod owns the slow speed: it has slow speeds set.
    public static bool OwnsSlowGear => _slowSpeeds.Count > 0;

    /// Whether the mod owns the fast speeds: it has fast multiples set.
    public static bool OwnsFastGear => _fastMultiples.Count > 0;

    /// Whether the current pause is one the player asked for.
    public static bool IsPausedByKey => _isPausedByKey;

    /// Whether the game was in its normal mode when its keys were last read.
    public static bool IsNormalMode => _isNormalMode;

    /// The highest gear of the fast multiples.
    public static int FastestGear => FastGear.FastestGear(_fastMultiples);

    /// Pins the slow speed to one entry in the list while the game's slow
    /// gear runs, and holds it at once.
    private static void PinSlowSpeed(GameTimeManager time, int index)
    {
        // Does nothing unless the game's slow gear is running, so a level 4 change the game did
        // not take leaves the index alone.
        if (!OwnsSlowGear || !time.IsSlowGearActive)
        {
            return;
        }
        _slowIndex = Math.Clamp(index, 0, _slowSpeeds.Count - 1);
        GameClock.HoldSpeed(time, _slowSpeeds[_slowIndex]);
    }

    private static void NoteChangeByOthers(GameTimeManager __instance)
    {
        try
        {
            // Changes made by ApplyTarget and PauseForKeys are left out through _isKeysChanging.
            // BeforeSpeedChange tracks the other sources separately.
            if (!_isKeysChanging && GameClock.IsLive(__instance))
            {
                _wasChangedByOthers = true;
            }
        }
        catch (Exception ex)
        {
            Fail("watching speed changes for the hold keys", ex);
        }
    }

    private static void TrackSpeedKeys(HotKeyManager __instance, bool __runOriginal)
    {
        // Returns when a prefix skipped the game's Update, leaving the game's choice to ignore
        // keys in place.
        if (!__runOriginal)
        {
            return;
        }
        try
        {
            KeysSettings keys = KeySettings;
            bool isFastHeld = IsHeld(keys.HoldFastKey);
            bool isSlowHeld = IsHeld(keys.HoldSlowKey);
            // The usual frame has no hold key down and no new press, and it returns here before
            // the game objects are looked up.
            if (!isFastHeld && !isSlowHeld && !Input.anyKeyDown)
            {
                return;
            }

            GameTimeManager? time = GameClock.Find();
            if (time == null || !time.IsGameStart)
            {
                return;
            }

            if (!AreKeysForTheGame(__instance, GameTimers.Controlled(GameClock.Timer(time), _isExpeditionOn)))
            {
                return;
            }

            float now = Time.unscaledTime;
            // The ref flags keep each hold key's game-binding result, and its single warning,
            // apart from the other key's.
            if (isFastHeld && IsHoldKeyFree(keys.HoldFastKey, "HoldFastKey", ref _isFastKeyTaken, ref _hasLoggedFastKeyTaken))
            {
                _fastKeySeenAt = SeeHoldKey(_fastKeySeenAt, now);
            }
            if (isSlowHeld && IsHoldKeyFree(keys.HoldSlowKey, "HoldSlowKey", ref _isSlowKeyTaken, ref _hasLoggedSlowKeyTaken))
            {
                _slowKeySeenAt = SeeHoldKey(_slowKeySeenAt, now);
            }
            // Custom speeds react only to a fresh press, never to a key that is held.
            if (Input.anyKeyDown)
            {
                NoteCustomSpeedKey(keys.CustomSpeeds);
            }
        }
        catch (Exception ex)
        {
            Fail("reading the hold keys and custom speed keys", ex);
        }
    }

    private static bool IsHeld(KeyCode key)
    {
        return key != KeyCode.None && Input.GetKey(key);
    }

    // A hold key seen down again after the grace time asks the timer to look
    // at once.
    private static float SeeHoldKey(float seenAt, float now)
    {
        // A gap longer than the grace time means a new press, not a continued hold, so the timer
        // is asked to check at once. Seeing the key again within the grace time only moves the
        // time forward.
        if (now - seenAt > HeldKeyGraceSeconds)
        {
            ClockTicker.WantCheck();
        }
        return now;
    }

    private static bool IsGameKey(KeyCode key)
    {
        // Asks the game whether it has the key bound to one of its actions. Both the pause key and
        // the hold keys give way when it does.
        return HotKeyManager.IsKeyTakenByOtherAction(key, HotKeyAction.None);
    }

    // Whether a hold key is not one of the game's own keys, checked when it
    // is pressed and remembered while it is held.
    private static bool IsHoldKeyFree(KeyCode key, string setting, ref bool isTaken, ref bool hasLogged)
    {
        // The binding is checked only on the frame the key goes down. For the rest of the hold,
        // the stored result is used.
        if (!Input.GetKeyDown(key))
        {
            return !isTaken;
        }
        isTaken = IsGameKey(key);
        if (isTaken)
        {
            LogOnce(ref hasLogged,
                $"{key} is bound to one of the game's own actions, so it does not hold a speed: rebind" +
                $" that action in the game's key settings or pick another {setting}; logged once");
        }
        return !isTaken;
    }

    // The number keys from 5 up choose the custom speeds in order.
    private static void NoteCustomSpeedKey(IReadOnlyList<float?> customSpeeds)
    {
        // Null entries are skipped but still use up their number. With null, 2.5 the 6 key picks
        // 2.5. The first match wins and asks the timer to check.
        for (int i = 0; i < customSpeeds.Count; i++)
        {
            if (customSpeeds[i] is float speed && Input.GetKeyDown(KeyCode.Alpha5 + i))
            {
                _customSpeedPressed = speed;
                ClockTicker.WantCheck();
                return;
            }
        }
    }

    /// <summary>
    /// The native field of HotKeyManager and the native class of a nullable HotKeyAction, found by
    /// FindListeningActionField. A zero field pointer means the rebinding state is unknown.
    /// </summary>
    private static System.IntPtr _listeningActionField;
    private static System.IntPtr _listeningActionClass;

    /// <summary>
    /// Set only around one speed change, by ChangeSpeed and ApplyTarget, and null at all other
    /// times so the postfixes step normally.
    /// </summary>
    private static int? _forcedSlowIndex;
    /// <summary>
    /// The last slow and fast states logged, kept so an unchanged state is not logged again.
    /// </summary>
    private static float? _lastLoggedHeld;
    private static int? _forcedFastGear;
    private static string? _lastLoggedFast;

    // What the timer reads and clears: a change it did not ask for, whether
    // the pause is the player's, and a pause the game would not take.
    private static bool _wasChangedByHand = false;
    /// <summary>
    /// Set by BeforeSpeedChange and cleared by ForgetWorld. Outside code reads it through
    /// IsPausedByKey.
    /// </summary>
    private static bool _isPausedByKey = false;
    /// <summary>
    /// Set by ChangeSpeedAs when a level is refused, and read and cleared by TakePauseRefused.
    /// </summary>
    private static bool _wasPauseRefused = false;

    // The game's own speed keys and the level each asks for.
    private static readonly (HotKeyAction Action, int Level)[] GameSpeedKeys =
    {
        (HotKeyAction.SpeedUp5to1, PauseToggle.Slow),
        (HotKeyAction.SpeedUp5to2, PauseToggle.Normal),
        (HotKeyAction.SpeedUp5to3, PauseToggle.Double),
        (HotKeyAction.SpeedUp5to4, PauseToggle.Triple),
        (HotKeyAction.Pause, PauseToggle.Paused),
    };
    /// <summary>
    /// How close the game's battle scale may be to the hold speed before HoldGameHoldSpeed stops
    /// rewriting it.
    /// </summary>
    private const float HoldKeyTolerance = 0.001f;
    // How long after the last frame a hold key was seen down it still counts
    // as down, as some frames bring no key event.
    private const float HeldKeyGraceSeconds = 0.25f;
    /// <summary>
    /// Whether each hold key was found bound to a game action when it went down. The value stays in
    /// effect until the next press.
    /// </summary>
    private static bool _isFastKeyTaken;
    private static bool _isSlowKeyTaken;
    private static bool _hasLoggedFastKeyTaken;
    private static bool _hasLoggedSlowKeyTaken;

    // A pressed custom speed key, whether our keys are changing the speed,
    // a change nothing of ours asked for, and when each hold key was last
    // seen down.
    private static float? _customSpeedPressed;
    private static bool _isKeysChanging;
    private static bool _wasChangedByOthers;
    /// <summary>
    /// Negative infinity until the key is first seen, so IsHoldKeyDown reports up and the first
    /// sighting counts as a new press in SeeHoldKey.
    /// </summary>
    private static float _fastKeySeenAt = float.NegativeInfinity;
    private static float _slowKeySeenAt = float.NegativeInfinity;
}
