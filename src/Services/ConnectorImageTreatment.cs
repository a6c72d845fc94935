/*
 * Flattens a bitmap to one ink colour whose alpha carries the drawing, caching one result per
 * source bitmap and ink. CreateTechnicalImage downsizes, takes each pixel's luminance composited
 * onto white, then picks one of two renderings. For line art (under 16% mid tones, or
 * HasFlatInkOnPaper true), darkness stretched against a dark percentile becomes opacity; otherwise
 * Sobel edge strength does. Results are frozen premultiplied bitmaps.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdeLor.Services;

/// <summary>Flattens a scan or screenshot to a single ink colour with alpha. Light paper
/// becomes transparent, so the drawing can be shown over any background.</summary>
public static class ConnectorImageTreatment
{
    /// <summary>
    /// Keyed weakly by the source instance, so a result lives as long as its source; each ink has
    /// its own table.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource, BitmapSource> Cache = new();

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource, BitmapSource> DarkInkCache = new();

    /// <param name="darkInk"><c>true</c> for near-black ink; otherwise a light ink.</param>
    /// <param name="warm">Chooses the warm light ink over the neutral one.</param>
    public static BitmapSource Technical(BitmapSource source, bool darkInk = false, bool warm = true)
    {
        if (darkInk)
            return DarkInkCache.GetValue(source, image => CreateTechnicalImage(image, Color.FromRgb(0x23, 0x2B, 0x25)));
        return warm ? Cache.GetValue(source, image => CreateTechnicalImage(image, Color.FromRgb(0xE1, 0xE1, 0xCF)))
            : CoolCache.GetValue(source, image => CreateTechnicalImage(image, Color.FromRgb(0xE1, 0xE1, 0xE1)));
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource, BitmapSource> CoolCache = new();

    /// <summary>
    /// Bins from 0xF5 up count as paper and must hold a fifth of all pixels; then the densest run
    /// of 16 adjacent bins within 0 to 223 must hold half of the rest. Example: 1000 pixels with
    /// 300 paper leave 700, so some window needs 350.
    /// </summary>
    internal static bool HasFlatInkOnPaper(int[] histogram)
    {
        long total = 0, paper = 0;
        for (int i = 0; i < 256; i++) { total += histogram[i]; if (i >= 0xF5) paper += histogram[i]; }
        if (total == 0 || paper < total * 0.20) return false;
        long dark = total - paper;
        long maxRun = 0, runSum = 0;
        for (int i = 0; i < 16; i++) runSum += histogram[i];
        maxRun = runSum;
        for (int i = 1; i <= 208; i++)
        {
            // Slides the window one bin: adds the entering bin and drops the leaving one.
            runSum += histogram[i + 15] - histogram[i - 1];
            if (runSum > maxRun) maxRun = runSum;
        }
        return maxRun >= dark * 0.50;
    }

    private static BitmapSource CreateTechnicalImage(BitmapSource source, Color ink)
    {
        // Caps the longer side at 1024: 2048 by 1536 becomes 1024 by 768.
        double scale = Math.Min(1.0, 1024.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        if (scale < 1) source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth, height = converted.PixelHeight, stride = width * 4;
        var input = new byte[stride * height];
        converted.CopyPixels(input, stride, 0);

        var luminance = new double[width * height];
        int softExtreme = 0;
        var histogram = new int[256];
        for (int i = 0; i < luminance.Length; i++)
        {
            int o = i * 4;
            double alpha = input[o + 3] / 255.0;
            double gray = (0.2126 * input[o + 2] + 0.7152 * input[o + 1] + 0.0722 * input[o]) / 255.0;
            // Composites onto white, so a fully transparent pixel reads as paper, 1.
            luminance[i] = 1 - alpha * (1 - gray);
            histogram[(int)(luminance[i] * 255)]++;
            double L = luminance[i];
            if (L > 0.20 && L < 0.88) softExtreme++;
        }
        // Few mid-tone pixels, or flat ink on paper, marks a drawing: its darkness becomes opacity.
        // Anything else is reduced to an edge map.
        bool structuredXorDrawing = softExtreme < luminance.Length * 0.16 || HasFlatInkOnPaper(histogram);

        double dark = 0;
        for (int i = 0, count = 0; i < histogram.Length; i++)
        {
            count += histogram[i];
            // The luminance below which 2% of pixels lie, capped at 0.35, maps to full opacity.
            if (count >= luminance.Length * 0.02) { dark = Math.Min(i / 255.0, 0.35); break; }
        }

        var output = new byte[input.Length];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            // Clamped coordinates make border pixels reuse their edge row or column.
            double L(int dx, int dy) => luminance[Math.Clamp(y + dy, 0, height - 1) * width + Math.Clamp(x + dx, 0, width - 1)];
            int i = y * width + x;
            double gx = -L(-1, -1) - 2 * L(-1, 0) - L(-1, 1) + L(1, -1) + 2 * L(1, 0) + L(1, 1);
            double gy = -L(-1, -1) - 2 * L(0, -1) - L(1, -1) + L(-1, 1) + 2 * L(0, 1) + L(1, 1);
            double edge = Math.Clamp((Math.Sqrt(gx * gx + gy * gy) - 0.08) * 1.4, 0, 1);
            // With dark 0.2: L 0.2 gives full opacity, L 0.6 gives 0.5 to the power 0.8, about
            // 0.57, and white gives 0.
            double alpha = structuredXorDrawing
                ? Math.Pow(Math.Clamp((1 - luminance[i]) / (1 - dark), 0, 1), 0.8)
                : edge;
            // Colour is scaled by alpha because the result is premultiplied Pbgra32.
            output[i * 4] = (byte)(ink.B * alpha);
            output[i * 4 + 1] = (byte)(ink.G * alpha);
            output[i * 4 + 2] = (byte)(ink.R * alpha);
            output[i * 4 + 3] = (byte)(255 * alpha);
        }

        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, output, stride);
        // Once frozen, the bitmap is read-only and usable from any thread.
        result.Freeze();
        return result;
    }
}
