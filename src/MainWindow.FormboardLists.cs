/*
 * Builds the main window's sidebar lists for formboard wires, splices and connectors in code, and
 * handles renaming of connectors, splices and schematic components. Each Refresh method clears its
 * container, reads the current FormboardViewModel, and adds one element per model object, with the
 * object kept in a Tag or captured by the row's event handlers. Clicks, double-clicks and
 * context-menu actions call canvas methods or dialogs, then call the matching Refresh again so the
 * list reflects the model. The three rename paths share AskNewDesignator, and the two formboard
 * renames apply their change inside RecordSheetEdit, stopping if it returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor;

public partial class MainWindow : Window
{
    #region Formboard Wires List

    /// <summary>
    /// Rebuilds the wire ListBox from fb.Wires, adding one item for each wire that passes the
    /// search filter and summing the lengths of the wires it shows.
    /// </summary>
    private void RefreshFormboardWiresList()
    {
        // The items are cleared before the view model is checked, so a missing formboard leaves an
        // empty list while the two total labels keep their old text.
        if (FormboardWiresList == null) return;
        FormboardWiresList.Items.Clear();

        var fb = _viewModel?.FormboardViewModel;
        if (fb == null) return;

        double totalLength = 0;
        // Each wire field is lower-cased with ToLowerInvariant before the substring test, while
        // the filter is used exactly as GetWireSearchFilter returns it.
        string filter = GetWireSearchFilter();

        foreach (var wire in fb.Wires)
        {
            // A missing endpoint is shown as "?", and this placeholder also takes part in
            // matching, so the filter "?" keeps every wire that has an open end.
            string fromDesig = wire.StartNode?.Designator ?? "?";
            string toDesig = wire.EndNode?.Designator ?? "?";

            // Apply search filter
            if (!string.IsNullOrEmpty(filter))
            {
                // A wire is kept if any one of these six fields contains the filter; only
                // WireFunction is null-coalesced before the test.
                bool matches =
                    wire.WireId.ToLowerInvariant().Contains(filter) ||
                    (wire.WireFunction ?? "").ToLowerInvariant().Contains(filter) ||
                    fromDesig.ToLowerInvariant().Contains(filter) ||
                    toDesig.ToLowerInvariant().Contains(filter) ||
                    wire.Color.ToLowerInvariant().Contains(filter) ||
                    wire.Gauge.ToLowerInvariant().Contains(filter);
                if (!matches) continue;
            }

            // A null length counts as 0, so it adds nothing to the total and its row shows zero in
            // the current unit.
            double len = LengthService.WireLengthPoints(wire) ?? 0;
            totalLength += len;

            // Each row is a horizontal stack holding a colour dot, the wire id above its from → to
            // route, and the formatted length.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };

            // Add colored line sample
            var lineSample = new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = new SolidColorBrush(FormboardCanvas.ColorFromHexStatic(FormboardCanvas.GetWireColorHex(wire.Color))),
                Stroke = new SolidColorBrush(Color.FromArgb(77, 128, 128, 128)),
                StrokeThickness = 1,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The dot maps the wire's Color through GetWireColorHex to a hex string and then to a
            // Color. Its outline is grey at alpha 77 of 255, about 30% opacity.
            panel.Children.Add(lineSample);

            var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // FindResource throws if the key cannot be found, so TextPrimary, TextSecondary and
            // AccentBrush must be defined in resources this window can reach.
            namePanel.Children.Add(new TextBlock
            {
                Text = wire.WireId,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("TextPrimary")
            });
            namePanel.Children.Add(new TextBlock
            {
                Text = $"{fromDesig} → {toDesig}",
                FontSize = 10,
                Foreground = (Brush)FindResource("TextSecondary")
            });
            panel.Children.Add(namePanel);

            panel.Children.Add(new TextBlock
            {
                Text = $"  {LengthService.FormatPoints(len, fb.LengthUnit)}",
                FontSize = 10,
                Foreground = (Brush)FindResource("TextSecondary"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });

            // The Tag holds the wire itself, so the handlers below get it back by pattern matching
            // and are not affected by filtered rows shifting the indexes.
            var item = new ListBoxItem
            {
                Content = panel,
                Tag = wire,
                Padding = new Thickness(0)
            };
            FormboardWiresList.Items.Add(item);
        }

        // The count uses every wire in fb.Wires, while the length total covers only the rows that
        // passed the filter.
        WiresTotalCount.Text = fb.Wires.Count.ToString();
        WiresTotalLength.Text = LengthService.FormatPoints(totalLength, fb.LengthUnit);
    }

    /// <summary>
    /// Acts only when the selection is a ListBoxItem tagged with a FormboardWire. When the
    /// selection is cleared (SelectedItem null), nothing changes.
    /// </summary>
    private void FormboardWiresList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FormboardWiresList.SelectedItem is ListBoxItem { Tag: FormboardWire wire })
        {
            _viewModel.StatusMessage = $"Selected wire: {wire.WireId}";
            // The highlight uses the wire's Id, while the status message shows WireId.
            FormboardCanvas?.HighlightWire(wire.Id);
        }
    }

    /// <summary>
    /// Works on the current selection rather than on the element under the pointer, so it edits
    /// whichever wire is selected at that moment.
    /// </summary>
    private void FormboardWiresList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FormboardWiresList.SelectedItem is ListBoxItem { Tag: FormboardWire wire })
        {
            var fb = _viewModel?.FormboardViewModel;
            if (fb == null) return;

            var dialog = new WireEditDialog(wire, fb) { Owner = this };
            // The canvas and the list are redrawn only when the dialog returns true. Cancelling
            // leaves both as they were.
            if (dialog.ShowDialog() == true)
            {
                FormboardCanvas?.RefreshCanvas();
                RefreshFormboardWiresList();  // Refresh to show updated wire info
            }
        }
    }

    #endregion

    #region Sidebar Connector / Splice rename + delete

    /// <summary>
    /// Prompts the user for a new designator via the themed InputDialog.
    /// Returns the trimmed string or null if cancelled/unchanged.
    /// </summary>
    private string? AskNewDesignator(string title, string current)
    {
        // The dialog opens with the current designator filled in.
        var dlg = new InputDialog(title, "Designator:", current) { Owner = this };
        if (dlg.ShowDialog() != true) return null;
        var v = dlg.InputText.Trim();
        // Example: current "J1" with input " J1 " trims to "J1", which equals the current value,
        // so null is returned. An input of only spaces also gives null. The comparison is
        // case-sensitive, so "j1" counts as a change.
        return string.IsNullOrEmpty(v) || v == current ? null : v;
    }

    /// <summary>
    /// Renames a formboard connector and copies the new designator to the wire endpoints that share
    /// the connector's Id.
    /// </summary>
    private void RenameSidebarConnector(FormboardNode node)
    {
        var fb = _viewModel?.FormboardViewModel;
        if (fb == null) return;
        var v = AskNewDesignator("Rename Connector", node.Designator ?? "");
        if (v == null) return;

        // The rename runs as a recorded sheet edit. If RecordSheetEdit returns false, the notify
        // and refresh steps below are skipped.
        if (!fb.RecordSheetEdit("Rename connector", () =>
        {
            node.Designator = v;
            foreach (var w in fb.Wires)
            {
                // Endpoints are matched by Id, not by reference, so every endpoint object with
                // that Id gets the new name and the wire list's route text stays consistent. The
                // null-conditional test ensures StartNode or EndNode is not null on the right-hand
                // side.
                if (w.StartNode?.Id == node.Id) w.StartNode.Designator = v;
                if (w.EndNode?.Id == node.Id) w.EndNode.Designator = v;
            }
        })) return;

        _viewModel.NotifySheetEdited();
        FormboardCanvas?.RefreshCanvas();
        RefreshElementsPanel();
        // The property panel is reloaded only when the renamed node is the selected node, compared
        // by reference.
        if (fb.SelectedNode == node) LoadConnectorProperties(node);
    }

    private void RenameSidebarSplice(FormboardSplice splice)
    {
        var fb = _viewModel?.FormboardViewModel;
        if (fb == null) return;
        var v = AskNewDesignator("Rename Splice", splice.Designator ?? "");
        if (v == null) return;

        // Only the splice's own designator changes. No wire data is touched here.
        if (!fb.RecordSheetEdit("Rename splice", () => splice.Designator = v)) return;

        _viewModel.NotifySheetEdited();
        FormboardCanvas?.RefreshCanvas();
        RefreshElementsPanel();
    }

    #endregion

    #region Schematic Component List

    /// <summary>
    /// Finds the schematic symbol whose Id matches the selected list entry and renames it. The
    /// symbol is changed directly and IsModified is set, without RecordSheetEdit.
    /// </summary>
    private void RenameSchematicComponent_Click(object sender, RoutedEventArgs e)
    {
        var vm = _viewModel?.SchematicViewModel;
        if (vm == null) return;
        if (SchComponentsList.SelectedItem is not SchComponentItem comp) return;

        // The list holds SchComponentItem entries, not symbols, so the editable symbol is looked
        // up by Id. If no symbol has that Id, the handler does nothing.
        var target = vm.Symbols.FirstOrDefault(s => s.Id == comp.Id);
        if (target == null) return;

        var v = AskNewDesignator("Rename Component", target.Designator ?? "");
        if (v == null) return;

        target.Designator = v;
        _viewModel.IsModified = true;
        SchematicCanvas.RefreshCanvas();
        RefreshSchematicComponentsList();
        if (vm.SelectedSymbol == target) LoadSymbolProperties(target);
    }

    #endregion

    #region Splices List

    /// <summary>
    /// Rebuilds the splice sidebar, sorted by Designator, as clickable rows with a context menu.
    /// </summary>
    private void RefreshSplicesList()
    {
        SplicesList.Children.Clear();

        var fb = _viewModel?.FormboardViewModel;
        if (fb == null) return;

        // OrderBy uses the default string comparer, so "S10" sorts before "S2".
        var splices = fb.Splices.OrderBy(s => s.Designator).ToList();

        // With no splices, a single placeholder line is shown instead of rows.
        if (splices.Count == 0)
        {
            SplicesList.Children.Add(new TextBlock
            {
                Text = "No splices placed",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextSecondary"),
                Margin = new Thickness(4, 8, 4, 4)
            });
            return;
        }

        foreach (var splice in splices)
        {
            int connectionCount = splice.Connections.Count;

            // The columns are an Auto column for the dot, a star column for the name, and an Auto
            // column for the connection badge.
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Splice color indicator
            var colorDot = new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = new SolidColorBrush(FormboardCanvas.ColorFromHexStatic(splice.Color)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(colorDot, 0);
            grid.Children.Add(colorDot);

            // Designator + part number
            var namePanel = new StackPanel();
            namePanel.Children.Add(new TextBlock
            {
                Text = splice.Designator,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("TextPrimary")
            });
            if (!string.IsNullOrEmpty(splice.PartNumber))
            {
                namePanel.Children.Add(new TextBlock
                {
                    Text = splice.PartNumber,
                    FontSize = 10,
                    Foreground = (Brush)FindResource("TextSecondary")
                });
            }
            Grid.SetColumn(namePanel, 1);
            grid.Children.Add(namePanel);

            // Connection count badge
            if (connectionCount > 0)
            {
                // The badge is added only for a count above zero, so column 2 stays empty for
                // unconnected splices.
                var badge = new Border
                {
                    Background = (Brush)FindResource("AccentBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = connectionCount.ToString(),
                        FontSize = 10,
                        Foreground = Brushes.White
                    }
                };
                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);
            }

            // A Transparent background, unlike a null one, makes the whole row respond to hit
            // testing, so clicks and hover work between the text elements.
            var border = new Border
            {
                Child = grid,
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            // The handlers below refer to this splice for the life of the row.
            var capturedSplice = splice;
            border.MouseLeftButtonDown += (s, ev) =>
            {
                // A click centres the canvas on the splice and redraws it. It does not change the
                // selection.
                FormboardCanvas?.CenterOnPosition(capturedSplice.Position);
                FormboardCanvas?.RefreshCanvas();
            };
            // On hover, the row gets a blue tint at alpha 13 of 255, about 5%, created as a new
            // brush on each enter. Leaving the row sets it back to Transparent.
            border.MouseEnter += (s, ev) =>
            {
                ((Border)s).Background = new SolidColorBrush(Color.FromArgb(13, 0, 122, 255));
            };
            border.MouseLeave += (s, ev) =>
            {
                ((Border)s).Background = Brushes.Transparent;
            };

            // Context menu: rename + delete.
            var ctxS = new ContextMenu();
            var renameS = new MenuItem { Header = "Rename..." };
            renameS.Click += (s, ev) => RenameSidebarSplice(capturedSplice);
            ctxS.Items.Add(renameS);
            ctxS.Items.Add(new Separator());
            var deleteS = new MenuItem { Header = $"Delete {splice.Designator}", Foreground = Brushes.Red };
            // Deleting a splice removes it straight from fb.Splices, with no confirmation and
            // outside RecordSheetEdit, then sets HasUnsavedChanges and rebuilds only this list. fb
            // is the instance captured when this row was built.
            deleteS.Click += (s, ev) => { fb.Splices.Remove(capturedSplice); fb.HasUnsavedChanges = true; FormboardCanvas?.RefreshCanvas(); RefreshSplicesList(); };
            ctxS.Items.Add(deleteS);
            border.ContextMenu = ctxS;

            SplicesList.Children.Add(border);
        }
    }

    #endregion

    #region Formboard Connectors List

    /// <summary>
    /// Rebuilds the connector sidebar from fb.Nodes, sorted by Designator, with a badge for each
    /// connector's wire count.
    /// </summary>
    private void RefreshFormboardConnectorsList()
    {
        FormboardConnectorsList.Children.Clear();

        var fb = _viewModel?.FormboardViewModel;
        if (fb == null) return;

        var connectors = fb.Nodes.OrderBy(n => n.Designator).ToList();

        if (connectors.Count == 0)
        {
            FormboardConnectorsList.Children.Add(new TextBlock
            {
                Text = "No connectors placed",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextSecondary"),
                Margin = new Thickness(4, 8, 4, 4)
            });
            return;
        }

        foreach (var node in connectors)
        {
            // A wire counts once when either end is on this node, so a wire with both ends on the
            // same node adds 1, not 2.
            int wireCount = fb.Wires.Count(w => w.StartNode?.Id == node.Id || w.EndNode?.Id == node.Id);

            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var namePanel = new StackPanel();
            namePanel.Children.Add(new TextBlock
            {
                Text = node.Designator,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("TextPrimary")
            });
            // IsNullOrEmpty returning false means Connector is not null, so the plain access
            // inside the block is reached only with a Connector present.
            if (!string.IsNullOrEmpty(node.Connector?.PartNumber))
            {
                namePanel.Children.Add(new TextBlock
                {
                    Text = node.Connector.PartNumber,
                    FontSize = 10,
                    Foreground = (Brush)FindResource("TextSecondary")
                });
            }
            Grid.SetColumn(namePanel, 0);
            grid.Children.Add(namePanel);

            if (wireCount > 0)
            {
                var badge = new Border
                {
                    Background = (Brush)FindResource("AccentBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = wireCount.ToString(),
                        FontSize = 10,
                        Foreground = Brushes.White
                    }
                };
                Grid.SetColumn(badge, 1);
                grid.Children.Add(badge);
            }

            var border = new Border
            {
                Child = grid,
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            // Capture node for lambda
            var capturedNode = node;
            // As in the splice list, a click centres and redraws the canvas without selecting the
            // connector.
            border.MouseLeftButtonDown += (s, ev) =>
            {
                FormboardCanvas?.CenterOnPosition(capturedNode.Position);
                FormboardCanvas?.RefreshCanvas();
            };
            border.MouseEnter += (s, ev) =>
            {
                ((Border)s).Background = new SolidColorBrush(Color.FromArgb(13, 0, 122, 255));
            };
            border.MouseLeave += (s, ev) =>
            {
                ((Border)s).Background = Brushes.Transparent;
            };

            // Context menu: rename + delete.
            var ctxC = new ContextMenu();
            var renameC = new MenuItem { Header = "Rename..." };
            renameC.Click += (s, ev) => RenameSidebarConnector(capturedNode);
            ctxC.Items.Add(renameC);
            ctxC.Items.Add(new Separator());
            var deleteC = new MenuItem { Header = "Delete Connector...", Foreground = Brushes.Red };
            deleteC.Click += (s, ev) =>
            {
                // The count is taken again when the menu item is clicked, because wires may have
                // been added or removed since the row was built. Example: 1 gives "1 connected
                // wire" and 3 gives "3 connected wires".
                int wireCount2 = fb.Wires.Count(w =>
                    w.StartNode?.Id == capturedNode.Id || w.EndNode?.Id == capturedNode.Id);
                string msg = wireCount2 > 0
                    ? $"Delete connector '{capturedNode.Designator}'?\n\nThis will also remove its {wireCount2} connected wire{(wireCount2 == 1 ? "" : "s")}."
                    : $"Delete connector '{capturedNode.Designator}'?";
                // Only a Yes answer goes on. Any other result leaves the model untouched.
                if (ThemedMessageBox.Show(msg, "Delete Connector",
                        MessageBoxButton.YesNo, this) != MessageBoxResult.Yes) return;
                // The removal itself is left to DeleteNode, and afterwards only this list and the
                // canvas are refreshed.
                fb.DeleteNode(capturedNode);
                fb.HasUnsavedChanges = true;
                FormboardCanvas?.RefreshCanvas();
                RefreshFormboardConnectorsList();
            };
            ctxC.Items.Add(deleteC);
            border.ContextMenu = ctxC;

            FormboardConnectorsList.Children.Add(border);
        }
    }

    #endregion
}
