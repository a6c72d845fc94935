/*
 * Collects the currently selected canvas elements into one list of bounds, move delegates and
 * undo-action factories, so alignment code can move mixed element kinds the same way. It also
 * aligns and evenly distributes selected connection tables, clears the whole formboard and resets
 * selection state. GetAlignableItemsKeyed walks each selection set and looks up the live model
 * object in the view model. Branch-node moves also snap attached wire waypoints through
 * SyncBranchWaypointsForAlign. Table bounds come from rendered elements in TablesLayer via
 * GetTableAlignInfo, and label centers from rendered connector visuals via
 * EnumerateSelectedLabels. The table aligners apply each move before building its undo action, add
 * every action to one undo batch, commit it under a description, mark the document unsaved and
 * refresh the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using ClosedXML.Excel;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    /// <summary>
    /// Returns one tuple per selected element that still exists in the view model, and an empty
    /// list when there is no view model. The key names the kind and id, bounds are canvas
    /// coordinates, self shifts the element by (dx,dy), and undoFactory builds the undo action for
    /// that same shift.
    /// </summary>
    private List<(string key, Rect bounds, Action<double, double> self, Func<double, double, UndoAction> undoFactory)> GetAlignableItemsKeyed()
    {
        var items = new List<(string key, Rect bounds, Action<double, double> self, Func<double, double, UndoAction> undoFactory)>();
        if (_viewModel == null) return items;

        // Point-like elements get a zero-size rect at their position, so any edge or center of it
        // is that same point.
        void AddPoint(string key, Point2D center, Action<double, double> move, Func<double, double, UndoAction> undo)
            => items.Add((key, new Rect(center.X, center.Y, 0, 0), move, undo));

        foreach (var id in _selectedNodes)
        {
            // Ids whose element is no longer in the view model are skipped without error.
            var n = _viewModel.Nodes.FirstOrDefault(x => x.Id == id);
            if (n != null)
                items.Add(($"node:{n.Id}", GetNodeVisualBounds(n),
                    (dx, dy) =>
                    {
                        n.Position = new Point2D(n.Position.X + dx, n.Position.Y + dy);
                        // TableOffset shrinks by exactly what Position grows, so Position plus
                        // TableOffset is unchanged. Moving X=100, offset 40 by dx=10 gives 110 and
                        // 30, and the sum stays 140.
                        n.TableOffset = new Size2D(n.TableOffset.Width - dx, n.TableOffset.Height - dy);
                    },
                    (dx, dy) => SingleMove(UndoActionType.MoveNode, n.Id, n.Position, dx, dy, "Move " + n.Designator)));
        }

        foreach (var id in _selectedSplices)
        {
            var s = _viewModel.Splices.FirstOrDefault(x => x.Id == id);
            if (s != null)
                items.Add(($"splice:{s.Id}",
                    new Rect(s.Position.X - s.Size, s.Position.Y - s.Size, s.Size * 2, s.Size * 2),
                    (dx, dy) =>
                    {
                        s.Position = new Point2D(s.Position.X + dx, s.Position.Y + dy);
                        s.TableOffset = new Size2D(s.TableOffset.Width - dx, s.TableOffset.Height - dy);
                    },
                    (dx, dy) => SingleMove(UndoActionType.MoveSplice, s.Id, s.Position, dx, dy, "Move " + s.Designator)));
        }

        // Branch nodes — also re-attach the parent/child wire waypoints that
        // physically anchor at each branch so the wire keeps connecting.
        foreach (var id in _selectedBranchNodes)
        {
            var b = _viewModel.BranchNodes.FirstOrDefault(x => x.Id == id);
            if (b != null)
                AddPoint($"branch:{b.Id}", b.Position,
                    (dx, dy) =>
                    {
                        b.Position = new Point2D(b.Position.X + dx, b.Position.Y + dy);
                        // The pre-move position is rebuilt by subtracting the delta from the
                        // position just updated. This lets the waypoint search look where the
                        // branch was before this shift.
                        SyncBranchWaypointsForAlign(b, new Point2D(b.Position.X - dx, b.Position.Y - dy), b.Position);
                    },
                    (dx, dy) => SingleMove(UndoActionType.MoveBranchLabel, b.Id, b.Position, dx, dy, "Move branch node"));
        }

        foreach (var id in _selectedLooseEnds)
        {
            var le = _viewModel.LooseEnds.FirstOrDefault(x => x.Id == id);
            if (le != null)
                AddPoint($"looseend:{le.Id}", le.Position,
                    (dx, dy) => le.Position = new Point2D(le.Position.X + dx, le.Position.Y + dy),
                    (dx, dy) => SingleMove(UndoActionType.MoveLooseEnd, le.Id, le.Position, dx, dy, "Move " + le.Designator));
        }

        foreach (var id in _selectedAnnotations)
        {
            var a = _viewModel.Annotations.FirstOrDefault(x => x.Id == id);
            if (a != null)
                AddPoint($"annotation:{a.Id}", a.Position,
                    (dx, dy) => a.Position = new Point2D(a.Position.X + dx, a.Position.Y + dy),
                    (dx, dy) => SingleMove(UndoActionType.MoveAnnotation, a.Id, a.Position, dx, dy, "Move annotation"));
        }

        foreach (var id in _selectedNotes)
        {
            var note = _viewModel.Notes.FirstOrDefault(x => x.Id == id);
            if (note != null)
                AddPoint($"note:{note.Id}", note.Position,
                    (dx, dy) => note.Position = new Point2D(note.Position.X + dx, note.Position.Y + dy),
                    (dx, dy) => SingleMove(UndoActionType.MoveNote, note.Id, note.Position, dx, dy, "Move note"));
        }

        foreach (var id in _selectedImages)
        {
            var img = _viewModel.Images.FirstOrDefault(x => x.Id == id);
            if (img != null)
                AddPoint($"image:{img.Id}", img.Position,
                    (dx, dy) => img.Position = new Point2D(img.Position.X + dx, img.Position.Y + dy),
                    (dx, dy) => SingleMove(UndoActionType.MoveImage, img.Id, img.Position, dx, dy, "Move image"));
        }

        // Tables — bounds of the table, with move semantics handled through MoveTable action.
        foreach (var id in _selectedTables)
        {
            // Tables that are not rendered with a valid canvas position return null and are left
            // out.
            var info = GetTableAlignInfo(id);
            if (info == null) continue;
            Guid capturedId = id;
            // The center is captured now from the current bounds, so OldPosition in the undo
            // snapshot stays the pre-move center even if the factory runs after the move.
            var oldCenter = new Point2D(info.Value.Bounds.Left + info.Value.Bounds.Width / 2, info.Value.Bounds.Top + info.Value.Bounds.Height / 2);
            // When a node's or splice's auto table matches this id, the table entry reuses that
            // element's key. The table and its anchor can then share one key, and only an
            // unanchored table gets a table key.
            var anchorNode = _viewModel.Nodes.FirstOrDefault(n => AutoTableId(n.Id) == id)?.Id;
            // Splices are searched only when no node anchors the table.
            Guid? anchorSpl = anchorNode == null ? _viewModel.Splices.FirstOrDefault(s => AutoTableId(s.Id) == id)?.Id : null;
            var key = anchorNode != null ? $"node:{anchorNode}" : anchorSpl != null ? $"splice:{anchorSpl}" : $"table:{id}";
            items.Add((key, info.Value.Bounds, info.Value.Move,
                (dx, dy) => new UndoAction
                {
                    Type = UndoActionType.MoveTable,
                    Description = "Move table",
                    Snapshot = new UndoSnapshot
                    {
                        ElementId = capturedId,
                        OldPosition = oldCenter,
                        NewPosition = new Point2D(oldCenter.X + dx, oldCenter.Y + dy)
                    }
                }));
        }

        // Designator / part-number / manufacturer labels — mutate per-element offsets.
        foreach (var (nodeId, kind, center) in EnumerateSelectedLabels().ToList())
        {
            // Per-iteration copies are captured by both closures below.
            Guid capturedNodeId = nodeId;
            LabelKind capturedKind = kind;
            AddPoint($"label:{nodeId}:{kind}", center,
                (dx, dy) => ShiftLabelOffset(capturedNodeId, capturedKind, dx, dy),
                (dx, dy) => new UndoAction
                {
                    Type = UndoActionType.MoveLabel,
                    Description = "Move label",
                    Snapshot = new UndoSnapshot
                    {
                        ElementId = capturedNodeId,
                        SegmentKey = capturedKind.ToString().ToLowerInvariant(),
                        NewPosition = new Point2D(dx, dy)
                    }
                });
        }

        return items;
    }

    /// <summary>When we move a branch node, the wires that reference it via
    /// ParentWireId / ConnectedBranches keep their waypoint sequence — but that
    /// waypoint is supposed to render exactly on top of the branch's icon, so
    /// after a move the wire would appear to detach by (dx,dy). This walks the
    /// connected wires and snaps the matching waypoint back onto the new
    /// branch position.</summary>
    private void SyncBranchWaypointsForAlign(BranchNode branch, Point2D oldPos, Point2D newPos)
    {
        if (_viewModel == null) return;
        // Holds the parent wire first, then each connected-branch wire that still exists. A wire
        // that is both parent and connected is added twice.
        var affectedWires = new List<FormboardWire>();
        if (branch.ParentWireId.HasValue)
        {
            var pw = _viewModel.Wires.FirstOrDefault(w => w.Id == branch.ParentWireId);
            if (pw != null) affectedWires.Add(pw);
        }
        foreach (var bwId in branch.ConnectedBranches)
        {
            var bw = _viewModel.Wires.FirstOrDefault(w => w.Id == bwId);
            if (bw != null) affectedWires.Add(bw);
        }
        foreach (var w in affectedWires)
        {
            int best = -1;
            // Only a waypoint strictly closer than 15 units to the old position qualifies. Among
            // those the nearest wins, and on a tie the earliest index wins. If none is that close,
            // the wire is left unchanged.
            double bestDist = 15;
            for (int i = 0; i < w.Waypoints.Count; i++)
            {
                double d = oldPos.DistanceTo(w.Waypoints[i]);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            // At most one waypoint per list entry is replaced, and it is set to the new position
            // exactly.
            if (best >= 0) w.Waypoints[best] = newPos;
        }
    }

    /// <summary>Returns the bounding rect of a table's inner content plus its
    /// move delegate so callers can align tables like nodes.</summary>
    private (Rect Bounds, Action<double, double> Move)? GetTableAlignInfo(Guid tableId)
    {
        if (_viewModel == null) return null;
        // Scans TablesLayer linearly and returns the first element tagged with this table id that
        // has a valid Left/Top. Elements with a NaN position are passed over so a later match can
        // still be used.
        foreach (UIElement child in TablesLayer.Children)
        {
            if (child is not FrameworkElement fe) continue;
            if (fe.Tag is not ConnectionTable t || t.Id != tableId) continue;
            double left = Canvas.GetLeft(fe);
            double top = Canvas.GetTop(fe);
            if (double.IsNaN(left) || double.IsNaN(top)) continue;
            // Before layout has measured the element, ActualWidth is 0, so DesiredSize is used
            // instead. Math.Max clamps any negative size to 0.
            double w = fe.ActualWidth > 0 ? fe.ActualWidth : fe.DesiredSize.Width;
            double h = fe.ActualHeight > 0 ? fe.ActualHeight : fe.DesiredSize.Height;
            return (new Rect(left, top, Math.Max(w, 0), Math.Max(h, 0)),
                (dx, dy) =>
                {
                    // The delegate reads the table's center when it is called and shifts that
                    // center, not the captured rect. Repeated calls therefore accumulate.
                    var center = GetTableCenter(t);
                    SetTableCenter(t, new Point2D(center.X + dx, center.Y + dy));
                });
        }
        return null;
    }

    /// <summary>Yields the on-screen text labels currently bound to selected
    /// nodes, so alignment applies to "secondary data" too. Only enumerates
    /// labels that are selected and still rendered.</summary>
    private IEnumerable<(Guid NodeId, LabelKind Kind, Point2D Center)> EnumerateSelectedLabels()
    {
        // Lazily yields a label only when its tag type matches and the owning node's id is in that
        // label kind's selection set. Unpositioned (NaN) or zero-size labels are skipped.
        foreach (var child in ConnectorVisuals())
        {
            if (child is not FrameworkElement fe) continue;
            Guid nodeId;
            LabelKind kind;
            switch (fe.Tag)
            {
                case NodeDesignatorTag dt when _selectedDesignators.Contains(dt.Node.Id):
                    nodeId = dt.Node.Id; kind = LabelKind.Designator; break;
                case NodePartNumberTag pt when _selectedPartNumbers.Contains(pt.Node.Id):
                    nodeId = pt.Node.Id; kind = LabelKind.PartNumber; break;
                case NodeManufacturerTag mt when _selectedManufacturers.Contains(mt.Node.Id):
                    nodeId = mt.Node.Id; kind = LabelKind.Manufacturer; break;
                default: continue;
            }
            double left = Canvas.GetLeft(fe);
            double top = Canvas.GetTop(fe);
            if (double.IsNaN(left) || double.IsNaN(top)) continue;
            double w = fe.ActualWidth > 0 ? fe.ActualWidth : fe.DesiredSize.Width;
            double h = fe.ActualHeight > 0 ? fe.ActualHeight : fe.DesiredSize.Height;
            if (w <= 0 || h <= 0) continue;
            // Left 10, top 20, width 40, height 10 gives the center (30,25).
            yield return (nodeId, kind, new Point2D(left + w / 2, top + h / 2));
        }
    }

    /// <summary>
    /// Adds the delta to the offset for the given label kind. It does nothing when the view model
    /// or node is missing, or for any other kind.
    /// </summary>
    private void ShiftLabelOffset(Guid nodeId, LabelKind kind, double dx, double dy)
    {
        if (_viewModel == null) return;
        var n = _viewModel.Nodes.FirstOrDefault(x => x.Id == nodeId);
        if (n == null) return;
        switch (kind)
        {
            case LabelKind.Designator:
                n.DesignatorOffset = new Size2D(n.DesignatorOffset.Width + dx, n.DesignatorOffset.Height + dy);
                break;
            case LabelKind.PartNumber:
                n.PartNumberOffset = new Size2D(n.PartNumberOffset.Width + dx, n.PartNumberOffset.Height + dy);
                break;
            case LabelKind.Manufacturer:
                n.ManufacturerOffset = new Size2D(n.ManufacturerOffset.Width + dx, n.ManufacturerOffset.Height + dy);
                break;
        }
    }

    /// <summary>Returns only currently-selected tables (and exposes the callable
    /// move delegate so alignment can reposition each independently).</summary>
    private List<(Rect Bounds, Action<double, double> Move, Func<double, double, UndoAction> Undo)> GetSelectedTableItems()
    {
        // Same table gathering as in GetAlignableItemsKeyed but without keys. OldPosition is again
        // fixed at collection time.
        var items = new List<(Rect Bounds, Action<double, double> Move, Func<double, double, UndoAction> Undo)>();
        if (_viewModel == null) return items;
        foreach (var id in _selectedTables)
        {
            var info = GetTableAlignInfo(id);
            if (info == null) continue;
            Guid capturedId = id;
            var oldCenter = new Point2D(info.Value.Bounds.Left + info.Value.Bounds.Width / 2, info.Value.Bounds.Top + info.Value.Bounds.Height / 2);
            items.Add((info.Value.Bounds, info.Value.Move,
                (dx, dy) => new UndoAction
                {
                    Type = UndoActionType.MoveTable,
                    Description = "Move table",
                    Snapshot = new UndoSnapshot
                    {
                        ElementId = capturedId,
                        OldPosition = oldCenter,
                        NewPosition = new Point2D(oldCenter.X + dx, oldCenter.Y + dy)
                    }
                }));
        }
        return items;
    }

    /// <summary>Generic table-aligner (mirrors AlignSelectedNodes but for tables).</summary>
    private void AlignSelectedTables(Func<Rect, double> edge, Func<List<double>, double> pickTarget,
        bool horizontal, string description)
    {
        if (_viewModel == null) return;
        var items = GetSelectedTableItems();
        // Two-or-more only — single tables don't have anything to align against.
        if (items.Count < 2) return;
        // edge picks one coordinate per table and pickTarget reduces them to a target. With Lefts
        // 120, 80 and 200 and Min, the target is 80, so the first table moves by -40 and the third
        // by -120.
        double target = pickTarget(items.Select(i => edge(i.Bounds)).ToList());
        var batch = _viewModel.UndoManager.BeginBatch();
        foreach (var item in items)
        {
            var (bounds, move, undo) = item;
            double delta = target - edge(bounds);
            // Tables already within 0.01 of the target are left out of both the move and the undo
            // batch.
            if (Math.Abs(delta) < 0.01) continue;
            // Only the axis named by horizontal moves; the other component is 0.
            double dx = horizontal ? delta : 0;
            double dy = horizontal ? 0 : delta;
            // The move is applied before its undo action is built and added to the batch.
            move(dx, dy);
            batch.Add(undo(dx, dy));
        }
        batch.Commit(description);
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    public void AlignTablesVertically()
    {
        // Lines up left edges on the leftmost one, moving tables along X only.
        AlignSelectedTables(b => b.Left, v => v.Min(), true, "Align tables vertically");
    }

    public void AlignTablesHorizontally()
    {
        // Lines up top edges on the topmost one, moving tables along Y only.
        AlignSelectedTables(b => b.Top, v => v.Min(), false, "Align tables horizontally");
    }

    public void DistributeTablesEvenly()
    {
        if (_viewModel == null) return;
        // Tables are ordered by center X, and at least three are needed. The first and last stay
        // in place while the inner ones are packed with equal gaps between them.
        var items = GetSelectedTableItems().OrderBy(i => i.Bounds.Left + i.Bounds.Width / 2).ToList();
        if (items.Count < 3) return;
        var first = items[0].Bounds;
        var last = items[^1].Bounds;
        double totalSpan = last.Right - first.Left;
        double sumWidths = items.Sum(i => i.Bounds.Width);
        // Widths 100, 50 and 100, with the first Left at 0 and the last Right at 400, give span
        // 400, widths 250 and gap 75. The middle table's Left becomes 175, and its Right 225 plus
        // 75 reaches the last table's Left of 300.
        double gap = (totalSpan - sumWidths) / (items.Count - 1);
        double cursor = first.Right + gap;
        var batch = _viewModel.UndoManager.BeginBatch();
        for (int i = 1; i < items.Count - 1; i++)
        {
            var (bounds, move, undo) = items[i];
            double delta = cursor - bounds.Left;
            if (Math.Abs(delta) >= 0.01)
            {
                move(delta, 0);
                batch.Add(undo(delta, 0));
            }
            // The cursor advances by the table's width plus the gap. The width is unchanged
            // because the move is horizontal only.
            cursor += bounds.Width + gap;
        }
        batch.Commit("Distribute tables");
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    public void ClearFormboard()
    {
        if (_viewModel == null) return;
        var resp = ThemedMessageBox.Show(
            "Are you sure you want to clear the entire formboard? This action cannot be undone.",
            "Clear Formboard", MessageBoxButton.YesNo, Window.GetWindow(this));
        // Any answer other than Yes leaves everything untouched.
        if (resp != MessageBoxResult.Yes) return;

        // View-model collections are cleared first, with no undo action recorded.
        _viewModel.Nodes.Clear();
        _viewModel.Wires.Clear();
        _viewModel.Splices.Clear();
        _viewModel.BranchNodes.Clear();
        _viewModel.Annotations.Clear();
        _viewModel.BranchLabels.Clear();
        _viewModel.Notes.Clear();
        _viewModel.Images.Clear();
        _viewModel.Dimensions.Clear();
        // When Data is null, only the view-model collections are cleared. Data also holds segment
        // coverings, connection tables and drawn wire segments, which are cleared here too.
        if (_viewModel.Data != null)
        {
            _viewModel.Data.Nodes.Clear();
            _viewModel.Data.Wires.Clear();
            _viewModel.Data.Splices.Clear();
            _viewModel.Data.BranchNodes.Clear();
            _viewModel.Data.Annotations.Clear();
            _viewModel.Data.BranchLabels.Clear();
            _viewModel.Data.Notes.Clear();
            _viewModel.Data.Images.Clear();
            _viewModel.Data.Dimensions.Clear();
            _viewModel.Data.SegmentCoverings.Clear();
            _viewModel.Data.ConnectionTables.Clear();
            _viewModel.Data.DrawnWireSegments.Clear();
        }
        // Selection is reset so no selected id refers to an element that was just removed.
        ClearMultiSelection();
        _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>
    /// Empties every selection set, drops the marquee rect and merged segment, and sets the
    /// highlight and covering ids to Guid.Empty.
    /// </summary>
    private void ClearMultiSelection()
    {
        _selectedNodes.Clear();
        _selectedSplices.Clear();
        _selectedBranchNodes.Clear();
        _selectedLooseEnds.Clear();
        _selectedAnnotations.Clear();
        _selectedArrows.Clear();
        _selectedShapes.Clear();
        _selectedDimensions.Clear();
        _selectedDimensionLabels.Clear();
        _selectedImages.Clear();
        _selectedNotes.Clear();
        _selectedTables.Clear();
        _selectedDesignators.Clear();
        _selectedPartNumbers.Clear();
        _selectedManufacturers.Clear();
        _selectedMarqueeWires.Clear();
        _marqueeSelectionRect = null;
        _selectedMergedSegment = null;
        _sidebarHighlightId = Guid.Empty;
        _selectedCoveringId = Guid.Empty;
        _highlightedWireId = Guid.Empty;
    }
}
