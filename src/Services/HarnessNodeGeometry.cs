/*
 * Works out where formboard nodes, their extra connector views and symbol photos sit on the
 * canvas: which bitmap is shown, its display box in canvas units, the image centre and the pin
 * positions. Resolve picks an image source in priority order (template bytes, imported override,
 * then the connector's view image), sizes it through DisplayBox and shifts the centre so the image
 * origin lands on the node position. DisplayBox, its extra-view overload and PhotoBox reuse a
 * saved size while its key string still matches. Otherwise they fit a fresh box and write it back
 * to the model, but only when the aspect is known. PinPosition repeats the same sizing to map
 * normalized pin coordinates to the canvas, applying flip and rotation.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// One source of truth for how a node is turned into pixels: image resolution,
/// display size and pin positions.
/// </summary>
public static class HarnessNodeGeometry
{
    /// <summary>
    /// Canvas length of an image's longer side at scale 1, used when no template display width
    /// overrides it.
    /// </summary>
    public const double DefaultImageExtent = 90;

    /// <summary>
    /// Keyed by array reference, not content, and shared by both decoding paths. Equal bytes held
    /// in two separate arrays are decoded twice, and an entry can be dropped once its array is
    /// unreachable.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], BitmapSource> Images = new();

    /// <summary>
    /// Moves the node to the connector's default view only when nothing can show the selected view:
    /// no imported override for it, no image of its own, and Main cannot stand in. For example, Top
    /// with no image while Main has one keeps Top, but Main with no image switches.
    /// </summary>
    public static void EnsureViewHasImage(FormboardNode node)
    {
        if (node.ImageOverrideData is { Length: > 0 } &&
            node.SelectedViewType == node.ImageOverrideView)
            return;

        Connector? connector = node.Connector;
        // A connector with no images at all has nothing better to offer, so the selection is left
        // alone.
        if (connector is null || !connector.HasAnyImage || connector.HasViewImage(node.SelectedViewType))
            return;

        if (node.SelectedViewType != ConnectorViewType.Main && connector.HasViewImage(ConnectorViewType.Main))
            return;

        node.SelectedViewType = connector.GetDefaultViewType();
    }

    /// <summary>
    /// The origin is a fraction of the image, where (0.5, 0.5) is its centre; the node position is
    /// where that origin point is drawn.
    /// </summary>
    public static HarnessNodeImage Resolve(FormboardNode node, SymbolTemplate? template = null)
    {
        EnsureViewHasImage(node);

        BitmapSource image;
        Point2D origin;
        double? baseOverride = null;
        if (template?.ImageData is { Length: > 0 } bytes)
        {
            // OnLoad decodes the whole stream inside EndInit, so the stream can be disposed
            // afterwards; freezing makes the bitmap immutable and usable from any thread.
            image = Images.GetValue(bytes, static data =>
            {
                using var stream = new MemoryStream(data);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            });
            // The template origin is in pixels and becomes a fraction here: OriginX 50 on a
            // 200-pixel-wide image gives 0.25.
            origin = new Point2D(template.OriginX / image.PixelWidth, template.OriginY / image.PixelHeight);
            // A display width of zero or less means no override, so DisplayBox falls back to
            // DefaultImageExtent.
            baseOverride = template.DisplayWidth > 0 ? template.DisplayWidth : null;
        }
        else if (ResolveImportedImage(node) is { } importedImage)
        {
            image = importedImage;
            origin = new Point2D(0.5, 0.5);
        }
        else
        {
            // When the connector has no image for this view, AspectOf returns 0 and DisplayBox
            // returns a square box that is not saved.
            image = node.Connector?.GetImage(node.SelectedViewType)!;
            origin = node.Connector?.GetOrigin(node.SelectedViewType) ?? new Point2D(0.5, 0.5);
        }

        var (canvasWidth, canvasHeight) = DisplayBox(node, AspectOf(image), baseOverride);
        // A horizontal flip mirrors the origin, so an origin at 0.25 behaves as 0.75.
        double originX = node.GetFlippedH() ? 1 - origin.X : origin.X;
        // With canvas width 90 and origin X 0.25, the centre lies 0.25 × 90 = 22.5 units right of
        // the node position.
        var center = new Point2D(
            node.Position.X + (0.5 - originX) * canvasWidth,
            node.Position.Y + (0.5 - origin.Y) * canvasHeight);

        return new HarnessNodeImage(image, origin, canvasWidth, canvasHeight, center);
    }

    /// <summary>
    /// The override applies only to nodes without a template, and only while the selected view is
    /// the override's view; a connector image already stored for that view wins over decoding the
    /// raw bytes.
    /// </summary>
    public static BitmapSource? ResolveImportedImage(FormboardNode node)
    {
        if (!node.TemplateId.HasValue &&
            node.SelectedViewType == node.ImageOverrideView &&
            node.ImageOverrideData is { Length: > 0 } data)
        {
            if (node.Connector?.GetImage(node.SelectedViewType) is { } savedImage)
                return savedImage;

            return Images.GetValue(data, static bytes =>
            {
                using var stream = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            });
        }

        return null;
    }

    /// <summary>
    /// The extra view is sized with its own scale, always centred, and placed at a fixed offset
    /// from the primary image centre; neither flip nor rotation is applied here.
    /// </summary>
    public static HarnessNodeImage ResolveExtraView(FormboardNode node, ConnectorExtraView view, Point2D primaryImageCenter)
    {
        BitmapImage? image = node.Connector?.GetImage(view.ViewType);
        var (canvasWidth, canvasHeight) = DisplayBox(view, AspectOf(image));

        var center = new Point2D(
            primaryImageCenter.X + view.Offset.Width,
            primaryImageCenter.Y + view.Offset.Height);

        return new HarnessNodeImage(image!, new Point2D(0.5, 0.5), canvasWidth, canvasHeight, center);
    }

    /// <summary>
    /// An aspect of 0 signals an unknown shape, and callers treat it as the cue not to persist a
    /// size.
    /// </summary>
    public static double AspectOf(BitmapSource? image) =>
        image is null || image.PixelWidth <= 0 || image.PixelHeight <= 0
            ? 0
            : (double)image.PixelWidth / image.PixelHeight;

    /// <summary>
    /// The longer side gets the full extent: extent 90 with aspect 2 gives (90, 45), aspect 0.5
    /// gives (45, 90), and aspect 0 gives (90, 90).
    /// </summary>
    public static (double Width, double Height) FitExtent(double extent, double aspect)
    {
        if (aspect <= 0) return (extent, extent);
        return aspect >= 1 ? (extent, extent / aspect) : (extent * aspect, extent);
    }

    // The frozen display box is keyed by every input that derives it, so it is recomputed
    // only when one of those changes.
    public static string DisplaySizeKey(FormboardNode node) =>
        $"{node.SelectedViewType}|{node.ImageScale:R}|{node.TemplateId}";

    /// <summary>
    /// The "R" format round-trips the double, so even a tiny scale change produces a new key.
    /// </summary>
    public static string DisplaySizeKey(ConnectorExtraView view) =>
        $"{view.ViewType}|{view.Scale:R}";

    public static string DisplaySizeKey(SymbolInstance symbol) =>
        $"{symbol.ConnectorImageViewType}|{symbol.ConnectorImageScale:R}|{symbol.SymbolScale:R}";

    /// <summary>
    /// The image aspect is not part of the key, so a new image with the same view, scale and
    /// template keeps the old saved box.
    /// </summary>
    public static (double Width, double Height) DisplayBox(FormboardNode node, double aspect, double? baseSizeOverride = null)
    {
        string key = DisplaySizeKey(node);
        if (node.DisplaySize is { Width: > 0, Height: > 0 } saved && node.DisplaySizeKey == key)
            return (saved.Width, saved.Height);

        // A template width of 120 at scale 1.5 with aspect 2 gives (180, 90).
        var box = FitExtent((baseSizeOverride ?? DefaultImageExtent) * node.ImageScale, aspect);
        if (aspect > 0)
        {
            node.DisplaySize = new Size2D(box.Width, box.Height);
            node.DisplaySizeKey = key;
        }

        return box;
    }

    public static (double Width, double Height) DisplayBox(ConnectorExtraView view, double aspect)
    {
        string key = DisplaySizeKey(view);
        if (view.DisplaySize is { Width: > 0, Height: > 0 } saved && view.DisplaySizeKey == key)
            return (saved.Width, saved.Height);

        var box = FitExtent(DefaultImageExtent * view.Scale, aspect);
        if (aspect > 0)
        {
            view.DisplaySize = new Size2D(box.Width, box.Height);
            view.DisplaySizeKey = key;
        }

        return box;
    }

    // The photo's own frozen box. Its key leaves out the schematic body, so once frozen
    // a change of the body neither stretches nor squashes the photo.
    public static (double Width, double Height) PhotoBox(
        SymbolInstance symbol, double bodyWidth, double bodyHeight, double aspect)
    {
        string key = DisplaySizeKey(symbol);
        if (symbol.ConnectorImageDisplaySize is { Width: > 0, Height: > 0 } saved &&
            symbol.ConnectorImageDisplaySizeKey == key)
        {
            return (saved.Width, saved.Height);
        }

        // The baseline is at least 80, otherwise 40% of the body's larger side: a 300×100 body
        // gives 120, and at photo scale 0.5 the longer side is 60.
        double baseline = Math.Max(80, Math.Max(bodyWidth, bodyHeight) * 0.4);
        var box = FitExtent(baseline * symbol.ConnectorImageScale, aspect);
        if (aspect > 0)
        {
            symbol.ConnectorImageDisplaySize = new Size2D(box.Width, box.Height);
            symbol.ConnectorImageDisplaySizeKey = key;
        }

        return box;
    }

    /// <summary>
    /// The canvas position of a connector pin, honouring centring, flip and rotation.
    /// Null when the pin has no recorded position for the displayed image.
    /// </summary>
    public static Point2D? PinPosition(FormboardNode node, ConnectorPin pin)
    {
        // Nodes drawn from a template return no pin positions.
        if (node?.Connector is null || pin is null || node.TemplateId.HasValue) return null;

        EnsureViewHasImage(node);

        // The pin handle may be a recreation (a split copy, or a node rebuilt from a
        // saved workspace), so resolve it against the connector's own collection rather
        // than trusting the reference.
        pin = node.Connector!.Pins.FirstOrDefault(p => p.Id == pin.Id)
            ?? node.Connector.Pins.FirstOrDefault(p =>
                   string.Equals(p.Number?.Trim(), pin.Number?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? pin;

        ConnectorViewType viewType = node.SelectedViewType;
        // Positions are stored per view name. When the selected view has no image of its own, Main
        // is standing in for it, so Main's recorded positions are used.
        Point2D? recorded = pin.GetImagePosition(viewType.ToString());
        if (recorded is null && !node.Connector.HasViewImage(viewType))
            recorded = pin.GetImagePosition(ConnectorViewType.Main.ToString());
        if (recorded is not { } normalized || !double.IsFinite(normalized.X) || !double.IsFinite(normalized.Y))
            return null;

        BitmapImage? image = node.Connector.GetImage(viewType);
        if (image is null) return null;

        // No base override is passed, but the key matches the one Resolve used, so the saved box
        // is normally reused.
        var (canvasWidth, canvasHeight) = DisplayBox(node, AspectOf(image));

        // Uniform-stretch scale and the centred-image offset, in local (unrotated) space.
        double zoom = Math.Min(canvasWidth / image.PixelWidth, canvasHeight / image.PixelHeight);
        // For a 90×45 box and a 200×100 image, the zoom is 0.45 and the drawn image fills the box,
        // so localX = nx × 90 − originX × 90.
        double drawnWidth = image.PixelWidth * zoom;
        double drawnHeight = image.PixelHeight * zoom;
        Point2D viewOrigin = node.Connector.GetOrigin(viewType);
        double localX = (canvasWidth - drawnWidth) / 2 + normalized.X * drawnWidth - viewOrigin.X * canvasWidth;
        double localY = (canvasHeight - drawnHeight) / 2 + normalized.Y * drawnHeight - viewOrigin.Y * canvasHeight;

        // The flip mirrors about the node position before rotation, matching the mirrored origin
        // in Resolve.
        if (node.GetFlippedH())
            localX = -localX;

        // A standard rotation matrix about the node position, with the angle given in degrees.
        double radians = node.Rotation * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        return new Point2D(
            node.Position.X + localX * cos - localY * sin,
            node.Position.Y + localX * sin + localY * cos);
    }

    /// <summary>
    /// Matches case-insensitively; a null or unrecognised name falls back to Normal.
    /// </summary>
    public static FontWeight Weight(string? name) => name?.ToLowerInvariant() switch
    {
        "bold" => FontWeights.Bold,
        "semibold" or "demibold" => FontWeights.SemiBold,
        "light" => FontWeights.Light,
        "medium" => FontWeights.Medium,
        _ => FontWeights.Normal,
    };
}
