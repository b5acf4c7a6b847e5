/*
 * Unit tests of the pause machines in src/Core: idle, away, start, menu freeze, expedition end and
 * the empty queue.
 */
using TimeControl.Core;
using Xunit;
using static TimeControl.Core.GameTimer;
using static TimeControl.Core.AwayReason;
using static Xunit.Assert;

namespace TimeControl.Tests.Rules;

/// <summary>
/// Drives each pause machine's static Next function one step at a time with hand-built snapshots.
/// Each result is compared with Equal, so every expectation relies on the state, step and command
/// types comparing by value.
/// </summary>
public class PauseMachineTests
{
    /// <summary>
    /// NaN falls back to a 3-second delay, a negative delay clamps to 0, and an in-range value such
    /// as 2.5 passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 3f)]
    [InlineData(-1f, 0f)]
    [InlineData(2.5f, 2.5f)]
    public void IdleClampDelay(float seconds, float clamped) => Equal(clamped, IdlePause.ClampDelay(seconds));

    /// <summary>
    /// Only the first row can freeze: toggle on, DayClock, no fast-forward and no hold. Each other
    /// row changes one or two of those inputs and gets false; a CountdownOver timer blocks freezing
    /// on its own.
    /// </summary>
    [Theory]
    [InlineData(true, DayClock, false, false, true)]
    [InlineData(false, DayClock, false, false, false)]
    [InlineData(true, CountdownOver, false, false, false)]
    [InlineData(true, Expedition, true, false, false)]
    [InlineData(true, PrologueCountdown, false, true, false)]
    public void IdleCanFreeze(bool isOn, GameTimer timer, bool isFastForwarding, bool isHolding, bool canFreeze)
        => Equal(canFreeze, IdlePause.CanFreeze(isOn, timer, isFastForwarding, isHolding));

    /// <summary>
    /// Defaults describe a quiet, running game: freezing allowed, not busy, not paused, half a
    /// second elapsed, level 2, not leaving. Every call uses the same 3-second delay.
    /// </summary>
    private static IdleStep Idle(IdlePause state, bool canFreeze = true, bool busy = false, bool paused = false, float elapsed = 0.5f,
        int level = 2, bool leaving = false) => IdlePause.Next(state, new(canFreeze, busy, paused, elapsed, level, leaving), 3f);

    [Fact]
    public void IdleWatchingCountsToTheDelayThenFreezes()
    {
        var watching = new IdlePause.Watching(1f);

        // 1 + 0.5 = 1.5 stays under the 3-second delay, so the count grows and no command is
        // issued.
        Equal(new IdleStep(new IdlePause.Watching(1.5f), IdleCommand.Nothing), Idle(watching));
        // With zero elapsed the state is unchanged, so it must still equal the original instance.
        Equal(new IdleStep(watching, IdleCommand.Nothing), Idle(watching, elapsed: 0f));
        // 2.5 + 0.6 = 3.1 reaches the delay, so the machine freezes, issues PauseGame and stores
        // the given level 2 in Frozen.
        Equal(new IdleStep(new IdlePause.Frozen(2), IdleCommand.PauseGame), Idle(new IdlePause.Watching(2.5f), elapsed: 0.6f));
        // Level 0 is not stored as is: Frozen holds 1 instead.
        Equal(new IdlePause.Frozen(1), Idle(new IdlePause.Watching(2.5f), elapsed: 0.6f, level: 0).State);
    }

    /// <summary>
    /// Each row breaks one condition: freezing not allowed, busy, paused or leaving. Even at 2.9
    /// seconds, just under the delay, Watching drops back to Start with no command.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, false)]
    [InlineData(true, true, false, false)]
    [InlineData(true, false, true, false)]
    [InlineData(true, false, false, true)]
    public void IdleWatchingStartsOver(bool canFreeze, bool busy, bool paused, bool leaving)
        => Equal(new IdleStep(IdlePause.Start, IdleCommand.Nothing), Idle(new IdlePause.Watching(2.9f), canFreeze, busy, paused, 0.5f, 2, leaving));

    [Fact]
    public void IdleFrozenResumesOrReleases()
    {
        var frozen = new IdlePause.Frozen(3);
        // Resume carries the frozen level 3 back out.
        var resume = new IdleStep(IdlePause.Start, new IdleCommand.Resume(3));

        // While the game stays paused and nothing is busy, the freeze holds with no command.
        Equal(new IdleStep(frozen, IdleCommand.Nothing), Idle(frozen, paused: true));
        // Unpausing while frozen moves to Released with no command.
        Equal(new IdleStep(new IdlePause.Released(), IdleCommand.Nothing), Idle(frozen));
        // Becoming busy while still paused resumes at the stored level and returns to Start.
        Equal(resume, Idle(frozen, paused: true, busy: true));
    }

    [Fact]
    public void IdleReleasedWaitsForBusyOrNotAllowed()
    {
        var released = new IdlePause.Released();

        // Even 10 seconds of elapsed time do not leave Released, so idle time alone cannot freeze
        // again.
        Equal(released, Idle(released, elapsed: 10f).State);
        // Becoming busy, or freezing no longer being allowed, resets Released to Start.
        Equal(IdlePause.Start, Idle(released, busy: true).State);
        Equal(IdlePause.Start, Idle(released, canFreeze: false).State);
    }

    /// <summary>
    /// Fast is level 3 with gear 1. Away always passes it as the running speed, so a restored speed
    /// in the expected steps is always Fast.
    /// </summary>
    private static readonly GameSpeed Fast = new(3, 1);
    private static readonly AwayPause Released = new AwayPause.Released();
    private static readonly AwayPause InMenu = new AwayPause.Holding(Menu, Fast);
    /// <summary>
    /// The second field asks for a pause and the third names a speed to restore, null meaning none.
    /// ToStart and ToReleased do neither.
    /// </summary>
    private static readonly AwayStep ToStart = new(AwayPause.Start, false, null);
    private static readonly AwayStep ToReleased = new(Released, false, null);

    /// <summary>
    /// Defaults describe a running game: pausing allowed, no pause by hand, not busy, no order, no
    /// elapsed time and no job.
    /// </summary>
    private static AwayStep Away(AwayPause state, AwayReason? reason, bool canPause = true, bool paused = false, bool byHand = false,
        bool busy = false, bool order = false, float elapsed = 0f, bool job = false)
        => AwayPause.Next(state, new(reason, canPause, paused, Fast, byHand, busy, order, elapsed, job));

    [Fact]
    public void AwayWatchingPausesForAReasonWhileRunning()
    {
        // With no reason, Start stays put. A Menu reason while running asks for a pause and holds
        // Fast. If the game is already paused, or pausing is not allowed, the machine goes to
        // Released instead.
        Equal(ToStart, Away(AwayPause.Start, null));
        Equal(new AwayStep(InMenu, true, null), Away(AwayPause.Start, Menu));
        Equal(ToReleased, Away(AwayPause.Start, Menu, paused: true));
        Equal(ToReleased, Away(AwayPause.Start, Background, canPause: false));
    }

    [Fact]
    public void AwayHolding()
    {
        var background = new AwayPause.Holding(Background, Fast);

        // When the reason clears while the pause still holds, Fast is handed back for restoring
        // and the machine returns to Start.
        Equal(new AwayStep(AwayPause.Start, false, Fast), Away(InMenu, null, paused: true));
        // A pause by hand ends the hold without restoring: to Released while the reason remains,
        // otherwise to Start.
        Equal(ToReleased, Away(InMenu, Menu, paused: true, byHand: true));
        Equal(ToStart, Away(InMenu, null, paused: true, byHand: true));
        // If the game was unpaused while holding, the hold drops to Released without restoring.
        Equal(ToReleased, Away(InMenu, Menu));
        // A new reason while paused swaps the held reason but keeps the stored speed.
        Equal(new AwayStep(background, false, null), Away(InMenu, Background, paused: true));
        // An order restores Fast in both cases. With a job it goes to Released; without one it
        // starts RunningOrder's quiet count from zero.
        Equal(new AwayStep(Released, false, Fast), Away(InMenu, Menu, paused: true, order: true, job: true));
        Equal(new AwayStep(new AwayPause.RunningOrder(0f), false, Fast), Away(InMenu, Menu, paused: true, order: true));
        // A Background hold stays put even with an order and a job.
        Equal(new AwayStep(background, false, null), Away(background, Background, paused: true, order: true, job: true));
    }

    [Fact]
    public void AwayRunningOrderPausesAgainAfterASecondOfQuiet()
    {
        var running = new AwayPause.RunningOrder(0.75f);

        // 0.75 + 0.25 = 1.0 reaches one second of quiet with Menu still present, so the game
        // pauses again.
        Equal(new AwayStep(InMenu, true, null), Away(running, Menu, elapsed: 0.25f));
        // 0.5 + 0.25 = 0.75 stays below a second, so the unchanged RunningOrder(0.75) comes back.
        Equal(new AwayStep(running, false, null), Away(new AwayPause.RunningOrder(0.5f), Menu, elapsed: 0.25f));
        // Busy work or a fresh order resets the quiet count to zero instead of adding elapsed
        // time.
        Equal(new AwayPause.RunningOrder(0f), Away(running, Menu, busy: true, elapsed: 0.5f).State);
        Equal(new AwayPause.RunningOrder(0f), Away(running, Menu, order: true, elapsed: 0.5f).State);
        // A Background reason pauses at once, whatever the count.
        Equal(new AwayStep(new AwayPause.Holding(Background, Fast), true, null), Away(running, Background));
        // Losing the reason returns to Start; a pause by hand or a job releases.
        Equal(ToStart, Away(running, null));
        Equal(ToReleased, Away(running, Menu, byHand: true));
        Equal(ToReleased, Away(running, Menu, job: true));
        // Released stays while any reason is present and returns to Start once it clears, even
        // while paused.
        Equal(ToReleased, Away(Released, Menu));
        Equal(ToStart, Away(Released, null, paused: true));
    }

    [Fact]
    public void AwayBadgeShowsOnlyWhileItsOwnPauseHolds()
    {
        var on = new BadgeSettings(false, false, true);

        // A Menu hold shows the menu-open text picked with true. Background maps to its own text.
        Equal(Texts.PausedMenuOpen.Pick(true), AwayPause.Badge(InMenu, on, true, true));
        Equal(Texts.PausedInBackground, AwayPause.BadgeText(Background));
        // This settings combination yields an empty string, which is distinct from the null
        // meaning no badge.
        Equal("", AwayPause.Badge(InMenu, new BadgeSettings(true, true, false), true, false));
        // Null when the third argument is false, or when the state is Released rather than
        // Holding.
        Null(AwayPause.Badge(InMenu, on, false, false));
        Null(AwayPause.Badge(Released, on, true, false));
    }

    [Fact]
    public void AwayReason()
    {
        var focus = new AwaySettings(true, false, false, false, false, false);
        var menus = new AwaySettings(false, true, false, false, false, false);

        // Only the first flag on yields Background; only the second yields Menu.
        Equal(Background, focus.Reason(true, true));
        Equal(Menu, menus.Reason(true, true));
        // Menus give no reason when the second argument is false.
        Null(menus.Reason(true, false));
    }

    [Fact]
    public void StartPausePausesOnce()
    {
        var paused = new StartStep(StartPause.Done, true);
        var done = new StartStep(StartPause.Done, false);

        // From Entered with the toggle on, a DayClock or PrologueCountdown timer pauses once and
        // ends in Done. Toggle off or an Expedition timer ends in Done without pausing. Done never
        // pauses again.
        Equal(paused, StartPause.Next(StartPause.Entered, new(true, DayClock, true)));
        Equal(paused, StartPause.Next(StartPause.Entered, new(true, PrologueCountdown, true)));
        Equal(done, StartPause.Next(StartPause.Entered, new(false, DayClock, true)));
        Equal(done, StartPause.Next(StartPause.Entered, new(true, Expedition, true)));
        Equal(done, StartPause.Next(StartPause.Done, new(true, DayClock, true)));
        // When the snapshot's last flag is false, Entered becomes Armed with 19 checks left.
        Equal(new StartStep(new StartPause.Armed(19), false), StartPause.Next(StartPause.Entered, new(true, DayClock, false)));
    }

    [Fact]
    public void StartPauseGivesUpAfterTwentyChecks()
    {
        var state = StartPause.Entered;
        // With an Other timer, the first check gives Armed(19) and each later check lowers it by
        // one. After MostChecks - 1 checks the state is Armed(1), which makes MostChecks 20.
        var other = new StartSnapshot(true, Other, true);
        for (int check = 1; check < StartPause.MostChecks; check++)
            state = StartPause.Next(state, other).State;

        Equal(new StartPause.Armed(1), state);
        // One more check gives up with Done and no pause.
        Equal(new StartStep(StartPause.Done, false), StartPause.Next(state, other));
    }

    [Fact]
    public void MenuFreezeNext()
    {
        var games = new MenuFreeze.GamesOwn();

        // GamesOwn falls to Start when the first flag is false and stays otherwise.
        Equal(new FreezeStep(MenuFreeze.Start, false), MenuFreeze.Next(games, new(false, true, false, 0.1f)));
        Equal(new FreezeStep(games, false), MenuFreeze.Next(games, new(true, true, false, 0.1f)));
        // New with the first two flags on ends at Start with true.
        Equal(new FreezeStep(MenuFreeze.Start, true), MenuFreeze.Next(new MenuFreeze.New(0.5f), new(true, true, false, 0.1f)));
        // The third flag starts New at zero. With the second flag off, New adds elapsed time: 0.5
        // + 0.5 = 1.0 still counts, while 0.6 + 0.5 = 1.1 hands over to GamesOwn.
        Equal(new FreezeStep(new MenuFreeze.New(0f), false), MenuFreeze.Next(MenuFreeze.Start, new(true, true, true, 0.1f)));
        Equal(new FreezeStep(new MenuFreeze.New(1f), false), MenuFreeze.Next(new MenuFreeze.New(0.5f), new(true, false, false, 0.5f)));
        Equal(new FreezeStep(games, false), MenuFreeze.Next(new MenuFreeze.New(0.6f), new(true, false, false, 0.5f)));
    }

    [Fact]
    public void ExpeditionFinishKeepsTheTripRunning()
    {
        var finishing = new ExpeditionFinish.Finishing();

        // Of the cases shown, only level 0 with the flag set refuses speed.
        True(ExpeditionFinish.RefusesSpeed(0, true));
        False(ExpeditionFinish.RefusesSpeed(1, true));
        False(ExpeditionFinish.RefusesSpeed(0, false));
        // From Start, all flags set at level 2 begin Finishing and report level 2 with true.
        // Finishing returns to Start when the first flag drops.
        Equal(new FinishStep(finishing, 2, true), ExpeditionFinish.Next(ExpeditionFinish.Start, new(true, true, 2, true)));
        Equal(new FinishStep(finishing, null, false), ExpeditionFinish.Next(finishing, new(true, false, 2, false)));
        Equal(new FinishStep(ExpeditionFinish.Start, null, false), ExpeditionFinish.Next(finishing, new(false, true, 2, true)));
    }

    [Fact]
    public void QueueRunOutFiresOnceAfterStayingEmpty()
    {
        // A true flag restarts the count at 0, and a null count stays null. 0.2 + 0.15 = 0.35
        // fires once and clears the count; 0.1 + 0.1 = 0.2 keeps counting.
        Equal(((float?)0f, false), QueueRunOut.Track(0.2f, true, 0.15f));
        Equal(((float?)null, false), QueueRunOut.Track(null, false, 5f));
        Equal(((float?)null, true), QueueRunOut.Track(0.2f, false, 0.15f));
        Equal(((float?)0.2f, false), QueueRunOut.Track(0.1f, false, 0.1f));
    }

    /// <summary>
    /// Normal is level 1 and Slow level 4. IsFaster treats level 4 as no faster than level 1, so
    /// levels do not rank by number.
    /// </summary>
    private static readonly GameSpeed Normal = new(1, 0);
    private static readonly GameSpeed Slow = new(4, 0);
    private static readonly QueueSlow Settling = new QueueSlow.Watching(0f);

    /// <summary>
    /// The snapshot always carries 0.5 seconds elapsed, and the target speed goes to Next
    /// separately.
    /// </summary>
    private static QueueSlowStep Queue(QueueSlow state, GameSpeed running, GameSpeed target, bool canSlow = true, bool paused = false,
        bool busy = false, bool byHand = false) => QueueSlow.Next(state, new(canSlow, paused, busy, running, 0.5f, byHand), target);

    [Fact]
    public void QueueSlowSlowsAFasterGameOnceTheQueueRunsOut()
    {
        // Fast outranks Normal, so the step slows to Normal and remembers Fast. At equal speeds
        // Watching resets to null with no change.
        Equal(new QueueSlowStep(new QueueSlow.Slowed(Fast), Normal, null), Queue(Settling, Fast, Normal));
        Equal(new QueueSlowStep(new QueueSlow.Watching(null), null, null), Queue(Settling, new GameSpeed(2, 0), new GameSpeed(2, 0)));
        // There is no slowing while paused or from Start. Busy work moves Start to Settling.
        Null(Queue(Settling, Fast, Normal, paused: true).SlowTo);
        Null(Queue(QueueSlow.Start, Fast, Normal).SlowTo);
        Equal(Settling, Queue(QueueSlow.Start, Fast, Normal, busy: true).State);
        // At level 3, gear 2 beats gear 0, and level 1 counts as faster than level 0.
        True(QueueSlow.IsFaster(new GameSpeed(3, 2), new GameSpeed(3, 0)));
        False(QueueSlow.IsFaster(Slow, Normal));
        True(QueueSlow.IsFaster(Normal, new GameSpeed(0, 0)));
    }

    [Fact]
    public void QueueSlowedRestoresOnOrder()
    {
        var slowed = new QueueSlow.Slowed(Fast);

        // Quiet keeps Slowed, and busy work returns Fast for restoring. A change by hand drops to
        // Start without restoring. With slowing off, busy work goes to Settling without restoring.
        Equal(new QueueSlowStep(slowed, null, null), Queue(slowed, Normal, Normal));
        Equal(new QueueSlowStep(Settling, null, Fast), Queue(slowed, Normal, Normal, busy: true));
        Equal(new QueueSlowStep(QueueSlow.Start, null, null), Queue(slowed, Normal, Normal, byHand: true));
        Equal(new QueueSlowStep(Settling, null, null), Queue(slowed, Normal, Normal, canSlow: false, busy: true));
    }

    [Theory]
    [InlineData(QueueSlowTarget.Slow, 4)]
    [InlineData(QueueSlowTarget.Normal, 1)]
    [InlineData(QueueSlowTarget.Fast, 2)]
    public void QueueSlowTargetSpeed(QueueSlowTarget target, int level)
        => Equal(new GameSpeed(level, 0), new QueueSlowSettings(true, target).TargetSpeed);

    [Fact]
    public void RetiredQueueSettingThatIsNoTruthValueLeavesTheChoice()
        => Equal(QueueEmptyAction.Off, QueueEmptyActions.FromRetired("yes", QueueEmptyAction.Off));
}
