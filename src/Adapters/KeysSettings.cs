using System.Collections.Generic;
using TimeControl.Core;
using UnityEngine;

namespace TimeControl.Adapters;

//
//  Plugin behavior like hold keys, wheel, and order finish.
//
//     What's here:
//       - KeysSettings : one settings set handed to the controller; Off when missing
//
internal sealed record KeysSettings(
    KeyCode HoldFastKey,
    KeyCode HoldSlowKey,
    IReadOnlyList<float?> CustomSpeeds,
    bool IsWheelOn,
    bool IsOrderFinishOn,
    CountdownSettings Countdowns
)
{
    //  No hold keys, no custom speeds. Wheel and order-finish stay off.
    //
    //     What's here:
    //       - Off: frozen quiet default
    //
    public static readonly KeysSettings Off = new (
        KeyCode.None,
        KeyCode.None,
        System.Array.Empty<float?>(),
        IsWheelOn: false,
        IsOrderFinishOn: false,
        Countdowns: new CountdownSettings(false, false)
    );
}
