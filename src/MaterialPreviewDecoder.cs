/*
 * Converts WebP previews to PNG bytes with SkiaSharp and returns any other format's bytes
 * unchanged.
 */
using SkiaSharp;

namespace WorkSkin.Windows;

/// <summary>将服务端 WebP 预览统一转换为 WPF 可解码的 PNG，避免 WebP 封面缺失。</summary>
internal static class MaterialPreviewDecoder
{
    public static byte[] ToWpfImageBytes(MaterialPreview preview)
    {
        if (!preview.Extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)) return preview.Content;
        // A decode or encode failure throws, so the card keeps no cover.
        using var bitmap = SKBitmap.Decode(preview.Content) ?? throw new InvalidOperationException("WebP 素材封面无法解码");
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException("WebP 素材封面转换失败");
        return data.ToArray();
    }
}
