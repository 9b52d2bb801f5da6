namespace WorkSkin.Windows;

/// <summary>
/// Brightness, overlay and theme brightness are fractions, for example 0.6 for 60%.
/// </summary>
internal sealed record BackgroundAdjustmentSettings(
    double BackgroundBrightness,
    double VideoOverlayOpacity,
    double ThemeBrightness,
    string TextColor);
