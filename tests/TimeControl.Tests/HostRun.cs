/*
 * Plays a session of the stand-in host in this process, in a fresh load of the host, the plug-in
 * and the stand-ins, so each session starts the plug-in afresh as a game start would. Harmony is
 * shared from the test's own load, as the game shares it between plug-ins.
 */
using System.Reflection;
using System.Runtime.Loader;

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
    /// <summary>
    /// Writes the settings file when given, then starts the host on a new folder and plays the
    /// commands, one a line.
    /// </summary>
    public static Played Play(string commands, string settings = null, bool isToolkitInstalled = false)
    {
        string folder = Directory.CreateTempSubdirectory("time-control-").FullName;
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            File.WriteAllText(Path.Combine(folder, "config", "com.dev.lorrinex.timecontrol.cfg"), settings);
        }

        var load = new FreshLoad(AppContext.BaseDirectory);
        Assembly host = load.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        try
        {
            object output = host.GetType("Host.Driver")!.GetMethod("Play")!.Invoke(null, [folder, isToolkitInstalled, commands]);
            return new Played((string)output, folder);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }

    /// <summary>Loads the host's own assemblies anew; Harmony and its parts come from the test's load.</summary>
    private sealed class FreshLoad(string folder) : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name)
        {
            if (name.Name is "0Harmony" || name.Name!.StartsWith("MonoMod") || name.Name.StartsWith("Mono.Cecil"))
                return null;
            string path = Path.Combine(folder, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
