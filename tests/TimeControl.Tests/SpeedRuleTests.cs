/*
 * Unit tests of the speed rules in src/Core: gears, levels, timers, the speed ladder and the hold
 * keys.
 */
using TimeControl.Core;
using Xunit;
using static TimeControl.Core.GameTimer;
using static Xunit.Assert;

namespace TimeControl.Tests.Rules;

/// <summary>
/// Checks the static speed helpers by comparing parsed lists, indexes, levels and step records with
/// literal values.
/// </summary>
public class SpeedRuleTests
{
    [Fact]
    public void ParseSpeedsSplitsDropsClampsAndDedupes()
    {
        // Commas, semicolons and spaces all separate entries, and blanks, words, NaN and Infinity
        // are dropped. 2 clamps to 0.95 and 5e-2 reads as 0.05. Input order is kept, with only one
        // 0.95 and nothing added for 1 or 0.
        Equal(new[] { 0.1f, 0.3f, 0.95f, 0.05f }, SlowGear.ParseSpeeds("0.1,,0.3;2 abc NaN Infinity 1 5e-2 0"));
        Empty(SlowGear.ParseSpeeds(""));
    }

    [Theory]
    [InlineData(-1, 3, SlowPress.FromSlowSpeed, 0)]
    [InlineData(2, 3, SlowPress.FromSlowSpeed, -1)]
    [InlineData(3, 3, SlowPress.FromSlowSpeed, 0)]
    [InlineData(1, 3, SlowPress.FromPause, 1)]
    [InlineData(-4, 3, SlowPress.FromPause, -1)]
    [InlineData(1, 3, SlowPress.FromOtherSpeed, -1)]
    [InlineData(0, 0, SlowPress.FromSlowSpeed, -1)]
    public void SlowNextIndex(int current, int count, SlowPress from, int next)
        => Equal(next, SlowGear.NextIndex(current, count, from));

    [Fact]
    public void PressFromLetsAPauseWin()
    {
        // A pause outranks the slow flag; on the fast side, level 3 counts as the fast speed.
        Equal(SlowPress.FromPause, SlowGear.PressFrom(true, true));
        Equal(SlowPress.FromSlowSpeed, SlowGear.PressFrom(false, true));
        Equal(SlowPress.FromOtherSpeed, SlowGear.PressFrom(false, false));
        Equal(FastPress.FromPause, FastGear.PressFrom(true, 3));
        Equal(FastPress.FromFastSpeed, FastGear.PressFrom(false, 3));
        Equal(FastPress.FromOtherSpeed, FastGear.PressFrom(false, 2));
    }

    [Fact]
    public void LabelsShowAtMostTwoDecimals()
    {
        // Trailing zeros go: 1 prints "1x", and 0.333 rounds to "0.33x".
        Equal("1x", SlowGear.Label(1f));
        Equal("0.33x", SlowGear.Label(0.333f));
    }

    [Fact]
    public void ParseMultiplesTrimsDropsClampsAndDedupes()
    {
        // 20 clamps to 10 and the later 10 is dropped as a duplicate. 1 clamps up to 1.1, and x,
        // NaN and blanks are dropped.
        Equal(new[] { 2f, 10f, 1.1f }, FastGear.ParseMultiples(" 2, 20,10 , x,NaN,,1"));
        Empty(FastGear.ParseMultiples(""));
    }

    [Theory]
    [InlineData(float.NaN, 1f)]
    [InlineData(50f, 10f)]
    public void ClampHoldMultiple(float multiple, float clamped) => Equal(clamped, FastGear.ClampHoldMultiple(multiple));

    [Fact]
    public void HeldScalesCapAtFortyAndAreNoneWhenNoFaster()
    {
        // 3 × 2 = 6, and 10 × 5 = 50 caps at 40. A base already at 40 gives null, as does a
        // multiple of 1.
        Equal(6f, FastGear.HeldScale(3f, 2f));
        Equal(40f, FastGear.HeldScale(10f, 5f));
        Null(FastGear.HeldScale(40f, 2f));
        Null(FastGear.HoldKeyScale(3f, 1f));
        Equal(6f, FastGear.HoldKeyScale(3f, 2f));
        Equal(40f, FastGear.HoldKeyScale(10f, 5f));
    }

    [Theory]
    [InlineData(1, 3, FastPress.FromFastSpeed, 2)]
    [InlineData(2, 3, FastPress.FromFastSpeed, 0)]
    [InlineData(7, 3, FastPress.FromFastSpeed, 1)]
    [InlineData(2, 3, FastPress.FromPause, 2)]
    [InlineData(2, 3, FastPress.FromOtherSpeed, 0)]
    [InlineData(2, 0, FastPress.FromOtherSpeed, 2)]
    [InlineData(2, 1, FastPress.FromFastSpeed, 0)]
    public void FastGearAfter(int gear, int level, FastPress from, int after)
        => Equal(after, FastGear.GearAfter(gear, 2, level, from));

    [Fact]
    public void FastestGearIsTheFirstLargestCountedFromOne()
    {
        // An empty list gives 0; in 2, 5, 3, 5 the first 5 sits at position 2.
        Equal(0, FastGear.FastestGear(Array.Empty<float>()));
        Equal(2, FastGear.FastestGear(new[] { 2f, 5f, 3f, 5f }));
    }

    [Theory]
    [InlineData(3, 2, 3, 2)]
    [InlineData(3, -1, 3, 0)]
    [InlineData(2, 5, 2, 0)]
    [InlineData(0, 2, 1, 0)]
    public void GameSpeedOf(int level, int gear, int pinned, int kept) => Equal(new GameSpeed(pinned, kept), GameSpeed.Of(level, gear));

    [Theory]
    [InlineData(false, 3, 0)]
    [InlineData(true, 4, 4)]
    [InlineData(true, 0, 1)]
    public void PauseToggleTarget(bool isPaused, int lastRunning, int target) => Equal(target, PauseToggle.Target(isPaused, lastRunning));

    [Theory]
    [InlineData(true, true, true, true, false, Expedition)]
    [InlineData(true, true, false, false, true, CountdownOver)]
    [InlineData(false, true, false, false, false, PrologueCountdown)]
    [InlineData(true, false, false, false, false, DayClock)]
    [InlineData(true, false, true, false, false, Other)]
    [InlineData(false, false, false, false, false, Other)]
    public void Classify(bool isUp, bool isDown, bool isFrozen, bool isExpedition, bool isOver, GameTimer timer)
        => Equal(timer, GameTimers.Classify(isUp, isDown, isFrozen, isExpedition, isOver));

    [Fact]
    public void Controlled()
    {
        // Without the flag, Expedition is controlled as Other.
        Equal(Other, GameTimers.Controlled(Expedition, false));
        Equal(Expedition, GameTimers.Controlled(Expedition, true));
    }

    [Fact]
    public void SpeedKeysWorkWhereTheyAreOurs()
    {
        // The pause key is live when the flag is set, and on PrologueCountdown or Expedition, but
        // not on DayClock. Game keys are ours on Expedition, and on PrologueCountdown only with
        // the flag clear.
        True(SpeedKeys.IsPauseKeyLive(true, Other));
        True(SpeedKeys.IsPauseKeyLive(false, PrologueCountdown));
        True(SpeedKeys.IsPauseKeyLive(false, Expedition));
        False(SpeedKeys.IsPauseKeyLive(false, DayClock));
        True(SpeedKeys.AreGameKeysOurs(true, Expedition));
        True(SpeedKeys.AreGameKeysOurs(false, PrologueCountdown));
        False(SpeedKeys.AreGameKeysOurs(true, PrologueCountdown));
        False(SpeedKeys.AreGameKeysOurs(false, DayClock));
    }

    [Fact]
    public void ParseCustomKeepsPlacesClampsAndReadsAtMostFive()
    {
        // Bad entries keep their place as null. 0.01 clamps to 0.05 and 100 to 40. At most five
        // entries are read, and null text yields an empty list.
        Equal(new float?[] { 2f, null, 0.05f, 40f }, SpeedLadder.ParseCustom("2, x, 0.01, 100"));
        Equal(5, SpeedLadder.ParseCustom("1,2,3,4,5,6,7").Count);
        Empty(SpeedLadder.ParseCustom(null));
    }

    [Theory]
    [InlineData(1.5f, 1)]
    [InlineData(2f, 2)]
    [InlineData(3.5f, 3)]
    public void LevelFor(float scale, int level) => Equal(level, SpeedLadder.LevelFor(scale, 2f, 3f));

    [Fact]
    public void BuildSortsRungsAndLevelsWinAtTheSameScale()
    {
        // Level 3's gear 2 adds 3 × 2 = 6. The custom 2 loses to level 2, null is skipped, and
        // 1.0005 adds no rung of its own.
        var ladder = SpeedLadder.Build(new[] { 0.5f }, 2f, 3f, new[] { 2f }, new float?[] { 2f, 1.5f, null, 1.0005f, 10f });

        Equal(new[] { 0.5f, 1f, 1.5f, 2f, 3f, 6f, 10f }, ladder.Select(step => step.Scale));
        Equal(new SpeedTarget.SlowSpeed(0), ladder[0].Target);
        Equal(new SpeedTarget.Custom(1.5f), ladder[2].Target);
        Equal(new SpeedTarget.Level(new GameSpeed(2, 0)), ladder[3].Target);
        Equal(new SpeedTarget.Level(new GameSpeed(3, 1)), ladder[5].Target);
        // Walking an empty ladder gives null.
        Null(SpeedLadder.Walk(Array.Empty<LadderStep>(), 1f, 1));
    }

    [Theory]
    [InlineData(1f, 1, 2f)]
    [InlineData(3f, 1, null)]
    [InlineData(1.5f, 1, 2f)]
    [InlineData(4f, 1, null)]
    [InlineData(1.5f, -1, 1f)]
    [InlineData(0.2f, -1, null)]
    [InlineData(1f, 0, null)]
    public void Walk(float from, int steps, float? landsOn)
    {
        var ladder = SpeedLadder.Build(new[] { 0.5f }, 2f, 3f, Array.Empty<float>(), Array.Empty<float?>());

        Equal(landsOn, SpeedLadder.Walk(ladder, from, steps)?.Scale);
    }

    /// <summary>
    /// A Holding state keeps the HeldFrom it started with, and Release and Cancel hand it back.
    /// </summary>
    private static readonly HeldFrom Before = new(false, false, new SpeedTarget.Level(new GameSpeed(1, 0)));
    private static readonly HeldFrom Now = new(true, true, new SpeedTarget.Level(new GameSpeed(0, 0)));
    private static readonly HoldKeys Spent = new HoldKeys.Spent();

    private static HoldStep Hold(HoldKeys state, bool fast = false, bool slow = false, bool game = false, bool canHold = true, bool byOthers = false)
        => HoldKeys.Next(state, new HoldSnapshot(fast, slow, canHold, byOthers, Now, game));

    [Fact]
    public void HoldKeysStartFastOverGameKeyOverSlow()
    {
        // With nothing pressed, Start stays. Fast beats the game key, which beats slow. If holding
        // is not allowed, a pressed key goes to Spent.
        Equal(new HoldStep(HoldKeys.Start, HoldCommand.Nothing), Hold(HoldKeys.Start));
        Equal(new HoldStep(new HoldKeys.Holding(HoldKind.Fast, Now), new HoldCommand.Start(HoldKind.Fast)),
            Hold(HoldKeys.Start, fast: true, slow: true, game: true));
        Equal(new HoldCommand.Start(HoldKind.GameKey), Hold(HoldKeys.Start, slow: true, game: true).Command);
        Equal(new HoldStep(Spent, HoldCommand.Nothing), Hold(HoldKeys.Start, slow: true, canHold: false));
    }

    [Fact]
    public void HoldKeysWhileHolding()
    {
        var slow = new HoldKeys.Holding(HoldKind.Slow, Before);

        // Adding fast during a slow hold switches the kind but keeps Before. Letting go releases
        // Before, and an outside change cancels to Spent with Before. Spent waits until every key
        // is up.
        Equal(new HoldStep(slow with { Kind = HoldKind.Fast }, new HoldCommand.Start(HoldKind.Fast)), Hold(slow, fast: true, slow: true));
        Equal(new HoldStep(slow, HoldCommand.Nothing), Hold(slow, slow: true));
        Equal(new HoldStep(HoldKeys.Start, new HoldCommand.Release(Before)), Hold(slow));
        Equal(new HoldStep(Spent, new HoldCommand.Cancel(Before)), Hold(slow, byOthers: true));
        Equal(Spent, Hold(Spent, game: true).State);
        Equal(HoldKeys.Start, Hold(Spent).State);
    }

    [Fact]
    public void CustomHoldNext()
    {
        var held = new CustomHold.Held(1.5f, 2);
        var suspended = new CustomHold.Suspended(1.5f, 2);

        // Start stays with the flags clear. Held turns Suspended when the first flag is set and
        // drops to Start on the last flag. Suspended returns to Held when the number matches 2 and
        // to Start on 3. Only Held reports a scale.
        Equal(CustomHold.Start, CustomHold.Next(CustomHold.Start, false, 2, false));
        Equal(suspended, CustomHold.Next(held, true, 0, false));
        Equal(CustomHold.Start, CustomHold.Next(held, false, 2, true));
        Equal(held, CustomHold.Next(held, false, 2, false));
        Equal(held, CustomHold.Next(suspended, false, 2, false));
        Equal(CustomHold.Start, CustomHold.Next(suspended, false, 3, false));
        Equal(suspended, CustomHold.Next(suspended, true, 0, false));
        Equal(1.5f, CustomHold.HeldScale(held));
        Null(CustomHold.HeldScale(suspended));
    }
}
