/*
 * Builds the on-canvas connection table for a connector as a bordered WPF Grid with a header row,
 * one row per ConnectionTableRow and a footer row. TableColumns picks the columns.
 * DrawConnectionTableCore then resolves sizes from project settings or the table's custom layout,
 * widens the wire, colour and function columns to fit measured text, applies the table scale, and
 * fills cells through the Add*Cell helpers. Those helpers read the _tableCellFontSize and
 * _tableScale fields, so they must run only after DrawConnectionTableCore has set both fields. The
 * finished border is centred on table.Position, tagged with the table, hooked to mouse and
 * context-menu handlers, added to TablesLayer, and its size is stored in
 * _lastBuiltTableWidth/Height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    /// <summary>Table columns: core columns first (in fixed order), then the
    /// template's custom columns appended at the end.</summary>
    internal static List<(string Header, string Key)> TableColumns(ConnectionTable table)
    {
        // Each key is matched by the width switch and the cell switch in DrawConnectionTableCore.
        // Custom columns carry a "custom:" prefix that the cell switch strips to look up
        // Wire.CustomFields; for example, custom "Loom" becomes header "LOOM" with key
        // "custom:Loom".
        var columns = new List<(string Header, string Key)>();
        if (table.ShowPinNumber) columns.Add(("FROM", "pin"));
        if (table.ShowDestination) columns.Add(("TO", "dest"));
        if (table.ShowWireNumber) columns.Add(("WIRE#", "wire"));
        if (table.ShowWireColor) columns.Add(("COLOR", "color"));
        if (table.ShowWireGauge) columns.Add(("GAUGE", "gauge"));
        if (table.ShowLength) columns.Add(("LENGTH", "length"));
        if (table.ShowFunction) columns.Add(("FUNCTION", "func"));
        // A null CustomColumns list is treated as empty, and blank or whitespace names are
        // skipped.
        foreach (var custom in table.CustomColumns ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(custom))
                columns.Add((custom.ToUpperInvariant(), $"custom:{custom}"));
        }
        // When every Show flag is off and there are no custom columns, FROM is kept so the grid
        // always has at least one column for the row and footer spans.
        if (columns.Count == 0)
            columns.Add(("FROM", "pin"));
        return columns;
    }
    
    private Border DrawConnectionTableCore(ConnectionTable table, List<ConnectionTableRow> tableRows)
    {
        // These are default widths in unscaled units; they are multiplied by _tableScale after all
        // widths are chosen.
        double pinWidth = 50;
        double destinationWidth = 70;
        double gaugeWidth = 45;
        
        var projectSettings = _viewModel?.Data;
        // A missing or non-positive project font size falls back to 9, because a null setting
        // makes the comparison false.
        _tableCellFontSize = projectSettings?.ConnectionTableFontSize > 0 ? projectSettings.ConnectionTableFontSize : 9;
        // Rows are at least twice the font size so text never overlaps adjacent cells
        double minZoomRowHeight = Math.Ceiling(_tableCellFontSize * 2);
        // For example, font 12 gives a minimum of 24, so a row setting of 18 is raised to 24 and
        // the header and footer get at least 26.
        double rowHeightMultiplier = Math.Max(projectSettings?.ConnectionTableRowHeight ?? 18.0, minZoomRowHeight);
        double headerHeight = Math.Max(projectSettings?.ConnectionTableHeaderHeight ?? 20.0, minZoomRowHeight + 2);
        double footerHeight = Math.Max(projectSettings?.ConnectionTableFooterHeight ?? 20.0, minZoomRowHeight + 2);

        // A custom layout replaces the project minimums: font at least 1, row height at least font
        // + 3, header and footer equal to the row height, and fixed column widths.
        if (table.UseCustomLayout)
        {
            _tableCellFontSize = Math.Max(1, table.FontSize);
            rowHeightMultiplier = Math.Max(table.RowHeight, _tableCellFontSize + 3);
            headerHeight = rowHeightMultiplier;
            footerHeight = rowHeightMultiplier;
            pinWidth = table.PinNumberWidth;
            destinationWidth = table.DestinationWidth;
            gaugeWidth = table.WireGaugeWidth;
        }

        // A hidden footer keeps its grid row but with zero height, so the height sum below still
        // adds up.
        if (!table.ShowFooter)
            footerHeight = 0;
        
        // Font precedence is the custom layout font, then the project font, then "Ubuntu Mono".
        var fontFamily = FontCache.Get(table.UseCustomLayout && !string.IsNullOrWhiteSpace(table.FontFamily)
            ? table.FontFamily
            : !string.IsNullOrWhiteSpace(projectSettings?.ConnectionTableFont)
                ? projectSettings.ConnectionTableFont!
                : "Ubuntu Mono");
        var tableFont = fontFamily;
        
        // Adaptive columns: a long wire ID ("BO19") or a non-standard colour
        // ("PURPLE") would otherwise overflow its fixed column and paint on top
        // of the neighbouring cell.
        const double cellPadding = 5;
        // The measured width gets 5 units of padding on each side of the text.
        double measureFont(string text) => MeasureTableTextWidth(text, tableFont) + cellPadding * 2;
        // Widths come from the wire IDs and functions of all rows, measured with the table font; a
        // custom layout then overrides all three with its fixed widths.
        var (adaptiveWireId, adaptiveColor, adaptiveFunction) =
            ConnectionTableLayout.AdaptiveWidths(
                tableRows.Select(r => (r.WireId, r.Function)), measureFont);
        double fnWidth = adaptiveFunction;
        if (table.UseCustomLayout)
        {
            adaptiveWireId = table.WireNumberWidth;
            adaptiveColor = table.WireColorWidth;
            fnWidth = table.FunctionWidth;
        }

        // Build Dynamic Columns
        var cols = new List<(string Header, double Width, string Key)>();
        foreach (var col in TableColumns(table))
        {
            double colWidth;
            switch (col.Key)
            {
                case "pin": colWidth = pinWidth; break;
                case "dest": colWidth = destinationWidth; break;
                case "wire": colWidth = adaptiveWireId; break;
                case "color": colWidth = adaptiveColor; break;
                case "gauge": colWidth = gaugeWidth; break;
                case "length": colWidth = table.UseCustomLayout ? table.LengthWidth : 55; break;
                case "func": colWidth = fnWidth; break;
                // A custom column is as wide as its header plus 14, clamped to 45–110. For
                // example, a header measuring 20 gives 34, which is raised to 45.
                default: colWidth = Math.Clamp(MeasureTableTextWidth(col.Header, tableFont) + 14, 45, 110); break;
            }
            cols.Add((col.Header, colWidth, col.Key));
        }

        // Scaling happens after every width and height is settled, so the whole table grows
        // uniformly. Column widths are rounded to whole units, so at scale 1.5 a 45-wide column
        // becomes 67.5 and rounds to 68.
        _tableScale = ConnectionTableLayout.Scale(table);
        _tableCellFontSize *= _tableScale;
        rowHeightMultiplier *= _tableScale;
        headerHeight *= _tableScale;
        footerHeight *= _tableScale;
        cols = cols.Select(c => (c.Header, Math.Round(c.Width * _tableScale), c.Key)).ToList();

        // The outer border thickness and corner radius scale with the table, and the border
        // thickness enters the size and position sums below.
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(48,48,48)),
            BorderThickness = new Thickness(_tableScale),
            CornerRadius = new CornerRadius(2 * _tableScale)
        };
        // Canvas paper background.
        border.SetResourceReference(Border.BackgroundProperty, "FormboardAnnotationPaperBrush");
        // Text in the connection table inherits the table font.
        border.SetValue(TextElement.FontFamilyProperty, tableFont);
        
        var grid = new Grid();
        // Clipping keeps text that still overflows inside the table outline.
        grid.ClipToBounds = true;
        
        // Define Grid Columns
        foreach (var col in cols)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(col.Width) });
        }
        
        // Define Grid Rows
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(headerHeight) }); // Header
        
        int colCount = cols.Count;
        
        // Draw Header Row
        for (int i = 0; i < colCount; i++)
        {
            var text = cols[i].Header;
            // The last header cell has no right edge, because the outer border already draws it.
            AddTableHeader(grid, 0, text, i, i == colCount - 1);
        }
        
        // Row 0 is the header, and data rows start at 1. After the loop, currentRow is the
        // footer's row index.
        int currentRow = 1;
        foreach (var wireInfo in tableRows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeightMultiplier) });
            
            // A wired row gets a full-width hit target added before its cells. The cells are not
            // hit-test visible, so clicks anywhere on the row reach this container, whose Tag
            // carries the wire for ConnectionTableRow_Click.
            if (wireInfo.HasWire && wireInfo.Wire != null)
            {
                bool highlighted = IsWorkbenchWireHighlighted(wireInfo.Wire.Id);
                var container = new Border
                {
                    Background = highlighted ? FormboardTheme.SelectionBrush(38) : Brushes.Transparent,
                    BorderBrush = highlighted ? FormboardTheme.SelectionStroke : null,
                    BorderThickness = highlighted ? new Thickness(2) : new Thickness(0),
                    Cursor = Cursors.Hand,
                    Tag = wireInfo.Wire
                };
                container.MouseLeftButtonDown += ConnectionTableRow_Click;
                AttachLazyContextMenu(container, () => FormboardCanvasContextMenus.CreateWire(wireInfo.Wire));
                
                Grid.SetRow(container, currentRow);
                Grid.SetColumnSpan(container, colCount);
                grid.Children.Add(container);
            }
            else if (!wireInfo.HasWire)
            {
                // A row without a wire is matched to a node whose label equals its pin or
                // destination. The table's splice is looked up only when no node matches and the
                // table has a SpliceId.
                var node = _viewModel?.Nodes.FirstOrDefault(n => n.Label == wireInfo.Pin || n.Label == wireInfo.Destination);
                var ownerSplice = node == null && table.SpliceId.HasValue
                    ? _viewModel?.Splices.FirstOrDefault(s => s.Id == table.SpliceId.Value)
                    : null;

                if (node != null || ownerSplice != null)
                {
                    // Transparent hit target so the whole row is clickable
                    var blank = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand };
                    // A matching node takes precedence. Otherwise ownerSplice is non-null here,
                    // because the enclosing check required one of the two.
                    blank.MouseLeftButtonDown += (s, e) => { if (node != null) InjectPropertyBindings(e, table, node, wireInfo); else EditSpliceDetailsFromTable(ownerSplice!); };
                    // The context menu is built only when first needed, and node may be null on
                    // the splice path.
                    AttachLazyContextMenu(blank, () => FormboardCanvasContextMenus.CreatePinTerminal(
                        new FormboardNodeTarget(table, node, wireInfo)));
                    
                    Grid.SetRow(blank, currentRow);
                    Grid.SetColumnSpan(blank, colCount);
                    grid.Children.Add(blank);
                }
            }
            
            for (int i = 0; i < colCount; i++)
            {
                var colKey = cols[i].Key;
                switch (colKey)
                {
                    case "pin":
                        // A terminal symbol appears only when symbols are enabled and the row's
                        // pin type is known; otherwise plain pin text is drawn.
                        if (table.ShowPinTerminalSymbols && wireInfo.PinType.HasValue)
                            AddPinTerminalCell(grid, currentRow, wireInfo.Pin, wireInfo.PinType.Value, i);
                        else
                            AddTableCell(grid, currentRow, wireInfo.Pin, i, wireInfo.HasWire);
                        break;
                    case "dest":
                        AddTableCell(grid, currentRow, wireInfo.Destination, i, wireInfo.HasWire);
                        break;
                    case "wire":
                        // The colour abbreviation is appended to the wire number only when the
                        // option is on and the row has a wire with a colour.
                        if (table.ShowWireColorName && wireInfo.HasWire && wireInfo.Color != null)
                            AddWireNumberCell(grid, currentRow, wireInfo.WireId, wireInfo.Color, wireInfo.StripeColor, i);
                        else
                            AddTableCell(grid, currentRow, wireInfo.WireId, i, wireInfo.HasWire);
                        break;
                    case "color":
                        if (wireInfo.HasWire && wireInfo.Color != null)
                            AddColorCell(grid, currentRow, wireInfo.Color, wireInfo.StripeColor, i);
                        else
                            AddTableCell(grid, currentRow, "—", i, false);
                        break;
                    case "gauge":
                        AddTableCell(grid, currentRow, wireInfo.Gauge, i, wireInfo.HasWire);
                        break;
                    case "length":
                        // Length text needs the Wire object, and rows without one pass an empty
                        // string, which AddTableCell shows as a dash.
                        AddTableCell(grid, currentRow, wireInfo.Wire != null ? WireLengthText(wireInfo.Wire) : "", i, wireInfo.HasWire);
                        break;
                    case "func":
                        AddTableCell(grid, currentRow, wireInfo.Function, i, wireInfo.HasWire);
                        break;
                    default:
                        // Template custom column — shows the wire's value for the
                        // column name, blank when that field was left empty.
                        string customKey = colKey.Substring("custom:".Length);
                        string? customValue = null;
                        wireInfo.Wire?.CustomFields?.TryGetValue(customKey, out customValue);
                        AddTableCell(grid, currentRow, customValue ?? "", i, wireInfo.HasWire);
                        break;
                }
            }
            currentRow++;
        }
        
        // Footer Row
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(footerHeight) });
        var footerBorder = new Border
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        Grid.SetRow(footerBorder, currentRow);
        Grid.SetColumnSpan(footerBorder, colCount);
        grid.Children.Add(footerBorder);
        
        // The footer line is composed from the connector designator, part number and function.
        var footerText = new ConnectionTableFooter(
            table.ConnectorDesignator, table.ConnectorPartNumber, table.ConnectorFunction).Text;
        var footerTextElement = new CanvasText
        {
            Text = footerText,
            FontWeight = FontWeights.SemiBold,
            FontSize = (_tableCellFontSize + .5 * _tableScale),
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(footerTextElement, currentRow);
        Grid.SetColumnSpan(footerTextElement, colCount);
        grid.Children.Add(footerTextElement);

        // This transparent overlay is added after the footer text, so it sits on top and receives
        // footer clicks. Its Tag records the table border, the value OpenTableFooterEditor takes.
        var footerInteraction = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "Double-click to edit footer; right-click for table options",
            Tag = new ConnectionTableFooterTag { TableBorder = border }
        };
        Grid.SetRow(footerInteraction, currentRow);
        Grid.SetColumnSpan(footerInteraction, colCount);
        grid.Children.Add(footerInteraction);
        
        // Vertical column dividers across the header and data rows
        var lineBrush = new SolidColorBrush(Color.FromArgb(77, 0, 0, 0));
        // There is one divider per column except the last, on its right edge. Each divider spans
        // the header and data rows but stops above the footer.
        for (int i = 0; i < colCount - 1; i++)
        {
            var lineContainer = new Border
            {
                BorderBrush = lineBrush,
                BorderThickness = new Thickness(0, 0, 0.5, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(lineContainer, i);
            Grid.SetRow(lineContainer, 0);
            Grid.SetRowSpan(lineContainer, 1 + tableRows.Count); // Header + data rows only
            grid.Children.Add(lineContainer);
        }

        // Horizontal dividers between data rows
        for (int i = 0; i < tableRows.Count - 1; i++)
        {
            var lineContainerH = new Border
            {
                BorderBrush = lineBrush,
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                IsHitTestVisible = false
            };
            Grid.SetRow(lineContainerH, i + 1);
            Grid.SetColumnSpan(lineContainerH, colCount);
            grid.Children.Add(lineContainerH);
        }
        
        border.Child = grid;
        
        // For example, columns of 50, 70 and 45 at scale 1 give width 165, and three rows of 18
        // with a 20 header and 20 footer give height 94.
        double width = cols.Sum(c => c.Width);
        double height = headerHeight + (tableRows.Count * rowHeightMultiplier) + footerHeight;
        // The stored size adds the border thickness on both sides and then subtracts 2, so at
        // scale 1 it equals the content size.
        _lastBuiltTableWidth = width + 2 * _tableScale - 2;
        _lastBuiltTableHeight = height + 2 * _tableScale - 2;
        
        // The table is centred on Position using the outer size, which is content plus one border
        // thickness on each side.
        Canvas.SetLeft(border, table.Position.X - (width + 2 * _tableScale) / 2);
        Canvas.SetTop(border, table.Position.Y - (height + 2 * _tableScale) / 2);
        // The table model rides on the border's Tag; OpenTableFooterEditor reads it back from
        // there.
        border.Tag = table;
        
        border.MouseDown += Table_MouseDown;
        border.MouseEnter += Element_MouseEnter;
        border.MouseLeave += Element_MouseLeave;
        AttachLazyContextMenu(border, () => FormboardCanvasContextMenus.CreateConnectionTableBorder(border));
        
        TablesLayer.Children.Add(border);
        
        return border;
    }
    
    private void AddTableHeader(Grid grid, int row, string text, int col, bool isLast)
    {
        // Header cells are not hit-test visible, so clicks fall through to the table border's
        // handlers.
        var cell = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(26, 128, 128, 128)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)),
            BorderThickness = new Thickness(0, 0, isLast ? 0 : 1, 1),
            IsHitTestVisible = false
        };
        
        var textElement = new CanvasText
        {
            Text = text,
            FontSize = _tableCellFontSize,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        cell.Child = textElement;
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
    }
    
    private void AddTableCell(Grid grid, int row, string text, int col, bool hasData)
    {
        // Empty text is shown as a dash. Text is grey when the row has no wire, when the text is
        // empty, or when it is already a dash.
        var textElement = new CanvasText
        {
            Text = string.IsNullOrEmpty(text) ? "—" : text,
            FontSize = _tableCellFontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Foreground = hasData && !string.IsNullOrEmpty(text) && text != "—" 
                ? Brushes.Black 
                : new SolidColorBrush(Color.FromRgb(160, 160, 160))
        };
        Grid.SetRow(textElement, row);
        Grid.SetColumn(textElement, col);
        grid.Children.Add(textElement);
    }
    
    private void AddPinTerminalCell(Grid grid, int row, string pinText, ConnectorPinType pinType, int col)
    {
        var cellPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        
        // Pin types not listed here fall back to mid grey.
        var polarityColor = pinType switch {
            ConnectorPinType.Power => Color.FromRgb(255, 0, 0),
            ConnectorPinType.Ground => Color.FromRgb(0, 0, 0),
            ConnectorPinType.Signal => Color.FromRgb(0, 122, 255),
            ConnectorPinType.NotConnected => Color.FromRgb(160, 160, 160),
            _ => Color.FromRgb(128, 128, 128)
        };
        var symbol = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(polarityColor), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0) };
        cellPanel.Children.Add(symbol);

        var textElement = new CanvasText { Text = pinText, FontSize = _tableCellFontSize, Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center };
        cellPanel.Children.Add(textElement);
        
        Grid.SetRow(cellPanel, row);
        Grid.SetColumn(cellPanel, col);
        grid.Children.Add(cellPanel);
    }
    
    private void AddWireNumberCell(Grid grid, int row, string wireId, string color, string? stripeColor, int col)
    {
        // The colour abbreviation follows ColorCodeStandard. When it comes back empty, only the
        // wire ID is shown.
        string colorCode = WireColorAbbreviations.FormatWireColorByName(color, stripeColor, ColorCodeStandard);
        var cellPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        var idText = new CanvasText { Text = wireId, FontSize = _tableCellFontSize, Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center };
        cellPanel.Children.Add(idText);
        if (!string.IsNullOrEmpty(colorCode))
        {
            var separator = new CanvasText { Text = $"- {colorCode}", FontSize = _tableCellFontSize, Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
            cellPanel.Children.Add(separator);
        }
        Grid.SetRow(cellPanel, row);
        Grid.SetColumn(cellPanel, col);
        grid.Children.Add(cellPanel);
    }
    
    private void OpenTableFooterEditor(Border tableBorder)
    {
        // The method returns silently unless the border is tagged with a table. Drag state and
        // mouse capture on both the control and DrawingCanvas are cleared first, so no drag is
        // still active when the editor opens.
        if (tableBorder.Tag is not ConnectionTable table) return;
        _isDragging = false;
        _dragTarget = null;
        _dragTargetData = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
        EditTableFooter(table);
    }
    
    private void AddColorCell(Grid grid, int row, string color, string? stripeColor, int col)
    {
        // Swatch height and margin scale with the table.
        double swatchHeight = 10 * _tableScale, swatchMargin = 8 * _tableScale;
        // A null colour is looked up as "Black".
        var hexColor = GetWireColorHex(color ?? "Black");
        var wireColor = ColorFromHex(hexColor);
        // A stripe is drawn only when one is given and it differs from the base colour.
        bool hasStripe = !string.IsNullOrEmpty(stripeColor) && stripeColor != color;
        
        var swatchGrid = new Grid { Height = swatchHeight, Margin = new Thickness(swatchMargin / 2, 0, swatchMargin / 2, 0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        swatchGrid.Children.Add(new Border { Background = new SolidColorBrush(wireColor), BorderBrush = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), BorderThickness = new Thickness(_tableScale), CornerRadius = new CornerRadius(2 * _tableScale) });
        
        if (hasStripe)
        {
            var stripeColorHex = GetWireColorHex(stripeColor ?? "");
            // The stripe is 30% of the swatch height, inset 4 scaled units on each side, and
            // centred over the base colour.
            double stripeHeight = swatchHeight * 0.3;
            var stripeBorder = new Border { Height = stripeHeight, Margin = new Thickness(4 * _tableScale, 0, 4 * _tableScale, 0), Background = new SolidColorBrush(ColorFromHex(stripeColorHex)), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
            swatchGrid.Children.Add(stripeBorder);
        }
        
        Grid.SetRow(swatchGrid, row);
        FormboardTheme.SetPreserveColors(swatchGrid, true);
        Grid.SetColumn(swatchGrid, col);
        grid.Children.Add(swatchGrid);
    }
}
