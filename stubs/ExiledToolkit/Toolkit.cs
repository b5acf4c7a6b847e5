/*
 * Stand-in for Exiled's Toolkit, an optional plug-in: LiveSettings re-runs a plug-in's apply
 * callback whenever one of its watched settings changes, and Typing tells whether a text field has
 * the keyboard (the host's typing command sets it).
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ExiledToolkit;

/// <summary>Applies settings again when they change in game.</summary>
public static class LiveSettings
{
    private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource("Exiled's Toolkit"));

    /// <summary>Runs apply now, and again whenever one of the entries changes.</summary>
    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        foreach (ConfigEntryBase entry in entries)
        {
            entry.SettingChanged += (_, _) => Run(apply, entry.Definition.ToString());
        }
        Run(apply, "start");
    }

    /// <summary>Logs a failing callback instead of passing it to whoever changed the setting.</summary>
    private static void Run(Action apply, string cause)
    {
        try
        {
            apply();
        }
        catch (Exception e)
        {
            Log.Value.LogError($"applying settings ({cause}) failed: {e}");
        }
    }
}

/// <summary>Whether the player is typing in a text field.</summary>
public static class Typing
{
    /// <summary>True while a text field has the keyboard.</summary>
    public static bool IsActive { get; set; }
}
