/*
 * Reads "expireAt" from a JSON object into a known or unknown expiry, with an invalid flag, and
 * formats a status text from it.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace WorkSkin.Windows;

internal readonly record struct LicenseExpiry(bool Known, DateTimeOffset? ExpiresAt, bool Invalid = false)
{
    public static LicenseExpiry Read(JsonElement data)
    {
        // A missing field means the expiry is unknown. Null means known with no end date, a number
        // is Unix milliseconds (0 gives 1970-01-01 UTC), and out-of-range numbers or other kinds
        // are marked invalid.
        if (!data.TryGetProperty("expireAt", out var value))
            return new LicenseExpiry(false, null);
        if (value.ValueKind == JsonValueKind.Null)
            return new LicenseExpiry(true, null);
        if (value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var milliseconds))
        {
            try { return new LicenseExpiry(true, DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)); }
            catch (ArgumentOutOfRangeException) { return new LicenseExpiry(false, null, true); }
        }
        return value.ValueKind == JsonValueKind.String &&
               value.TryGetDateTimeOffset(out var date)
            ? new LicenseExpiry(true, date)
            : new LicenseExpiry(false, null, true);
    }

    /// <summary>
    /// A known date is shown as a local yyyy-MM-dd date, and known with no date shows the permanent
    /// text. Unknown or invalid values fall back to the plain activated text.
    /// </summary>
    public string DisplayText => Known
        ? ExpiresAt is { } expiresAt
            ? "已激活 · 到期日期：" + expiresAt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "永久激活"
        : "已激活";
}
