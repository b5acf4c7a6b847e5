/*
 * Stand-in for the game's own code (GameCore.HotUpdate): the singleton base its managers share and
 * the settings manager. The host program sets the singletons, and entering a save sets a new world.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate;

/// <summary>A game object with one live instance, set by whoever creates it.</summary>
public class BaseSingleton<T> : Il2CppObjectBase where T : class
{
    private static T _instance;

    /// <summary>True while an instance is set.</summary>
    public static bool IsInstanceCreated => _instance != null;

    /// <summary>The live instance, or null.</summary>
    public static T Instance => _instance;

    /// <summary>Makes the given object the live instance.</summary>
    public static void Set(T instance) => _instance = instance;
}

/// <summary>The game's player settings.</summary>
public class SettingManager : BaseSingleton<SettingManager>
{
    /// <summary>The display language's code, e.g. "en" or "zh".</summary>
    public string Language { get; set; } = "en";

    /// <summary>True when the game shows Chinese text.</summary>
    public bool IsChinese() => Language.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase);
}
