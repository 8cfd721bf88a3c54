/*
 * Finds the repository root by walking up from the test output folder until it reaches
 * Security.slnx. It derives the paths of the bases and of the engine library from that root.
 * Scanner registers the library resolver once, then builds a scanner with fixed manifest, base and
 * product arguments.
 */
using CALRIVIO.Scanner;

namespace Security.Tests;

/// <summary>Paths of the repository, and the engine stand-in's resolver, set once per process.</summary>
public static class Engine
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Bases = Path.Combine(Root, "stubs", "bases");
    public static readonly string Library = Path.Combine(Root, "build", "kavsdk");

    /// <summary>
    /// Lazy makes the registration run once per process, on the first call to Scanner.
    /// </summary>
    static readonly Lazy<bool> Registered = new(() => { KScanner.RegisterSdkResolver(Library); return true; });

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Security.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public static KScanner Scanner(string bases = null)
    {
        _ = Registered.Value;
        return new KScanner(KScanner.InitializeArgs(bases ?? Bases, "kavbase-kdb.mft", "kavbase.kdl"), 1 << 20, "calrivio", "3.0.0.0");
    }

    /// <summary>
    /// A GUID in the name gives each call a new, empty folder, so tests do not share files.
    /// </summary>
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
