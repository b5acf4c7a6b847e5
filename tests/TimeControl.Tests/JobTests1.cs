/*
 * End-to-end tests of jobs 1 to 15 of PROJECT.md: each plays the plug-in through the stand-in host
 * (settings file, player commands) and checks what the player would see: the game's speed and pause
 * from `status`, the settings file, the logs. After them, the adapter branches these jobs rest on:
 * key names that name no key, the retired setting, log trimming, live against read-once settings,
 * where the pause key and the hold keys give way, the keys before the disaster, the trip home.
 */
using System.Text.RegularExpressions;
using TimeControl.Core;
using Xunit;
using static TimeControl.Tests.HostRun;

namespace TimeControl.Tests;

public class JobTests1
{
    private const string ReadOnceNotice = "Exiled's Toolkit is not installed, so settings are read once at start";

    [Fact]
    public void Job01_StartWritesEverySettingLogsTheHooksAndStartsTheTicker()
    {
        // A single second at home is enough for start-up: the settings file is written, the four
        // hooks are logged and the page scripts are sent.
        Played p = Run("enter home; wait 1");

        // The settings file is split into blank-line-separated blocks, and only a block holding a
        // "Name = " line counts as a setting, so section headers and the file's top comment are
        // not counted.
        string[] settings = p.Config.Split("\n\n").Where(b => Regex.IsMatch(b, @"^\w+ = ", RegexOptions.Multiline)).ToArray();
        Assert.True(settings.Length >= 50, $"{settings.Length} settings written");
        // Every setting block must carry a "## " line.
        Assert.All(settings, s => Assert.Contains("## ", s));
        Assert.Contains("SlowSpeeds = 0.5,0.25", p.Config);
        // Each of these lines must reach the console output, with the Info level and plug-in name,
        // and also the time log.
        foreach (string line in new[] { "===== Time Control 0.10.6 started", "speed changes watched", "hover highlight works while paused", "hold keys and custom speed keys read" })
        {
            Assert.Contains("[Info   : Time Control] " + line, p.Output);
            Assert.Contains(line, p.Log);
        }
        // These are the default 0.5 pause dimming, the wheel switch and the page watcher script.
        foreach (string sent in new[] { "opacity:0.5!important", "__tcWheelOn=true", PageWatch.Script })
            Assert.Contains(sent, p.Page);
    }

    [Fact]
    public void Job02_SettingsApplyAtOnceWithTheToolkitAndAreReadOnceWithoutIt()
    {
        // IdleFreeze is turned off during play and four seconds are then waited, which is long
        // enough for the default idle pause to fire if the change was not taken up.
        const string commands = "enter home; set Clock.IdleFreeze false; wait 4; status";
        Played live = Run(commands, isToolkitInstalled: true);
        Played once = Run(commands);

        // With the toolkit the change applies at once, so the game stays running. Without it the
        // idle pause still fires and the read-once notice is printed.
        Assert.Equal("no", Seen(live, "paused").Last());
        Assert.DoesNotContain(ReadOnceNotice, live.Output);
        Assert.Equal("yes", Seen(once, "paused").Last());
        Assert.Contains(ReadOnceNotice, once.Output);
    }

    [Fact]
    public void Job03_RetiredPauseOnQueueEmptyBecomesOnQueueEmptyPause()
    {
        // The file holds only the retired key, so the move to OnQueueEmpty = Pause is the only
        // thing that sets the new value.
        Played p = Run("", "[Alerts]\nPauseOnQueueEmpty = true\n");

        Assert.Contains("OnQueueEmpty = Pause", p.Config);
        Assert.DoesNotContain("PauseOnQueueEmpty", p.Config);
        Assert.Contains("PauseOnQueueEmpty = true moved to OnQueueEmpty = Pause", p.Log);
        Assert.Contains("on queue empty Pause", p.Output);
    }

    [Fact]
    public void Job04_SlowKeyGoesThroughTheSlowSpeedsHeldAgainstIdleSlowdown()
    {
        // The slow key is pressed four times. The wait 1 before the second status gives idle
        // slowdown a chance to step in.
        Played p = Run("enter home; key BackQuote; status; key BackQuote; wait 1; status; key BackQuote; status; key BackQuote; status",
            "[SlowButton]\nSlowSpeeds = 0.4,0.2\n");

        // The first press lands on 0.5x, the next two walk through the configured 0.4 and 0.2, and
        // the fourth wraps back to 0.5x. No idle-slowdown message may appear in the log.
        Assert.Equal(["0.5x", "0.4x", "0.2x", "0.5x"], Seen(p, "time scale"));
        Assert.DoesNotContain("slow button: game speed was", p.Log);
    }

    [Fact]
    public void Job05_FastestKeyGoesOnToMultiplesOfFastest()
    {
        Played p = Run("enter home; key Alpha3; status; key Alpha3; status; key Alpha3; status; key Alpha3; status",
            "[FastButton]\nFastSpeeds = 2,3\n");

        // Fastest alone is 4x. Further presses multiply it by each FastSpeeds entry (2 × 4 = 8x, 3
        // × 4 = 12x) and then wrap back to 4x.
        Assert.Equal(["4x", "8x", "12x", "4x"], Seen(p, "time scale"));
    }

    [Fact]
    public void Job06_PauseKeyPausesAndResumesTheLastSpeedAndCameraFollowMovesToG()
    {
        // Alpha2 sets 2x. Space pauses to 0x and then resumes 2x. Space must no longer centre the
        // camera; only G does.
        Played p = Run("enter home; key Alpha2; wait 0.5; key Space; wait 0.2; status; key Space; wait 0.2; status; key G");

        Assert.Equal(["0x", "2x"], Seen(p, "time scale"));
        // Exactly one camera action is allowed in the whole output, and it must follow the G key,
        // which proves Space did not trigger one.
        Assert.Single(Regex.Matches(p.Output, "key action CenterCameraOnSelf"));
        Assert.Contains("> key G\n[game] key action CenterCameraOnSelf", p.Output);
    }

    [Fact]
    public void Job07_GameSpeedKeysWorkBeforeTheDisasterAndOnExpeditions()
    {
        // Speed keys are tried during the pre-disaster countdown and again on an expedition. The
        // expected levels are 3 for Alpha3, 4 for the slow key, and 2 and 0 for Alpha2 and Alpha4.
        Played p = Run("enter countdown; key Alpha3; wait 0.3; status; key BackQuote; wait 0.3; status; "
            + "enter expedition; key Alpha2; wait 0.3; status; key Alpha4; wait 0.3; status");

        Assert.Equal(["3", "4", "2", "0"], Seen(p, "speed level"));
    }

    [Fact]
    public void Job08_HoldKeysHoldTheFastestAndSlowestSpeedWhileDown()
    {
        // Holding X gives 8x and holding K gives 0.25x, the slowest of the default 0.5,0.25.
        // Releasing either key returns to 1x.
        Played p = Run("enter home; hold X; wait 0.5; status; release X; wait 0.5; status; "
            + "hold K; wait 0.5; status; release K; wait 0.5; status");

        Assert.Equal(["8x", "1x", "0.25x", "1x"], Seen(p, "time scale"));
    }

    [Fact]
    public void Job09_SpeedKeys5To9RunCustomSpeedsKeptThroughPauseAndResume()
    {
        // SpeedKeys5To9 = 0.75,,6 maps Alpha5 to 0.75x, leaves Alpha6 empty and maps Alpha7 to 6x.
        // Pause and resume bring 0.75x back, and pressing the empty Alpha6 leaves 6x in place.
        Played p = Run("enter home; key Alpha5; wait 0.5; status; key Space; wait 0.5; status; key Space; wait 0.5; status; "
            + "key Alpha7; wait 0.5; status; key Alpha6; wait 0.5; status", "[Keys]\nSpeedKeys5To9 = 0.75,,6\n");

        Assert.Equal(["0.75x", "0x", "0.75x", "6x", "6x"], Seen(p, "time scale"));
    }

    [Fact]
    public void Job10_SpeedWheelStepsThroughEverySpeedButNotWhilePaused()
    {
        // The wheel moves one step per notch from 1x. +1 gives 2x, +2 gives 8x, and −5 from 8x
        // ends at 0.25x. While paused, wheel notches leave the speed at 0x.
        Played p = Run("enter home; wait 0.5; wheel 1; wait 0.3; status; wheel 2; wait 0.3; status; wheel -5; wait 0.3; status; "
            + "key Space; wait 0.3; wheel 2; wait 0.3; status");

        Assert.Equal(["2x", "8x", "0.25x", "0x"], Seen(p, "time scale"));
    }

    [Fact]
    public void Job11_GameHoldKeyRunsAtGameHoldKeySpeedTimesFastest()
    {
        // GameHoldKeySpeed 2.5 times the fastest 4x gives 10x while LeftShift is held, and 1x
        // returns on release.
        Played p = Run("enter home; hold LeftShift; wait 0.3; status; release LeftShift; wait 0.3; status",
            "[Keys]\nGameHoldKeySpeed = 2.5\n");
        // Here 1.5 × 4 = 6x would be slower than the 8x already set by two Alpha3 presses, and the
        // expected scale stays 8x.
        Played faster = Run("enter home; key Alpha3; key Alpha3; hold LeftShift; wait 0.3; status", "[Keys]\nGameHoldKeySpeed = 1.5\n");

        Assert.Equal(["10x", "1x"], Seen(p, "time scale"));
        Assert.Equal("8x", Seen(faster, "time scale").Single());
    }

    [Fact]
    public void Job12_SleepRunsAtTheFastestSpeedInsteadOfTheGamesSpeedUp()
    {
        // The same sleep is played twice: once with the default fast-forward (8x) and once with it
        // turned off, where the game's own speed-up (4x) shows.
        const string commands = "enter home; sleep 2; wait 0.5; status";
        Played on = Run(commands);
        Played off = Run(commands, "[Sleep]\nFastForwardSleep = false\n");

        Assert.StartsWith("asleep", Seen(on, "character").Single());
        Assert.Equal("8x", Seen(on, "time scale").Single());
        Assert.Equal("4x", Seen(off, "time scale").Single());
    }

    [Fact]
    public void Job13_WakingPausesAndTheNextOrderResumes()
    {
        // One hour of sleep plus ten seconds of waiting ends the sleep. On waking the game is
        // paused and the character is idle, and order 5 makes it busy and resumes at 1x.
        Played p = Run("enter home; sleep 1; wait 10; status; order 5; wait 0.5; status");

        Assert.Equal("idle", Seen(p, "character")[0]);
        Assert.StartsWith("busy", Seen(p, "character")[1]);
        Assert.Equal(["yes", "no"], Seen(p, "paused"));
        Assert.Equal("1x", Seen(p, "time scale").Last());
    }

    [Fact]
    public void Job14_IdleWithNothingQueuedPausesAfterTheDelayAndAnOrderResumes()
    {
        // With a one-second delay, the idle pause has not fired at 0.5 s but has fired by 1.5 s,
        // and the order then lifts it.
        Played p = Run("enter home; wait 0.5; status; wait 1; status; order 10; wait 0.3; status",
            "[Clock]\nIdleFreezeDelaySeconds = 1\n");

        Assert.Equal(["no", "yes", "no"], Seen(p, "paused"));
    }

    [Fact]
    public void Job15_FastSpeedsPauseKeyAndIdlePauseWorkOnExpeditions()
    {
        // Two Alpha3 presses reach 8x on an expedition. Space pauses and resumes it, and four idle
        // seconds then pause it, as the idle log line shows.
        Played p = Run("enter expedition; key Alpha3; wait 0.3; key Alpha3; wait 0.3; status; key Space; wait 0.3; status; "
            + "key Space; wait 0.3; status; wait 4; status");

        Assert.Equal(["8x", "0x", "8x", "0x"], Seen(p, "time scale"));
        Assert.Contains("idle: paused the game", p.Log);
    }

    [Fact]
    public void Settings_KeyNamesThatNameNoKeyFallBackAndSayWhat()
    {
        // Two key names are misspelt and one is "none". The "none" value must not count as a bad
        // name, though it still turns the hold-slow key off.
        Played bad = Run("enter home; key Space; wait 0.3; status; hold X; wait 0.5; status",
            "[Keys]\nPauseToggleKey = Spcae\nHoldFastKey = Ex\nHoldSlowKey = none\n");
        // This run checks that an invalid camera key falls back to G.
        Played camera = Run("enter home; key G", "[Keys]\nCenterCameraKey = Gee\n");

        Assert.Contains("PauseToggleKey 'Spcae' is not a Unity key name, pause toggle off", bad.Log);
        // The warning must be written after this session's start banner, so it is filed under the
        // current session.
        Assert.True(bad.Log.IndexOf("===== Time Control") < bad.Log.IndexOf("PauseToggleKey 'Spcae'"), "filed under this session's start");
        Assert.Contains("HoldFastKey 'Ex' is not a Unity key name, so that hold key is off", bad.Log);
        Assert.DoesNotContain("HoldSlowKey '", bad.Log);
        Assert.Contains("hold fast key None, hold slow key None", bad.Log);
        // With the pause key and the fast hold key both off, neither Space nor X changes the 1x
        // speed. Space then reaches the game's own camera action instead.
        Assert.Equal(["1x", "1x"], Seen(bad, "time scale"));
        Assert.Contains("> key Space\n[game] key action CenterCameraOnSelf", bad.Output);
        Assert.Contains("CenterCameraKey 'Gee' is not a Unity key name, using G", camera.Log);
        Assert.Contains("> key G\n[game] key action CenterCameraOnSelf", camera.Output);
    }

    [Fact]
    public void RetiredSetting_MovesOnlyTrueOntoAnUnchosenOnQueueEmptyButAlwaysLeavesTheFile()
    {
        // A false retired value moves nothing, so OnQueueEmpty keeps Off. A true value does not
        // override the Slow that was chosen. Either way the old key is removed from the file and
        // no move is logged.
        Played off = Run("", "[Alerts]\nPauseOnQueueEmpty = false\n");
        Played chosen = Run("", "[Alerts]\nPauseOnQueueEmpty = true\nOnQueueEmpty = Slow\n");

        Assert.Contains("OnQueueEmpty = Off", off.Config);
        Assert.Contains("OnQueueEmpty = Slow", chosen.Config);
        Assert.All(new[] { off, chosen }, p =>
        {
            Assert.DoesNotContain("PauseOnQueueEmpty", p.Config);
            Assert.DoesNotContain("moved to OnQueueEmpty", p.Log);
        });
    }

    [Fact]
    public void TimeLog_TrimmedToTheLastWholeLinesOnlyPastOneMebibyte()
    {
        // 64-byte lines: 16384 of them make exactly 1 MiB.
        string full = PlayWithOldLog(16384), over = PlayWithOldLog(16385);

        Assert.StartsWith(OldLine(0), full);
        // Past 1 MiB, every surviving old line must be whole and the newest (16384) must be kept.
        string[] kept = over.Split('\n').Where(l => l.StartsWith("old line")).ToArray();
        Assert.All(kept, l => Assert.Matches(@"^old line \d{5} x+$", l));
        Assert.Equal(OldLine(16384).TrimEnd('\n'), kept.Last());
        // The kept lines must come to 190 to 200 KiB, which is 3040 to 3200 lines of 64 bytes. The
        // trimmed log must also start on a line boundary and be followed by the new session
        // banner.
        Assert.InRange(kept.Length * 64, 190 * 1024, 200 * 1024);
        Assert.StartsWith("old line", over);
        Assert.Contains("===== Time Control 0.10.6 started", over);
    }

    [Fact]
    public void LiveSettings_RestartSettingsStayReadOnceWhileKeySettingsApplyAtOnce()
    {
        // SlowSpeeds is changed live from 0.4 to 0.2 and the hold-fast key is changed to Z. Two
        // slow presses give 0.5x and then 0.4x.
        Played p = Run("enter home; set SlowButton.SlowSpeeds 0.2; set Keys.HoldFastKey Z; key BackQuote; key BackQuote; status; "
            + "hold Z; wait 0.5; status", "[SlowButton]\nSlowSpeeds = 0.4\n", isToolkitInstalled: true);

        // The new SlowSpeeds value reaches the file but not the slow key, which still gives 0.4x,
        // while the live key change takes effect and holding Z gives 8x.
        Assert.Contains("SlowSpeeds = 0.2", p.Config);
        Assert.Equal(["0.4x", "8x"], Seen(p, "time scale"));
    }

    [Fact]
    public void PauseKey_GivesWayWhereTheGameBindsItWhileTypingAndWhileRebinding()
    {
        // Alpha1 is both the pause key and one of the game's own bindings. After Alpha2 sets 2x,
        // Alpha1 runs the game's action, which gives 1x, and does not pause.
        Played bound = Run("enter home; key Alpha2; wait 0.5; key Alpha1; wait 0.3; status", "[Keys]\nPauseToggleKey = Alpha1\n");
        Played typing = Run("enter home; typing on; key Space; wait 0.3; status");
        Played rebinding = Run("enter home; rebind on; key Space; wait 0.3; status");
        // The "rebind 0" run checks the pause key against a rebind opened on the first slot rather
        // than through "rebind on".
        Played rebindingFirst = Run("enter home; rebind 0; key Space; wait 0.3; status");

        Assert.Equal("1x", Seen(bound, "time scale").Single());
        Assert.Contains("Alpha1 is bound to one of the game's own actions, so it does not pause", bound.Log);
        Assert.Contains("typing True", typing.Log);
        Assert.Contains("Space pressed where it does not pause", rebinding.Log);
        // None of the four runs may end paused.
        Assert.All(new[] { bound, typing, rebinding, rebindingFirst }, p => Assert.Equal("no", Seen(p, "paused").Single()));
    }

    [Fact]
    public void Keys_WorkBeforeTheDisasterButLeaveExpeditionsAloneWhenTheSettingIsOff()
    {
        // Keys work during the countdown (2x, then 8x while X is held). On an expedition with
        // TimeControlOnExpeditions off, Alpha2, Space and X all leave 1x, and four idle seconds
        // bring no idle pause.
        Played p = Run("enter countdown; key Alpha2; wait 0.3; status; hold X; wait 0.5; status; release X; wait 0.5; "
            + "enter expedition; key Alpha2; wait 0.3; key Space; wait 0.3; hold X; wait 0.5; status; release X; wait 4; status",
            "[Expedition]\nTimeControlOnExpeditions = false\n");

        Assert.Equal(["2x", "8x", "1x", "1x"], Seen(p, "time scale"));
        Assert.DoesNotContain("idle: paused the game", p.Log);
    }

    [Fact]
    public void HoldKeys_LettingGoFromAPausePausesAgain()
    {
        // A hold started while paused gives 8x. Releasing it returns to the pause (0x) rather than
        // to 1x.
        Played p = Run("enter home; key Space; wait 0.3; hold X; wait 0.5; status; release X; wait 0.5; status");

        Assert.Equal(["8x", "0x"], Seen(p, "time scale"));
    }

    [Fact]
    public void HoldKeys_AKeyTheGameBindsOrAnEmptySlowListHoldsNothing()
    {
        // HoldFastKey is Alpha2, which the game binds, so holding it runs the game's own 2x.
        // Holding K with an empty SlowSpeeds then leaves that 2x unchanged, and both cases are
        // logged.
        Played p = Run("enter home; hold Alpha2; wait 0.5; status; release Alpha2; wait 0.5; hold K; wait 0.5; status",
            "[SlowButton]\nSlowSpeeds = \n[Keys]\nHoldFastKey = Alpha2\n");

        Assert.Equal(["2x", "2x"], Seen(p, "time scale"));
        Assert.Contains("Alpha2 is bound to one of the game's own actions, so it does not hold a speed", p.Log);
        Assert.Contains("HoldSlowKey holds the slowest of SlowSpeeds, which is empty", p.Log);
    }

    [Fact]
    public void Expedition_TripHomeIsNeverHeldPaused()
    {
        // After the expedition ends, the pause key, four idle seconds and losing focus must each
        // leave the game running. Every timer reading must still say the trip home is under way.
        Played p = Run("enter expedition; key Space; wait 0.3; expedition end; wait 0.5; status; key Space; wait 4; status; "
            + "focus off; wait 0.5; status");

        Assert.All(Seen(p, "timer"), t => Assert.Contains("expedition being finished", t));
        Assert.Equal(["no", "no", "no"], Seen(p, "paused"));
        // The pause taken before the end is lifted at speed level 1, and the later pause-key press
        // is logged as ignored.
        Assert.Contains("expedition: being finished while paused, resumed at speed level 1", p.Log);
        Assert.Contains("expedition: pause ignored until the trip home finishes", p.Log);
    }

    /// <summary>A 64-byte line of an old log.</summary>
    private static string OldLine(int i) => $"old line {i:00000} ".PadRight(63, 'x') + "\n";

    /// <summary>Starts the game on a folder whose time-control.log already holds the given old lines; returns the log after.</summary>
    private static string PlayWithOldLog(int lines)
    {
        // Each call gets a fresh temporary folder, so no log from another test can leak into it.
        string folder = Directory.CreateTempSubdirectory("time-control-").FullName;
        string log = Path.Combine(folder, "time-control.log");
        File.WriteAllText(log, string.Concat(Enumerable.Range(0, lines).Select(OldLine)));
        // Quitting straight away still starts the plug-in, which is enough to trim the log and
        // append the session banner.
        HostRun.Play("quit\n", folder: folder);
        return File.ReadAllText(log);
    }
}
