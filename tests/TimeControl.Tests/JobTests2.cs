/*
 * End-to-end tests of jobs 16 to 31 of PROJECT.md: each plays the plug-in through the stand-in host
 * (settings file, player commands) and checks what the player would see: the game's speed, pause,
 * clock and buffs from `status`, the time log and the scripts sent to the game's web view. After
 * them, the adapter branches these jobs rest on: one pause per wave, a drone trip settled by a load,
 * danger against other alerts while holding the speed-up key, work started in a menu, screens that
 * keep time stopped, the page's replies and a send that fails, the alarm daily or once, and the
 * wake reward before and after 3 hours.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;
using Xunit;
using static TimeControl.Tests.HostRun;

namespace TimeControl.Tests;

public class JobTests2
{
    /// <summary>
    /// This setting turns the idle pause off so that it cannot mask the pause or resume a test is
    /// looking for. Settings added after it without a header fall into the [Clock] section.
    /// </summary>
    private const string NoIdle = "[Clock]\nIdleFreeze = false\n";

    [Fact]
    public void Job16_WaveEmergencyAndDroneArrivalEachPause()
    {
        // Between happenings, Space lifts the previous pause so that each status shows a fresh
        // pause.
        Played p = Run("enter home; wait 1; wave on; wait 0.5; status; key Space; wait 0.5; emergency; wait 0.5; status; "
            + "key Space; wait 0.5; drone; wait 0.5; status", NoIdle + "[Alerts]\nPauseOnDroneArrival = true\n");

        Assert.Equal(["yes", "yes", "yes"], Seen(p, "paused"));
        Assert.Contains("alert: a zombie wave started, paused the game", p.Log);
        Assert.Contains("alert: an emergency fired, paused the game", p.Log);
        Assert.Contains("alert: a trade drone came home, paused the game", p.Log);
    }

    [Fact]
    public void Job17_EmptyQueueSlowsToTheSetSpeedOrPauses()
    {
        // Alpha3 sets level 3. When the order finishes, the empty queue drops the game to level 1
        // (Normal), and the next order restores 3.
        Played slow = Run("enter home; wait 1; key Alpha3; order 3; wait 2; status; order 10; wait 0.5; status",
            NoIdle + "[Alerts]\nOnQueueEmpty = Slow\nQueueEmptySlowSpeed = Normal\n");
        Played pause = Run("enter home; wait 1; order 3; wait 4; status", NoIdle + "[Alerts]\nOnQueueEmpty = Pause\n");
        // After the slow key and Alpha2 set 2x, the empty queue drops to 0.25x, the slowest of the
        // default SlowSpeeds.
        Played lastSlow = Run("enter home; key BackQuote; key BackQuote; key BackQuote; key Alpha2; order 3; wait 6; status",
            NoIdle + "[Alerts]\nOnQueueEmpty = Slow\nQueueEmptySlowSpeed = Slow\n");

        Assert.Equal(["1", "3"], Seen(slow, "speed level"));
        Assert.Equal("0.25x", Seen(lastSlow, "time scale").Single());
        Assert.Equal("yes", Seen(pause, "paused").Single());
        Assert.Contains("t='Paused: queue empty'", pause.Page);
    }

    [Fact]
    public void Job18_MoreAlertsEachPauseOnce()
    {
        // The first happening joins wave on and house damage with PauseOnWave off, so only the
        // house hit pauses. In the pause log line, " in this wave" is stripped off by the regex
        // below.
        string[] happenings = ["wave on; damage house 5", "damage trap 3", "power off", "need satiety 25", "sick", "message",
            "message trade", "crop"];
        // Each happening is followed by half a second and Space, which resumes play. The long
        // waits then run to dusk and, after another Space, to the next dawn.
        Played p = Run("enter home; power on; wait 1; " + string.Join("; wait 0.5; key Space; ", happenings)
            + "; wait 0.5; key Space; wait 700; status; key Space; wait 720; status",
            NoIdle + "[Alerts]\nPauseOnWave = false\nPauseOnHouseHit = true\nPauseOnTrapHit = true\nPauseOnPowerOut = true\n"
            + "PauseOnLowNeed = true\nLowNeedPercent = 30\nPauseOnSick = true\nPauseOnPhoneMessage = true\n"
            + "PauseOnTradeMessage = true\nPauseOnCropRipe = true\nPauseOnDusk = true\nPauseOnDawn = true\n");

        string[] alerts = ["zombies damaged the house", "zombies damaged a trap", "the power went out", "satiety fell low",
            "the character fell ill", "a phone message came in", "a trade message came in", "a crop ripened", "evening came",
            "morning came"];
        // The ten alerts must be logged in exactly this order, each pausing once.
        Assert.Equal(alerts, Regex.Matches(p.Log, @"alert: (.+?)(?: in this wave)?, paused").Select(m => m.Groups[1].Value));
        // Dusk pauses at 19:00 on day 1 and dawn at 07:00 on day 2.
        Assert.Equal(["day 1 19:00", "day 2 07:00"], Seen(p, "clock"));
    }

    [Fact]
    public void Job19_DangerAlertPausesWhileHoldingTheSpeedUpKey()
    {
        // While the speed-up key is held, sickness (not a danger) leaves the game running, but an
        // emergency pauses it.
        Played p = Run("enter home; wait 1; hold LeftShift; wait 0.5; sick; wait 0.5; status; emergency; wait 0.5; status",
            NoIdle + "[Alerts]\nPauseOnSick = true\n");

        Assert.Equal(["no", "yes"], Seen(p, "paused"));
    }

    [Fact]
    public void Job20_AwayPausesAndBringsTheSpeedBack()
    {
        // Losing focus and opening the phone menu each pause the game, and regaining focus and
        // closing the menu bring back level 2. Each pause carries its own badge text.
        Played p = Run("enter home; wait 1; key Alpha2; focus off; wait 0.5; status; focus on; wait 0.5; status; "
            + "menu phone open; wait 0.5; status; menu phone close; wait 0.5; status", NoIdle);

        Assert.Equal(["yes", "no", "yes", "no"], Seen(p, "paused"));
        Assert.Equal("2", Seen(p, "speed level").Last());
        Assert.Contains("t='Paused: in background'", p.Page);
        Assert.Contains("t='Paused: menu open'", p.Page);
    }

    [Fact]
    public void Job21_MenuThatStopsTheWorldIsLifted()
    {
        // PauseInBag is turned off, so the bag stays open without a pause. The game stopped time
        // on opening it, and the clock only reads 08:02 after two seconds if that stop was lifted.
        Played p = Run("enter home; wait 1; menu bag open; wait 1; status", NoIdle + "PauseInBag = false\n");

        Assert.Equal("WebUI_BackpackUI", Seen(p, "menus").Single());
        Assert.Equal("day 1 08:02", Seen(p, "clock").Single());
        Assert.Contains("menu: the game stopped time as a menu opened, lifted it", p.Log);
    }

    [Fact]
    public void Job22_HoverHighlightKeepsTestingWhilePaused()
    {
        Played p = Run("enter home; key Space; status; wait 2; status", NoIdle);

        Assert.Equal(["yes", "yes"], Seen(p, "paused"));
        int[] tests = Seen(p, "hover tests").Select(int.Parse).ToArray();
        // Over two paused seconds the hover-test count must rise by 15 to 25, which shows
        // highlighting still runs while time is stopped.
        Assert.InRange(tests[1] - tests[0], 15, 25);
    }

    [Fact]
    public void Job23_BadgeNamesWhoPaused()
    {
        // This run reaches an idle pause, a pause-key pause and an emergency pause in turn. Each
        // badge must name its cause, and with every badge off the game still pauses but no badge
        // text is sent.
        const string commands = "enter home; wait 4; order 3; wait 0.5; key Space; wait 1; key Space; wait 0.5; emergency; wait 1; status";
        Played on = Run(commands);
        Played off = Run(commands, "[Display]\nIdleBadge = false\nPauseKeyBadge = false\nAlertBadge = false\n");

        Assert.Contains("t='Paused: idle'", on.Page);
        Assert.Contains("t='Paused'", on.Page);
        Assert.Contains("t='Paused: emergency'", on.Page);
        Assert.Equal("yes", Seen(off, "paused").Single());
        Assert.DoesNotContain("t='Paused", off.Page);
    }

    [Fact]
    public void Job24_SpeedButtonsBeforeTheDisasterAndOnExpeditionsTakeClicks()
    {
        // Clicks on the page's speed buttons set levels 3 and 0 during the countdown and level 2
        // on an expedition.
        Played p = Run("enter countdown; wait 1; click speed 3; wait 1; status; click speed 0; wait 1; status; "
            + "enter expedition; wait 1; click speed 2; wait 1; status", NoIdle);

        Assert.Equal(["3", "0", "2"], Seen(p, "speed level"));
        Assert.Contains("tc-speed-style", p.Page);
    }

    [Fact]
    public void Job25_PausedBannerIsDimmed()
    {
        Played dim = Run("enter home; wait 1; page reload; wait 1", "[Display]\nPauseOverlayOpacity = 0.3\n");
        Played full = Run("enter home; wait 1", "[Display]\nPauseOverlayOpacity = 1\n");

        // Sent at start, again once the page is first read, and again after the game rebuilds its pages.
        Assert.Equal(3, Regex.Matches(dim.Page, @"c='\.speedup-strip\.is-pause\{opacity:0\.3!important;pointer-events:none!important;\}'").Count);
        // At full opacity no dimming rule is sent at all.
        Assert.DoesNotContain("speedup-strip", full.Page);
    }

    [Fact]
    public void Job26_HeldSpeedShowsOnTheChipAndTheClockPage()
    {
        // With SlowSpeeds = 0.25, two slow presses reach 0.25x. The chip then shows it as level 4
        // and the clock page appends it to its text, and 8x shows as level 3.
        Played p = Run("enter home; wait 1; key BackQuote; key BackQuote; wait 1; status; key Alpha3; key Alpha3; wait 1; status",
            NoIdle + "[SlowButton]\nSlowSpeeds = 0.25\n");

        Assert.Equal(["0.25x", "8x"], Seen(p, "time scale"));
        Assert.Contains("t='0.25x',L=4", p.Page);
        Assert.Contains("n=b+' 0.25x'", p.Page);
        Assert.Contains("t='8x',L=3", p.Page);
    }

    [Fact]
    public void Job27_NotesUnderTheClock()
    {
        // An order of 60 minutes given at 08:01 finishes at 09:01. Night at 19:00 is 10h 5x min
        // away, and the wave planned for 22:00 is 13h 5x min away.
        const string commands = "enter home; wait 1; order 60; plan wave 22; wait 2";
        Played on = Run(commands, NoIdle);
        Played off = Run(commands, NoIdle + "[Display]\nOrderFinishTime = false\nNightCountdown = false\nWaveCountdown = false\n");

        Assert.Contains("t='Current order done at 09:01'", on.Page);
        Assert.Contains("t='Night in 11h'", on.Page);
        Assert.Matches(@"t='Night in 10h 5\dm\\u000aWave in 13h 5\dm'", on.Page);
        Assert.DoesNotContain("done at", off.Page);
        Assert.DoesNotContain("Night in", off.Page);
    }

    [Fact]
    public void Job28_AlarmPausesAtItsTimeOfDay()
    {
        // The 8:30 alarm has not rung after 29 s, pauses the game at 08:30 by 31 s, and Space
        // resumes it.
        Played p = Run("enter home; wait 29; status; wait 2; status; key Space; wait 1; status", NoIdle + "[Alarm]\nAlarmTime = 8:30\n");
        // A one-off 9:00 alarm falls inside a three-hour sleep. With PauseOnWake off, the pause
        // seen after waking is expected from the alarm, and Space resumes at 1x.
        Played onWaking = Run("enter home; sleep 3; wait 30; status; key Space; wait 1; status",
            NoIdle + "[Alarm]\nAlarmTime = 9\nAlarmDaily = false\n[Sleep]\nPauseOnWake = false\n");

        Assert.Equal(["no", "yes", "no"], Seen(p, "paused"));
        Assert.Equal("day 1 08:30", Seen(p, "clock")[1]);
        Assert.Contains("alarm: the alarm from the settings rang, paused the game", p.Log);
        Assert.Equal(["yes", "no"], Seen(onWaking, "paused"));
        Assert.Equal("1x", Seen(onWaking, "time scale").Last());
    }

    [Fact]
    public void Job29_LoadedSaveStartsPaused()
    {
        // StartPaused is appended after NoIdle's [Clock] header. Home and countdown start paused,
        // and Space resumes level 1. The expedition is expected to start running.
        Played p = Run("enter home; wait 1; status; key Space; wait 0.5; status; enter countdown; wait 1; status; "
            + "enter expedition; wait 1; status", NoIdle + "StartPaused = true\n");

        Assert.Equal(["yes", "no", "yes", "no"], Seen(p, "paused"));
        Assert.Equal("1", Seen(p, "speed level")[1]);
    }

    [Fact]
    public void Job30_SleepEndsAtTheWakeHourOrOnAnAlert()
    {
        // A ten-hour sleep begun at 08:01 ends at 12:01 because of WakeAtHour 12. With
        // WakeOnAlert, an emergency ends the sleep early and leaves the game paused.
        Played hour = Run("enter home; wait 1; sleep 10; wait 60; status", NoIdle + "[Sleep]\nWakeAtHour = 12\n");
        Played alert = Run("enter home; wait 1; sleep 10; wait 5; emergency; wait 2; status",
            NoIdle + "[Sleep]\nWakeOnAlert = true\nPauseOnWake = false\n");

        Assert.Equal("day 1 12:01", Seen(hour, "clock").Single());
        Assert.Equal("idle", Seen(hour, "character").Single());
        Assert.Equal("idle", Seen(alert, "character").Single());
        Assert.Equal("yes", Seen(alert, "paused").Single());
        Assert.Contains("sleep until: an alert paused the game, ended the sleep", alert.Log);
    }

    [Fact]
    public void Job31_WaitMenuFastForwardsThenPauses()
    {
        // Wait item 12 (two hours, as item 11 is one hour) fast-forwards at 8x from 08:01 and
        // pauses at 10:01. Alarm item 22, picked while paused, rings two hours later, around
        // 12:0x.
        Played p = Run("enter home; wait 1; click wait 12; wait 1; status; wait 20; status; key Space; click wait 22; wait 140; status",
            NoIdle + "[Display]\nWaitButton = true\n");

        Assert.Contains("tc-wait", p.Page);
        Assert.Equal(["8x", "0x", "0x"], Seen(p, "time scale"));
        Assert.Equal(["day 1 08:08", "day 1 10:01"], Seen(p, "clock")[..2]);
        Assert.StartsWith("day 1 12:0", Seen(p, "clock")[2]);
        Assert.Contains("alarm: the alarm set from the menu rang", p.Log);
    }

    [Fact]
    public void Alerts_SameWaveAndADroneTripSettledByALoadDoNotPauseAgain()
    {
        // A second wave-on during the same wave must not pause again, while a new wave after wave
        // off does. Drones that a load has already settled must not pause either.
        Played p = Run("enter home; wait 1; wave on; wait 0.5; key Space; wait 2; status; wave off; wait 0.5; wave on; wait 0.5; status; "
            + "key Space; load drones; wait 1; status", NoIdle + "[Alerts]\nPauseOnDroneArrival = true\n");

        Assert.Equal(["no", "yes", "no"], Seen(p, "paused"));
    }

    [Fact]
    public void HoldingSpeedUp_OnlyDangerAlertsPauseAndLowLifeIsDanger()
    {
        // Holding LeftShift runs at 4x. Sickness does not pause but life at 10 counts as danger
        // and does. With DangerPausesWhileHolding off, even an emergency leaves the game running.
        const string commands = "enter home; wait 1; hold LeftShift; wait 0.5; sick; wait 0.5; status; need life 10; wait 0.5; status";
        Played p = Run(commands, NoIdle + "[Alerts]\nPauseOnSick = true\nPauseOnLowNeed = true\n");
        Played off = Run(commands.Replace("need life 10", "emergency"), NoIdle + "[Alerts]\nDangerPausesWhileHolding = false\n");

        Assert.Equal("4x", Seen(p, "time scale")[0]);
        Assert.Equal(["no", "no"], Seen(off, "paused"));
        Assert.Equal(["no", "yes"], Seen(p, "paused"));
    }

    [Fact]
    public void Away_WorkStartedInAMenuRunsUntilDoneOrTheMenuCloses()
    {
        // An order started in the open bag runs at level 1 until it finishes and is then paused
        // again. A stove started in the cooking menu runs on, and a craft at the workbench runs
        // for a second and pauses once done.
        Played p = Run("enter home; wait 1; menu bag open; wait 0.5; order 10; wait 2; status; wait 10; status; menu bag close; "
            + "menu cooking open; wait 0.5; machine stove; wait 30; status; menu cooking close; menu workbench open; wait 0.5; "
            + "craft 1; wait 1; status; wait 5; status", NoIdle);

        Assert.Equal(["no", "yes", "no", "no", "yes"], Seen(p, "paused"));
        Assert.Contains("away: order or craft started in a menu, resumed speed level 1 until it is done", p.Log);
        Assert.Contains("away: the work started in the menu is done, paused the game again", p.Log);
    }

    [Fact]
    public void GameFreeze_ScreensOtherThanPlayerMenusKeepTimeStopped()
    {
        // The settings screen and the wave report keep time stopped even alongside the bag with
        // PauseInBag off. The clock holds at 08:01 and every menus reading reports the world
        // stopped.
        Played p = Run("enter home; wait 1; menu OutSetting open; wait 2; status; menu TowerWaveReport open; menu bag open; wait 2; status",
            NoIdle + "PauseInBag = false\n");

        Assert.All(Seen(p, "menus"), m => Assert.EndsWith(", world stopped", m));
        Assert.Equal(["day 1 08:01", "day 1 08:01"], Seen(p, "clock"));
    }

    [Fact]
    public void Page_RepliesAreReadAndUnknownItemsIgnored()
    {
        // Speed level 7 and wait item 99 are not known, so both clicks are ignored. A valid
        // speed-2 click then works. On the home day clock the buttons are not shown, and that
        // click leaves level 1.
        Played p = Run("enter countdown; wait 1; click speed 7; click wait 99; wait 1; status; click speed 2; wait 1; status; "
            + "enter home; click speed 3; wait 1; status", NoIdle + "[Display]\nWaitButton = true\n");
        // With SpeedButtons off, a countdown click changes nothing and no button style is sent.
        Played off = Run("enter countdown; wait 1; click speed 3; click wait 12; wait 1; status", NoIdle + "[Display]\nSpeedButtons = false\n");

        Assert.Equal(["1", "2", "1"], Seen(p, "speed level"));
        Assert.Equal(["1x", "2x", "1x"], Seen(p, "time scale"));
        Assert.Equal("1x", Seen(off, "time scale").Single());
        Assert.DoesNotContain("tc-speed-style", off.Page);
    }

    [Fact]
    public void Page_AFailedSendIsLoggedAndSentAgainOnceThePageIsBack()
    {
        // The idle pause fires during the four seconds the page is gone, so the badge send fails.
        // Once the page is back the badge is sent again.
        Played p = PlayWithPageGone("enter home; wait 1", "wait 4", "wait 1; status");

        Assert.Contains("pause badge: could not run script:", p.Log);
        Assert.Contains("pause badge: reachable again", p.Log);
        Assert.Equal("yes", Seen(p, "paused").Single());
        Assert.Contains("t='Paused: idle'", p.Page);
    }

    [Fact]
    public void Alarm_DailyRingsTheNextDayAgainAndOnceDoesNot()
    {
        // The 8:30 alarm rings, then play resumes at 8x until the next morning. The daily alarm
        // pauses there at day 2 08:30, while a one-off alarm rings neither then nor after the next
        // home load.
        const string commands = "enter home; wait 31; key Space; key Alpha3; key Alpha3; wait 185; status";
        Played daily = Run(commands, NoIdle + "[Alarm]\nAlarmTime = 8:30\n");
        Played once = Run(commands + "; enter home; wait 32; status", NoIdle + "[Alarm]\nAlarmTime = 8:30\nAlarmDaily = false\n");

        Assert.Equal("day 2 08:30", Seen(daily, "clock").Single());
        Assert.Equal("yes", Seen(daily, "paused").Single());
        Assert.Equal(["no", "no"], Seen(once, "paused"));
    }

    [Fact]
    public void Wake_VimAndVigorOnlyAfterThreeHoursOfSleep()
    {
        // Waking at 10:01 after under three hours of sleep withholds Vim and Vigor. Waking at 12
        // grants it.
        Played early = Run("enter home; wait 1; sleep 10; wait 60; status", NoIdle + "[Sleep]\nWakeAtHour = 10\n");
        Played late = Run("enter home; wait 1; sleep 10; wait 60; status", NoIdle + "[Sleep]\nWakeAtHour = 12\n");

        Assert.Equal("day 1 10:01", Seen(early, "clock").Single());
        Assert.Equal("none", Seen(early, "buffs").Single());
        Assert.Contains("under 3 h so Vim and Vigor held back", early.Log);
        Assert.Equal("Vim and Vigor", Seen(late, "buffs").Single());
    }

    /// <summary>
    /// Plays a session in this process (the only one here: every other session runs in a process of its own), with
    /// the game's web view gone (every script throws) for the middle commands, then back.
    /// </summary>
    private static Played PlayWithPageGone(string before, string gone, string after)
    {
        // A fresh folder and an in-process session are used so the test can swap the game's web
        // view between commands.
        string folder = Directory.CreateTempSubdirectory("time-control-").FullName;
        var output = new StringWriter();
        var session = new Host.Session(folder, false, output);
        void Play(string commands)
        {
            // Commands are split on "; " exactly as the other helpers' command strings are
            // written.
            foreach (string line in commands.Split("; ")) session.Run(line);
        }

        Play(before);
        // The prefab's web view is swapped for the failing proxy and then restored to the
        // session's own page object, so only the middle commands see the failures.
        CanvasWebViewPrefab prefab = ReduxUISystem.Instance.WebUILayer.canvasWebViewPrefab;
        prefab.WebView = DispatchProxy.Create<IWebView, GonePage>();
        Play(gone);
        prefab.WebView = session.Page;
        Play(after);
        // The result is built from the captured console text and the folder, from which the
        // settings file and logs are read.
        return new Played(output.ToString(), folder);
    }

    /// <summary>A web view whose page is gone: every script throws, as the browser does then.</summary>
    public class GonePage : DispatchProxy
    {
        /// <summary>
        /// Every IWebView member call lands here and throws, so each script send fails.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => throw new InvalidOperationException("the page is gone");
    }
}
