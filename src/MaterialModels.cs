/*
 * Records that describe material categories, catalog items, result pages and downloaded or
 * previewed media. MaterialItem derives its preview, source and jump links from its raw URL fields
 * by priority, and IsHttpUrl accepts only absolute http or https addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorkSkin.Windows;

internal sealed record MaterialCategory(string Id, string Name, int Sort);

internal sealed record MaterialItem(
    string Id,
    string Title,
    string Category,
    string ImageUrl,
    string ThumbUrl,
    string Type,
    string Resolution,
    string FileUrl,
    string VideoUrl,
    string DownloadUrl,
    string AdCallbackUrl,
    string JumpUrl)
{
    /// <summary>
    /// The match ignores case, so "Video" also counts as video.
    /// </summary>
    public bool IsVideo => string.Equals(Type, "video", StringComparison.OrdinalIgnoreCase);
    public string TypeTitle => IsVideo ? "动态屏" : "图片";

    /// <summary>
    /// The first candidate that passes IsHttpUrl wins, and the result is an empty string when
    /// neither passes.
    /// </summary>
    public string PreviewUrl => new[] { ThumbUrl, ImageUrl }.FirstOrDefault(IsHttpUrl) ?? "";
    /// <summary>
    /// Videos try VideoUrl first and other items try DownloadUrl first. For example, an image with
    /// an empty DownloadUrl and an http VideoUrl yields VideoUrl.
    /// </summary>
    public string SourceUrl => IsVideo
        ? new[] { VideoUrl, DownloadUrl, FileUrl, ImageUrl }.FirstOrDefault(IsHttpUrl) ?? ""
        : new[] { DownloadUrl, VideoUrl, FileUrl, ImageUrl }.FirstOrDefault(IsHttpUrl) ?? "";

    public string? JumpTargetUrl
    {
        get
        {
            // Trimming lets padded links pass, and a null JumpUrl yields null.
            var value = JumpUrl?.Trim();
            return IsHttpUrl(value) ? value : null;
        }
    }

    internal static bool IsHttpUrl(string? value)
    {
        // Null, relative paths and other schemes such as ftp fail.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}

internal sealed record MaterialPage(List<MaterialItem> List, int Total, int CurrentPage, int PageSize);

internal sealed record DownloadedMaterial(
    MaterialItem Item,
    string LocalPath,
    string PreviewPath,
    bool WasCached);

internal sealed record MaterialPreview(byte[] Content, string Extension);

internal sealed record BrowserMediaContent(byte[] Content, string ContentType, string? FileName);
