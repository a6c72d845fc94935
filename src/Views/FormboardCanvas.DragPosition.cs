/*
 * Turns the dragged visual's new top-left canvas position into model changes, choosing the update
 * by the runtime type of the dragged object. Bodies such as nodes, splices, connectors, branch
 * nodes, loose ends and images convert the top-left into the centre or anchor their Position
 * stores. Most label tags add the drag delta to an offset captured at drag start, and dimension,
 * arrow and shape annotations translate the endpoints they had when the drag began. The method
 * reads drag-start state kept on the class (_dragInitialLeft/_dragInitialTop,
 * _dragLabelInitialOffset, _dragDimensionOrigStart/End, _dragArrowOrigWaypoints, _dragTarget) and
 * ends by calling UpdateDraggedLabelAngle.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaMatrix = System.Windows.Media.Matrix;
using MediaPoint = System.Windows.Point;
using MediaRect = System.Windows.Rect;
using MediaSize = System.Windows.Size;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>
/// Interactive canvas for viewing and editing formboards.
/// Supports pan, zoom, label dragging, and wire creation.
/// </summary>
public partial class FormboardCanvas : UserControl
{
    /// <summary>
    /// newPosition is the dragged element's top-left in canvas space. A data object of any type not
    /// listed below leaves the model untouched, but UpdateDraggedLabelAngle still runs.
    /// </summary>
    private void UpdateDraggedElementPosition(object? data, Point2D newPosition)
    {
        try
        {
        switch (data)
        {
            case FormboardNode node:
                // The drop point is the part window's top-left; the node's Position is
                // its connection anchor inside that window, so wire endpoints (stored
                // in the same origin) stay aligned.
                ResolveNodeImageSource(node, out var partImg, out var partAnchor, out var partCap);
                // partAnchor is used as a fraction of the displayed box. For example, a drop at
                // (100,50) with anchor (0.5,0.2) and a 40x30 box gives a hit origin of (120,56).
                var (partW, partH) = HarnessNodeGeometry.DisplayBox(node,
                    HarnessNodeGeometry.AspectOf(partImg), partCap);
                // A horizontally flipped part mirrors the anchor across the box, so an anchor X of
                // 0.25 is used as 0.75.
                double relX = node.GetFlippedH() ? 1.0 - partAnchor.X : partAnchor.X;
                var newHitOrigin = new Point2D(newPosition.X + relX * partW,
                    newPosition.Y + partAnchor.Y * partH);
                // Unless the table moves with this drag, the node's movement is subtracted from
                // TableOffset so its connection table stays put on the board. Moving +20 in X
                // turns an offset width of 50 into 30. This must run before Position is
                // overwritten, because it reads the old position.
                if (!_dragCarriesTable && !_selectedTables.Contains(AutoTableId(node.Id)))
                {
                    node.TableOffset = new Size2D(
                        node.TableOffset.Width - (newHitOrigin.X - node.Position.X),
                        node.TableOffset.Height - (newHitOrigin.Y - node.Position.Y));
                }
                node.Position = newHitOrigin;

                // Keep wire endpoints in sync
                if (_viewModel is not null)
                {
                    // Wire endpoints are matched by Id, so each wire's own StartNode/EndNode
                    // object gets the new position, whichever instance it holds.
                    foreach (var wire in _viewModel.Wires)
                    {
                        if (wire.StartNode?.Id == node.Id) wire.StartNode.Position = newHitOrigin;
                        if (wire.EndNode?.Id == node.Id) wire.EndNode.Position = newHitOrigin;
                    }
                }
                break;

            case FormboardConnector conn:
                // A connector's Position is its centre, so half its width and height are added to
                // the top-left.
                conn.Position = new Point2D(newPosition.X + conn.Width / 2, newPosition.Y + conn.Height / 2);
                break;

            case BranchNode branch:
                // The branch node's visual box is Diameter + 6 on each side. A diameter of 10
                // gives a 16x16 box, so a drop at (0,0) puts the centre at (8,8).
                var abNodeDiam = branch.Diameter + 6.0;
                var abVisualHeight = branch.Diameter + 6;
                var newBNodeCenter = new Point2D(newPosition.X + abNodeDiam / 2,
                    newPosition.Y + abVisualHeight / 2);
                branch.Position = newBNodeCenter;
                // Called after Position is set, with the same new centre.
                MoveCapturedBranchPoints(branch, newBNodeCenter);
                break;

            case FormboardSplice splice:
                // A splice's box is Size + 10 square. Size 8 gives 18, so the centre lies 9 right
                // of and 9 below the drop point.
                var sSize = splice.Size + 10.0;
                var newSCenter = new Point2D(newPosition.X + sSize / 2, newPosition.Y + sSize / 2);
                // Same table-offset compensation as for nodes: the splice's auto table stays fixed
                // unless it is being carried along.
                if (!_dragCarriesTable && !_selectedTables.Contains(AutoTableId(splice.Id)))
                {
                    splice.TableOffset = new Size2D(
                        splice.TableOffset.Width - (newSCenter.X - splice.Position.X),
                        splice.TableOffset.Height - (newSCenter.Y - splice.Position.Y));
                }
                splice.Position = newSCenter;
                // Wires whose start or end splice has this Id get the new centre, keeping their
                // endpoints on the splice.
                if (_viewModel is not null)
                    foreach (var wire in _viewModel.Wires)
                    {
                        if (wire.StartSplice?.Id == splice.Id) wire.StartSplice.Position = newSCenter;
                        if (wire.EndSplice?.Id == splice.Id) wire.EndSplice.Position = newSCenter;
                    }
                break;

            case FormboardLooseEnd looseEnd:
                var hitSize = LooseEndHitSize(looseEnd);
                // The loose end is a square of LooseEndHitSize, and its Position is that square's
                // centre.
                var newCenter = new Point2D(newPosition.X + hitSize / 2.0, newPosition.Y + hitSize / 2.0);
                looseEnd.Position = newCenter;
                break;

            case ConnectionTable table:
                var tableEl = _dragTarget as FrameworkElement;
                var tableCenterX = newPosition.X + (tableEl?.ActualWidth ?? 0) / 2.0;
                var tableCenterY = newPosition.Y + (tableEl?.ActualHeight ?? 0) / 2.0;
                // When a model start position was captured, the centre becomes that start plus the
                // drag delta, which keeps the original grab point under the cursor. Otherwise it
                // is derived from the element's actual size. A target that is not a
                // FrameworkElement counts as size 0, so the centre is the top-left itself.
                SetTableCenter(table, _dragModelStartPosition is { } tableStart
                    ? new Point2D(tableStart.X + newPosition.X - _dragInitialLeft,
                        tableStart.Y + newPosition.Y - _dragInitialTop)
                    : new Point2D(tableCenterX, tableCenterY));
                break;

            case NodeDesignatorTag designatorTag:
                var node1 = designatorTag.Node;
                // With no offset captured at drag start, the label is left as it is. Otherwise the
                // new offset is the start offset plus the distance moved: start offset (5,-10),
                // start left 100, drop at 112 gives a width of 17.
                if (_dragLabelInitialOffset is null) break;
                Size2D currentOffset = _dragLabelInitialOffset!.Value;
                node1.DesignatorOffset = new Size2D(
                    currentOffset.Width + (newPosition.X - _dragInitialLeft),
                    currentOffset.Height + (newPosition.Y - _dragInitialTop));
                break;

            case ExtraViewTag extraTag:
                if (_dragLabelInitialOffset is null) break;
                var currentOffset3 = _dragLabelInitialOffset!.Value;

                // Store the dragged delta on top of the view's initial offset.
                extraTag.View.Offset = new Size2D(
                    currentOffset3.Width + (newPosition.X - _dragInitialLeft),
                    currentOffset3.Height + (newPosition.Y - _dragInitialTop));
                break;

            case NodePartNumberTag partTag:
                var node2 = partTag.Node;
                if (_dragLabelInitialOffset is null) break;
                Size2D pnOffset = _dragLabelInitialOffset!.Value;
                node2.PartNumberOffset = new Size2D(
                    pnOffset.Width + (newPosition.X - _dragInitialLeft),
                    pnOffset.Height + (newPosition.Y - _dragInitialTop));
                break;

            case NodeManufacturerTag mfgTag:
                var node3 = mfgTag.Node;
                if (_dragLabelInitialOffset is null) break;
                Size2D mfgOffset = _dragLabelInitialOffset!.Value;
                node3.ManufacturerOffset = new Size2D(
                    mfgOffset.Width + (newPosition.X - _dragInitialLeft),
                    mfgOffset.Height + (newPosition.Y - _dragInitialTop));
                break;

            case SpliceDesignatorTag spliceTag:
                var splice2 = spliceTag.Splice;
                if (_dragLabelInitialOffset is null) break;
                Size2D currentOffset2 = _dragLabelInitialOffset!.Value;
                splice2.LabelOffset = new Size2D(
                    currentOffset2.Width + (newPosition.X - _dragInitialLeft),
                    currentOffset2.Height + (newPosition.Y - _dragInitialTop));
                break;

            case BranchNodeLabelTag abBNodeTag:
                var branch1 = abBNodeTag.Node;
                if (_dragLabelInitialOffset is null) break;
                Size2D currentBNodeOffset = _dragLabelInitialOffset!.Value;
                // LabelOffset here is a Point2D, built from the Width and Height of the captured
                // Size2D.
                branch1.LabelOffset = new Point2D(
                    currentBNodeOffset.Width + (newPosition.X - _dragInitialLeft),
                    currentBNodeOffset.Height + (newPosition.Y - _dragInitialTop));
                break;

            case LooseEndLabelTag looseTag:
                if (_dragLabelInitialOffset is null) break;
                var looseEnd2 = looseTag.LooseEnd;
                Size2D currentLookOffset = _dragLabelInitialOffset!.Value;

                looseEnd2.LabelOffset = new Size2D(
                    currentLookOffset.Width + (newPosition.X - _dragInitialLeft),
                    currentLookOffset.Height + (newPosition.Y - _dragInitialTop));
                break;

            case RevisionFlagTag revTag:
                if (_dragLabelInitialOffset is null) break;
                var rs = revTag.Shape;
                Size2D revOffset = _dragLabelInitialOffset.Value;
                rs.LabelOffset = new Point2D(
                    revOffset.Width + (newPosition.X - _dragInitialLeft),
                    revOffset.Height + (newPosition.Y - _dragInitialTop));
                break;

            case CoveringLabelTag covTag:
                // A drag is a direct reposition: the dropped top-left written back
                // as the covering's center offset.
                var coveredWire = _viewModel?.Wires.FirstOrDefault(w => w.Id == covTag.WireId);
                // If the wire or the covering cannot be found, the drag writes nothing.
                if (coveredWire is null) break;
                var coverings = _viewModel?.GetCoveringsForSegment(coveredWire, covTag.SegmentIndex);
                var covering = coverings?.FirstOrDefault(c => c.Id == covTag.CoveringId);
                if (covering is null) break;
                var covMid = covTag.MidPoint;
                var covBorder = _dragTarget as Border;
                // DesiredSize of the Border (0 when the target is not a Border) locates the
                // label's centre, and the offset is that centre minus the segment midpoint. A drop
                // at (200,100) with a 40x20 label and midpoint (210,105) gives (10,5).
                var covW = covBorder?.DesiredSize.Width ?? 0;
                var covH = covBorder?.DesiredSize.Height ?? 0;
                covering.LabelOffset = new Size2D(
                    newPosition.X + covW / 2.0 - covMid.X,
                    newPosition.Y + covH / 2.0 - covMid.Y);
                break;

            case SegmentDimensionTag segTag:
                if (_dragLabelInitialOffset is null) break;
                // The offset is written straight into the wire's per-segment collection at
                // SegmentIndex.
                segTag.Wire.SegmentLabelOffsets[segTag.SegmentIndex] = new Size2D(
                    _dragLabelInitialOffset.Value.Width + newPosition.X - _dragInitialLeft,
                    _dragLabelInitialOffset.Value.Height + newPosition.Y - _dragInitialTop);
                break;

            case LegDimensionTag legTag:
                if (_dragLabelInitialOffset is null) break;
                legTag.Wire.LegLabelOffsets[legTag.LegIndex] = new Size2D(
                    _dragLabelInitialOffset.Value.Width + newPosition.X - _dragInitialLeft,
                    _dragLabelInitialOffset.Value.Height + newPosition.Y - _dragInitialTop);
                break;

            case WireCountLabelTag countTag:
                // Count and diameter label offsets are kept in the view model's data under the
                // tag's OffsetKey, so these cases also need a view model and mark the document
                // unsaved themselves.
                if (_dragLabelInitialOffset is null || _viewModel is null) break;
                var initCount = _dragLabelInitialOffset.Value;
                var newCountOffset = new Size2D(
                    initCount.Width + (newPosition.X - _dragInitialLeft),
                    initCount.Height + (newPosition.Y - _dragInitialTop));
                _viewModel.Data.WireCountLabelOffsets[countTag.OffsetKey] = newCountOffset;
                _viewModel.HasUnsavedChanges = true;
                break;

            case LabelBadgeTag badgeTag:
                if (_dragLabelInitialOffset is null || _viewModel is null) break;
                var initB = _dragLabelInitialOffset.Value;

                // data-space delta rotated into the rotated-canvas space
                var ddxB = newPosition.X - _dragInitialLeft;
                var ddyB = newPosition.Y - _dragInitialTop;

                // The delta is rotated by the negative of the label rotation. At 90 degrees, a
                // drag of (10,0) becomes (0,-10).
                var angleRadB = -badgeTag.Label.Rotation * Math.PI / 180.0;
                var newDxB = ddxB * Math.Cos(angleRadB) - ddyB * Math.Sin(angleRadB);
                var newDyB = ddxB * Math.Sin(angleRadB) + ddyB * Math.Cos(angleRadB);

                var newBadgeOffset = new Size2D(
                    initB.Width + newDxB,
                    initB.Height + newDyB);

                badgeTag.Label.BadgeOffset = newBadgeOffset;

                if (_dragTarget is not null)
                {
                    // The visual is placed from the start position plus the rotated delta, not at
                    // newPosition, so it stays consistent with the stored offset.
                    Canvas.SetLeft(_dragTarget, _dragInitialLeft + newDxB);
                    Canvas.SetTop(_dragTarget, _dragInitialTop + newDyB);
                }
                _viewModel.HasUnsavedChanges = true;
                break;

            case DiameterLabelTag diaTag:
                if (_dragLabelInitialOffset is null || _viewModel is null) break;
                var initD = _dragLabelInitialOffset.Value;
                var newDiaOffset = new Size2D(
                    initD.Width + (newPosition.X - _dragInitialLeft),
                    initD.Height + (newPosition.Y - _dragInitialTop));
                _viewModel.Data.DiameterLabelOffsets[diaTag.OffsetKey] = newDiaOffset;
                _viewModel.HasUnsavedChanges = true;
                break;

            case WireLabelTag wireTag:
                var wLabelPoints = wireTag.Points;
                // With fewer than two points there is no path to measure against, so the drag is
                // ignored.
                if (wLabelPoints.Count < 2) break;

                var wLabel = wireTag.LabelId is { } lid
                    ? wireTag.Wire.Labels.FirstOrDefault(l => l.Id == lid) : null;
                if (wLabel is null && wireTag.LabelId is null)
                {
                    // First move of "Move Here": mint the wire-number label now so a
                    // standalone (table-row) wire can be repositioned too.
                    wLabel = new WireLabel
                    {
                        LabelType = WireLabelType.WireId,
                        PositionT = wireTag.PositionT,
                        Offset = new Point2D(0, -15),
                        FontSize = 9,
                        IsVisible = true
                    };
                    wireTag.Wire.Labels.Add(wLabel);
                    // Storing the new Id on the tag lets later moves in the same drag find this
                    // label instead of creating another.
                    wireTag.LabelId = wLabel.Id;
                }
                // A tag whose LabelId is not found on the wire leaves everything unchanged.
                if (wLabel is null) break;

                // The grab offset cancels: the tag lands exactly where the
                // number itself was dropped.
                var dropWire = new Point2D(newPosition.X + wireTag.CenterShift.X,
                                           newPosition.Y + wireTag.CenterShift.Y);

                if (wLabel.DisplayMode == WireLabelDisplayMode.Floating)
                {
                    // Floating numbers keep the offset-from-their-own-anchor model.
                    var wAnchor = PointAtFraction(wLabelPoints, wLabel.PositionT).Item2;
                    wLabel.Offset = new Point2D(dropWire.X - wAnchor.X, dropWire.Y - wAnchor.Y);
                }
                else
                {
                    // Path-hugging numbers re-settle onto the nearest point of the
                    // actual wire at the drop point.
                    wLabel.Offset = new Point2D(0, 0);
                    // PositionT becomes the arc length up to the closest point divided by the
                    // total length. On the path (0,0),(100,0),(100,100) the total is 200, and a
                    // closest point of (100,40) on segment 1 gives (100+40)/200 = 0.7. A
                    // zero-length path falls back to 0.5.
                    var (segIdx, cp, _) = ClosestPointOnPath(wLabelPoints, dropWire);
                    double total = ArcLength(wLabelPoints, 0, wLabelPoints.Count - 1);
                    wLabel.PositionT = total > 0.0
                        ? Math.Clamp((ArcLength(wLabelPoints, 0, segIdx)
                                      + wLabelPoints[segIdx].DistanceTo(cp)) / total,
                              0.0, 1.0)
                        : 0.5;
                    // Keep the tag in step with the label.
                    wireTag.PositionT = wLabel.PositionT;

                    // The visual snaps to the point on the wire, less the centre shift, so the
                    // number follows the path during the drag.
                    if (_dragTarget is FrameworkElement wFe)
                    {
                        Canvas.SetLeft(wFe, cp.X + wLabel.Offset.X - wireTag.CenterShift.X);
                        Canvas.SetTop(wFe, cp.Y + wLabel.Offset.Y - wireTag.CenterShift.Y);
                    }
                }
                break;

            case SplineControlPointTag splineTag:
                // Curve spans are handed to MoveNativeCurveControl with the handle's centre
                // (top-left + 5), and the waypoint logic is skipped.
                if (splineTag.NativeSpan is not null)
                {
                    MoveNativeCurveControl(new Point2D(newPosition.X + 5, newPosition.Y + 5));
                    break;
                }
                var wpIdx = splineTag.WaypointIndex;
                // An out-of-range waypoint index leaves the wire unchanged.
                if (wpIdx < 0 || wpIdx >= splineTag.Wire.Waypoints.Count) break;

                const double handleSize = 10;
                var newWaypoint = new Point2D(newPosition.X + handleSize / 2,
                                         newPosition.Y + handleSize / 2);
                // The old point is kept to find branch nodes and other wires' waypoints that sit
                // on it.
                var oldPt = splineTag.Wire.Waypoints[wpIdx];

                splineTag.Wire.Waypoints[wpIdx] = newWaypoint;

                if (_viewModel is not null)
                {
                    // Branch nodes attached to this wire, as parent or connected branch, that lie
                    // within 15 units of the old waypoint jump to the new one.
                    foreach (var b in _viewModel.BranchNodes)
                    {
                        if (b.ParentWireId == splineTag.Wire.Id || b.ConnectedBranches.Contains(splineTag.Wire.Id))
                        {
                            if (Math.Sqrt(Math.Pow(b.Position.X - oldPt.X, 2) + Math.Pow(b.Position.Y - oldPt.Y, 2)) < 15.0)
                                b.Position = newWaypoint;
                        }
                    }

                    // In each other wire, only the first waypoint within 5 units of the old point
                    // moves, so bend points shared between wires stay joined.
                    foreach (var other in _viewModel.Wires)
                    {
                        if (other.Id == splineTag.Wire.Id) continue;
                        for (int k = 0; k < other.Waypoints.Count; k++)
                        {
                            if (Math.Sqrt(Math.Pow(other.Waypoints[k].X - oldPt.X, 2) + Math.Pow(other.Waypoints[k].Y - oldPt.Y, 2)) < 5.0)
                            {
                                other.Waypoints[k] = newWaypoint;
                                break;
                            }
                        }
                    }
                }
                break;

            case FormboardAnnotation annTag:
                // Annotations and notes store the top-left directly.
                annTag.Position = newPosition;
                break;

            case BranchLabel branchLabelTag:
                var bwLabel = _dragTarget as FrameworkElement;
                double labelW = bwLabel?.ActualWidth ?? 0;
                double labelH = bwLabel?.ActualHeight ?? 0;
                // Anchor to the label's vertical center, but slightly above it for
                // the "Flag" style.
                double newLblY = branchLabelTag.LabelStyle == "Flag"
                    ? Math.Max(0, labelH / 2.0 - 3)
                    : labelH / 2.0;
                branchLabelTag.Position = new Point2D(
                    newPosition.X + labelW / 2.0,
                    newPosition.Y + newLblY);
                break;

            case DimensionLabelTag dimLabelTag:
                var dimBorder = _dragTarget as Border;
                var dimW = dimBorder?.DesiredSize.Width ?? 0;
                var dimH = dimBorder?.DesiredSize.Height ?? 0;
                // Same centre-minus-midpoint rule as covering labels, using the Border's
                // DesiredSize.
                dimLabelTag.Dimension.LabelOffset = new Size2D(
                    newPosition.X + dimW / 2.0 - dimLabelTag.MidPoint.X,
                    newPosition.Y + dimH / 2.0 - dimLabelTag.MidPoint.Y);
                break;

            case DimensionAnnotation splDim:
                // Both endpoints are shifted by the total delta from the drag start and applied to
                // the captured originals, so repeated calls do not accumulate.
                var pdx = newPosition.X - _dragInitialLeft;
                var pdy = newPosition.Y - _dragInitialTop;
                splDim.Start = new Point2D(_dragDimensionOrigStart.X + pdx, _dragDimensionOrigStart.Y + pdy);
                splDim.End = new Point2D(_dragDimensionOrigEnd.X + pdx, _dragDimensionOrigEnd.Y + pdy);
                break;

            case ArrowAnnotation arrowTag:
                var dx2 = newPosition.X - _dragInitialLeft;
                var dy2 = newPosition.Y - _dragInitialTop;
                arrowTag.Start = new Point2D(_dragDimensionOrigStart.X + dx2, _dragDimensionOrigStart.Y + dy2);
                arrowTag.End = new Point2D(_dragDimensionOrigEnd.X + dx2, _dragDimensionOrigEnd.Y + dy2);
                // Waypoints are shifted only when the captured copy still has the same count as
                // the arrow's current list.
                if (_dragArrowOrigWaypoints.Length == arrowTag.Waypoints.Count)
                    for (int i = 0; i < _dragArrowOrigWaypoints.Length; i++)
                        arrowTag.Waypoints[i] = new Point2D(_dragArrowOrigWaypoints[i].X + dx2, _dragArrowOrigWaypoints[i].Y + dy2);
                break;

            case ShapeAnnotation shapeTag:
                var sdx = newPosition.X - _dragInitialLeft;
                var sdy = newPosition.Y - _dragInitialTop;
                shapeTag.Start = new Point2D(_dragDimensionOrigStart.X + sdx, _dragDimensionOrigStart.Y + sdy);
                shapeTag.End = new Point2D(_dragDimensionOrigEnd.X + sdx, _dragDimensionOrigEnd.Y + sdy);
                break;

            case FormboardWireSegment segment:
                // Calculate offset from original position
                var segDx = newPosition.X - _dragInitialLeft;
                var segDy = newPosition.Y - _dragInitialTop;
                // Unlike the other cases, this delta is added to the current path points, not to
                // captured originals.
                for (int i = 0; i < segment.Path.Count; i++)
                {
                    segment.Path[i] = new Point2D(segment.Path[i].X + segDx, segment.Path[i].Y + segDy);
                }
                // Resetting the start position makes the next call add only the further movement.
                // It also changes the drag-start values that every other case reads during the
                // same drag.
                _dragInitialLeft = newPosition.X;
                _dragInitialTop = newPosition.Y;
                break;

            case FormboardImage fbImageTag:
                // Position is the image centre, using the scaled size. A 200x100 image at scale
                // 0.5 puts it 50 right of and 25 below the drop point.
                fbImageTag.Position = new Point2D(
                    newPosition.X + fbImageTag.Size.Width * fbImageTag.Scale / 2.0,
                    newPosition.Y + fbImageTag.Size.Height * fbImageTag.Scale / 2.0);
                break;

            case FormboardNote noteTag:
                noteTag.Position = newPosition;
                break;
        }
        // Runs after every case, including a case that exits early.
        UpdateDraggedLabelAngle(newPosition);
}
catch (Exception argEx)
{
    // Any failure, including one in UpdateDraggedLabelAngle, is logged and not rethrown, so the
    // drag carries on.
    LogService.Error("FormboardCanvas", "UpdateDraggedElementPosition failed", argEx);
}
    }

    private void AddConnector(Point position)
    {
        // Converts the WPF point to a Point2D and raises ConnectorPlacementRequested. With no
        // subscriber, nothing happens.
        ConnectorPlacementRequested?.Invoke(this, new Point2D(position.X, position.Y));
    }
}
