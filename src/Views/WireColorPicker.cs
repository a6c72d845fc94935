using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Fills a pair of combo boxes with the wire colours (each item shows a swatch and carries the
/// colour name in its Tag), plus "None" for the stripe and "Add Color…" at the end of both.
/// </summary>
public static class WireColorPicker
{
    private const string AddColorTag = "\u0001add";

    /// <summary>
    /// Fills both boxes and selects the given colours. Returns a callback that selects another
    /// pair of colours in the same boxes.
    /// </summary>
    public static Action<string, string> Attach(Window owner, ComboBox colorCombo, ComboBox stripeCombo,
        string? defaultColor, string? defaultStripe)
    {
        Fill(owner, colorCombo, withNone: false);
        Fill(owner, stripeCombo, withNone: true);
        void Show(string? color, string? stripe)
        {
            Select(colorCombo, color);
            Select(stripeCombo, string.IsNullOrWhiteSpace(stripe) ? "" : stripe);
        }
        Show(defaultColor, defaultStripe);
        return (color, stripe) => Show(color, stripe);
    }

    /// <summary>The selected colour name; empty for none, "None" or no selection.</summary>
    public static string SelectedName(ComboBox combo)
        => combo.SelectedItem is ComboBoxItem { Tag: string name } && name != AddColorTag ? name : string.Empty;

    /// <summary>
    /// Asks for a new colour's name and shade and adds it to the wire colour library. Returns the
    /// name, or null when cancelled. A name the library already has is returned as it is.
    /// </summary>
    public static string? PromptAddColor(Window? owner)
    {
        var nameDialog = new InputDialog("Add Wire Color", "Color name:", "");
        if (owner is { IsVisible: true }) nameDialog.Owner = owner;
        if (nameDialog.ShowDialog() != true) return null;
        string name = nameDialog.InputText.Trim();
        if (name.Length == 0) return null;

        var library = ConnectorLibraryService.Instance;
        var existing = library.WireColors.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing.Name;

        var picker = new ColorPickerDialog(FormboardCanvas.GetWireColorHex(name));
        if (owner is { IsVisible: true }) picker.Owner = owner;
        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedHex)) return null;

        library.WireColors.Add(new WireColorEntry
        {
            Name = name,
            HexColor = WireColorCatalog.Normalize(picker.SelectedHex).TrimStart('#'),
            Abbreviation = name.Length >= 3 ? name.Substring(0, 3).ToUpperInvariant() : name.ToUpperInvariant(),
            DisplayOrder = library.WireColors.Count,
        });
        library.Save();
        return name;
    }

    private static void Fill(Window owner, ComboBox combo, bool withNone)
    {
        combo.Items.Clear();
        if (withNone) combo.Items.Add(Item("None", ""));
        foreach (var name in WireColorCatalog.PickerNames("Black", null))
            combo.Items.Add(Item(name, name));
        combo.Items.Add(new ComboBoxItem { Content = "Add Color…", Tag = AddColorTag });

        object? previous = null;
        combo.SelectionChanged += (_, e) =>
        {
            if (combo.SelectedItem is ComboBoxItem { Tag: AddColorTag })
            {
                string? added = PromptAddColor(owner);
                if (added != null) Select(combo, added);
                else combo.SelectedItem = previous;
                return;
            }
            previous = combo.SelectedItem;
        };
    }

    /// <summary>Selects the item for a colour, adding one for a colour not in the list.</summary>
    private static void Select(ComboBox combo, string? name)
    {
        if (name == null) { combo.SelectedIndex = -1; return; }
        var item = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is string tag && tag != AddColorTag && tag.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (item == null)
        {
            item = Item(name, name);
            combo.Items.Insert(Math.Max(0, combo.Items.Count - 1), item);
        }
        combo.SelectedItem = item;
    }

    private static ComboBoxItem Item(string label, string name)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (name.Length > 0)
        {
            row.Children.Add(new Rectangle
            {
                Width = 14,
                Height = 10,
                Margin = new Thickness(0, 0, 6, 0),
                Fill = new SolidColorBrush(FormboardCanvas.ColorFromHexStatic(FormboardCanvas.GetWireColorHex(name))),
                Stroke = new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)),
                StrokeThickness = 1,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return new ComboBoxItem { Content = row, Tag = name };
    }
}
