/*
 * Stand-in for BepInEx's IL2CPP loader: the chainloader's list of loaded plug-ins and BasePlugin,
 * which gives a plug-in its log source and settings file and creates its components. The host's
 * frame loop runs the components' Update and LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

/// <summary>Loads the plug-ins and keeps the loaded ones.</summary>
public sealed class IL2CPPChainloader
{
    /// <summary>The one chainloader.</summary>
    public static IL2CPPChainloader Instance { get; } = new();

    /// <summary>The loaded plug-ins by id; the host adds the ones it installs.</summary>
    public Dictionary<string, PluginInfo> Plugins { get; } = new();
}

/// <summary>The base of an IL2CPP plug-in.</summary>
public abstract class BasePlugin
{
    /// <summary>Reads the concrete type's BepInPlugin attribute to name the log source and the settings file.</summary>
    protected BasePlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
        Log = Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
    }

    /// <summary>Every component a plug-in added, in order; the host's frame loop runs them.</summary>
    public static List<MonoBehaviour> Components { get; } = new();

    /// <summary>The plug-in's log source.</summary>
    public ManualLogSource Log { get; }

    /// <summary>The plug-in's settings file.</summary>
    public ConfigFile Config { get; }

    /// <summary>Starts the plug-in.</summary>
    public abstract void Load();

    /// <summary>Creates a component of type T on a fresh native object and keeps it running.</summary>
    public T AddComponent<T>() where T : MonoBehaviour
    {
        var component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer());
        Components.Add(component);
        return component;
    }
}
