namespace WorkSkin.Windows;

internal static class ApplicationExecutable
{
    /// <summary>
    /// The file must exist and carry one of the application's executable names, ignoring case.
    /// </summary>
    public static bool IsValid(string executable, SupportedAIApplication app) =>
        File.Exists(executable) &&
        app.ExecutableNames.Contains(Path.GetFileName(executable), StringComparer.OrdinalIgnoreCase);
}
