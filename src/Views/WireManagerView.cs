using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// The wire type library: the shared wire types new wires and the attribute painter pick from.
/// Add, edit and delete; every change is saved to the library at once.
/// </summary>
public class WireManagerView : Window
{
    private readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;
    private readonly ListBox _list = new() { Width = 220, Margin = new Thickness(0, 0, 12, 0), DisplayMemberPath = nameof(WireTypeDefinition.Name) };
    private readonly TextBox _name = new(), _description = new(), _gauge = new(), _manufacturer = new(),
        _voltage = new(), _temperature = new(), _conductor = new(), _insulation = new(), _diameter = new();
    private readonly CheckBox _shielded = new() { Content = "Shielded", Margin = new Thickness(0, 4, 0, 8) };
    private readonly StackPanel _editor = new();

    public WireManagerView()
    {
        Title = "Wire Type Library";
        Width = 640;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "SurfacePrimary");
        SetResourceReference(ForegroundProperty, "TextPrimary");

        foreach (var (label, box) in new[] { ("Name", _name), ("Description", _description), ("Default gauge", _gauge),
                     ("Manufacturer", _manufacturer), ("Voltage rating", _voltage), ("Temperature rating", _temperature),
                     ("Conductor", _conductor), ("Insulation", _insulation), ("Outer diameter (mm)", _diameter) })
        {
            _editor.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, 0, 2) });
            box.Margin = new Thickness(0, 0, 0, 6);
            _editor.Children.Add(box);
        }
        _editor.Children.Add(_shielded);
        var apply = new Button { Content = "Save Changes", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
        apply.Click += (_, _) => SaveSelected();
        _editor.Children.Add(apply);

        _list.ItemsSource = _library.WireTypes;
        _list.SelectionChanged += (_, _) => LoadSelected();

        var add = new Button { Content = "New", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        add.Click += (_, _) =>
        {
            var type = new WireTypeDefinition { Name = "New Wire Type" };
            _library.WireTypes.Add(type);
            _library.Save();
            _list.SelectedItem = type;
        };
        var delete = new Button { Content = "Delete", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        delete.Click += (_, _) =>
        {
            if (_list.SelectedItem is not WireTypeDefinition type) return;
            if (ThemedMessageBox.Show($"Delete the wire type '{type.Name}' from the library?\n\nWires already drawn keep their own values.",
                    "Wire Type Library", MessageBoxButton.YesNo, this) != MessageBoxResult.Yes) return;
            _library.WireTypes.Remove(type);
            _library.Save();
        };
        var close = new Button { Content = "Close", Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        close.Click += (_, _) => Close();

        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(add);
        left.Children.Add(delete);
        bar.Children.Add(left);

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(bar, Dock.Bottom);
        DockPanel.SetDock(_list, Dock.Left);
        root.Children.Add(bar);
        root.Children.Add(_list);
        root.Children.Add(new ScrollViewer { Content = _editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        if (_library.WireTypes.Count > 0) _list.SelectedIndex = 0;
        else _editor.IsEnabled = false;
    }

    private void LoadSelected()
    {
        var type = _list.SelectedItem as WireTypeDefinition;
        _editor.IsEnabled = type != null;
        if (type == null) return;
        _name.Text = type.Name;
        _description.Text = type.Description;
        _gauge.Text = type.DefaultGauge;
        _manufacturer.Text = type.Manufacturer;
        _voltage.Text = type.VoltageRating;
        _temperature.Text = type.TemperatureRating;
        _conductor.Text = type.ConductorMaterial;
        _insulation.Text = type.InsulationMaterial;
        _diameter.Text = type.OuterDiameter.ToString(CultureInfo.InvariantCulture);
        _shielded.IsChecked = type.Shielded;
    }

    private void SaveSelected()
    {
        if (_list.SelectedItem is not WireTypeDefinition type) return;
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            ThemedMessageBox.Show("A wire type needs a name.", "Wire Type Library", MessageBoxButton.OK, this);
            return;
        }
        type.Name = _name.Text.Trim();
        type.Description = _description.Text.Trim();
        type.DefaultGauge = _gauge.Text.Trim();
        type.Manufacturer = _manufacturer.Text.Trim();
        type.VoltageRating = _voltage.Text.Trim();
        type.TemperatureRating = _temperature.Text.Trim();
        type.ConductorMaterial = _conductor.Text.Trim();
        type.InsulationMaterial = _insulation.Text.Trim();
        // An unreadable diameter keeps the stored one.
        if (double.TryParse(_diameter.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0)
            type.OuterDiameter = d;
        type.Shielded = _shielded.IsChecked == true;
        _library.Save();
        _list.Items.Refresh();
    }
}
