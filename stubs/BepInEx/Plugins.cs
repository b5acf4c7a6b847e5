/*
 * Stand-in for BepInEx's plug-in metadata and folders: the BepInPlugin and BepInDependency
 * attributes, the Paths the host points at its own folder, and the PluginInfo the chainloader keeps
 * for each loaded plug-in.
 */
using System;
using System.IO;

namespace BepInEx;

/// <summary>Names a plug-in: its unique id, its display name and its version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class BepInPlugin : Attribute
{
    /// <summary>Describes the plug-in; the version is not kept.</summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    /// <summary>The plug-in's unique id.</summary>
    public string GUID { get; }

    /// <summary>The plug-in's display name, also the name of its log source.</summary>
    public string Name { get; }
}

/// <summary>Declares another plug-in this one needs or can use.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    /// <summary>How strongly a plug-in needs another.</summary>
    [Flags]
    public enum DependencyFlags
    {
        /// <summary>The plug-in does not load without the other.</summary>
        HardDependency = 1,

        /// <summary>The plug-in loads after the other when present, and loads anyway when not.</summary>
        SoftDependency = 2,
    }

    /// <summary>Names the other plug-in and the kind of need; the kind is not kept.</summary>
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
    }

    /// <summary>The other plug-in's id.</summary>
    public string DependencyGUID { get; }
}

/// <summary>A plug-in the chainloader has loaded.</summary>
public class PluginInfo
{
}

/// <summary>BepInEx's folders.</summary>
public static class Paths
{
    static Paths() => SetRoot(Path.Combine(Environment.CurrentDirectory, "BepInEx"));

    /// <summary>The BepInEx folder.</summary>
    public static string BepInExRootPath { get; private set; }

    /// <summary>The folder of the plug-ins' settings files.</summary>
    public static string ConfigPath { get; private set; }

    /// <summary>Makes the folder the BepInEx folder, with its config folder inside.</summary>
    public static void SetRoot(string folder)
    {
        BepInExRootPath = folder;
        ConfigPath = Path.Combine(folder, "config");
    }
}
