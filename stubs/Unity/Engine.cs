/*
 * Stand-in for Unity's engine classes the plug-in reads: MonoBehaviour, Time, Input and
 * Application. The host's frame loop moves them on (Time.Step, Input.Press/Release/EndFrame,
 * Application.isFocused); they keep no rule of their own beyond what Unity does with them.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

/// <summary>A script component; Unity calls its Update and LateUpdate each frame.</summary>
public class MonoBehaviour : Il2CppObjectBase
{
    /// <summary>Wraps the native component.</summary>
    public MonoBehaviour(nint pointer) : base(pointer)
    {
    }
}

/// <summary>The frame clock.</summary>
public static class Time
{
    /// <summary>Real seconds since start.</summary>
    public static float unscaledTime { get; private set; }

    /// <summary>Real seconds of the last frame.</summary>
    public static float unscaledDeltaTime { get; private set; }

    /// <summary>Game seconds of the last frame: real seconds at the time scale.</summary>
    public static float deltaTime { get; private set; }

    /// <summary>Frames since start.</summary>
    public static int frameCount { get; private set; }

    /// <summary>The scale deltaTime follows.</summary>
    public static float timeScale { get; set; } = 1f;

    /// <summary>Starts a new frame that lasted the given real seconds.</summary>
    public static void Step(float realSeconds)
    {
        frameCount++;
        unscaledDeltaTime = realSeconds;
        unscaledTime += realSeconds;
        deltaTime = realSeconds * timeScale;
    }
}

/// <summary>The keyboard: a pressed key is down for one frame and held until released.</summary>
public static class Input
{
    private static readonly HashSet<KeyCode> Held = new();
    private static readonly HashSet<KeyCode> Down = new();

    /// <summary>True in a frame where some key went down.</summary>
    public static bool anyKeyDown => Down.Count > 0;

    /// <summary>True while the key is held.</summary>
    public static bool GetKey(KeyCode key) => Held.Contains(key);

    /// <summary>True in the frame the key went down.</summary>
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    /// <summary>Puts the key down; it stays held until released.</summary>
    public static void Press(KeyCode key)
    {
        Held.Add(key);
        Down.Add(key);
    }

    /// <summary>Lets the key go.</summary>
    public static void Release(KeyCode key) => Held.Remove(key);

    /// <summary>Ends the frame: no key is newly down any more.</summary>
    public static void EndFrame() => Down.Clear();
}

/// <summary>The application window.</summary>
public static class Application
{
    /// <summary>True while the game window has the focus.</summary>
    public static bool isFocused { get; set; } = true;
}
