/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): the world's happenings:
 * emergencies and planned waves, trade drones, zombie waves and their damage, phone messages,
 * power, crop statistics and expeditions. Plain state the host's commands change as the game would.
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

    /// <summary>Starts an emergency; one already running is left as it is. A plan for it is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerCrisisEvent(int eventId)
    {
        Running.Add(eventId);
        _CacheArgs_k__BackingField.Items.RemoveAll(args => args._EventId_k__BackingField == eventId);
    }

    /// <summary>Plans the event to fire at the game hour.</summary>
    public void Plan(int eventId, int triggerHour)
        => _CacheArgs_k__BackingField.Add(new DynamicEventArgs { _EventId_k__BackingField = eventId, _TriggerHour_k__BackingField = triggerHour });
}

/// <summary>A trade drone's trip.</summary>
public class DroneTripComponent : AgentComponent
{
    /// <summary>True once the drone is back at the house.</summary>
    public bool IsHome { get; set; }

    /// <summary>True once the trip home has been settled.</summary>
    public bool ReturnSettled { get; set; }
}

/// <summary>Runs the trade drones.</summary>
public class StrangerTradeActiveManager : Il2CppObjectBase
{
    /// <summary>Every trip sent out.</summary>
    public List<DroneTripComponent> Trips { get; } = new();

    /// <summary>Sends a drone out on a trade trip.</summary>
    public DroneTripComponent SendDrone()
    {
        DroneTripComponent trip = new Agent().AddAgentComponent(new DroneTripComponent());
        Trips.Add(trip);
        return trip;
    }

    /// <summary>The drone of the trip reaches the house and its trip is settled.</summary>
    public void Land(DroneTripComponent trip)
    {
        trip.IsHome = true;
        SettleDroneReturn(trip);
    }

    /// <summary>Settles a trip that came home.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SettleDroneReturn(DroneTripComponent trip)
    {
        if (trip != null) trip.ReturnSettled = true;
    }

    /// <summary>Puts the drone models back after a load and settles the trips that came home meanwhile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestoreDroneModelState()
    {
        foreach (DroneTripComponent trip in Trips.ToArray())
        {
            if (trip.IsHome && !trip.ReturnSettled) SettleDroneReturn(trip);
        }
    }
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

    /// <summary>Starts a wave; its damage tallies start from zero.</summary>
    public void StartWave()
    {
        if (IsWaveRunning) return;
        IsWaveRunning = true;
        waveStructureDamage = 0;
        waveDeviceDamage = 0;
    }

    /// <summary>Ends the wave; its tallies stay for the report.</summary>
    public void EndWave() => IsWaveRunning = false;

    /// <summary>Zombies hit the house (true) or a trap or device (false); false when no wave runs.</summary>
    public bool Hit(bool isHouse, int damage)
    {
        if (!IsWaveRunning) return false;
        if (isHouse) waveStructureDamage += damage;
        else waveDeviceDamage += damage;
        return true;
    }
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
    /// <summary>The most power the house stores.</summary>
    public const float Capacity = 100f;

    /// <summary>Power stored.</summary>
    public float Stored { get; set; } = Capacity;

    /// <summary>True when no power is left.</summary>
    public bool IsPowerOff() => Stored <= 0f;
}

/// <summary>Gathers statistics as things change; the stand-in keeps none.</summary>
public class DataCollectionManager : Il2CppObjectBase
{
    /// <summary>The state of a ripe crop.</summary>
    public const int RipeState = 2;

    /// <summary>A plant changed state (0 seed, 1 growing, 2 ripe).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlantStateChanged(long plantId, int plantState)
    {
    }
}

/// <summary>Runs expeditions.</summary>
public class ExploreManager : Il2CppObjectBase
{
    /// <summary>True while the expedition's end is being processed (the trip home).</summary>
    public bool _hasEndProcessed;
}
