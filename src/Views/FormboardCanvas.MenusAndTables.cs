using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Services;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;

namespace IxdeLor.Views;

/// <summary>
/// Formboard canvas with drawing tools and rendering.
/// </summary>
public partial class FormboardCanvas : UserControl
{
    /// <summary>Right-click menu for a shape annotation: fixture tag and kind, revision cloud items,
    /// stroke/fill color, stroke width and delete.</summary>
    private ContextMenu CreateShapeContextMenu(ShapeAnnotation shape)
    {
        // Print pages get their own menu, and none of the items below apply to them.
        if (IxdeLor.Services.PrintPages.IsPage(shape)) return CreatePrintPageContextMenu(shape);
        var menu = new ContextMenu();
        if (IxdeLor.Services.ShapeFixtures.IsFixture(shape))
        {
            // TrimEnd drops the trailing space when the label is null or empty.
            menu.Items.Add(new MenuItem { Header = $"{IxdeLor.Services.ShapeFixtures.Name(shape.Kind)} {shape.Label}".TrimEnd(), IsEnabled = false });
            if (_viewModel != null)
                foreach (var (name, count) in IxdeLor.Services.ShapeFixtures.Counts(_viewModel.Shapes))
                    menu.Items.Add(new MenuItem { Header = $"{name}: {count} on this sheet", IsEnabled = false });
            var edit = new MenuItem { Header = "Edit Tag…" };
            edit.Click += (s, e) =>
            {
                var dlg = new InputDialog("Fixture Tag", "Tag:", shape.Label ?? "") { Owner = Window.GetWindow(this) };
                // Cancelling, or having no view model, leaves the tag unchanged. The entered text
                // is trimmed and may end up empty.
                if (dlg.ShowDialog() != true || _viewModel == null) return;
                shape.Label = dlg.InputText.Trim();
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            menu.Items.Add(edit);
            var change = new MenuItem { Header = "Fixture" };
            foreach (var kind in IxdeLor.Services.ShapeFixtures.Kinds)
            {
                var k = kind;
                var hi = new MenuItem { Header = IxdeLor.Services.ShapeFixtures.Name(k), IsCheckable = true, IsChecked = shape.Kind == k };
                hi.Click += (s, e) =>
                {
                    // Choosing the kind already set does nothing and does not flag unsaved
                    // changes.
                    if (shape.Kind == k || _viewModel == null) return;
                    shape.Kind = k;
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                };
                change.Items.Add(hi);
            }
            menu.Items.Add(change);
            menu.Items.Add(new Separator());
        }
        if (IxdeLor.Services.RevisionCloud.IsCloud(shape))
        {
            var edit = new MenuItem { Header = $"Edit Revision… ({shape.Label})" };
            edit.Click += (s, e) =>
            {
                var dlg = new InputDialog("Revision Cloud", "Revision:", shape.Label ?? "") { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true || _viewModel == null) return;
                shape.Label = dlg.InputText.Trim();
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            menu.Items.Add(edit);
            // The count is taken when the menu is built, and _viewModel may be null here.
            int n = IxdeLor.Services.RevisionCloud.Count(_viewModel?.Shapes);
            var clear = new MenuItem { Header = $"Clear Revision Clouds ({n})" };
            clear.Click += (s, e) =>
            {
                if (_viewModel == null) return;
                _viewModel.RecordSheetEdit("Clear Revision Clouds", () =>
                {
                    // ToList takes a snapshot, because removing from Shapes while enumerating it
                    // would throw. Each cloud is removed from both Data.Shapes and Shapes so the
                    // two lists stay in step.
                    foreach (var c in System.Linq.Enumerable.Where(_viewModel.Shapes.ToList(), IxdeLor.Services.RevisionCloud.IsCloud))
                    {
                        _viewModel.Data.Shapes.Remove(c);
                        _viewModel.Shapes.Remove(c);
                    }
                    _viewModel.HasUnsavedChanges = true;
                });
                RefreshCanvas();
            };
            menu.Items.Add(clear);
            menu.Items.Add(new Separator());
        }
        var strokeColor = new MenuItem { Header = "Stroke Color…" };
        strokeColor.Click += (s, e) =>
        {
            var dlg = new ColorPickerDialog(shape.StrokeColor) { Owner = Window.GetWindow(this) };
            // A confirmed dialog with no selected colour is treated as a cancel.
            if (dlg.ShowDialog() == true && dlg.SelectedHex != null)
            {
                shape.StrokeColor = dlg.SelectedHex;
                _viewModel!.HasUnsavedChanges = true;
                RefreshCanvas();
            }
        };
        menu.Items.Add(strokeColor);

        var fillColor = new MenuItem { Header = "Fill Color…" };
        fillColor.Click += (s, e) =>
        {
            // A shape without fill opens the picker at white.
            var dlg = new ColorPickerDialog(string.IsNullOrEmpty(shape.FillColor) ? "#FFFFFF" : shape.FillColor) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.SelectedHex != null)
            {
                shape.FillColor = dlg.SelectedHex;
                _viewModel!.HasUnsavedChanges = true;
                RefreshCanvas();
            }
        };
        menu.Items.Add(fillColor);

        if (!string.IsNullOrEmpty(shape.FillColor))
        {
            var removeFill = new MenuItem { Header = "Remove Fill" };
            removeFill.Click += (s, e) =>
            {
                // An empty string means no fill, which is also what hides this item on the next
                // open.
                shape.FillColor = "";
                _viewModel!.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            menu.Items.Add(removeFill);
        }

        var strokeWidth = new MenuItem { Header = "Stroke Width" };
        foreach (var w in new[] { 1.0, 1.5, 2.0, 3.0, 4.0, 6.0 })
        {
            var wOpt = w;
            // The 0.01 tolerance still ticks a stored width such as 1.5 despite rounding. A width
            // not in this list ticks no item.
            var wItem = new MenuItem { Header = wOpt.ToString("0.#"), IsCheckable = true, IsChecked = Math.Abs(shape.StrokeWidth - wOpt) < 0.01 };
            wItem.Click += (s, e) =>
            {
                shape.StrokeWidth = wOpt;
                _viewModel!.HasUnsavedChanges = true;
                RefreshCanvas();
            };
            strokeWidth.Items.Add(wItem);
        }
        menu.Items.Add(strokeWidth);
        menu.Items.Add(new Separator());

        menu.Items.Add(DeleteMenuItem(_selectedShapes.Contains(shape.Id), () => _viewModel?.DeleteShape(shape)));

        return menu;
    }

    /// <summary>Right-click menu for a wiring arrow: head style, direction, straightening, waypoints and delete.</summary>
    private ContextMenu CreateArrowContextMenu(ArrowAnnotation arrow)
    {
        var menu = new ContextMenu();

        var shapeToggle = new MenuItem { Header = arrow.ShowTailHead ? "Single-headed Arrow" : "Double-headed Arrow" };
        shapeToggle.Click += (s, e) => { arrow.ShowTailHead = !arrow.ShowTailHead; _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
        menu.Items.Add(shapeToggle);
        var reverse = new MenuItem { Header = "Reverse Direction" };
        reverse.Click += (s, e) =>
        {
            (arrow.Start, arrow.End) = (arrow.End, arrow.Start);
            // Tail and head are reset to the swapped endpoints, and the waypoints are reversed.
            // The path keeps its shape; without the reversal it would visit the waypoints in the
            // wrong order.
            arrow.ArrowTail = arrow.Start;
            arrow.ArrowHead = arrow.End;
            arrow.Waypoints.Reverse();
            _viewModel!.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        menu.Items.Add(reverse);
        menu.Items.Add(new Separator());

        // The pointer is captured when the menu is built, so the straighten, waypoint and hit-test
        // items act on the right-clicked point, not where the pointer is when an item is chosen.
        var mousePos = Mouse.GetPosition(DrawingCanvas);
        var at = new Point2D(mousePos.X, mousePos.Y);
        bool multi = arrow.Waypoints.Count > 0;

        var straightenH = new MenuItem { Header = multi ? "Make This Segment Horizontal" : "Make Horizontal" };
        straightenH.Click += (s, e) => StraightenArrow(arrow, horizontal: true, at);
        menu.Items.Add(straightenH);
        var straightenV = new MenuItem { Header = multi ? "Make This Segment Vertical" : "Make Vertical" };
        straightenV.Click += (s, e) => StraightenArrow(arrow, horizontal: false, at);
        menu.Items.Add(straightenV);
        menu.Items.Add(new Separator());

        var addWaypoint = new MenuItem { Header = "Add Waypoint Here" };
        addWaypoint.Click += (s, e) => AddArrowWaypointAt(arrow, at);
        menu.Items.Add(addWaypoint);

        if (multi)
        {
            // The 12-pixel screen tolerance is converted to canvas units: at zoom 2 it is 6 units.
            // Max keeps a zero scale from dividing by zero. A result above 0 is a 1-based waypoint
            // index, hence RemoveAt(wp - 1).
            int wp = ArrowPath.WaypointAt(arrow, at, 12.0 / Math.Max(0.01, ZoomTransform.ScaleX));
            if (wp > 0)
            {
                var removeOne = new MenuItem { Header = "Remove This Waypoint" };
                removeOne.Click += (s, e) => { arrow.Waypoints.RemoveAt(wp - 1); _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
                menu.Items.Add(removeOne);
            }
            // The header uses the singular when there is exactly one waypoint.
            var removeAll = new MenuItem { Header = arrow.Waypoints.Count == 1 ? "Remove Waypoint (Straighten)" : "Remove All Waypoints (Straighten)" };
            removeAll.Click += (s, e) => { arrow.Waypoints.Clear(); _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
            menu.Items.Add(removeAll);
        }
        menu.Items.Add(new Separator());

        menu.Items.Add(DeleteMenuItem(_selectedArrows.Contains(arrow.Id), () => _viewModel?.DeleteArrow(arrow)));

        return menu;
    }

    /// <summary>Shared Delete item: a "Delete Selected (N items)" batch delete when `inSelection` and more than one
    /// thing is grouped (so right-clicking the group gets one Delete covering all of it), otherwise "Delete" for just
    /// the element right-clicked.</summary>
    private MenuItem DeleteMenuItem(bool inSelection, Action deleteThis)
    {
        // The batch delete applies only when the clicked element is part of the selection and the
        // selection holds more than one item. Otherwise just this element is deleted.
        bool whole = inSelection && TotalMultiSelectionCount > 1;
        var delete = new MenuItem { Header = whole ? $"Delete Selected ({TotalMultiSelectionCount} items)" : "Delete", Foreground = Brushes.DarkRed };
        // The batch path goes through DeleteSelectedElement. The single path runs the caller's
        // delete action and then redraws.
        delete.Click += (s, e) => { if (whole) DeleteSelectedElement(); else { deleteThis(); RefreshCanvas(); } };
        return delete;
    }

    /// <summary>Gives the element a placeholder menu; the real menu is built by <paramref name="factory"/> only when
    /// the user actually right-clicks it.</summary>
    internal static void AttachLazyContextMenu(FrameworkElement element, Func<ContextMenu?> factory)
    {
        element.ContextMenu = LazyMenuPlaceholder;
        // The factory runs on every opening, so the menu reflects the element's state at that
        // moment rather than when it was attached.
        element.ContextMenuOpening += (s, e) =>
        {
            var menu = factory();
            if (menu == null || menu.Items.Count == 0) { e.Handled = true; return; } // nothing to offer here — suppress the empty default
            element.ContextMenu = menu; // already prepared by the factory (e.g. a per-instance shape/table menu)
        };
    }

    // ==================== CONNECTION TABLE RENDERING ====================

    /// <summary>The materialized auto table of a device (Id derived from the owner id), or null when there is none.</summary>
    private IxdeLor.Models.ConnectionTable? FindMaterializedAutoTable(Guid ownerId)
    {
        var autoId = AutoTableId(ownerId);
        return _viewModel?.ConnectionTables.FirstOrDefault(t => t.Id == autoId);
    }

    /// <summary>Keep the table's settings on the board and redraw the canvas.</summary>
    public void PersistTableSettings(ConnectionTable table)
    {
        MaterializeTableSettings(table);
        RefreshCanvas();
    }

    /// <summary>Choose exactly which columns appear in one table.</summary>
    public void ConfigureTableColumns(ConnectionTable table)
    {
        var dlg = new TableColumnConfigDialog(table) { Owner = Window.GetWindow(this) };
        // A null dialog result counts as a cancel.
        if (!(dlg.ShowDialog() ?? false)) return;
        MaterializeTableSettings(table);
        // The size is applied to other tables only after this table has been added to the board.
        if (dlg.ApplySizeToAllTables) UseTableSizeOnEveryTable(table);
        RefreshCanvas();
    }

    /// <summary>Set every table to this table's scale (keeping each table's top-left) and make it the board default.</summary>
    private void UseTableSizeOnEveryTable(ConnectionTable source)
    {
        if (_viewModel == null) return;
        var data = _viewModel.Data;
        double scale = IxdeLor.Services.ConnectionTableLayout.Scale(source);
        foreach (var t in _viewModel.ConnectionTables)
        {
            // The source table and any table already within 1e-6 of the target scale are left
            // untouched.
            if (ReferenceEquals(t, source) || Math.Abs(IxdeLor.Services.ConnectionTableLayout.Scale(t) - scale) < 1e-6) continue;
            var oldSize = IxdeLor.Services.ConnectionTableLayout.Measure(data, t);
            // Position is the centre, so the top-left is taken from the old size and the table is
            // re-centred on the new size. For example, centre (100,50) at 80x40 gives top-left
            // (60,30); at 120x60 the new centre is (120,60).
            double left = t.Position.X - oldSize.Width / 2, top = t.Position.Y - oldSize.Height / 2;
            t.Scale = scale;
            var newSize = IxdeLor.Services.ConnectionTableLayout.Measure(data, t);
            IxdeLor.Services.ConnectionTablePresentation.Place(data, t, new Point2D(left + newSize.Width / 2, top + newSize.Height / 2));
        }
        // The new scale also becomes the default for tables added later.
        data.DefaultTableScale = scale;
        _viewModel.HasUnsavedChanges = true;
    }

    /// <summary>Raised when the user asks for Connection Table Styling; the host opens the enlarged two-pane editor.</summary>
    public event EventHandler? TableStylingRequested;

    /// <summary>Compact board-wide styling for every table currently on this sheet.</summary>
    public void OpenTableStylingDialog()
    {
        if (_viewModel == null) return;
        // When the host subscribes, it handles styling itself. The compact dialog opens only when
        // nobody has subscribed.
        if (TableStylingRequested != null) { TableStylingRequested(this, EventArgs.Empty); return; }
        var dlg = new ConnectionTableStylingDialog(_viewModel.Data) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // After the dialog is confirmed, the board font is pushed onto every table.
        ApplyBoardTableFont(_viewModel.Data.ConnectionTableFont);
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>Add the table to the board's tables if it is not there yet, so its settings are kept.</summary>
    private void MaterializeTableSettings(ConnectionTable table)
    {
        if (_viewModel == null) return;
        // Presence is checked by Id, not by reference. A new table is added to both the view-model
        // list and Data so they stay in step. The unsaved flag is set even when the table is
        // already present.
        if (!_viewModel.ConnectionTables.Any(t => t.Id == table.Id))
        {
            _viewModel.ConnectionTables.Add(table);
            _viewModel.Data.ConnectionTables.Add(table);
        }
        _viewModel.HasUnsavedChanges = true;
    }

    private void ApplyBoardColumnDefaults(IxdeLor.Models.ConnectionTable table)
    {
        var data = _viewModel?.Data;
        if (data == null) return;
        table.ShowPinNumber = data.ConnectionTableShowPinColumn;
        table.ShowDestination = data.ConnectionTableShowDestinationColumn;
        table.ShowWireNumber = data.ConnectionTableShowWireColumn;
        table.ShowWireColor = data.ConnectionTableShowColorColumn;
        table.ShowWireGauge = data.ConnectionTableShowGaugeColumn;
        table.ShowFunction = data.ConnectionTableShowFunctionColumn;
        table.ShowLength = data.ConnectionTableShowLengthColumn;
    }

    internal void ApplyBoardTableFont(string fontFamily)
    {
        // A blank font name is ignored, leaving every table's font unchanged.
        if (_viewModel == null || string.IsNullOrWhiteSpace(fontFamily)) return;
        _viewModel.Data.ConnectionTableFont = fontFamily;
        foreach (var table in _viewModel.Data.ConnectionTables) table.FontFamily = fontFamily;
        _viewModel.HasUnsavedChanges = true;
    }

    /// <summary>Stable Id for a device's auto table; delegates to the pure service.</summary>
    internal static Guid AutoTableId(Guid ownerId) => IxdeLor.Services.ConnectionTablePresentation.TableId(ownerId);

    // ==================== EMBEDDED FORMBOARD IMAGE CACHE ====================

    private global::System.Windows.Media.Imaging.BitmapImage? GetDecodedFormboardImage(Guid id, byte[]? data)
    {
        // Null or empty data returns null and caches nothing.
        if (data is null || data.Length == 0) return null;
        // A cache hit needs the very same byte array instance. A new array holding identical bytes
        // decodes again and replaces the entry.
        if (_fbImageCache.TryGetValue(id, out var hit) && ReferenceEquals(hit.Data, data)) return hit.Image;
        var bmp = new global::System.Windows.Media.Imaging.BitmapImage();
        using (var mem = new MemoryStream(data))
        {
            bmp.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // when the using block ends. Freeze then makes the bitmap immutable.
            bmp.CacheOption = global::System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = mem;
            bmp.EndInit();
        }
        bmp.Freeze();
        _fbImageCache[id] = (data, bmp);
        return bmp;
    }

    // ==================== CONNECTION TABLES (dynamic pin + wire data into a countsheet-styled box) ====================

    /// <summary>Drop all cached table visuals so every table is rebuilt on its next draw.</summary>
    internal void InvalidateTableVisualCache() => _tableVisualCache.Clear();

    /// <summary>Start a table pass: forget which table visuals were drawn last time.</summary>
    private void BeginTablePass() => _tablesDrawnThisPass.Clear();

    /// <summary>End a table pass: remove every visual from the tables layer that was not drawn in this pass.</summary>
    private void EndTablePass()
    {
        // The loop walks backwards so that RemoveAt does not shift children that have not been
        // checked yet.
        for (int i = TablesLayer.Children.Count - 1; i >= 0; i--)
        {
            if (!_tablesDrawnThisPass.Contains(TablesLayer.Children[i])) TablesLayer.Children.RemoveAt(i);
        }
        _tablesDrawnThisPass.Clear();
    }

    /// <summary>Measure an element's desired size, memoized by <paramref name="key"/>: cell and line labels get
    /// re-measured every redraw, so the cache turns a fixed per-cell cost into a dictionary hit.</summary>
    private Size MeasureLabel(System.Windows.FrameworkElement element, string key)
    {
        // The key must capture everything that affects the size. A hit returns the stored size
        // without measuring the element passed in.
        if (_labelSizeCache.TryGetValue(key, out var cached)) return cached;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = element.DesiredSize;
        // Cap the cache so a board with thousands of distinct wire labels can't grow without bound across long sessions.
        if (_labelSizeCache.Count > 4000) _labelSizeCache.Clear();
        _labelSizeCache[key] = size;
        return size;
    }

    /// <summary>Draw a connection table visual for the board view.</summary>
    private void DrawConnectionTable(ConnectionTable table)
    {
        // The finally block adds the elapsed time even when the cached visual is reused and the
        // method returns early.
        var t0 = Stopwatch.StartNew();
        try
        {
        // Metadata is refreshed before the rows and the version are computed, so the hash sees
        // current values.
        if (_viewModel != null) IxdeLor.Services.ConnectionTablePresentation.RefreshMetadata(_viewModel.Data, table);
        var allRows = GetWiresForConnectionTable(table);
        // Content version = everything that changes the rendered PIXELS: flags/geometry/wiring, a highlight
        // toggle, and a wire-row field edit (so the table refreshes right away when you change a description).
        int version = ComputeTableContentVersion(table, allRows);
        // The cached visual is reused only when the version matches and the visual is either
        // unparented or already in TablesLayer. A visual parented anywhere else is rebuilt.
        if (_tableVisualCache.TryGetValue(table.Id, out var cached) && cached.Version == version && (cached.Visual.Parent == null || ReferenceEquals(cached.Visual.Parent, TablesLayer)))
        {
            // Position is the table's centre, and the visual spans W+2 by H+2 around it. For
            // example, with W = 200 and Position.X = 500, the left edge is 399.
            System.Windows.Controls.Canvas.SetLeft(cached.Visual, table.Position.X - (cached.W + 2) / 2);
            System.Windows.Controls.Canvas.SetTop(cached.Visual, table.Position.Y - (cached.H + 2) / 2);
            // Re-point the drag Tag at THIS frame's live table object: content-unchanged redraws keep the cached visual, but the editor saved a
            // new object into _viewModel.ConnectionTables, so a text drag (_draggingConnectionTable) must operate on the live one, not the stale captured ref.
            cached.Visual.Tag = table;
            if (cached.Visual.Parent == null) TablesLayer.Children.Add(cached.Visual);
            _tablesDrawnThisPass.Add(cached.Visual);
            return;
        }
        // Content changed (or no cache): release THIS table's old visual from the layer first so the rebuilt one doesn't stack on a stale copy, then build + re-cache.
        if (_tableVisualCache.TryGetValue(table.Id, out var stale) && ReferenceEquals(stale.Visual.Parent, TablesLayer)) TablesLayer.Children.Remove(stale.Visual);
        var border = DrawConnectionTableCore(table, allRows);
        _tablesDrawnThisPass.Add(border);
        // Clearing everything past 500 entries forces all tables to rebuild on their next draw.
        if (_tableVisualCache.Count > 500) _tableVisualCache.Clear(); // keep the cache bounded across long sessions
        // The width and height are read from the fields right after DrawConnectionTableCore
        // returns, together with the version computed before the build.
        _tableVisualCache[table.Id] = (version, border, _lastBuiltTableWidth, _lastBuiltTableHeight);
        }
        finally { TableDrawMs += t0.Elapsed.TotalMilliseconds; }
    }

    /// <summary>Stable fingerprint of a table's rendered content — every property the shell's draw BODY reads — so a
    /// cached visual is reused only while nothing that changes the pixels has changed.</summary>
    private int ComputeTableContentVersion(ConnectionTable table, List<ConnectionTableRow> rows)
    {
        // HashCode is seeded per process, so a version only means something within one session.
        // Any property the draw reads but this does not hash would leave a stale cached visual on
        // screen.
        var hash = new HashCode();
        hash.Add(table.ShowPinTerminalSymbols);
        hash.Add(table.UseCustomLayout);
        hash.Add(table.ShowFooter);
        hash.Add(table.ShowWireColorName);
        hash.Add(table.Scale);
        var style = _viewModel?.Data;
        if (style != null)
        {
            hash.Add(style.ConnectionTableFont); hash.Add(style.ConnectionTableFontSize);
            hash.Add(style.ConnectionTableRowHeight); hash.Add(style.ConnectionTableHeaderHeight);
            hash.Add(style.ConnectionTableFooterHeight);
        }
        hash.Add(table.FontSize);
        hash.Add(table.RowHeight);
        hash.Add(table.PinNumberWidth);
        hash.Add(table.DestinationWidth);
        hash.Add(table.WireNumberWidth);
        hash.Add(table.WireColorWidth);
        hash.Add(table.WireGaugeWidth);
        hash.Add(table.FunctionWidth);
        hash.Add(table.LengthWidth);
        hash.Add(table.FontFamily);
        hash.Add(table.ShowPinNumber);
        hash.Add(table.ShowDestination);
        hash.Add(table.ShowWireNumber);
        hash.Add(table.ShowWireColor);
        hash.Add(table.ShowWireGauge);
        hash.Add(table.ShowLength);
        hash.Add(table.ShowFunction);
        // A null CustomColumns list hashes the same as an empty one.
        foreach (var customColumn in table.CustomColumns ?? new List<string>()) hash.Add(customColumn);
        hash.Add(table.ConnectorDesignator);
        hash.Add(table.ConnectorPartNumber);
        hash.Add(table.ConnectorFunction);
        // The row count is hashed so that adding or dropping rows changes the version.
        hash.Add(rows.Count);
        foreach (var r in rows)
        {
            hash.Add(r.Pin);
            hash.Add(r.Destination);
            hash.Add(r.WireId);
            hash.Add(r.Color);
            hash.Add(r.StripeColor);
            hash.Add(r.Gauge);
            hash.Add(r.Function);
            hash.Add(r.HasWire);
            // -1 marks a row with no pin type.
            hash.Add(r.PinType.HasValue ? (int)r.PinType.Value : -1);
            hash.Add(r.Wire != null && IsWorkbenchWireHighlighted(r.Wire.Id));
            // Length text is hashed only while the length column is shown.
            if (table.ShowLength && r.Wire != null) hash.Add(WireLengthText(r.Wire));
            if (r.Wire?.CustomFields != null)
                foreach (var columnName in table.CustomColumns ?? new List<string>())
                    hash.Add(r.Wire.CustomFields.TryGetValue(columnName, out var value) ? value : null);
        }
        return hash.ToHashCode();
    }

    /// <summary>Length text for one row's wire, formatted by <see cref="IxdeLor.Services.LengthService"/> in the
    /// sheet's length unit; empty when the wire has no length.</summary>
    private string WireLengthText(FormboardWire wire)
    {
        double? points = IxdeLor.Services.LengthService.WireLengthPoints(wire);
        if (!points.HasValue) return "";
        // Inches is used when there is no view model.
        var unit = _viewModel?.Data.LengthUnit ?? LengthUnit.Inches;
        return IxdeLor.Services.LengthService.FormatPoints(points.Value, unit);
    }

    /// <summary>Width in WPF units of <paramref name="text"/> laid out with the current table-cell font size.
    /// Used by the column-sizing passes.</summary>
    private double MeasureTableTextWidth(string text, FontFamily font)
    {
        // Empty text measures 0 without building a FormattedText.
        if (string.IsNullOrEmpty(text)) return 0;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), _tableCellFontSize, System.Windows.Media.Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return ft.WidthIncludingTrailingWhitespace;
    }
}
