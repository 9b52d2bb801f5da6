/*
 * Checks how ThemeSnapshot reads the theme file at AppPaths.ThemePath and how LicenseExpiry reads
 * an expireAt value from JSON and turns it into display text. The theme tests rewrite that one
 * shared file before each load, so they depend on the assembly's disabled test parallelization.
 */
using System.Text.Json;

namespace WorkSkin.Windows;

public class ThemeSnapshotTests
{
    [Fact]
    public void BrokenFileEmptyObjectAndNonNumberLoadTheSameDefaults()
    {
        File.WriteAllText(AppPaths.ThemePath, "{ not json");
        var broken = ThemeSnapshot.Load();
        File.WriteAllText(AppPaths.ThemePath, "{}");
        Assert.Equal(broken, ThemeSnapshot.Load());
        // One string where a number belongs makes every value fall back, the name too.
        File.WriteAllText(AppPaths.ThemePath, """{"name":"mine","contentFontSize":"15"}""");
        Assert.Equal(broken, ThemeSnapshot.Load());
        // Pins the defaults themselves, so the equal loads above are known to be defaults rather
        // than merely equal to each other.
        Assert.Equal(new ThemeSnapshot("workSkin", false, false, true, "", "auto", "rounded", true,
            "system", "none", "auto", 0.6, 0.08, 1.0, 15), broken);
    }

    [Fact]
    public void SetManyReplacesGivenKeysAndKeepsTheOthers()
    {
        File.WriteAllText(AppPaths.ThemePath, """{"name":"mine","textColor":"gold","contentFontSize":18}""");
        ThemeSnapshot.SetMany(new Dictionary<string, object> { ["textColor"] = "pink", ["backgroundBrightness"] = 0.35 });
        var theme = ThemeSnapshot.Load();
        // Name and font size survive from the file's earlier contents, showing SetMany merges keys
        // into the file instead of replacing it.
        Assert.Equal(("mine", "pink", 0.35, 18), (theme.Name, theme.TextColor, theme.BackgroundBrightness, theme.ContentFontSize));
    }
}

public class LicenseExpiryTests
{
    private static LicenseExpiry Read(string json) => LicenseExpiry.Read(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void ReadsMillisecondsDatesNullAbsentAndInvalidValues()
    {
        Assert.Equal(new LicenseExpiry(true, DateTimeOffset.FromUnixTimeMilliseconds(1700000000000)), Read("""{"expireAt":1700000000000}"""));
        Assert.Equal(new LicenseExpiry(true, new DateTimeOffset(2027, 3, 1, 8, 0, 0, TimeSpan.FromHours(8))), Read("""{"expireAt":"2027-03-01T08:00:00+08:00"}"""));
        Assert.Equal(new LicenseExpiry(true, null), Read("""{"expireAt":null}"""));
        Assert.Equal(new LicenseExpiry(false, null), Read("{}"));
        // 999999999999999999 milliseconds lies far past the largest value DateTimeOffset can hold
        // (253402300799999), so it is treated like an unreadable string: not found, no date,
        // flagged invalid.
        Assert.Equal(new LicenseExpiry(false, null, true), Read("""{"expireAt":999999999999999999}"""));
        Assert.Equal(new LicenseExpiry(false, null, true), Read("""{"expireAt":"next year"}"""));
    }

    [Fact]
    public void DisplayTextShowsTheDatePermanentOrPlainActivation()
    {
        var expiresAt = new DateTimeOffset(2027, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // The expected date goes through ToLocalTime the same way, so the check holds in any
        // machine time zone.
        Assert.Equal("已激活 · 到期日期：" + expiresAt.ToLocalTime().ToString("yyyy-MM-dd"), new LicenseExpiry(true, expiresAt).DisplayText);
        Assert.Equal("永久激活", new LicenseExpiry(true, null).DisplayText);
        Assert.Equal("已激活", new LicenseExpiry(false, null).DisplayText);
    }
}
