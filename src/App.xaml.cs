using System.Windows;

namespace WorkSkin.Windows;

public partial class App : Application
{
    private EngineClient? _engine;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var presets = Path.GetDirectoryName(AppPaths.MaterialPresetsPath)!;
        Directory.CreateDirectory(AppPaths.DataRoot);
        Directory.CreateDirectory(presets);
        // ThemeSnapshot.Set and SetMany need the file to exist.
        if (!File.Exists(AppPaths.ThemePath)) File.WriteAllText(AppPaths.ThemePath, "{}");
        // The relax room plays its tracks from the presets folder, so shipped tracks it lacks are
        // copied there; tracks already there are kept.
        foreach (var track in Directory.EnumerateFiles(Path.Combine(AppPaths.InstallRoot, "presets"), "*.wav"))
        {
            var target = Path.Combine(presets, Path.GetFileName(track));
            if (!File.Exists(target)) File.Copy(track, target);
        }
        var engine = _engine = new EngineClient(Environment.GetEnvironmentVariable("WORKSKIN_MEDIA_BASE_URL") ?? "https://media.example/workskin/");
        ClientErrorReporter.Initialize(() => engine.TargetApplication);
        try
        {
            EngineIntegrity.Verify(Path.Combine(AppPaths.InstallRoot, "engine"));
        }
        catch (Exception ex)
        {
            Log.Error("主题引擎完整性校验失败", ex);
            MessageBox.Show(ex.Message, "主题引擎校验失败", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }
        MainWindow = new MainWindow(engine);
        MainWindow.Show();
    }

    /// <summary>
    /// Disposing the engine client ends every engine process.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _engine?.Dispose();
        base.OnExit(e);
    }
}
