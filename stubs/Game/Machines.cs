/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the machines that run jobs
 * (stove, barrel, dye vat, shredder, compressor) and the workbenches. A brew and a workbench job
 * finish by the world's game clock.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>A machine's job state, shared by the machines below.</summary>
public class MachineComponent : AgentComponent
{
    /// <summary>True while a job runs.</summary>
    public bool IsRunning { get; set; }

    /// <summary>The live world's game seconds since the run began, 0 without a world.</summary>
    public static long Now()
        => BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance._GameTimeManager?.GetTotalSeconds() ?? 0L : 0L;

    /// <summary>Starts a job.</summary>
    protected void StartJob()
    {
        IsRunning = true;
    }
}

/// <summary>A stove.</summary>
public class CookingComponent : MachineComponent
{
    /// <summary>Starts cooking.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartCooking() => StartJob();
}

/// <summary>A brewing barrel.</summary>
public class BrewComponent : MachineComponent
{
    /// <summary>The game hour (since the run began) the brew started.</summary>
    public int StartHour { get; set; }

    /// <summary>The hours a brew takes.</summary>
    public int TotalHours { get; set; } = 8;

    /// <summary>True while brewing; the brew is done once the game clock reaches its last hour.</summary>
    public bool IsBrewing()
    {
        if (IsRunning && Now() >= (StartHour + (long)TotalHours) * 3600L) IsRunning = false;
        return IsRunning;
    }

    /// <summary>Starts a brew now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginBrew()
    {
        StartHour = (int)(Now() / 3600L);
        StartJob();
    }
}

/// <summary>A dye vat.</summary>
public class DyeComponent : MachineComponent
{
    /// <summary>Starts dyeing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Begin() => StartJob();
}

/// <summary>A shredder.</summary>
public class ShredderComponent : MachineComponent
{
    /// <summary>Starts shredding.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginShred() => StartJob();
}

/// <summary>A compressor.</summary>
public class CompressorComponent : MachineComponent
{
    /// <summary>Starts compressing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginCompress() => StartJob();
}

/// <summary>A workbench's job.</summary>
public class ToolTableData : Il2CppObjectBase
{
    /// <summary>The making state.</summary>
    public const int Making = 1;

    /// <summary>The done state.</summary>
    public const int Done = 2;

    private int _state;

    /// <summary>The game second (since the run began) the making ends.</summary>
    public long DoneAt { get; set; }

    /// <summary>0 idle, 1 making, 2 done; making turns done once the game clock reaches DoneAt.</summary>
    public int State
    {
        get => _state == Making && MachineComponent.Now() >= DoneAt ? _state = Done : _state;
        set => _state = value;
    }
}

/// <summary>The workbenches' jobs.</summary>
public class ToolTableManager : Il2CppObjectBase
{
    /// <summary>Jobs by bench id.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<long, ToolTableData> ToolTableMap { get; set; } = new();

    /// <summary>Starts making at the bench for the given game seconds.</summary>
    public ToolTableData StartMaking(long benchId, long seconds)
        => ToolTableMap[benchId] = new ToolTableData { State = ToolTableData.Making, DoneAt = MachineComponent.Now() + seconds };
}
