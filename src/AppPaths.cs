namespace WorkSkin.Windows;

/// <summary>
/// The program's files: what ships with it lies under InstallRoot, what each user keeps lies under
/// DataRoot and ConfigRoot.
/// </summary>
internal static class AppPaths
{
    public static string InstallRoot { get; } = AppContext.BaseDirectory;
    public static string DataRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "workSkin");
    public static string ConfigRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "workSkin");
    public static string ThemePath => Path.Combine(ConfigRoot, "theme.json");
    /// <summary>
    /// The presets folder also holds the relax room's tracks.
    /// </summary>
    public static string MaterialPresetsPath => Path.Combine(ConfigRoot, "presets", "materials.json");
    public static string NodePath => Path.Combine(InstallRoot, "node", "node.exe");
    public static string EnginePath => Path.Combine(InstallRoot, "engine", "engine.js");
    public static string InjectorPath => Path.Combine(InstallRoot, "engine", "injector.js");
}
