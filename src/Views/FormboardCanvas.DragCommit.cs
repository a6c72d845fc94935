using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;
using Point = IxdeLor.Models.Point2D;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    #region Multi-Drag Undo

    /// <summary>Pointer-cross alignment guides for the locked node: a dashed vertical line at the
    /// pointer's X and a dashed horizontal line at its Y, each axis drawn only when given.
    /// A null axis draws nothing.</summary>
    private void DrawAlignmentGuides(double? x, double? y)
    {
        // Old guides are removed first so repeated calls during a drag never stack lines.
        ClearAlignmentGuides();
        if (x == null && y == null) return;
        var brush = new SolidColorBrush(Color.FromRgb(91, 155, 213));
        // A NaN width or height means the canvas has no explicit size, so a guide falls back to a
        // span of 10000.
        double canvasW = double.IsNaN(DrawingCanvas.Width) ? 10000 : DrawingCanvas.Width;
        double canvasH = double.IsNaN(DrawingCanvas.Height) ? 10000 : DrawingCanvas.Height;
        if (x != null)
        {
            InteractionLayer.Children.Add(new Line
            {
                X1 = x.Value, Y1 = 0, X2 = x.Value, Y2 = canvasH,
                Stroke = brush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 5, 4 },
                IsHitTestVisible = false, Tag = AlignGuideTag
            });
        }
        if (y != null)
        {
            InteractionLayer.Children.Add(new Line
            {
                X1 = 0, Y1 = y.Value, X2 = canvasW, Y2 = y.Value,
                Stroke = brush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 5, 4 },
                IsHitTestVisible = false, Tag = AlignGuideTag
            });
        }
    }

    /// <summary>Hides and releases the current drag: the drop handler for a grabbed visual. Registers
    /// the undo entry for a dragged label with its new offset.</summary>
    private void EndDrag()
    {
        // Captured before anything below runs, because a cancelled merge resets _hasDragMoved to
        // false later on. A drag that did move still counts as a drag after that reset.
        bool wasClick = !_hasDragMoved;
        // Capture the dragged element before the cleanup below nulls _dragTargetData: a table view's
        // in-place refresh target depends on it (NodeConnectorView vs a waypoint / label-only view).
        var dragTargetData = _dragTargetData;
        // The fast-refresh modes are switched off before committing, so the final refresh below is
        // not a lightweight one.
        ClearAlignmentGuides();
        _fastWireRefresh = false;
        _multiDragLightweight = false;
        try
        {
            // If a sleeve/label was dragged, snap its wire end to its target
            // bundle's outgoing point so the two stay connected (no-op if a leader end was moved,
            // or when the drag was cancelled before any movement).
            if (_hasDragMoved && _dragTargetData is BranchLabel
                dragLabel && dragLabel.ShowLeaderLine && dragLabel.LeaderLineEndPoint.HasValue)
            {
                // Leader end dragged to arbitrary pos:
                // the wire end follows exactly where the user dropped, no snapping.
            }
            else if (_hasDragMoved)
            {
                if (_dragTargetData is BranchLabel snapLabel)
                    SnapSleeveToBundle(snapLabel, quiet: false);
            }
            // A single-selection drag of a branch node offers to merge it onto a parent wire.
            // A multi-selection drag skips this.
            bool mergeApplied = false, undoCancelled = false;
            // A merge is offered only when at most one item is selected, so a multi-selection drag
            // never prompts.
            if (_hasDragMoved && TotalMultiSelectionCount <= 1)
            {
                if (_dragTargetData is BranchNode movedNode)
                {
                    var mr = OfferBranchMerge(movedNode);
                    mergeApplied = mr == MessageBoxResult.Yes;
                    undoCancelled = mr == MessageBoxResult.Cancel;
                    if (undoCancelled)
                    {
                        // Cancel: restore the sheet as it was before the move.
                        _viewModel!.RestoreSheet(_wireDragBefore!);
                        // Clearing _hasDragMoved makes every later step skip the dropped move:
                        // label follow, length clearing, layout defaults and the undo record. This
                        // relies on _wireDragBefore having been captured when the drag began.
                        _hasDragMoved = false;
                    }
                    else if (!mergeApplied)
                    {
                        SnapBranchNodeToParentCurve(movedNode);
                    }
                }
            }
            _dragSnapMergedCache = null;
            // Conn.5q/5s: on commit, carry the labels that followed the bundle along and snap their
            // sleeve ends to where the bundle landed.
            _labelsMovedByDrag = _hasDragMoved ? FollowBundleLabels(null) : new List<BranchLabel>();
            // Register undo for label drag
            if (_hasDragMoved && _viewModel != null && _dragLabelInitialOffset.HasValue &&
                _dragTargetData is ExtraViewTag labelTag)
            {
                var view = labelTag.View;
                // Both offsets are read at commit time. Undo and redo then reapply these values
                // instead of whatever the view holds later.
                var oldOffset = _dragLabelInitialOffset.Value;
                var newOffset = view.Offset;
                _viewModel.UndoManager.RegisterAction(new UndoAction
                {
                    Type = UndoActionType.WorkbenchEdit,
                    Description = $"Move {Connector.ViewDisplayName(view.ViewType)} view of {labelTag.Node.Designator}",
                    UndoCallback = () =>
                    {
                        view.Offset = oldOffset;
                        RefreshCanvas();
                    },
                    RedoCallback = () =>
                    {
                        view.Offset = newOffset;
                        RefreshCanvas();
                    }
                });
                _viewModel.HasUnsavedChanges = true;
            }
            // Preserve arrow selection across refresh after drag
            if (_dragTargetData is ArrowAnnotation movedArrow)
                _selectedArrows.Add(movedArrow.Id);
            else if (_dragTargetData is ShapeAnnotation movedShape
                && !IxdeLor.Services.PrintPages.IsPage(movedShape))
                _selectedShapes.Add(movedShape.Id);
            else if (_dragTargetData is DimensionAnnotation movedDimension)
                _selectedDimensions.Add(movedDimension.Id);
            // A dragged designator, part number or manufacturer label stores its layout as the
            // part's default.
            if (_hasDragMoved)
            {
                var labelNode = _dragTargetData switch
                {
                    NodeDesignatorTag t => t.Node,
                    NodePartNumberTag t => t.Node,
                    NodeManufacturerTag t => t.Node,
                    _ => null,
                };
                // A label layout is saved only for a node that has a connector. Other dragged
                // targets map to null and are skipped.
                if (labelNode?.Connector != null)
                    SaveNodeLabelLayoutAsPartDefault(labelNode);
            }
            // Length constraints on the wires attached to a moved connector no longer
            // match their route, so they are cleared unless the wire keeps its measured lengths.
            if (_hasDragMoved
                && (_dragTargetData is FormboardNode or FormboardSplice or BranchNode or FormboardLooseEnd)
                && _viewModel != null)
            {
                foreach (var wire in _viewModel.Wires)
                {
                    bool touchesMoved = _dragTargetData switch
                    {
                        FormboardNode n => wire.StartNode?.Id == n.Id || wire.EndNode?.Id == n.Id,
                        FormboardSplice s => wire.StartSplice?.Id == s.Id || wire.EndSplice?.Id == s.Id,
                        // A branch node affects its parent wire and every wire its drag moves.
                        BranchNode b => wire.Id == b.ParentWireId || BranchDragMovesWire(wire.Id),
                        FormboardLooseEnd le => wire.StartLooseEnd?.Id == le.Id || wire.EndLooseEnd?.Id == le.Id,
                        _ => false,
                    };
                    // A wire flagged to keep its measured route lengths keeps its constraints even
                    // when its end moves.
                    if (touchesMoved && !wire.PreserveMeasuredRouteLengths)
                    {
                        wire.SegmentLengthConstraints.Clear();
                        wire.LegLengthConstraints.Clear();
                    }
                }
            }
            // Merge pending undo sub-actions into one compound
            if (_nativeCurveDragBefore != null)
            {
                CommitWireRoutingUndo(_nativeCurveDragBefore, "Reshape curve", LabelFollowUndoActions());
                _nativeCurveDragBefore = null;
                _nativeCurveDragTargets.Clear();
            }
            else if (_waypointDragBefore != null && _viewModel != null)
            {
                LabelFollowUndoActions();
                _multiDragUndo = null;
                // Lengths set on a route that this move actually reroutes are stale — the
                // route no longer passes through the old points. An untouched wire keeps them.
                if (_hasDragMoved)
                {
                    // Runs before RecordSheetEdit so the cleared lengths fall inside the same undo
                    // step as the move.
                    ClearLengthsSetOnMovedRoutes(_waypointDragBefore);
                    _viewModel.RecordSheetEdit("Move waypoint", _waypointDragBefore);
                }
            }
            else if (_wireDragBefore != null && _viewModel != null)
            {
                LabelFollowUndoActions();
                // This must be read before _multiDragUndo is nulled on the next line. Otherwise
                // every multi-selection move would be named after the dragged element.
                bool hadMultiSel = _multiDragUndo != null && TotalMultiSelectionCount >= 2;
                _multiDragUndo = null;
                if (_hasDragMoved)
                {
                    _viewModel.RecordSheetEdit(hadMultiSel ? "Move selection" : _dragTargetData switch
                    {
                        FormboardNode n => $"Move {n.Designator}",
                        FormboardSplice s => $"Move {s.Designator}",
                        FormboardLooseEnd le => $"Move {le.Designator}",
                        BranchNode => mergeApplied ? "Merge branch node onto wire" : "Move branch node",
                        _ => "Move selection",
                    }, _wireDragBefore);
                }
            }
            else if (_multiDragUndo != null)
            {
                CommitMultiDragUndo();
            }
            else if (_viewModel != null && _dragModelStartPosition.HasValue && _dragTargetData != null)
            {
                RegisterMoveUndo(_dragTargetData, _dragModelStartPosition.Value, _dragCarriesTable,
                                 LabelFollowUndoActions());
            }
            // Otherwise flush any pending label-follow undo on its own.
            else
            {
                CommitLabelFollowUndo();
            }
            // The reset comes after the commit branches because they read these fields, and must
            // stay there. The next drag starts from this cleared state.
            _waypointDragBefore = null;
            _wireDragBefore = null;
            _branchDragPoints.Clear();
            _lockedWaypoints.Clear();
            _isDragging = false;
            _dragTarget = null;
            _dragTargetData = null;
            _dragModelStartPosition = null;
            _dragLabelInitialOffset = null;
            _dragAssociated.Clear();
            _dragCarriesTable = false;
            // Capture may be held by the control or by DrawingCanvas, so both are released.
            if (IsMouseCaptured) ReleaseMouseCapture();
            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
            // A merge or a cancel changes the sheet itself, so it needs a full redraw. A plain
            // click only needs the selection redrawn. A real move takes the lighter refresh keyed
            // to the element captured before the reset.
            if (mergeApplied || undoCancelled)
                RefreshCanvas();
            else if (wasClick)
                RefreshSelection();
            else
                RefreshAfterDrag(dragTargetData);
        }
        catch (Exception ex)
        {
            // Any failure is logged and not rethrown.
            LogService.Error("FormboardCanvas", "EndDrag failed", ex);
        }
    }
    #endregion
}
