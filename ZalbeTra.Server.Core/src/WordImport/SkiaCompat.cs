using SkiaSharp;

namespace ZalbeTra.Server.Core.WordImport;

/// <summary>
/// Compatibility shims for SkiaSharp 3.0.x drawing and sizing calls.
/// </summary>
internal static class SkiaCompat
{
    /// <summary>
    /// Draw an image with linear filtering (bilinear sampling, no mipmaps).
    /// </summary>
    public static void DrawImageLinear(SKCanvas canvas, SKImage img, SKRect dest)
        => canvas.DrawImage(img, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), null);

    /// <summary>
    /// Draw text at a position with the given alignment, font and paint.
    /// </summary>
    public static void DrawText(SKCanvas canvas, string text, float x, float y, SKTextAlign align, SKFont font, SKPaint paint)
        => canvas.DrawText(text, x, y, align, font, paint);

    /// <summary>
    /// Measure text width with the given font.
    /// </summary>
    public static float MeasureText(SKFont font, string text) => font.MeasureText(text);

    /// <summary>
    /// Resize with the Mitchell cubic resampler.
    /// </summary>
    public static SKBitmap? ResizeHighQuality(SKBitmap src, SKImageInfo info)
        => src.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
}
