using SkiaSharp;
using System;

namespace ZalbeTra.Server.Core.WordImport.Wmf
{
    /// <summary>
    /// Rasterize a vector metafile (WMF or EMF) to PNG bytes by playing its records into an SKCanvas.
    /// </summary>
    public static class WmfRenderer
    {
        public static (byte[] Png, int Width, int Height)? RenderToPng(byte[] wmf)
            => Render(g => new WmfParser().Parse(wmf, g));

        public static (byte[] Png, int Width, int Height)? RenderEmfToPng(byte[] emf)
        {
            // Two-pass: first bound the drawing to learn its origin/size, then render with a
            // fit so the drawing lands on the canvas.
            var bounds = new BoundsGdi();
            // A failed bounds pass must not stop rendering. The second pass then fits only if
            // bounds.Has is set.
            try { new EmfParser().Parse(emf, bounds); } catch { /* ignore bounds errors */ }
            return Render(g =>
            {
                // The fit is set before any record plays, or records played earlier would miss it.
                if (bounds.Has) g.ApplyFit(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
                new EmfParser().Parse(emf, g);
            });
        }

        /// <summary>True when the metafile carries embedded MathType MTEF data.</summary>
        public static bool IsMathFormula(byte[] metafile)
        {
            // Any extraction error, or an empty payload, counts as not a formula.
            try { return WebSite.MtefFromMetaExtractor.TryExtractMtef(metafile, out var mtef) && mtef is { Length: > 0 }; }
            catch { return false; }
        }

        private static (byte[] Png, int Width, int Height)? Render(Action<SkiaGdi> parse)
        {
            try
            {
                using var g = new SkiaGdi();
                parse(g);
                var bmp = g.Bitmap;
                // An empty bitmap, or a playback that drew nothing, yields null rather than a
                // blank PNG.
                if (bmp is null || bmp.Width <= 0 || bmp.Height <= 0 || !g.Drew) return null;
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Png, 90);
                return (data.ToArray(), bmp.Width, bmp.Height);
            }
            catch { return null; }
        }
    }
}
