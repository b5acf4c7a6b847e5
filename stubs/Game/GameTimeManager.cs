/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the world's clock and speed
 * control. Levels: 0 paused, 1 normal, 2 fast (ChapterSpeedUp1), 3 fastest (ChapterSpeedUp2),
 * 4 the slow gear. The global time scale lives in TimeManager.
 */
using System.Runtime.CompilerServices;
using GameCore.Scripts;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>Why the game speeds time up for a while.</summary>
public enum SpeedUpType
{
    Sleep = 0,
    Holding = 1,
}

/// <summary>The world's clock and speed.</summary>
public class GameTimeManager : Il2CppObjectBase
{
    /// <summary>The slow gear's scale.</summary>
    public const float SlowScale = 0.5f;

    private int _speedLevel = 1;
    private bool _isHoldBoostActive;

    /// <summary>True once the world's clock runs.</summary>
    public bool IsGameStart { get; set; }

    /// <summary>True while the slow gear (level 4) is chosen.</summary>
    public bool IsSlowGearActive { get; set; }

    /// <summary>The world's time scale.</summary>
    public float BattleTimeScale { get; set; } = 1f;

    /// <summary>The scale before a temporary speed-up, or -1 when none runs.</summary>
    public float TempSpeedUpBeforeScale { get; set; } = -1f;

    /// <summary>The fast level's scale.</summary>
    public int ChapterSpeedUp1 { get; set; } = 2;

    /// <summary>The fastest level's scale, also the temporary speed-up's.</summary>
    public int ChapterSpeedUp2 { get; set; } = 4;

    /// <summary>The timer the clock runs on.</summary>
    public ITimer Timer { get; set; } = new CountUpTimer();

    /// <summary>The world's stage.</summary>
    public WorldStateType WorldStateType { get; set; } = WorldStateType.Start;

    /// <summary>Game seconds since the run began.</summary>
    public long TotalSeconds { get; set; }

    /// <summary>The largest game step one frame may take, as last set for a speed.</summary>
    public float MaxDeltaTime { get; private set; } = 0.1f;

    /// <summary>Times the countdown timers were told of a new scale.</summary>
    public int CountDownSyncs { get; private set; }

    /// <summary>The speed level, 0 to 4.</summary>
    public int GetSpeedLevel() => _speedLevel;

    /// <summary>True while time stands still.</summary>
    public bool IsPausedScale() => BattleTimeScale <= 0f;

    /// <summary>True while the hold-to-speed-up key holds a boost.</summary>
    public bool IsHoldBoostActive() => _isHoldBoostActive;

    /// <summary>True while the leading role has orders queued.</summary>
    public bool IsLeadingRoleBusy()
    {
        BattleLogicWorld world = BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;
        long id = world?._AgentManager?.GetLeadingRoleId() ?? 0L;
        ActionSource source = id == 0L ? null : world._ActionManager?.GetActionSource(id);
        return source != null && (source.CurrentAction != null || source.ParentList.Count > 0);
    }

    /// <summary>Seconds into the current day.</summary>
    public int GetSecond() => (int)(TotalSeconds % 86400L);

    /// <summary>The hour of the day, 0 to 23.</summary>
    public int GetHour24() => GetSecond() / 3600;

    /// <summary>Game seconds since the run began.</summary>
    public long GetTotalSeconds() => TotalSeconds;

    /// <summary>Lets one frame take a larger game step at a higher speed.</summary>
    public void ApplyGmMaxDeltaTime(float speed) => MaxDeltaTime = 0.1f * System.Math.Max(1f, speed);

    /// <summary>Tells the countdown timers the scale changed.</summary>
    public void NotifyCountDownTimerScaleSync() => CountDownSyncs++;

    /// <summary>The scale of a speed level.</summary>
    public float ScaleOf(int level) => level switch
    {
        0 => 0f,
        2 => ChapterSpeedUp1,
        3 => ChapterSpeedUp2,
        4 => SlowScale,
        _ => 1f,
    };

    /// <summary>Switches to a speed level (0 to 4).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeGameSpeed(int speed)
    {
        _speedLevel = speed is >= 0 and <= 4 ? speed : 1;
        IsSlowGearActive = _speedLevel == 4;
        TempSpeedUpBeforeScale = -1f;
        SetScale(ScaleOf(_speedLevel));
    }

    /// <summary>The game's idle slowdown: an idle leading role drops from a fast level to normal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIdleSlowdown()
    {
        if (_speedLevel is 2 or 3 && !IsLeadingRoleBusy() && TempSpeedUpBeforeScale < 0f) ChangeGameSpeed(1);
    }

    /// <summary>Runs time at the fastest scale for a while, remembering the scale to go back to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTempSpeedUp(SpeedUpType speedUpType, float duration)
    {
        if (TempSpeedUpBeforeScale < 0f) TempSpeedUpBeforeScale = BattleTimeScale;
        SetScale(ChapterSpeedUp2);
    }

    /// <summary>Ends a temporary speed-up, going back to the scale before it.</summary>
    public void StopTempSpeedUp()
    {
        if (TempSpeedUpBeforeScale < 0f) return;
        float before = TempSpeedUpBeforeScale;
        TempSpeedUpBeforeScale = -1f;
        SetScale(before);
    }

    /// <summary>The hold-to-speed-up key went down or up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoldSpeedBoost(bool held)
    {
        if (held == _isHoldBoostActive) return;
        _isHoldBoostActive = held;
        if (held) StartTempSpeedUp(SpeedUpType.Holding, 0f);
        else StopTempSpeedUp();
    }

    private void SetScale(float scale)
    {
        BattleTimeScale = scale;
        TimeManager.SetBattleTimeScale(scale);
        ApplyGmMaxDeltaTime(scale);
        NotifyCountDownTimerScaleSync();
    }
}
