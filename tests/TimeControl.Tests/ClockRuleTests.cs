/*
 * Unit tests of the clock rules in src/Core: typed hours, alarms, sleep, waits and the notes under
 * the clock.
 */
using TimeControl.Core;
using Xunit;
using static TimeControl.Core.GameTimer;
using static Xunit.Assert;

namespace TimeControl.Tests.Rules;

public class ClockRuleTests
{
    /// <summary>
    /// Hours parse from H or HH with an optional :MM after trimming; null parses to no hour, while
    /// 24, one-digit minutes, minute 60, seconds, signs and three digits are refused. For example,
    /// 9:30 gives 9 × 3600 + 30 × 60 = 34200.
    /// </summary>
    [Theory]
    [InlineData("9", true, 32400)]
    [InlineData(" 9:30 ", true, 34200)]
    [InlineData(null, true, null)]
    [InlineData("24", false, null)]
    [InlineData("9:5", false, null)]
    [InlineData("9:60", false, null)]
    [InlineData("1:02:03", false, null)]
    [InlineData("+9", false, null)]
    [InlineData("009", false, null)]
    public void TryParse(string text, bool isRead, int? second)
    {
        Equal(isRead, ClockHour.TryParse(text, out int? parsed));
        Equal(second, parsed);
    }

    [Fact]
    public void SecondsUntilWrapsAndIsAWholeDayForNow()
    {
        // From 23:00 to 01:00 wraps to 7200 s; an hour equal to now counts as a whole day ahead.
        Equal(7200, ClockHour.SecondsUntil(82800, 3600));
        Equal(3600, ClockHour.SecondsUntil(3600, 7200));
        Equal(ClockHour.Day, ClockHour.SecondsUntil(3600, 3600));
        // 8200 is 7200 s past total 1000, so 23:00 moves on to 25:00, which wraps to 01:00 = 3600.
        Equal(3600, new ClockReading(1000, 82800).SecondOfDayAt(8200));
        // 29100 s is 8 h 5 min; -60 wraps back to 23:59.
        Equal("08:05", ClockHour.Label(29100));
        Equal("23:59", ClockHour.Label(-60));
    }

    /// <summary>
    /// A one-off alarm for 08:00, and a reading of 06:00 at total 1000.
    /// </summary>
    private static readonly AlarmSettings Once8 = new(8 * 3600, false);
    private static readonly ClockReading At6 = new(1000, 6 * 3600);

    // The clock reads 06:00 at total 1000.
    private static AlarmStep Ring(AlarmClock state, long total, AlarmSettings? settings = null, bool canRing = true, GameTimer timer = DayClock)
        => AlarmClock.Next(state, new(timer, new ClockReading(total, (int)((total + 20600) % 86400)), canRing), settings ?? Once8);

    /// <summary>
    /// Armed on the first step at 06:00, the 08:00 alarm lands at total 1000 + 7200 = 8200.
    /// </summary>
    private static AlarmClock Armed => Ring(AlarmClock.Start, 1000).State;

    [Fact]
    public void AOneOffAlarmArmsRingsOnceAndStaysSpent()
    {
        Equal(AlarmClock.Start with { SetAlarmAt = 8200, Timer = DayClock, ArmedFor = Once8 }, Armed);
        var rang = Ring(Armed, 8200);
        // Ringing clears the set time and marks these settings spent, so 8300 rings nothing.
        Equal(new AlarmStep(Armed with { SetAlarmAt = null, SpentOnce = Once8 }, AlarmRing.Set), rang);
        Equal(new AlarmStep(rang.State, null), Ring(rang.State, 8300));
        // Moving the hour by 200 s makes new settings: at 8300 the clock reads 28900, 100 s before
        // 29000, so it arms at 8400.
        Equal(8400, Ring(rang.State, 8300, Once8 with { SecondOfDay = 8 * 3600 + 200 }).State.SetAlarmAt);
    }

    [Fact]
    public void ADailyAlarmIsRescheduled()
    {
        var daily = Once8 with { IsDaily = true };
        var rang = Ring(Ring(AlarmClock.Start, 1000, daily).State, 8200, daily);

        // A daily alarm rings and moves a day on to 8200 + 86400, without being marked spent.
        Equal(new AlarmStep(Armed with { SetAlarmAt = 8200 + 86400, ArmedFor = daily }, AlarmRing.Set), rang);
    }

    [Fact]
    public void AlarmWaitsOrIsDropped()
    {
        // When it cannot ring, the alarm stays armed; a switch to the Expedition timer drops it
        // and records the new timer.
        Equal(new AlarmStep(Armed, null), Ring(Armed, 8200, canRing: false));
        Equal(new AlarmStep(Armed with { SetAlarmAt = null, Timer = Expedition }, null), Ring(Armed, 8200, timer: Expedition));
    }

    [Fact]
    public void TheQuickAlarmRingsFirstAndATimerChangeDropsIt()
    {
        // Two hours from At6 gives 1000 + 7200 = 8200, the same total as the set alarm.
        var state = AlarmClock.SetQuick(Armed, At6, DayClock, 2);
        Equal(8200, state.QuickAlarmAt);
        var quick = Ring(state, 8200);
        // At a shared total the quick alarm rings alone and the set alarm stays armed, ringing on
        // the next step.
        Equal(new AlarmStep(Armed, AlarmRing.Quick), quick);
        Equal(AlarmRing.Set, Ring(quick.State, 8200).Rang);
        // A timer change, a cancel, or setting quick on a different timer drops the quick time;
        // the last also drops the set time.
        Null(Ring(state, 8200, timer: PrologueCountdown).State.QuickAlarmAt);
        Null(AlarmClock.CancelQuick(state).QuickAlarmAt);
        Null(AlarmClock.SetQuick(state, At6, PrologueCountdown, 1).SetAlarmAt);
    }

    [Fact]
    public void ANewWorldDropsTheTimesButKeepsAOneOffSpent()
    {
        var spent = Ring(Armed, 8200).State;
        // After a ring, a new world keeps the armed and spent settings but drops both times, so
        // the spent one-off does not arm again.
        var fresh = AlarmClock.ForNewWorld(AlarmClock.SetQuick(spent, At6, DayClock, 1));

        Equal(AlarmClock.Start with { ArmedFor = Once8, SpentOnce = Once8 }, fresh);
        Null(Ring(fresh, 1000).State.SetAlarmAt);
    }

    /// <summary>
    /// The speed to restore after sleep.
    /// </summary>
    private static readonly GameSpeed Before = new(2, 0);
    /// <summary>
    /// Settings with both flags on and fastest gear 1; Held is a sleep that holds the night.
    /// </summary>
    private static readonly SleepSettings Both = new(true, true, 1);
    private static readonly SleepWatch Awake = SleepWatch.Start;
    private static readonly SleepWatch Held = new SleepWatch.Asleep(Before, true);

    private static SleepStep To(SleepWatch state, SleepCommand command = null) => new(state, command ?? SleepCommand.Nothing);

    /// <summary>
    /// Feeds one sleep check with the given state of the player and game, with Before as the
    /// current speed.
    /// </summary>
    private static SleepStep Sleep(SleepWatch state, SleepSettings settings, bool asleep = true, bool gameFast = false, bool busy = false,
        bool paused = false, bool byHand = false, bool leaving = false)
        => SleepWatch.Next(state, new(asleep, gameFast, busy, paused, Before, byHand, leaving), settings);

    [Fact]
    public void SleepWatchAwake()
    {
        var stay = To(Awake);

        // Awake stays awake when the player is up, when the game is paused, or when both flags are
        // off.
        Equal(stay, Sleep(Awake, Both, asleep: false));
        Equal(stay, Sleep(Awake, Both, paused: true));
        Equal(stay, Sleep(Awake, new(false, false, 2)));
        // With only the second flag on, sleep is followed without a fast-forward; with the first
        // on, a fastest gear of -2 fast-forwards at 0.
        Equal(To(new SleepWatch.Asleep(Before, false)), Sleep(Awake, new(false, true, 2)));
        Equal(To(Held, new SleepCommand.FastForward(0)), Sleep(Awake, Both with { FastestGear = -2 }));
    }

    [Fact]
    public void AsleepHoldsTheNightAndWakingRestoresOrPauses()
    {
        var ff = new SleepSettings(true, false, 1);
        var loose = new SleepWatch.Asleep(Before, false);

        // A held sleep stays while asleep, and also on waking while the game still runs fast; a
        // by-hand change lets go of the hold.
        Equal(To(Held), Sleep(Held, ff));
        Equal(To(Held), Sleep(Held, ff, asleep: false, gameFast: true));
        Equal(To(loose), Sleep(Held, ff, byHand: true));
        // Waking from a held sleep restores Before; a loose one wakes with no command.
        Equal(To(Awake, new SleepCommand.Restore(Before)), Sleep(Held, ff, asleep: false));
        Equal(To(Awake), Sleep(loose, ff, asleep: false));
        // With the second flag on and the player busy on waking, the game pauses instead, unless
        // leaving, which restores.
        Equal(To(new SleepWatch.WakePaused(Before, true), new SleepCommand.PauseOnWake(Before)), Sleep(Held, Both, asleep: false, busy: true));
        Equal(To(Awake, new SleepCommand.Restore(Before)), Sleep(Held, Both, asleep: false, leaving: true));
    }

    [Fact]
    public void SleepWatchWakePaused()
    {
        var idle = new SleepWatch.WakePaused(Before, false);
        var busy = new SleepWatch.WakePaused(Before, true);

        // Once the player is up and unpaused, time runs; paused and busy from the idle state
        // resumes Before.
        Equal(To(Awake, SleepCommand.LetTimeRun), Sleep(idle, Both, asleep: false));
        Equal(To(Awake, new SleepCommand.Resume(Before)), Sleep(idle, Both, asleep: false, paused: true, busy: true));
        // A busy wake pause stays while paused and busy, and turns idle once no longer busy.
        Equal(To(busy), Sleep(busy, Both, asleep: false, paused: true, busy: true));
        Equal(To(idle), Sleep(busy, Both, asleep: false, paused: true));
    }

    /// <summary>
    /// No wake hour, only waking on an alert.
    /// </summary>
    private static readonly SleepUntilSettings AlertOnly = new(null, true);

    private static readonly SleepUntil Up = SleepUntil.Start;

    private static SleepUntilStep Rise(SleepUntil state, SleepUntilCommand command = SleepUntilCommand.None) => new(state, command);

    /// <summary>
    /// Feeds one check with a 06:00 reading at the given total, or with no reading when total is
    /// null.
    /// </summary>
    private static SleepUntilStep Bed(SleepUntil state, SleepUntilSettings settings, bool asleep = true, bool wakeable = true, long? total = 1000,
        bool alert = false, bool gameFast = false, bool paused = false)
        => SleepUntil.Next(state, new(asleep, wakeable, total is { } t ? new ClockReading(t, 6 * 3600) : null, alert, gameFast, paused), settings);

    [Fact]
    public void SleepUntilTracksAWakeableSleepWithSomethingOn()
    {
        var both = new SleepUntilSettings(7 * 3600, true);

        // 07:00 is 3600 s after 06:00, so the wake total is 1000 + 3600 = 4600; no reading gives
        // no wake total, and being awake or having nothing on keeps the start.
        Equal(new SleepUntil.Asleep(4600), Bed(Up, both).State);
        Equal(new SleepUntil.Asleep(null), Bed(Up, both, total: null).State);
        Equal(Up, Bed(Up, both, asleep: false).State);
        Equal(Up, Bed(Up, new(null, false)).State);
    }

    [Fact]
    public void SleepUntilWakesOnAnAlertFirstThenOnTheHour()
    {
        var asleep = new SleepUntil.Asleep(5000);

        // An alert wakes first and is remembered; a reached wake total wakes without it; one
        // second short stays asleep, and no total never wakes.
        Equal(Rise(new SleepUntil.Woken(true), SleepUntilCommand.Wake), Bed(asleep, AlertOnly, total: 5000, alert: true));
        Equal(Rise(new SleepUntil.Woken(false), SleepUntilCommand.Wake), Bed(asleep, new(1, false), total: 5000, alert: true));
        Equal(Rise(asleep), Bed(asleep, AlertOnly, total: 4999));
        Equal(new SleepUntil.Asleep(null), Bed(new SleepUntil.Asleep(null), AlertOnly, total: 9999).State);
        // Getting up on one's own clears the sleep.
        Equal(Up, Bed(asleep, AlertOnly, asleep: false).State);
    }

    [Fact]
    public void WokenPausesAfterAnAlertOnceThePlayerIsUp()
    {
        var byAlert = new SleepUntil.Woken(true);

        // After an alert wake, the pause waits until the player is up, and is skipped if the game
        // is already paused.
        Equal(Rise(byAlert), Bed(byAlert, AlertOnly));
        Equal(Rise(Up, SleepUntilCommand.Pause), Bed(byAlert, AlertOnly, asleep: false));
        Equal(Rise(Up), Bed(byAlert, AlertOnly, asleep: false, paused: true));
    }

    /// <summary>
    /// Waiting for total 5000 on the day clock, with Before to restore.
    /// </summary>
    private static readonly WaitUntil.Waiting Waiting = new(new WaitGoal.At(5000, WaitKind.Hours), Before, DayClock);

    private static readonly WaitUntil Idle = WaitUntil.Start;

    private static WaitStep Step(WaitUntil state, WaitCommand command = null) => new(state, command ?? WaitCommand.Nothing);

    /// <summary>
    /// Feeds one wait check at the given total, with the reading's second of day at 0.
    /// </summary>
    private static WaitStep Wait(WaitUntil state, GameTimer timer = DayClock, long? total = 4000, bool paused = false, bool byHand = false,
        bool busy = false, bool asleep = false, bool watched = false, bool gameFast = false, float elapsed = 0.1f, bool away = false)
        => WaitUntil.Next(state, new(timer, total is { } t ? new ClockReading(t, 0) : null, paused, byHand, busy, asleep, watched, gameFast, elapsed, away));

    [Fact]
    public void WaitBeginAndCancel()
    {
        var normal = new GameSpeed(1, 0);

        // Beginning from idle stores the current speed and fast-forwards; beginning while waiting
        // keeps the first Before and takes the new gear 2, and beginning after sleep waits again.
        Equal(Step(Waiting with { Before = normal }, new WaitCommand.FastForward(new GameSpeed(3, 0))),
            WaitUntil.Begin(Idle, Waiting.Goal, normal, DayClock, -1));
        Equal(Step(Waiting, new WaitCommand.FastForward(new GameSpeed(3, 2))), WaitUntil.Begin(Waiting, Waiting.Goal, normal, DayClock, 2));
        Equal(Waiting, WaitUntil.Begin(new WaitUntil.AfterSleep(Before), Waiting.Goal, normal, DayClock, 2).State);
        // Cancelling restores Before; with nothing waiting it does nothing, and the Expedition
        // timer cannot wait.
        Equal(Step(Idle, new WaitCommand.Restore(Before)), WaitUntil.Cancel(Waiting));
        Equal(Step(Idle), WaitUntil.Cancel(Idle));
        False(WaitUntil.CanWait(Expedition));
    }

    [Fact]
    public void FollowBrewMovesABrewGoalOnlyEarlier()
    {
        var brew = Waiting with { Goal = new WaitGoal.At(500, WaitKind.Brew) };
        var reading = new ClockReading(450, 0);

        // A brew goal of 500 moves to an earlier 420 but not to a later 600; no brew time moves it
        // to now, 450; an hours goal ignores the brew.
        Equal(brew with { Goal = new WaitGoal.At(420, WaitKind.Brew) }, WaitUntil.FollowBrew(brew, 420, reading));
        Equal(brew, WaitUntil.FollowBrew(brew, 600, reading));
        Equal(brew with { Goal = new WaitGoal.At(450, WaitKind.Brew) }, WaitUntil.FollowBrew(brew, null, reading));
        Equal(Waiting, WaitUntil.FollowBrew(Waiting, 420, reading));
    }

    [Fact]
    public void AWaitArrivesAtItsGoalOrEnds()
    {
        var stay = Step(Waiting);

        // 4999 keeps waiting and 5000 arrives; falling asleep hands over to sleep when watched,
        // and otherwise waits for the wake.
        Equal(stay, Wait(Waiting, total: 4999));
        Equal(Step(Idle, new WaitCommand.Arrive(Before)), Wait(Waiting, total: 5000));
        Equal(Step(Idle, new WaitCommand.HandToSleep(Before)), Wait(Waiting, asleep: true, watched: true));
        Equal(Step(new WaitUntil.AfterSleep(Before)), Wait(Waiting, asleep: true));
        // A by-hand change ends the wait without a command; paused and away on another timer,
        // nothing changes.
        Equal(Step(Idle), Wait(Waiting, byHand: true, total: 5000));
        Equal(stay, Wait(Waiting, paused: true, away: true, timer: Other));
        // The prologue countdown ends the wait and restores; arriving while paused resumes to
        // Before.
        Equal(Step(Idle, new WaitCommand.Restore(Before)), Wait(Waiting, timer: PrologueCountdown));
        Equal(Step(Idle, new WaitCommand.ResumeTo(Before)), Wait(Waiting, paused: true, total: 5000));
        Equal(Step(Idle), Wait(Idle, total: 5000));
    }

    [Fact]
    public void AQueueWaitArrivesAfterTheQueueStaysEmpty()
    {
        WaitUntil Queued(float seconds) => Waiting with { Goal = new WaitGoal.QueueDone(seconds) };

        // Empty time adds up across checks: 0.2 + 0.15 arrives, 0.125 + 0.125 = 0.25 keeps
        // waiting, and a busy queue resets it to 0.
        Equal(Step(Idle, new WaitCommand.Arrive(Before)), Wait(Queued(0.2f), elapsed: 0.15f));
        Equal(Step(Queued(0.25f)), Wait(Queued(0.125f), elapsed: 0.125f));
        Equal(Step(Queued(0f)), Wait(Queued(0.2f), busy: true));
    }

    [Fact]
    public void AfterSleepRestoresTheSpeedOnceTheGameIsUp()
    {
        var afterSleep = new WaitUntil.AfterSleep(Before);

        // After sleep, the speed is restored once the game is up, unless it was changed by hand.
        Equal(Step(afterSleep), Wait(afterSleep, asleep: true));
        Equal(Step(Idle), Wait(afterSleep, byHand: true));
        Equal(Step(Idle, new WaitCommand.Restore(Before)), Wait(afterSleep));
    }

    /// <summary>
    /// From 07:00, night is 43200 s away, at 19:00; at or after 19:00, past a day, or before 0
    /// there is no count.
    /// </summary>
    [Theory]
    [InlineData(25200L, 43200)]
    [InlineData(68400L, null)]
    [InlineData(100000L, null)]
    [InlineData(-3600L, null)]
    public void NightIn(long clock, int? seconds) => Equal(seconds, Countdowns.NightIn(clock));

    /// <summary>
    /// At 10:00 with waves at 06, 10 and 22, the next is 22:00, 43200 s on; a sooner lure wins, a
    /// later one does not, and no hour after 10 gives no count.
    /// </summary>
    [Theory]
    [InlineData(new[] { 6, 10, 22 }, 0, 43200)]
    [InlineData(new[] { 6, 10, 22 }, 100, 100)]
    [InlineData(new[] { 6, 10, 22 }, 50000, 43200)]
    [InlineData(new[] { 6, 10 }, 0, null)]
    public void WaveIn(int[] hours, int lure, int? seconds)
        => Equal(seconds, Countdowns.WaveIn(36000, hours, lure));

    [Fact]
    public void CountdownTextAndDuration()
    {
        // Texts built from the long forms: 600 s reads as 10 min and 60 s as 1 min.
        string h = KeysTexts.Hours.Pick(false), m = KeysTexts.Minutes.Pick(false);
        string night = KeysTexts.NightIn.Pick(false) + " 10" + m, wave = KeysTexts.WaveIn.Pick(false) + " 1" + m;

        // Each flag shows one line, a zero or null count is left out, and with none the text is
        // empty.
        Equal(night + "\n" + wave, Countdowns.Text(600, 60, new(true, true), false));
        Equal(wave, Countdowns.Text(600, 60, new(false, true), false));
        Equal(night, Countdowns.Text(600, 0, new(true, true), false));
        Equal("", Countdowns.Text(null, null, new(true, true), false));
        // Whole hours drop the minutes, negatives read as zero minutes, and the short form joins
        // without spaces.
        Equal("1" + h + " 1" + m, Countdowns.Duration(3601, false));
        Equal("2" + h, Countdowns.Duration(7200, false));
        Equal("0" + m, Countdowns.Duration(-5, false));
        Equal("1" + KeysTexts.Hours.Pick(true) + "1" + KeysTexts.Minutes.Pick(true), Countdowns.Duration(3660, true));
    }

    [Fact]
    public void OrderFinishWrapsPastMidnight()
    {
        // 23:00 plus 7200 s wraps to 01:00; a zero duration or a negative start gives no label.
        Equal(KeysTexts.OrderDoneAt.Pick(false) + " 01:00", OrderFinish.Label(82800, 7200, false));
        Equal("", OrderFinish.Label(36000, 0, false));
        Equal("", OrderFinish.Label(-1, 300, false));
        // The scripts carry the element id in quotes, and an empty text leaves out the clock
        // group.
        Contains("'" + Countdowns.ElementId + "'", OrderFinish.Script("x"));
        Contains("clock-group", Countdowns.Script("x"));
        DoesNotContain("clock-group", Countdowns.Script(""));
    }
}
