/*
 * Gathers the values that the alert checks compare against, once per call to Read. A Harmony
 * postfix adds to a static ripe-crop tally between reads. Read takes and clears that tally, then
 * reads from the live world only the values whose alerts are on in the given set, each through
 * Try. All state is static and shared by every caller: the tally, the failure count that limits
 * logging, the log sink and the hook flag. Use stores the log sink, so failures from calls made
 * before it go nowhere.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using TimeControl.Core;

namespace TimeControl.Adapters;

/// <summary>Reads the world for alert signals: how many crops have ripened since the last read, the
/// character's five need values (satiety, morale, stamina, health, vitality), the character's ailment
/// count, this wave's structure damage and trap damage, the power-cut flag, and the number of unread
/// phone and trade messages. Every read that touches the game can throw (the world or a manager can
/// be null, an API can change between game versions); one failing read must not keep the other reads
/// from running, so each is caught, logged (a few times), and gives no value.</summary>
internal static class MoreAlertSignals
{
    /// <summary>
    /// Only the first three failures, counted across every read and the hook, are written to the
    /// log; later ones still raise the count but stay silent.
    /// </summary>
    const int MaxLoggedFailures = 3;
    /// <summary>
    /// The plantState value that the postfix counts; every other state change is ignored.
    /// </summary>
    const int RipePlantState = 2;
    /// <summary>
    /// The BuffType value counted as an illness, and only when the buff's config is not marked
    /// good.
    /// </summary>
    const int IllnessBuffType = 1;
    /// <summary>
    /// The five need alerts; if any one of them is on, Read fetches all five needs in one call.
    /// </summary>
    static readonly Alert[] NeedAlerts = { Alert.LowSatiety, Alert.LowMorale, Alert.LowStamina, Alert.LowHealth, Alert.LowVitality };

    /// <summary>
    /// Ripe crops seen by the postfix since the last take; the hook adds to it, and Read and Forget
    /// empty it.
    /// </summary>
    static int _plantsRipened;
    static int _failures;
    /// <summary>The log for this assembly, set in Use.</summary>
    static Action<string> _log = static _ => { };
    /// <summary>Set once the hook is in place, so the method is patched at most once.</summary>
    static bool _isPlantHooked;

    /// <summary>Patches OnPlantStateChanged for the ripe-crop signal.</summary>
    public static void Use(Harmony harmony, AlertSet on, Action<string> log)
    {
        _log = log;
        // The log is stored before this check, so reads log even when the crop alert is off. The
        // flag is set before patching, so a patch that fails is not tried again on a later call.
        if (!on.Has(Alert.PlantRipe) || _isPlantHooked) return;
        _isPlantHooked = true;
        try
        {
            // A postfix runs after the game's own handler, so the state change has already
            // happened when it is counted.
            harmony.Patch(
                AccessTools.Method(typeof(DataCollectionManager), "OnPlantStateChanged"),
                postfix: new HarmonyMethod(typeof(MoreAlertSignals), nameof(AfterPlantStateChanged)));
            _log("ripe crops watched");
        }
        catch (Exception ex)
        {
            _log($"could not hook DataCollectionManager.OnPlantStateChanged, PauseOnCropRipe will do nothing: {ex.Message}");
        }
    }

    public static AlertReadings Read(GameTimeManager time, AlertSet on)
    {
        // The tally is taken before the world check, so crops counted while no world exists are
        // dropped rather than carried into the next read.
        int ripeCrops = TakePlantsRipened();
        BattleLogicWorld? world = LiveWorld();
        // With no world, no game value is read at all and the ripe tally taken above is lost.
        if (world is null) return default;

        (int Unread, int Trade)? messages = on.Has(Alert.PhoneMessage) || on.Has(Alert.TradeMessage)
            ? Try("reading the phone's unread messages", world, UnreadCounts) : null;
        int? hour = on.Has(Alert.Dusk) || on.Has(Alert.Dawn)
            ? Try<GameTimeManager, int>("reading the hour", time, t => t.GetHour24()) : null;
        // A failed or null needs read becomes default levels rather than no value, so the readings
        // always carry a NeedLevels.
        NeedLevels needs = IsAnyNeedWatched(on)
            ? Try("reading the character's needs", world, ReadNeeds) ?? default
            : default;
        int? illnesses = on.Has(Alert.Sick) ? Try("reading illnesses", world, Ailments) : null;
        // The null-conditional turns a missing wave manager into null, which Try passes on as no
        // value, the same as a read that throws.
        int? houseDamage = on.Has(Alert.HouseHit) ? Try("reading the wave's damage to the house", world, w => w._TowerWaveManager?.waveStructureDamage) : null;
        int? trapDamage = on.Has(Alert.TrapHit) ? Try("reading the wave's damage to traps", world, w => w._TowerWaveManager?.waveDeviceDamage) : null;
        bool? powerOut = on.Has(Alert.PowerOut) ? Try("reading the power", world, w => w._PowerManager?.IsPowerOff()) : null;
        return new AlertReadings(hour, needs, illnesses, houseDamage, trapDamage, powerOut,
            on.Has(Alert.PhoneMessage) ? messages?.Unread : null,
            on.Has(Alert.TradeMessage) ? messages?.Trade : null,
            on.Has(Alert.PlantRipe) ? ripeCrops : 0);
    }

    /// <summary>
    /// Clears the tally without using it, through the same take-and-reset step that Read uses.
    /// </summary>
    public static void Forget() => TakePlantsRipened();

    /// <summary>Takes the ripe-crop count and resets it, so a world change starts the count again.</summary>
    static int TakePlantsRipened()
    {
        int count = _plantsRipened;
        _plantsRipened = 0;
        return count;
    }

    static bool IsAnyNeedWatched(AlertSet on)
    {
        foreach (Alert alert in NeedAlerts) if (on.Has(alert)) return true;
        return false;
    }

    /// <summary>Reads the leading character's five needs, each as a fraction of its cap; each read is
    /// checked with ContainsKey.</summary>
    static NeedLevels? ReadNeeds(BattleLogicWorld world)
    {
        // Any missing link (agent manager, leading role, attribute component or its dictionary)
        // gives null, which Read turns into default needs.
        var leader = world._AgentManager?.GetLeadingRole();
        AttributeComponent? attributes = leader == null ? null : AgentTools.GetAgentComponent<AttributeComponent>(leader);
        if (attributes?.AttrDict is null) return null;
        // One scaling ratio, read once and shared by all five need reads in this call.
        float ratio = GameKey.Attr_ScalingRatio;
        return new NeedLevels(
            Fraction(attributes, AttrName.Satiety, AttrName.MaxSatiety, ratio),
            Fraction(attributes, AttrName.Mood, AttrName.MaxMood, ratio),
            Fraction(attributes, AttrName.HP, AttrName.MaxHP, ratio),
            Fraction(attributes, AttrName.Health, AttrName.MaxHealth, ratio),
            Fraction(attributes, AttrName.Power, AttrName.MaxPower, ratio));
    }

    /// <summary>A need's total as a fraction of its cap, or null when either is missing or the cap is
    /// not positive.</summary>
    static float? Fraction(AttributeComponent attributes, AttrName need, AttrName max, float ratio)
    {
        float? value = Raw(attributes, need, ratio);
        float? ceiling = Raw(attributes, max, ratio);
        // Needs a present value and a cap above zero; without the cap check, a zero cap would
        // divide into infinity or NaN.
        if (value is not { } current || ceiling is not > 0f) return null;
        // For example, a current value of 40 against a cap of 80 gives 0.5.
        return current / ceiling.Value;
    }

    static float? Raw(AttributeComponent attributes, AttrName name, float ratio)
    {
        // Checking the key first keeps a missing attribute away from the total getters and reports
        // it as null.
        if (!attributes.AttrDict.ContainsKey(name)) return null;
        // Float attributes are multiplied by the ratio; int attributes are returned as stored.
        return attributes.IsSingle(name) ? attributes.GetTotalValue_Float(name) * ratio : attributes.GetTotalValue_Int(name);
    }

    static int? Ailments(BattleLogicWorld world)
    {
        var leader = world._AgentManager?.GetLeadingRole();
        Il2CppSystem.Collections.Generic.List<BuffArgs>? buffs =
            (leader == null ? null : AgentTools.GetAgentComponent<BuffComponent>(leader))?.GetEffectiveBuffList();
        if (buffs is null) return null;
        int illnesses = 0;
        for (int i = 0; i < buffs.Count; i++)
        {
            Config_Buff? config = buffs[i]?.config;
            // Null entries and null configs are skipped, not counted.
            if (config != null && config.BuffType == IllnessBuffType && !config.IsGood) illnesses++;
        }
        return illnesses;
    }

    static (int Unread, int Trade)? UnreadCounts(BattleLogicWorld world)
    {
        PhoneSMSManager? phone = world._PhoneSMSManager;
        if (phone is null) return null;
        // Official messages are added to the unread count, so the phone alert sees both kinds;
        // trade messages stay separate.
        phone.GetUnreadCounts(out int unread, out int official, out int trade);
        return (unread + official, trade);
    }

    /// <summary>Counts one crop reaching the ripe state, if its manager is the one the live world
    /// holds. The hook must never throw out.</summary>
    static void AfterPlantStateChanged(DataCollectionManager __instance, int plantState)
    {
        try
        {
            // Compares native pointers, so a crop manager belonging to any world other than the
            // live one does not add to the tally.
            if (plantState == RipePlantState
                && LiveWorld()?._DataCollectionManager?.Pointer == __instance.Pointer) _plantsRipened++;
        }
        catch (Exception ex)
        {
            // Caught here so that an exception never propagates into the game's own state-change
            // call.
            Fail("counting a ripe crop", ex);
        }
    }

    /// <summary>The live world, or null while none is created.</summary>
    static BattleLogicWorld? LiveWorld() => BaseSingleton<BattleLogicWorld>.IsInstanceCreated ? BaseSingleton<BattleLogicWorld>.Instance : null;

    /// <summary>Reads through an API the game's version may not have: a failure becomes null and is
    /// logged the first few times.</summary>
    static T? Try<TState, T>(string doing, TState state, Func<TState, T?> read) where T : struct
    {
        try
        {
            return read(state);
        }
        catch (Exception ex)
        {
            Fail(doing, ex);
            return null;
        }
    }

    static void Fail(string doing, Exception ex)
    {
        // The count is never reset, so the logging limit covers the whole run.
        _failures++;
        if (_failures <= MaxLoggedFailures) _log($"failed {doing} (logged {_failures} of {MaxLoggedFailures}): {ex}");
    }
}
