/*
 * Cancels in-progress canvas interactions, deletes and rotates the selection, swaps a symbol's
 * connector, builds the connector-image context menus, and cycles or fills the selection.
 * Selection state lives in the view model's id sets and primary-selection properties.
 * CycleSelectionAt and SelectAll call ClearAllSelections before adding ids. Most edits made
 * through menus or dialogs call SaveUndoState before changing a model object and RefreshCanvas
 * afterwards. Drag cancellation relies on the original values that were recorded when each drag
 * began. The menu builders return null when they do not apply, and the context-menu method only
 * adds the pieces it receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using Point = System.Windows.Point;
using Line = System.Windows.Shapes.Line;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace IxdeLor.Views;

public partial class SchematicCanvas
{
    /// <summary>
    /// Each mode flag is checked in its own block, so several active modes are all unwound in one
    /// call. Drags are rolled back to the positions and offsets recorded when they started, instead
    /// of keeping the partly dragged values.
    /// </summary>
    private void CancelCurrentOperation()
    {
        // This flag is cleared unconditionally, even when no wire drag is active.
        _wireDragUndoPending = false;
        if (IsEditTool(_currentTool))
            SetTool("Select");
        if (_isDrawingShape) { _isDrawingShape = false; RemoveShapePreview(); SetTool("Select"); }
        // Placement mode assigns _currentTool directly and resets the cursor itself, in addition
        // to calling ExitPlacementMode.
        if (_placementMode.HasValue)
        {
            ExitPlacementMode();
            _currentTool = "Select";
            Cursor = Cursors.Arrow;
        }
        // The rotation is reset to 0, so the next connector placement starts unrotated and without
        // a preview position.
        if (_connectorPlacementMode != null)
        {
            _connectorPlacementMode = null;
            _connectorPlacementPreviewPos = null;
            _connectorPlacementRotation = 0;
            Cursor = Cursors.Arrow;
            HideToolIndicator();
            RefreshCanvas();
        }
        if (_pendingTextAnnotation != null)
        {
            _pendingTextAnnotation = null;
            SetTool("Select");
            HideToolIndicator();
        }
        if (_isDrawingWire)
        {
            ResetWireDrawingState();
        }
        if (_isDraggingComponentLabel && _dragLabelSymbol != null)
        {
            // Any label type other than "Designator" restores ValueOffset, because
            // _labelOriginalOffset holds whichever offset was being dragged.
            if (_draggedLabelType == "Designator")
                _dragLabelSymbol.LabelOffset = _labelOriginalOffset;
            else
                _dragLabelSymbol.ValueOffset = _labelOriginalOffset;
            _isDraggingComponentLabel = false;
            _labelDragMovedPastThreshold = false;
            _dragLabelSymbol = null;
            // Mouse capture is released only if the canvas still holds it.
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            RefreshCanvas();
        }
        if (_isDraggingPinLabel)
        {
            if (_dragPinLabel != null)
                _dragPinLabel.LabelOffset = _pinLabelOriginalOffset;
            _isDraggingPinLabel = false;
            _pinLabelDragMovedPastThreshold = false;
            _dragPinLabelSymbol = null;
            _dragPinLabel = null;
            _dragPinLabelElement = null;
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            RefreshCanvas();
        }
        if (_isDragging)
        {
            // When more than one symbol was captured at drag start, each one is restored by id
            // from the snapshot. A single-symbol drag uses _dragOriginalPosition instead. Ids
            // whose symbol no longer exists are skipped.
            if (_multiDragInitialPositions.Count > 1 && _viewModel != null)
            {
                foreach (var (id, pos) in _multiDragInitialPositions)
                {
                    var sym = _viewModel.Symbols.FirstOrDefault(s => s.Id == id);
                    if (sym != null) sym.Position = pos;
                }
            }
            else if (_dragSymbol != null)
            {
                _dragSymbol.Position = _dragOriginalPosition;
            }
            // Restore wire waypoints
            if (_multiDragInitialWireWaypoints.Count > 0 && _viewModel != null)
            {
                foreach (var (wireId, waypoints) in _multiDragInitialWireWaypoints)
                {
                    var wire = _viewModel.Wires.FirstOrDefault(wr => wr.Id == wireId);
                    if (wire != null)
                    {
                        // Waypoints are copied by index up to the shorter of the saved and current
                        // lists. If a wire now has more waypoints than were saved, the extra ones
                        // keep their dragged values.
                        for (int i = 0; i < waypoints.Count && i < wire.Waypoints.Count; i++)
                            wire.Waypoints[i] = waypoints[i];
                    }
                }
            }
            // Restore image positions
            if (_multiDragInitialImagePositions.Count > 0)
            {
                // Image positions live in the schematic data, not in the view model. If
                // GetSchematicData returns null, the saved positions are not applied, but the
                // snapshot is still cleared below.
                var schData = GetSchematicData();
                if (schData != null)
                {
                    foreach (var (imgId, pos) in _multiDragInitialImagePositions)
                    {
                        var img = schData.Images.FirstOrDefault(i => i.Id == imgId);
                        if (img != null) img.Position = pos;
                    }
                }
            }
            // Restore dimension positions
            if (_multiDragInitialDimensionPositions.Count > 0 && _viewModel != null)
            {
                // Each dimension snapshot holds a start and end pair, and both endpoints are
                // restored together.
                foreach (var (dimId, (start, end)) in _multiDragInitialDimensionPositions)
                {
                    var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == dimId);
                    if (dim != null) { dim.Start = start; dim.End = end; }
                }
            }
            _isDragging = false;
            _dragTarget = null;
            _dragSymbol = null;
            // All four snapshots are emptied so the next drag does not restore stale entries.
            _multiDragInitialPositions.Clear();
            _multiDragInitialWireWaypoints.Clear();
            _multiDragInitialImagePositions.Clear();
            _multiDragInitialDimensionPositions.Clear();
            // The alignment guides shown during the drag are removed.
            _placementAlignGuideX = null;
            _placementAlignGuideY = null;
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            RefreshCanvas();
        }
        if (_isDraggingAnnotation)
        {
            if (_dragAnnotation != null)
                _dragAnnotation.Position = _annotationOriginalPosition;
            _isDraggingAnnotation = false;
            _dragAnnotation = null;
            // The multi-annotation snapshot is cleared along with the drag state.
            _multiAnnotationDragPositions.Clear();
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            RefreshCanvas();
        }
        if (_isDraggingDimension)
        {
            if (_dragDimension != null)
            {
                _dragDimension.Start = _dimensionOriginalStart;
                _dragDimension.End = _dimensionOriginalEnd;
            }
            _isDraggingDimension = false;
            _dragDimension = null;
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            RefreshCanvas();
        }
        if (_isSelecting)
        {
            _isSelecting = false;
            // The marquee rectangle is shrunk to zero as well as hidden, so it starts empty the
            // next time it appears.
            SelectionRect.Visibility = Visibility.Collapsed;
            SelectionRect.Width = 0;
            SelectionRect.Height = 0;
        }
        if (_isMarqueeZooming)
        {
            _isMarqueeZooming = false;
            MarqueeZoomRect.Visibility = Visibility.Collapsed;
        }
        if (_isDrawingDimension)
        {
            _isDrawingDimension = false;
            DimensionPreview.Visibility = Visibility.Collapsed;
        }
        if (_isPaintDragging)
        {
            _isPaintDragging = false;
            // The segments and anchors collected during the paint drag are discarded.
            _paintedWireSegments.Clear();
            _paintedLabelAnchors.Clear();
        }
        if (_twistedPairPickMode)
        {
            _twistedPairPickMode = false;
            _twistedPairSourceWire = null;
            DrawingCanvas.Cursor = Cursors.Arrow;
        }
        // Both axis constraints and their guides are cleared whether or not a mode was active.
        _isVerticalConstraint = false;
        HideVerticalGuide();
        _isHorizontalConstraint = false;
        HideHorizontalGuide();
        // This runs on every call, so the tool always ends as Select even when nothing was in
        // progress.
        SetTool("Select");
    }

    /// <summary>
    /// Selected wire labels take priority. When any exist, only they are deleted, under an undo
    /// snapshot, and the method returns before images or other items are touched. Otherwise,
    /// multi-selected images and then the single selected image are removed from the schematic
    /// data, and the view model's delete command handles everything else.
    /// </summary>
    private void DeleteSelected()
    {
        if (_viewModel != null && _viewModel.SelectedWireLabelIds.Count > 0)
        {
            _viewModel.SaveUndoState();
            foreach (var wire in _viewModel.Wires)
                wire.Labels.RemoveAll(l => _viewModel.SelectedWireLabelIds.Contains(l.Id));
            _viewModel.SelectedWireLabelIds.Clear();
            RefreshCanvas();
            return;
        }

        if (_viewModel != null && _viewModel.SelectedImageIds.Count > 0)
        {
            var schData = GetSchematicData();
            if (schData != null)
            {
                // ToList materialises the matches first, so removing from Images does not modify
                // the sequence being enumerated.
                foreach (var img in schData.Images.Where(i => _viewModel.SelectedImageIds.Contains(i.Id)).ToList())
                    schData.Images.Remove(img);
                // The image selection is cleared only when the schematic data was found.
                _viewModel.SelectedImageIds.Clear();
            }
        }
        if (_selectedImageId != null)
        {
            var schData = GetSchematicData();
            if (schData != null)
            {
                var img = schData.Images.FirstOrDefault(i => i.Id == _selectedImageId);
                if (img != null) schData.Images.Remove(img);
                _selectedImageId = null;
            }
        }
        // Without a view model, only the refresh below runs.
        _viewModel?.DeleteSelectedCommand.Execute(null);
        RefreshCanvas();
    }

    /// <summary>
    /// Rotates by 90.0 through the view model command, and only when a primary SelectedSymbol
    /// exists. A multi-selection with no primary symbol is left unchanged.
    /// </summary>
    private void RotateSelected()
    {
        if (_viewModel?.SelectedSymbol != null)
        {
            _viewModel.RotateSelectedCommand.Execute(90.0);
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Counts the pins that have a wire on either end and passes that count, the pin count and the
    /// current connector id to the dialog. Nothing changes if the dialog is cancelled or returns no
    /// connector. The undo snapshot is taken only after the user confirms.
    /// </summary>
    private void ChangeConnectorForSymbol(SymbolInstance symbol)
    {
        if (_viewModel == null) return;

        // Count connected pins
        int connectedCount = symbol.Pins.Count(p =>
            _viewModel.Wires.Any(w => w.FromPinId == p.Id || w.ToPinId == p.Id));

        var dialog = new ChangeConnectorDialog(symbol.Pins.Count, symbol.ConnectorId, connectedCount)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true || dialog.SelectedConnector == null) return;

        var connector = dialog.SelectedConnector;
        // A null pin configuration is treated as empty. In that case the pin loop does nothing,
        // but the connector id, value and manufacturer are still updated.
        var pinConfig = connector.PinConfiguration ?? new List<ConnectorPin>();

        _viewModel.SaveUndoState();

        // Update symbol properties
        symbol.ConnectorId = connector.Id;
        // A null part number or manufacturer becomes an empty string.
        symbol.Value = connector.PartNumber ?? "";
        symbol.Manufacturer = connector.Manufacturer ?? "";

        // Update pin properties from connector
        int pinCount = Math.Min(pinConfig.Count, symbol.Pins.Count);
        for (int i = 0; i < pinCount; i++)
        {
            var cp = pinConfig[i];
            var pin = symbol.Pins[i];
            // An empty number or name leaves the existing value, but the electrical type is
            // overwritten for every paired pin.
            if (!string.IsNullOrEmpty(cp.Number)) pin.Number = cp.Number;
            if (!string.IsNullOrEmpty(cp.Name)) pin.Name = cp.Name;
            pin.ElectricalType = MapConnectorPinTypeLocal(cp.Type);
        }

        RefreshCanvas();
    }

    /// <summary>
    /// Only Power and Ground map to their own types; every other connector pin type becomes
    /// Passive.
    /// </summary>
    private static PinElectricalType MapConnectorPinTypeLocal(ConnectorPinType type) => type switch
    {
        ConnectorPinType.Power => PinElectricalType.Power,
        ConnectorPinType.Ground => PinElectricalType.Ground,
        _ => PinElectricalType.Passive
    };

    /// <summary>
    /// Returns null when the symbol has no connector id or the id is not in the connector library.
    /// Otherwise it builds a Hide toggle, one entry per available view, and a Scale submenu.
    /// </summary>
    private MenuItem? BuildConnectorImageSubmenu(SymbolInstance symbol)
    {
        if (!symbol.ConnectorId.HasValue) return null;
        var connector = Services.ConnectorLibraryService.Instance.Connectors.FirstOrDefault(c => c.Id == symbol.ConnectorId);
        if (connector == null) return null;

        var imgMenu = new MenuItem { Header = "Connector Image" };
        // Hide is checked when the image is not shown, and clicking it flips ShowConnectorImage.
        var hideItem = new MenuItem { Header = "Hide", IsCheckable = true, IsChecked = !symbol.ShowConnectorImage };
        hideItem.Click += (_, _) => { _viewModel?.SaveUndoState(); symbol.ShowConnectorImage = !symbol.ShowConnectorImage; RefreshCanvas(); };
        imgMenu.Items.Add(hideItem);
        imgMenu.Items.Add(new Separator());

        // One checkable entry per view the connector has a picture for; picking it shows that view.
        void AddImageMenuItem(string name, ConnectorViewType viewType, byte[]? data)
        {
            // An entry is checked only while the image is shown and this view is the current one.
            // It is disabled when the view's data is null or zero-length.
            var item = new MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = symbol.ShowConnectorImage && symbol.ConnectorImageViewType == viewType,
                IsEnabled = data is { Length: > 0 }
            };
            item.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                symbol.ConnectorImageViewType = viewType;
                symbol.ShowConnectorImage = true;
                RefreshCanvas();
            };
            imgMenu.Items.Add(item);
        }

        foreach (var viewType in connector.GetAvailableImageViews())
        {
            string name = Connector.ViewDisplayName(viewType);
            var imgType = viewType;
            AddImageMenuItem(name, imgType, connector.GetViewImageData(imgType));
        }

        imgMenu.Items.Add(new Separator());

        // Scale submenu
        var scaleMenu = new MenuItem { Header = "Scale" };
        foreach (var (label, scale) in new[] { ("50%", 0.5), ("75%", 0.75), ("100%", 1.0), ("125%", 1.25), ("150%", 1.5), ("200%", 2.0), ("300%", 3.0) })
        {
            // The 0.01 tolerance lets a stored scale such as 1.004 still check the 100% entry.
            var mi = new MenuItem { Header = label, IsCheckable = true, IsChecked = Math.Abs(symbol.ConnectorImageScale - scale) < 0.01 };
            double capturedScale = scale;
            mi.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                symbol.ConnectorImageScale = capturedScale;
                RefreshCanvas();
            };
            scaleMenu.Items.Add(mi);
        }
        scaleMenu.Items.Add(new Separator());
        // The header shows the current scale as a whole percentage; for example, 1.25 is shown as
        // 125%.
        var customScaleItem = new MenuItem { Header = $"Custom… (currently {symbol.ConnectorImageScale * 100:F0}%)" };
        customScaleItem.Click += (_, _) =>
        {
            // Prompt for a custom scale percentage
            var input = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter scale percentage (10-500):",
                "Connector Image Scale",
                (symbol.ConnectorImageScale * 100).ToString("F0"));
            // Text that is empty, unparsable or outside 10 to 500 is ignored, and no undo snapshot
            // is taken. An entry of 80 stores a scale of 0.8.
            if (double.TryParse(input, out double pct) && pct >= 10 && pct <= 500)
            {
                _viewModel?.SaveUndoState();
                symbol.ConnectorImageScale = pct / 100.0;
                RefreshCanvas();
            }
        };
        scaleMenu.Items.Add(customScaleItem);
        imgMenu.Items.Add(scaleMenu);

        return imgMenu;
    }

    /// <summary>
    /// Returns null for fewer than two targets. Each entry passes its mode string and the captured
    /// target list to AlignConnectorImages when clicked.
    /// </summary>
    private MenuItem? BuildAlignConnectorImagesMenu(List<SymbolInstance> targets)
    {
        if (targets.Count < 2) return null;

        var alignMenu = new MenuItem { Header = $"Align Connector Images ({targets.Count})" };
        var modes = new[] { ("Align Left", "Left"), ("Align Right", "Right"), ("Align Top", "Top"),
                            ("Align Bottom", "Bottom"), ("Center Column", "CenterH"), ("Center Row", "CenterV") };

        foreach (var (label, mode) in modes)
        {
            var capturedMode = mode;
            var item = new MenuItem { Header = label };
            item.Click += (_, _) =>
            {
                _viewModel?.SaveUndoState();
                AlignConnectorImages(targets, capturedMode);
                RefreshCanvas();
            };
            alignMenu.Items.Add(item);
        }

        return alignMenu;
    }

    /// <summary>
    /// The align targets are the selected connector-image symbols that still exist and show their
    /// image. The clicked symbol is added when it shows its image and is not already in the list.
    /// </summary>
    public ContextMenu CreateConnectorImageContextMenu(SymbolInstance symbol)
    {
        var contextMenu = new ContextMenu();

        // Align submenu targets the selected connector images plus the clicked one; omitted for fewer than two
        var alignTargets = new List<SymbolInstance>();
        if (_viewModel != null)
        {
            foreach (var id in _selectedConnectorImageSymbolIds)
            {
                var s = _viewModel.Symbols.FirstOrDefault(x => x.Id == id);
                if (s != null && s.ShowConnectorImage) alignTargets.Add(s);
            }
        }
        if (!alignTargets.Any(t => t.Id == symbol.Id) && symbol.ShowConnectorImage)
            alignTargets.Add(symbol);
        var alignMenu = BuildAlignConnectorImagesMenu(alignTargets);
        if (alignMenu != null)
        {
            contextMenu.Items.Add(alignMenu);
            contextMenu.Items.Add(new Separator());
        }

        var imgMenu = BuildConnectorImageSubmenu(symbol);
        if (imgMenu != null)
        {
            // Move items from the submenu into the context menu top-level
            var items = imgMenu.Items.Cast<object>().ToList();
            // A WPF item can belong to only one ItemsControl, so the items are detached from the
            // submenu before being re-added at the top level.
            imgMenu.Items.Clear(); // Remove from submenu parent
            foreach (var item in items)
                contextMenu.Items.Add(item);
        }

        return contextMenu;
    }

    /// <summary>
    /// Returns the symbols a right-click on <paramref name="clicked"/> applies to: the full
    /// current multi-selection if one exists, otherwise just the right-clicked symbol.
    /// </summary>
    private List<SymbolInstance> GetContextTargets(SymbolInstance clicked)
    {
        var targets = new List<SymbolInstance>();
        if (_viewModel != null)
        {
            foreach (var id in _viewModel.SelectedSymbolIds)
            {
                var s = _viewModel.Symbols.FirstOrDefault(x => x.Id == id);
                if (s != null) targets.Add(s);
            }
        }
        // When the clicked symbol is not in the selection, it is appended after the selected ones,
        // so the list is never empty. Selected ids with no matching symbol are skipped.
        if (!targets.Any(t => t.Id == clicked.Id)) targets.Add(clicked);
        return targets;
    }

    /// <summary>
    /// Hit-tests everything under the point and selects the item after the first selected hit. It
    /// returns false when there is no view model or nothing is hit.
    /// </summary>
    private bool CycleSelectionAt(Point2D point)
    {
        if (_viewModel == null) return false;
        var hits = _viewModel.HitTestAll(point);
        if (hits.Count == 0) return false;

        int selectedIndex = -1;
        for (int i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            // Symbols and wires count as selected through either the primary property or the id
            // set. Annotations and images count only through their id sets, and any other hit type
            // never counts.
            bool isSelected = hit switch
            {
                SymbolInstance s => _viewModel.SelectedSymbol?.Id == s.Id || _viewModel.SelectedSymbolIds.Contains(s.Id),
                WireConnection w => _viewModel.SelectedWire?.Id == w.Id || _viewModel.SelectedWireIds.Contains(w.Id),
                TextAnnotation a => _viewModel.SelectedAnnotationIds.Contains(a.Id),
                SchematicImage img => _viewModel.SelectedImageIds.Contains(img.Id),
                _ => false
            };
            if (isSelected) { selectedIndex = i; break; }
        }

        // When nothing in the hit list is selected, selectedIndex stays -1 and the pick is index 0.
        // Otherwise it is the next hit after the first selected one, wrapping around: with 3 hits
        // and index 2 selected, (2 + 1) % 3 picks index 0.
        var next = hits[(selectedIndex + 1) % hits.Count];
        // Selections are cleared first, so cycling leaves a single item selected. If the next hit
        // is of an unlisted type, the switch adds nothing and the selection stays empty.
        _viewModel.ClearAllSelections();

        switch (next)
        {
            case SymbolInstance sSym:
                _viewModel.SelectedSymbolIds.Add(sSym.Id); _viewModel.SelectedSymbol = sSym; break;
            case WireConnection sWire:
                _viewModel.SelectedWireIds.Add(sWire.Id); _viewModel.SelectedWire = sWire; break;
            case TextAnnotation sAnn:
                _viewModel.SelectedAnnotationIds.Add(sAnn.Id); break;
            case SchematicImage sImg:
                _viewModel.SelectedImageIds.Add(sImg.Id); break;
        }

        RefreshCanvas();
        return true;
    }

    /// <summary>
    /// Clears all selections, then adds the id of every symbol, wire, annotation, image and
    /// dimension. Images are read from _viewModel.Data rather than from GetSchematicData. The
    /// method sets no primary SelectedSymbol or SelectedWire.
    /// </summary>
    public void SelectAll()
    {
        if (_viewModel == null) return;
        _viewModel.ClearAllSelections();
        foreach (var sym in _viewModel.Symbols)
            _viewModel.SelectedSymbolIds.Add(sym.Id);
        foreach (var wire in _viewModel.Wires)
            _viewModel.SelectedWireIds.Add(wire.Id);
        foreach (var ann in _viewModel.Annotations)
            _viewModel.SelectedAnnotationIds.Add(ann.Id);
        foreach (var img in _viewModel.Data.Images)
            _viewModel.SelectedImageIds.Add(img.Id);
        foreach (var dim in _viewModel.Dimensions)
            _viewModel.SelectedDimensionIds.Add(dim.Id);
        RefreshCanvas();
    }
}
