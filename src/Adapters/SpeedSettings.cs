/*
 * Immutable record of speed steps, hotkeys and feature switches, set once through its positional
 * constructor.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace TimeControl.Adapters
{
    /// <summary>
    /// Equality compares the two lists by reference, so separate lists with equal contents make
    /// records unequal.
    /// </summary>
    internal sealed record SpeedSettings(
        IReadOnlyList<float> SlowSpeeds,
        IReadOnlyList<float> FastMultiples,
        KeyCode PauseKey,
        KeyCode CenterCameraKey,
        bool IsSleepFastForwardOn,
        bool IsExpeditionOn);
}
