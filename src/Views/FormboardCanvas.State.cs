/*
 * Holds the canvas control's per-instance state (selection sets, render caches, zoom history and
 * display flags) and manages its lifecycle: the constructor draws the grid, Loaded attaches the
 * canvas mouse handlers once, and Unloaded detaches them and calls CancelPendingCanvasRefresh.
 * With the Select tool, a left click walks up the visual tree to the first element whose Tag is a
 * known model object, selects that object through the view model where applicable, and starts a
 * drag, which ends on mouse up. SetViewModel swaps in a model, clears caches, adopts the model's
 * display flags, and redraws only when the redraw gate or a flag change says the board is out of
 * date. The visibility setters write flags to fields and usually to the model data, mark unsaved
 * changes only on a real difference, and then redraw. GoToNextConnection jumps from a connection
 * table to the far end of a wire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        #region Private Fields

        /// <summary>
        /// Index of the arrow segment being moved; it starts at -1, which is outside every valid
        /// list index.
        /// </summary>
        private int _movingArrowSegment = -1;
        private List<Point2D> _movingArrowPath = new List<Point2D>();

        /// <summary>
        /// Drag points for branches, kept as a list per Guid key.
        /// </summary>
        private readonly Dictionary<Guid, List<BranchDragPoint>> _branchDragPoints =
            new Dictionary<Guid, List<BranchDragPoint>>();

        /// <summary>
        /// Waypoints identified by wire Id and waypoint index; because this is a set, locking the
        /// same pair twice leaves a single entry.
        /// </summary>
        private readonly HashSet<(Guid wireId, int index)> _lockedWaypoints
            = new HashSet<(Guid wireId, int index)>();

        // Braided-sleeving artwork per wire, keyed by wire Id; cleared
        // whole whenever a view model is set.
        private readonly Dictionary<Guid, BraidedArtwork> _braidedArtworkCache =
            new Dictionary<Guid, BraidedArtwork>();

        /// <summary>
        /// A double value per Guid, set and read by the drawing code for coverings.
        /// </summary>
        private readonly Dictionary<Guid, double> _coveringStamps = new Dictionary<Guid, double>();

        /// <summary>
        /// Pairs each image's raw bytes with its decoded BitmapImage, keyed by Guid. SetViewModel
        /// clears it only when a different view model instance is passed in, so re-setting the same
        /// model keeps the decoded images.
        /// </summary>
        private readonly Dictionary<Guid, (byte[] Data, BitmapImage Image)> _fbImageCache =
            new Dictionary<Guid, (byte[], BitmapImage)>();

        /// <summary>
        /// Built table visuals with a version number and measured width and height.
        /// InvalidateTableVisualCache runs when the model's Data object changes or the colour code
        /// standard changes.
        /// </summary>
        private readonly Dictionary<Guid, (int Version, Border Visual, double W, double H)> _tableVisualCache =
            new Dictionary<Guid, (int, Border, double, double)>();

        /// <summary>
        /// Table elements drawn during the current redraw pass; as a set, each element is counted
        /// once.
        /// </summary>
        private readonly HashSet<UIElement> _tablesDrawnThisPass = new HashSet<UIElement>();

        /// <summary>
        /// Measured label sizes keyed by string, so repeated text does not have to be measured
        /// again.
        /// </summary>
        private readonly Dictionary<string, Size> _labelSizeCache =
            new Dictionary<string, Size>();

        /// <summary>
        /// Font size for table cells, defaulting to 9.0, and a table scale factor that starts at 1.
        /// </summary>
        private double _tableCellFontSize = 9.0;
        private double _tableScale = 1;

        /// <summary>
        /// Elements hidden while a drag is in progress.
        /// </summary>
        private readonly List<UIElement> _hiddenForDrag = new List<UIElement>();

        /// <summary>
        /// Dimension positions encoded as strings. The set records positions already drawn, and the
        /// dictionary lists those positions per wire Id.
        /// </summary>
        private readonly HashSet<string> _drawnDimPositions = new HashSet<string>();
        private readonly Dictionary<Guid, List<string>> _dimPositionsByWire =
            new Dictionary<Guid, List<string>>();

        private readonly Dictionary<Guid, double> _lengthLabelStamps =
            new Dictionary<Guid, double>();

        private string _lastRedrawStats = "";

        /// <summary>
        /// Seats used to place labels.
        /// </summary>
        private readonly List<LabelSeat> _labelSeats = new List<LabelSeat>();

        /// <summary>
        /// Factories that each produce an UndoAction for labels that follow a drag.
        /// </summary>
        private readonly List<Func<UndoAction>> _labelFollowUndo =
            new List<Func<UndoAction>>();
        private List<BranchLabel> _labelsMovedByDrag = new List<BranchLabel>();

        /// <summary>
        /// Pairs of a wire and one of its route segments used as curve drag targets.
        /// </summary>
        private readonly List<(FormboardWire Wire, ZukenRouteSegment Seg)> _nativeCurveDragTargets =
            new List<(FormboardWire, ZukenRouteSegment)>();

        /// <summary>
        /// Wire legs already painted, identified by wire Id and leg index; the set keeps each pair
        /// only once.
        /// </summary>
        private readonly HashSet<(Guid WireId, int LegIndex)> _paintedLegs
            = new HashSet<(Guid, int)>();

        private readonly List<SelectionStyledText> _selectionStyledText =
            new List<SelectionStyledText>();

        private HashSet<Guid> _drawnHighlightedWires = new HashSet<Guid>();

        /// <summary>
        /// The selected leg segments; starts as NoSegments.
        /// </summary>
        private HashSet<MergedWireSegment> _selectedLeg = NoSegments;

        private readonly HashSet<Guid> _workbenchTrace = new HashSet<Guid>();

        private double _zoom = 1.0;
        /// <summary>
        /// Saved zoom and pan triples. Being a stack, the most recently pushed view is the first
        /// one returned.
        /// </summary>
        private readonly System.Collections.Generic.Stack<(double zoom, double panX, double panY)> _zoomHistory = new System.Collections.Generic.Stack<(double, double, double)>();
        /// <summary>
        /// Grid spacing in canvas units. It starts at 5, and SetGridSpacing keeps it within 1..200.
        /// </summary>
        private double _gridSpacing = 5.0;
        private bool _showGrid = true;
        private bool _snapToGrid = true;
        /// <summary>
        /// Name of the active tool. DrawingCanvas_MouseDown starts a drag only when this equals
        /// "Select".
        /// </summary>
        private string _currentTool = "Select";
        private List<Point> _segmentPoints = new List<Point>();
        /// <summary>
        /// Visual spline paths per wire Id, with a dirty flag that starts true so the paths count
        /// as stale before any are built.
        /// </summary>
        private Dictionary<Guid, List<Point2D>> _splineVisualPaths = new Dictionary<Guid, List<Point2D>>();
        private bool _splinePathsDirty = true;
        private Point2D[] _dragArrowOrigWaypoints = Array.Empty<Point2D>();
        /// <summary>
        /// One selection set per element kind, holding element Ids. Adding an Id that is already
        /// present has no effect.
        /// </summary>
        private readonly HashSet<Guid> _selectedNodes = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedSplices = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedBranchNodes = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedLooseEnds = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedAnnotations = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedArrows = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedShapes = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedDimensions = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedDimensionLabels = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedImages = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedNotes = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedTables = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedDesignators = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedPartNumbers = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedManufacturers = new HashSet<Guid>();
        private readonly HashSet<Guid> _selectedMarqueeWires = new HashSet<Guid>();
        /// <summary>
        /// Elements moved together with the drag target, each with its Canvas left and top at drag
        /// start.
        /// </summary>
        private readonly List<(UIElement el, double StartLeft, double StartTop)> _dragAssociated = new List<(UIElement, double, double)>();
        private Point2D _resizingOriginalPosition = new Point2D(0, 0);
        private bool _showDimensions = true;
        private bool _showTitleBlock = true;
        private bool _showWires = true;

        // Skips whole redraws when the rendered board already matches the
        // model.
        private readonly CanvasRedrawGate _redrawGate = new CanvasRedrawGate();
        /// <summary>
        /// Number of full draws, readable inside the assembly.
        /// </summary>
        internal int FullDrawCount { get; private set; }
        /// <summary>
        /// Static, so one count is shared by every canvas instance. SetViewModel increments it each
        /// time it skips a redraw.
        /// </summary>
        public static int RedrawsSkipped { get; private set; }

        #endregion

        /// <summary>
        /// Registers the lifecycle handlers and draws the grid while the control is still being
        /// built, before it is loaded.
        /// </summary>
        public FormboardCanvas()
        {
            InitializeComponent();
            Loaded += FormboardCanvas_Loaded;
            Unloaded += FormboardCanvas_Unloaded;
            IsVisibleChanged += RedrawGate_IsVisibleChanged;
            DrawGrid();
        }

        /// <summary>
        /// In WPF, Loaded can fire more than once, for example after an Unloaded. The
        /// _canvasHandlersAttached flag keeps the three mouse handlers from being subscribed twice.
        /// </summary>
        private void FormboardCanvas_Loaded(object sender, RoutedEventArgs e) {
            Focus();
            DrawFormboardTitleBlock();
            if (!_canvasHandlersAttached) {
                DrawingCanvas.MouseMove += DrawingCanvas_MouseMove;
                DrawingCanvas.MouseUp += DrawingCanvas_MouseUp;
                DrawingCanvas.MouseDown += DrawingCanvas_MouseDown;
                _canvasHandlersAttached = true;
            }
        }

        /// <summary>
        /// Undoes the Loaded subscription and resets the flag, so the next Loaded attaches the
        /// handlers again.
        /// </summary>
        private void FormboardCanvas_Unloaded(object sender, RoutedEventArgs e) {
            CancelPendingCanvasRefresh();
            if (_canvasHandlersAttached) {
                DrawingCanvas.MouseMove -= DrawingCanvas_MouseMove;
                DrawingCanvas.MouseUp -= DrawingCanvas_MouseUp;
                DrawingCanvas.MouseDown -= DrawingCanvas_MouseDown;
                _canvasHandlersAttached = false;
            }
        }

        /// <summary>
        /// Any exception raised while selecting or starting a drag is caught and ignored, so a
        /// click never escapes this handler.
        /// </summary>
        private void DrawingCanvas_MouseDown(object sender, MouseButtonEventArgs e) {
            try {
                // Only a left press with the Select tool, and only when no drag is already
                // running, can start a new drag.
                if (e.LeftButton != MouseButtonState.Pressed || _currentTool != "Select" || _isDragging)
                    return;
                var pos = GetCanvasPosition(e);
                // A click whose source is not a DependencyObject cannot be walked up the visual
                // tree, so nothing happens.
                if (!(e.OriginalSource is DependencyObject source)) return;

                // Walk up from the clicked visual to the first element
                // tagged with something draggable
                for (DependencyObject current = source;
                     current != null && current != DrawingCanvas;
                     current = VisualTreeHelper.GetParent(current)) {
                    // Untagged elements and non-FrameworkElements are passed over, and the walk
                    // moves on to the parent.
                    if (!(current is FrameworkElement element) || element.Tag == null) continue;
                    // Nodes, connectors, branch nodes, splices and annotations are selected
                    // through the view model before the drag. The other tagged kinds start
                    // dragging without changing the view-model selection.
                    switch (element.Tag) {
                        case FormboardNode node:
                            _viewModel?.SelectNode(node);
                            StartDrag(element, node, pos);
                            break;
                        case FormboardConnector connector:
                            _viewModel?.SelectConnector(connector);
                            StartDrag(element, connector, pos);
                            break;
                        case BranchNode branchNode:
                            _viewModel?.SelectBranchNode(branchNode);
                            StartDrag(element, branchNode, pos);
                            break;
                        case FormboardSplice splice:
                            _viewModel?.SelectSplice(splice);
                            StartDrag(element, splice, pos);
                            break;
                        case SpliceDesignatorTag designatorTag:
                            StartDrag(element, designatorTag, pos);
                            break;
                        case BranchNodeLabelTag labelTag:
                            StartDrag(element, labelTag, pos);
                            break;
                        case IxdeLor.Models.ConnectionTable table:
                            StartDrag(element, table, pos);
                            break;
                        case FormboardAnnotation annotation:
                            _viewModel?.SelectAnnotation(annotation);
                            StartDrag(element, annotation, pos);
                            break;
                        case FormboardImage image:
                            StartDrag(element, image, pos);
                            break;
                        case FormboardNote note:
                            StartDrag(element, note, pos);
                            break;
                        case BranchLabel branchLabel:
                            StartDrag(element, branchLabel, pos);
                            break;
                        // A Tag of an unrecognised type does not stop the search: continue applies
                        // to the enclosing for loop, so the walk moves on to the next ancestor.
                        default:
                            continue;
                    }
                    // Marks the event handled after the first match, so only the innermost
                    // draggable ancestor is picked up.
                    e.Handled = true;
                    return;
                }

                // Click on empty canvas clears the wire highlight
                if (_highlightedWireId != Guid.Empty)
                    HighlightWire(Guid.Empty);
            } catch (Exception) {
            }
        }

        /// <summary>
        /// During an active left-button drag this only marks the move as handled; it does not move
        /// anything itself.
        /// </summary>
        private void DrawingCanvas_MouseMove(object sender, MouseEventArgs e) {
            if (_isDragging && _dragTarget != null && e.LeftButton == MouseButtonState.Pressed)
                e.Handled = true;
        }

        /// <summary>
        /// Releasing any button while dragging finishes the drag through EndDrag, and exceptions
        /// are ignored as in mouse down.
        /// </summary>
        private void DrawingCanvas_MouseUp(object sender, MouseButtonEventArgs e) {
            try {
                if (_isDragging) {
                    EndDrag();
                    e.Handled = true;
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Passing the same instance keeps the decoded images, but the braided artwork cache is
        /// always cleared. A null view model leaves the display flags as they were, because the
        /// copy below needs Data.
        /// </summary>
        public void SetViewModel(FormboardViewModel viewModel) {
            bool sameViewModel = ReferenceEquals(_viewModel, viewModel);
            _braidedArtworkCache.Clear();
            if (!sameViewModel)
                _fbImageCache.Clear();
            _viewModel = viewModel;
            if (!ReferenceEquals(_tableVisualData, viewModel?.Data))
                InvalidateTableVisualCache();
            _tableVisualData = viewModel?.Data;

            // Snapshot of the flags before they are copied from the model. For example, with the
            // same model, a visible canvas and _shownUnchanged true, a model whose ShowWires is
            // false while _showWires was true still forces RefreshCanvas, because the tuples
            // differ. _showGrid is not part of the comparison.
            var flagsBefore = (_showWires, _showDimensions, _showWireLabels, _showTitleBlock, _showDiameterLabels);
            if (viewModel?.Data != null) {
                _showWires = viewModel.Data.ShowWires;
                _showDimensions = viewModel.Data.ShowDimensions;
                _showWireLabels = viewModel.Data.DefaultShowWireLabels;
                _showTitleBlock = viewModel.Data.ShowTitleBlock;
                _showDiameterLabels = viewModel.Data.ShowDiameterLabels;
                SheetBorder.Visibility = _showTitleBlock ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateSheetBorder();

            // When the control is visible, `&` (which evaluates both sides) combines
            // _shownUnchanged with sameViewModel. When it is hidden, the redraw gate compares the
            // model and its data with the last recorded draw.
            bool unchanged = IsVisible
                ? _shownUnchanged & sameViewModel
                : _redrawGate.Unchanged(viewModel, viewModel?.Data, null);
            if (unchanged &&
                flagsBefore == (_showWires, _showDimensions, _showWireLabels, _showTitleBlock, _showDiameterLabels)) {
                // On a skipped redraw only the selection visuals are refreshed.
                RedrawsSkipped++;
                RefreshSelection();
                return;
            }
            RefreshCanvas();
            // After drawing while hidden, the state is recorded so the gate can report this model
            // as unchanged next time.
            if (!IsVisible)
                RememberDrawnState();
        }

        public event EventHandler<Point2D> ConnectorPlacementRequested;
        public event EventHandler SheetPropertiesRequested;
        public event EventHandler<string> ToolReverted;
        public event EventHandler ImageLibraryRequested;
        public event Action<FormboardWire, FormboardNode> ConnectionRowPicked;
        public event Action<FormboardImage> ChangeImageRequested;

        public ColorCodeStandard ColorCodeStandard {
            get => _colorCodeStandard;
            // Assigning the current value does nothing. A new standard invalidates the cached
            // table visuals.
            set {
                if (_colorCodeStandard == value) return;
                _colorCodeStandard = value;
                InvalidateTableVisualCache();
            }
        }

        // Debounced save of the connector library: each call restarts the
        // two-second timer
        internal void QueueLibrarySave() {
            // The timer is created once and reused. Its Tick stops the timer, so one burst of
            // calls produces a single Save. For example, calls at 0 s and 1.5 s lead to one save
            // at about 3.5 s.
            if (_librarySaveTimer == null) {
                _librarySaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _librarySaveTimer.Tick += (s, e) => {
                    _librarySaveTimer.Stop();
                    ConnectorLibraryService.Instance.Save();
                };
            }
            _librarySaveTimer.Stop();
            _librarySaveTimer.Start();
        }

        public double CanvasWidth => DrawingCanvas.Width;
        public double CanvasHeight => DrawingCanvas.Height;
        public Canvas RenderCanvas => DrawingCanvas;

        public bool IsTitleBlockVisible => _showTitleBlock;

        /// <summary>
        /// Changes only the field, the border and the title block; unlike SetVisibilityOptions, it
        /// does not write to the model data.
        /// </summary>
        public void SetTitleBlockVisible(bool visible) {
            _showTitleBlock = visible;
            SheetBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            DrawFormboardTitleBlock();
        }

        public void UpdateTitleBlock(TitleBlockData data) {
            // Redraw the formboard title block overlay
            DrawFormboardTitleBlock();
        }

        public void UpdateSheetBorder() {
            // Prefers the MainWindow that hosts this control and falls back to the application's
            // main window. If neither yields an active sheet, the sizes are left as they are, but
            // the grid and rulers are still redrawn.
            var mw = Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow;
            var sheet = mw?.GetActiveSheet();
            if (sheet != null) {
                DrawingCanvas.Width = sheet.Width;
                DrawingCanvas.Height = sheet.Height;
                SheetBorder.Width = sheet.Width;
                SheetBorder.Height = sheet.Height;
                CanvasAppearance.SetPaperFill(SheetBorder, sheet.BackgroundColor, true);
            }
            DrawGrid();
            DrawBorderAndRulers();
        }

        /// <summary>
        /// showDiameterLabels defaults to false, so a caller that omits it turns diameter labels
        /// off. The two nullable options are written only when supplied. showGrid is kept only in
        /// the field.
        /// </summary>
        public void SetVisibilityOptions(bool showGrid, bool showDimensions, bool showWireLabels, bool showTitleBlock, bool showDiameterLabels = false, bool? showWireCountLabels = null, bool? showCoverings = null) {
            _showGrid = showGrid;
            _showDimensions = showDimensions;
            _showWireLabels = showWireLabels;
            _showTitleBlock = showTitleBlock;
            _showDiameterLabels = showDiameterLabels;
            // Persist so the flags travel with the save instead of
            // living only in the toolbar's controls
            var fb = _viewModel?.Data;
            if (fb != null) {
                // The change test runs before any field is assigned, so HasUnsavedChanges is set
                // only when at least one persisted value actually differs.
                bool changed = fb.ShowDimensions != showDimensions
                    || fb.DefaultShowWireLabels != showWireLabels
                    || fb.ShowTitleBlock != showTitleBlock
                    || fb.ShowDiameterLabels != showDiameterLabels
                    || (showWireCountLabels.HasValue && fb.ShowWireCountLabels != showWireCountLabels.Value)
                    || (showCoverings.HasValue && fb.ShowCoverings != showCoverings.Value);
                fb.ShowDimensions = showDimensions;
                fb.DefaultShowWireLabels = showWireLabels;
                fb.ShowTitleBlock = showTitleBlock;
                fb.ShowDiameterLabels = showDiameterLabels;
                if (showWireCountLabels.HasValue)
                    fb.ShowWireCountLabels = showWireCountLabels.Value;
                if (showCoverings.HasValue)
                    fb.ShowCoverings = showCoverings.Value;
                if (changed) _viewModel.HasUnsavedChanges = true;
            }
            GridLayer.Children.Clear();
            DrawGrid();
            DrawBorderAndRulers();
            SheetBorder.Visibility = showTitleBlock ? Visibility.Visible : Visibility.Collapsed;
            RefreshCanvas();
        }

        /// <summary>
        /// Adopt the display flags from the loaded model so toggles a user
        /// saved actually restore instead of reverting to defaults on reload.
        /// Idempotent.
        /// </summary>
        public void ReloadVisibilityFromData() {
            var fb = _viewModel?.Data;
            if (fb == null) return;
            _showWires = fb.ShowWires;
            _showDimensions = fb.ShowDimensions;
            _showWireLabels = fb.DefaultShowWireLabels;
            _showTitleBlock = fb.ShowTitleBlock;
            _showDiameterLabels = fb.ShowDiameterLabels;
            SheetBorder.Visibility = _showTitleBlock ? Visibility.Visible : Visibility.Collapsed;
            GridLayer.Children.Clear();
            DrawGrid();
            DrawBorderAndRulers();
            RefreshCanvas();
        }

        public bool ShowWaypoints => _showWaypoints;

        /// <summary>
        /// showWaypoints stays only in the field, while rulers, the alternate grid and drawing
        /// zones are stored only in the model data.
        /// </summary>
        public void SetOverlayOptions(bool showWaypoints, bool showRulers, bool showAltGrid, bool showDrawingZones) {
            _showWaypoints = showWaypoints;
            // toggles persist to the layout rather than living only in
            // this session's memory
            var fb = _viewModel?.Data;
            if (fb != null) {
                bool changed = fb.ShowRulers != showRulers
                    || fb.ShowAltGrid != showAltGrid
                    || fb.ShowDrawingZones != showDrawingZones;
                fb.ShowRulers = showRulers;
                fb.ShowAltGrid = showAltGrid;
                fb.ShowDrawingZones = showDrawingZones;
                if (changed) _viewModel.HasUnsavedChanges = true;
            }
            GridLayer.Children.Clear();
            DrawGrid();
            DrawBorderAndRulers();
            RefreshCanvas();
        }

        public void SetWiresVisible(bool show) {
            _showWires = show;
            // The property pattern doubles as the null check. The model is changed and marked
            // unsaved only when its value differs, but the canvas is redrawn either way.
            if (_viewModel?.Data is { } fb && fb.ShowWires != show) {
                fb.ShowWires = show;
                _viewModel.HasUnsavedChanges = true;
            }
            RefreshCanvas();
        }

        /// <summary>
        /// Changes only the flag, with no redraw.
        /// </summary>
        public void SetSnapToGrid(bool snap) => _snapToGrid = snap;

        /// <summary>
        /// Resize the drawing canvas and sheet border, then redraw the
        /// grid and the canvas.
        /// </summary>
        public void ResizeCanvas(double width, double height) {
            DrawingCanvas.Width = width;
            DrawingCanvas.Height = height;
            SheetBorder.Width = width;
            SheetBorder.Height = height;
            DrawGrid();
            RefreshCanvas();
        }

        /// <summary>
        /// Set the spacing of the background grid, clamped to 1..200.
        /// </summary>
        public void SetGridSpacing(double spacing) {
            if (spacing < 1) spacing = 1;
            if (spacing > 200) spacing = 200;
            _gridSpacing = spacing;
            GridLayer.Children.Clear();
            DrawGrid();
        }

        public event EventHandler TitleBlockDoubleClicked;
        public event EventHandler CanvasRefreshed;

        /// <summary>
        /// Starting from a connection table row, finds the wire's opposite end, selects the wire
        /// and centres the view there. It returns without changing the selection if the wire or the
        /// destination cannot be found.
        /// </summary>
        private void GoToNextConnection(Guid wireId, IxdeLor.Models.ConnectionTable table)
        {
            var wire = _viewModel?.Wires.FirstOrDefault(w => w.Id == wireId);
            if (wire == null) return;

            // Determine which end of the wire connects to this part
            Guid? divisionRef = table?.SpliceId ?? table?.ConnectorId;
            // The table's SpliceId wins over its ConnectorId. If the wire's start end is this
            // part, the destination is the end side; otherwise it is the start side.
            bool isStart = wire.StartNode?.Id == divisionRef
                        || wire.StartSplice?.Id == divisionRef
                        || wire.StartLooseEnd?.Id == divisionRef;
            var nodeRef   = isStart ? wire.EndNode   : wire.StartNode;
            var spliceRef = isStart ? wire.EndSplice : wire.StartSplice;
            var looseRef  = isStart ? wire.EndLooseEnd : wire.StartLooseEnd;

            // Find the target element by Id
            var nodeTarget   = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeRef?.Id);
            var spliceTarget = _viewModel.Splices.FirstOrDefault(s => s.Id == spliceRef?.Id);
            var looseTarget  = _viewModel.Data.LooseEnds
                                    .FirstOrDefault(l => l.Id == looseRef?.Id);

            // The destination is looked up in order: node first, then splice, then loose end.
            Point2D? targetPos = nodeTarget != null ? nodeTarget.Position
                               : spliceTarget != null ? spliceTarget.Position
                               : looseTarget?.Position;

            // When the part has its table toggled on, aim at the table
            // offset instead of the part itself
            if (nodeTarget?.ShowConnectionTable == true)
                targetPos = new Point2D(nodeTarget.Position.X + nodeTarget.TableOffset.Width,
                                        nodeTarget.Position.Y + nodeTarget.TableOffset.Height);
            else if (spliceTarget?.ShowConnectionTable == true)
                targetPos = new Point2D(spliceTarget.Position.X + spliceTarget.TableOffset.Width,
                                        spliceTarget.Position.Y + spliceTarget.TableOffset.Height);

            // If the target is a connector, also check the rendered table control.
            // Match on either ConnectorId (connector tables) or SpliceId
            // (splice tables) so splice tables get the same "jump to table"
            // behavior as connectors.
            Guid? destinationId = nodeTarget?.Id ?? spliceTarget?.Id ?? looseTarget?.Id;
            // A rendered table in TablesLayer whose ConnectorId or SpliceId matches the
            // destination overrides both the part position and its table offset.
            var tableTarget = TablesLayer.Children.OfType<FrameworkElement>()
                .Where(v => destinationId != null &&
                            v.Tag is IxdeLor.Models.ConnectionTable tbl &&
                            (tbl.ConnectorId == destinationId || tbl.SpliceId == destinationId))
                .Select(v => v.Tag as IxdeLor.Models.ConnectionTable)
                .FirstOrDefault();

            if (tableTarget != null)
                targetPos = tableTarget.Position;

            if (targetPos == null) return;

            // Clear the multi-selection, select the wire and center the
            // view on the other end.
            ClearMultiSelection();
            _viewModel.SelectWire(wire);
            _highlightedWireId = wire.Id;
            CenterOnPosition(targetPos.Value);
            RefreshSelection();
        }
    }
}
