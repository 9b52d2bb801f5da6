using System.Text.Json;
using Microsoft.Win32;

namespace WorkSkin.Windows;

internal sealed record LicenseInfo(string DeviceId, LicenseExpiry Expiry);

/// <summary>
/// Reads the licence data kept under DataRoot; it never activates or grants a licence.
/// </summary>
internal static class LicenseManager
{
    private static string LicensePath => Path.Combine(AppPaths.DataRoot, "license.json");

    /// <summary>
    /// Throws when there is no licence data or it has no device id.
    /// </summary>
    public static LicenseInfo Load()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(LicensePath));
        var root = document.RootElement;
        var deviceId = root.GetProperty("deviceId").GetString() ?? throw new InvalidDataException("授权数据缺少设备标识");
        return new LicenseInfo(deviceId, LicenseExpiry.Read(root));
    }

    /// <summary>
    /// Device headers sent with material API requests; throws like Load when there is no licence.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MaterialTrackingHeaders() => new Dictionary<string, string>
    {
        ["X-WorkSkin-Device-Id"] = Load().DeviceId,
        ["X-WorkSkin-Device-Model"] = DeviceModel()
    };

    private static string DeviceModel() =>
        (OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string
            : null) is { Length: > 0 } model
            ? model
            : Environment.MachineName;
}
