/*
 * Compares each new set of game readings with the previous one and reports which alerts fire. Next
 * takes the stored AlertMemory and works out the current low needs through ReadNeeds. It then
 * checks each transition and returns the memory to pass into the following call along with the
 * raised alerts. A reading that is null on either side never raises its alert, so the first step
 * from Start can only report ripe plants. AlertSet packs alerts as bits of one ulong, keyed by
 * enum value.
 */
using System;

namespace TimeControl.Core;

public readonly record struct AlertReadings(int? Hour, NeedLevels Needs, int? Ailments, int? HouseDamage, int? TrapDamage,
                                            bool? IsPowerOut, int? UnreadMessages, int? UnreadTrades,
                                            int PlantsRipened);

public readonly record struct AlertReadingStep(AlertMemory Memory, AlertSet Raised);

/// <summary>
/// Holds the previous readings plus which needs were low then; the low set gives hysteresis across
/// calls.
/// </summary>
public sealed record AlertMemory(AlertReadings Last, AlertSet LowNeeds) {
    public const int DefaultLowNeedPercent = 20;
    public const int LowNeedMargin = 5;
    public const int NightStartHour = 19;
    public const int NightEndHour = 7;

    public static readonly AlertMemory Start = new(default, AlertSet.None);

    static readonly Alert[] NeedAlerts = {
        Alert.LowSatiety, Alert.LowMorale, Alert.LowStamina, Alert.LowHealth, Alert.LowVitality,
    };

    /// <summary>
    /// Keeps the user threshold within 1..90, so 0 becomes 1 and 95 becomes 90 before need checks.
    /// </summary>
    public static int ClampPercent(int percent) => Math.Clamp(percent, 1, 90);

    /// <summary>
    /// Night spans hours 19 through 23 and 0 through 6; hour 7 counts as day.
    /// </summary>
    public static bool IsNight(int hour) => hour < NightEndHour || hour >= NightStartHour;

    public static AlertReadingStep Next(AlertMemory memory,
                                        AlertReadings now,
                                        int lowNeedPercent) {
        AlertReadings last = memory.Last;
        (AlertSet lowNeeds, AlertSet firstDip) = ReadNeeds(memory, now.Needs, ClampPercent(lowNeedPercent));
        AlertSet raised = firstDip;
        raised = raised.With(Alert.HouseHit, IsFirstHit(last.HouseDamage, now.HouseDamage));
        raised = raised.With(Alert.TrapHit, IsFirstHit(last.TrapDamage, now.TrapDamage));
        raised = raised.With(Alert.PowerOut, last.IsPowerOut == false && now.IsPowerOut == true);
        raised = raised.With(Alert.Sick, HasRisen(last.Ailments, now.Ailments));
        raised = raised.With(Alert.PhoneMessage, HasRisen(last.UnreadMessages, now.UnreadMessages));
        raised = raised.With(Alert.TradeMessage, HasRisen(last.UnreadTrades, now.UnreadTrades));
        // Not compared with the last reading: any positive count in this step raises it.
        raised = raised.With(Alert.PlantRipe, now.PlantsRipened > 0);
        // Fires only when the hour crosses from day to night, e.g. 18 then 19; both hours must be
        // known.
        raised = raised.With(Alert.Dusk, last.Hour is { } before && now.Hour is { } after
                                                                  && !IsNight(before)
                                                                  && IsNight(after));
        raised = raised.With(Alert.Dawn, last.Hour is { } earlier && now.Hour is { } later
                                                                      && IsNight(earlier)
                                                                      && !IsNight(later));
        return new(new(now, lowNeeds), raised);
    }

    static (AlertSet LowNeeds, AlertSet FirstDip) ReadNeeds(AlertMemory memory, NeedLevels now, int lowNeedPercent) {
        AlertSet low = AlertSet.None;
        AlertSet firstDip = AlertSet.None;
        foreach (Alert need in NeedAlerts) {
            if (Level(now, need) is not { } level) {
                continue;
            }
            bool wasLow = memory.LowNeeds.Has(need);
            // Hysteresis: at 20 percent a need turns low at 0.20 or below and stays low until it
            // climbs above 0.25.
            float threshold = (wasLow ? lowNeedPercent + LowNeedMargin : lowNeedPercent) / 100f;
            if (level > threshold) {
                continue;
            }
            low = low.With(need);
            // Raised only on entering low, and only if the last reading had this need, so a need
            // already low at the first reading stays silent.
            firstDip = firstDip.With(need, !wasLow && Level(memory.Last.Needs, need) != null);
        }
        return (low, firstDip);
    }

    static float? Level(NeedLevels needs, Alert alert) => alert switch {
        Alert.LowSatiety => needs.Satiety,
        Alert.LowMorale => needs.Morale,
        Alert.LowStamina => needs.Stamina,
        Alert.LowHealth => needs.Health,
        Alert.LowVitality => needs.Vitality,
        _ => throw new ArgumentOutOfRangeException(nameof(alert), alert, "not a need"),
    };

    /// <summary>
    /// A positive value that appears after zero or shrinks counts as a new hit: 0 then 3, or 5 then
    /// 3, fires; 3 then 5 does not.
    /// </summary>
    static bool IsFirstHit(int? before, int? now) => before is { } was && now is { } current && current > 0
                                                                                               && (was <= 0 || current < was);

    static bool HasRisen(int? before, int? now) => before is { } was && now is { } current && current > was;
}

public readonly record struct AlertSet(ulong Bits) {
    public static readonly AlertSet None = new(0);

    public static AlertSet Of(params Alert[] alerts) {
        AlertSet set = None;
        foreach (Alert alert in alerts) {
            set = set.With(alert);
        }
        return set;
    }

    public bool Has(Alert alert) => (Bits & Bit(alert)) != 0;

    public bool IsEmpty => Bits == 0;

    public AlertSet With(Alert alert, bool isIn = true) => isIn ? new(Bits | Bit(alert)) : this;

    public AlertSet Without(Alert alert) => new(Bits & ~Bit(alert));

    public AlertSet Within(AlertSet other) => new(Bits & other.Bits);

    /// <summary>
    /// Returns the alert with the lowest enum value in the set.
    /// </summary>
    public Alert? First() => IsEmpty ? null : (Alert)System.Numerics.BitOperations.TrailingZeroCount(Bits);

    static ulong Bit(Alert alert) => 1UL << (int)alert;
}
