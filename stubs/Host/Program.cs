/*
 * The stand-in host's entry point: Program.Main reads commands from standard input (dotnet run --project
 * stubs/Host -- [FOLDER] [--toolkit]).
 */
namespace Host;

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
