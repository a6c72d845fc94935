/*
 * Pastes and deletes formboard elements and keeps branch labels riding on their wires while a drag
 * reroutes those wires. Paste copies the single clipboard element at an offset that grows with
 * each paste. Delete removes the whole multi-selection, or else one singly selected item. Label
 * following is a cycle over the shared _labelSeats and _labelFollowUndo lists: CaptureLabelSeats
 * runs before a move, FollowBundleLabels re-places labels as paths change, and
 * CommitLabelFollowUndo turns the stored factories into one undo batch and clears both lists. The
 * wire-label helpers stamp a path onto a label visual so later drag moves can re-angle it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;
using WpfLine = System.Windows.Shapes.Line;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// A sheet-table paste takes precedence: when PasteSheetTable reports it handled the paste,
        /// no clipboard element is pasted.
        /// </summary>
        private void PasteClipboardElement()
        {
            if (PasteSheetTable()) return;
            if (_viewModel == null || _clipboardElement == null) return;
            // The count advances before the offset is computed, so the first paste already sits 30
            // right and down from the source.
            _pasteCount++;
            // Each paste lands further out than the previous one, so repeated pastes do not stack.
            // The third paste sits 3 × 30 right and down from the source.
            double offset = 30.0 * _pasteCount;

            // Only the five element types below are matched. Any other clipboard type adds
            // nothing, though the paste count has already advanced.
            switch (_clipboardElement)
            {
                // The copy's designator carries the paste count, so a node "J1" pasted a second
                // time becomes "J1_copy2".
                case FormboardNode node:
                {
                    // Deep copy the extra views so the pasted node's views are
                    // independent of the source node.
                    var newNode = new FormboardNode
                    {
                        Connector = node.Connector,
                        Position = new IxdeLor.Models.Point2D(
                            node.Position.X + offset, node.Position.Y + offset),
                        Designator = $"{node.Designator}_copy{_pasteCount}",
                        SelectedViewType = node.SelectedViewType,
                        ExtraViews = node.ExtraViews.Select(v => v.Clone()).ToList(),
                        IsFlippedHorizontally = node.IsFlippedHorizontally,
                        Rotation = node.Rotation,
                        ImageScale = node.ImageScale,
                        ShowDesignator = node.ShowDesignator,
                        ShowPartNumber = node.ShowPartNumber,
                        ShowManufacturer = node.ShowManufacturer,
                        ManufacturerOffset = node.ManufacturerOffset,
                        ShowConnectionTable = node.ShowConnectionTable,
                        LabelFontFamily = node.LabelFontFamily,
                        LabelFontSize = node.LabelFontSize,
                        LabelFontWeight = node.LabelFontWeight
                    };
                    // Each paste case adds the copy to both the view-model collection and the
                    // underlying Data collection, then flags unsaved changes and redraws.
                    _viewModel.Nodes.Add(newNode);
                    _viewModel.Data.Nodes.Add(newNode);
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                    break;
                }
                // All listed text, font, border, size and alignment settings are copied from the
                // source annotation.
                case FormboardAnnotation ann:
                {
                    var newAnn = new FormboardAnnotation
                    {
                        Text = ann.Text,
                        Position = new IxdeLor.Models.Point2D(
                            ann.Position.X + offset, ann.Position.Y + offset),
                        FontSize = ann.FontSize,
                        FontWeight = ann.FontWeight,
                        FontFamily = ann.FontFamily,
                        IsUnderline = ann.IsUnderline,
                        TextColor = ann.TextColor,
                        BackgroundColor = ann.BackgroundColor,
                        BorderColor = ann.BorderColor,
                        BorderWidth = ann.BorderWidth,
                        BorderStyle = ann.BorderStyle,
                        CornerRadius = ann.CornerRadius,
                        Padding = ann.Padding,
                        Rotation = ann.Rotation,
                        Size = ann.Size,
                        TextAlignment = ann.TextAlignment,
                        VerticalAlignment = ann.VerticalAlignment
                    };
                    _viewModel.Annotations.Add(newAnn);
                    _viewModel.Data.Annotations.Add(newAnn);
                    _viewModel.HasUnsavedChanges = true;
                    // Only the annotation case selects the pasted copy.
                    _viewModel.SelectAnnotation(newAnn);
                    RefreshCanvas();
                    break;
                }
                // The designator is renumbered from the current splice count rather than copied.
                // With four splices on the board, the copy is named S5.
                case FormboardSplice splice:
                {
                    var ns = new FormboardSplice
                    {
                        Position = new IxdeLor.Models.Point2D(
                            splice.Position.X + offset, splice.Position.Y + offset),
                        Designator = $"S{_viewModel.Splices.Count + 1}",
                        Type = splice.Type,
                        Size = splice.Size,
                        Color = splice.Color,
                        WireCount = splice.WireCount
                    };
                    _viewModel.Splices.Add(ns);
                    _viewModel.Data.Splices.Add(ns);
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                    break;
                }
                // Only the position and the label text carry over to a pasted branch node.
                case BranchNode branchNode:
                {
                    var bn = new BranchNode
                    {
                        Position = new IxdeLor.Models.Point2D(
                            branchNode.Position.X + offset, branchNode.Position.Y + offset),
                        Label = branchNode.Label
                    };
                    _viewModel.BranchNodes.Add(bn);
                    _viewModel.Data.BranchNodes.Add(bn);
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                    break;
                }
                // A note without an embedded table keeps a null table, through the
                // null-conditional clone.
                case FormboardNote note:
                {
                    var newNote = new FormboardNote
                    {
                        Text = note.Text,
                        Position = new IxdeLor.Models.Point2D(
                            note.Position.X + offset, note.Position.Y + offset),
                        Size = note.Size,
                        BackgroundColor = note.BackgroundColor,
                        BorderColor = note.BorderColor,
                        FontSize = note.FontSize,
                        BorderWidth = note.BorderWidth,
                        BorderStyle = note.BorderStyle,
                        TextColor = note.TextColor,
                        CornerRadius = note.CornerRadius,
                        Padding = note.Padding,
                        // Carry the embedded table (if any) to the paste.
                        Table = note.Table?.Clone()
                    };
                    _viewModel.Notes.Add(newNote);
                    _viewModel.Data.Notes.Add(newNote);
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes whatever is selected. The multi-selection branch ends the method before any
        /// single-selection check runs.
        /// </summary>
        private void DeleteSelectedElement()
        {
            if (_viewModel == null) return;

            // A multi-selection takes priority and deletes every selected
            // element in the set at once.
            if (TotalMultiSelectionCount > 0)
            {
                // Iterating a snapshot of the id set means the loop does not rely on the set
                // staying unchanged while the deletions run.
                foreach (var nodeId in _selectedNodes.ToList())
                {
                    // Ids with no matching element are skipped, so a stale selection entry deletes
                    // nothing.
                    var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeId);
                    if (node != null) _viewModel.DeleteNode(node);
                }
                foreach (var spliceId in _selectedSplices.ToList())
                {
                    var splice = _viewModel.Splices.FirstOrDefault(s => s.Id == spliceId);
                    if (splice != null) _viewModel.DeleteSplice(splice);
                }
                foreach (var bnId in _selectedBranchNodes.ToList())
                {
                    var bn = _viewModel.BranchNodes.FirstOrDefault(b => b.Id == bnId);
                    if (bn != null) _viewModel.DeleteBranchNode(bn);
                }
                foreach (var leId in _selectedLooseEnds.ToList())
                {
                    var le = _viewModel.LooseEnds.FirstOrDefault(l => l.Id == leId);
                    if (le != null) _viewModel.DeleteLooseEnd(le);
                }
                foreach (var annId in _selectedAnnotations.ToList())
                {
                    var ann = _viewModel.Annotations.FirstOrDefault(a => a.Id == annId);
                    if (ann != null) _viewModel.DeleteAnnotation(ann);
                }
                foreach (var imgId in _selectedImages.ToList())
                {
                    var img = _viewModel.Images.FirstOrDefault(i => i.Id == imgId);
                    if (img != null) _viewModel.DeleteImage(img);
                }
                foreach (var noteId in _selectedNotes.ToList())
                {
                    var note = _viewModel.Notes.FirstOrDefault(n => n.Id == noteId);
                    if (note != null) _viewModel.DeleteNote(note);
                }
                foreach (var arrowId in _selectedArrows.ToList())
                {
                    var arrow = _viewModel.Arrows.FirstOrDefault(a => a.Id == arrowId);
                    if (arrow != null) _viewModel.DeleteArrow(arrow);
                }
                foreach (var shapeId in _selectedShapes.ToList())
                {
                    var shape = _viewModel.Shapes.FirstOrDefault(s => s.Id == shapeId);
                    if (shape != null) _viewModel.DeleteShape(shape);
                }
                // Dimensions can be selected by their line or by their label. Merging both id sets
                // with Distinct deletes a dimension selected both ways only once.
                foreach (var dimId in _selectedDimensions.Concat(_selectedDimensionLabels).Distinct().ToList())
                {
                    var dim = _viewModel.Dimensions.FirstOrDefault(d => d.Id == dimId);
                    if (dim != null) _viewModel.DeleteDimension(dim);
                }
                // The selection sets are emptied once all the deletions are done, so no ids of
                // removed elements remain selected.
                ClearMultiSelection();
                _viewModel.HasUnsavedChanges = true;
                RefreshCanvas();
                return;
            }

            // Without a multi-selection, the first non-null selection in the order wire, node,
            // annotation, splice, branch node, segment is deleted, and only that one.
            if (_viewModel.SelectedWire != null)
            {
                _viewModel.DeleteWire(_viewModel.SelectedWire);
                RefreshCanvas();
                return;
            }

            if (_viewModel.SelectedNode != null)
            {
                _viewModel.DeleteNode(_viewModel.SelectedNode);
                RefreshCanvas();
                return;
            }

            if (_viewModel.SelectedAnnotation != null)
            {
                _viewModel.DeleteAnnotation(_viewModel.SelectedAnnotation);
                RefreshCanvas();
                return;
            }

            if (_viewModel.SelectedSplice != null)
            {
                _viewModel.DeleteSplice(_viewModel.SelectedSplice);
                RefreshCanvas();
                return;
            }

            if (_viewModel.SelectedBranchNode != null)
            {
                _viewModel.DeleteBranchNode(_viewModel.SelectedBranchNode);
                RefreshCanvas();
                return;
            }

            if (_viewModel.SelectedSegment != null)
            {
                _viewModel.DeleteSegment(_viewModel.SelectedSegment);
                RefreshCanvas();
            }
        }

        /// <summary>
        /// A relative origin of (0.5, 0.5) makes the label rotate about its own center, so rotating
        /// does not shift it off its spot.
        /// </summary>
        private static void RotateWireLabel(FrameworkElement label, double angle)
        {
            label.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
            label.RenderTransform = new System.Windows.Media.RotateTransform(angle);
        }

        /// <summary>The wire's merged visual path, used for label alignment.</summary>
        private List<Point2D> LabelWirePath(FormboardWire wire)
            => GetMergedWireVisualPath(wire, _currentMergedSegments ?? ComputeMergedSegments(), 20);

        /// <summary>Stamp the label visual with its wire path and align it locally.</summary>
        private static void AlignWireLabel(FrameworkElement label, List<Point2D> path, double x, double y, bool atTopLeft = false)
        {
            // Storing the path and the anchor mode on the visual itself lets
            // UpdateDraggedLabelAngle re-angle the label during a drag without looking up its wire
            // again.
            label.SetValue(LabelAnglePathProperty, path);
            label.SetValue(LabelAngleAtTopLeftProperty, atTopLeft);
            // The initial angle is the wire's direction near (x, y), as given by AngleNear.
            RotateWireLabel(label, FormboardLabelGeometry.AngleNear(path, new Point2D(x, y)));
        }

        /// <summary>Re-align the dragged label to its stamped wire path (called per drag-move
        /// with the label's top-left). Labels aligned at their top-left use that point;
        /// others use the center of their bounds.</summary>
        private void UpdateDraggedLabelAngle(Point2D topLeft)
        {
            // Drags of anything that is not a FrameworkElement carrying a stamped path leave the
            // rotation unchanged.
            if (_dragTarget is not FrameworkElement label) return;
            if (label.GetValue(LabelAnglePathProperty) is not List<Point2D> path) return;
            // The center comes from DesiredSize. A 40×20 label whose top-left is at (100, 50) is
            // angled at the point (120, 60).
            var p = (bool)label.GetValue(LabelAngleAtTopLeftProperty)
                ? topLeft
                : new Point2D(topLeft.X + label.DesiredSize.Width / 2, topLeft.Y + label.DesiredSize.Height / 2);
            RotateWireLabel(label, FormboardLabelGeometry.AngleNear(path, p));
        }

        /// <summary>Displayed angle for a covering's label: the per-label value
        /// normally; the label's current visual transform while Follow Wire
        /// Angle is on (fresh drop or reopened project).</summary>
        private double CoveringLabelAngle(WireCovering covering, FormboardWire wire)
        {
            // With Follow Wire Angle off, the stored per-label rotation is the answer.
            if (!covering.LabelFollowWireAngle)
                return covering.LabelRotation;
            // The first visual on the annotations layer tagged with this covering and this wire,
            // and rotated by a RotateTransform, supplies the displayed angle.
            foreach (UIElement child in AnnotationsLayer.Children)
            {
                if (child is FrameworkElement fe
                    && fe.Tag is CoveringLabelTag tag
                    && tag.CoveringId == covering.Id
                    && tag.WireId == wire.Id
                    && fe.RenderTransform is System.Windows.Media.RotateTransform rt)
                    return rt.Angle;
            }
            // Falls back to the stored rotation when no matching rotated visual exists yet.
            return covering.LabelRotation;
        }

        /// <summary>
        /// Record, for each branch label lying near a wire, its position along that wire's leg so the
        /// label can be re-projected onto the wire after it moves. Only the <paramref name="routingWires"/>
        /// are considered when given; otherwise every wire is, and nothing is seated unless a drag is
        /// about to move a node, splice, branch node, loose end, spline control point or a selection.
        /// </summary>
        private void CaptureLabelSeats(IEnumerable<FormboardWire>? routingWires = null)
        {
            // Every capture starts fresh, so seats and undo factories from an earlier drag never
            // mix with this one.
            _labelSeats.Clear(); _labelFollowUndo.Clear(); _labelsMovedByDrag.Clear();
            // With no branch labels there is nothing to seat.
            if (_viewModel == null || _viewModel.BranchLabels.Count == 0) return;

            // If the caller knows exactly which wires will be re-routed, use that.
            // Otherwise seat only when the drag target or the selection is about to move.
            var routingWireIds = routingWires != null ? routingWires.Select(w => w.Id).ToHashSet() : null;
            // A given wire list counts as a move. Otherwise only a drag of a node, splice, branch
            // node, loose end or spline control point, or a non-empty selection of those or of
            // marquee wires, triggers seating.
            bool somethingMoving = routingWireIds != null ||
                _dragTargetData is FormboardNode || _dragTargetData is FormboardSplice ||
                _dragTargetData is BranchNode || _dragTargetData is FormboardLooseEnd ||
                _dragTargetData is SplineControlPointTag || _selectedNodes.Count + _selectedSplices.Count +
                _selectedBranchNodes.Count + _selectedLooseEnds.Count + _selectedMarqueeWires.Count > 0;
            if (!somethingMoving) return;

            // Compute the merged geometry once and cache each wire's path across labels.
            EnsureSplineVisualPaths();
            var merged = ComputeMergedSegments();
            var pathCache = new Dictionary<Guid, List<Point2D>>();
            // The stub-out length defines the wire legs and is 0 when there is no Data.
            double leg = _viewModel.Data?.StubOutLength ?? 0;
            // The view model is held in a local so the undo closures below keep the same instance.
            var vm = _viewModel;

            foreach (var lbl in vm.BranchLabels)
            {
                // The label being dragged is never seated.
                if (lbl == _dragTargetData) continue;
                // A label with a leader line to an explicit end point is not seated.
                if (lbl.ShowLeaderLine)
                {
                    // A leader-line label is skipped only when its leader has an explicit end
                    // point. Without an end point it is still seated.
                    if (lbl.LeaderLineEndPoint.HasValue) continue;
                }
                var seatPoint = LabelSeatPoint(lbl);  // the point the label actually occupies
                FormboardWire? nearest = null; List<Point2D>? nearestPath = null; int nearestSeg = 0;
                Point2D nearestHit = seatPoint;
                // Starting from the tolerance means only wires strictly closer than
                // LabelSeatTolerance can claim the label, and the closest one wins.
                double best = LabelSeatTolerance;
                foreach (var w in vm.Wires)
                {
                    if (routingWireIds != null && !routingWireIds.Contains(w.Id)) continue;
                    // Measure the label against the same merged path the seat is later
                    // re-projected onto.
                    if (!pathCache.TryGetValue(w.Id, out var path))
                        pathCache[w.Id] = path = GetMergedWireVisualPath(w, merged, 20);
                    // A path with fewer than two points has no segment to project onto.
                    if (path.Count < 2) continue;
                    var (seg, hit, dist) = ClosestPointOnPath(path, seatPoint);
                    // The strict comparison keeps the earlier wire when two are equally close.
                    if (dist < best) { best = dist; nearest = w; nearestPath = path; nearestSeg = seg; nearestHit = hit; }
                }
                if (nearest is null || nearestPath is null) continue;
                // LegFractionOf turns the hit point into a leg index and a fraction along that
                // leg. Labels it cannot map are left unseated and unrecorded for undo.
                if (!LegFractionOf(nearest, nearestPath, nearestSeg, nearestHit, leg,
                        out int legIdx, out double legFrac)) continue;
                // The seat keeps the original path and placement, so FollowBundleLabels can
                // restore the label exactly if the path ends up unchanged.
                _labelSeats.Add(new LabelSeat(lbl, nearest.Id, legIdx, legFrac, nearestPath,
                    LabelPlacementState.Capture(lbl)));
                var labelId = lbl.Id;
                // The before-state is captured now. The after-state is captured only when the
                // factory runs at commit time.
                var beforeState = LabelPlacementState.Capture(lbl);
                // The undo action is built lazily, because the label's final placement is not
                // known until the move ends.
                _labelFollowUndo.Add(() =>
                {
                    // The label is looked up again by id at commit time. If it has been removed
                    // meanwhile, the factory yields null and no undo step is made for it.
                    var target = vm.BranchLabels.FirstOrDefault(x => x.Id == labelId);
                    if (target is null) return null;
                    return new Undo.PlacementUndoAction<LabelPlacementState>(
                        state =>
                        {
                            // Undo and redo restore only position and rotation, then rebuild the
                            // visuals and redraw.
                            target.Position = state.Position; target.Rotation = state.Rotation;
                            if (_viewModel is not null) _viewModel.RefreshVisuals();
                            RefreshCanvas();
                        }, beforeState, LabelPlacementState.Capture(target), "Move label");
                });
            }
        }

        /// <summary>Re-place every seated label onto its wire's current path. A label whose wire
        /// path is unchanged is restored to its captured placement. Returns the labels that moved.</summary>
        private List<BranchLabel> FollowBundleLabels(List<MergedWireSegment>? merged)
        {
            // Returns an empty list when nothing was seated.
            var moved = new List<BranchLabel>();
            if (_viewModel == null || _labelSeats.Count == 0) return moved;
            // Callers that already hold merged segments pass them in to avoid recomputing them
            // here.
            if (merged == null)
            {
                EnsureSplineVisualPaths();
                merged = ComputeMergedSegments();
            }
            double leg = _viewModel.Data?.StubOutLength ?? 0;
            var pathCache = new Dictionary<Guid, List<Point2D>>();

            foreach (var seat in _labelSeats)
            {
                // A seat whose wire no longer exists is skipped, and its label stays where it is.
                var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == seat.WireId);
                if (wire == null) continue;
                if (!pathCache.TryGetValue(wire.Id, out var path))
                    pathCache[wire.Id] = path = GetMergedWireVisualPath(wire, merged, 20);
                // An unchanged path restores the captured placement. The label counts as moved
                // only if its current placement differs from the captured one.
                if (path.SequenceEqual(seat.OriginalPath))
                {
                    if (LabelPlacementState.Capture(seat.Label) != seat.OriginalPlacement)
                    {
                        seat.OriginalPlacement.Apply(seat.Label);
                        moved.Add(seat.Label);
                    }
                }
                else if (PointOnLeg(wire, path, leg, seat.Leg, seat.Fraction, out int segIndex, out Point2D point))
                {
                    // PointOnLeg maps the stored leg and fraction onto the new path. If that
                    // fails, the label is left untouched.
                    var oldPosition = seat.Label.Position;
                    double oldRotation = seat.Label.Rotation;
                    PlaceLabelOnBundle(seat.Label, path, segIndex, point, wire);
                    // Changes of 0.01 or less in position or rotation are ignored, so rounding
                    // noise does not report a label as moved.
                    if (oldPosition.DistanceTo(seat.Label.Position) > 0.01
                        || Math.Abs(oldRotation - seat.Label.Rotation) > 0.01)
                        moved.Add(seat.Label);
                }
            }
            return moved;
        }

        /// <summary>Build the undo actions for labels that followed their wires, then clear the seats.</summary>
        private List<UndoAction> LabelFollowUndoActions()
        {
            // The factories run now, so each after-state reflects the labels' final placement.
            var actions = new List<UndoAction>();
            foreach (var factory in _labelFollowUndo)
            {
                // Factories whose label has disappeared return null and are dropped.
                var action = factory();
                if (action != null) actions.Add(action);
            }
            // Clearing both lists ends the cycle, so a second call returns no actions until the
            // next capture.
            _labelFollowUndo.Clear();
            _labelSeats.Clear();
            return actions;
        }

        /// <summary>
        /// Records all label moves from one drag as a single undo step.
        /// </summary>
        private void CommitLabelFollowUndo()
        {
            if (_viewModel == null) return;
            var actions = LabelFollowUndoActions();
            // No batch is opened when no label followed its wire.
            if (actions.Count == 0) return;
            // Batching makes a single undo restore every followed label at once, under the name
            // "Move labels".
            var batch = _viewModel.UndoManager.BeginBatch();
            foreach (var action in actions)
                batch.Add(action);
            batch.Commit("Move labels");
        }

        /// <summary>The point a label occupies on its wire: its position, or for flag labels
        /// the point offset along its rotation by half its length.</summary>
        private Point2D LabelSeatPoint(BranchLabel label)
        {
            // Only "Flag" labels are offset. Every other style sits at its own position.
            if (label.LabelStyle != "Flag") return label.Position;
            double radians = label.Rotation * Math.PI / 180;
            // The reach is half the label length (Item3) plus 3. The point moves along (sin, −cos)
            // of the rotation, so 0° points up. A flag 40 long at (100, 100) with rotation 0 sits
            // at (100, 100 + 3 − 23) = (100, 80).
            double reach = BranchLabelDimensions(label).Item3 / 2 + 3;
            return new Point2D(label.Position.X + reach * Math.Sin(radians),
                label.Position.Y + 3 - reach * Math.Cos(radians));
        }

        /// <summary>The segment index and point at the given fraction (0..1) of the path's length.</summary>
        private static (int, Point2D) PointAtFraction(List<Point2D> path, double fraction)
        {
            // The fraction is clamped to 0..1 and converted to a target arc length. For the path
            // (0,0)–(10,0)–(10,10), length 20, fraction 0.75 gives a target of 15. The first
            // segment covers 10, and t = 0.5 on the second segment gives (10, 5) at index 1.
            double target = ArcLength(path, 0, path.Count - 1) * Math.Clamp(fraction, 0, 1);
            double walked = 0;
            for (int i = 0; i < path.Count - 1; i++)
            {
                double length = path[i].DistanceTo(path[i + 1]);
                // The last segment always returns, so a target pushed just past the total length
                // by rounding still lands on the end.
                if (walked + length >= target || i == path.Count - 2)
                {
                    // A zero-length segment yields its start point instead of dividing by zero.
                    double t = length > 0 ? (target - walked) / length : 0;
                    return (i, new Point2D(path[i].X + (path[i + 1].X - path[i].X) * t,
                        path[i].Y + (path[i + 1].Y - path[i].Y) * t));
                }
                walked += length;
            }
            // Reached only for a path with fewer than two points, which has no segment to walk.
            return (0, path[0]);
        }

        /// <summary>The segment index, closest point and distance of the path to the position.</summary>
        private static (int, Point2D, double) ClosestPointOnPath(List<Point2D> path, Point2D position)
        {
            // A path with fewer than two points returns its first point at maximum distance, which
            // is why CaptureLabelSeats skips such paths first.
            int bestSeg = 0;
            Point2D bestPoint = path[0];
            double bestDist = double.MaxValue;
            for (int i = 0; i < path.Count - 1; i++)
            {
                var a = path[i];
                var b = path[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lengthSq = dx * dx + dy * dy;
                // The projection parameter is clamped to the segment. For the segment (0,0)–(10,0)
                // and the position (4,3), t = 0.4 gives the point (4,0) at distance 3. Segments
                // with squared length of 0.001 or less use their start point.
                double t = lengthSq > 0.001
                    ? Math.Clamp(((position.X - a.X) * dx + (position.Y - a.Y) * dy) / lengthSq, 0, 1)
                    : 0;
                var p = new Point2D(a.X + dx * t, a.Y + dy * t);
                double dist = p.DistanceTo(position);
                // The strict comparison keeps the earliest segment when two are equally close.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestSeg = i;
                    bestPoint = p;
                }
            }
            return (bestSeg, bestPoint, bestDist);
        }
    }
}
