/*
 * Sizes and finishes raster exports of a drawing within fixed pixel limits. Plan turns a size in
 * 1/96-inch units and a requested DPI into pixel dimensions and the DPI to use, going below the
 * request when the side or area limit would be exceeded. Finish trims a bitmap to its
 * non-transparent pixels, then re-renders it at the source DPI with a 24-pixel margin and an
 * optional white backdrop.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdeLor.Services;

public static class HarnessImageExport
{
    public const int MaximumSide = 8192;
    public const long MaximumPixels = 32_000_000;
    public const int Padding = 24;

    public static (int Width, int Height, double Dpi) Plan(double width, double height, double requestedDpi)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(requestedDpi) || width <= 0 || height <= 0 || requestedDpi <= 0)
            throw new InvalidOperationException("The harness contains invalid drawing geometry.");
        var availableForContent = MaximumSide - Padding * 2;
        // The scale is the smallest of three values: requested DPI over 96, the room left inside
        // the margins over the longer side, and the square root of a 31-million-pixel budget over
        // the area. For 1000 by 500 at 192 DPI these are 2, 8.144 and about 7.87. The scale is
        // therefore 2, giving 2000 by 1000 pixels at 192 DPI.
        var scale = Math.Min(requestedDpi / 96, Math.Min(availableForContent / Math.Max(width, height), Math.Sqrt(31_000_000d / width / height)));
        if (!double.IsFinite(scale) || scale <= 0) throw new InvalidOperationException("The harness image is too large to render.");
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
        // Ceiling rounding and the added margins can go past the budget used in the scale, so the
        // padded total is checked again.
        if ((long)(pixelWidth + Padding * 2) * (pixelHeight + Padding * 2) > MaximumPixels) throw new InvalidOperationException("The harness image exceeds the export size limit.");
        return (pixelWidth, pixelHeight, scale * 96);
    }

    /// <summary>Crops to visible pixels, restores the supersampled DPI, and adds presentation-only padding.</summary>
    public static BitmapSource? Finish(BitmapSource source, HarnessImageBackground background)
    {
        if (source.PixelWidth > MaximumSide || source.PixelHeight > MaximumSide || (long)source.PixelWidth * source.PixelHeight > MaximumPixels) throw new InvalidOperationException("The harness image exceeds the export size limit.");
        if (source.Format != PixelFormats.Pbgra32) source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        var left = source.PixelWidth; var top = source.PixelHeight; var right = -1; var bottom = -1;
        var row = new byte[checked(source.PixelWidth * 4)];
        for (var y = 0; y < source.PixelHeight; y++)
        {
            source.CopyPixels(new Int32Rect(0, y, source.PixelWidth, 1), row, row.Length, 0);
            for (var x = 0; x < source.PixelWidth; x++)
            {
                // Byte 3 of each BGRA pixel is alpha. Only fully transparent pixels are skipped
                // when the bounding box grows.
                if (row[x * 4 + 3] == 0) continue;
                left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        }
        // The bounds keep their inverted starting values when no pixel is visible, so a fully
        // transparent image returns null.
        if (right < left || bottom < top) return null;
        var cropped = new CroppedBitmap(source, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        var width = cropped.PixelWidth + Padding * 2; var height = cropped.PixelHeight + Padding * 2;
        if (width > MaximumSide || height > MaximumSide || (long)width * height > MaximumPixels) throw new InvalidOperationException("The harness image exceeds the export size limit.");
        // Rects are in 1/96-inch units, so pixel sizes are multiplied by 96 over the source DPI
        // and then rendered back at that DPI. At 192 DPI, the 24-pixel margin is drawn as 12 units
        // and lands on 24 pixels.
        var dipScale = 96d / source.DpiX;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            if (background == HarnessImageBackground.White) context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width * dipScale, height * dipScale));
            context.DrawImage(cropped, new Rect(Padding * dipScale, Padding * dipScale, cropped.PixelWidth * dipScale, cropped.PixelHeight * dipScale));
        }
        var result = new RenderTargetBitmap(width, height, source.DpiX, source.DpiX, PixelFormats.Pbgra32);
        result.Render(visual); result.Freeze(); return result;
    }
}

public sealed record HarnessNodeImage(BitmapSource Image, Models.Point2D Origin, double Width, double Height, Models.Point2D LabelCenter);
