/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Show): the camera's touch handler,
 * whose hover test waits on a timer that runs on game time.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Show;

/// <summary>Handles pointer hover and touches on the world.</summary>
public class CameraTouch : Il2CppObjectBase
{
    /// <summary>Seconds between hover tests.</summary>
    public float TestInterval { get; set; } = 0.1f;

    /// <summary>Game seconds gathered toward the next hover test.</summary>
    public float testActionTimer;

    /// <summary>Hover tests run so far.</summary>
    public int HoverTests { get; private set; }

    /// <summary>Called by Unity each frame: gathers game time and runs a hover test when due.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        testActionTimer += Time.deltaTime;
        if (testActionTimer < TestInterval) return;
        testActionTimer = 0f;
        HoverTests++;
    }
}
