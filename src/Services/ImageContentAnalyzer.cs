using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdeLor.Services;

public class ImageLibraryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Uncategorized";
    public List<string> Tags { get; set; } = new();
    public string Sha256 { get; set; } = "";
    public string FileExtension { get; set; } = ".png";
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}

/// <remarks>
/// Library images are often square exports with large transparent padding.
/// Harness attachments need the visible graphic bounds so a wire connects to
/// the artwork rather than the invisible image frame. Results are cached by the
/// caller's cache key so repeated draws do not rescan the same pixels.
/// </remarks>
public static class ImageContentAnalyzer
{
    /// <summary>
    /// An alpha value at or below this counts as transparent, so faint edge pixels do not widen the
    /// bounds.
    /// </summary>
    private const int AlphaThreshold = 16;
    /// <summary>
    /// Entries stay until they are invalidated. Two images given the same key share one result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Rect> _cache = new();
    private static readonly Rect FullRect = new(0, 0, 1, 1);

    public static Rect GetNormalizedContentBounds(BitmapSource? source, string cacheKey)
    {
        // A missing source is not cached, so a later real image under the same key is still
        // measured.
        if (source == null)
            return FullRect;
        if (_cache.TryGetValue(cacheKey, out var cached))
            return cached;
        // Concurrent callers may each compute the same key. The last write wins with an equal
        // result.
        var computed = ComputeBounds(source);
        _cache[cacheKey] = computed;
        return computed;
    }

    /// <summary>Drop a cached measurement, e.g. when artwork is replaced in-place.</summary>
    public static void Invalidate(string cacheKey)
    {
        _cache.TryRemove(cacheKey, out _);
    }

    private static Rect ComputeBounds(BitmapSource source)
    {
        // Anything other than Bgra32 or Pbgra32 is converted to Bgra32 so the byte
        // offsets and the alpha channel position below always hold. Any failure
        // falls back to the full image frame.
        try
        {
            var pixels = source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            int w = pixels.PixelWidth;
            int h = pixels.PixelHeight;
            if (w <= 0 || h <= 0)
                return FullRect;

            int stride = w * 4;
            byte[] buffer = new byte[h * stride];
            pixels.CopyPixels(buffer, stride, 0);

            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                int rowStart = y * stride;
                for (int x = 0; x < w; x++)
                {
                    // In Bgra32 and Pbgra32 the alpha is the fourth byte of each pixel.
                    if (buffer[rowStart + x * 4 + 3] <= AlphaThreshold)
                        continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            // A fully transparent image keeps the whole frame as its bounds.
            if (maxX < 0)
                return FullRect;

            // For example, a 100×100 image visible from 10 to 89 in both axes gives (0.1, 0.1,
            // 0.8, 0.8).
            return new Rect(
                (double)minX / w,
                (double)minY / h,
                (double)(maxX - minX + 1) / w,
                (double)(maxY - minY + 1) / h);
        }
        catch
        {
            // This fallback is also cached by the caller's key.
            return FullRect;
        }
    }
}
