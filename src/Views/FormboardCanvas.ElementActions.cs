/*
 * Handles actions on canvas elements picked by a type string: edit dialogs, delete confirmations,
 * the right-click menu that routes to both, and dragging of arrow grips and branch-node breakouts.
 * Coverings have no flat collection, so FindCovering scans the segment-covering dictionary, and
 * the shape of the owning key decides whether a change goes through the view model or straight
 * into the list. Arrow grips fill the _movingArrow fields on mouse down; ArrowPointMove reads them
 * during the drag, and ArrowPointMoveEnd clears them and records one undo step from the snapshot
 * taken at mouse down. CaptureBranchDragPoints must run before MoveCapturedBranchPoints, which
 * only moves points that were captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    // =====================================================================
    // ELEMENT ACTIONS: EDIT DIALOGS, CONTEXT MENUS, DELETION, FIND
    // =====================================================================

    // =====================================================================
    // EDIT DIALOGS
    // =====================================================================

    /// <summary>
    /// Show the edit dialog for the given element.
    /// </summary>
    public void EditElement(Guid id, string type)
    {
        if (_viewModel == null) return;

        // Type strings are matched exactly. An unknown type, or an id with no matching element,
        // does nothing.
        switch (type)
        {
            case "node":
                var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == id);
                if (node != null) ShowConnectorDetailsDialog(node);
                break;
            case "wire":
                var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == id);
                if (wire != null) ShowWirePropertiesInfo(wire);
                break;
            case "splice":
                var splice = _viewModel.Splices.FirstOrDefault(s => s.Id == id);
                if (splice != null) ShowEditSpliceDesignatorDialog(splice);
                break;
            case "branch":
                var branch = _viewModel.BranchNodes.FirstOrDefault(b => b.Id == id);
                if (branch != null)
                {
                    // The branch dialog works on the branch and the view model itself, so the
                    // canvas is redrawn only when the dialog is accepted.
                    var dialog = new BranchDimensionEditorDialog(branch, _viewModel) { Owner = Window.GetWindow(this) };
                    if (dialog.ShowDialog() == true) RefreshCanvas();
                }
                break;
            case "label":
                var label = _viewModel.BranchLabels.FirstOrDefault(l => l.Id == id);
                if (label != null) ShowBranchLabelEditor(label);
                break;
            case "note":
                var note = _viewModel.Notes.FirstOrDefault(n => n.Id == id);
                if (note != null) EditNote(note);
                break;
            case "covering":
                // A covering is found through FindCovering, which also returns its owning list,
                // position, wire and point index.
                var found = FindCovering(id);
                if (found == null) break;
                var fc = found.Value;
                var editor = new CoveringEditorDialog(fc.List[fc.Index]) { Owner = Window.GetWindow(this) };
                // Coverings tied to a wire get the drawn length of their leg and the sheet units
                // for measurements. Free-floating coverings get no measurement context.
                if (fc.Wire != null)
                    editor.SetMeasurementContext(GetCoveringPathLengthPx(fc.Wire, fc.List[fc.Index].LegIndex), GetSheetUnits());
                if (editor.ShowDialog() == true)
                {
                    // Deleting from inside the editor takes the same removal path as the Delete
                    // menu item.
                    if (editor.WasDeleted)
                        RemoveCoveringEntry(fc, id);
                    else if (fc.Wire != null)
                        _viewModel.UpdateSegmentCovering(fc.Wire, fc.PointIndex, editor.Covering);
                    else
                    {
                        // A free-floating entry has no view-model method, so it is replaced in the
                        // shared list and the unsaved flag is set by hand.
                        fc.List[fc.Index] = editor.Covering;
                        _viewModel.HasUnsavedChanges = true;
                    }
                    RefreshCanvas();
                }
                break;
        }
    }

    /// <summary>
    /// Locate a covering by its GUID among the segment coverings, together with
    /// the owning wire and point index when the key names them.
    /// </summary>
    private (string Key, List<WireCovering> List, int Index, FormboardWire? Wire, int PointIndex)? FindCovering(Guid coveringId)
    {
        // With no view model or no data, every lookup fails.
        if (_viewModel?.Data == null) return null;

        // Scans every key and every entry in order and returns the first id match, so the cost
        // grows with the total number of coverings.
        foreach (var kvp in _viewModel.Data.SegmentCoverings)
        {
            for (int i = 0; i < kvp.Value.Count; i++)
            {
                if (kvp.Value[i].Id != coveringId) continue;
                FormboardWire? wire = null;
                int pointIndex = 0;
                // A key such as "<wire guid>:4" gives the wire and point index 4. Any other shape
                // leaves wire null and pointIndex 0. A valid key whose wire no longer exists also
                // yields a null wire, so that covering is treated as free-floating.
                var keyParts = kvp.Key.Split(':');
                if (keyParts.Length == 2 && Guid.TryParse(keyParts[0], out var wId) && int.TryParse(keyParts[1], out pointIndex))
                    wire = _viewModel.Wires.FirstOrDefault(w => w.Id == wId);
                // The list is the dictionary's own instance, so callers that change it change the
                // stored data.
                return (kvp.Key, kvp.Value, i, wire, pointIndex);
            }
        }
        return null;
    }

    /// <summary>
    /// Remove a covering entry (from a segment or a free-floating list).
    /// </summary>
    private void RemoveCoveringEntry((string Key, List<WireCovering> List, int Index, FormboardWire? Wire, int PointIndex) fc, Guid coveringId)
    {
        if (_viewModel == null) return;

        // Wire-bound coverings are removed by id through the view model, which does not rely on
        // the stored index.
        if (fc.Wire != null)
            _viewModel.RemoveSegmentCovering(fc.Wire, fc.PointIndex, coveringId);
        else
        {
            // The index from FindCovering is used as is, so the list must not have changed since
            // the lookup.
            fc.List.RemoveAt(fc.Index);
            // An emptied list is removed, so the dictionary never keeps a key with no coverings.
            if (fc.List.Count == 0) _viewModel.Data.SegmentCoverings.Remove(fc.Key);
            _viewModel.HasUnsavedChanges = true;
        }
    }

    // =====================================================================
    // CONTEXT MENUS, DELETION, FIND
    // =====================================================================

    /// <summary>
    /// Create a context menu for element pop-up
    /// </summary>
    public ContextMenu CreateElementContextMenu(Guid id, string type)
    {
        var contextMenu = new ContextMenu();

        // Edit properties
        var editItem = new MenuItem { Header = "Edit Properties..." };
        // The handlers capture only id and type. The element is looked up again when the item is
        // clicked, so a missing element makes the click a no-op.
        editItem.Click += (_, _) => EditElement(id, type);
        contextMenu.Items.Add(editItem);

        // Splice-only extras: designator-visibility checkbox + Locate.
        if (type == "splice")
        {
            // The splice is looked up now because the visibility item needs the instance. If it is
            // not found, both splice extras are left out.
            var spl = _viewModel?.Splices.FirstOrDefault(s => s.Id == id);
            if (spl != null)
            {
                contextMenu.Items.Add(CreateSpliceSymbolVisibilityItem(spl));
                var locateItem = new MenuItem { Header = "Locate on Formboard" };
                locateItem.Click += (_, _) => SelectElement(id, type);
                contextMenu.Items.Add(locateItem);
            }
        }

        // The separator keeps Delete apart from the other items.
        contextMenu.Items.Add(new Separator());

        // Delete
        var deleteItem = new MenuItem { Header = "Delete", Foreground = Brushes.DarkRed };
        deleteItem.Click += (_, _) => DeleteElement(id, type);
        contextMenu.Items.Add(deleteItem);

        return contextMenu;
    }

    /// <summary>
    /// Call to delete element from viewmodel (for top menu)
    /// </summary>
    public void DeleteElement(Guid id, string type)
    {
        if (_viewModel == null) return;

        // Both stay null when the type is unknown or the element is missing. In that case the
        // method returns before any prompt.
        string? elementDesc = null;
        Action? deleteAction = null;

        switch (type)
        {
            case "node":
                var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == id);
                if (node != null)
                {
                    // Deleting a connector also removes its wires, and the prompt says so.
                    elementDesc = $"connector '{node.Designator}'?\n\nThis will also remove all connected wires.";
                    deleteAction = () => _viewModel.DeleteNode(node);
                }
                break;
            case "wire":
                var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == id);
                if (wire != null)
                {
                    // Without a WireId, the first six characters of the Guid text name the wire.
                    elementDesc = $"wire '{wire.WireId ?? wire.Id.ToString()[..6]}'?";
                    deleteAction = () => _viewModel.DeleteWire(wire);
                }
                break;
            case "splice":
                var splice = _viewModel.Splices.FirstOrDefault(s => s.Id == id);
                if (splice != null)
                {
                    elementDesc = $"splice '{splice.Designator}'?\n\nThis will also remove all connected wires.";
                    deleteAction = () => _viewModel.DeleteSplice(splice);
                }
                break;
            case "branch":
                var branch = _viewModel.BranchNodes.FirstOrDefault(b => b.Id == id);
                if (branch != null)
                {
                    elementDesc = "this branch node?";
                    deleteAction = () => _viewModel.DeleteBranchNode(branch);
                }
                break;
            case "covering":
                var found = FindCovering(id);
                if (found != null)
                {
                    var fc = found.Value;
                    // The prompt names the covering by the display name of its type, read from the
                    // entry found above.
                    elementDesc = "the " + WireCovering.GetDisplayName(fc.List[fc.Index].Type) + " covering?";
                    // The removal reuses the position found here and runs only after the modal
                    // prompt returns.
                    deleteAction = () => RemoveCoveringEntry(fc, id);
                }
                break;
            case "label":
                var label = _viewModel.BranchLabels.FirstOrDefault(l => l.Id == id);
                if (label != null)
                {
                    // A null or empty Designator falls back to the label's Name.
                    elementDesc = $"label '{(!string.IsNullOrEmpty(label.Designator) ? label.Designator : label.Name)}'?";
                    deleteAction = () => _viewModel.DeleteBranchLabel(label);
                }
                break;
            case "note":
                var note = _viewModel.Notes.FirstOrDefault(n => n.Id == id);
                if (note != null)
                {
                    elementDesc = "this note?";
                    deleteAction = () => _viewModel.DeleteNote(note);
                }
                break;
        }

        if (deleteAction == null) return;

        // The descriptions are written to follow "Delete ", for example "Delete this note?".
        var result = ThemedMessageBox.Show($"Delete {elementDesc}", "Confirm Delete",
            MessageBoxButton.YesNo, Window.GetWindow(this));

        // Only Yes deletes and redraws. No and closing the box leave everything unchanged.
        if (result == MessageBoxResult.Yes)
        {
            deleteAction();
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Build the corner brackets that frame a selected connector.
    /// </summary>
    private static Canvas CreateConnectorSelectionBrackets(double width, double height)
    {
        // The brackets are not hit-testable, so clicks pass through to the connector underneath.
        var canvas = new Canvas { Width = width, Height = height, IsHitTestVisible = false };

        // Each arm is 14 long, or a quarter of the shorter side on small connectors. For a 40×30
        // box, the arm is min(14, 7.5) = 7.5.
        var len = Math.Min(14, Math.Min(width, height) / 4);

        // Each tuple is a corner and the direction pointing inward. For (width, 0, -1, 1), the
        // top-right bracket runs left along the top edge and down the right edge.
        foreach (var (x, y, dx, dy) in (ReadOnlySpan<(double, double, double, double)>)
                 [(0, 0, 1, 1), (width, 0, -1, 1),
                  (0, height, 1, -1), (width, height, -1, -1)])
        {
            var bracket = new Polyline
            {
                StrokeThickness = 2,
                Points =
                [
                    new Point(x + dx * len, y),
                    new Point(x, y),
                    new Point(x, y + dy * len)
                ]
            };
            // A resource reference keeps the stroke in step with the current AccentBrush.
            bracket.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            canvas.Children.Add(bracket);
        }
        return canvas;
    }

    /// <summary>
    /// Draw the point grips of the selected arrow: a round grip on each end and
    /// on each waypoint. Dragging any of them reshapes the arrow by that point.
    /// </summary>
    private void DrawArrowPointGrips(ArrowAnnotation arrow, Brush ink)
    {
        // Grips are interactive, so harness-only rendering skips them.
        if (HarnessOnlyRender) return;

        var points = IxdeLor.Services.ArrowPath.Points(arrow);

        for (int i = 0; i < points.Count; i++)
        {
            // A copy is needed because the lambdas would otherwise share the single loop variable
            // and all see its final value.
            var index = i;
            // A transparent 20×20 hit area surrounds the 9-pixel dot, which makes it easier to
            // grab. The tag ties the grip to this arrow's selection highlight.
            var grip = new Border
            {
                Width = 20,
                Height = 20,
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll,
                Tag = $"selHighlight:{arrow.Id}",
                ToolTip = index == 0 ? "Start: drag to move"
                        : index == points.Count - 1 ? "End: drag to move"
                        : "Waypoint: drag to bend the line",
                RenderTransform = PrintPageInverseZoom(),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = new Ellipse
                {
                    Width = 9,
                    Height = 9,
                    Fill = Brushes.White,
                    Stroke = ink,
                    StrokeThickness = 1.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            // Subtracting half the hit size (10) centres the grip on the point.
            Canvas.SetLeft(grip, points[i].X - 10);
            Canvas.SetTop(grip, points[i].Y - 10);

            grip.MouseDown += (s, e) =>
            {
                if (e.ChangedButton != MouseButton.Left || _viewModel == null) return;
                _movingArrow = arrow;
                _movingArrowPoint = index;
                // A segment of -1 marks a point drag, not a segment slide.
                _movingArrowSegment = -1;
                // The sheet is snapshotted before any change so the whole drag becomes one undo
                // step in ArrowPointMoveEnd.
                _movingArrowBefore = _viewModel.CopyForSheetEdit();
                // The canvas captures the mouse so the drag continues when the cursor leaves the
                // small grip.
                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            };

            AnnotationsLayer.Children.Add(grip);
        }

        // For an elbow (or longer) arrow, drag handles at each segment midpoint
        // slide the whole segment: a horizontal segment moves up/down, a
        // vertical one left/right.
        if (arrow.Waypoints.Count == 0) return;

        // Each pair of consecutive points is one segment, so N points give N - 1 segments.
        for (int i = 0; i < points.Count - 1; i++)
        {
            var segment = i;
            var a = points[i];
            var b = points[i + 1];
            // The length is converted to screen pixels. A 20-unit segment at zoom 1.5 is 30 pixels
            // and gets no handle.
            if (a.DistanceTo(b) * ZoomTransform.ScaleX < 36) continue; // grips would crowd together

            // Within 0.5 units counts as axis-aligned. A diagonal segment gets the free-move
            // cursor.
            bool horizontal = Math.Abs(a.Y - b.Y) < 0.5;
            bool vertical = Math.Abs(a.X - b.X) < 0.5;

            var grip = new Border
            {
                Width = 20,
                Height = 20,
                Background = Brushes.Transparent,
                Cursor = vertical ? Cursors.SizeWE : horizontal ? Cursors.SizeNS : Cursors.SizeAll,
                Tag = $"selHighlight:{arrow.Id}",
                ToolTip = vertical ? "Drag left or right to slide this segment"
                        : horizontal ? "Drag up or down to slide this segment"
                        : "Drag to slide this segment",
                RenderTransform = PrintPageInverseZoom(),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = new Border
                {
                    Width = 8,
                    Height = 8,
                    Background = Brushes.White,
                    BorderBrush = ink,
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            // The slide handle sits at the segment midpoint and is centred like the point grips.
            Canvas.SetLeft(grip, (a.X + b.X) / 2 - 10);
            Canvas.SetTop(grip, (a.Y + b.Y) / 2 - 10);

            grip.MouseDown += (s, e) =>
            {
                if (e.ChangedButton != MouseButton.Left || _viewModel == null) return;
                _movingArrow = arrow;
                _movingArrowSegment = segment;
                // The mouse-down position and the path at that moment are stored, so each move
                // applies the total displacement to the original path and does not add step upon
                // step.
                _movingArrowFrom = e.GetPosition(DrawingCanvas);
                _movingArrowPath = IxdeLor.Services.ArrowPath.Points(arrow);
                _movingArrowBefore = _viewModel.CopyForSheetEdit();
                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            };

            AnnotationsLayer.Children.Add(grip);
        }
    }

    /// <summary>
    /// Returns false when no arrow drag is active, so the caller can treat the move some other way.
    /// </summary>
    private bool ArrowPointMove(Point position)
    {
        var arrow = _movingArrow;
        if (arrow == null) return false;

        // During a slide, the offset is always measured from the mouse-down point against the path
        // captured then.
        if (_movingArrowSegment >= 0)
        {
            // Slide the whole segment perpendicular to its length.
            ArrowPath.SlideSegment(arrow, _movingArrowPath, _movingArrowSegment,
                position.X - _movingArrowFrom.X, position.Y - _movingArrowFrom.Y);
            RedrawElement(arrow);
            RefreshSelectionHighlights();
            return true;
        }

        var newPoint = new Point2D(position.X, position.Y);

        // Shift locks the dragged point to horizontal or vertical (whichever is
        // nearer) relative to the previous point, keeping orthogonal elbows.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            var pts = ArrowPath.Points(arrow);
            // The anchor is the previous point, or point 1 when the start point itself is dragged.
            var anchor = pts[_movingArrowPoint > 0 ? _movingArrowPoint - 1 : 1];
            // For an anchor at (100,50) and a cursor at (130,58), dx 30 is at least dy 8, so the
            // point becomes (130,50). Ties snap horizontally.
            newPoint = Math.Abs(newPoint.X - anchor.X) >= Math.Abs(newPoint.Y - anchor.Y)
                ? new Point2D(newPoint.X, anchor.Y)
                : new Point2D(anchor.X, newPoint.Y);
        }

        ArrowPath.SetPoint(arrow, _movingArrowPoint, newPoint);
        RedrawElement(arrow);
        RefreshSelectionHighlights();
        return true;
    }

    private void ArrowPointMoveEnd()
    {
        if (_movingArrow == null) return;

        // The snapshot and the drag kind are read before the fields are cleared below.
        var before = _movingArrowBefore;
        var isSegmentSlide = _movingArrowSegment >= 0;
        // Once this is cleared, later mouse moves make ArrowPointMove return false.
        _movingArrow = null;
        _movingArrowSegment = -1;
        _movingArrowBefore = null;
        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();

        // One undo entry is recorded per drag, labelled by whether a point or a segment was moved.
        if (_viewModel != null && before != null)
            _viewModel.RecordSheetEdit(isSegmentSlide ? "Slide Arrow Segment" : "Move Arrow Point", before);
    }

    /// <summary>
    /// Capture the wire waypoints that travel with each dragged branch node,
    /// stored as offsets from the node's position.
    /// </summary>
    private void CaptureBranchDragPoints()
    {
        // The map is rebuilt on every call, so points from an earlier drag never carry over.
        _branchDragPoints.Clear();
        if (_viewModel == null) return;

        foreach (var branch in _viewModel.BranchNodes)
        {
            // Only selected branch nodes and the current drag target get captured points.
            if (!_selectedBranchNodes.Contains(branch.Id) && branch != _dragTargetData) continue;

            var captured = new List<BranchDragPoint>();
            foreach (var wire in _viewModel.Wires)
            {
                // The node's parent wire, or a wire it connects to, is searched
                // with a wider radius than any other wire.
                var isParent = branch.ParentWireId == wire.Id || branch.ConnectedBranches.Contains(wire.Id);

                // The point owned by this specific branch node, preferably its parent wire.
                int primary = -1;
                // The parent wire, or a wire the node connects to, is searched within 15 units,
                // other wires within 2. The nearest waypoint strictly inside that radius wins.
                var primaryDistance = isParent ? 15d : 2d;
                for (int i = 0; i < wire.Waypoints.Count; i++)
                {
                    var distance = wire.Waypoints[i].DistanceTo(branch.Position);
                    if (distance < primaryDistance) { primaryDistance = distance; primary = i; }
                }
                if (primary < 0) continue;

                // The primary point has a zero offset, so it lands exactly on the node's new
                // position.
                captured.Add(new BranchDragPoint(wire.Id, primary, new Point2D(0, 0)));

                // On a spline segment, also capture the neighbouring points that
                // lie close to this node and are not nearer to another branch
                // node, so the whole breakout travels together.
                foreach (var related in new[] { primary - 1, primary + 1 })
                {
                    if (related < 0 || related >= wire.Waypoints.Count) continue;
                    var relatedPoint = wire.Waypoints[related];
                    var relatedDistance = relatedPoint.DistanceTo(branch.Position);
                    // The segment between two points is keyed by the higher index. Primary 3 with
                    // related 2 gives segment 3.
                    int segment = Math.Min(primary, related) + 1;
                    if (relatedDistance > 15) continue;
                    bool splineSegment = wire.IsSpline ||
                        wire.SegmentSplines.GetValueOrDefault(segment);
                    if (!splineSegment) continue;
                    // A neighbour that another branch node is as close to or closer to is left to
                    // that node.
                    if (_viewModel.BranchNodes.Any(other => other.Id != branch.Id &&
                        relatedPoint.DistanceTo(other.Position) <= relatedDistance)) continue;
                    captured.Add(new BranchDragPoint(wire.Id, related, relatedPoint - branch.Position));
                }
            }
            // A list is stored even when empty, so every dragged node has an entry.
            _branchDragPoints[branch.Id] = captured;
        }
    }

    private void MoveCapturedBranchPoints(BranchNode branch, Point2D newPosition)
    {
        // A node with no captured entry is left untouched.
        if (_viewModel == null || !_branchDragPoints.TryGetValue(branch.Id, out var captured)) return;
        foreach (var point in captured)
        {
            var wire = _viewModel.Wires.FirstOrDefault(w => w.Id == point.WireId);
            // The index guard skips points if the wire has since lost waypoints.
            if (wire != null && point.Index < wire.Waypoints.Count)
                wire.Waypoints[point.Index] = newPosition + point.Offset;
        }
        // Spline paths are only flagged for rebuilding here, not redrawn.
        _splinePathsDirty = true;
    }

    /// <summary>
    /// Ask whether a branch node dragged close enough to an existing wire
    /// should be merged onto it. Returns Yes once merged, Cancel when the
    /// user cancels, and No in every other case.
    /// </summary>
    private MessageBoxResult OfferBranchMerge(BranchNode branch)
    {
        // Without a snapshot of the wire drag, no merge is offered.
        if (_viewModel == null || _wireDragBefore == null) return MessageBoxResult.No;
        var hit = FindBranchMergeTarget(branch);
        if (hit == null) return MessageBoxResult.No;

        // Mouse capture is released so the modal dialog can receive input.
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();

        const string message = "Merge to Existing Wire?";
        const string title = "Merge Branch Node";
        // When BranchMergeAnswer is set, it supplies the answer instead of a dialog. With no
        // owning window, the answer is No.
        var result = BranchMergeAnswer != null
            ? BranchMergeAnswer()
            : Window.GetWindow(this) is { } owner
                ? ThemedMessageBox.Show(owner, message, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                : MessageBoxResult.No;

        // Any answer other than Yes or Cancel is reported as No.
        if (result != MessageBoxResult.Yes)
            return result == MessageBoxResult.Cancel ? result : MessageBoxResult.No;

        // The three parts of the hit from FindBranchMergeTarget are passed to the merge service.
        // If the merge fails, the result is No and nothing is flagged.
        if (!BranchMergeService.MergeOntoWire(_viewModel.Wires, _viewModel.BranchNodes,
                _viewModel.Data.SegmentCoverings, branch, hit.Value.Item1, hit.Value.Item2, hit.Value.Item3))
            return MessageBoxResult.No;

        // A successful merge changes wire geometry, so spline paths are rebuilt and the sheet is
        // marked unsaved.
        _splinePathsDirty = true;
        _viewModel.HasUnsavedChanges = true;
        return MessageBoxResult.Yes;
    }
}
