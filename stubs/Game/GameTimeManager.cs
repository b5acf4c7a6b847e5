/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the world's clock and speed
 * control. Levels: 0 paused, 1 normal, 2 fast (ChapterSpeedUp1), 3 fastest (ChapterSpeedUp2),
 * 4 the slow gear. The global time scale lives in TimeManager. The world moves the clock on each
 * frame (Advance) and calls UpdateIdleSlowdown; a finished countdown brings the disaster a minute
 * of running time later.
 */
using System;
using System.Runtime.CompilerServices;
using GameCore.Scripts;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>Why the game speeds time up for a while.</summary>
public enum SpeedUpType
{
    /// <summary>While the character holds a long action, such as sleep.</summary>
    Holding = 0,
}

/// <summary>The world's clock and speed.</summary>
public class GameTimeManager : Il2CppObjectBase
{
    /// <summary>The slow gear's scale.</summary>
    public const float SlowScale = 0.5f;

    /// <summary>The scale the slow gear drops to while the leading role is idle.</summary>
    public const float IdleSlowScale = 0.3f;

    /// <summary>Game seconds of running time between the countdown's end and the disaster.</summary>
    public const int DisasterDelaySeconds = 60;

    private int _speedLevel = 1;
    private bool _isHoldBoostActive;
    private float _boostBeforeScale;
    private bool _isIdleSlowed;
    private double _fraction;
    private double _sinceCountdownOver;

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

    /// <summary>Lets one frame take a larger game step at a higher speed; the stand-in's frames need no limit.</summary>
    public void ApplyGmMaxDeltaTime(float speed)
    {
    }

    /// <summary>Tells the countdown timers the scale changed; the stand-in's countdown runs on the clock's game seconds.</summary>
    public void NotifyCountDownTimerScaleSync()
    {
    }

    /// <summary>The scale of a speed level.</summary>
    public float ScaleOf(int level) => level switch
    {
        0 => 0f,
        2 => ChapterSpeedUp1,
        3 => ChapterSpeedUp2,
        4 => SlowScale,
        _ => 1f,
    };

    /// <summary>Switches to a speed level (0 to 4); this ends any temporary speed-up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeGameSpeed(int speed)
    {
        _speedLevel = speed is >= 0 and <= 4 ? speed : 1;
        IsSlowGearActive = _speedLevel == 4;
        TempSpeedUpBeforeScale = -1f;
        _isHoldBoostActive = false;
        _isIdleSlowed = false;
        SetScale(ScaleOf(_speedLevel));
    }

    /// <summary>
    /// The game's idle slowdown, run every frame: on the slow gear an idle leading role drops the
    /// scale to IdleSlowScale, and being busy again brings the slow gear's scale back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIdleSlowdown()
    {
        if (!IsSlowGearActive || TempSpeedUpBeforeScale >= 0f) return;
        bool isIdle = !IsLeadingRoleBusy();
        if (isIdle && !_isIdleSlowed)
        {
            _isIdleSlowed = true;
            SetScale(IdleSlowScale);
        }
        else if (!isIdle && _isIdleSlowed)
        {
            _isIdleSlowed = false;
            SetScale(SlowScale);
        }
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

    /// <summary>
    /// The hold-to-speed-up key went down or up: the fastest scale while held, then the scale before
    /// it; a paused game, or one already at the fastest scale or faster, is not sped up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoldSpeedBoost(bool held)
    {
        if (held == _isHoldBoostActive || held && (IsPausedScale() || BattleTimeScale >= ChapterSpeedUp2)) return;
        _isHoldBoostActive = held;
        if (held) _boostBeforeScale = BattleTimeScale;
        SetScale(held ? ChapterSpeedUp2 : _boostBeforeScale);
    }

    /// <summary>
    /// Moves the clock and its timer on by the given game seconds; a countdown that is over brings
    /// the disaster (the day clock, after the disaster) once DisasterDelaySeconds have run.
    /// </summary>
    public void Advance(double gameSeconds)
    {
        _fraction += gameSeconds;
        long whole = (long)Math.Floor(_fraction);
        _fraction -= whole;
        TotalSeconds += whole;
        if (Timer is not CountDownTimer countdown) return;
        if (!countdown.IsCompleted)
        {
            countdown.Elapsed = (int)Math.Min(countdown.Duration, countdown.Elapsed + whole);
            return;
        }
        _sinceCountdownOver += gameSeconds;
        if (_sinceCountdownOver < DisasterDelaySeconds) return;
        Timer = new CountUpTimer();
        WorldStateType = WorldStateType.Start;
    }

    private void SetScale(float scale)
    {
        BattleTimeScale = scale;
        TimeManager.SetBattleTimeScale(scale);
        ApplyGmMaxDeltaTime(scale);
        NotifyCountDownTimerScaleSync();
    }
}
