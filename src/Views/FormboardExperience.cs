/*
 * Recolours WPF elements for a dark theme through attached properties. When any of these
 * properties changes on an element, `Changed` first undoes whatever it replaced earlier on that
 * element. It then either rebuilds a grid shape's fill from a supplied factory, swaps a connector
 * image for a technical rendering, or maps near-grey solid brushes to palette equivalents.
 * Replacements are recorded per element so they can be reverted only while still in place. The
 * header control forwards toolbar clicks as named action strings and drives a canvas's zoom, and
 * the wrap panel lays controls out in rows stretched to the full width.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxdeLor.Services;
using Media = System.Windows.Media;

namespace IxdeLor.Views;

public static class FormboardTheme
{
    private static Media.Color _selectionAccent = Media.Color.FromRgb(0, 122, 255);
    /// <summary>
    /// Cache of selection brushes by alpha. The brushes stay unfrozen so `SetSelectionAccent` can
    /// recolour them in place, and `Paint` skips any brush found here so selection colours are
    /// never remapped.
    /// </summary>
    private static readonly Dictionary<byte, SolidColorBrush> SelectionBrushes = new();
    public static readonly SolidColorBrush HaloBrush = Frozen(Media.Color.FromRgb(0xC9, 0xD3, 0xC3));
    public const byte HaloMaxChannel = 0x6E;
    public static SolidColorBrush SelectionStroke => SelectionBrush();
    /// <summary>
    /// Alpha 0x1A is 26 of 255, about 10% opacity, for a faint fill under the stroke colour.
    /// </summary>
    public static SolidColorBrush SelectionFill => SelectionBrush(0x1A);

    /// <summary>
    /// Returns the same instance for a given alpha on every call, so holders of a brush see later
    /// accent changes without fetching it again.
    /// </summary>
    public static SolidColorBrush SelectionBrush(byte alpha = 0xFF)
    {
        if (!SelectionBrushes.TryGetValue(alpha, out var brush))
        {
            var color = _selectionAccent;
            color.A = alpha;
            SelectionBrushes[alpha] = brush = new SolidColorBrush(color);
        }
        return brush;
    }

    /// <summary>
    /// Only the RGB changes on each cached brush and its own alpha is kept; the 0x1A fill brush
    /// receives the new colour with A set back to 0x1A. `color` is a struct parameter, so setting A
    /// does not touch the caller's value.
    /// </summary>
    public static void SetSelectionAccent(Media.Color color)
    {
        _selectionAccent = color;
        foreach (var (alpha, brush) in SelectionBrushes)
        {
            color.A = alpha;
            brush.Color = color;
        }
    }

    /// <summary>
    /// Inherited, so setting it on a container reaches descendants, and each descendant whose
    /// effective value changes gets its own `Changed` call.
    /// </summary>
    public static readonly DependencyProperty DarkProperty =
        DependencyProperty.RegisterAttached("Dark", typeof(bool), typeof(FormboardTheme),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, Changed));

    public static readonly DependencyProperty WarmPaletteProperty =
        DependencyProperty.RegisterAttached("WarmPalette", typeof(bool), typeof(FormboardTheme),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, Changed));

    public static readonly DependencyProperty TechnicalImagesProperty =
        DependencyProperty.RegisterAttached("TechnicalImages", typeof(bool), typeof(FormboardTheme),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, Changed));

    /// <summary>
    /// Not inherited: only an image marked directly is treated as a connector.
    /// </summary>
    public static readonly DependencyProperty ConnectorImageProperty =
        DependencyProperty.RegisterAttached("ConnectorImage", typeof(bool), typeof(FormboardTheme),
            new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty PreserveColorsProperty =
        DependencyProperty.RegisterAttached("PreserveColors", typeof(bool), typeof(FormboardTheme),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, Changed));

    /// <summary>
    /// No change callback, so setting a factory alone recolours nothing until another property
    /// changes or `Reapply` runs. The factory receives (dark, warm).
    /// </summary>
    public static readonly DependencyProperty GridTileProperty =
        DependencyProperty.RegisterAttached("GridTile", typeof(Func<bool, bool, Brush>), typeof(FormboardTheme),
            new PropertyMetadata(null));
    public static readonly DependencyProperty GridLinesProperty =
        DependencyProperty.RegisterAttached("GridLines", typeof(bool), typeof(FormboardTheme),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, Changed));


    /// <summary>
    /// A default args value has a null `Property`, so none of the property-specific early exits in
    /// `Changed` match and the element is evaluated in full.
    /// </summary>
    public static void Reapply(DependencyObject visual) => Changed(visual, default);

    private static SolidColorBrush Frozen(Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public static bool GetDark(DependencyObject value) => (bool)value.GetValue(DarkProperty);
    public static void SetDark(DependencyObject value, bool dark) => value.SetValue(DarkProperty, dark);
    public static bool GetWarmPalette(DependencyObject value) => (bool)value.GetValue(WarmPaletteProperty);
    public static void SetWarmPalette(DependencyObject value, bool warm) => value.SetValue(WarmPaletteProperty, warm);
    public static bool GetTechnicalImages(DependencyObject value) => (bool)value.GetValue(TechnicalImagesProperty);
    public static void SetTechnicalImages(DependencyObject value, bool enabled) => value.SetValue(TechnicalImagesProperty, enabled);
    public static bool GetConnectorImage(DependencyObject value) => (bool)value.GetValue(ConnectorImageProperty);
    public static void SetConnectorImage(DependencyObject value, bool image) => value.SetValue(ConnectorImageProperty, image);
    public static bool GetPreserveColors(DependencyObject value) => (bool)value.GetValue(PreserveColorsProperty);
    public static void SetPreserveColors(DependencyObject value, bool preserve) => value.SetValue(PreserveColorsProperty, preserve);
    public static Func<bool, bool, Brush> GetGridTile(DependencyObject value) =>
        (Func<bool, bool, Brush>)value.GetValue(GridTileProperty);
    public static void SetGridTile(DependencyObject value, Func<bool, bool, Brush> build) =>
        value.SetValue(GridTileProperty, build);
    public static bool GetGridLines(DependencyObject value) => (bool)value.GetValue(GridLinesProperty);
    public static void SetGridLines(DependencyObject value, bool grid) => value.SetValue(GridLinesProperty, grid);

    /// <summary>
    /// Keyed weakly by element; the inner map holds, per property, the local value found before
    /// replacement and the object that was put in its place.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Replacement>> Originals = new();
    private record Replacement(object? Original, object Display);
    /// <summary>
    /// Shared frozen results keyed by source colour, opacity, warm flag and grid-line flag, so
    /// equal inputs reuse one brush.
    /// </summary>
    private static readonly Dictionary<(Media.Color, double, bool, bool), SolidColorBrush> DisplayBrushes = new();

    private static void Changed(DependencyObject visual, DependencyPropertyChangedEventArgs args)
    {
        // These flags only matter to images and shapes respectively, so changes reaching other
        // inheriting elements are ignored.
        if (ReferenceEquals(args.Property, TechnicalImagesProperty) && visual is not Image) return;
        if (ReferenceEquals(args.Property, GridLinesProperty) && visual is not Shape) return;
        // A palette change matters only in dark mode or where a grid-tile factory, which receives
        // the warm flag, exists.
        if (ReferenceEquals(args.Property, WarmPaletteProperty) && !GetDark(visual)
            && GetGridTile(visual) == null) return;
        // Reverting first means mapping starts from the element's own colours; without it, an
        // already darkened brush would be mapped a second time.
        Restore(visual);
        // Grid-tile shapes take their fill from the factory in light and dark mode and skip the
        // grey mapping below.
        if (visual is Shape vector && GetGridTile(vector) is { } build)
        {
            vector.Fill = build(GetDark(vector), GetWarmPalette(vector));
            return;
        }
        // Connector images get their technical treatment whether or not Dark is set, with the
        // inverted dark flag and the warm flag passed on.
        if (visual is Image addedConnector && GetConnectorImage(addedConnector)
            && !GetPreserveColors(addedConnector) && GetTechnicalImages(addedConnector)
            && addedConnector.Source is BitmapSource symbol)
        {
            Replace(addedConnector, Image.SourceProperty,
                ConnectorImageTreatment.Technical(symbol, !GetDark(addedConnector), GetWarmPalette(addedConnector)));
            return;
        }
        if (!GetDark(visual)) return;
        if (GetPreserveColors(visual)) return;
        if (visual is Shape) { Paint(visual, Shape.FillProperty); Paint(visual, Shape.StrokeProperty); }
        // Text sitting on strongly coloured paper keeps its colours, since the dark-mode greys
        // would not suit that background.
        if (visual is TextBlock) { if (HasColoredPaper(visual)) return; Paint(visual, TextBlock.ForegroundProperty); Paint(visual, TextBlock.BackgroundProperty); }
        else if (visual is System.Windows.Documents.TextElement) { if (HasColoredPaper(visual)) return; Paint(visual, System.Windows.Documents.TextElement.ForegroundProperty); Paint(visual, System.Windows.Documents.TextElement.BackgroundProperty); }
        if (visual is Border) { Paint(visual, Border.BackgroundProperty); Paint(visual, Border.BorderBrushProperty); }
        if (visual is Panel) Paint(visual, Panel.BackgroundProperty);
    }

    private static bool HasColoredPaper(DependencyObject visual)
    {
        // Walks the visual tree for Visuals and the logical tree otherwise, because text elements
        // such as runs are not Visuals. The search stops at the first solid background with alpha
        // of at least 230. It returns whether that background is coloured, so a grey ancestor ends
        // it with false. For example, (255, 200, 0) has a spread of 255, which is above 24, so it
        // returns true.
        for (var ancestor = visual; ancestor != null; ancestor = ancestor is Visual ? VisualTreeHelper.GetParent(ancestor) : System.Windows.LogicalTreeHelper.GetParent(ancestor))
        {
            var background = (ancestor as Border)?.Background ?? (ancestor as Panel)?.Background
                ?? (ancestor as TextBlock)?.Background;
            if (background is SolidColorBrush { Color.A: >= 230 } colored)
            {
                var paper = colored.Color;
                return Math.Max(paper.R, Math.Max(paper.G, paper.B)) - Math.Min(paper.R, Math.Min(paper.G, paper.B)) > 24;
            }
        }
        return false;
    }

    private static void Paint(DependencyObject visual, DependencyProperty property)
    {
        // Bound or resource-referenced values surface as expressions and are left alone so the
        // binding is not overwritten.
        if (visual.ReadLocalValue(property) is Expression) return;
        // Only visible solid brushes are mapped; transparent, gradient and selection brushes pass
        // through unchanged.
        if (visual.GetValue(property) is not SolidColorBrush { Color.A: > 0 } brush || SelectionBrushes.ContainsValue(brush)) return;
        var color = brush.Color;
        var brightest = Math.Max(color.R, Math.Max(color.G, color.B));
        var dimmest = Math.Min(color.R, Math.Min(color.G, color.B));
        if (brightest - dimmest > 24) return; // colour artwork
        var warm = GetWarmPalette(visual);
        Media.Color Palette(byte r, byte k, byte l, byte cr, byte cg, byte cb) =>
            warm ? Media.Color.FromRgb(r, k, l) : Media.Color.FromRgb(cr, cg, cb);
        var gridLines = GetGridLines(visual);
        // Worked mappings, warm then cool: (250,250,250) has brightest 250 at or above 235 and
        // becomes (25,35,30) or (38,38,38). (200,200,200) becomes (59,74,63) or (72,72,72).
        // (150,150,150) becomes (166,183,165) or (176,176,176). (0,0,0), below 100, becomes
        // (225,225,207) or (225,225,225).
        if (!DisplayBrushes.TryGetValue((color, brush.Opacity, warm, gridLines), out var display))
        {
            var mapped = gridLines ? MapGridColor(color, warm)
                : brightest >= 185
                    ? brightest >= 235 ? Palette(25, 35, 30, 38, 38, 38) : Palette(59, 74, 63, 72, 72, 72)
                    : brightest < 100 ? Palette(225, 225, 207, 225, 225, 225) : Palette(166, 183, 165, 176, 176, 176);
            // Source alpha and brush opacity carry over, so translucent greys stay equally
            // translucent after mapping.
            mapped.A = color.A;
            display = new SolidColorBrush(mapped) { Opacity = brush.Opacity };
            display.Freeze();
            DisplayBrushes[(color, brush.Opacity, warm, gridLines)] = display;
        }
        Replace(visual, property, display);
    }

    /// <summary>
    /// Grid lines only need two shades: a brightest channel above 225 maps to the darker one, so
    /// (230,230,230) warm gives (36,49,40), and anything else maps to the slightly lighter one.
    /// </summary>
    public static Media.Color MapGridColor(Media.Color color, bool warm)
    {
        var mapped = Math.Max(color.R, Math.Max(color.G, color.B)) > 225
            ? warm ? Media.Color.FromRgb(36, 49, 40) : Media.Color.FromRgb(39, 39, 39)
            : warm ? Media.Color.FromRgb(53, 69, 57) : Media.Color.FromRgb(53, 53, 53);
        mapped.A = color.A;
        return mapped;
    }

    /// <summary>
    /// The local value is read before overwriting, which is `DependencyProperty.UnsetValue` when
    /// none was set, so `Restore` can tell clearing apart from resetting.
    /// </summary>
    private static void Replace(DependencyObject visual, DependencyProperty property, object display)
    {
        var original = visual.ReadLocalValue(property);
        Originals.GetOrCreateValue(visual)[property] = new Replacement(original, display);
        visual.SetValue(property, display);
    }

    /// <summary>
    /// Only properties still holding the exact replacement object are reverted, so a value set by
    /// other code since then is kept. The record is cleared afterwards either way.
    /// </summary>
    private static void Restore(DependencyObject visual)
    {
        if (!Originals.TryGetValue(visual, out var replacements)) return;
        foreach (var (property, replacement) in replacements)
            if (ReferenceEquals(visual.ReadLocalValue(property), replacement.Display))
            {
                // No original local value means clearing, which lets styles and inherited values
                // show again.
                if (ReferenceEquals(replacement.Original, DependencyProperty.UnsetValue)) visual.ClearValue(property);
                else visual.SetValue(property, replacement.Original);
            }
        replacements.Clear();
    }

}

public partial class FormboardWorkspaceHeader : UserControl
{
    /// <summary>
    /// Raised with a fixed action name per button; the handler decides what each name does.
    /// </summary>
    public event EventHandler<string>? ActionRequested;
    private FormboardCanvas? _canvas;

    public FormboardWorkspaceHeader() => InitializeComponent();

    /// <summary>
    /// Binds the zoom label to the `Text` of the canvas element named `ZoomDisplay`. Attaching the
    /// same canvas again is skipped, so the binding is not rebuilt.
    /// </summary>
    public void AttachCanvas(FormboardCanvas canvas)
    {
        if (ReferenceEquals(_canvas, canvas)) return;
        _canvas = canvas;
        ZoomText.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = canvas.FindName("ZoomDisplay") });
    }

    /// <summary>
    /// Zoom steps by a factor of 1.2 each way, so one step in then one out returns to the start,
    /// e.g. 100% to 120% and back.
    /// </summary>
    private void ZoomIn_Click(object s, RoutedEventArgs e) => _canvas?.SetZoom(_canvas.DisplayZoom * 1.2);
    private void ZoomOut_Click(object s, RoutedEventArgs e) => _canvas?.SetZoom(_canvas.DisplayZoom / 1.2);
    private void Fit_Click(object s, RoutedEventArgs e) => _canvas?.ZoomToFit();
    private void Connector_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "Connector");
    private void Covering_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "Covering");
    private void Export_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "Export");
    private void Settings_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "Settings");
    private void SheetSettings_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "SheetSettings");
    private void Browser_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "Browser");
    private void Inspector_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "Inspector");
    private void AllTools_Click(object s, RoutedEventArgs e) => ActionRequested?.Invoke(this, "AllTools");

    /// <summary>
    /// A context menu sits outside the visual tree and does not inherit `DataContext`, so it is
    /// copied over before opening at the button.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.ContextMenu!.DataContext = DataContext;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }
}

// A horizontal wrap panel that stretches each row across the available width,
// so the workspace header fills its band whatever the window width.
public sealed class StretchWrapPanel : Panel
{
    /// <summary>
    /// Children are measured against the full width with unbounded height. The desired width is the
    /// widest row and the height is the sum of row heights. With infinite width, all children fall
    /// into one row.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in InternalChildren)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        var rows = Rows(availableSize.Width).ToList();
        return new Size(
            rows.Count == 0 ? 0 : rows.Max(row => row.Sum(child => child.DesiredSize.Width)),
            rows.Sum(row => row.Max(child => child.DesiredSize.Height)));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach (var row in Rows(finalSize.Width))
        {
            // Each row's leftover width is shared evenly. With width 300 and children of 80 and
            // 100, the extra is 60, giving 140 and 160. An overfull row gets no extra.
            var extra = Math.Max(0, finalSize.Width - row.Sum(child => child.DesiredSize.Width)) / row.Count;
            var height = row.Max(child => child.DesiredSize.Height);
            double x = 0;
            foreach (var child in row)
            {
                var width = child.DesiredSize.Width + extra;
                child.Arrange(new Rect(x, y, width, height));
                x += width;
            }
            y += height;
        }
        return finalSize;
    }

    /// <summary>
    /// Rows are filled greedily from `DesiredSize`, so a measure must precede this. A row always
    /// takes at least one child, so an oversized child sits alone. Collapsed children are skipped.
    /// </summary>
    private System.Collections.Generic.IEnumerable<System.Collections.Generic.List<UIElement>> Rows(double availableWidth)
    {
        var row = new System.Collections.Generic.List<UIElement>();
        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            if (row.Count > 0 && x + child.DesiredSize.Width > availableWidth)
            {
                yield return row;
                row = [];
                x = 0;
            }
            row.Add(child);
            x += child.DesiredSize.Width;
        }
        if (row.Count > 0) yield return row;
    }
}
