/*
 * Adds the alignment and distribution context-menu entries, Shift-drag snapping for component
 * labels and text annotations, tool switching, zoom and visibility settings, and the step that
 * brings placed connector symbols back in line with the connector library. A drag snap builds the
 * dragged rectangle and gets candidate targets from SnapTargets, which caches its list in
 * _dragSnapTargets under an owner key. SnapToNeighbours then picks the closest X and Y match.
 * DrawAlignmentGuides draws the dashed lines tagged AlignGuideTag, which ClearAlignmentGuides
 * later removes. For connectors, each distinct symbol is resolved to a library part, its project
 * copy and fields are synced, and its pins are rebuilt and merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class SchematicCanvas : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Returns false and leaves the menu untouched when fewer than two items are alignable.
    /// Otherwise it adds the Align submenu, adds Distribute only from three items up, and ends with
    /// a separator so the caller's later items stand apart.
    /// </summary>
    private bool AppendAlignmentMenuItems(ContextMenu menu)
    {
        // Local helper that wraps an action in a MenuItem whose Click runs it, so each entry below
        // is one line.
        MenuItem Item(string header, Action run)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (s, e) => run();
            return mi;
        }

        // This one count drives both thresholds and appears in both submenu headers.
        var selectedCount = GetAlignableItems().Count;
        if (selectedCount < 2) return false;

        var align = new MenuItem { Header = $"Align ({selectedCount} selected)" };
        align.Items.Add(Item("Align Left", AlignSelectedLeft));
        align.Items.Add(Item("Align Right", AlignSelectedRight));
        align.Items.Add(Item("Align Top", AlignSelectedTop));
        align.Items.Add(Item("Align Bottom", AlignSelectedBottom));
        align.Items.Add(new Separator());
        align.Items.Add(Item("Center Horizontally", AlignSelectedHorizontalCenter));
        align.Items.Add(Item("Center Vertically", AlignSelectedVerticalCenter));
        menu.Items.Add(align);

        if (selectedCount >= 3)
        {
            var distribute = new MenuItem { Header = $"Distribute ({selectedCount} selected)" };
            distribute.Items.Add(Item("Distribute Horizontally", DistributeSelectedHorizontally));
            distribute.Items.Add(Item("Distribute Vertically", DistributeSelectedVertically));
            menu.Items.Add(distribute);
        }

        // The separator is added only on the true path, right after the alignment entries.
        menu.Items.Add(new Separator());
        return true;
    }

    /// <summary>
    /// Snap tolerance in schematic units: about 8 screen pixels at the
    /// current zoom, clamped.
    /// </summary>
    private double TextSnapTolerance
    {
        get
        {
            // A NaN or non-positive zoom is treated as 1, so the division below never yields
            // infinity or NaN.
            double zoom = double.IsNaN(_zoom) || _zoom <= 0 ? 1 : _zoom;
            // Aims at about 8 screen pixels. At zoom 2 this gives 4 units. At zoom 0.5 it gives
            // 16, clamped to 10. At zoom 10 it gives 0.8, clamped to 1.5.
            return Math.Clamp(8.0 / zoom, 1.5, 10);
        }
    }

    /// <summary>
    /// Rectangles a dragged object's edges/centres may snap to: every OTHER
    /// component label and text annotation, and every symbol as a zero-size
    /// point (so centrelines line up).
    /// Cached per gesture, keyed on the grabbed object, not rebuilt on every
    /// MouseMove sample.
    /// </summary>
    private List<(Rect rect, bool isPoint)> SnapTargets(
        object owner,
        ICollection<(Guid SymbolId, string Label)> movingLabels,
        ICollection<Guid> movingAnnotations)
    {
        // A cache hit needs an equal owner. Callers pass value tuples that include the drag start,
        // so they compare by content. On a hit the moving sets passed in are ignored.
        if (_dragSnapTargets != null && Equals(_dragSnapTargetsOwner, owner))
            return _dragSnapTargets;

        var targets = new List<(Rect rect, bool isPoint)>();
        if (_viewModel != null)
        {
            // Keyed by symbol id and label type, so a label reached twice while walking the layer
            // is added only once.
            var seen = new HashSet<(Guid, string)>();
            foreach (UIElement child in SymbolLayerChildren())
            {
                // Only FrameworkElements carry the Tag used to recognise labels.
                if (child is not FrameworkElement fe) continue;

                // A label is either tagged directly, or sits inside a Canvas
                // tagged with its SymbolInstance.
                IEnumerable<ComponentLabelTag> labels;
                if (fe.Tag is ComponentLabelTag direct)
                    labels = new[] { direct };
                else if (fe is Canvas banner && banner.Tag is SymbolInstance)
                    labels = banner.Children.OfType<FrameworkElement>()
                        .Select(c => c.Tag).OfType<ComponentLabelTag>();
                else
                    continue;

                // Each symbol/label pair enters the targets once.
                foreach (var label in labels)
                {
                    // The same key both leaves out labels that are moving and dedupes through
                    // seen.
                    var key = (label.Symbol.Id, label.LabelType);
                    if (movingLabels.Contains(key) || !seen.Add(key)) continue;
                    // Labels whose bounds come back null add no target.
                    var r = ComponentLabelBounds(key.Id, key.LabelType);
                    if (r != null) targets.Add((r.Value, false));
                }
            }
            // Annotations in the moving set are left out so a dragged annotation never snaps to
            // itself.
            foreach (var ann in _viewModel.Annotations)
                if (!movingAnnotations.Contains(ann.Id))
                    targets.Add((AnnotationBounds(ann), false));
            // Every symbol is added as a zero-size rect at its Position with isPoint true, with no
            // moving filter.
            foreach (var sym in _viewModel.Symbols)
                targets.Add((new Rect(sym.Position.X, sym.Position.Y, 0, 0), true));
        }
        // Stored even when _viewModel is null, as an empty list. Later calls with the same owner
        // then get no targets.
        _dragSnapTargets = targets;
        _dragSnapTargetsOwner = owner;
        return targets;
    }

    /// <summary>
    /// Nudges a rect so its edges/centres line up with the nearest target
    /// within tolerance; `guide*` carries the line to draw back (in canvas
    /// coords) for the guide overlay.
    /// </summary>
    private (Vector nudge, double? guideX, double? guideY) SnapToNeighbours(
        Rect rect, List<(Rect rect, bool isPoint)> targets)
    {
        // Both best distances start at the tolerance, so only a candidate strictly closer than tol
        // can win. On a tie the earlier candidate is kept.
        double tol = TextSnapTolerance;
        double? guideX, guideY;
        double bestX = tol, bestY = tol, nudgeX = 0, nudgeY = 0;

        // Keeps the single closest X match across all comparisons. The nudge is the signed offset
        // from mine to theirs. Example: Left 100, target Left 103, tol 4 gives d 3, nudgeX 3 and
        // guideX 103.
        void TryX(double mine, double theirs)
        {
            double d = Math.Abs(theirs - mine);
            if (d < bestX) { bestX = d; nudgeX = theirs - mine; guideX = theirs; }
        }
        void TryY(double mine, double theirs)
        {
            double d = Math.Abs(theirs - mine);
            if (d < bestY) { bestY = d; nudgeY = theirs - mine; guideY = theirs; }
        }
        // Must be assigned before the local functions run. A null that survives the loop means no
        // snap on that axis.
        guideX = guideY = null;

        // The X and Y axes are judged separately, so a drag can snap on one axis only.
        foreach (var t in targets)
        {
            // Centres align with ANY target (a symbol is a zero-size point).
            TryX(rect.Left + rect.Width / 2, t.rect.Left + t.rect.Width / 2);
            TryY(rect.Top + rect.Height / 2, t.rect.Top + t.rect.Height / 2);
            // Edges align only with other edges — not with a symbol's origin.
            if (!t.isPoint)
            {
                TryX(rect.Left, t.rect.Left);
                TryX(rect.Right, t.rect.Right);
                TryY(rect.Top, t.rect.Top);
                TryY(rect.Bottom, t.rect.Bottom);
            }
        }
        // An axis with no match within tolerance gets a zero nudge and a null guide.
        return (new Vector(nudgeX, nudgeY), guideX, guideY);
    }

    /// <summary>
    /// The component-label drag's snap: shift the view-space delta so the
    /// moved label's edges/centres find its neighbours, in both X and Y.
    /// </summary>
    private Vector LabelDragSnap(Vector moved)
    {
        // Snapping needs Shift held plus a recorded start rect and symbol. Otherwise any guides
        // left from an earlier sample are cleared.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0
            || _labelSnapStartRect == null || _dragLabelSymbol == null)
        {
            ClearAlignmentGuides();
            return default;
        }

        var key = (_dragLabelSymbol.Id, _draggedLabelType);
        // When the dragged label is in the selection, the whole selection is left out of the
        // targets. Otherwise only the label itself is.
        ICollection<(Guid, string)> moving = _selectedComponentLabels.Contains(key) ? _selectedComponentLabels : new[] { key };
        // Rect is a struct, so Offset changes this local copy and not the stored start rect.
        var rect = _labelSnapStartRect.Value;
        rect.Offset(moved);

        // The owner key pairs the label with _labelDragStart, so a drag from a new start builds a
        // fresh target list.
        var (nudge, gx, gy) = SnapToNeighbours(rect,
            SnapTargets((key, _labelDragStart), moving, Array.Empty<Guid>()));
        DrawAlignmentGuides(gx, gy);
        return nudge;
    }

    /// <summary>
    /// The text-annotation drag's snap, including a multi-selection drag where
    /// several labels move together and every one of them is in motion.
    /// </summary>
    private Vector AnnotationDragSnap(TextAnnotation grabbed, double x, double y, ICollection<Guid> moving)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            ClearAlignmentGuides();
            return default;
        }

        // A negative size is clamped to 0, because a WPF Rect cannot be built with a negative
        // width or height.
        var rect = new Rect(x, y, Math.Max(0, grabbed.Size.Width), Math.Max(0, grabbed.Size.Height));
        // No component labels are left out here. An empty moving set falls back to leaving out
        // only the grabbed annotation.
        var targets = SnapTargets((grabbed.Id, _annotationDragStart),
            Array.Empty<(Guid, string)>(),
            moving.Count > 0 ? moving : new[] { grabbed.Id });
        var (nudge, gx, gy) = SnapToNeighbours(rect, targets);
        DrawAlignmentGuides(gx, gy);
        return nudge;
    }

    private void ClearAlignmentGuides()
    {
        // Walks backwards so each RemoveAt does not shift the indices still to be visited.
        for (int i = InteractionLayer.Children.Count - 1; i >= 0; i--)
            if (InteractionLayer.Children[i] is FrameworkElement fe && fe.Tag as string == AlignGuideTag)
                InteractionLayer.Children.RemoveAt(i);
    }

    /// <summary>
    /// Dashed guide lines across the canvas at whatever the drag is snapped
    /// to, with a pen that stays one pixel wide at every zoom.
    /// </summary>
    private void DrawAlignmentGuides(double? x, double? y)
    {
        // Clearing first leaves at most one vertical and one horizontal guide on the layer.
        ClearAlignmentGuides();
        if (x == null && y == null) return;

        var brush = GetCachedBrush(91, 155, 213);
        double zoom = double.IsNaN(_zoom) || _zoom <= 0 ? 1 : _zoom;
        // Dividing by zoom keeps the stroke one screen pixel wide. At zoom 4 the thickness is 0.25
        // units.
        double pen = 1.0 / zoom;
        // When the canvas size is NaN (not set), the guides reach 10000 units instead.
        double extentX = double.IsNaN(DrawingCanvas.Width) ? 10000 : DrawingCanvas.Width;
        double extentY = double.IsNaN(DrawingCanvas.Height) ? 10000 : DrawingCanvas.Height;

        if (x != null)
        {
            InteractionLayer.Children.Add(new Line
            {
                X1 = x.Value, Y1 = 0, X2 = x.Value, Y2 = extentY,
                Stroke = brush, StrokeThickness = pen,
                StrokeDashArray = [5, 4], IsHitTestVisible = false, Tag = AlignGuideTag
            });
        }
        if (y != null)
        {
            InteractionLayer.Children.Add(new Line
            {
                X1 = 0, Y1 = y.Value, X2 = extentX, Y2 = y.Value,
                Stroke = brush, StrokeThickness = pen,
                StrokeDashArray = [5, 4], IsHitTestVisible = false, Tag = AlignGuideTag
            });
        }
    }

    public double ConnectorPlacementRotation => _connectorPlacementRotation;

    /// <summary>
    /// Put the canvas into connector-placement mode: a left-click drops
    /// an instance of this library connector.
    /// </summary>
    public void EnterConnectorPlacementMode(Connector connector)
    {
        // Entering this mode resets the rotation to 0 and clears any preview position left from an
        // earlier placement.
        _connectorPlacementMode = connector;
        _connectorPlacementRotation = 0.0;
        _connectorPlacementPreviewPos = null;
        _currentTool = "Select"; // clicks go through the connector branch, not the symbol tool
        Cursor = System.Windows.Input.Cursors.Cross;
        ShowToolIndicator("Placing " + connector.PartNumber + " — click to place, arrow keys to rotate, Esc to cancel");
        // Focus is taken so the arrow and Esc keys named in the indicator reach the canvas.
        Focus();
    }

    public void SetTool(string tool)
    {
        // This call may replace tool through ref. Everything below uses the adjusted value.
        RefuseToolForReleaseLock(ref tool);

        // "Image" opens the picker rather than switching the click behaviour.
        if (tool == "Image")
        {
            ImageLibraryRequested?.Invoke(this, EventArgs.Empty);
            tool = "Select";
        }

        // Stored before the teardown blocks below, each of which drops state owned by a tool being
        // left.
        _currentTool = tool;

        if (tool != "Wire" && _isDrawingWire)
            ResetWireDrawingState();

        if (tool != "Symbol" && _placementMode != null)
            ExitPlacementMode();

        if (tool != "Text")
            _pendingTextAnnotation = null;

        if (tool != "Wire")
        {
            // Deselecting the wire tool also drops the pin-hover highlight.
            PinHoverHighlight.Visibility = Visibility.Collapsed;
        }

        if (tool != "Dimension" && _isDrawingDimension)
        {
            _isDrawingDimension = false;
            DimensionPreview.Visibility = Visibility.Collapsed;
        }

        if (tool != "PaintAttributes")
            _stickyPaintMode = false;

        // The StartsWith test keeps a shape in progress alive when switching between the three
        // Shape tools.
        if (!tool.StartsWith("Shape") && _isDrawingShape)
        {
            _isDrawingShape = false;
            RemoveShapePreview();
        }

        // Any tool switch abandons a pending connector placement.
        if (_connectorPlacementMode != null)
        {
            _connectorPlacementMode = null;
            _connectorPlacementPreviewPos = null;
            _connectorPlacementRotation = 0.0;
            HideToolIndicator();
            RefreshCanvas();
        }

        // "Select" and any unlisted name get the arrow cursor. Every other listed tool gets the
        // crosshair.
        Cursor = tool switch
        {
            "Wire" => System.Windows.Input.Cursors.Cross,
            "Text" => System.Windows.Input.Cursors.Cross,
            "Symbol" => System.Windows.Input.Cursors.Cross,
            "Splice" => System.Windows.Input.Cursors.Cross,
            "Dimension" => System.Windows.Input.Cursors.Cross,
            "Image" => System.Windows.Input.Cursors.Cross,
            "NetName" => System.Windows.Input.Cursors.Cross,
            "PaintAttributes" => System.Windows.Input.Cursors.Cross,
            "MarqueeZoom" => System.Windows.Input.Cursors.Cross,
            "ShapeLine" or "ShapeRectangle" or "ShapeEllipse" => System.Windows.Input.Cursors.Cross,
            DeleteTool or RotateTool or DuplicateTool => System.Windows.Input.Cursors.Cross,
            _ => System.Windows.Input.Cursors.Arrow
        };

        if (tool != "Select")
            Focus(); // so Escape works immediately

        switch (tool)
        {
            case "ShapeRectangle": ShowToolIndicator("Rectangle — click two corners; Esc to cancel"); break;
            case "ShapeEllipse": ShowToolIndicator("Ellipse — click two corners; Esc to cancel"); break;
            case "ShapeLine": ShowToolIndicator("Line — click start and end; Esc to cancel"); break;
            case "MarqueeZoom": ShowToolIndicator("Marquee Zoom — drag to zoom in, Shift+drag to zoom out, right-click for the previous view"); break;
            case "NetName": ShowToolIndicator("Net Name — click a wire to assign signal name"); break;
            case "PaintAttributes":
                var tpl = _selectedPaintTemplate?.Name ?? "?";
                ShowToolIndicator($"Paint [{tpl}] — drag across wires to add labels"); break;
            // The Symbol tool hands off to EnterPlacementMode with the view model's selected type.
            // Without a view model it only shows a hint.
            case "Symbol": if (_viewModel != null) EnterPlacementMode(_viewModel.SelectedSymbolType); else ShowToolIndicator("Click on canvas to place symbol"); break;
            case "Dimension": ShowToolIndicator("Dimension — click start point, then end point"); break;
            case DeleteTool: ShowToolIndicator("Delete — click an item to delete it; Esc cancels"); break;
            case RotateTool: ShowToolIndicator("Rotate — click a symbol, text, image or label to turn it 90°; Esc cancels"); break;
            case DuplicateTool: ShowToolIndicator("Duplicate — click an item to copy it; Esc cancels"); break;
            default: HideToolIndicator(); break;
        }

        // Raised last, after the cursor, the teardown and the indicator reflect the new tool.
        OnToolChanged?.Invoke(tool);
    }

    private void ShowToolIndicator(string text)
    {
        ToolModeText.Text = text;
        ToolModeIndicator.Visibility = Visibility.Visible;
    }

    private void HideToolIndicator()
    {
        ToolModeIndicator.Visibility = Visibility.Collapsed;
    }

    public void SetZoom(double zoom)
    {
        // The display rounds to a whole percent, so 1.234 shows as "123%".
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomDisplay.Text = $"{_zoom * 100:F0}%";
    }

    /// <summary>
    /// Set zoom AND pan in one step so the point at schematic coords
    /// (originX, originY) ends up at the top-left of the visible viewport.
    /// </summary>
    public void SetView(double zoom, double originX, double originY)
    {
        SetZoom(zoom);
        // The pan uses the clamped _zoom, not the requested value. Zoom 2 with origin (50, 30)
        // gives a pan of (-100, -60).
        PanTransform.X = -originX * _zoom;
        PanTransform.Y = -originY * _zoom;
    }

    public void ResetView()
    {
        // The current view is recorded before being overwritten with zoom 1 and zero pan.
        PushZoomHistory();
        _zoom = 1.0;
        ZoomTransform.ScaleX = 1.0;
        ZoomTransform.ScaleY = 1.0;
        PanTransform.X = 0;
        PanTransform.Y = 0;
        ZoomDisplay.Text = "100%";
    }

    /// <summary>
    /// Set which schematic adornments are drawn, then redraw.
    /// </summary>
    public void SetSchematicVisibility(bool showGrid, bool showPinNumbers,
        bool showComponentValues, bool showWireLabels, bool showDrawingZones = false)
    {
        // This always redraws, even when nothing changed. Leaving out showDrawingZones turns zones
        // off.
        _showGrid = showGrid;
        _showPinNumbers = showPinNumbers;
        _showComponentValues = showComponentValues;
        _showWireLabels = showWireLabels;
        _showDrawingZones = showDrawingZones;
        RefreshCanvas();
    }
    public bool ShowsPinNumbers => _showPinNumbers;
    public bool ShowsComponentValues => _showComponentValues;
    public bool ShowsWireLabels => _showWireLabels;
    public bool UsesDotGrid => _gridDots;

    public void SetTextVisibility(bool showPinNumbers, bool showComponentValues, bool showWireLabels)
    {
        // The redraw is skipped when all three flags already match.
        if (_showPinNumbers == showPinNumbers
            && _showComponentValues == showComponentValues
            && _showWireLabels == showWireLabels)
            return;
        _showPinNumbers = showPinNumbers;
        _showComponentValues = showComponentValues;
        _showWireLabels = showWireLabels;
        RefreshCanvas();
    }

    public void SetSnapToGrid(bool snap)
    {
        // Only stores the flag; nothing is redrawn.
        _snapToGrid = snap;
    }

    public void SetGridSpacing(double spacing)
    {
        _gridSpacing = spacing;
        // A redraw happens only when the grid is visible.
        if (_showGrid) RefreshCanvas();
    }

    private Connector ResolveLibraryConnector(SymbolInstance symbol)
    {
        // Non-connector symbols never resolve to a library part.
        if (symbol.Type != SymbolType.Connector)
            return null;

        var library = ConnectorLibraryService.Instance.Connectors;
        // A linked id that still exists wins. A stale id falls through to part-number matching.
        if (symbol.ConnectorId is Guid connectorId)
        {
            var linked = library.FirstOrDefault(c => c.Id == connectorId);
            if (linked != null)
                return linked;
        }

        // Value serves as the part number, with the stored "partNumber" property as a fallback
        // when Value is blank. The match is trimmed, case-insensitive and takes the first hit.
        var partNumber = symbol.Value;
        if (string.IsNullOrWhiteSpace(partNumber) &&
            symbol.CustomProperties.TryGetValue("partNumber", out var storedPartNumber))
        {
            partNumber = storedPartNumber;
        }

        return string.IsNullOrWhiteSpace(partNumber)
            ? null
            : library.FirstOrDefault(c =>
                string.Equals(c.PartNumber, partNumber!.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replace the active project's copy of this connector with the current
    /// library definition. True when the project's copy showed a different
    /// image for any view.
    /// </summary>
    private static bool RefreshProjectConnectorCopy(Connector library)
    {
        // With no active project there is nothing to refresh.
        var entries = ProjectImageLibraryService.ActiveProject?.Connectors;
        if (entries == null) return false;
        int index = entries.FindIndex(c => c.Id == library.Id);
        // Nothing is replaced when the part is absent from the project or is already the same
        // instance.
        if (index < 0 || ReferenceEquals(entries[index], library)) return false;

        bool imageChanged = false;
        // Each view's image identity is compared before the replacement, since afterwards both
        // sides are the same object.
        foreach (ConnectorViewType view in Enum.GetValues(typeof(ConnectorViewType)))
            imageChanged |= !Equals(entries[index].ImageIdentity(view), library.ImageIdentity(view));
        entries[index] = library;
        return imageChanged;
    }

    /// <summary>
    /// Reconcile placed connector symbols with the shared part definition;
    /// returns how many of them changed.
    /// </summary>
    private int UpdateConnectorSymbolsFromLibrary(IEnumerable<SymbolInstance> symbols)
    {
        int updated = 0;
        // Symbols sharing an Id are handled once, using the first. The result counts symbols that
        // changed.
        foreach (var symbol in symbols.Where(s => s.Type == SymbolType.Connector).GroupBy(s => s.Id).Select(g => g.First()))
            if (UpdateConnectorSymbolFromLibrary(symbol)) updated++;
        return updated;
    }

    private bool UpdateConnectorSymbolFromLibrary(SymbolInstance symbol)
    {
        var library = ResolveLibraryConnector(symbol);
        if (library == null)
            return false;

        // Refresh the project-owned copy of the library connector first.
        bool imageChanged = RefreshProjectConnectorCopy(library);
        // Relinking by id counts as a change, so callers redraw.
        if (symbol.ConnectorId != library.Id)
        {
            symbol.ConnectorId = library.Id;
            imageChanged = true;
        }

        var partNumber = library.PartNumber ?? string.Empty;
        // Value is overwritten unless it is blank while a "partNumber" property exists. In that
        // case only the property is synced, just below. Example: Value "" with the property
        // present skips this block.
        if ((!string.IsNullOrEmpty(symbol.Value) || !symbol.CustomProperties.ContainsKey("partNumber")) &&
            !string.Equals(symbol.Value, partNumber, StringComparison.Ordinal))
        {
            symbol.Value = partNumber;
            imageChanged = true;
        }
        if (symbol.CustomProperties.ContainsKey("partNumber"))
            imageChanged |= SetConnectorCustomProperty(symbol, "partNumber", partNumber);

        var manufacturer = library.Manufacturer ?? string.Empty;
        if (!string.Equals(symbol.Manufacturer, manufacturer, StringComparison.Ordinal))
        {
            symbol.Manufacturer = manufacturer;
            imageChanged = true;
        }

        // Lay out a scratch symbol to learn whether the library part has a
        // pin diagram; if so the placed symbol adopts its pins and layout.
        var layoutSymbol = new SymbolInstance { Type = SymbolType.Connector, ConnectorId = library.Id };
        // Read before the blocks below, which may add or remove this property.
        bool diagramWasStored = symbol.CustomProperties.ContainsKey("pinDiagramView");
        List<PinInstance> freshPins;
        if (TryApplyPinDiagramLayout(layoutSymbol, library))
        {
            // Placed connector carries a pin diagram: refresh the diagram pins and
            // the pinDiagram* layout.
            freshPins = layoutSymbol.Pins;
            imageChanged |= SetConnectorCustomProperty(symbol, "pinDiagramView", layoutSymbol.CustomProperties["pinDiagramView"]);
            imageChanged |= SetConnectorCustomProperty(symbol, "pinDiagramWidth", layoutSymbol.CustomProperties["pinDiagramWidth"]);
            imageChanged |= SetConnectorCustomProperty(symbol, "pinDiagramHeight", layoutSymbol.CustomProperties["pinDiagramHeight"]);
        }
        else
        {
            freshPins = BuildStandardConnectorPins(library);
            imageChanged |= RemoveConnectorCustomProperty(symbol, "pinDiagramView");
            imageChanged |= RemoveConnectorCustomProperty(symbol, "pinDiagramWidth");
            imageChanged |= RemoveConnectorCustomProperty(symbol, "pinDiagramHeight");
        }
        // Wired pins are reported to Merge through IsConnectorPinReferenced. The last flag is true
        // only when the symbol had no pin diagram before and still has none.
        var updatedPins = ConnectorSymbolPinSync.Merge(symbol.Pins, freshPins,
            pinId => IsConnectorPinReferenced(symbol.Id, pinId), !diagramWasStored && !symbol.CustomProperties.ContainsKey("pinDiagramView"));
        // Pins are swapped only when the merged list differs, so an unchanged symbol keeps its
        // list.
        if (!ConnectorPinsMatch(symbol.Pins, updatedPins)) { symbol.Pins = updatedPins; imageChanged = true; }
        // Drop the cached image content analysis for every view of this part.
        foreach (ConnectorViewType view in Enum.GetValues(typeof(ConnectorViewType)))
            ImageContentAnalyzer.Invalidate($"{library.Id}:{view}");
        // True for any field, link or pin change, not only image changes.
        return imageChanged;
    }

    private static List<PinInstance> BuildStandardConnectorPins(Connector connector)
    {
        // A null configuration is treated as empty.
        var configured = connector.PinConfiguration ?? new List<ConnectorPin>();
        // The pin count comes from the configured pins, then PositionCount, then a default of 4.
        int pinCount = configured.Count > 0 ? configured.Count
            : connector.PositionCount > 0 ? connector.PositionCount : 4;
        // Pins are spaced evenly down the left side, centred on 0. For 3 pins the height is
        // max(40, 80) = 80 and the stride is 20, giving y values -20, 0 and 20 at x -30.
        double diagramHeight = Math.Max(40, (pinCount + 1) * 20);
        var pins = new List<PinInstance>(pinCount);
        for (int i = 0; i < pinCount; i++)
        {
            var configuredPin = i < configured.Count ? configured[i] : null;
            string ordinal = (i + 1).ToString();
            // The name falls back to the pin number, then to the 1-based ordinal. The number falls
            // back to the ordinal.
            string name = configuredPin is { Name.Length: > 0 } ? configuredPin.Name
                : configuredPin is { Number.Length: > 0 } ? configuredPin.Number : ordinal;
            string number = configuredPin is { Number.Length: > 0 } ? configuredPin.Number : ordinal;
            double stride = diagramHeight / (pinCount + 1);
            pins.Add(new PinInstance
            {
                Name = name,
                Number = number,
                Position = new Point2D(-30, -diagramHeight / 2 + stride * (i + 1)),
                Orientation = PinOrientation.Left,
                ElectricalType = configuredPin == null ? PinElectricalType.Passive : MapLibraryPinElectricalType(configuredPin.Type)
            });
        }
        return pins;
    }

    /// <summary>True when any wire ends on this pin of this symbol.</summary>
    private bool IsConnectorPinReferenced(Guid symbolId, Guid pinId)
    {
        // The view model is copied into a local. With no view model, no pin counts as referenced.
        var vm = _viewModel;
        return vm != null && vm.Wires.Any(w =>
            (w.FromSymbolId == symbolId && w.FromPinId == pinId) ||
            (w.ToSymbolId == symbolId && w.ToPinId == pinId));
    }
}
