/*
 * Shows a window that lists formboard connector nodes and, for the one the user picks, which wires
 * land in each of its cavities. The constructor copies the view model's nodes into _allItems,
 * sorted by designator. ApplyFilter then rebuilds the list rows from that copy each time the
 * search text changes, and tags each row with its item. Selecting a row calls ShowCavityDetail,
 * which redraws the numbered cavity grid and the sorted wire table from the view model's Wires,
 * matching wires to the node by Id at either end. Each panel is cleared before it is rebuilt, so
 * only the latest node is displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Dialog for viewing connector cavity assignments.
/// Shows all connectors in the formboard and which wires
/// are connected to each cavity.
/// </summary>
public partial class ConnectorCavityDialog : Window
{
    /// <summary>
    /// Source of Nodes and Wires. Every count, cavity cell and assignment row is read from it when
    /// it is built, not cached.
    /// </summary>
    private readonly FormboardViewModel _viewModel;
    private FormboardNode? _selectedNode;
    /// <summary>
    /// Copy of the node list taken in LoadConnectors. Filtering narrows this list and never
    /// requeries the view model, so nodes added later do not appear until LoadConnectors runs
    /// again.
    /// </summary>
    private readonly List<ConnectorListItem> _allItems = new();

    public ConnectorCavityDialog(FormboardViewModel viewModel)
    {
        // InitializeComponent must run first, because LoadConnectors reaches ApplyFilter, which
        // reads SearchBox and fills ConnectorList. Both come from the XAML.
        InitializeComponent();
        _viewModel = viewModel;
        LoadConnectors();
    }

    private void LoadConnectors()
    {
        _allItems.Clear();
        // Sorted once by Designator, so the list keeps this alphabetical order under any filter.
        var nodes = _viewModel.Nodes.OrderBy(n => n.Designator);
        foreach (var node in nodes)
        {
            _allItems.Add(new ConnectorListItem
            {
                Node = node,
            });
        }

        // Builds the initial rows. With the search box empty this shows every node.
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Whitespace-only input trims to empty and shows the full list.
        var filter = SearchBox.Text?.Trim() ?? "";
        // Case-insensitive substring match on either field. For example, "j1" keeps "J1" and
        // "J10", plus any node whose part number contains "j1".
        var items = string.IsNullOrEmpty(filter)
            ? _allItems
            : _allItems.Where(i =>
                i.Designator.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                i.PartNumber.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Clearing drops the current selection, which raises SelectionChanged with no selected
        // item. The handler's type check ignores that, and the detail panel keeps the node it last
        // showed.
        ConnectorList.Items.Clear();
        foreach (var item in items)
        {
            var grid = new Grid { Margin = new Thickness(4, 3, 4, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Connector icon
            var icon = new TextBlock
            {
                Text = "\uE950", // Connector icon
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            // Designator and part number
            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textPanel.Children.Add(new TextBlock
            {
                Text = item.Designator,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = item.PartNumber,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0x86, 0x8B)),
            });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            // Cavity count indicator — red when every cavity is taken
            int connectedCount = GetConnectedPinCount(item.Node);
            // PinCount tries the Pins collection first and falls back to PositionCount, so the
            // badge denominator can differ from the cell count BuildCavityGrid draws.
            int totalPins = item.PinCount;
            // Red only when the wire count reaches the pin count and the connector has pins. Five
            // wires on a 4-pin node gives "5/4" in red, 3 of 4 gives green, and a pinless node
            // always stays green.
            bool isComplete = connectedCount >= totalPins && totalPins > 0;
            var badge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(isComplete
                    ? Color.FromArgb(77, 244, 67, 54)
                    : Color.FromArgb(77, 76, 175, 80)),
            };
            var badgeText = new TextBlock
            {
                Text = $"{connectedCount}/{totalPins}",
                FontSize = 10,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(isComplete
                    ? Color.FromRgb(0xF4, 0x43, 0x36)
                    : Color.FromRgb(0x4C, 0xAF, 0x50)),
            };
            badge.Child = badgeText;
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            // Tag carries the ConnectorListItem so the selection handler can get back to the node
            // without searching.
            var listItem = new ListBoxItem
            {
                Content = grid,
                Tag = item,
                Padding = new Thickness(4, 2, 4, 2),
            };
            ConnectorList.Items.Add(listItem);
        }
    }

    /// <summary>
    /// Counts wires, not distinct pins. Each wire touching the node counts once, even when both
    /// ends are on it, and two wires sharing a cavity count twice.
    /// </summary>
    private int GetConnectedPinCount(FormboardNode node)
    {
        return _viewModel.Wires.Count(w =>
            w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ConnectorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern check skips null selections, such as those raised when ApplyFilter clears
        // the list.
        if (ConnectorList.SelectedItem is ListBoxItem item && item.Tag is ConnectorListItem connectorItem)
        {
            _selectedNode = connectorItem.Node;
            ShowCavityDetail(connectorItem.Node);
        }
    }

    private void ShowCavityDetail(FormboardNode node)
    {
        EmptyState.Visibility = Visibility.Collapsed;
        CavityContent.Visibility = Visibility.Visible;
        // ShowCavityDetail switches from the empty placeholder to the detail content, then
        // rebuilds both views for this node.
        DetailHeaderText.Text = $"{node.Designator} - Cavity Assignments";

        // Build cavity grid visualization
        BuildCavityGrid(node);

        // Build assignments list
        BuildAssignmentsList(node);
    }

    private void BuildCavityGrid(FormboardNode node)
    {
        CavityGrid.Children.Clear();

        // Prefers PositionCount and falls back to the Pins count. The opposite order is used in
        // ConnectorListItem.PinCount.
        int pinCount = node.Connector?.PositionCount ?? node.Connector?.Pins?.Count ?? 0;
        // A node without a connector or pins gets an empty grid. The assignments list is still
        // built separately.
        if (pinCount == 0)
            return;

        // Get all wires connected to this node
        var connectedWires = _viewModel.Wires
            .Where(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id)
            .ToList();

        // Create cavity cells
        for (int i = 1; i <= pinCount; i++)
        {
            // Cavities are matched by exact string, so a pin numbered "3" matches cavity 3, but
            // "03" or "A3" never matches any cell.
            var cavityStr = i.ToString();

            // Find wire connected to this cavity
            var assignedWire = connectedWires.FirstOrDefault(w =>
                w.StartNode?.Id == node.Id
                    ? w.StartPin?.Number == cavityStr
                    : w.EndPin?.Number == cavityStr);

            var cell = new StackPanel { Width = 48, Margin = new Thickness(2) };

            // Cavity number circle
            var cavityColor = assignedWire != null ?
                Color.FromRgb(0x21, 0x96, 0xF3) : // Blue = assigned
                Color.FromRgb(0x4C, 0xAF, 0x50);  // Green = available

            // Fill uses alpha 51, about 20% of the border colour, so the tinted square stays
            // lighter than its outline.
            var circle = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(51, cavityColor.R, cavityColor.G, cavityColor.B)),
                BorderBrush = new SolidColorBrush(cavityColor),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            circle.Child = new TextBlock
            {
                Text = cavityStr,
                FontSize = 10,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(cavityColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            cell.Children.Add(circle);

            // Wire assignment label
            var wireLabel = new TextBlock
            {
                FontSize = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 48,
            };

            if (assignedWire != null)
            {
                wireLabel.Text = assignedWire.WireId;
                wireLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21));
            }
            else
            {
                wireLabel.Text = "Empty";
                wireLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0x86, 0x8B));
            }

            cell.Children.Add(wireLabel);

            CavityGrid.Children.Add(cell);
        }
    }

    private void BuildAssignmentsList(FormboardNode node)
    {
        AssignmentsList.Children.Clear();

        // The cavity that sorts each wire is the end on this node, chosen the same way as in
        // BuildCavityGrid.
        var connectedWires = _viewModel.Wires
            .Where(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id)
            .OrderBy(w =>
            {
                var pin = (w.StartNode?.Id == node.Id) ? w.StartPin : w.EndPin;
                // Non-numeric or missing pin numbers sort as 999, after ordinary cavities. For
                // example, pins "10", "A", "2" order as 2, 10, A. OrderBy is stable, so ties keep
                // their Wires order.
                return int.TryParse(pin?.Number, out var num) ? num : 999;
            })
            .ToList();

        // Unlike the grid, this list covers wires whose pin numbers match no cell. It falls back
        // to a placeholder line only when no wire touches the node.
        if (connectedWires.Count == 0)
        {
            AssignmentsList.Children.Add(new TextBlock
            {
                Text = "No connections assigned",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0x86, 0x8B)),
                FontStyle = FontStyles.Italic,
            });
            return;
        }

        foreach (var wire in connectedWires)
        {
            var isStart = wire.StartNode?.Id == node.Id;
            // A missing pin shows as "Cavity ?:" instead of being dropped.
            var cavityStr = (isStart ? wire.StartPin : wire.EndPin)?.Number ?? "?";

            var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) }); // Cavity
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Wire ID
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Color
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Gauge
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Other end

            // Cavity number
            var cavityLabel = new TextBlock
            {
                Text = $"Cavity {cavityStr}:",
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(cavityLabel, 0);
            row.Children.Add(cavityLabel);

            // Wire ID
            var wireLabel = new TextBlock
            {
                Text = wire.WireId,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(wireLabel, 1);
            row.Children.Add(wireLabel);

            // Color swatch
            var colorSwatch = new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = GetWireColorBrush(wire.Color),
                Margin = new Thickness(8, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(colorSwatch, 2);
            row.Children.Add(colorSwatch);

            // Gauge
            var gaugeLabel = new TextBlock
            {
                Text = wire.Gauge,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0x86, 0x8B)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            };
            Grid.SetColumn(gaugeLabel, 3);
            row.Children.Add(gaugeLabel);

            // Other end
            var otherNode = (isStart ? wire.EndNode : wire.StartNode);
            var otherEnd = new TextBlock
            {
                Text = $"→ {otherNode?.Designator ?? "?"}",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0x86, 0x8B)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(otherEnd, 4);
            row.Children.Add(otherEnd);

            // Alpha 5 gives each row a barely visible shading band.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(5, 0, 0, 0)),
                Padding = new Thickness(8, 4, 8, 4),
            };
            border.Child = row;

            AssignmentsList.Children.Add(border);
        }
    }

    /// <summary>
    /// Maps colour abbreviations, full names and single letters, case-insensitively, to a brush.
    /// For example, "rd" becomes "RD" and maps to Red. Single letters follow their own scheme: "L"
    /// is blue, "K" black, "N" brown and "S" gray. "GR" maps to gray, not green. Unknown codes also
    /// give gray, and white is drawn LightGray.
    /// </summary>
    private static SolidColorBrush GetWireColorBrush(string colorCode)
    {
        var upper = colorCode.ToUpperInvariant();
        var wireColor = upper switch
        {
            "RD" or "RED" or "R" => Colors.Red,
            "BL" or "BLUE" or "L" => Colors.Blue,
            "YL" or "YELLOW" or "Y" => Colors.Gold,
            "GN" or "GREEN" or "G" => Colors.Green,
            "BK" or "BLACK" or "K" => Colors.Black,
            "WH" or "WHITE" or "W" => Colors.LightGray,
            "GR" or "GY" or "GRAY" or "S" => Colors.Gray,
            "VT" or "VIOLET" or "V" => Colors.Purple,
            "OR" or "ORANGE" or "O" => Colors.Orange,
            "BR" or "BROWN" or "N" => Colors.Brown,
            "PK" or "PINK" or "P" => Colors.HotPink,
            "TN" or "TAN" or "T" => Color.FromRgb(0xD2, 0xB4, 0x8C),
            _ => Colors.Gray
        };

        return new SolidColorBrush(wireColor);
    }

    /// <summary>
    /// Wraps a node for the list. Its properties read the node each time they are accessed, so they
    /// reflect the node's current values, not values copied at load.
    /// </summary>
    private class ConnectorListItem
    {
        public FormboardNode Node { get; set; } = null!;
        public string Designator => Node.Designator;
        public string PartNumber => Node.EffectivePartNumber;
        /// <summary>
        /// Pins count first, then PositionCount, then 0 when the node has no connector. This feeds
        /// the badge denominator.
        /// </summary>
        public int PinCount => Node.Connector?.Pins?.Count ?? Node.Connector?.PositionCount ?? 0;
    }
}
