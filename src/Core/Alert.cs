/*
 * Alert kinds, grouped by blank lines. Values number implicitly from Wave at 0 to Dawn at 17, so
 * inserting a member shifts every later number.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Wave · Emergency · DroneArrival · QueueEmpty · HouseHit · TrapHit
//       - PowerOut · LowSatiety · LowMorale · LowStamina · LowHealth · LowVitality · Sick
//       - PhoneMessage · TradeMessage · PlantRipe · Dusk · Dawn
//
public enum Alert
{
    Wave,
    Emergency,
    DroneArrival,
    QueueEmpty,

    HouseHit,
    TrapHit,
    PowerOut,

    LowSatiety,
    LowMorale,
    LowStamina,
    LowHealth,
    LowVitality,
    Sick,

    PhoneMessage,
    TradeMessage,

    PlantRipe,
    Dusk,
    Dawn,
}
