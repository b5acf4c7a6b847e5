/*
 * The host's entry points: Program.Main reads commands from standard input (dotnet run --project
 * stubs/Host -- [FOLDER] [--toolkit]); Driver.Play runs a whole session in-process for the tests,
 * printing only to the writer it makes.
 */
namespace Host;

/// <summary>Runs whole sessions in-process.</summary>
public static class Driver
{
    /// <summary>Runs the commands (one a line) in a new session over the folder; everything printed.</summary>
    public static string Play(string folder, bool isToolkitInstalled, string commands)
    {
        var output = new StringWriter();
        var session = new Session(folder, isToolkitInstalled, output);
        foreach (string line in commands.Split('\n'))
        {
            if (!session.Run(line)) break;
        }
        return output.ToString();
    }
}

/// <summary>The console program.</summary>
public static class Program
{
    /// <summary>Arguments: the BepInEx folder (default run) and --toolkit to install Exiled's Toolkit.</summary>
    public static void Main(string[] args)
    {
        string folder = args.FirstOrDefault(a => a != "--toolkit") ?? "run";
        var session = new Session(folder, args.Contains("--toolkit"), Console.Out);
        while (Console.ReadLine() is { } line && session.Run(line))
        {
        }
    }
}
