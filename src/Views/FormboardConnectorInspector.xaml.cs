/*
 * Fills a connector detail panel with a heading, function, part number, position count and gender,
 * view name, an image and a table of pins with their wires. ShowConnector reads a formboard node
 * and ShowSchematicConnector reads a schematic symbol with its library connector. Both write the
 * same named elements, so the last call decides what is shown. Each pin becomes one row per
 * attached wire, or a single row if it has none. BrushFor turns wire color text into the brushes
 * for the row swatches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardConnectorInspector : UserControl
{
    /// <summary>
    /// One table row: ColorBrush and StripeBrush are Transparent when the pin has no wire, and
    /// Detail is two lines of text (pin and signal, then wire id, color and gauge).
    /// </summary>
    private record PinRow(string Number, string Signal, string ColorName, Brush ColorBrush, Brush StripeBrush, string Detail);

    public FormboardConnectorInspector()
    {
        InitializeComponent();
    }

    public event EventHandler? EditRequested;
    /// <summary>
    /// Raises EditRequested with EventArgs.Empty. The control does nothing else on click, so any
    /// editing is up to the subscribers.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e) => EditRequested?.Invoke(this, EventArgs.Empty);

    public void ShowConnector(FormboardNode node, FormboardViewModel viewModel)
    {
        Heading.Text = "CONNECTOR / " + node.Designator;
        // A blank function falls back to the effective part number.
        FunctionText.Text = string.IsNullOrWhiteSpace(node.Function) ? node.EffectivePartNumber : node.Function;
        // With no Connector the manufacturer part concatenates as empty text, so Trim leaves just
        // the part number.
        PartText.Text = (node.Connector?.Manufacturer + "  " + node.EffectivePartNumber).Trim();
        // TrimEnd drops the separator when gender is empty, e.g. "12 POS   /   " becomes "12 POS".
        PositionText.Text = (node.Connector?.Positions + " POS   /   " + node.Connector?.Gender).TrimEnd(' ', '/');
        ViewName.Text = Connector.ViewDisplayName(node.SelectedViewType).ToUpperInvariant() + " VIEW";
        // The control is reused between selections, so the previous image must be removed first.
        ImageHost.Children.Clear();
        BitmapSource? image = null;
        // Any exception from template lookup or geometry resolution is swallowed, which leaves
        // image null and shows the NoImage placeholder.
        try
        {
            // Prefer the connector-library template image; fall back to the
            // generic geometry resolver.
            if (node.TemplateId is { } tid)
            {
                var t = Services.ConnectorLibraryService.Instance.GetSymbolTemplate(tid);
                if (t != null && t.ImageData is { Length: > 0 })
                    image = SchematicCanvas.GetTemplateImage(t.Id, t.ImageData);
            }
            // The geometry resolver is consulted only when the template gave no image.
            image ??= Services.HarnessNodeGeometry.Resolve(node).Image;
        }
        catch
        {
        }
        if (image != null)
        {
            var view = new Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform };
            FormboardTheme.SetConnectorImage(view, true);
            ImageHost.Children.Add(view);
        }
        NoImage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;

        // rows is null when the node has no Connector; rows?.Count > 0 then evaluates false and
        // NoPins is shown.
        var rows = node.Connector?.Pins.SelectMany(pin =>
        {
            // A wire matches when either end is on this node and this pin number. With no view
            // model, wires is null and the pin gets an empty wire list.
            var wires = viewModel?.Wires
                .Where(w => w.StartNode?.Id == node.Id && w.StartPin?.Number == pin.Number ||
                            w.EndNode?.Id == node.Id && w.EndPin?.Number == pin.Number)
                .Cast<IxdeLor.Models.FormboardWire>();
            // DefaultIfEmpty yields one null wire, so an unwired pin still gets one row; a pin
            // with two wires gets two rows.
            return (wires ?? Enumerable.Empty<IxdeLor.Models.FormboardWire>()).DefaultIfEmpty().Select(wire =>
            {
                // Signal comes from the wire function, then the wire id, then the pin name; "—" is
                // used when all are blank.
                string signal = wire == null ? pin.Name : string.IsNullOrWhiteSpace(wire.WireFunction) ? wire.WireId : wire.WireFunction;
                if (string.IsNullOrWhiteSpace(signal)) signal = string.IsNullOrWhiteSpace(pin.Name) ? "—" : pin.Name;
                // The stripe is appended after a slash, e.g. Color "RED" and StripeColor "WHT"
                // give "RED/WHT".
                string color = wire == null ? "—" : string.IsNullOrWhiteSpace(wire.StripeColor) ? wire.Color : $"{wire.Color}/{wire.StripeColor}";
                return new PinRow(pin.Number, signal, color, BrushFor(wire?.Color), BrushFor(wire?.StripeColor), $"Pin {pin.Number}: {signal}\n{wire?.WireId} · {color} · {wire?.Gauge}");
            });
        }).ToList();
        PinRows.ItemsSource = rows;
        // Counts pins, not rows, so the count differs from the row total when a pin has several
        // wires.
        PinCount.Text = node.Connector?.Pins.Count.ToString() ?? "0";
        NoPins.Visibility = rows?.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Variant of <see cref="ShowConnector"/> for a schematic connector symbol
    /// (a <see cref="SymbolInstance"/> + library <see cref="Connector"/>).</summary>
    public void ShowSchematicConnector(SymbolInstance symbol, Models.Connector connector, SchematicViewModel? viewModel)
    {
        Heading.Text = "CONNECTOR / " + symbol.Designator;
        FunctionText.Text = string.IsNullOrWhiteSpace(symbol.FunctionLabel) ? connector.PartNumber : symbol.FunctionLabel;
        PartText.Text = (connector.Manufacturer + "  " + connector.PartNumber).Trim();
        PositionText.Text = (connector.Positions + " POS   /   " + connector.Gender).TrimEnd(' ', '/');
        ViewName.Text = Connector.ViewDisplayName(symbol.ConnectorImageViewType).ToUpperInvariant() + " VIEW";
        ImageHost.Children.Clear();

        BitmapSource? image = null;
        try { image = connector.GetImage(symbol.ConnectorImageViewType); } catch { }
        if (image != null)
        {
            var view = new Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform };
            FormboardTheme.SetConnectorImage(view, true);
            ImageHost.Children.Add(view);
        }
        NoImage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;

        // Pins of this symbol (PinInstances), not the library connector's.
        var rows = symbol.Pins.SelectMany(pin =>
        {
            // Unlike the formboard case, wires are matched by pin Id rather than pin number.
            var wires = viewModel?.Wires
                .Where(w => w.FromSymbolId == symbol.Id && w.FromPinId == pin.Id
                         || w.ToSymbolId == symbol.Id && w.ToPinId == pin.Id)
                .Cast<IxdeLor.Models.WireConnection>()
                ?? Enumerable.Empty<IxdeLor.Models.WireConnection>();
            return wires.DefaultIfEmpty().Select(wire =>
            {
                // The signal is taken from the first non-blank of Signal, Function and WireId.
                string signal = wire == null ? pin.Name
                    : !string.IsNullOrWhiteSpace(wire.Signal) ? wire.Signal
                    : !string.IsNullOrWhiteSpace(wire.Function) ? wire.Function
                    : wire.WireId;
                if (string.IsNullOrWhiteSpace(signal)) signal = string.IsNullOrWhiteSpace(pin.Name) ? "—" : pin.Name;
                string color = wire == null ? "—" : string.IsNullOrWhiteSpace(wire.StripeColor) ? wire.Color : $"{wire.Color}/{wire.StripeColor}";
                return new PinRow(pin.Number, signal, color, BrushFor(wire?.Color), BrushFor(wire?.StripeColor), $"Pin {pin.Number}: {signal}\n{wire?.WireId} · {color} · {wire?.Gauge}");
            });
        }).ToList();
        PinRows.ItemsSource = rows;
        PinCount.Text = symbol.Pins.Count.ToString();
        NoPins.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Text starting with '#' is parsed directly as a color. Other names go through
    /// FormboardCanvas.GetWireColorHex first. Blank input or a parse failure gives Transparent.
    /// </summary>
    private static Brush BrushFor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return Brushes.Transparent;
        if (color.StartsWith('#'))
        {
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
            catch { return Brushes.Transparent; }
        }
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(FormboardCanvas.GetWireColorHex(color))); }
        catch { return Brushes.Transparent; }
    }
}
