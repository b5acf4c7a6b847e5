/*
 * Unit tests of the page rules in src/Core: the scripts' replies, when a write is owed, the badge
 * text, the pause overlay and the wait menu.
 */
using TimeControl.Core;
using Xunit;
using static TimeControl.Core.GameTimer;
using static TimeControl.Core.Alert;
using static TimeControl.Core.ButtonsScript;
using static Xunit.Assert;

namespace TimeControl.Tests.Rules;

public class PageRuleTests
{
    [Fact]
    public void PageWatchRead()
    {
        // The reply is "ok:" followed by a number, "|" and a text. Only the first "|" splits, so
        // the text may hold more of them. A missing number or bar, an error reply or null gives
        // null.
        Equal(new PageLook(-17, "x"), PageWatch.Read("ok:-17|x"));
        Equal(new PageLook(5, "a|b"), PageWatch.Read("ok:5|a|b"));
        All(new[] { "ok:|", "ok:5", "error: x", null }, reply => Null(PageWatch.Read(reply)));
    }

    [Fact]
    public void PageGenerationCountsChangedOrFailedReads()
    {
        // The generation number rises only when the page's number changes or a read fails (null).
        // A changed text with the same number keeps 3, and Start goes to 1 on the first look.
        var gen3 = new PageGeneration(3, new PageLook(42, "a"));

        Equal(new PageGeneration(1, new PageLook(42, "a")), PageWatch.Next(PageGeneration.Start, new PageLook(42, "a")));
        Equal(new PageGeneration(3, new PageLook(42, "b")), PageWatch.Next(gen3, new PageLook(42, "b")));
        Equal(new PageGeneration(4, new PageLook(7, "a")), PageWatch.Next(gen3, new PageLook(7, "a")));
        Equal(new PageGeneration(4, null), PageWatch.Next(gen3, null));
    }

    private static readonly SpeedButtonsView Shown = new(HudPage.Home, 2, "0.5x");
    /// <summary>
    /// Drawn and Owed share the same view and differ only in the flag, where Owed marks a draw
    /// still to be sent. Unconfirmed is a removal not yet acknowledged.
    /// </summary>
    private static readonly ButtonsOnPage Drawn = new ButtonsOnPage.Drawn(Shown, false);
    private static readonly ButtonsOnPage Owed = new ButtonsOnPage.Drawn(Shown, true);
    private static readonly ButtonsOnPage Unconfirmed = new ButtonsOnPage.Removed(false);

    [Fact]
    public void ButtonsSyncPicksTheScript()
    {
        // When the shown view matches what is drawn, the first flag alone picks Collect and the
        // second alone picks Draw. A changed level always redraws. An owed draw waits until the
        // first flag is set. A null view removes unless the removal is still unconfirmed and only
        // the second flag is set. Start with no view does nothing.
        Equal(Collect, ButtonsSync.Next(Shown, Drawn, true, false));
        Equal(Draw, ButtonsSync.Next(Shown, Drawn, false, true));
        Equal(Draw, ButtonsSync.Next(Shown with { ActiveLevel = 3 }, Drawn, false, false));
        Equal(None, ButtonsSync.Next(Shown, Owed, false, false));
        Equal(Draw, ButtonsSync.Next(Shown, Owed, true, false));
        Equal(Remove, ButtonsSync.Next(null, Drawn, false, false));
        Equal(Remove, ButtonsSync.Next(null, Unconfirmed, true, false));
        Equal(None, ButtonsSync.Next(null, Unconfirmed, false, true));
        Equal(None, ButtonsSync.Next(null, ButtonsOnPage.Start, true, true));
    }

    [Fact]
    public void ButtonsSyncRemembersWhatWasSent()
    {
        // A sent Draw records the view as drawn, but without a view the old state is kept. A sent
        // Remove becomes unconfirmed, and a Collect changes nothing.
        Equal(Drawn, ButtonsSync.AfterSending(Draw, Shown, Owed));
        Equal(Owed, ButtonsSync.AfterSending(Draw, null, Owed));
        Equal(Unconfirmed, ButtonsSync.AfterSending(Remove, null, Drawn));
        Equal(Owed, ButtonsSync.AfterSending(Collect, Shown, Owed));
    }

    [Fact]
    public void ButtonsSyncTakeReply()
    {
        // An ok reply yields its clicks only when the flag is set. An error with the flag set
        // marks the buttons owed, and "no <page> frame" keeps them drawn. A plain "ok" confirms a
        // pending removal only when the flag is clear.
        Equal(new[] { 1, 4 }, ButtonsSync.TakeReply(Drawn, true, "ok:1,4").Clicks);
        Equal(Drawn, ButtonsSync.TakeReply(Drawn, true, "ok:1,4").OnPage);
        Equal(Drawn, ButtonsSync.TakeReply(Drawn, true, "no " + HudPages.FileName(HudPage.Home) + " frame").OnPage);
        Equal(Owed, ButtonsSync.TakeReply(Drawn, true, "error: x").OnPage);
        Equal(Drawn, ButtonsSync.TakeReply(Drawn, false, "error: x").OnPage);
        Empty(ButtonsSync.TakeReply(Drawn, false, "ok:1").Clicks);
        Equal(new ButtonsOnPage.Removed(true), ButtonsSync.TakeReply(Unconfirmed, false, "ok").OnPage);
        Equal(Unconfirmed, ButtonsSync.TakeReply(Unconfirmed, true, "ok").OnPage);
    }

    /// <summary>
    /// Buttons show only when switched on, and only on the countdown in normal mode or on an
    /// expedition in any mode. On the day clock they never show.
    /// </summary>
    [Theory]
    [InlineData(true, true, PrologueCountdown, true)]
    [InlineData(true, false, Expedition, true)]
    [InlineData(false, true, PrologueCountdown, false)]
    [InlineData(true, true, DayClock, false)]
    [InlineData(true, false, PrologueCountdown, false)]
    public void SpeedButtonsShow(bool isOn, bool isNormalMode, GameTimer timer, bool isShown)
        => Equal(isShown, SpeedButtons.ShouldShow(isOn, isNormalMode, timer));

    [Fact]
    public void SpeedButtonsViewAndClicks()
    {
        // A countdown view is on the Countdown page and carries level 0 for an input of 3, while
        // an expedition view uses the Home page and keeps 3.
        Equal(new SpeedButtonsView(HudPage.Countdown, 0, "s", true), SpeedButtons.View(PrologueCountdown, true, 3, "s", true));
        Equal(new SpeedButtonsView(HudPage.Home, 3, "s"), SpeedButtons.View(Expedition, false, 3, "s"));
        // From "ok:2,0,x,7,-1, 1,2" only 2, 0 and 2 survive, in order and with duplicates kept. x,
        // 7, −1 and " 1" (with its space) are dropped.
        Equal(new[] { 2, 0, 2 }, SpeedButtons.Clicks("ok:2,0,x,7,-1, 1,2"));
        Empty(SpeedButtons.Clicks("ok"));
        True(SpeedButtons.IsOk("ok:4"));
        False(SpeedButtons.IsOk(SpeedButtons.NotOnPage));
    }

    [Fact]
    public void WheelRepliesCountSignedNotches()
    {
        // Any reply beginning "ok" counts as success. Steps reads a signed number after "ok:" and
        // gives 0 when there is none or it does not parse.
        True(SpeedWheel.IsOk("ok"));
        True(SpeedWheel.IsOk("ok:abc"));
        False(SpeedWheel.IsOk(null));
        Equal(-3, SpeedWheel.Steps("ok:-3"));
        Equal(0, SpeedWheel.Steps("ok:abc"));
        Equal(0, SpeedWheel.Steps("ok"));
    }

    [Fact]
    public void BadgeNamesIdleBeforeAnAlertBeforeThePauseKey()
    {
        var all = new BadgeSettings(true, true, true);

        // The arguments run settings, paused, idle, pause key, alert. If not paused, the text is
        // empty. Idle wins before any alert, so with the idle badge off the text is empty even
        // with a wave given. Without idle, the alert's text shows, and the pause key's plain
        // "Paused" shows last.
        Equal("", PauseBadge.Text(all, false, true, true, Wave));
        Equal(Texts.PausedIdle.Pick(false), PauseBadge.Text(all, true, true, true, Wave));
        Equal("", PauseBadge.Text(all with { IsIdleBadgeOn = false }, true, true, true, Wave));
        Equal(Texts.PausedWave.Pick(true), PauseBadge.Text(all, true, false, true, Wave, true));
        Equal("", PauseBadge.Text(all with { IsAlertBadgeOn = false }, true, false, true, Wave));
        Equal(Texts.Paused.Pick(false), PauseBadge.Text(all, true, false, true));
        Equal("", PauseBadge.Text(all with { IsPauseKeyBadgeOn = false }, true, false, true));
        Equal("", PauseBadge.Text(all, true, false, false));
        // Every Alert value must map to its own distinct badge text.
        var texts = Enum.GetValues<Alert>().Select(alert => PauseBadge.AlertText(alert)).ToList();
        Equal(texts.Count, texts.Distinct().Count());
        Equal(Texts.PausedDroneBack, PauseBadge.AlertText(DroneArrival));
    }

    [Theory]
    [InlineData("a", "b", true, false, false, true)]
    [InlineData("a", "a", false, true, false, true)]
    [InlineData("a", "a", true, true, false, false)]
    [InlineData("a", "a", true, false, true, true)]
    [InlineData("", "", true, false, true, false)]
    [InlineData("a", "a", false, false, false, false)]
    public void BadgeShouldSend(string text, string last, bool isConfirmed, bool isDue, bool hasChanged, bool isSent)
        => Equal(isSent, PauseBadge.ShouldSend(text, last, isConfirmed, isDue, hasChanged));

    [Fact]
    public void BadgeScriptAndQuote()
    {
        Equal(PauseBadge.Script("", HudPage.Countdown), PauseBadge.Script("", HudPage.Home));
        Equal(@"'it\'s \\ \u00e9\u000a~'", PauseBadge.Quote("it's \\ \u00e9\n~"));
    }

    [Fact]
    public void OverlayOpacityAndCss()
    {
        // NaN falls back to the default and other values are clamped to 0..1. The CSS rounds 0.333
        // to two places, and 1 needs no rule.
        Equal(PauseOverlay.DefaultOpacity, PauseOverlay.ClampOpacity(float.NaN));
        Equal(0f, PauseOverlay.ClampOpacity(-1f));
        Equal(1f, PauseOverlay.ClampOpacity(2f));
        Equal(".speedup-strip.is-pause{opacity:0.33!important;pointer-events:none!important;}", PauseOverlay.Css(0.333f));
        Equal("", PauseOverlay.Css(1f));
    }

    [Theory]
    [InlineData("2x", "b", true, false, false, null, true)]
    [InlineData("2x", "2x", true, false, false, "Slow", false)]
    [InlineData("2x", "2x", false, true, false, null, true)]
    [InlineData("2x", "2x", true, false, true, null, true)]
    [InlineData("", "", true, false, true, null, false)]
    [InlineData("2x", "2x", true, true, false, "Slow", true)]
    [InlineData("2x", "2x", true, true, false, "Slow 2x", false)]
    [InlineData("2x", "2x", true, true, false, null, false)]
    public void ClockLabelShouldSend(string label, string last, bool isConfirmed, bool isDue, bool hasChanged, string pageText, bool isSent)
        => Equal(isSent, PageClock.ShouldSend(label, last, isConfirmed, isDue, hasChanged, pageText));

    [Theory]
    [InlineData("2x", "Slow 2x", true)]
    [InlineData("0.5x", "Slow 0.5x", true)]
    [InlineData("2x", "Slow 1.5x", false)]
    [InlineData("2x", "Slow", false)]
    [InlineData("2x", "Slow 2xx", false)]
    [InlineData("", "Slow", true)]
    [InlineData("", "Slow 2x", false)]
    [InlineData("", "Slow x", true)]
    [InlineData("", "Slow2x", true)]
    public void ClockLabelIsShown(string label, string pageText, bool isShown) => Equal(isShown, PageClock.IsShown(label, pageText));

    [Fact]
    public void SpeedChipViewAndShouldSend()
    {
        // With a held speed of 6 the chip shows level 3 with 6's label. Without one, the 0.5 slow
        // speed shows as level 4, and there is no chip when the first flag is set or no speed is
        // given. Sending follows the same rules as the badge.
        var chip = new SpeedChipView(3, SlowGear.Label(6f));

        Equal(chip, SpeedChip.View(false, 0.5f, 6f));
        Equal(new SpeedChipView(4, SlowGear.Label(0.5f)), SpeedChip.View(false, 0.5f, null));
        Null(SpeedChip.View(true, 0.5f, 6f));
        Null(SpeedChip.View(false, null, null));
        True(SpeedChip.ShouldSend(chip, null, true, false, false));
        True(SpeedChip.ShouldSend(chip, chip, false, true, false));
        True(SpeedChip.ShouldSend(chip, chip, true, false, true));
        False(SpeedChip.ShouldSend(null, null, true, false, true));
        False(SpeedChip.ShouldSend(chip, chip, true, true, false));
    }

    /// <summary>
    /// Ids 1 to 4 wait for a named moment, 30 and 31 cancel, and 11 and 21 are the first hour
    /// items. The round ids 10, 15, 20 and 25 map to nothing.
    /// </summary>
    public static TheoryData<int, WaitChoice> Choices => new()
    {
        { 1, new WaitChoice.WaitFor(WaitKind.Morning) }, { 2, new WaitChoice.WaitFor(WaitKind.AlarmHour) },
        { 3, new WaitChoice.WaitFor(WaitKind.Brew) }, { 4, new WaitChoice.WaitFor(WaitKind.Queue) },
        { 30, new WaitChoice.CancelWait() }, { 31, new WaitChoice.CancelAlarm() },
        { 11, new WaitChoice.WaitFor(WaitKind.Hours, 1) },
        { 21, new WaitChoice.AlarmIn(1) },
        { 10, null }, { 15, null }, { 20, null }, { 25, null },
    };

    [Theory]
    [MemberData(nameof(Choices))]
    public void WaitMenuChoiceFor(int id, WaitChoice choice) => Equal(choice, WaitMenu.ChoiceFor(id));

    [Fact]
    public void WaitMenuClicksKeepKnownIdsInOrder()
    {
        // Unknown 99, "+1" and " 2" are dropped, while known ids keep their order and repeats.
        Equal(new[] { 11, 30, 11 }, WaitMenu.Clicks("ok:11,99,30,+1, 2,11"));
        Empty(WaitMenu.Clicks("ok"));
        True(WaitMenu.IsOk("ok:11"));
        False(WaitMenu.IsOk(WaitMenu.NotOnPage));
    }

    [Fact]
    public void WaitGoalsAreAbsoluteAndNeedWhatTheyWaitFor()
    {
        // Take total second 1000 at 06:00. Morning (07:00) is 1000 + 3600 = 4600, the 8:00 alarm
        // is 1000 + 7200 = 8200, and four hours is 1000 + 14400. A goal with nothing to wait for
        // (no alarm, no brew, idle queue) is null, and so is an hours wait while busy.
        var at6 = new ClockReading(1000, 6 * 3600);
        WaitGoal Goal(WaitKind kind, int hours = 0, int? alarm = null, long? brew = null, bool busy = false)
            => WaitMenu.GoalFor(new(kind, hours), at6, alarm, brew, busy);

        Equal(new WaitGoal.At(4600, WaitKind.Morning), Goal(WaitKind.Morning));
        Equal(new WaitGoal.At(8200, WaitKind.AlarmHour), Goal(WaitKind.AlarmHour, alarm: 8 * 3600));
        Null(Goal(WaitKind.AlarmHour, brew: 5000, busy: true));
        Equal(new WaitGoal.At(1000 + 4 * 3600, WaitKind.Hours), Goal(WaitKind.Hours, 4));
        Null(Goal(WaitKind.Hours, alarm: 1, brew: 5000, busy: true));
        Equal(new WaitGoal.At(5000, WaitKind.Brew), Goal(WaitKind.Brew, brew: 5000));
        Null(Goal(WaitKind.Brew, alarm: 1, busy: true));
        Equal(new WaitGoal.QueueDone(0f), Goal(WaitKind.Queue, busy: true));
        Null(Goal(WaitKind.Queue, alarm: 1, brew: 5000));
    }

    private static WaitMenuInput Menu(WaitUntil wait = null, long? quickAt = null, int? alarm = null, bool brewing = false, bool busy = false,
        bool canWait = true, long total = 1000, int second = 6 * 3600)
        => new(HudPage.Home, wait ?? WaitUntil.Start, new(total, second), quickAt, alarm, brewing, busy, canWait, false);

    private static IEnumerable<(int, bool)> Items(WaitMenuLine line) => line.Items.Select(item => (item.Id, item.IsEnabled));

    [Fact]
    public void WaitMenuGatesWaitItemsButNotPauseInItems()
    {
        // When busy, the brew item is greyed for want of brewing and the alarm-hour item is absent
        // for want of an alarm, while the hour items stay enabled.
        var view = WaitMenu.View(Menu(busy: true));
        False(view.IsActive);
        Equal(new[] { (1, true), (3, false), (4, true) }, Items(view.Lines[0]));
        Equal(new[] { (11, true), (12, true), (13, true), (14, true) }, Items(view.Lines[1]));

        // With waiting locked, every wait item is greyed but the alarm items 21 to 24 stay usable.
        var locked = WaitMenu.View(Menu(alarm: 8 * 3600, brewing: true, busy: true, canWait: false));
        Equal(new[] { (1, false), (2, false), (3, false), (4, false) }, Items(locked.Lines[0]));
        All(locked.Lines[1].Items, item => False(item.IsEnabled));
        Equal(new[] { (21, true), (22, true), (23, true), (24, true) }, Items(locked.Lines[2]));
    }

    [Fact]
    public void WaitMenuShowsRunningWaitAndPause()
    {
        // The goal 8200 is two hours past 06:00, so it reads 08:00. The quick alarm at 4600 reads
        // 07:00. Each line then offers only its cancel item.
        var waiting = new WaitUntil.Waiting(new WaitGoal.At(8200, WaitKind.Hours), new GameSpeed(1, 0), DayClock);
        var view = WaitMenu.View(Menu(waiting, quickAt: 4600));

        True(view.IsActive);
        Equal(WaitTexts.Waiting.Pick(false) + "08:00", view.Lines[0].Text);
        Equal(new[] { (30, true) }, Items(view.Lines[0]));
        Equal(WaitTexts.AlarmAt.Pick(false) + "07:00", view.Lines[1].Text);
        Equal(new[] { (31, true) }, Items(view.Lines[1]));
        EndsWith(WaitTexts.QueueDone.Pick(false), WaitMenu.View(Menu(waiting with { Goal = new WaitGoal.QueueDone(0f) })).Lines[0].Text);
    }

    [Fact]
    public void WaitMenuIsSameMenu()
    {
        // The menu counts as the same when the total time differs by a whole day but the time of
        // day matches, and not when the time of day changes.
        True(WaitMenu.IsSameMenu(Menu(), Menu(total: 1000 + 86400)));
        False(WaitMenu.IsSameMenu(Menu(), Menu(second: 7 * 3600)));
    }
}
