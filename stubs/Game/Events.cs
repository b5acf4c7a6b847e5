/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the world's happenings:
 * emergencies and planned waves, trade drones, zombie waves, phone messages, power, crop
 * statistics and expeditions.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>A planned dynamic event.</summary>
public class DynamicEventArgs : Il2CppObjectBase
{
    /// <summary>The event's configuration id.</summary>
    public int _EventId_k__BackingField;

    /// <summary>The game hour it fires at.</summary>
    public int _TriggerHour_k__BackingField;
}

/// <summary>Plans and runs emergencies.</summary>
public class DynamicEventManager : Il2CppObjectBase
{
    /// <summary>The planned events.</summary>
    public Il2CppSystem.Collections.Generic.List<DynamicEventArgs> _CacheArgs_k__BackingField = new();

    /// <summary>The emergencies running now, by event id.</summary>
    public HashSet<int> Running { get; } = new();

    /// <summary>True while the emergency runs.</summary>
    public bool IsCrisisRunning(int eventId) => Running.Contains(eventId);

    /// <summary>Starts an emergency; one already running is left as it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerCrisisEvent(int eventId) => Running.Add(eventId);

    /// <summary>Ends an emergency.</summary>
    public void EndCrisisEvent(int eventId) => Running.Remove(eventId);
}

/// <summary>A trade drone's trip.</summary>
public class DroneTripComponent : AgentComponent
{
    /// <summary>True once the trip home has been settled.</summary>
    public bool ReturnSettled { get; set; }
}

/// <summary>Runs the trade drones.</summary>
public class StrangerTradeActiveManager : Il2CppObjectBase
{
    /// <summary>Times the drone models were restored after a load.</summary>
    public int Restores { get; private set; }

    /// <summary>Settles a trip that came home.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SettleDroneReturn(DroneTripComponent trip)
    {
        if (trip != null) trip.ReturnSettled = true;
    }

    /// <summary>Puts the drone models back after a load.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestoreDroneModelState() => Restores++;
}

/// <summary>Runs the zombie waves.</summary>
public class TowerWaveManager : Il2CppObjectBase
{
    /// <summary>Damage this wave did to the house.</summary>
    public int waveStructureDamage;

    /// <summary>Damage this wave did to traps and devices.</summary>
    public int waveDeviceDamage;

    /// <summary>True while a wave runs.</summary>
    public bool IsWaveRunning { get; set; }

    /// <summary>True while a wave runs.</summary>
    public bool IsWaveActive() => IsWaveRunning;
}

/// <summary>The phone's messages.</summary>
public class PhoneSMSManager : Il2CppObjectBase
{
    /// <summary>Unread personal messages.</summary>
    public int Unread { get; set; }

    /// <summary>Unread official messages.</summary>
    public int Official { get; set; }

    /// <summary>Unread trade messages.</summary>
    public int Trade { get; set; }

    /// <summary>The unread counts by kind.</summary>
    public void GetUnreadCounts(out int unread, out int official, out int trade)
    {
        unread = Unread;
        official = Official;
        trade = Trade;
    }
}

/// <summary>The house's power.</summary>
public class PowerManager : Il2CppObjectBase
{
    /// <summary>Power stored.</summary>
    public float Stored { get; set; } = 100f;

    /// <summary>True when no power is left.</summary>
    public bool IsPowerOff() => Stored <= 0f;
}

/// <summary>Gathers statistics as things change.</summary>
public class DataCollectionManager : Il2CppObjectBase
{
    /// <summary>Each plant's last state, by plant id.</summary>
    public Dictionary<long, int> PlantStates { get; } = new();

    /// <summary>A plant changed state (2 is ripe).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlantStateChanged(long plantId, int plantState) => PlantStates[plantId] = plantState;
}

/// <summary>Runs expeditions.</summary>
public class ExploreManager : Il2CppObjectBase
{
    /// <summary>True while the expedition's end is being processed (the trip home).</summary>
    public bool _hasEndProcessed;
}
