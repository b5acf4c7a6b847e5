/*
 * Stand-in for BepInEx's logging: log sources write lines tagged with their level and name to every
 * listener the host or a test adds.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

/// <summary>The log and its listeners.</summary>
public static class Logger
{
    /// <summary>Everyone who receives the log lines; empty by default.</summary>
    public static List<Action<string>> Listeners { get; } = new();

    /// <summary>A new log source under the name.</summary>
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    internal static void Write(string line)
    {
        foreach (Action<string> listener in Listeners.ToArray()) listener(line);
    }
}

/// <summary>A named source of log lines.</summary>
public sealed class ManualLogSource
{
    /// <summary>Names the source.</summary>
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    /// <summary>The name shown on each line.</summary>
    public string SourceName { get; }

    /// <summary>Logs at info level.</summary>
    public void LogInfo(object data) => Write("Info", data);

    /// <summary>Logs at warning level.</summary>
    public void LogWarning(object data) => Write("Warning", data);

    /// <summary>Logs at error level.</summary>
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) => Logger.Write($"[{level,-7}: {SourceName}] {data}");
}
