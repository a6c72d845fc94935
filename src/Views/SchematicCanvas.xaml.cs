/*
 * Aligns and evenly distributes the current selection on the schematic: symbols, component labels,
 * text annotations, connector images and placed images. It also declares the control's interaction
 * state for drags, resizes, placement, wire drawing, painting and zoom. GetAlignableItems turns
 * each selected item into a pair of a bounds rectangle and a move action, so AlignSelection and
 * DistributeSelection work on one uniform list without knowing item kinds. Label and
 * connector-image bounds are read from the drawn visuals through ComponentLabelVisuals and
 * DrawnBounds. Both layout commands save one undo state before moving anything and call
 * RefreshCanvas afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class SchematicCanvas : UserControl
{
    private const string AlignGuideTag = "alignGuide";

    private List<(System.Windows.Rect Bounds, bool Occupied)>? _dragSnapTargets;
    private object? _dragSnapTargetsOwner;
    private System.Windows.Rect? _labelSnapStartRect;

    // Twisted-pair manual label drag
    private bool _isDraggingTwistedPairLabel;
    private TwistedPairGroup? _dragTwistedPairGroup;
    private Point _twistedPairLabelDragStart;
    private Point2D _twistedPairLabelOriginalOffset;

    private bool _twistedPairPickMode;
    private WireConnection? _twistedPairSourceWire;
    public const string DeleteTool = "Delete";
    public const string RotateTool = "Rotate";
    public const string DuplicateTool = "Duplicate";
    public const double DuplicateOffset = 30.0;

    // Image file-open filter
    private const string SchematicImageFileFilter =
        "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files (*.*)|*.*";

    private EdgeAutoScroller? _edgeScroller;
    private bool _paintArmedByKey;
    private bool _backgroundMenuAttached;
    private bool _pinStubInserted;
    private bool _pinStubAtStart;
    private Point2D _pinStubOriginalWp1;
    private Point2D _pinStubOriginalWp2;
    private bool _releaseLocked;
    private bool _releaseMenuGuardAttached;
    private SchematicViewModel? _viewModel;
    private bool _isPanning;
    private Point _lastMousePosition;
    private Point _panStart;

    // Zoom constraints
    private const double MinZoom = 0.1;
    private const double MaxZoom = 10.0;
    private bool _gridDots;
    private bool _showDrawingZones;
    private ColorCodeStandard _colorCodeStandard;

    private bool _isDrawingWire;
    private Guid? _wireStartSymbolId;
    private Guid? _wireStartPinId;
    private bool _segmentDirectionLocked;
    private bool _wireAxisFloating;
    private Guid? _hoveredWireForSplice;
    private int? _hoveredWireSegmentIndex;

    private bool _isSelecting;
    private Point _selectionStart;

    private bool _isDragging;
    private bool _symbolDragEngaged;
    private int _lastDragMoveTick;
    private bool _suppressNextRightUp;
    private bool _connectorImageDragUndoPending;
    private bool _pendingLabelSelectionClear;
    private Point _dragStart;
    private FrameworkElement? _dragTarget;
    private SymbolInstance? _dragSymbol;
    private Point2D _dragOriginalPosition;

    private bool _isDraggingAnnotation;
    private TextAnnotation? _dragAnnotation;
    private Point _annotationDragStart;
    private Point2D _annotationOriginalPosition;

    private bool _isResizingAnnotation;
    private TextAnnotation? _resizeAnnotation;
    private ResizeHandle _activeResizeHandle = ResizeHandle.None;
    private Point _resizeStart;
    private Size2D _resizeOriginalSize;
    private Point2D _resizeOriginalPosition;

    // Image placement / drag fields
    private byte[]? _pendingImageData;
    private Guid? _selectedImageId;

    private bool _isDraggingImage;
    private SchematicImage? _dragImage;
    private Point _imageDragStart;
    private Point2D _imageOriginalPosition;
    private FrameworkElement? _dragImageElement;
    private System.Collections.Generic.List<FrameworkElement>? _dragImageExtras;
    private Point _lastImageDragPos;

    private bool _isResizingImage;
    private SchematicImage? _resizeImage;
    private ResizeHandle _imageResizeHandle = ResizeHandle.None;
    private Point _imageResizeStart;
    private Size2D _imageResizeOriginalSize;
    private Point2D _imageResizeOriginalPosition;

    // Connector image resize fields
    private bool _isResizingConnectorImage;
    private SymbolInstance? _resizeConnectorSymbol;
    private double _connectorImageOriginalScale;
    private double _connectorImageInitialDistance = -1;
    private Image? _resizeConnectorImageElement;
    private FrameworkElement? _resizeConnectorImageHighlight;
    private double _resizeConnectorOriginalImageW;
    private double _resizeConnectorOriginalImageH;

    // Component label drag fields
    private bool _isDraggingComponentLabel;
    private SymbolInstance? _dragLabelSymbol;
    private Point _labelDragStart;
    private Point2D _labelOriginalOffset;
    private bool _labelDragMovedPastThreshold;
    private bool _labelDragUndoPending;
    private const double LabelDragThreshold = 3.0;

    // Per-pin pin label drag fields
    private bool _isDraggingPinLabel;
    private SymbolInstance? _dragPinLabelSymbol;
    private PinInstance? _dragPinLabel;
    private FrameworkElement? _dragPinLabelElement;
    private Point _pinLabelDragStart;
    private Point2D _pinLabelOriginalOffset;
    private Point _pinLabelElementBase;
    private bool _pinLabelDragMovedPastThreshold;

    // Placement mode fields
    private SymbolType? _placementMode;
    private double _placementRotation;
    private Point? _placementPreviewPosition;

    private TextAnnotation? _pendingTextAnnotation;

    private bool _isDraggingConnectorImage;
    private Guid? _selectedConnectorImageSymbolIdValue;
    private Guid? _notifiedConnectorImageSymbolId;
    private bool _connectorImageSelectionNoticePending;

    // Connector image drag fields
    private SymbolInstance? _connectorImageDragSymbol;
    private Point _connectorImageDragStart;
    private FrameworkElement? _dragConnectorImageElement;
    private FrameworkElement? _dragConnectorImageHighlight;
    private Point _lastConnectorImageDragPos;
    private Point2D _connectorImageOriginalOffset;

    // Connector placement fields
    private Connector? _connectorPlacementMode;
    private double _connectorPlacementRotation;
    private Point? _connectorPlacementPreviewPos;

    // Placement alignment guide
    private double? _placementAlignGuideX;
    private double? _placementAlignGuideY;

    // Marquee zoom state
    private bool _isMarqueeZooming;
    private Point _marqueeZoomStart;

    // Paint tool drag state
    private bool _isPaintDragging;
    private bool _isVerticalConstraint;
    private double _verticalConstraintX;
    private bool _isHorizontalConstraint;
    private double _horizontalConstraintY;
    private WireAttributeTemplate? _selectedPaintTemplate;
    private bool _stickyPaintMode;

    // Wire segment / waypoint drag state
    private bool _isDraggingWireSegment;
    private WireConnection? _dragWire;
    private Point _wireSegmentDragStart;
    private Point2D _wireSegmentOriginalWp1;
    private Point2D _wireSegmentOriginalWp2;
    private bool _isDraggingWaypoint;
    private Point2D _waypointOriginalPosition;
    private bool _wireDragUndoPending;

    // Wire label drag state
    private bool _isDraggingWireLabel;
    private WireConnection? _dragWireLabelWire;
    private WireLabel? _dragWireLabel;
    private Point _wireLabelDragStart;
    private Point2D _wireLabelOriginalOffset;
    private FrameworkElement? _dragWireLabelElement;
    private FrameworkElement? _dragWireLabelHighlight;

    private bool _isDraggingAutoWireLabel;
    private WireConnection? _dragAutoWireLabelWire;
    private Point _autoWireLabelDragStart;
    private Point2D _autoWireLabelOriginalOffset;
    private FrameworkElement? _dragAutoWireLabelElement;

    private bool _isDraggingAttrLabel;
    private WireConnection? _dragAttrLabelWire;
    private Point _attrLabelDragStart;
    private Point2D _attrLabelOriginalOffset;
    private FrameworkElement? _dragAttrLabelElement;

    // Dimension and shape drawing / drag state
    private bool _isDrawingDimension;
    private bool _isDrawingShape;
    private Point _shapeStartPoint;
    private FrameworkElement? _shapePreviewEl;
    private bool _isDraggingShape;
    private ShapeAnnotation? _dragShape;
    private FrameworkElement? _dragShapeVisual;
    private Point _shapeDragStart;
    private Point2D _shapeOrigStart;
    private Point2D _shapeOrigEnd;
    private Point _dimensionStartPoint;
    private bool _isDraggingDimension;
    private DimensionAnnotation? _dragDimension;
    private Point _dimensionDragStart;
    private Point2D _dimensionOriginalStart;
    private Point2D _dimensionOriginalEnd;
    private FrameworkElement? _dragDimensionElement;
    private Point _lastDimensionDragPos;

    private const int DragRefreshIntervalMs = 32;

    // Cached ring terminal and earth ground lug images
    private static BitmapImage? _ringTerminalImage;
    /// <summary>
    /// Static, like the field above it, so both bitmaps are shared by every SchematicCanvas
    /// instance rather than held per control.
    /// </summary>
    private static BitmapImage? _earthGroundLugImage;

    private const int MaxZoomHistory = 10;
    private bool _sizeChangedAttached;
    private SchematicData? _drawnData;

    private bool _shownUnchanged;

    /// <summary>
    /// Lazily yields every drawn visual belonging to the given symbol's label of the given kind. A
    /// label can be a direct child of the symbol layer or nested one level inside a freeform
    /// pin-block Canvas, so callers may get several elements for one label.
    /// </summary>
    private IEnumerable<FrameworkElement> ComponentLabelVisuals(Guid symbolId, string kind)
    {
        foreach (UIElement child in SymbolLayerChildren())
        {
            // Only FrameworkElements carry a Tag, so other UIElements cannot be labels and are
            // passed over.
            if (child is not FrameworkElement fe) continue;

            // Auto-placed parameter labels carry ComponentLabelTag.
            if (fe.Tag is ComponentLabelTag cltag)
            {
                if (cltag.Symbol.Id == symbolId && cltag.LabelType == kind)
                    yield return fe;
                // An element tagged as a label is never also searched as a pin-block box, even if
                // it happens to be a Canvas.
                continue;
            }

            // Freeform pin blocks are the outer parameter box's Canvas tagged with
            // its SymbolInstance; their pin labels carry ComponentLabelTag.
            if (fe is Canvas canvas && canvas.Tag is SymbolInstance boxSym && boxSym.Id == symbolId)
            {
                // Only the box's direct children are scanned; labels nested deeper inside it are
                // not found.
                foreach (object obj in canvas.Children)
                {
                    if (obj is not FrameworkElement child2) continue;
                    if (child2.Tag is ComponentLabelTag cltag2 && cltag2.Symbol.Id == symbolId && cltag2.LabelType == kind)
                        yield return child2;
                }
            }
        }
    }

    // The bounds drawn for a visual, in DrawingCanvas coordinates. Uses the
    // render size, falling back to a fresh measure when the element has not
    // been rendered yet.
    private System.Windows.Rect? DrawnBounds(FrameworkElement fe)
    {
        var size = fe.RenderSize;
        // A zero width or height is treated as "not rendered yet", and the element is measured
        // with unlimited space to get a usable size.
        if (size.Width <= 0 || size.Height <= 0)
        {
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            size = fe.DesiredSize;
        }
        // The element is dropped only when both sides are still zero. A zero-width but
        // positive-height element still yields a flat rect whose edges can take part in alignment.
        if (size.Width <= 0 && size.Height <= 0)
            return null;
        try
        {
            // TransformToAncestor throws InvalidOperationException when DrawingCanvas is not an
            // ancestor of the element, for example a visual no longer in the tree. Such visuals
            // report no bounds instead of failing the whole alignment.
            return fe.TransformToAncestor(DrawingCanvas).TransformBounds(new System.Windows.Rect(size));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unions the drawn bounds of all pieces of one label, so a label split across several elements
    /// aligns as one block. It stays null when no piece could be measured, and GetAlignableItems
    /// then leaves that label out.
    /// </summary>
    private System.Windows.Rect? ComponentLabelBounds(Guid symbolId, string kind)
    {
        System.Windows.Rect? bounds = null;
        foreach (var visual in ComponentLabelVisuals(symbolId, kind))
        {
            if (DrawnBounds(visual) is System.Windows.Rect r)
                bounds = bounds.HasValue ? System.Windows.Rect.Union(bounds.Value, r) : r;
        }
        return bounds;
    }

    /// <summary>
    /// Prefers the rendered Border's bounds, which reflect the text as actually laid out. It falls
    /// back to the model's stored position and size when no tagged Border is found or it cannot be
    /// measured.
    /// </summary>
    private System.Windows.Rect AnnotationBounds(TextAnnotation annotation)
    {
        foreach (object child in AnnotationsLayer.Children)
        {
            if (child is Border border && border.Tag is TextAnnotation tagged && tagged.Id == annotation.Id
                && DrawnBounds(border) is System.Windows.Rect r)
                return r;
        }
        // Negative stored sizes are clamped to zero because the WPF Rect constructor throws on a
        // negative width or height.
        return new System.Windows.Rect(annotation.Position.X, annotation.Position.Y,
            Math.Max(0, annotation.Size.Width), Math.Max(0, annotation.Size.Height));
    }

    /// <summary>
    /// Stops at the first element tagged ("ConnectorImage", symbol) for this symbol and returns its
    /// bounds even when they are null, without looking for another match.
    /// </summary>
    private System.Windows.Rect? ConnectorImageBounds(Guid symbolId)
    {
        foreach (UIElement child in SymbolLayerChildren())
        {
            if (child is FrameworkElement fe && fe.Tag is (string kind, SymbolInstance symbol)
                && kind == "ConnectorImage" && symbol.Id == symbolId)
                return DrawnBounds(fe);
        }
        return null;
    }

    /// <summary>
    /// Converts a canvas-space move into the label's offset space. For a symbol rotated 90°, rad is
    /// -π/2, so a drag of (10, 0) becomes (10·0 − 0·(−1), 10·(−1) + 0·0) = (0, −10) before being
    /// added to the stored offset.
    /// </summary>
    private static void MoveComponentLabelBy(SymbolInstance symbol, string kind, double dx, double dy)
    {
        // Labels of these three symbol types take the canvas delta unchanged, whatever their
        // Rotation value.
        bool unrotated = symbol.Type is SymbolType.RingTerminal or SymbolType.EarthGround or SymbolType.LooseEnd;
        if (!unrotated && symbol.Rotation != 0)
        {
            double rad = -symbol.Rotation * Math.PI / 180;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double rx = dx * cos - dy * sin;
            dy = dx * sin + dy * cos;
            dx = rx;
        }
        var offset = GetComponentLabelOffset(symbol, kind);
        SetComponentLabelOffset(symbol, kind, new Point2D(offset.X + dx, offset.Y + dy));
    }

    /// <summary>
    /// Collects every selected item that can be aligned, each with its current bounds and a
    /// callback that shifts it by (dx, dy) in the model. Returns an empty list when no view model
    /// is attached.
    /// </summary>
    private List<(System.Windows.Rect Bounds, Action<double, double> Move)> GetAlignableItems()
    {
        var items = new List<(System.Windows.Rect Bounds, Action<double, double> Move)>();
        if (_viewModel == null)
            return items;

        // Merges the multi-selection with the single SelectedSymbol; the HashSet keeps a symbol
        // from being added twice when it is in both.
        var symbolIds = new HashSet<Guid>(_viewModel.SelectedSymbolIds);
        if (_viewModel.SelectedSymbol != null)
            symbolIds.Add(_viewModel.SelectedSymbol.Id);

        foreach (var s in _viewModel.Symbols.Where(s => symbolIds.Contains(s.Id)).ToList())
        {
            // Symbols contribute a zero-size rect at their Position, so Left, Right and both
            // centres all equal that point, and their size adds nothing when distributing.
            items.Add((new System.Windows.Rect(s.Position.X, s.Position.Y, 0, 0), (dx, dy) =>
            {
                var old = s.Position;
                s.Position = new Point2D(old.X + dx, old.Y + dy);
                // Old and new positions are both passed so connected wire endpoints follow the
                // symbol.
                UpdateConnectedWireEndpoints(s, old, s.Position);
            }));
        }

        foreach (var (symbolId, kind) in _selectedComponentLabels.ToList())
        {
            // A label whose own symbol is selected is skipped, so the selected symbol alone stands
            // for it in the list.
            if (symbolIds.Contains(symbolId)) continue;
            var s = _viewModel.Symbols.FirstOrDefault(x => x.Id == symbolId);
            if (s == null) continue;
            // Labels that produced no drawn bounds are left out entirely rather than aligned at a
            // guessed position.
            if (ComponentLabelBounds(symbolId, kind) is System.Windows.Rect r)
                items.Add((r, (dx, dy) => MoveComponentLabelBy(s, kind, dx, dy)));
        }

        foreach (var a in _viewModel.Annotations.Where(a => _viewModel.SelectedAnnotationIds.Contains(a.Id)).ToList())
        {
            items.Add((AnnotationBounds(a), (dx, dy) =>
            {
                a.Position = new Point2D(a.Position.X + dx, a.Position.Y + dy);
            }));
        }

        // Combines the multi-selected connector images with the single-selection value, so one
        // image selected either way is counted once.
        var imageSymbolIds = new HashSet<Guid>(_selectedConnectorImageSymbolIds);
        if (_selectedConnectorImageSymbolId is Guid single)
            imageSymbolIds.Add(single);
        foreach (var id in imageSymbolIds)
        {
            if (symbolIds.Contains(id)) continue;
            var s = _viewModel.Symbols.FirstOrDefault(x => x.Id == id);
            // Images of unselected symbols are included only while the symbol still exists and its
            // connector image is shown; moving one changes only ConnectorImageOffset, not the
            // symbol.
            if (s == null || !s.ShowConnectorImage) continue;
            if (ConnectorImageBounds(id) is System.Windows.Rect r)
            {
                items.Add((r, (dx, dy) =>
                {
                    s.ConnectorImageOffset = new Point2D(s.ConnectorImageOffset.X + dx, s.ConnectorImageOffset.Y + dy);
                }));
            }
        }

        // Placed images come from the schematic data, so none are aligned when GetSchematicData
        // returns null.
        var data = GetSchematicData();
        if (data != null)
        {
            foreach (var img in data.Images.Where(i => _viewModel.SelectedImageIds.Contains(i.Id)).ToList())
            {
                items.Add((SchematicImageGeometry.Bounds(img), (dx, dy) =>
                {
                    img.Position = new Point2D(img.Position.X + dx, img.Position.Y + dy);
                }));
            }
        }
        return items;
    }

    /// <summary>
    /// Left and top alignment move everything to the smallest edge in the selection; right and
    /// bottom alignment use the largest.
    /// </summary>
    public void AlignSelectedLeft() => AlignSelection(b => b.Left, v => v.Min(), true);

    public void AlignSelectedRight() => AlignSelection(b => b.Right, v => v.Max(), true);

    public void AlignSelectedTop() => AlignSelection(b => b.Top, v => v.Min(), false);

    public void AlignSelectedBottom() => AlignSelection(b => b.Bottom, v => v.Max(), false);

    /// <summary>
    /// Centre alignment targets the average of the items' centres. For centres at 10, 20 and 60
    /// every item moves so its centre sits at 30.
    /// </summary>
    public void AlignSelectedHorizontalCenter() => AlignSelection(b => b.Left + b.Width / 2, v => v.Average(), true);

    public void AlignSelectedVerticalCenter() => AlignSelection(b => b.Top + b.Height / 2, v => v.Average(), false);

    public void DistributeSelectedHorizontally() => DistributeSelection(true);

    public void DistributeSelectedVertically() => DistributeSelection(false);

    /// <summary>
    /// Shared engine for the six align commands. The edge selector reads one coordinate from each
    /// rect, pickTarget reduces all of them to one target value, and horizontal chooses whether the
    /// delta goes into dx or dy.
    /// </summary>
    private void AlignSelection(Func<System.Windows.Rect, double> edge,
        Func<List<double>, double> pickTarget, bool horizontal)
    {
        var items = GetAlignableItems();
        // At least two items are needed, since a single item already matches its own edge.
        if (_viewModel == null || items.Count < 2) return;
        // The target is taken from the bounds captured before any move, so moving one item cannot
        // shift the target for the rest. For lefts 100, 140 and 120 aligned left, the target is
        // 100 and the deltas are 0, −40 and −20.
        var target = pickTarget(items.Select(i => edge(i.Bounds)).ToList());
        // Saved once before the loop, so a single undo reverts the whole alignment.
        _viewModel.SaveUndoState();
        foreach (var item in items)
        {
            double delta = target - edge(item.Bounds);
            // Deltas under 0.01 are treated as already aligned, and that item's move action is not
            // called.
            if (Math.Abs(delta) < 0.01) continue;
            item.Move(horizontal ? delta : 0, horizontal ? 0 : delta);
        }
        RefreshCanvas();
    }

    /// <summary>
    /// Spaces the selection so the gaps between consecutive items along one axis are equal. The
    /// first and last items, after sorting by leading edge, stay where they are.
    /// </summary>
    private void DistributeSelection(bool horizontal)
    {
        double Lo(System.Windows.Rect r) => horizontal ? r.Left : r.Top;
        double Sz(System.Windows.Rect r) => horizontal ? r.Width : r.Height;

        var items = GetAlignableItems().OrderBy(i => Lo(i.Bounds)).ToList();
        // With fewer than three items there is no middle item to move.
        if (_viewModel == null || items.Count < 3) return;

        double size = items.Sum(i => Sz(i.Bounds));
        // Gap is the free space in the span divided by the number of gaps. For items at Left 0
        // width 10, Left 30 width 20 and Left 100 width 10, the span ends at 110 and the sizes sum
        // to 40, so gap = (110 − 0 − 40) / 2 = 35. If the sizes exceed the span, gap is negative
        // and middle items overlap their neighbours.
        double gap = (Lo(items[^1].Bounds) + Sz(items[^1].Bounds) - Lo(items[0].Bounds) - size) / (items.Count - 1);

        _viewModel.SaveUndoState();
        // Cursor is where the next middle item's leading edge should go, starting one gap past the
        // first item's trailing edge; in the example above it is 0 + 10 + 35 = 45.
        double cursor = Lo(items[0].Bounds) + Sz(items[0].Bounds) + gap;
        for (int k = 1; k < items.Count - 1; k++)
        {
            double delta = cursor - Lo(items[k].Bounds);
            if (Math.Abs(delta) >= 0.01)
                items[k].Move(horizontal ? delta : 0, horizontal ? 0 : delta);
            // Advances by the item's own size plus one gap. In the example the middle item moves
            // from 30 to 45 and the cursor reaches 45 + 20 + 35 = 100, exactly the fixed last
            // item's leading edge.
            cursor += Sz(items[k].Bounds) + gap;
        }
        // The models have been changed directly through the move callbacks, so the canvas is
        // redrawn once after all items are placed.
        RefreshCanvas();
    }
}
