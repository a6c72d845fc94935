using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// The company logo in a sheet's zone border columns: turned sideways, fitted to the strip
/// width and centered on the boundary of the middle zone, once on the left strip and once
/// on the right.
/// </summary>
public static class ZoneBorderLogo
{
    /// <summary>Width of a zone border column.</summary>
    public const double StripWidth = 20.0;

    /// <summary>Nominal zone height.</summary>
    public const double TargetCell = 144.0;

    /// <summary>Clearance between the logo and the strip's long edges.</summary>
    private const double Padding = 2.0;

    private const double LetterClearance = 14.0;

    // The last decoded logo, reused while the same byte array is asked for again.
    private static (byte[] Source, BitmapSource Image)? _cached;

    /// <summary>Zones the sheet's body strip is divided into — body length ÷ 144, never below 1.</summary>
    public static int ZoneCount(double sheetHeight) =>
        Math.Max(1, (int)Math.Round((sheetHeight - 2 * StripWidth) / TargetCell));

    /// <summary>
    /// Geometry of the logo in a strip divided into <paramref name="zoneCount"/> zones: fitted
    /// to the strip width, shortened to fit a zone cell less its margins, and centered on the
    /// boundary above the middle zone. <c>null</c> for fewer than two zones, an empty image,
    /// a strip too narrow, or zone cells too short.
    /// </summary>
    public static Placement? Place(
        double stripX, double stripY, double stripWidth, double stripHeight,
        int zoneCount, double imageWidth, double imageHeight)
    {
        if (zoneCount < 2 || imageWidth <= 0 || imageHeight <= 0
            || stripWidth <= 2 * Padding)
        {
            return null;
        }

        double cell = stripHeight / zoneCount;
        // For example, a 576 strip in 4 zones gives cell 144, of which 116 remains available.
        double available = cell - 2 * LetterClearance;
        if (available <= 8)
        {
            return null;
        }

        double fittedWidth = stripWidth - 2 * Padding;
        // The image is later turned -90°, so its width runs along the strip. For example, a 200×50
        // image with fittedWidth 16 gets length 64.
        double fittedHeight = fittedWidth * imageWidth / imageHeight;

        // Cap the length to what the zone cell leaves free.
        double drawnLength = fittedHeight;
        double drawnThickness = fittedWidth;
        // The thickness is scaled by the same ratio to keep the aspect. For example, a 400×50
        // image gives 128 > 116, so the thickness becomes 16·116/128 = 14.5.
        if (drawnLength > available)
        {
            drawnThickness *= available / drawnLength;
            drawnLength = available;
        }

        // Integer division picks the boundary: 4 zones give boundary 2 (the strip's middle), and 5
        // zones also give 2.
        int zone = zoneCount / 2;
        return new Placement(
            stripX + stripWidth / 2,
            stripY + zone * cell,
            drawnLength,
            drawnThickness,
            zone);
    }

    /// <summary>
    /// Logo placement on the left strip of a full sheet; the body strip starts one strip
    /// width from the top and stops one strip width from the bottom.
    /// </summary>
    public static Placement? PlaceOnSheet(double sheetHeight, double imageWidth, double imageHeight)
    {
        // Two strip widths (2·20) are taken off for the top and bottom strips. For example, a 616
        // sheet leaves 576, which is 4 zones of 144.
        double bodyLength = sheetHeight - 2 * StripWidth;
        return bodyLength <= 0
            ? null
            : Place(0, StripWidth, StripWidth, bodyLength,
                ZoneCount(sheetHeight), imageWidth, imageHeight);
    }

    /// <summary>The logo stored on a formboard's template; <c>null</c> when there is none.</summary>
    public static byte[] LogoFor(FormboardData formboard) =>
        NonEmpty(formboard?.Template?.CompanyLogoData);

    /// <summary>
    /// The logo for a schematic sheet: its own <see cref="SchematicData.CompanyLogo"/>,
    /// else the logo of the project's first formboard sheet that has one.
    /// </summary>
    public static byte[] LogoFor(SchematicData schematic, Project project)
    {
        byte[] logo = NonEmpty(schematic?.CompanyLogo);
        if (logo != null)
        {
            return logo;
        }

        if (project == null)
        {
            return null;
        }

        // Sheets are searched in project order, and sheets without formboard data are skipped.
        foreach (var sheet in project.Sheets)
        {
            if (NonEmpty(sheet.FormboardData?.Template?.CompanyLogoData) is byte[] found)
            {
                return found;
            }
        }

        return null;
    }

    private static byte[] NonEmpty(byte[] data) =>
        data is { Length: > 0 } ? data : null;

    /// <summary>Decodes a logo for on-screen display; <c>null</c> when there is none or it won't read.</summary>
    public static BitmapSource Image(byte[] data)
    {
        if (data is not { Length: > 0 })
        {
            return null;
        }

        // The cache matches by array reference, not content, and holds one entry. An equal copy of
        // the bytes is decoded again.
        if (_cached is { } cached && ReferenceEquals(cached.Source, data))
        {
            return cached.Image;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap immutable
            // and usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(data);
            bitmap.EndInit();
            bitmap.Freeze();
            // An image with no pixels is not cached, so the next call tries to decode it again.
            if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
            {
                return null;
            }

            _cached = (data, bitmap);
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the logo, turned sideways, to the left and right zone strips of a canvas and
    /// removes the ruled zone lines it covers on both strips. The images are not hit-test
    /// visible. Nothing changes when there is no readable logo or no placement.
    /// </summary>
    public static void AddTo(
        Canvas layer,
        double boardWidth,
        double boardHeight,
        byte[] logo)
    {
        var bitmap = Image(logo);
        if (bitmap == null)
        {
            return;
        }

        if (PlaceOnSheet(boardHeight, bitmap.PixelWidth, bitmap.PixelHeight) is not { } left)
        {
            return;
        }

        // Delete the ruled line on this boundary — the image holds its place.
        foreach (var line in layer.Children.OfType<Line>().ToList())
        {
            // Only horizontal lines at the boundary's Y, lying in the left or right strip, are
            // removed.
            if (Math.Abs(line.Y1 - left.CenterY) < 0.01 && Math.Abs(line.Y2 - left.CenterY) < 0.01
                && (line.X2 <= StripWidth + 0.01
                    || line.X1 >= boardWidth - StripWidth - 0.01))
            {
                layer.Children.Remove(line);
            }
        }

        // The right-strip copy keeps the same Y and is centered in the right strip.
        foreach (var placed in new[] { left, left.MovedTo(boardWidth - StripWidth, StripWidth) })
        {
            // The box is laid out unrotated, as Length wide and Thickness high. Rotating about its
            // center keeps that center on the placement point.
            var image = new Image
            {
                Source = bitmap,
                Width = placed.Length,
                Height = placed.Thickness,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-90),
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            Canvas.SetLeft(image, placed.CenterX - placed.Length / 2);
            Canvas.SetTop(image, placed.CenterY - placed.Thickness / 2);
            layer.Children.Add(image);
        }
    }

    /// <summary>Center, size and zone boundary of a placed logo; the length runs along the strip.</summary>
    public readonly record struct Placement(
        double CenterX, double CenterY, double Length, double Thickness, int BoundaryIndex)
    {
        public Placement MovedTo(double stripX, double stripWidth) =>
            this with { CenterX = stripX + stripWidth / 2 };
    }
}
