using System.Diagnostics;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkSkin.Windows;

// The real App is a WPF application, which cannot load here; ClientErrorReporter only reads its assembly.
internal sealed class App;

/// <summary>
/// Runs before any test: gives the tests a fresh profile, lays out Node as an installer would, and
/// starts the stand-in material API once for the whole run.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("workskin-home-").FullName;
    public static string RepositoryRoot { get; } = FindRepositoryRoot();
    public static string ApiBaseUrl { get; private set; } = "";
    private static Process? _api;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // GetFolderPath answers "" for a folder that does not exist yet.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(AppPaths.DataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.MaterialPresetsPath)!);
        File.WriteAllText(AppPaths.ThemePath, "{}");

        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.NodePath)!);
        var node = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "node")).First(File.Exists);
        if (!File.Exists(AppPaths.NodePath)) File.CreateSymbolicLink(AppPaths.NodePath, node);

        var start = new ProcessStartInfo(node) { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(RepositoryRoot, "stubs", "material-api.js"));
        start.ArgumentList.Add("0");
        _api = Process.Start(start)!;
        ApiBaseUrl = _api.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in material API did not start");
        Environment.SetEnvironmentVariable("WORKSKIN_API_BASE_URL", ApiBaseUrl);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _api.Kill(true);
            try { Directory.Delete(Home, true); } catch (IOException) { }
        };
    }

    private static string FindRepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "material-api.js"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
