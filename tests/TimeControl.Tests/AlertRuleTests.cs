/*
 * Unit tests of the alert rules in src/Core: the alert pause, the readings that raise the more
 * alerts, the alerts that pause while the speed-up is held, and the pace of the checks.
 */
using TimeControl.Core;
using Xunit;
using static TimeControl.Core.GameTimer;
using static TimeControl.Core.Alert;
using static Xunit.Assert;

namespace TimeControl.Tests.Rules;

public class AlertRuleTests
{
    /// <summary>
    /// Pauses for every kind of alert, and lets only HouseHit, Sick and Dusk pause among the extra
    /// alerts; the cases below rely on PowerOut being left out.
    /// </summary>
    private static readonly AlertSettings AllOn = new(true, true, true, true, AlertSet.Of(HouseHit, Sick, Dusk));
    /// <summary>
    /// The plain watching state: no wave seen on the last check and no empty-queue time counted.
    /// </summary>
    private static readonly AlertPause Quiet = new AlertPause.Watching(false, null);

    /// <summary>
    /// The step expected when watching goes on without a pause, keeping the given wave memory and
    /// empty-queue seconds.
    /// </summary>
    private static AlertStep Watch(bool wasWave, float? queue = null, bool resumes = false) => new(new AlertPause.Watching(wasWave, queue), null, resumes);

    /// <summary>
    /// Feeds one check into AlertPause.Next; the defaults are a calm check 0.1 s after the last
    /// one, on a waited timer that may be paused.
    /// </summary>
    private static AlertStep See(AlertPause state, bool canPause = true, bool paused = false, bool wave = false, int emergencies = 0,
        int drones = 0, bool busy = false, float elapsed = 0.1f, bool byHand = false, AlertSet more = default, bool holding = false,
        bool waited = true, AlertSettings? settings = null)
        => AlertPause.Next(state, new(canPause, paused, wave, emergencies, drones, busy, elapsed, byHand, more, holding, waited), settings ?? AllOn);

    [Fact]
    public void CanPauseNeedsAWaitedTimerAndNothingElseUsingIt()
    {
        // Only Expedition passes; CountdownOver fails even with every flag false, and any one flag
        // set stops the day clock.
        True(AlertPause.CanPause(Expedition, false, false));
        False(AlertPause.CanPause(CountdownOver, false, false));
        False(AlertPause.CanPause(DayClock, true, false));
        False(AlertPause.CanPause(DayClock, false, true));
        False(AlertPause.CanPause(DayClock, false, false, true));
    }

    [Fact]
    public void AlertSettling()
    {
        var state = AlertPause.Start;
        // The loop makes SettleChecks - 1 checks, one short of settling, so none may pause despite
        // the emergency and the waves.
        for (int check = 1; check < AlertPause.SettleChecks; check++)
        {
            var step = See(state, wave: check % 2 == 0, emergencies: 1);
            Null(step.PauseFor);
            state = step.State;
        }

        // The Unseen count carries the nine checks made.
        Equal(new AlertPause.Unseen(9), state);
        // The settling check does not pause for what is already on: it starts watching with the
        // wave marked as seen and, the queue being busy, its empty time at zero.
        Equal(Watch(true, 0f), See(state, wave: true, busy: true, emergencies: 1));
    }

    [Fact]
    public void WatchingRaisesInOrder()
    {
        // Of these, AllOn lets only Dusk and Sick pause.
        var more = AlertSet.Of(Dusk, Sick, PowerOut);

        // A new wave comes before emergencies, drones and extra alerts, and the hold remembers the
        // wave.
        Equal(new AlertStep(new AlertPause.Holding(Wave, true, null), Wave), See(Quiet, wave: true, emergencies: 1, drones: 1, more: more));
        // A wave already seen on the last check does not pause again.
        Equal(Watch(true), See(new AlertPause.Watching(true, null), wave: true));
        Null(See(Quiet, wave: true, settings: AllOn with { IsWaveOn = false }).PauseFor);
        // Each line from here drops the alert above it, tracing the order Emergency, DroneArrival,
        // QueueEmpty, Sick.
        Equal(Emergency, See(Quiet, emergencies: 2, drones: 1, more: more).PauseFor);
        Equal(DroneArrival, See(Quiet, drones: 1, more: more).PauseFor);
        // The queue had been empty 0.2 s; 0.15 s more is enough to pause for it.
        Equal(QueueEmpty, See(new AlertPause.Watching(false, 0.2f), elapsed: 0.15f, more: more).PauseFor);
        // Sick outranks Dusk, though both may pause.
        Equal(Sick, See(Quiet, more: more).PauseFor);
        // PowerOut is raised but is not among the alerts AllOn lets pause.
        Null(See(Quiet, more: AlertSet.Of(PowerOut)).PauseFor);
        Null(See(Quiet, emergencies: 1, settings: AllOn with { IsEmergencyOn = false }).PauseFor);
    }

    [Fact]
    public void WatchingDropsWhatItCannotPauseFor()
    {
        var dropped = Watch(true);

        // When the game is already paused, the wave is only marked as seen.
        Equal(dropped, See(Quiet, wave: true, paused: true));
        // While the speed-up is held a wave still pauses but a drone arrival does not; with
        // IsDangerWhileHoldingOn off the wave is dropped too.
        Equal(Wave, See(Quiet, wave: true, holding: true).PauseFor);
        Null(See(Quiet, drones: 1, holding: true).PauseFor);
        Equal(dropped, See(Quiet, wave: true, holding: true, settings: AllOn with { IsDangerWhileHoldingOn = false }));
    }

    [Fact]
    public void HoldingLetsGoOrWatchesAgain()
    {
        // Holding after a wave pause, with the wave still on and no empty-queue time.
        var holding = new AlertPause.Holding(Wave, true, null);

        // Paused and busy on a timer not waited: watching starts again with the resume flag set
        // and the empty time restarted at zero.
        Equal(Watch(false, 0f, true), See(holding, paused: true, busy: true, waited: false));
        // On a waited timer the hold stays, only updating the wave memory and the empty time.
        Equal(new AlertStep(holding with { WasWaveActive = false, QueueEmptySeconds = 0f }, null), See(holding, paused: true, busy: true));
        Equal(Watch(true), See(holding, wave: true));
        // A pause kept by hand ends the hold without asking to resume.
        Equal(Watch(false), See(holding, paused: true, byHand: true));
        // A new alert still pauses from the hold.
        Equal(DroneArrival, See(holding, drones: 1).PauseFor);
    }

    [Fact]
    public void ClampNeedPercent()
    {
        // 0 rises to 1 and 95 falls to 90.
        Equal(1, AlertMemory.ClampPercent(0));
        Equal(90, AlertMemory.ClampPercent(95));
    }

    /// <summary>
    /// Defaults read noon, every need at half, no hits, ailments or messages, and power on.
    /// </summary>
    private static AlertReadings Read(int? hour = 12, float? satiety = 0.5f, int? ailments = 0, int? house = 0, int? trap = 0,
        bool? powerOut = false, int? messages = 0, int? trades = 0, int ripe = 0)
        => new(hour, new NeedLevels(satiety, 0.5f, 0.5f, 0.5f, 0.5f), ailments, house, trap, powerOut, messages, trades, ripe);

    /// <summary>
    /// Reads last first, so the raised set compares now against it; both reads pass 20.
    /// </summary>
    private static AlertSet Raised(AlertReadings last, AlertReadings now)
        => AlertMemory.Next(AlertMemory.Next(AlertMemory.Start, last, 20).Memory, now, 20).Raised;

    /// <summary>
    /// A first reading has nothing to compare with, so only ripe plants raise despite the dusk
    /// hour, low satiety, hit, power cut and messages.
    /// </summary>
    [Fact]
    public void TheFirstReadingRaisesOnlyRipePlants()
        => Equal(AlertSet.Of(PlantRipe),
            AlertMemory.Next(AlertMemory.Start, Read(hour: 19, satiety: 0.1f, house: 3, powerOut: true, messages: 2, ripe: 1), 20).Raised);

    [Fact]
    public void LowNeedHysteresis()
    {
        // Satiety starts at 0.5 before the sequence.
        var memory = AlertMemory.Next(AlertMemory.Start, Read(), 20).Memory;
        var raised = new[] { 0.2f, 0.25f, 0.2f, 0.26f, 0.2f }.Select(level =>
        {
            var step = AlertMemory.Next(memory, Read(satiety: level), 20);
            memory = step.Memory;
            return step.Raised.Has(LowSatiety);
        }).ToArray();

        // 0.2 raises, 0.25 neither raises nor re-arms, so the next 0.2 stays quiet until 0.26
        // re-arms it.
        Equal(new[] { true, false, false, false, true }, raised);
        // An unknown satiety before does not count as a fall.
        True(Raised(Read(satiety: null), Read(satiety: 0.1f)).IsEmpty);
    }

    [Fact]
    public void HitsPowerSicknessAndMessagesAreRaisedOnAChange()
    {
        // House going 0 to 3 and trap 5 to 3 raise; house 3 to 5 and trap 3 to 0 raise nothing.
        Equal(AlertSet.Of(HouseHit, TrapHit), Raised(Read(house: 0, trap: 5), Read(house: 3, trap: 3)));
        True(Raised(Read(house: 3, trap: 3), Read(house: 5, trap: 0)).IsEmpty);
        Equal(AlertSet.Of(PowerOut, Sick, PhoneMessage, TradeMessage),
            Raised(Read(), Read(powerOut: true, ailments: 1, messages: 1, trades: 2)));
        // Falling counts with the power still out raise nothing, nor do unknown readings before.
        True(Raised(Read(powerOut: true, ailments: 2, messages: 3), Read(powerOut: true, ailments: 1, messages: 0)).IsEmpty);
        True(Raised(Read(powerOut: null, ailments: null), Read(powerOut: true, ailments: 1)).IsEmpty);
    }

    [Fact]
    public void DuskAndDawnAreRaisedWhenTheHourCrosses()
    {
        // Only crossing into 19:00 or 07:00 raises; a later hour, or an unknown one before, does
        // not.
        Equal(AlertSet.Of(Dusk), Raised(Read(hour: 18), Read(hour: 19)));
        Equal(AlertSet.Of(Dawn), Raised(Read(hour: 6), Read(hour: 7)));
        True(Raised(Read(hour: 19), Read(hour: 20)).IsEmpty);
        True(Raised(Read(hour: null), Read(hour: 19)).IsEmpty);
    }

    [Fact]
    public void DangerWatchAndCheckPaceCountFromTheLastRead()
    {
        // A read at 1 s makes the next one due at 1.25 s; the start is due at once.
        var read = DangerWatch.Start.Read(1f, true);
        True(DangerWatch.Start.IsDue(0f));
        Equal(new DangerWatch(1.25f, true), read);
        False(read.IsDue(1.2f));

        var pace = new CheckPace(0.6f, 0.5f);
        // From the start, a take at 0.5 s is due with 0 s elapsed; then 0.55 s is before the 0.6 s
        // due time, 0.75 s is due with 0.25 s since the last take, and a forced take at 0.55 s is
        // due with 0.05 s.
        Equal(new CheckDue(new CheckPace(0.5f + CheckPace.Seconds, 0.5f), 0f), CheckPace.Take(CheckPace.Start, 0.5f, false));
        Null(CheckPace.Take(pace, 0.55f, false));
        Equal(new CheckDue(new CheckPace(0.75f + CheckPace.Seconds, 0.75f), 0.25f), CheckPace.Take(pace, 0.75f, false));
        Equal(new CheckDue(new CheckPace(0.55f + CheckPace.Seconds, 0.55f), 0.55f - 0.5f), CheckPace.Take(pace, 0.55f, true));
    }
}
