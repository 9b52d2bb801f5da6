using System.IO;
using System.Text.Json;

namespace WorkSkin.Windows;

internal sealed record MaterialVideoPreset(string Id, string Name, string Path, string? PosterPath = null);

internal static class MaterialPresetStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static IReadOnlyList<MaterialVideoPreset> Load()
    {
        // A missing or unreadable preset file counts as an empty list rather than an error.
        try { return JsonSerializer.Deserialize<List<MaterialVideoPreset>>(File.ReadAllText(AppPaths.MaterialPresetsPath)) ?? []; }
        catch { return []; }
    }

    public static void Upsert(DownloadedMaterial material)
    {
        // Only videos become presets; images are ignored.
        if (!material.Item.IsVideo) return;
        // Unlike Load, only a missing file starts an empty list here: a file that cannot be read
        // (corrupt, or locked for a moment) is kept as it is rather than overwritten.
        List<MaterialVideoPreset> saved;
        try { saved = File.Exists(AppPaths.MaterialPresetsPath) ? JsonSerializer.Deserialize<List<MaterialVideoPreset>>(File.ReadAllText(AppPaths.MaterialPresetsPath)) ?? [] : []; }
        catch { return; }
        // Presets are keyed by item id, so downloading the same video again replaces its entry
        // instead of adding a duplicate.
        var presets = saved.Where(item => item.Id != material.Item.Id).ToList();
        presets.Add(new MaterialVideoPreset(
            material.Item.Id,
            material.Item.Title[..Math.Min(36, material.Item.Title.Length)],
            material.LocalPath,
            material.PreviewPath));
        File.WriteAllText(AppPaths.MaterialPresetsPath, JsonSerializer.Serialize(presets.OrderBy(item => item.Name), Options));
    }
}
