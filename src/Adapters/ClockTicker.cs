/*
 * A Unity component that drives the add-on's time rules from Update and LateUpdate. Each check
 * that CheckPace lets through first finds the game's time manager. It resets the pause watches
 * when there is no manager or when the manager's pointer changes, and the alert and extra watches
 * while the game has not started.
 * Otherwise it feeds snapshots of the game into a fixed chain of state machines: speed keys,
 * sleep, alerts, away, waits, idle, queue slowing and expedition finish. It carries out each
 * returned command as a speed change, a pause or a stored resume speed, then pushes throttled view
 * data to the page links. The order of the chain matters, because earlier steps overwrite _idle,
 * _sleep and _custom, which later steps read. A failing check releases any pause this component
 * holds and resets its state. The static fields at the end hold settings and log hooks that are
 * assigned from outside.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using System;
using System.Collections.Generic;
using UnityEngine;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using TimeControl.Core;

namespace TimeControl.Adapters;

/// <summary>
/// The per-world state lives in the instance fields below. It is read and written only on Unity's
/// main thread, through Update and LateUpdate.
/// </summary>
public sealed class ClockTicker : MonoBehaviour
{
    /// <summary>
    /// Seconds between refreshes of the HUD page. The keys page uses the same interval but keeps
    /// its own timer, _nextKeysPageAt.
    /// </summary>
    private const float PageSeconds = 0.5f;
    /// <summary>
    /// Seconds between the poll flags handed to the speed buttons and the wheel sync. Polls come
    /// more often than the 0.5 s refreshes.
    /// </summary>
    private const float PollSeconds = 0.2f;
    /// <summary>
    /// Repeating log lines, such as speed healing or fan-out, are written at most once per this
    /// many seconds.
    /// </summary>
    private const float RepeatLogSeconds = 60f;
    /// <summary>
    /// Scale differences at or below this are treated as equal, so the speed keepers do not
    /// re-apply a speed over float noise.
    /// </summary>
    private const float SpeedTolerance = 0.001f;
    /// <summary>
    /// Only the first three failed checks are logged. _failures keeps counting past this number.
    /// </summary>
    private const int MaxLoggedFailures = 3;
    /// <summary>
    /// Throttle for SyncWaitPage, in unscaled seconds.
    /// </summary>
    private const float WaitPageSeconds = 0.5f;

    /// <summary>
    /// Last reading of player orders and crafting benches taken while a watched menu is open. It is
    /// null outside menus, so the first reading inside a menu is only a baseline and never counts
    /// as new work.
    /// </summary>
    private MenuWork? _menuWork;
    /// <summary>
    /// Baseline of MachineJobs.Started. TakeNewMachineJob compares against it, and it is re-based
    /// whenever the away watch is idle or forgotten.
    /// </summary>
    private int _machineJobsSeen;
    /// <summary>
    /// These Il2Cpp types are resolved lazily on first use in IsWatchedMenuOpen and then reused by
    /// every instance, because they are static.
    /// </summary>
    private static Il2CppSystem.Type? _backpackUiType;
    private static Il2CppSystem.Type? _phoneUiType;
    private static Il2CppSystem.Type? _tradeUiType;
    private static Il2CppSystem.Type[]? _otherMenuTypes;
    /// <summary>
    /// Page links assigned from outside. Every use goes through ?. so a missing link simply skips
    /// that view.
    /// </summary>
    internal static PageClockLink? Page;
    internal static PageWatcher? Watch;
    /// <summary>
    /// Set by WantCheck. It makes the next Tick pass CheckPace as wanted and makes LateUpdate tick
    /// as well. It is cleared only once a check is actually let through.
    /// </summary>
    private static bool _isCheckWanted;
    /// <summary>
    /// Pointer of the last time manager seen by Check. A different pointer is treated as a new
    /// world. Check zeroes it when no manager is found, so the next manager found, even the same
    /// one, resets the watches.
    /// </summary>
    private nint _timeSeen;
    private float _nextPageAt;
    private float _nextPollAt;
    /// <summary>
    /// Time after which ReadLanguage re-reads IsChinese. The cached result in _isChinese is used by
    /// every view built in between.
    /// </summary>
    private float _nextLanguageAt;
    private bool _isChinese;
    /// <summary>
    /// These throttle times keep a repeating log line to one per RepeatLogSeconds. Separate fields
    /// let heal, fan-out and custom-heal lines throttle independently.
    /// </summary>
    private float _nextHealLogAt;
    private float _nextFanOutLogAt;
    /// <summary>
    /// Makes the "exactly one time manager" line appear once per component lifetime.
    /// </summary>
    private bool _isSingleWorldLogged;
    /// <summary>
    /// Count of failed checks since creation. It is never reset, so once it passes
    /// MaxLoggedFailures, later failures stay silent.
    /// </summary>
    private int _failures;
    internal static KeysPage? SpeedKeysPage;
    private float _nextKeysPageAt;
    private float _nextCustomHealLogAt;
    /// <summary>
    /// Makes the "SlowSpeeds is empty" warning appear once.
    /// </summary>
    private bool _hasLoggedNoSlowSpeeds;
    internal static WaitPageLink? WaitPage;
    /// <summary>
    /// Pointer of the last manager seen by UpdateWaits. Unlike _timeSeen it is not cleared when the
    /// manager disappears, so wait state is reset only when a different pointer shows up.
    /// </summary>
    private nint _waitWorld;
    /// <summary>
    /// Alert-holding value from the previous pass. UpdateSleepUntil uses it to detect the pass on
    /// which an alert hold begins.
    /// </summary>
    private bool _wasAlertHolding;
    private float _nextWaitPageAt;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object behind an injected
    /// MonoBehaviour.
    /// </summary>
    public ClockTicker(nint pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Requests a check without waiting for the normal pace. Several requests before the next Tick
    /// collapse into one check.
    /// </summary>
    internal static void WantCheck()
    {
        _isCheckWanted = true;
    }

    /// <summary>
    /// Runs once per frame. CheckPace decides whether this tick does any work.
    /// </summary>
    private void Update()
    {
        Tick();
    }

    /// <summary>
    /// A check requested after this frame's Update ran is served here, within the same frame,
    /// instead of on the next one.
    /// </summary>
    private void LateUpdate()
    {
        if (_isCheckWanted)
        {
            Tick();
        }
    }

    /// <summary>
    /// Kept off the Il2Cpp side so Unity never calls this method directly; only the Update and
    /// LateUpdate hooks enter it.
    /// </summary>
    [HideFromIl2Cpp]
    private void Tick()
    {
        // Unscaled time is independent of Time.timeScale, so pacing and every throttle below keep
        // running whatever speed is in effect.
        float now = Time.unscaledTime;
        // Take returns null when no check is due. Otherwise it returns the next pace and the
        // seconds elapsed since the last check, which every state machine uses as its time step.
        if (CheckPace.Take(_pace, now, _isCheckWanted) is not { } due)
        {
            return;
        }

        _pace = due.Pace;
        // The request flag is cleared before the check runs. A check that throws therefore does
        // not cause an endless run of requested re-checks.
        _isCheckWanted = false;
        try
        {
            Check(now, due.ElapsedSeconds);
        }
        catch (Exception ex)
        {
            // Any exception from the check goes to recovery, so a failure never leaves a pause
            // held by this component in force.
            RecoverFromFailure(ex, now);
        }
    }

    /// <summary>
    /// Runs one full pass. Inputs are consumed first: button clicks and hold keys. Then come the
    /// heal steps, then the manual changes are taken, then the state machines in dependency order,
    /// then the views. Later machines see the speed changes made by earlier ones because each one
    /// re-reads IsPausedScale.
    /// </summary>
    [HideFromIl2Cpp]
    private void Check(float now, float elapsed)
    {
        // Runs before the manager lookup, so the fan-out count is reported and taken on every
        // check, even when no world exists.
        ReportFanOut(now);
        GameTimeManager? time = GameClock.Find();
        if (time == null)
        {
            // With no manager every pause watch returns to its start state, and the pointer is
            // cleared so the next manager found is handled as a new world. Wait, alarm and
            // speed-key state are left for ForgetWaitsOnNewWorld and ForgetPauseOnNewWorld.
            _idle = IdlePause.Start;
            _sleep = SleepWatch.Start;
            _alert = AlertPause.Start;
            _finish = ExpeditionFinish.Start;
            _timeSeen = IntPtr.Zero;
            ForgetExtraWatches();
            HidePage(now);
            return;
        }

        // Runs before the game-start test, so a new world is detected even while its game has not
        // yet started.
        ForgetPauseOnNewWorld(time);
        if (!time.IsGameStart)
        {
            // Before the game starts only the alert and extra watches are reset. Idle and sleep
            // state survive until a new world or a failure.
            _alert = AlertPause.Start;
            ForgetExtraWatches();
            HidePage(now);
            return;
        }

        // Every gate below uses this controlled timer instead of the raw one. This keeps the
        // expedition setting applied consistently across all machines.
        GameTimer timer = GameTimers.Controlled(GameClock.Timer(time), Settings.IsExpeditionOn);
        bool isLeavingExpedition = GameClock.IsExpeditionEnding(timer);
        ReadLanguage(now);
        GameFreeze.Update(elapsed);
        // Clicks and hold keys are applied before isPaused is read, so the rest of the pass sees
        // the speed they set.
        PressSpeedButtons(time, timer);
        UpdateSpeedKeys(time, timer, isLeavingExpedition);
        bool isPaused = time.IsPausedScale();
        if (!isPaused)
        {
            // Only recorded while running. This is the level that alert resumes, idle snapshots
            // and the expedition finish go back to. For example, if the game ran at level 2 and
            // was then paused, the value stays 2.
            SpeedPatches.LastRunningLevel = time.GetSpeedLevel();
        }

        // The healing steps run before manual changes are taken, so a speed they re-apply is in
        // place before any machine reads the speed.
        KeepGearSpeedHeld(time, isPaused, now);
        KeepCustomSpeedHeld(time, isPaused);
        // Taken once per pass. The same value goes to every machine, so all of them agree on
        // whether the player changed the speed since the last check.
        bool wasChangedByHand = SpeedPatches.TakeSpeedChangedByHand();
        // Sleep runs first among the machines because alert, waits, idle and queue slowing all
        // gate on isAsleep.
        bool isAsleep = UpdateSleep(time, isPaused, wasChangedByHand, isLeavingExpedition);
        UpdateAlertPause(time, timer, isAsleep, isLeavingExpedition, elapsed, wasChangedByHand, now);
        UpdateAwayPause(time, timer, isLeavingExpedition, wasChangedByHand, elapsed);
        UpdateWaits(time, timer, isAsleep, isLeavingExpedition, wasChangedByHand, elapsed, now);
        // Pause state is read again here because the alert, away and wait steps may have just
        // paused or resumed the game.
        UpdateIdlePause(time, time.IsPausedScale(), timer, elapsed, isAsleep, isLeavingExpedition);
        UpdateQueueSlow(time, timer, isAsleep, isLeavingExpedition, elapsed, wasChangedByHand);
        UpdateExpeditionFinish(time, isLeavingExpedition);
        // Both throttle flags are taken once and shared by every view update in this pass.
        bool isPollDue = TakePoll(now);
        bool isRefreshDue = TakePageRefresh(now);
        SyncPage(time, timer, isRefreshDue, isPollDue);
        SyncKeysPage(time, timer, now, isPollDue);
        // The watcher looks only on refresh passes, at the same 0.5 s rate as the HUD page.
        if (isRefreshDue)
        {
            Watch?.Look();
        }
    }

    /// <summary>
    /// Caches the language check for 0.5 s at a time, so view code reads a field instead of calling
    /// IsChinese on every pass.
    /// </summary>
    [HideFromIl2Cpp]
    private void ReadLanguage(float now)
    {
        if (now < _nextLanguageAt)
        {
            return;
        }

        _nextLanguageAt = now + 0.5f;
        _isChinese = IsChinese();
    }

    /// <summary>
    /// Applies speed-button clicks in the order they arrive, and only while the buttons are shown.
    /// Clicks read while the buttons are hidden are not applied.
    /// </summary>
    private static void PressSpeedButtons(GameTimeManager time, GameTimer timer)
    {
        IReadOnlyList<int>? clicks = Page?.TakeSpeedClicks();
        if (clicks is not { Count: > 0 } || !AreSpeedButtonsShown(timer))
        {
            return;
        }

        foreach (int level in clicks)
        {
            SpeedPatches.PressSpeedButton(time, level);
        }
    }

    /// <summary>
    /// Uses the same visibility rule as SyncPage, so clicks are accepted exactly when the buttons
    /// are drawn.
    /// </summary>
    private static bool AreSpeedButtonsShown(GameTimer timer)
    {
        return SpeedButtons.ShouldShow(Settings.AreSpeedButtonsOn, SpeedPatches.IsNormalMode, timer);
    }

    /// <summary>
    /// Pointer equality stands for "same world". When the pointer differs, every pause watch, the
    /// extra watches, the speed patches' per-world state and the hold-key state are reset. The new
    /// pointer is recorded first so the reset happens once.
    /// </summary>
    [HideFromIl2Cpp]
    private void ForgetPauseOnNewWorld(GameTimeManager time)
    {
        if (time.Pointer == _timeSeen)
        {
            return;
        }

        _timeSeen = time.Pointer;
        _idle = IdlePause.Start;
        _sleep = SleepWatch.Start;
        _alert = AlertPause.Start;
        _finish = ExpeditionFinish.Start;
        ForgetExtraWatches();
        SpeedPatches.ForgetWorld();
        ForgetSpeedKeysOnNewWorld();
    }

    /// <summary>
    /// Builds a sleep snapshot, steps SleepWatch, carries out the command and logs the step. It
    /// returns the raw asleep reading rather than the machine's state, so callers gate on what the
    /// game reports right now.
    /// </summary>
    [HideFromIl2Cpp]
    private bool UpdateSleep(GameTimeManager time, bool isPaused, bool wasChangedByHand, bool isLeavingExpedition)
    {
        bool isAsleep = GameClock.IsLeadingRoleAsleep();
        SleepSettings sleepSettings = new(Settings.IsSleepFastForwardOn, Settings.IsPauseOnWakeOn, SpeedPatches.FastestGear);
        // Counts as holding up only while sleep tracking is active and the leading role is still
        // busy. While awake this is always false, whatever the role is doing.
        bool wasHoldingUp = _sleep is not SleepWatch.Awake && time.IsLeadingRoleBusy();
        SleepSnapshot seen = new(isAsleep, IsFastForwarding(time), wasHoldingUp, isPaused,
            SpeedPatches.CurrentSpeed(time, isPaused), wasChangedByHand, isLeavingExpedition);
        SleepWatch before = _sleep;
        SleepStep step = SleepWatch.Next(before, seen, sleepSettings);
        // For a pause-on-wake step the new state is stored before the game is paused. Every other
        // command is carried out while the previous state is still stored.
        if (step.Command is SleepCommand.PauseOnWake)
        {
            _sleep = step.State;
        }

        CarrySleep(time, step.Command);
        _sleep = step.State;
        LogSleep(time, before, step);
        return isAsleep;
    }

    /// <summary>
    /// Turns a sleep command into speed calls. Resume acts only if the game is still paused, so a
    /// player who already resumed keeps their speed. Restore goes straight to the speed while
    /// running, or becomes the resume speed while paused. LetRun marks idle as released, so the
    /// idle watch does not freeze time again straight after waking.
    /// </summary>
    [HideFromIl2Cpp]
    private void CarrySleep(GameTimeManager time, SleepCommand command)
    {
        switch (command)
        {
            case SleepCommand.FastForward forward:
                // Fast-forward is speed level 3 on the gear the command carries. SleepSettings
                // supplies that gear from SpeedPatches.FastestGear.
                SpeedPatches.ChangeSpeed(time, new GameSpeed(PauseToggle.Triple, forward.Gear));
                break;
            case SleepCommand.PauseOnWake wake:
                if (!time.IsPausedScale())
                {
                    SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
                }

                SpeedPatches.SetResumeSpeed(wake.ResumeAt);
                break;
            case SleepCommand.Resume resume when time.IsPausedScale():
                SpeedPatches.ChangeSpeed(time, resume.At);
                break;
            case SleepCommand.Restore restore:
                if (time.IsPausedScale())
                {
                    SpeedPatches.SetResumeSpeed(restore.To);
                }
                else
                {
                    SpeedPatches.ChangeSpeed(time, restore.To);
                }

                break;
            case SleepCommand.LetRun:
                _idle = new IdlePause.Released();
                break;
        }
    }

    /// <summary>
    /// Cases are tried in order and the first match wins. A fast-forward start must come before the
    /// generic "started" case, and the held-to-unheld case before the pause and resume cases, or
    /// the less specific line would be logged.
    /// </summary>
    private static void LogSleep(GameTimeManager time, SleepWatch from, SleepStep step)
    {
        string? line = (from, step.Command, step.State) switch
        {
            (_, SleepCommand.FastForward, SleepWatch.Asleep asleep) =>
                $"sleep: started, fast-forwarding at {time.BattleTimeScale:0.##}x in place of the game's own sleep speed-up of {time.ChapterSpeedUp2}x; {Describe(asleep.Before)} before",
            (_, _, SleepWatch.Asleep asleep) when from is SleepWatch.Awake =>
                $"sleep: started, at the game's own sleep speed (its speed-up runs at {time.ChapterSpeedUp2}x); {Describe(asleep.Before)} before",
            (SleepWatch.Asleep { IsHeld: true }, _, SleepWatch.Asleep { IsHeld: false }) =>
                "sleep: speed changed by hand, kept until waking",
            (_, SleepCommand.PauseOnWake wake, _) =>
                $"sleep: woke, paused the game; the next order, play or the pause key resumes {Describe(wake.ResumeAt)}",
            (_, SleepCommand.Resume resume, _) =>
                $"sleep: order given after waking, resumed {Describe(resume.At)}",
            (_, SleepCommand.Restore restore, _) => $"sleep: woke, put back {Describe(restore.To)}",
            (_, SleepCommand.LetRun, _) => "sleep: time was resumed after waking, it runs until the next order",
            (SleepWatch.Asleep, _, SleepWatch.Awake) => "sleep: woke, the speed chosen by hand is kept",
            _ => null,
        };
        if (line != null)
        {
            LogFileOnly?.Invoke(line);
        }
    }

    /// <summary>
    /// Appends the gear only when it is above zero. For example, Level 3 with Gear 2 gives "speed
    /// level 3 on fast gear 2", and Level 1 with Gear 0 gives "speed level 1".
    /// </summary>
    private static string Describe(GameSpeed speed)
    {
        return speed.Gear > 0
            ? $"speed level {speed.Level} on fast gear {speed.Gear}"
            : $"speed level {speed.Level}";
    }

    /// <summary>
    /// With no extra alerts switched on, the signal source and the readings memory are reset, so
    /// switching one on later starts from fresh readings. Otherwise the new readings go through
    /// AlertMemory with LowNeedPercent as the low-need threshold, and only the alerts it raises are
    /// returned.
    /// </summary>
    [HideFromIl2Cpp]
    private AlertSet TakeMoreAlerts(GameTimeManager time, AlertSet on)
    {
        if (on.IsEmpty)
        {
            MoreAlertSignals.Forget();
            _readings = AlertMemory.Start;
            return AlertSet.None;
        }

        AlertReadingStep step = AlertMemory.Next(_readings, MoreAlertSignals.Read(time, on), LowNeedPercent);
        _readings = step.Memory;
        return step.Raised;
    }

    /// <summary>
    /// Emergencies and drone landings are taken on every pass, before the settings test. Events
    /// taken while all alerts are off are therefore never acted on later.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateAlertPause(GameTimeManager time, GameTimer timer, bool isAsleep, bool isLeavingExpedition,
        float elapsed, bool wasChangedByHand, float now)
    {
        AlertSettings settings = Settings.Alerts;
        int emergencies = AlertSignals.TakeEmergenciesFired();
        int dronesLanded = AlertSignals.TakeDronesLanded();
        AlertSet more = AlertSet.None;
        // Extra alerts and the wave reading are only sampled when the danger watch says a reading
        // is due. On other passes more stays empty.
        if (_danger.IsDue(now))
        {
            more = TakeMoreAlerts(time, settings.MoreOn);
            _danger = _danger.Read(now, settings.IsWaveOn && AlertSignals.IsWaveActive());
        }

        if (!settings.IsAnyOn)
        {
            return;
        }

        // Fast-forward or sleep blocks an alert pause unless the alert is allowed to wake the
        // sleeper. In that case the pause is left to go ahead, and UpdateSleepUntil wakes the
        // character.
        bool canPause = AlertPause.CanPause(timer, (IsFastForwarding(time) | isAsleep) && !CanAlertWakeSleep(isAsleep),
            isLeavingExpedition, false);
        bool isWaveActive = settings.IsWaveOn && _danger.IsWaveActive;
        bool isQueueBusy = settings.IsQueueEmptyOn && time.IsLeadingRoleBusy();
        AlertSnapshot snapshot = new(canPause, time.IsPausedScale(), isWaveActive, emergencies, dronesLanded, isQueueBusy,
            elapsed, wasChangedByHand, more, SpeedPatches.IsHoldingGameKey(time), GameTimers.IsPausable(timer));
        AlertStep step = AlertPause.Next(_alert, snapshot, settings);
        _alert = step.State;
        // A held alert pause that the machine releases goes back to the last running level. For
        // example, if the game was at level 2 before the alert, it resumes at level 2.
        if (step.ResumesHeldPause)
        {
            SpeedPatches.ChangeSpeed(time, SpeedPatches.LastRunningLevel);
            LogFileOnly?.Invoke(Resumed("alert", timer, SpeedPatches.LastRunningLevel));
        }

        if (step.PauseFor is not { } alert)
        {
            return;
        }

        // Pausing is level 0. The log names LastRunningLevel as the level play will resume at.
        SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
        LogFileOnly?.Invoke(
            $"alert: {Describe(alert)}, paused the game; play or the pause key resumes speed level {SpeedPatches.LastRunningLevel}");
    }

    /// <summary>
    /// The four base alerts are described here. Every other value goes to DescribeMore, which
    /// throws for an alert it does not list.
    /// </summary>
    private static string Describe(Alert alert) => alert switch
    {
        Alert.Wave => "a zombie wave started",
        Alert.Emergency => "an emergency fired",
        Alert.DroneArrival => "a trade drone came home",
        Alert.QueueEmpty => "the order queue ran out",
        _ => DescribeMore(alert),
    };

    /// <summary>
    /// Builds the idle snapshot and steps IdlePause. The working check is only queried when it can
    /// matter: while a freeze is possible and time runs, or while idle is already frozen or
    /// released. In every other case it is false.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateIdlePause(GameTimeManager time, bool isPaused, GameTimer timer, float elapsed, bool isAsleep,
        bool isLeavingExpedition)
    {
        bool canFreeze = IdlePause.CanFreeze(Settings.IsIdleFreezeOn, timer, IsFastForwarding(time) | isAsleep,
            SpeedPatches.IsHoldingGameKey(time));
        bool isWorking = (canFreeze && !isPaused || _idle is not IdlePause.Watching) && IsWorking(time);
        IdleSnapshot seen = new(canFreeze, isWorking, isPaused, elapsed, SpeedPatches.LastRunningLevel, isLeavingExpedition);
        IdlePause before = _idle;
        IdleStep step = IdlePause.Next(before, seen, Settings.IdleFreezeDelaySeconds);
        // As with sleep, a pause command has its new state stored before the game is paused.
        if (step.Command is IdleCommand.Pause)
        {
            _idle = step.State;
        }

        CarryIdle(time, step.Command);
        _idle = step.State;
        LogIdle(before, step, seen, timer);
    }

    /// <summary>
    /// Idle resume applies only if the game is still paused, so a speed the player set meanwhile is
    /// not overridden.
    /// </summary>
    private static void CarryIdle(GameTimeManager time, IdleCommand command)
    {
        switch (command)
        {
            case IdleCommand.Pause:
                SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
                break;
            case IdleCommand.Resume resume when time.IsPausedScale():
                SpeedPatches.ChangeSpeed(time, resume.Level);
                break;
        }
    }

    /// <summary>
    /// The refusal flag is taken every pass. While an expedition is being finished and the game is
    /// paused, the machine can resume at the last running level so the trip home runs.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateExpeditionFinish(GameTimeManager time, bool isLeavingExpedition)
    {
        FinishSnapshot seen = new(isLeavingExpedition, time.IsPausedScale(), SpeedPatches.LastRunningLevel,
            SpeedPatches.TakePauseRefused());
        FinishStep step = ExpeditionFinish.Next(_finish, seen);
        if (step.ResumeAt is { } level)
        {
            SpeedPatches.ChangeSpeed(time, level);
            LogFileOnly?.Invoke(
                $"expedition: being finished while paused, resumed at speed level {level} so the trip home can run");
        }

        if (step.TellsOfRefusal)
        {
            LogFileOnly?.Invoke("expedition: pause ignored until the trip home finishes");
        }

        _finish = step.State;
    }

    /// <summary>
    /// The wording depends only on whether the countdown is over. The level is the one just
    /// resumed.
    /// </summary>
    private static string Resumed(string who, GameTimer timer, int level)
    {
        return timer == GameTimer.CountdownOver
            ? $"{who}: preparations are complete, resumed at speed level {level} so the disaster can start"
            : $"{who}: the game left the timers this pauses under, resumed at speed level {level}";
    }

    /// <summary>
    /// The countdown-over case is tested before the leaving-expedition case, so a resume that meets
    /// both is logged as the disaster starting. Released-from-frozen is logged only when no command
    /// was given.
    /// </summary>
    private static void LogIdle(IdlePause from, IdleStep step, IdleSnapshot seen, GameTimer timer)
    {
        string? line = step.Command switch
        {
            IdleCommand.Pause => "idle: paused the game",
            IdleCommand.Resume resume when timer == GameTimer.CountdownOver => Resumed("idle", timer, resume.Level),
            IdleCommand.Resume resume when seen.IsLeavingExpedition =>
                $"idle: the expedition is being finished, resumed at speed level {resume.Level} so the trip home can run",
            IdleCommand.Resume resume => $"idle: order given, resumed at speed level {resume.Level}",
            _ when from is IdlePause.Frozen && step.State is IdlePause.Released =>
                "idle: time was resumed while idle, it runs until the next order",
            _ => null,
        };
        if (line != null)
        {
            LogFileOnly?.Invoke(line);
        }
    }

    /// <summary>
    /// Re-applies a held slow or fast gear whenever the game's scale has drifted from it. A slow
    /// hold wins over a fast one. Nothing is done while paused, fast-forwarding or under the game's
    /// hold boost. For example, with held 0.5 and scale 1.0 the difference 0.5 exceeds 0.001, so
    /// 0.5 is held again. The speed is healed on every such check, while the log line is limited to
    /// once a minute.
    /// </summary>
    [HideFromIl2Cpp]
    private void KeepGearSpeedHeld(GameTimeManager time, bool isPaused, float now)
    {
        if (isPaused || IsFastForwarding(time) || time.IsHoldBoostActive())
        {
            return;
        }

        float? slow = SpeedPatches.HeldSlowSpeed(time);
        if ((slow ?? SpeedPatches.HeldFastSpeed(time)) is not { } held)
        {
            return;
        }

        if (Math.Abs(time.BattleTimeScale - held) <= SpeedTolerance)
        {
            return;
        }

        if (now >= _nextHealLogAt)
        {
            _nextHealLogAt = now + RepeatLogSeconds;
            Log(
                $"{(slow.HasValue ? "slow" : "fast")} button: game speed was {time.BattleTimeScale:0.###}x, putting {SlowGear.Label(held)} back (logged at most once a minute)");
        }

        GameClock.HoldSpeed(time, held);
    }

    /// <summary>
    /// Builds every HUD view from the current state and hands it to the page, which receives the
    /// refresh and poll flags and the watcher generation.
    /// </summary>
    [HideFromIl2Cpp]
    private void SyncPage(GameTimeManager time, GameTimer timer, bool isRefreshDue, bool isPollDue)
    {
        int generation = Watch?.Generation ?? 0;
        bool isPaused = time.IsPausedScale();
        bool isChinese = _isChinese;
        float? slow = SpeedPatches.HeldSlowSpeed(time);
        string slowText = slow is { } slowScale ? SlowGear.Label(slowScale) : "";
        // Buttons are null while hidden, and the badge and chip then fall back to the home page.
        SpeedButtonsView? buttons = AreSpeedButtonsShown(timer)
            ? SpeedButtons.View(timer, isPaused, time.GetSpeedLevel(), slowText, isChinese)
            : null;
        Alert? heldAlert = _alert is AlertPause.Holding holding ? holding.Reason : null;
        // The away badge wins. The pause badge, which reflects idle freeze, key pause and any held
        // alert, is used only when the away badge gives nothing.
        string badge = AwayPause.Badge(_away, Settings.Badges, isPaused, isChinese)
                       ?? PauseBadge.Text(Settings.Badges, isPaused, _idle is IdlePause.Frozen, SpeedPatches.IsPausedByKey,
                           heldAlert, isChinese);
        Page?.SyncSpeedButtons(buttons, isRefreshDue, isPollDue, generation);
        Page?.SyncBadge(badge, buttons?.Page ?? HudPage.Home, isRefreshDue, generation);
        // While the game's own speed key is held, the chip shows that key's boosted speed.
        // Otherwise it shows any held fast gear.
        float? fast = SpeedChip.HoldKeyFast(SpeedPatches.IsHoldingGameKey(time), time.ChapterSpeedUp2,
            SpeedPatches.HoldKeyMultiple) ?? SpeedPatches.HeldFastSpeed(time);
        Page?.SyncSpeedChip(SpeedChip.View(isPaused, slow, fast), buttons?.Page ?? HudPage.Home, isRefreshDue, generation);
        Page?.SyncPauseOverlay(Settings.PauseOverlayCss, isRefreshDue, generation);
        Page?.Sync(slowText, isRefreshDue, generation, Watch?.SlowText);
    }

    /// <summary>
    /// Blanks every HUD view, the keys page and the wait page. It still takes the page refresh
    /// throttle, so hiding follows the same 0.5 s cadence.
    /// </summary>
    [HideFromIl2Cpp]
    private void HidePage(float now)
    {
        bool isRefreshDue = TakePageRefresh(now);
        int generation = Watch?.Generation ?? 0;
        Page?.SyncSpeedButtons(null, isRefreshDue, false, generation);
        Page?.SyncBadge("", HudPage.Home, isRefreshDue, generation);
        Page?.SyncSpeedChip(null, HudPage.Home, isRefreshDue, generation);
        Page?.SyncPauseOverlay("", isRefreshDue, generation);
        HideKeysPage(now, isRefreshDue);
        HideWaitPage(isRefreshDue);
    }

    /// <summary>
    /// Example: at now 10.0 it returns true and moves the next refresh to 10.5. At 10.3 it returns
    /// false, and at 10.5 it returns true again.
    /// </summary>
    [HideFromIl2Cpp]
    private bool TakePageRefresh(float now)
    {
        if (now < _nextPageAt)
        {
            return false;
        }

        _nextPageAt = now + PageSeconds;
        return true;
    }

    /// <summary>
    /// Works like TakePageRefresh but on the 0.2 s poll interval and its own timer.
    /// </summary>
    [HideFromIl2Cpp]
    private bool TakePoll(float now)
    {
        if (now < _nextPollAt)
        {
            return false;
        }

        _nextPollAt = now + PollSeconds;
        return true;
    }

    /// <summary>
    /// A count above one is logged at most once a minute. An exact count of one is logged once for
    /// the component's lifetime. Zero, meaning no speed change this check, logs nothing.
    /// </summary>
    [HideFromIl2Cpp]
    private void ReportFanOut(float now)
    {
        int reached = SpeedPatches.TakeLargestFanOut();
        if (reached > 1 && now >= _nextFanOutLogAt)
        {
            _nextFanOutLogAt = now + RepeatLogSeconds;
            Log(
                $"speed change reached {reached} time managers in one frame (expected 1): leftover game worlds are answering events (logged at most once a minute)");
            return;
        }

        if (reached == 1 && !_isSingleWorldLogged)
        {
            _isSingleWorldLogged = true;
            Log("speed change reached 1 time manager, as it should");
        }
    }

    /// <summary>
    /// Hands back any pause this component holds: the idle freeze, the wake pause and the away
    /// hold. Each resumes only if the game is currently paused. Waits are forgotten, which restores
    /// their pre-wait speed. Then the main watches are reset and the page is hidden, with errors
    /// from the hiding swallowed.
    /// </summary>
    [HideFromIl2Cpp]
    private void RecoverFromFailure(Exception ex, float now)
    {
        if (_idle is IdlePause.Frozen frozen)
        {
            TryResume(time => SpeedPatches.ChangeSpeed(time, frozen.ResumeLevel));
        }

        if (_sleep is SleepWatch.WakePaused wake)
        {
            TryResume(time => SpeedPatches.ChangeSpeed(time, wake.ResumeAt));
        }

        ForgetWaits();
        _idle = IdlePause.Start;
        _sleep = SleepWatch.Start;
        _alert = AlertPause.Start;
        RecoverExtraWatches();
        _failures++;
        TryHidePage(now);
        // The count is incremented before this test, so the first three failures are logged as 1,
        // 2 and 3 of 3.
        if (_failures <= MaxLoggedFailures)
        {
            Log($"clock check failed (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }

    /// <summary>
    /// Used only during recovery. An exception here is swallowed so that recovery itself cannot
    /// throw into Unity's update loop.
    /// </summary>
    [HideFromIl2Cpp]
    private void TryHidePage(float now)
    {
        try
        {
            HidePage(now);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Looks the manager up again instead of reusing one from the failed pass. It calls resume only
    /// while the game is paused and swallows any error, so one failed resume does not stop the rest
    /// of recovery.
    /// </summary>
    private static void TryResume(Action<GameTimeManager> resume)
    {
        try
        {
            GameTimeManager? time = GameClock.Find();
            if (time != null && time.IsPausedScale())
            {
                resume(time);
            }
        }
        catch (Exception)
        {
        }
    }

    private static bool IsFastForwarding(GameTimeManager time)
    {
        // A non-negative value is treated as an active fast-forward. Any negative value means none
        // is running.
        return time.TempSpeedUpBeforeScale >= 0f;
    }

    /// <summary>
    /// Watches for the window going to the background and for watched menus opening. When every
    /// away option is off and nothing is held, it only re-bases the machine job counter, so jobs
    /// started meanwhile do not count once an option is switched on.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateAwayPause(GameTimeManager time, GameTimer timer, bool isLeavingExpedition, bool wasChangedByHand, float elapsed)
    {
        AwaySettings settings = Away;
        if (!settings.IsAnyOn && _away is AwayPause.Watching)
        {
            _machineJobsSeen = MachineJobs.Started;
            return;
        }

        bool isPaused = time.IsPausedScale();
        AwayReason? reason = settings.Reason(!Application.isFocused, settings.IsAnyMenuOn && IsWatchedMenuOpen(settings));
        bool canPause = AlertPause.CanPause(timer, IsFastForwarding(time), isLeavingExpedition, false);
        // Working, new menu work and new machine jobs only matter while the reason is a menu. Both
        // Take calls still run every pass so their baselines stay current.
        bool isWorking = reason == AwayReason.Menu && IsWorking(time);
        bool hasNewMenuWork = TakeNewMenuWork(reason == AwayReason.Menu);
        bool hasNewMachineJob = TakeNewMachineJob(reason == AwayReason.Menu);
        AwaySnapshot snapshot = new(reason, canPause, isPaused, SpeedPatches.CurrentSpeed(time, isPaused), wasChangedByHand,
            isWorking, hasNewMenuWork, elapsed, hasNewMachineJob);
        AwayPause before = _away;
        AwayStep step = AwayPause.Next(before, snapshot);
        // The holding state is stored before pausing, the same order the idle and sleep paths use.
        if (step.IsPausing)
        {
            _away = step.State;
            SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
        }

        // The resume applies only while the game is still paused, so a speed the player chose
        // while away is kept.
        if (step.ResumeAt is { } back && time.IsPausedScale())
        {
            SpeedPatches.ChangeSpeed(time, back);
        }

        _away = step.State;
        LogAway(before, step);
    }

    /// <summary>
    /// The leading role being busy or any bench crafting both count as work.
    /// </summary>
    private static bool IsWorking(GameTimeManager time)
    {
        return time.IsLeadingRoleBusy() || Workbench.IsAnyCrafting();
    }

    /// <summary>
    /// The first case must stay ahead of the general Holding case. A return from RunningOrder to a
    /// menu hold means the work begun in the menu has finished, and logs as that.
    /// </summary>
    [HideFromIl2Cpp]
    private void LogAway(AwayPause from, AwayStep step)
    {
        string? line = (from, step.State) switch
        {
            (AwayPause.RunningOrder, AwayPause.Holding { Reason: AwayReason.Menu }) when step.IsPausing =>
                "away: the work started in the menu is done, paused the game again",
            (_, AwayPause.Holding holding) when step.IsPausing =>
                $"away: {Describe(holding.Reason)}, paused the game; coming back resumes {Describe(holding.ResumeAt)}",
            (AwayPause.Holding held, AwayPause.RunningOrder) when step.ResumeAt is { } back =>
                $"away: order or craft started in a menu, resumed {Describe(held.ResumeAt)} until it is done",
            (AwayPause.Holding held, _) when step.ResumeAt is { } back =>
                $"away: back, resumed {Describe(held.ResumeAt)}",
            (AwayPause.Holding, AwayPause.Released or AwayPause.Watching) => "away: speed changed while away, it is kept",
            _ => null,
        };
        if (line != null)
        {
            LogFileOnly?.Invoke(line);
        }
    }

    /// <summary>
    /// Only Background and Menu have descriptions. Any other reason throws.
    /// </summary>
    private static string Describe(AwayReason reason) => reason switch
    {
        AwayReason.Background => "the game window went to the background",
        AwayReason.Menu => "a menu opened",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "an away reason with no description"),
    };

    /// <summary>
    /// Reports new work only when two consecutive readings were both taken inside a menu. For
    /// example, entering a menu stores a baseline and returns false. A later pass whose reading
    /// shows a new player order returns whatever MenuWork.HasNew reports. Leaving the menu clears
    /// the baseline.
    /// </summary>
    [HideFromIl2Cpp]
    private bool TakeNewMenuWork(bool isInMenu)
    {
        MenuWork? before = _menuWork;
        _menuWork = isInMenu ? ReadMenuWork() : null;
        return before is { } seenBefore && _menuWork is { } seenNow && MenuWork.HasNew(seenBefore, seenNow);
    }

    /// <summary>
    /// Compares the job counter with its last value and always re-bases it. Example: baseline 4,
    /// counter 5 while in a menu returns true and stores 5. The same change outside a menu returns
    /// false and still stores 5.
    /// </summary>
    [HideFromIl2Cpp]
    private bool TakeNewMachineJob(bool isInMenu)
    {
        int started = MachineJobs.Started;
        bool hasNew = isInMenu && started != _machineJobsSeen;
        _machineJobsSeen = started;
        return hasNew;
    }

    /// <summary>
    /// Benches are read only when the orders were read. A null from either part makes the whole
    /// reading null, and TakeNewMenuWork treats that like leaving the menu.
    /// </summary>
    private static MenuWork? ReadMenuWork()
    {
        HashSet<long>? orders = ReadPlayerOrders();
        HashSet<long>? crafting = orders == null ? null : Workbench.CraftingBenches();
        return orders == null || crafting == null ? null : new MenuWork(orders, crafting);
    }

    /// <summary>
    /// Collects the list ids of the leading role's parent actions whose source is the player. It
    /// returns null when the world, role or list is missing. Any exception is also reported as
    /// null, meaning no reading, rather than an empty set.
    /// </summary>
    private static HashSet<long>? ReadPlayerOrders()
    {
        try
        {
            BattleLogicWorld? world = BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;
            LeadingRole? role = world?._AgentManager?.GetLeadingRole();
            Il2CppSystem.Collections.Generic.List<ParentAction>? list = role == null
                ? null
                : world!._ActionManager?.GetActionSource(role.InstanceId)?.ParentList;
            if (list == null)
            {
                return null;
            }

            HashSet<long> playerListIds = [];
            for (int i = 0; i < list.Count; i++)
            {
                ParentAction? parent = list[i];
                if (parent != null && parent.SourceType == ActionSourceType.Player)
                {
                    playerListIds.Add(parent.ListId);
                }
            }

            return playerListIds;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Without a UI system no menu counts as open. The menus are tested in order and stop at the
    /// first open one, and each check runs only if its setting is on.
    /// </summary>
    private static bool IsWatchedMenuOpen(AwaySettings settings)
    {
        ReduxUISystem? ui = ReduxUISystem.IsInstanceCreated ? ReduxUISystem.Instance : null;
        if (ui == null)
        {
            return false;
        }

        if (settings.IsBagOn && ui.IsUIActive(_backpackUiType ??= Il2CppType.Of<WebUI_BackpackUI>()))
        {
            return true;
        }

        if (settings.IsWorkbenchOn && Workbench.IsOpen())
        {
            return true;
        }

        if (settings.IsPhoneOn && ui.IsUIActive(_phoneUiType ??= Il2CppType.Of<WebUI_PhoneSMS>()))
        {
            return true;
        }

        if (settings.IsTradeOn && ui.IsUIActive(_tradeUiType ??= Il2CppType.Of<WebUI_TradeUI>()))
        {
            return true;
        }

        // The list of other menu types is built once and then reused.
        return settings.IsOtherMenusOn && GameFreeze.IsAnyActive(ui, _otherMenuTypes ??= GameFreeze.OtherMenus());
    }

    /// <summary>
    /// Slows the game when the order queue runs out and puts the speed back on the next order.
    /// Switching the feature off resets the machine, so no restore is pending afterwards.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateQueueSlow(GameTimeManager time, GameTimer timer, bool isAsleep, bool isLeavingExpedition,
        float elapsed, bool wasChangedByHand)
    {
        QueueSlowSettings settings = QueueSlowing;
        if (!settings.IsOn)
        {
            _queueSlow = QueueSlow.Start;
            return;
        }

        bool isPaused = time.IsPausedScale();
        // Uses the alert pause gate, with the game's held speed key added as a blocker.
        bool canSlow = AlertPause.CanPause(timer, IsFastForwarding(time) | isAsleep, isLeavingExpedition, SpeedPatches.IsHoldingGameKey(time));
        QueueSlowSnapshot snapshot = new(canSlow, isPaused, time.IsLeadingRoleBusy(), SpeedPatches.CurrentSpeed(time, isPaused), elapsed, wasChangedByHand);
        QueueSlowStep step = QueueSlow.Next(_queueSlow, snapshot, settings.TargetSpeed);
        _queueSlow = step.State;
        if (step.SlowTo is { } slower)
        {
            SpeedPatches.ChangeSpeed(time, slower);
            LogFileOnly?.Invoke(
                $"queue: ran out, slowed from {Describe(snapshot.Running)} to {Describe(slower)}; the next order puts it back");
        }

        if (step.RestoreTo is not { } back)
        {
            return;
        }

        // A restore that lands while paused becomes the resume speed instead of un-pausing the
        // game.
        if (time.IsPausedScale())
        {
            SpeedPatches.SetResumeSpeed(back);
        }
        else
        {
            SpeedPatches.ChangeSpeed(time, back);
        }

        LogFileOnly?.Invoke($"queue: order given, put back {Describe(back)}");
    }

    /// <summary>
    /// Descriptions for the extra alerts. Any alert not listed here or in Describe throws.
    /// </summary>
    private static string DescribeMore(Alert alert) => alert switch
    {
        Alert.HouseHit => "zombies damaged the house in this wave",
        Alert.TrapHit => "zombies damaged a trap in this wave",
        Alert.PowerOut => "the power went out",
        Alert.LowSatiety => "satiety fell low",
        Alert.LowMorale => "morale fell low",
        Alert.LowStamina => "stamina fell low",
        Alert.LowHealth => "fitness fell low",
        Alert.LowVitality => "life fell low",
        Alert.Sick => "the character fell ill",
        Alert.PhoneMessage => "a phone message came in",
        Alert.TradeMessage => "a trade message came in",
        Alert.PlantRipe => "a crop ripened",
        Alert.Dusk => "evening came",
        Alert.Dawn => "morning came",
        _ => throw new ArgumentOutOfRangeException(nameof(alert), alert, "an alert with no description"),
    };

    /// <summary>
    /// Resumes a held away pause only if the game is still paused, then resets all extra watches.
    /// </summary>
    [HideFromIl2Cpp]
    private void RecoverExtraWatches()
    {
        if (_away is AwayPause.Holding holding)
        {
            TryResume(time => SpeedPatches.ChangeSpeed(time, holding.ResumeAt));
        }

        ForgetExtraWatches();
    }

    /// <summary>
    /// Handles hold keys, custom speed presses and the speed wheel. Changes by others, custom
    /// presses and wheel steps are taken on every pass, before the early return. A custom speed
    /// already in force is stepped here, so a pause or another change can end or suspend it.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateSpeedKeys(GameTimeManager time, GameTimer timer, bool isLeavingExpedition)
    {
        KeysSettings keys = SpeedPatches.KeySettings;
        float now = Time.unscaledTime;
        bool wasChangedByOthers = SpeedPatches.TakeChangedByOthers();
        float? customPressed = SpeedPatches.TakeCustomSpeedPressed();
        int wheelSteps = SpeedKeysPage?.TakeWheelSteps() ?? 0;
        bool isPaused = time.IsPausedScale();
        if (_custom is not CustomHold.None)
        {
            _custom = CustomHold.Next(_custom, isPaused, time.GetSpeedLevel(), wasChangedByOthers);
        }

        bool isFastDown = SpeedPatches.IsHoldKeyDown(HoldKind.Fast, now);
        bool isSlowDown = IsSlowHoldDown(now);
        bool isGameKeyHeld = SpeedPatches.IsGameKeyHeldFromPause;
        // Nothing is held and no input is waiting, so the hold machine is not stepped.
        if (_hold is HoldKeys.Idle && !isFastDown && !isSlowDown && !isGameKeyHeld && !customPressed.HasValue && wheelSteps == 0)
        {
            return;
        }

        // Hold starts, custom presses and the wheel are refused while waiting is not over, during
        // an expedition finish, fast-forward, the game's hold boost, or sleep.
        bool canChange = GameTimers.IsPausable(timer) && !isLeavingExpedition && !IsFastForwarding(time)
                         && !time.IsHoldBoostActive() && !GameClock.IsLeadingRoleAsleep();
        UpdateHold(time, new HoldSnapshot(isFastDown, isSlowDown, canChange, wasChangedByOthers,
            new HeldFrom(isPaused, SpeedPatches.IsPausedByKey, SpeedPatches.CurrentTarget(time, isPaused, _custom)),
            isGameKeyHeld));
        // While a hold is in force, idle is marked released so it does not freeze time, and custom
        // presses and wheel steps from this pass are not applied.
        if (_hold is HoldKeys.Holding)
        {
            _idle = new IdlePause.Released();
            return;
        }

        if (!canChange)
        {
            return;
        }

        if (customPressed is { } scale)
        {
            PressCustomSpeed(time, scale);
        }

        // The wheel acts only while the game runs, so steps read while paused are not applied.
        if (wheelSteps != 0 && keys.IsWheelOn && !time.IsPausedScale())
        {
            TurnWheel(time, keys, wheelSteps);
        }
    }

    /// <summary>
    /// The slow hold key counts as down only when a slowest target exists. With an empty slow speed
    /// list the key does nothing, and that is logged once.
    /// </summary>
    [HideFromIl2Cpp]
    private bool IsSlowHoldDown(float now)
    {
        if (!SpeedPatches.IsHoldKeyDown(HoldKind.Slow, now))
        {
            return false;
        }

        if (SpeedPatches.SlowestTarget != null)
        {
            return true;
        }

        if (!_hasLoggedNoSlowSpeeds)
        {
            _hasLoggedNoSlowSpeeds = true;
            Log("hold keys: HoldSlowKey holds the slowest of SlowSpeeds, which is empty, so the key does nothing (logged once)");
        }

        return false;
    }

    /// <summary>
    /// Records the idle state at the moment a hold starts from rest, so releasing the hold can
    /// restore a frozen or released idle state.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateHold(GameTimeManager time, HoldSnapshot seen)
    {
        bool wasIdle = _hold is HoldKeys.Idle;
        HoldStep step = HoldKeys.Next(_hold, seen);
        if (wasIdle && step.Command is HoldCommand.Start)
        {
            _idleBeforeHold = _idle;
        }

        _hold = step.State;
        CarryHold(time, step.Command);
    }

    /// <summary>
    /// A release returns to the speed in force before the hold. If the game had been paused, it
    /// pauses again with that speed stored as the resume target, and the custom hold is suspended
    /// instead of held.
    /// </summary>
    [HideFromIl2Cpp]
    private void CarryHold(GameTimeManager time, HoldCommand command)
    {
        switch (command)
        {
            case HoldCommand.Start start:
                StartHold(time, start.Kind);
                break;
            case HoldCommand.Release release when release.From.WasPaused:
                SpeedPatches.PauseForKeys(time, release.From.WasPausedByKey);
                SpeedPatches.SetResumeTarget(time, release.From.Running);
                _custom = CustomAfterHold(time, release.From.Running, true);
                _idle = IdleAfterHold();
                LogFileOnly?.Invoke("hold keys: let go, paused the game again; play or the pause key resumes "
                                    + SpeedTargets.Describe(release.From.Running));
                break;
            case HoldCommand.Release release:
                SpeedPatches.ApplyTarget(time, release.From.Running);
                _custom = CustomAfterHold(time, release.From.Running, false);
                _idle = IdleAfterHold();
                LogFileOnly?.Invoke("hold keys: let go, put back " + SpeedTargets.Describe(release.From.Running));
                break;
            case HoldCommand.Cancel cancel:
                CancelHold(time, cancel.From);
                break;
        }
    }

    /// <summary>
    /// The Fast kind maps to the fastest target, GameKey to the game key's target, and every other
    /// kind to the slowest target. With no target the hold state still advances, but the speed is
    /// left alone. Starting a hold resets the custom hold so custom healing does not fight it.
    /// </summary>
    [HideFromIl2Cpp]
    private void StartHold(GameTimeManager time, HoldKind kind)
    {
        SpeedTarget? target = kind switch
        {
            HoldKind.Fast => SpeedPatches.FastestTarget,
            HoldKind.GameKey => SpeedPatches.GameKeyTarget(time),
            _ => SpeedPatches.SlowestTarget,
        };
        if (target is null)
        {
            return;
        }

        SpeedPatches.ApplyTarget(time, target);
        _custom = CustomHold.Start;
        LogFileOnly?.Invoke("hold keys: holding " + SpeedTargets.Describe(target));
    }

    /// <summary>
    /// If the game was paused during the hold, the pre-hold speed becomes the resume target. In
    /// every case idle goes back to its start state rather than the one saved before the hold.
    /// </summary>
    [HideFromIl2Cpp]
    private void CancelHold(GameTimeManager time, HeldFrom from)
    {
        bool isPaused = time.IsPausedScale();
        if (isPaused)
        {
            SpeedPatches.SetResumeTarget(time, from.Running);
            _custom = CustomAfterHold(time, from.Running, true);
        }

        _idle = IdlePause.Start;
        LogFileOnly?.Invoke(isPaused
            ? "hold keys: the game was paused during the hold; play or the pause key resumes " + SpeedTargets.Describe(from.Running)
            : "hold keys: the speed was changed during the hold, it is kept until every hold key is let go");
    }

    /// <summary>
    /// Only a custom target keeps a custom hold. It is Suspended while paused and Held while
    /// running, together with the level SpeedPatches reports for that scale. Every other target
    /// clears the custom hold.
    /// </summary>
    private static CustomHold CustomAfterHold(GameTimeManager time, SpeedTarget running, bool isPaused)
    {
        if (running is not SpeedTarget.Custom custom)
        {
            return CustomHold.Start;
        }

        int level = SpeedPatches.CustomLevel(time, custom.Scale);
        return isPaused
            ? new CustomHold.Suspended(custom.Scale, level)
            : new CustomHold.Held(custom.Scale, level);
    }

    /// <summary>
    /// Only a frozen or released idle state is restored after a hold. Every other state starts
    /// watching afresh.
    /// </summary>
    [HideFromIl2Cpp]
    private IdlePause IdleAfterHold()
    {
        return _idleBeforeHold is IdlePause.Frozen or IdlePause.Released ? _idleBeforeHold : IdlePause.Start;
    }

    /// <summary>
    /// Applies the custom scale and then holds it, so KeepCustomSpeedHeld re-applies it if the game
    /// drifts away.
    /// </summary>
    [HideFromIl2Cpp]
    private void PressCustomSpeed(GameTimeManager time, float scale)
    {
        SpeedPatches.ApplyTarget(time, new SpeedTarget.Custom(scale));
        _custom = new CustomHold.Held(scale, SpeedPatches.CustomLevel(time, scale));
        LogFileOnly?.Invoke("speed keys: " + SpeedTargets.Describe(new SpeedTarget.Custom(scale)));
    }

    /// <summary>
    /// Walks the speed ladder, built from the custom speeds, by the wheel's steps from the current
    /// scale. No step found means no change.
    /// </summary>
    [HideFromIl2Cpp]
    private void TurnWheel(GameTimeManager time, KeysSettings keys, int steps)
    {
        if (SpeedLadder.Walk(SpeedPatches.Ladder(time, keys.CustomSpeeds), time.BattleTimeScale, steps) is not { } step)
        {
            return;
        }

        SpeedPatches.ApplyTarget(time, step.Target);
        _custom = CustomAfterHold(time, step.Target, false);
        LogFileOnly?.Invoke("speed wheel: " + SpeedTargets.Describe(step.Target));
    }

    /// <summary>
    /// Re-applies a held custom scale after drift, the same way KeepGearSpeedHeld does for gears.
    /// Nothing is done while paused, fast-forwarding or under the hold boost, and the log line is
    /// limited to once a minute.
    /// </summary>
    [HideFromIl2Cpp]
    private void KeepCustomSpeedHeld(GameTimeManager time, bool isPaused)
    {
        if (isPaused || CustomHold.HeldScale(_custom) is not { } scale)
        {
            return;
        }

        if (Math.Abs(time.BattleTimeScale - scale) <= SpeedTolerance || IsFastForwarding(time) || time.IsHoldBoostActive())
        {
            return;
        }

        float now = Time.unscaledTime;
        if (now >= _nextCustomHealLogAt)
        {
            _nextCustomHealLogAt = now + RepeatLogSeconds;
            Log(
                $"custom speed: game speed was {time.BattleTimeScale:0.###}x, putting {SlowGear.Label(scale)} back (logged at most once a minute)");
        }

        GameClock.HoldSpeed(time, scale);
    }

    /// <summary>
    /// The wheel is synced on every pass with the poll flag. The order-finish and countdown texts
    /// are only rebuilt when the keys page's own throttle is due, and are then pushed as a refresh.
    /// </summary>
    [HideFromIl2Cpp]
    private void SyncKeysPage(GameTimeManager time, GameTimer timer, float now, bool isPollDue)
    {
        KeysSettings keys = SpeedPatches.KeySettings;
        int generation = Watch?.Generation ?? 0;
        SpeedKeysPage?.SyncWheel(keys.IsWheelOn, isPollDue, generation);
        if (!TakeKeysPageRefresh(now))
        {
            return;
        }

        bool isChinese = _isChinese;
        string orderFinish = "";
        string countdown = "";
        // Both texts stay empty unless the timer is the day clock and a total clock reading
        // exists.
        if (timer == GameTimer.DayClock && CountdownSignals.TotalSeconds(time) is { } clock)
        {
            if (keys.IsOrderFinishOn)
            {
                orderFinish = OrderFinish.Label(clock, CountdownSignals.OrderSecondsLeft(), isChinese);
            }

            countdown = CountdownText(keys.Countdowns, clock, isChinese);
        }

        SpeedKeysPage?.SyncOrderFinish(orderFinish, true, generation);
        SpeedKeysPage?.SyncCountdown(countdown, true, generation);
    }

    /// <summary>
    /// Returns an empty string when both countdowns are off. Otherwise a countdown that is switched
    /// off is passed to Countdowns.Text as null.
    /// </summary>
    private static string CountdownText(CountdownSettings settings, long clock, bool isChinese)
    {
        if (!settings.IsNightOn && !settings.IsWaveOn)
        {
            return "";
        }

        int? night = settings.IsNightOn ? Countdowns.NightIn(clock) : null;
        int? wave = settings.IsWaveOn
            ? Countdowns.WaveIn(clock, CountdownSignals.WaveHours(), CountdownSignals.LureSecondsLeft(clock))
            : null;
        return Countdowns.Text(night, wave, settings, isChinese);
    }

    /// <summary>
    /// Hides the wheel at the HUD refresh pace and blanks the two texts at the keys page's own
    /// pace.
    /// </summary>
    [HideFromIl2Cpp]
    private void HideKeysPage(float now, bool isRefreshDue)
    {
        int generation = Watch?.Generation ?? 0;
        SpeedKeysPage?.SyncWheel(false, isRefreshDue, generation);
        if (!TakeKeysPageRefresh(now))
        {
            return;
        }

        SpeedKeysPage?.SyncOrderFinish("", true, generation);
        SpeedKeysPage?.SyncCountdown("", true, generation);
    }

    /// <summary>
    /// A separate timer from _nextPageAt means the HUD page taking its refresh never uses up this
    /// page's refresh.
    /// </summary>
    [HideFromIl2Cpp]
    private bool TakeKeysPageRefresh(float now)
    {
        if (now < _nextKeysPageAt)
        {
            return false;
        }

        _nextKeysPageAt = now + PageSeconds;
        return true;
    }

    /// <summary>
    /// Clears the hold, the custom hold and the saved pre-hold idle state, so a new world never
    /// resumes one from the previous world.
    /// </summary>
    [HideFromIl2Cpp]
    private void ForgetSpeedKeysOnNewWorld()
    {
        _hold = HoldKeys.Start;
        _custom = CustomHold.Start;
        _idleBeforeHold = IdlePause.Start;
    }

    /// <summary>
    /// Runs the wait features in order: new-world reset, start pause, clock reading, then the
    /// active wait, menu clicks, alarm, sleep-until and the wait page. All of them share one
    /// reading and one brew time from this pass.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateWaits(GameTimeManager time, GameTimer timer, bool isAsleep, bool isLeavingExpedition,
        bool wasChangedByHand, float elapsed, float now)
    {
        ForgetWaitsOnNewWorld(time);
        UpdateStartPause(time, timer);
        ClockReading? reading = GameWait.Read(time, timer);
        // The brew time is read while the wait button is on, or while a brew wait is running even
        // with the button off.
        bool isBrewWatched = WaitConfig.IsWaitButtonOn
                             || _wait is WaitUntil.Waiting { Goal: WaitGoal.At { Kind: WaitKind.Brew } };
        long? brewDoneAt = GameWait.BrewDoneAt(timer, now, isBrewWatched);
        bool canStartWait = !isAsleep && !IsFastForwarding(time) && !isLeavingExpedition;
        UpdateWait(time, timer, reading, brewDoneAt, isAsleep, wasChangedByHand, elapsed);
        PressWaitMenu(time, timer, reading, brewDoneAt, canStartWait);
        UpdateAlarm(time, timer, reading, canStartWait);
        UpdateSleepUntil(time, isAsleep, reading);
        SyncWaitPage(time, timer, reading, brewDoneAt, canStartWait, now);
    }

    /// <summary>
    /// On a new pointer, waits and sleep-until start over. The alarm machine decides what survives
    /// via ForNewWorld. The start pause is armed only if GameWait reports this world as entered.
    /// </summary>
    [HideFromIl2Cpp]
    private void ForgetWaitsOnNewWorld(GameTimeManager time)
    {
        if (time.Pointer == _waitWorld)
        {
            return;
        }

        _waitWorld = time.Pointer;
        _wait = WaitUntil.Start;
        _alarm = AlarmClock.ForNewWorld(_alarm);
        _sleepUntil = SleepUntil.Start;
        _wasAlertHolding = false;
        _startPause = GameWait.TakeEntered(time.Pointer) ? StartPause.Entered : StartPause.Done;
    }

    /// <summary>
    /// Steps the start-pause machine. When it asks for a pause and the game is running, the current
    /// speed is stored as the resume speed before pausing, so play brings it back.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateStartPause(GameTimeManager time, GameTimer timer)
    {
        StartStep step = StartPause.Next(_startPause,
            new StartSnapshot(WaitConfig.IsStartPausedOn, timer, SpeedPatches.IsNormalMode));
        _startPause = step.State;
        if (!step.ShouldPause || time.IsPausedScale())
        {
            return;
        }

        GameSpeed running = SpeedPatches.CurrentSpeed(time, false);
        SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
        SpeedPatches.SetResumeSpeed(running);
        LogFileOnly?.Invoke("start paused: the save started paused; play or the pause key resumes " + Describe(running));
    }

    /// <summary>
    /// A running wait follows the brew time only when a clock reading exists. After the step, any
    /// wait still running marks idle as released, so idle freezing does not cut into it.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateWait(GameTimeManager time, GameTimer timer, ClockReading? reading, long? brewDoneAt, bool isAsleep,
        bool wasChangedByHand, float elapsed)
    {
        if (reading is { } clock)
        {
            _wait = WaitUntil.FollowBrew(_wait, brewDoneAt, clock);
        }

        // The queue counts as busy only for a wait whose goal is the queue finishing.
        bool isQueueBusy = _wait is WaitUntil.Waiting { Goal: WaitGoal.QueueDone } && time.IsLeadingRoleBusy();
        WaitSnapshot seen = new(timer, reading, time.IsPausedScale(), wasChangedByHand, isQueueBusy, isAsleep,
            _sleep is SleepWatch.Asleep, IsFastForwarding(time), elapsed, _away is AwayPause.Holding);
        WaitUntil before = _wait;
        WaitStep step = WaitUntil.Next(before, seen);
        _wait = step.State;
        CarryWait(time, step.Command);
        LogWait(before, step);
        if (WaitUntil.IsWaiting(_wait))
        {
            _idle = new IdlePause.Released();
        }
    }

    /// <summary>
    /// Turns wait commands into speed calls. Arrive pauses if needed and stores the pre-wait speed
    /// for resume. Restore changes the speed while running and sets the resume speed while paused.
    /// HandToSleep passes the pre-wait speed into the sleep state, so waking puts it back, and does
    /// this only while that state is asleep.
    /// </summary>
    [HideFromIl2Cpp]
    private void CarryWait(GameTimeManager time, WaitCommand command)
    {
        switch (command)
        {
            case WaitCommand.FastForward forward:
                SpeedPatches.ChangeSpeed(time, forward.Speed);
                break;
            case WaitCommand.Arrive arrive:
                if (!time.IsPausedScale())
                {
                    SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
                }

                SpeedPatches.SetResumeSpeed(arrive.Before);
                break;
            case WaitCommand.ResumeTo resume:
                SpeedPatches.SetResumeSpeed(resume.Before);
                break;
            case WaitCommand.Restore restore:
                if (time.IsPausedScale())
                {
                    SpeedPatches.SetResumeSpeed(restore.Before);
                }
                else
                {
                    SpeedPatches.ChangeSpeed(time, restore.Before);
                }

                break;
            case WaitCommand.HandToSleep hand when _sleep is SleepWatch.Asleep asleep:
                _sleep = asleep with { Before = hand.Before };
                break;
        }
    }

    /// <summary>
    /// Command cases come first. Only a step with no command is logged from its state transition.
    /// </summary>
    private static void LogWait(WaitUntil from, WaitStep step)
    {
        string? line = (from, step.Command, step.State) switch
        {
            (_, WaitCommand.Arrive arrive, _) =>
                "wait: reached, paused the game; play or the pause key resumes " + Describe(arrive.Before),
            (_, WaitCommand.ResumeTo resume, _) =>
                "wait: the game was paused before it was reached, ended; play or the pause key resumes " + Describe(resume.Before),
            (_, WaitCommand.Restore restore, _) => "wait: ended, put back " + Describe(restore.Before),
            (_, WaitCommand.HandToSleep, _) =>
                "wait: the character fell asleep, ended; waking puts back the speed from before it",
            (WaitUntil.Waiting, _, WaitUntil.AfterSleep) =>
                "wait: the character fell asleep, ended; the speed from before it comes back once they are up",
            (WaitUntil.Waiting, _, WaitUntil.Idle) => "wait: speed changed by hand, ended",
            (WaitUntil.AfterSleep, _, WaitUntil.Idle) => "wait: speed changed by hand after waking, kept",
            _ => null,
        };
        if (line != null)
        {
            LogFileOnly?.Invoke(line);
        }
    }

    /// <summary>
    /// Applies wait menu clicks in order. All of them are dropped when waiting is not allowed on
    /// this timer or no clock reading exists. On cancel the step is logged before the state is
    /// replaced, so the log sees the wait being left.
    /// </summary>
    [HideFromIl2Cpp]
    private void PressWaitMenu(GameTimeManager time, GameTimer timer, ClockReading? reading, long? brewDoneAt, bool canStartWait)
    {
        IReadOnlyList<int>? clicks = WaitPage?.TakeClicks();
        if (clicks is not { Count: > 0 } || !WaitUntil.CanWait(timer) || reading is not { } clock)
        {
            return;
        }

        foreach (int id in clicks)
        {
            switch (WaitMenu.ChoiceFor(id))
            {
                case WaitChoice.WaitFor waitFor:
                    StartWait(time, timer, clock, waitFor, brewDoneAt, canStartWait);
                    break;
                case WaitChoice.CancelWait:
                    WaitStep step = WaitUntil.Cancel(_wait);
                    LogWait(_wait, step);
                    _wait = step.State;
                    CarryWait(time, step.Command);
                    break;
                case WaitChoice.AlarmIn alarmIn:
                    _alarm = AlarmClock.SetQuick(_alarm, clock, timer, alarmIn.Hours);
                    LogFileOnly?.Invoke(
                        $"alarm: set {alarmIn.Hours}h on, for {ClockHour.Label(clock.SecondOfDayAt(_alarm.QuickAlarmAt ?? clock.Total))}");
                    break;
                case WaitChoice.CancelAlarm:
                    _alarm = AlarmClock.CancelQuick(_alarm);
                    LogFileOnly?.Invoke("alarm: the one set from the menu was cancelled");
                    break;
            }
        }
    }

    /// <summary>
    /// A goal is only built when a wait can start. A null goal, meaning nothing to wait for or
    /// starting is blocked, logs and changes nothing. Otherwise the wait begins from the current
    /// speed, and the start is logged only if the machine actually entered Waiting.
    /// </summary>
    [HideFromIl2Cpp]
    private void StartWait(GameTimeManager time, GameTimer timer, ClockReading reading, WaitChoice.WaitFor choice,
        long? brewDoneAt, bool canStartWait)
    {
        bool isQueueBusy = choice.Kind == WaitKind.Queue && time.IsLeadingRoleBusy();
        WaitGoal? goal = canStartWait
            ? WaitMenu.GoalFor(choice, reading, WaitConfig.Alarm.SecondOfDay, brewDoneAt, isQueueBusy)
            : null;
        if (goal == null)
        {
            LogFileOnly?.Invoke($"wait: {choice.Kind} not started, nothing to wait for or the character is asleep");
            return;
        }

        WaitStep step = WaitUntil.Begin(_wait, goal, SpeedPatches.CurrentSpeed(time, time.IsPausedScale()), timer,
            SpeedPatches.FastestGear);
        _wait = step.State;
        CarryWait(time, step.Command);
        if (_wait is WaitUntil.Waiting waiting)
        {
            LogFileOnly?.Invoke(
                $"wait: started for {choice.Kind}, fast-forwarding at {time.BattleTimeScale:0.##}x; {Describe(waiting.Before)} before");
        }
    }

    /// <summary>
    /// An alarm that comes due while paused is logged and left. Otherwise the current speed is
    /// stored as the resume speed before pausing, so play brings it back.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateAlarm(GameTimeManager time, GameTimer timer, ClockReading? reading, bool canRing)
    {
        AlarmStep step = AlarmClock.Next(_alarm, new AlarmSnapshot(timer, reading, canRing), WaitConfig.Alarm);
        _alarm = step.State;
        if (step.Rang is not { } ring)
        {
            return;
        }

        if (time.IsPausedScale())
        {
            LogFileOnly?.Invoke("alarm: " + Describe(ring) + " came due while paused, left as it is");
            return;
        }

        GameSpeed running = SpeedPatches.CurrentSpeed(time, false);
        SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
        SpeedPatches.SetResumeSpeed(running);
        LogFileOnly?.Invoke(
            $"alarm: {Describe(ring)} rang, paused the game; play or the pause key resumes speed level {SpeedPatches.LastRunningLevel}");
    }

    private static string Describe(AlarmRing ring) => ring switch
    {
        AlarmRing.Set => "the alarm from the settings",
        AlarmRing.Quick => "the alarm set from the menu",
        _ => throw new ArgumentOutOfRangeException(nameof(ring), ring, "an alarm with no description"),
    };

    /// <summary>
    /// The alert edge is computed before the early return, so the previous-value field stays
    /// current even while sleep-until is off. For example, holding on this pass after not holding
    /// on the last sets hasAlertStarted.
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateSleepUntil(GameTimeManager time, bool isAsleep, ClockReading? reading)
    {
        SleepUntilSettings settings = WaitConfig.SleepUntil;
        bool isAlertHolding = _alert is AlertPause.Holding;
        bool hasAlertStarted = isAlertHolding && !_wasAlertHolding;
        _wasAlertHolding = isAlertHolding;
        if (!settings.IsAnyOn && _sleepUntil is SleepUntil.Awake)
        {
            return;
        }

        // Waking is only offered from the Awake state, with an option on and a sleep the game
        // allows to be interrupted.
        bool canWake = isAsleep && settings.IsAnyOn && _sleepUntil is SleepUntil.Awake && GameWait.IsWakeableSleep();
        SleepUntilSnapshot seen = new(isAsleep, canWake, reading, hasAlertStarted, IsFastForwarding(time),
            time.IsPausedScale());
        SleepUntilStep step = SleepUntil.Next(_sleepUntil, seen, settings);
        _sleepUntil = step.State;
        switch (step.Command)
        {
            case SleepUntilCommand.Wake:
                string? woke = GameWait.WakeLeadingRole();
                LogFileOnly?.Invoke(woke == null
                    ? "sleep until: could not wake the character"
                    : "sleep until: "
                      + (_sleepUntil is SleepUntil.Woken { ByAlert: true } ? "an alert paused the game" : "the wake time came")
                      + ", " + woke);
                break;
            case SleepUntilCommand.Pause:
                SpeedPatches.ChangeSpeed(time, PauseToggle.Paused);
                LogFileOnly?.Invoke("sleep until: up after an alert, paused the game");
                break;
        }
    }

    /// <summary>
    /// True only for a wakeable sleep with wake-on-alert switched on. UpdateAlertPause uses it to
    /// let an alert pause through during sleep.
    /// </summary>
    private static bool CanAlertWakeSleep(bool isAsleep)
    {
        return isAsleep && WaitConfig.SleepUntil.IsWakeOnAlertOn && GameWait.IsWakeableSleep();
    }

    /// <summary>
    /// Throttled only while a wait page exists. It sends null to hide the menu when the button is
    /// off, waiting is not allowed, or there is no reading.
    /// </summary>
    [HideFromIl2Cpp]
    private void SyncWaitPage(GameTimeManager time, GameTimer timer, ClockReading? reading, long? brewDoneAt,
        bool canStartWait, float now)
    {
        if (WaitPage == null || now < _nextWaitPageAt)
        {
            return;
        }

        _nextWaitPageAt = now + WaitPageSeconds;
        int generation = Watch?.Generation ?? 0;
        if (!WaitConfig.IsWaitButtonOn || !WaitUntil.CanWait(timer) || reading is not { } clock)
        {
            WaitPage.Sync(null, true, generation);
            return;
        }

        WaitMenuInput input = new(SpeedButtons.Page(timer), _wait, clock, _alarm.QuickAlarmAt, WaitConfig.Alarm.SecondOfDay,
            brewDoneAt.HasValue, time.IsLeadingRoleBusy(), canStartWait, _isChinese);
        WaitPage.Sync(input, true, generation);
    }

    /// <summary>
    /// Follows the HUD refresh flag passed in, not the wait page's own throttle.
    /// </summary>
    private static void HideWaitPage(bool isRefreshDue)
    {
        WaitPage?.Sync(null, isRefreshDue, Watch?.Generation ?? 0);
    }

    /// <summary>
    /// Captures the pre-wait speed before resetting the wait, sleep-until and start-pause state,
    /// then puts that speed back.
    /// </summary>
    [HideFromIl2Cpp]
    private void ForgetWaits()
    {
        GameSpeed? before = _wait switch
        {
            WaitUntil.Waiting waiting => waiting.Before,
            WaitUntil.AfterSleep afterSleep => afterSleep.Before,
            _ => null,
        };
        _wait = WaitUntil.Start;
        _sleepUntil = SleepUntil.Start;
        _startPause = StartPause.Done;
        if (before is { } speed)
        {
            TryRestoreSpeed(speed);
        }
    }

    /// <summary>
    /// A speed restored while paused becomes the resume speed. Errors are swallowed because this
    /// runs during recovery.
    /// </summary>
    private static void TryRestoreSpeed(GameSpeed speed)
    {
        try
        {
            GameTimeManager? time = GameClock.Find();
            if (time == null)
            {
                return;
            }

            if (time.IsPausedScale())
            {
                SpeedPatches.SetResumeSpeed(speed);
            }
            else
            {
                SpeedPatches.ChangeSpeed(time, speed);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// State machine values, each replaced as a whole by its Next step on every pass.
    /// </summary>
    private AwayPause _away = AwayPause.Start;
    private QueueSlow _queueSlow = QueueSlow.Start;
    private AlertMemory _readings = AlertMemory.Start;
    private DangerWatch _danger = DangerWatch.Start;
    private IdlePause _idle = IdlePause.Start;
    private SleepWatch _sleep = SleepWatch.Start;
    private AlertPause _alert = AlertPause.Start;
    private ExpeditionFinish _finish = ExpeditionFinish.Start;
    private CheckPace _pace = CheckPace.Start;
    private HoldKeys _hold = HoldKeys.Start;
    private CustomHold _custom = CustomHold.Start;
    private IdlePause _idleBeforeHold = IdlePause.Start;
    private WaitUntil _wait = WaitUntil.Start;
    private AlarmClock _alarm = AlarmClock.Start;
    private SleepUntil _sleepUntil = SleepUntil.Start;
    /// <summary>
    /// Starts as Done, so no start pause happens until ForgetWaitsOnNewWorld arms it for an entered
    /// world.
    /// </summary>
    private StartPause _startPause = StartPause.Done;

    /// <summary>
    /// The job baseline is set to the current counter rather than zero, so jobs started before the
    /// reset are not reported as new.
    /// </summary>
    [HideFromIl2Cpp]
    private void ForgetExtraWatches()
    {
        _away = AwayPause.Start;
        _queueSlow = QueueSlow.Start;
        _readings = AlertMemory.Start;
        _danger = DangerWatch.Start;
        _menuWork = null;
        _machineJobsSeen = MachineJobs.Started;
    }

    /// <summary>
    /// Default settings, replaced from outside. With these defaults every away and queue feature is
    /// off.
    /// </summary>
    internal static AwaySettings Away = new(false, false, false, false, false, false);
    internal static QueueSlowSettings QueueSlowing = new(false, QueueSlowTarget.Normal);
    /// <summary>
    /// Percent threshold handed to AlertMemory for the low-need alerts.
    /// </summary>
    internal static int LowNeedPercent = AlertMemory.DefaultLowNeedPercent;

    internal static ClockSettings Settings = new(false, IdlePause.DefaultDelaySeconds, false, false, false,
        new AlertSettings(false, false, false, false, default, true), new BadgeSettings(false, false, false), false, "");

    /// <summary>
    /// The log hooks do nothing until assigned, so logging before setup has no effect.
    /// </summary>
    internal static Action<string> Log = _ => { };
    internal static Action<string> LogFileOnly = _ => { };
    internal static Func<bool> IsChinese = () => false;
}
