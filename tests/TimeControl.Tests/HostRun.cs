/*
 * Plays a session of the stand-in host as a player would: the host program is started on a folder
 * of its own, gets the commands on its standard input and prints what it saw. Each session runs
 * in a process of its own, so the plug-in starts afresh as at a game start; in one process, Harmony
 * resolves the patches of a second load of the plug-in to the first one's.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TimeControl.Tests;

/// <summary>What a session left behind: the console, the settings file, the time log and the page's scripts.</summary>
internal sealed record Played(string Output, string Folder)
{
    public string Config => Read("config/com.dev.lorrinex.timecontrol.cfg");

    public string Log => Read("time-control.log");

    public string Page => Read("webview.log");

    private string Read(string name)
    {
        string path = Path.Combine(Folder, name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }
}

internal static class HostRun
{
    /// <summary>Plays the commands, separated by "; ", with the settings file given.</summary>
    public static Played Run(string commands, string settings = null, bool isToolkitInstalled = false) =>
        Play(commands.Replace("; ", "\n"), settings, isToolkitInstalled);

    /// <summary>Every value `status` printed for the field, in order.</summary>
    public static string[] Seen(Played p, string field) =>
        Regex.Matches(p.Output, $"^{field}: (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value.TrimEnd('\r')).ToArray();

    /// <summary>
    /// Writes the settings file when given, then starts the host on the folder (a new one when
    /// none is given) and plays the commands, one a line.
    /// </summary>
    public static Played Play(string commands, string settings = null, bool isToolkitInstalled = false, string folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("time-control-").FullName;
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            File.WriteAllText(Path.Combine(folder, "config", "com.dev.lorrinex.timecontrol.cfg"), settings);
        }

        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), folder }.Concat(isToolkitInstalled ? ["--toolkit"] : []))
            start.ArgumentList.Add(arg);
        using Process host = Process.Start(start)!;
        Task<string> errors = host.StandardError.ReadToEndAsync();
        Task<string> output = host.StandardOutput.ReadToEndAsync();
        host.StandardInput.Write(commands);
        host.StandardInput.Close();
        host.WaitForExit();
        return new Played(output.Result + errors.Result, folder);
    }
}
