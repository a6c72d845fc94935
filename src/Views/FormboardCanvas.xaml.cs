/*
 * Holds the canvas's private state and implements tool switching, zoom, matching a drawn segment
 * against the selected bundle, and selecting an element by id with a pan to it. SetTool is where
 * every tool change goes through. It applies the release lock and turns an Image request into an
 * ImageLibraryRequested event plus the Select tool. It then syncs the tool radio buttons and tears
 * down state owned by tools being left. Finally it cancels any in-progress operation and sets the
 * cursor and hint, raising ToolReverted when the active tool differs from before or from what was
 * asked. SelectElement and HighlightWire record ids in the selection state and end with
 * RefreshSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;
using WpfPoint = System.Windows.Point;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : System.Windows.Controls.UserControl
    {
        #region Private State

        // Selection / highlight state
        private Guid _highlightedWireId;
        private Guid _selectedCoveringId;
        private Guid _sidebarHighlightId;
        private MergedWireSegment _selectedMergedSegment;

        // Arrow move state
        private ArrowAnnotation _movingArrow;
        private int _movingArrowPoint;
        private FormboardData _movingArrowBefore;
        private WpfPoint _movingArrowFrom;

        internal Func<WpfMessageBoxResult> BranchMergeAnswer;
        private bool _braidZoomHooked;
        private double? _coveringCacheScaleOverride;
        public const double DimensionSnapRadius = 30.0;
        /// <summary>
        /// 360 / 22.5 gives 16 allowed directions per full turn.
        /// </summary>
        public const double DimensionAngleStepDegrees = 22.5;
        private List<Func<UndoAction>> _multiDragUndo;
        private Canvas _coveringGroup;
        private double _lastBuiltTableWidth;
        private double _lastBuiltTableHeight;
        private const double SingleWireLineWidth = 1.75;
        /// <summary>The pen a single wire line is drawn with, under the name the exports use.</summary>
        public const double WirePenWidth = SingleWireLineWidth;
        /// <summary>
        /// How far past a direction change a wire of the given drawn width paints: the canvas marks
        /// the change only with the wire's round line join, which reaches half the width.
        /// </summary>
        public static double MissAlignedMarkerReach(double width) => width / 2;
        private WpfPoint? _pendingLibraryPlacePoint;
        private List<MergedWireSegment> _labelSeatMerged;
        private List<Geometry> _harnessLoomMasks;
        private bool _dragCarriesTable;
        /// <summary>
        /// Standard file dialog filter syntax: description|patterns pairs joined by '|', here two
        /// entries, the image types and all files.
        /// </summary>
        private const string ImageFileFilter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files (*.*)|*.*";
        private List<MergedWireSegment> _staticMergedSegments;
        /// <summary>
        /// Keyed by wire id; stamps are captured when a drag begins, so later steps can compare
        /// against the starting values.
        /// </summary>
        private Dictionary<Guid, double> _wireStampsAtDragStart;
        /// <summary>
        /// Keyed by node id; rotations are captured when a drag begins, so the drag can be measured
        /// against the starting angles.
        /// </summary>
        private Dictionary<Guid, double> _nodeRotationsAtDragStart;
        private const string AlignGuideTag = "alignGuide";
        private const string LabelSelectionOutlineTag = "selHighlight:branchLabel";
        private EdgeAutoScroller _edgeScroller;
        private const double LabelSeatTolerance = 6.0;
        private Dictionary<Guid, (FormboardWire, string)> _nativeCurveDragBefore;
        private FormboardData _waypointDragBefore;
        private FormboardData _wireDragBefore;

        // Attribute painting
        private bool _isPaintingStroke;
        private bool _paintingWireAttributes;
        private bool _painterArmedByKey;
        private bool _isVerticalConstraint;
        private bool _isHorizontalConstraint;
        private double _verticalConstraintX;
        private double _horizontalConstraintY;

        private List<MergedWireSegment> _dragSnapMergedCache;
        private Canvas _placementPreview;

        // Print page resizing
        private ScaleTransform _printPageInverseZoom;
        private ShapeAnnotation _resizingPrintPage;
        private int _resizingPrintPageCorner;
        private Point2D _resizingPrintPageAnchor;
        private FormboardData _resizingPrintPageBefore;

        // Release lock
        private bool _releaseLocked;
        private bool _releaseMenuGuardAttached;

        private Guid _drawnSelectedCoveringId;
        private MergedWireSegment _selectedLegFor;
        private List<MergedWireSegment> _selectedLegIn;
        private SheetTable _pendingSheetTable;
        private const int TwistPartnerLimit = 40;
        private Window _dialogOwnerOverride;
        private FormboardViewModel _viewModel;

        // Mouse state
        private bool _isPanning;
        private WpfPoint _lastMousePosition;
        private WpfPoint _panStart;
        /// <summary>
        /// Zoom is clamped to this range by SetZoom, so the readout runs from 10% to 1000%.
        /// </summary>
        private const double MinZoom = 0.1;
        private const double MaxZoom = 10.0;
        private const int MaxZoomHistory = 10;

        // Color code standard — determines wire color lookups, definitions, and naming
        private ColorCodeStandard _colorCodeStandard = ColorCodeStandard.SAE;

        // Clipboard for copy/paste
        private object _clipboardElement;
        /// <summary>
        /// Counts pastes; kept alongside the clipboard element.
        /// </summary>
        private int _pasteCount;

        // Segment drawing
        private bool _isDrawingSegment;

        // Dimension drawing
        private bool _isDrawingDimension;
        private WpfPoint _dimensionStartPoint;

        // Arrow drawing (click start → click end, like a dimension).
        private bool _isDrawingArrow;

        // Drawing / connector state
        private bool _isDrawingShape;
        private int _lastDragMoveTick;   // Environment.TickCount of the last drag flush
        // Set after a right-click rotates a selected board part, so the right-button-up
        // that follows doesn't also fall through and select what was right-clicked (which
        // would change the selection out from under the rotation just applied).
        private bool _suppressNextRightUp;
        private WpfPoint _shapeStartPoint;
        private FrameworkElement _shapePreviewEl;
        private WpfPoint _arrowStartPoint;
        private WireCovering _pendingCovering;
        private int _splineShapeStamp;
        private List<MergedWireSegment> _currentMergedSegments;

        // Marquee zoom
        private bool _isMarqueeZoomMode;
        private bool _isMarqueeZooming;
        private bool _isMarqueeUnzooming;
        private WpfPoint _marqueeZoomStart;
        private WpfPoint _marqueeZoomEnd;

        // Selection / drag state
        private bool _isSelecting;
        private bool _isDragging;
        private bool _hasDragMoved;
        private WpfPoint _selectionStart;
        private WpfPoint _dragStart;
        private UIElement _dragTarget;
        private object _dragTargetData;
        private double _dragInitialLeft;
        private double _dragInitialTop;
        private Point2D? _dragModelStartPosition;
        private Size2D? _dragLabelInitialOffset;
        private Point2D _dragDimensionOrigStart;
        private Point2D _dragDimensionOrigEnd;
        private Rect? _marqueeSelectionRect;
        private double _multiDragPrevDeltaX;
        private double _multiDragPrevDeltaY;
        private bool _multiDragLightweight;
        /// <summary>
        /// Dispatcher timer, so its ticks run on the UI thread.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _librarySaveTimer;

        // Image resizing
        private bool _isResizingImage;
        private FormboardImage _resizingImage;
        private ResizeHandle _resizingHandle;
        private Size2D _resizingOriginalSize;
        private WpfPoint _resizingStartPos;

        // Display options
        private bool _showWireLabels;
        private bool _showWaypoints;
        private bool _showDiameterLabels;

        // Refresh state
        private bool _canvasHandlersAttached;
        /// <summary>
        /// Data snapshots compared across refreshes; the flags below track whether a refresh is
        /// queued or can be skipped.
        /// </summary>
        private FormboardData _tableVisualData;
        private FormboardData _drawnData;
        private bool _shownUnchanged;
        private bool _refreshPending;
        internal bool _fastWireRefresh;
        private WireDragOverlay _wireDragOverlay;
        /// <summary>
        /// Static, so the timing is shared by every canvas instance.
        /// </summary>
        internal static double TableDrawMs;
        private static int _refreshCounter;

        #endregion

        #region Tool Management

        /// <summary>
        /// Switches the active tool. It first lets the release lock rewrite the request. Next it
        /// resets the state of tools being left and abandons any in-progress drawing. Last it
        /// updates the cursor, hint, focus and toolbar. Calling it with the tool already active
        /// still cancels the current operation and refreshes the hint.
        /// </summary>
        public void SetTool(string tool)
        {
            // Passed by ref, so the lock check may replace the name before anything else reads it;
            // both previous and requested are taken after this call.
            RefuseToolForReleaseLock(ref tool);   // Release-lock enforcement — connector mutations
            var previous = _currentTool;
            // Holds the name after the lock check but before the Image substitution, so the final
            // comparison can spot the Image-to-Select swap even when the previous tool was already
            // Select.
            var requested = tool;

            // Image tool opens the library — the tool itself is not a persistent state
            if (tool == "Image")
            {
                // With no subscriber the request just falls through to the Select tool.
                ImageLibraryRequested?.Invoke(this, EventArgs.Empty);
                tool = "Select";
            }

            _currentTool = tool;
            // The canvas's tool buttons follow, so a tool that ended itself can be chosen again;
            // a tool they lack clears them all.
            foreach (var radio in ToolRadios.Children.OfType<RadioButton>())
                radio.IsChecked = Equals(radio.Tag, tool);
            // Sheet table mode is one-shot: the next board click is where the table
            // goes. Switching tools drops an un-placed pending table.
            _pendingSheetTable = null;
            // Teardown runs only for tools being left behind, so re-choosing Connector keeps its
            // placement state.
            if (tool != "Connector")
                ResetConnectorPlacement();
            if (tool != "Dimension")
                HideDimensionSnapMarker();
            if (tool != "PaintAttributes")
            {
                // Both painting flags are cleared before the stroke ends, so the hint below shows
                // the sleeve text the next time PaintAttributes is entered via SetTool alone.
                _paintingWireAttributes = false;
                _painterArmedByKey = false;
                EndPaintStroke();
            }

            // Current line/shape/connector drawing is one-shot: switching tools abandons
            // the in-progress element (no half-built line left behind) and clears any
            // first-click point the new tool's numbered-click wizard would otherwise
            // resume from — a fresh mode always starts clean (#64f683d2).
            CancelCurrentOperation();

            // Both named arms yield the crosshair; Select, Symbol and any other name get the
            // arrow.
            Cursor = tool switch
            {
                "Connector" or "Branch" or "Splice" => System.Windows.Input.Cursors.Cross,
                "Dimension" or "ShapeLine" or "ShapeNail" or "Text" or "Note"
                    or "BranchLabel" or "Image" or "Arrow" or "Covering"
                    or "ShapeRectangle"
                    or "ShapePrintPage"
                    or "ShapeEllipse"
                    or "PaintAttributes"
                    or "ShapeWireFork" or "ShapeConnectorHolder"
                    or "ShapeRevisionCloud" => System.Windows.Input.Cursors.Cross,
                _ => System.Windows.Input.Cursors.Arrow,
            };

            // Runs after the teardown above, so the hint reads the already-reset painting flag and
            // the current PlacementConnector and pending covering.
            ShowToolHint(tool);

            // Give keyboard focus back to the control when entering a drawing tool,
            // so Enter closes an open polygon immediately.
            if (tool != "Select")
                Focus();

            // Fire event so toolbar stays in sync when reverting a requested tool
            // (switching from "Image" to "Select" leaves the toolbar highlighting Image)
            if (previous != tool || requested != tool)
                ToolReverted?.Invoke(this, tool);
        }

        /// <summary>
        /// Enters Covering placement mode for the given template: the next wire
        /// clicked gets it. Called by the toolbar Covering-wire buttons.
        /// </summary>
        public void EnterCoveringMode(WireCovering covering)
        {
            // Stored before SetTool runs, so the hint it shows can name this covering's Type.
            _pendingCovering = covering;
            SetTool("Covering");
        }

        /// <summary>Shows a brief editing hint in the tool indicator.</summary>
        private void ShowToolHint(string tool)
        {
            // Unlisted tools, Select among them, hide the indicator instead of showing text.
            switch (tool)
            {
                case "Connector":
                    // With a connector chosen for placement the hint names its part number and the
                    // rotate keys; otherwise a generic prompt is shown.
                    ShowToolIndicator(PlacementConnector != null
                        ? $"Placing {PlacementConnector.PartNumber} — click to place; right-click or ← → rotates; Esc cancels"
                        : "Connector — click to place; Esc to cancel");
                    break;
                case "Splice":
                    ShowToolIndicator("Splice — click to place; Esc to cancel");
                    break;
                case "Branch":
                    ShowToolIndicator("Branch — click on a wire to add a branch point; Esc to cancel");
                    break;
                case "Text":
                    ShowToolIndicator("Text — click to place text; Esc to cancel");
                    break;
                case "Note":
                    ShowToolIndicator("Note — click to place a note; Esc to cancel");
                    break;
                case "BranchLabel":
                    ShowToolIndicator("Label — click a wire to add a branch label; Esc to cancel");
                    break;
                case "Dimension":
                    ShowToolIndicator("Dimension — click start point, then end point; Esc to cancel");
                    break;
                case "Arrow":
                    ShowToolIndicator("Arrow — click start, then end; Esc to cancel");
                    break;
                case "ShapeRectangle":
                    ShowToolIndicator("Rectangle — click two corners; Esc to cancel");
                    break;
                case "ShapeEllipse":
                    ShowToolIndicator("Ellipse — click two corners; Esc to cancel");
                    break;
                case "ShapeLine":
                    ShowToolIndicator("Line — click start and end; Esc to cancel");
                    break;
                case "ShapeRevisionCloud":
                    ShowToolIndicator("Revision Cloud — click two corners around the change; Esc to cancel");
                    break;
                case "ShapePrintPage":
                    // Names the page about to be drawn: with 2 print pages already present the
                    // hint reads "Print Page 3".
                    ShowToolIndicator($"Print Page {PrintPageCount + 1} — click two corners around what goes on this page; Esc when done");
                    break;
                case "ShapeNail":
                    ShowToolIndicator("Nail — click the board for each one; Esc when done");
                    break;
                case "ShapeWireFork":
                    ShowToolIndicator("Wire Fork — click the board for each one; Esc when done");
                    break;
                case "ShapeConnectorHolder":
                    ShowToolIndicator("Connector Holder — click the board for each one; Esc when done");
                    break;
                case "PaintAttributes":
                    // Wire-attribute painting names the template; a null template yields an empty
                    // name in the interpolated text.
                    ShowToolIndicator(_paintingWireAttributes
                        ? $"Paint {PaintTemplate?.Name} — click a wire to place its label; drag across wires to repeat; Esc to finish"
                        : "Paint sleeve — click a bundle; V/H hold a column or row; Esc to cancel");
                    break;
                case "Covering":
                    // Names the covering's Type when a template is pending, as set by
                    // EnterCoveringMode.
                    ShowToolIndicator(_pendingCovering != null
                        ? $"Covering — click a wire to apply {_pendingCovering.Type}; Esc to cancel"
                        : "Covering — click a wire to apply; Esc to cancel");
                    break;
                case "Symbol":
                    ShowToolIndicator("Click on the board to place; Esc to cancel");
                    break;
                default:
                    HideToolIndicator();
                    break;
            }
        }

        private void ShowToolIndicator(string text)
        {
            ToolModeText.Text = text;
            ToolModeIndicator.Visibility = Visibility.Visible;
        }

        private void HideToolIndicator()
        {
            // Collapsed rather than Hidden, so the indicator gives up its layout space.
            ToolModeIndicator.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Zoom Management

        /// <summary>
        /// Always the clamped value, since SetZoom is the only setter shown.
        /// </summary>
        public double DisplayZoom => _zoom;

        public void SetZoom(double zoom)
        {
            // Out-of-range requests are pinned, not rejected: 15 becomes 10 and shows "1000%",
            // 0.05 becomes 0.1 and shows "10%".
            _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
            // The same factor on both axes keeps the board's aspect ratio.
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;
            // F0 rounds to whole percent: a zoom of 1.234 reads "123%".
            ZoomDisplay.Text = $"{_zoom * 100:F0}%";
        }

        public void ResetView()
        {
            // History is saved before a reset, so the previous view can be restored.
            PushZoomHistory();
            // Resets to 100% and zero pan; history was pushed first, so it holds the view from
            // before the reset.
            SetZoom(1.0);
            PanTransform.X = 0;
            PanTransform.Y = 0;
        }

        #endregion

        #region Title block

        public void UpdateTitleBlock(string projectName, string drawnBy, string revision)
        {
            DrawFormboardTitleBlock();
        }

        #endregion

        #region Segment Selection

        /// <summary>
        /// True when the segment matches the selected merged segment or one of its selected legs
        /// within 5 units at each end. The match is direction-sensitive: with the selection running
        /// (100,0) to (200,0), the segment (103,0)-(198,0) matches (3 and 2 units off), but
        /// (200,0)-(100,0) does not.
        /// </summary>
        private bool IsSegmentSelected(Point2D segStart, Point2D segEnd)
        {
            // Nothing selected means no segment can match, and no legs are examined.
            if (_selectedMergedSegment == null) return false;

            if (_selectedMergedSegment.Start.DistanceTo(segStart) < 5 &&
                _selectedMergedSegment.End.DistanceTo(segEnd) < 5)
                return true;

            // Legs are checked only after the whole merged segment fails to match.
            foreach (var leg in SelectedLegSegments())
            {
                if (leg.Start.DistanceTo(segStart) < 5 &&
                    leg.End.DistanceTo(segEnd) < 5)
                    return true;
            }

            return false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unlike SelectElement, this leaves node, splice and other selections in place and only
        /// swaps the highlighted wire.
        /// </summary>
        public void HighlightWire(Guid wireId)
        {
            _highlightedWireId = wireId;
            RefreshSelection();
        }

        /// <summary>
        /// Selects an element in the canvas and pans to it.
        /// </summary>
        public void SelectElement(Guid id, string type)
        {
            // Clear all previous selections first
            ClearMultiSelection();

            switch (type)
            {
                case "node":
                    // The id is recorded even when no view model or matching node exists; then
                    // only the pan and view-model selection are skipped.
                    _selectedNodes.Add(id);
                    var node = _viewModel?.Nodes.FirstOrDefault(n => n.Id == id);
                    if (node != null)
                    {
                        _viewModel.SelectNode(node);
                        CenterOnPosition(node.Position);
                    }
                    break;

                case "wire":
                    // Wires go to the highlight field, not a selection set.
                    _highlightedWireId = id;
                    var wire = _viewModel?.Wires.FirstOrDefault(w => w.Id == id);
                    if (wire != null)
                    {
                        Point2D? tableCenter = null;

                        // Pan to outbound end's connection table center if present
                        if (wire.StartNode is { ShowConnectionTable: true } outNode)
                        {
                            // A table's center is the owner's position plus TableOffset: a node at
                            // (100,50) with offset (40,-20) gives (140,30). The order checked is
                            // start node, start splice, end node, end splice, and the first one
                            // showing a table wins.
                            tableCenter = new Point2D(outNode.Position.X + outNode.TableOffset.Width,
                                                      outNode.Position.Y + outNode.TableOffset.Height);
                        }
                        else if (wire.StartSplice is { ShowConnectionTable: true } outSplice)
                        {
                            tableCenter = new Point2D(outSplice.Position.X + outSplice.TableOffset.Width,
                                                      outSplice.Position.Y + outSplice.TableOffset.Height);
                        }
                        // Or inbound end's connection table center
                        else if (wire.EndNode is { ShowConnectionTable: true } inNode)
                        {
                            tableCenter = new Point2D(inNode.Position.X + inNode.TableOffset.Width,
                                                      inNode.Position.Y + inNode.TableOffset.Height);
                        }
                        else if (wire.EndSplice is { ShowConnectionTable: true } inSplice)
                        {
                            tableCenter = new Point2D(inSplice.Position.X + inSplice.TableOffset.Width,
                                                      inSplice.Position.Y + inSplice.TableOffset.Height);
                        }

                        if (tableCenter.HasValue)
                        {
                            CenterOnPosition(tableCenter.Value);
                        }
                        else
                        {
                            // Center on the bounds of the wire's visual points
                            var vpts = wire.GetVisualPoints(_viewModel?.Data.StubOutLength ?? 0);
                            // Centers on the middle of the bounding box of the drawn points:
                            // points (0,0), (100,40) and (60,-20) give (50,10).
                            if (vpts.Count > 0)
                            {
                                double minX = vpts.Min(p => p.X), maxX = vpts.Max(p => p.X);
                                double minY = vpts.Min(p => p.Y), maxY = vpts.Max(p => p.Y);
                                CenterOnPosition(new Point2D((minX + maxX) / 2, (minY + maxY) / 2));
                            }
                            else
                            {
                                var startPos = wire.StartNode?.Position ?? wire.StartSplice?.Position;
                                var endPos = wire.EndNode?.Position ?? wire.EndSplice?.Position;
                                // With both ends known the view centers on their midpoint; with
                                // only the start known it centers there, and with only the end
                                // known it does not pan.
                                if (startPos.HasValue && endPos.HasValue)
                                {
                                    CenterOnPosition(new Point2D(
                                        (startPos.Value.X + endPos.Value.X) / 2,
                                        (startPos.Value.Y + endPos.Value.Y) / 2));
                                }
                                else if (startPos.HasValue)
                                {
                                    CenterOnPosition(startPos.Value);
                                }
                            }
                        }

                    }
                    break;

                case "splice":
                    var splice = _viewModel?.Splices.FirstOrDefault(sp => sp.Id == id);
                    var spliceTable = _viewModel?.ConnectionTables.FirstOrDefault(t => t.SpliceId == id);
                    // A splice showing its table without its own symbol selects the table instead;
                    // if no table is found, nothing is selected for this splice.
                    if (splice != null && splice.ShowConnectionTable && !splice.ShowSpliceSymbol)
                    {
                        // This is a splice showing its attached connection table: select the
                        // table (which has a visible move handle/highlight) and pan to the
                        // table rather than centering on the hidden splice symbol (#831f23f0).
                        if (spliceTable != null)
                        {
                            _selectedTables.Add(spliceTable.Id);
                            // When the table's id equals AutoTableId(id), the position comes from
                            // the splice position plus TableOffset; otherwise the table's stored
                            // Position is used.
                            var tablePos = spliceTable.Id != AutoTableId(id)
                                ? spliceTable.Position
                                : new Point2D(splice.Position.X + splice.TableOffset.Width,
                                              splice.Position.Y + splice.TableOffset.Height);
                            CenterOnPosition(tablePos);
                        }
                        break;
                    }
                    if (splice != null)
                    {
                        _selectedSplices.Add(id);
                        CenterOnPosition(splice.Position);
                    }
                    break;

                case "looseEnd":
                    _selectedLooseEnds.Add(id);
                    var loose = _viewModel?.LooseEnds.FirstOrDefault(l => l.Id == id);
                    if (loose != null)
                    {
                        CenterOnPosition(loose.Position);
                    }
                    break;
                case "branch":
                    _selectedBranchNodes.Add(id);
                    var branch = _viewModel?.BranchNodes.FirstOrDefault(b => b.Id == id);
                    if (branch != null)
                    {
                        CenterOnPosition(branch.Position);
                    }
                    break;

                case "label":
                    // Labels go to the sidebar highlight field rather than a selection set.
                    _sidebarHighlightId = id;
                    var label = _viewModel?.BranchLabels.FirstOrDefault(l => l.Id == id);
                    if (label != null)
                    {
                        CenterOnPosition(label.Position);
                    }
                    break;
                    
                case "note":
                    _selectedNotes.Add(id);
                    var note = _viewModel?.Notes.FirstOrDefault(n => n.Id == id);
                    if (note != null)
                    {
                        CenterOnPosition(note.Position);
                    }
                    break;
            }

            // Runs for every type, including unknown ones, so the display always reflects the
            // cleared selection.
            RefreshSelection();
        }

        #endregion
    }
}
