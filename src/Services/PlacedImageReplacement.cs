using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using DrawingSize = System.Drawing.Size;

namespace IxdeLor.Services;

/// <summary>Fits a replacement image into an existing placement's footprint.</summary>
public static class PlacedImageReplacement
{
    /// <summary>
    /// A size for an image with these pixel dimensions inside a square of side
    /// maxSide, preserving aspect ratio and allowing enlargement.
    /// </summary>
    public static Size2D FittedSize(double pixelWidth, double pixelHeight, double maxSide)
    {
        // Unusable dimensions give a square of maxSide, never smaller than 1 per side.
        if (pixelWidth <= 0 || pixelHeight <= 0 || maxSide <= 0)
            return new Size2D(Math.Max(1, maxSide), Math.Max(1, maxSide));
        // The longer pixel side becomes maxSide: 400 x 200 px with maxSide 100 gives scale 0.25,
        // so 100 x 50.
        double scale = maxSide / Math.Max(pixelWidth, pixelHeight);
        return new Size2D(pixelWidth * scale, pixelHeight * scale);
    }

    private static (double width, double height) PixelSize(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        // Only the first frame is read, and only for its pixel size.
        var frame = BitmapDecoder.Create(ms,
            BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// Replaces a board image's pixels while holding its longest side, and clears
    /// the superseded image's light/dark theme pair.
    /// </summary>
    public static void Apply(FormboardImage image, byte[] bytes, Guid? libraryImageId)
    {
        // The bytes are decoded before anything on the image changes, so a decoder failure leaves
        // the image as it was.
        var (pixelWidth, pixelHeight) = PixelSize(bytes);
        // The current longest side is what the new image keeps.
        image.Size = FittedSize(pixelWidth, pixelHeight,
            Math.Max(image.Size.Width, image.Size.Height));
        image.ImageData = bytes;
        image.LibraryImageId = libraryImageId;
        image.LightImageData = null;
        image.DarkImageData = null;
    }

    /// <summary>
    /// Replaces a schematic image's pixels while holding its longest side, and clears
    /// the superseded image's light/dark theme pair.
    /// </summary>
    public static void Apply(SchematicImage image, byte[] bytes, Guid? libraryImageId)
    {
        var (pixelWidth, pixelHeight) = PixelSize(bytes);
        image.Size = FittedSize(pixelWidth, pixelHeight,
            Math.Max(image.Size.Width, image.Size.Height));
        image.ImageData = bytes;
        image.LibraryImageId = libraryImageId;
        image.LightImageData = null;
        image.DarkImageData = null;
    }
}
