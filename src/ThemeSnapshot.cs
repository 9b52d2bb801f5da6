/*
 * Reads theme.json into an immutable snapshot and writes individual keys back to it. Load turns
 * each JSON property into a typed field through the String, Bool and Number helpers, each of which
 * falls back to a default when the key is absent or has the wrong kind. Set and SetMany read the
 * whole file as raw elements, so keys this record does not model are kept. They replace only the
 * changed keys and then swap in a temporary file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WorkSkin.Windows;

/// <summary>
/// Parses theme.json once into the theme state that every window reads. Reading the file and
/// interpreting its values stay in one place, so the windows' own code stays simple.
/// </summary>
internal sealed record ThemeSnapshot(
    string Name,
    bool HasVideo,
    bool VideoPaused,
    bool VideoMuted,
    string VideoPreset,
    string SidebarStyle,
    string SidebarFont,
    bool SidebarIcons,
    string ContentFont,
    string SoundEffectPreset,
    string TextColor,
    double BackgroundBrightness,
    double VideoOverlayOpacity,
    double ThemeBrightness,
    int ContentFontSize)
{
    public static ThemeSnapshot Load()
    {
        // Any exception, such as a missing file or malformed JSON, ends here.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.ThemePath));
            var root = doc.RootElement;
            // HasVideo is true only when "video" is a non-blank string. The "video" path itself is
            // not kept.
            return new ThemeSnapshot(
                String(root, "name", "workSkin"),
                !string.IsNullOrWhiteSpace(String(root, "video")),
                Bool(root, "videoPaused"),
                Bool(root, "videoMuted", true),
                String(root, "videoPreset"),
                String(root, "sidebarStyle", "auto"),
                String(root, "sidebarFont", "rounded"),
                Bool(root, "sidebarIcons", true),
                String(root, "contentFont", "system"),
                String(root, "soundEffectPreset", "none"),
                String(root, "textColor", "auto"),
                Number(root, "backgroundBrightness", 0.6),
                Number(root, "videoOverlayOpacity", 0.08),
                Number(root, "themeBrightness", 1.0),
                (int)Number(root, "contentFontSize", 15));
        }
        catch
        {
            // These defaults repeat the per-key fallbacks above, so a failed parse and an empty
            // object give the same snapshot.
            return new ThemeSnapshot("workSkin", false, false, true, "", "auto", "rounded", true,
                "system", "none", "auto", 0.6, 0.08, 1.0, 15);
        }
    }

    /// <summary>
    /// Unlike Load, this has no catch, so a missing or malformed theme.json makes it throw.
    /// </summary>
    public static void Set(string key, object value)
    {
        // If the file holds the JSON literal null, this falls back to an empty dictionary.
        var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(AppPaths.ThemePath))
                   ?? new Dictionary<string, JsonElement>();
        dict[key] = JsonSerializer.SerializeToElement(value);
        var tmp = AppPaths.ThemePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        // Writing to the .tmp file first and then overwriting by move means the theme file is
        // replaced whole rather than rewritten in place.
        File.Move(tmp, AppPaths.ThemePath, true);
    }

    /// <summary>
    /// Saves several theme settings with a single write to disk.
    /// </summary>
    public static void SetMany(IReadOnlyDictionary<string, object> changes)
    {
        var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(AppPaths.ThemePath))
                   ?? new Dictionary<string, JsonElement>();
        // Each change replaces any existing value under that key.
        foreach (var (key, value) in changes)
            dict[key] = JsonSerializer.SerializeToElement(value);
        var tmp = AppPaths.ThemePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, AppPaths.ThemePath, true);
    }

    private static string String(JsonElement root, string key, string fallback = "") =>
        root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Only true and false literals count. The string "true" gives the fallback.
    /// </summary>
    private static bool Bool(JsonElement root, string key, bool fallback = false) =>
        root.TryGetProperty(key, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>
    /// TryGetDouble throws on a non-number kind, which Load's catch turns into all defaults. Load's
    /// (int) cast truncates, so 15.9 becomes 15.
    /// </summary>
    private static double Number(JsonElement root, string key, double fallback) =>
        root.TryGetProperty(key, out var value) && value.TryGetDouble(out var number)
            ? number
            : fallback;
}
