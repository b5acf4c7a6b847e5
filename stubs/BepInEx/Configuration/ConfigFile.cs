/*
 * Stand-in for BepInEx's settings file: binds typed entries to [Section] Key = value lines, keeps the
 * lines nothing binds as orphaned entries and writes them back, and saves every entry with its
 * description as comment lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

/// <summary>A plug-in's settings file.</summary>
public sealed class ConfigFile
{
    private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource("BepInEx"));
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

    /// <summary>Opens the file at the path, reading it when it exists and writing it at once when not and saveOnInit.</summary>
    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Read();
        else if (saveOnInit) Save();
    }

    /// <summary>Where the file is.</summary>
    public string ConfigFilePath { get; }

    /// <summary>Whether a changed value saves the file at once; true by default.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>The raw text of lines in the file that no entry binds; written back on each save.</summary>
    public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

    /// <summary>Binds a setting with a plain description.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>The entry for the section and key: the one bound before, or a new one holding the file's value or the default.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out ConfigEntryBase bound))
        {
            return bound as ConfigEntry<T>
                ?? throw new ArgumentException($"{definition} is already bound as {bound.SettingType.Name}, not {typeof(T).Name}");
        }

        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries[definition] = entry;
        if (OrphanedEntries.Remove(definition, out string text)) entry.Load(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>The bound entry for the section and key, if any.</summary>
    public bool TryGetEntry(ConfigDefinition key, out ConfigEntryBase entry) => _entries.TryGetValue(key, out entry);

    /// <summary>Writes every entry and orphaned entry, section by section.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        IEnumerable<string> sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section)
            .Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.Append('[').Append(section).Append("]\n\n");
            foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
            {
                foreach (string line in entry.Description.Description.Split('\n'))
                {
                    if (line.Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                }
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(ConfigEntryBase.ToText(entry.DefaultValue)).Append('\n');
                if (entry.Description.AcceptableValues != null)
                    text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                else if (entry.SettingType.IsEnum)
                    text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(o => o.Key.Section == section))
            {
                text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal static void Warn(string message) => Log.Value.LogWarning(message);

    /// <summary>Keeps every Key = value line as an orphaned entry until a Bind takes it.</summary>
    private void Read()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            OrphanedEntries[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }
}
