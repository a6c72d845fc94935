using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// The canvas state the other pieces share: view settings, drag bookkeeping, caches, and the
/// small helpers they call.
/// </summary>
public partial class SchematicCanvas : UserControl
{
    // View state
    private double _zoom = 1.0;
    private string _currentTool = "Select";
    private double _gridSpacing = 10.0;
    private bool _showGrid = true;
    private bool _sheetShowGrid = true;
    private bool _snapToGrid = true;
    private bool _showPinNumbers = true;
    private bool _showWireLabels = true;
    private bool _showComponentValues = true;
    private readonly Stack<(double Zoom, double PanX, double PanY)> _zoomHistory = new();

    // Wire drawing
    private readonly List<Point> _wirePoints = new();
    private bool _lastWirePreviewIsHorizontal;

    // Drag bookkeeping
    private int _dragSegmentIndex = -1;
    private int _dragWaypointIndex = -1;
    private string _draggedLabelType = string.Empty;
    private DateTime _lastDragRefresh = DateTime.MinValue;
    private readonly Dictionary<Guid, Point2D> _multiDragInitialPositions = new();
    private readonly Dictionary<Guid, Point2D> _multiDragInitialAnnotationPositions = new();
    private readonly Dictionary<Guid, Point2D> _multiDragInitialImagePositions = new();
    private readonly Dictionary<Guid, (Point2D Start, Point2D End)> _multiDragInitialDimensionPositions = new();
    private readonly Dictionary<Guid, List<Point2D>> _multiDragInitialWireWaypoints = new();
    private readonly Dictionary<Guid, Point2D> _multiDragInitialWireLabelOffsets = new();
    private readonly Dictionary<Guid, Point2D> _multiAnnotationDragPositions = new();
    private readonly Dictionary<Guid, Point2D> _multiImageDragOriginalOffsets = new();
    private readonly Dictionary<(Guid SymbolId, string LabelType), Point2D> _multiLabelDragInitialOffsets = new();
    private readonly Dictionary<Guid, Point> _dragWireLabelInitialAnchors = new();
    private readonly Dictionary<Guid, double> _dragWireLabelInitialTs = new();

    // Selection kept by the canvas rather than the view model
    private readonly HashSet<(Guid SymbolId, string LabelType)> _selectedComponentLabels = new();
    private readonly HashSet<Guid> _selectedConnectorImageSymbolIds = new();
    private readonly HashSet<Guid> _workbenchTrace = new();

    // Paint tool: segments and label anchors painted in the current drag
    private readonly HashSet<(Guid WireId, int SegmentIndex)> _paintedWireSegments = new();
    private readonly List<(Guid WireId, Point2D Anchor)> _paintedLabelAnchors = new();

    // Visuals kept for in-place updates
    private readonly List<FrameworkElement> _resizeConnectorImageHandles = new();
    private readonly List<(Panel Parent, UIElement Visual)> _connImgSelVisuals = new();
    private readonly HashSet<Guid> _dirtyTwistedPairGroups = new();

    // Caches
    private readonly CanvasRedrawGate _redrawGate = new CanvasRedrawGate();
    private static readonly Dictionary<(Guid ConnectorId, string ViewType), (object identity, BitmapImage bitmap)> _connectorViewImageCache = new();
    private readonly Dictionary<Guid, (byte[] Data, BitmapImage Image)> _imageCache = new();
    private static readonly Dictionary<Guid, (byte[] Data, BitmapImage Image)> _templateImageCache = new();

    /// <summary>Counted per instance: how many full redraws this canvas has done.</summary>
    internal int FullDrawCount { get; private set; }

    public SchematicCanvas()
    {
        InitializeComponent();
        IsVisibleChanged += RedrawGate_IsVisibleChanged;
        // The grid is drawn before any view model arrives, so the empty sheet shows it.
        DrawGrid();
    }

    /// <summary>
    /// Skips the redraw when a hidden canvas is shown again for the same, unchanged drawing.
    /// </summary>
    public void SetViewModel(SchematicViewModel viewModel)
    {
        bool sameViewModel = ReferenceEquals(_viewModel, viewModel);
        if (!sameViewModel)
            _imageCache.Clear();
        _viewModel = viewModel;

        bool unchanged = IsVisible
            ? _shownUnchanged & sameViewModel
            : _redrawGate.Unchanged(viewModel, viewModel?.Data, null);
        if (unchanged)
            return;
        RefreshCanvas();
        if (!IsVisible)
            RememberDrawnState();
    }

    private void RememberDrawnState()
    {
        if (_viewModel != null && ReferenceEquals(_drawnData, _viewModel.Data))
            _redrawGate.Remember(_viewModel, _viewModel.Data, null);
        else
            _redrawGate.Forget();
    }

    private void RedrawGate_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            RememberDrawnState();
            return;
        }
        _shownUnchanged = _viewModel != null && _redrawGate.Unchanged(_viewModel, _viewModel.Data, null);
        _redrawGate.Forget();
        // Holds only for the work already queued when the canvas reappears.
        if (_shownUnchanged)
            Dispatcher.BeginInvoke(() => _shownUnchanged = false, System.Windows.Threading.DispatcherPriority.Normal);
    }

    public ColorCodeStandard ColorCodeStandard
    {
        get => _colorCodeStandard;
        set => _colorCodeStandard = value;
    }

    public Canvas RenderCanvas => DrawingCanvas;

    public WireAttributeTemplate? PaintTemplate
    {
        get => _selectedPaintTemplate;
        set => _selectedPaintTemplate = value;
    }

    public void SetGridDots(bool dots)
    {
        if (_gridDots == dots) return;
        _gridDots = dots;
        DrawGrid();
    }

    /// <summary>Raised (once per dispatcher turn) when the selected connector photo changes.</summary>
    public event EventHandler? ConnectorImageSelectionChanged;

    /// <summary>The symbol whose connector photo is singly selected, if any.</summary>
    public SymbolInstance? SelectedConnectorImageSymbol =>
        _selectedConnectorImageSymbolId is Guid id ? _viewModel?.GetSymbolById(id) : null;

    private Guid? _selectedConnectorImageSymbolId
    {
        get => _selectedConnectorImageSymbolIdValue;
        set
        {
            _selectedConnectorImageSymbolIdValue = value;
            // Many writes can happen in one gesture; listeners hear about the outcome once.
            if (_connectorImageSelectionNoticePending) return;
            _connectorImageSelectionNoticePending = true;
            Dispatcher.BeginInvoke(() =>
            {
                _connectorImageSelectionNoticePending = false;
                if (_notifiedConnectorImageSymbolId == _selectedConnectorImageSymbolIdValue) return;
                _notifiedConnectorImageSymbolId = _selectedConnectorImageSymbolIdValue;
                ConnectorImageSelectionChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>A full copy through the same serializer the undo snapshots use.</summary>
    private static T DeepClone<T>(T source) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(source))!;

    private static SolidColorBrush GetCachedBrush(byte r, byte g, byte b) => GetCachedBrush(Color.FromRgb(r, g, b));

    private static SolidColorBrush GetCachedBrush(byte a, byte r, byte g, byte b) => GetCachedBrush(Color.FromArgb(a, r, g, b));

    private static SolidColorBrush GetCachedBrush(Color color) => FormboardCanvas.GetCachedColorBrush(color);

    private static void AttachLazyContextMenu(FrameworkElement element, Func<ContextMenu?> factory) =>
        FormboardCanvas.AttachLazyContextMenu(element, factory);

    /// <summary>A placed image's bitmap, decoded again only when its bytes change.</summary>
    private BitmapImage? GetDecodedImage(Guid id, byte[]? data)
    {
        if (data is null || data.Length == 0) return null;
        if (_imageCache.TryGetValue(id, out var hit) && ReferenceEquals(hit.Data, data)) return hit.Image;
        var bmp = ImageLibraryService.Decode(data);
        _imageCache[id] = (data, bmp);
        return bmp;
    }

    /// <summary>A symbol template's picture, shared by every canvas and toolbar button.</summary>
    public static BitmapImage? GetTemplateImage(Guid templateId, byte[]? data)
    {
        if (data is null || data.Length == 0) return null;
        if (_templateImageCache.TryGetValue(templateId, out var hit) && ReferenceEquals(hit.Data, data)) return hit.Image;
        try
        {
            var bmp = ImageLibraryService.Decode(data);
            _templateImageCache[templateId] = (data, bmp);
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? LoadResourceImage(string name)
    {
        try
        {
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/" + name, UriKind.Absolute));
            if (info == null) return null;
            using var ms = new MemoryStream();
            info.Stream.CopyTo(ms);
            return ImageLibraryService.Decode(ms.ToArray());
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? GetRingTerminalImage() =>
        _ringTerminalImage ??= LoadResourceImage("RingTerminal.png");

    private static BitmapImage? GetEarthGroundLugImage() =>
        _earthGroundLugImage ??= LoadResourceImage("RingTerminal_EarthGroundLug.png");

    /// <summary>
    /// Where a connector symbol's photo is drawn: its frozen display box centred on the symbol
    /// position plus the photo offset (the committed one when <paramref name="offset"/> is null).
    /// Empty when the symbol has no connector picture.
    /// </summary>
    private Rect ConnectorPhotoBounds(SymbolInstance symbol, Point2D? offset)
    {
        if (symbol.ConnectorId is not Guid connectorId) return Rect.Empty;
        var connector = ProjectImageLibraryService.ActiveProject?.Connectors.FirstOrDefault(c => c.Id == connectorId)
            ?? ConnectorLibraryService.Instance.Connectors.FirstOrDefault(c => c.Id == connectorId);
        var image = connector?.GetImage(symbol.ConnectorImageViewType);
        if (image == null) return Rect.Empty;

        var body = GetSymbolSize(symbol);
        var (w, h) = HarnessNodeGeometry.PhotoBox(symbol, body.Width, body.Height, HarnessNodeGeometry.AspectOf(image));
        var o = offset ?? symbol.ConnectorImageOffset;
        return new Rect(symbol.Position.X + o.X - w / 2, symbol.Position.Y + o.Y - h / 2, w, h);
    }

    /// <summary>
    /// Lines up the connector photos of <paramref name="targets"/> by their drawn bounds: an
    /// edge (Left, Right, Top, Bottom) to the outermost one, or a centre (CenterH: one column,
    /// CenterV: one row) to the mean.
    /// </summary>
    private void AlignConnectorImages(List<SymbolInstance> targets, string mode)
    {
        var items = targets
            .Select(s => (Symbol: s, Bounds: ConnectorPhotoBounds(s, null)))
            .Where(i => !i.Bounds.IsEmpty)
            .ToList();
        if (items.Count < 2) return;

        bool horizontal = mode is "Left" or "Right" or "CenterH";
        double Edge(Rect r) => mode switch
        {
            "Left" => r.Left,
            "Right" => r.Right,
            "Top" => r.Top,
            "Bottom" => r.Bottom,
            "CenterH" => r.Left + r.Width / 2,
            _ => r.Top + r.Height / 2
        };
        var edges = items.Select(i => Edge(i.Bounds)).ToList();
        double target = mode switch
        {
            "Left" or "Top" => edges.Min(),
            "Right" or "Bottom" => edges.Max(),
            _ => edges.Average()
        };
        foreach (var (symbol, bounds) in items)
        {
            double delta = target - Edge(bounds);
            var o = symbol.ConnectorImageOffset;
            symbol.ConnectorImageOffset = horizontal ? new Point2D(o.X + delta, o.Y) : new Point2D(o.X, o.Y + delta);
        }
    }

    /// <summary>The appearance a connector or block currently wears, by style name.</summary>
    private static string GetEditState(SymbolInstance symbol) =>
        symbol.Type == SymbolType.CustomBlock ? symbol.BlockStyle.ToString() : symbol.ConnectorStyle.ToString();

    /// <summary>Applies a style name to a connector (ConnectorStyle) or block (BlockStyle);
    /// a name the symbol's kind has no style for leaves it unchanged.</summary>
    private static void ApplyEditStateToSymbol(SymbolInstance symbol, string state)
    {
        if (symbol.Type == SymbolType.CustomBlock)
        {
            if (Enum.TryParse<BlockStyle>(state, out var block)) symbol.BlockStyle = block;
        }
        else if (Enum.TryParse<ConnectorStyle>(state, out var connector))
        {
            symbol.ConnectorStyle = connector;
        }
    }

    /// <summary>The menu for a right-click inside a multi-selection: the edits that act on the
    /// whole selection.</summary>
    private ContextMenu CreateEditContextMenu()
    {
        var menu = new ContextMenu();
        AppendAlignmentMenuItems(menu);
        AppendSelectionWireCornerItems(menu);
        var delete = new MenuItem { Header = "Delete Selected", InputGestureText = "Del" };
        delete.Click += (s, e) => DeleteSelected();
        menu.Items.Add(delete);
        return menu;
    }

    private void ShowCustomSizeDialog(List<SymbolInstance> targets)
    {
        if (_viewModel == null || targets.Count == 0) return;
        var dialog = new ScaleInputDialog(targets[0].SymbolScale)
        {
            Title = "Symbol Size",
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true) return;
        _viewModel.SaveUndoState();
        _viewModel.SetSymbolScale(targets, dialog.Scale, scaleWires: false);
        RefreshCanvas();
        SymbolSizeChanged?.Invoke(this, EventArgs.Empty);
    }
}
