/*
 * Hooks two game methods with Harmony prefix and postfix pairs and keeps static counters that
 * callers drain through TakeEmergenciesFired and TakeDronesLanded. Each prefix notes, in a static
 * flag, whether the thing has not yet happened and belongs to the live BattleLogicWorld. Its
 * postfix reads that flag, counts only if the game's method actually made the change, and always
 * clears it. A third prefix, on the drone restore method, stamps the current frame so that drone
 * settlements in that same frame go uncounted. Use must run before anything is hooked or logged.
 */
using System;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using TimeControl.Core;
using UnityEngine;

namespace TimeControl.Adapters;

/// <summary>
/// Counts two things the core cannot see for itself, because both live inside the
/// game's Il2Cpp assembly: a fresh emergency starting and a trade drone trip coming home.
///
/// Each is read just before the game's own method runs and again just after it, and is
/// counted only when it changed and belongs to the world that is live.
/// </summary>
internal static class AlertSignals
{
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// Use replaces this; until then, messages are dropped.
    /// </summary>
    private static Action<string> _log = _ => { };

    /// <summary>
    /// Incremented by the postfixes and set back to zero by the matching Take method.
    /// </summary>
    private static int _emergenciesFired;
    private static int _dronesLanded;

    // What each prefix hands over to its postfix.
    private static bool _isCrisisNew;
    private static bool _isTripUnsettled;

    // Counted, so a game that no longer matches these names does not spam the log.
    private static int _failures;

    /// <summary>
    /// Set before patching is tried, so a hook that failed to install is not retried on a later
    /// Use.
    /// </summary>
    private static bool _isCrisisHooked;
    private static bool _isDroneHooked;

    /// <summary>
    /// Hooks whichever alerts have been switched on, each only once.
    /// </summary>
    public static void Use(Harmony harmony, AlertSettings settings, Action<string> log)
    {
        // The latest log replaces the earlier one even when no new hook is added.
        _log = log;

        if (settings.IsEmergencyOn && !_isCrisisHooked)
        {
            _isCrisisHooked = true;

            Patch(harmony, typeof(DynamicEventManager), nameof(DynamicEventManager.TriggerCrisisEvent),
                nameof(BeforeCrisis), nameof(AfterCrisis),
                done: "emergencies watched",
                consequence: "PauseOnEmergency will do nothing");
        }

        if (!settings.IsDroneArrivalOn || _isDroneHooked)
            return;

        // Both drone hooks share this one flag, so they are tried together and only once.
        _isDroneHooked = true;

        Patch(harmony, typeof(StrangerTradeActiveManager), nameof(StrangerTradeActiveManager.SettleDroneReturn),
            nameof(BeforeDroneSettle), nameof(AfterDroneSettle),
            done: "trade drone landings watched",
            consequence: "PauseOnDroneArrival will do nothing");

        // A trip settled in the same frame the game restores its drones comes from a load,
        // not from a trip finishing, so it is not counted as a landing.
        Patch(harmony, typeof(StrangerTradeActiveManager), nameof(StrangerTradeActiveManager.RestoreDroneModelState),
            nameof(BeforeDroneRestore), postfix: null,
            done: "drone trips settled by a load are told apart from landings",
            consequence: "a drone that came home while the game was closed may pause it once on loading");
    }

    /// <summary>True while a wave is active in the live world.</summary>
    public static bool IsWaveActive()
        => LiveWorld()?._TowerWaveManager?.IsWaveActive() ?? false;

    /// <summary>The emergencies that started since this was last asked, and forgets them.</summary>
    public static int TakeEmergenciesFired()
    {
        var n = _emergenciesFired;

        // Reading and zeroing are separate steps, with no locking.
        _emergenciesFired = 0;

        return n;
    }

    /// <summary>The drone trips that came home since this was last asked, and forgets them.</summary>
    public static int TakeDronesLanded()
    {
        var n = _dronesLanded;

        _dronesLanded = 0;

        return n;
    }

    private static void BeforeCrisis(DynamicEventManager __instance, int eventId)
    {
        // Cleared before the read, so a read that throws leaves it false and the postfix counts
        // nothing.
        _isCrisisNew = false;

        try
        {
            // A crisis already running before the call is not new, and a manager from a world that
            // is not live is ignored.
            _isCrisisNew = IsLive(__instance) && !__instance.IsCrisisRunning(eventId);
        }
        catch (Exception ex) { Fail("reading an emergency before it fires", ex); }
    }

    private static void AfterCrisis(DynamicEventManager __instance, int eventId)
    {
        try
        {
            // Counts once when an eventId that was not running before is running after the game's
            // call.
            if (_isCrisisNew && __instance.IsCrisisRunning(eventId))
                _emergenciesFired++;
        }
        catch (Exception ex) { Fail("counting an emergency", ex); }
        finally { _isCrisisNew = false; }
    }

    private static void BeforeDroneSettle(StrangerTradeActiveManager __instance, DroneTripComponent trip)
    {
        _isTripUnsettled = false;

        try
        {
            // The checks run in order. A null trip stops at once, a settle in a restore frame is
            // skipped, and then the manager must be live and the trip not yet settled.
            _isTripUnsettled = trip != null
                               && Time.frameCount != _droneRestoreFrame
                               && IsLive(__instance) && !trip.ReturnSettled;
        }
        catch (Exception ex) { Fail("reading a drone trip before it settles", ex); }
    }

    private static void AfterDroneSettle(DroneTripComponent trip)
    {
        try
        {
            // Only a trip that went from unsettled to settled during the call counts as a landing.
            if (_isTripUnsettled && trip != null && trip.ReturnSettled)
                _dronesLanded++;
        }
        catch (Exception ex) { Fail("counting a drone landing", ex); }
        finally { _isTripUnsettled = false; }
    }

    /// <summary>
    /// -1 matches no frame until a restore has been seen, because Time.frameCount is never
    /// negative.
    /// </summary>
    private static int _droneRestoreFrame = -1;

    private static void BeforeDroneRestore()
        => _droneRestoreFrame = Time.frameCount;

    /// <summary>
    /// Null before the world singleton exists, which makes IsWaveActive and both IsLive checks
    /// false.
    /// </summary>
    private static BattleLogicWorld LiveWorld()
        => BaseSingleton<BattleLogicWorld>.IsInstanceCreated
            ? BaseSingleton<BattleLogicWorld>.Instance
            : null;

    /// <summary>Whether the manager belongs to the live world, not a stale one.</summary>
    private static bool IsLive(DynamicEventManager events)
        => LiveWorld()?._DynamicEventManager?.Pointer == events.Pointer;

    private static bool IsLive(StrangerTradeActiveManager trade)
        => LiveWorld()?._StrangerTradeActiveManager?.Pointer == trade.Pointer;

    private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix,
        string done, string consequence)
    {
        try
        {
            // Any failure to patch is logged along with its consequence and then swallowed, so one
            // missing method does not stop the other hooks.
            harmony.Patch(AccessTools.Method(type, method),
                prefix: new HarmonyMethod(typeof(AlertSignals), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(AlertSignals), postfix));
            _log(done);
        }
        catch (Exception ex) { _log($"could not hook {type.Name}.{method}, {consequence}: {ex.Message}"); }
    }

    private static void Fail(string doing, Exception ex)
    {
        // Every failure is counted, but only the first three are logged. The fourth raises
        // _failures to 4 and writes nothing.
        _failures++;

        if (_failures <= MaxLoggedFailures)
            _log($"failed {doing} (logged {_failures} of {MaxLoggedFailures}): {ex}");
    }
}
