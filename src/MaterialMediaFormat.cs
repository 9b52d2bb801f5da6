/*
 * Chooses a saved file extension and video flag for material from its leading bytes. Content type,
 * file name and source are consulted only to reject QuickTime when a video is expected. Images are
 * recognized by magic bytes alone, and anything unrecognized throws InvalidOperationException.
 */
using System;
using System.IO;

namespace WorkSkin.Windows;

internal sealed record MaterialMediaFormat(string Extension, bool IsVideo)
{
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    public static MaterialMediaFormat Detect(
        ReadOnlySpan<byte> header,
        string? contentType,
        string? fileName,
        string? source,
        bool expectVideo)
    {
        if (expectVideo)
        {
            // QuickTime files share MP4's ftyp box layout, so any .mov hint or the "qt  " brand at
            // bytes 8–11 excludes an otherwise valid ftyp header.
            var quickTime = string.Equals(contentType, "video/quicktime", StringComparison.OrdinalIgnoreCase)
                || HasExtension(fileName, ".mov")
                || HasExtension(source, ".mov")
                || header.Length >= 12 && System.Text.Encoding.ASCII.GetString(header[8..12]) == "qt  ";
            if (header.Length >= 12 && System.Text.Encoding.ASCII.GetString(header[4..8]) == "ftyp" && !quickTime)
                return new MaterialMediaFormat(".mp4", true);
            throw new InvalidOperationException("当前仅支持 MP4 视频");
        }

        if (header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
            return new MaterialMediaFormat(".jpg", false);
        if (header.Length >= 8 && header[..8].SequenceEqual(PngSignature))
            return new MaterialMediaFormat(".png", false);
        if (header.Length >= 6 && System.Text.Encoding.ASCII.GetString(header[..6]) is "GIF87a" or "GIF89a")
            return new MaterialMediaFormat(".gif", false);
        // WebP is a RIFF container whose form type sits at bytes 8–11. Bytes 4–7 hold the chunk
        // size and are not checked.
        if (header.Length >= 12 && System.Text.Encoding.ASCII.GetString(header[..4]) == "RIFF"
            && System.Text.Encoding.ASCII.GetString(header[8..12]) == "WEBP")
            return new MaterialMediaFormat(".webp", false);
        throw new InvalidOperationException("无法识别素材图片格式");
    }

    private static bool HasExtension(string? value, string extension)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Absolute URLs are reduced to their path so a trailing query string does not change the
        // extension; a .mov path with "?t=1" still yields ".mov".
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)) value = uri.AbsolutePath;
        return Path.GetExtension(value).Equals(extension, StringComparison.OrdinalIgnoreCase);
    }
}
