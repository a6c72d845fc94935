/*
 * Records a drag of several canvas elements as one undo step, and draws wire segments and their
 * coverings. CaptureMultiDragUndo must run before the drag changes anything: it resets
 * _multiDragUndo and fills it through CaptureProp with one entry per captured property.
 * CommitMultiDragUndo runs after the drag, invokes those entries, adds whatever they return plus
 * the label-follow actions into a single batch, and clears the list. DrawSegment adds a polyline
 * to SegmentsLayer and passes coverings and dimensions on to other drawing methods.
 * DrawWireCoverings gathers a wire's coverings into one Canvas by pointing CoveringTarget at it
 * while drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    /// <summary>Capture the pre-drag value of every element in the current
    /// multi-selection, keyed by kind, so CommitMultiDragUndo can record a
    /// single batched Undo entry covering moves to every selected element.</summary>
    private void CaptureMultiDragUndo()
    {
        // Clearing first means a drag that does not qualify leaves no stale snapshot, so
        // CommitMultiDragUndo returns without recording anything.
        _multiDragUndo = null;
        // && binds tighter than ||, so this returns when there is no view model, or when fewer
        // than two items are selected and the dragged element is not a BranchNode; a lone selected
        // node returns, a lone dragged branch node continues.
        if (_viewModel == null || TotalMultiSelectionCount < 2 && _dragTargetData is not BranchNode)
        {
            return;
        }

        _multiDragUndo = [];
        foreach (var node in _viewModel.Nodes)
        {
            var capturedId = node.Id;
            // A node is captured if it, its auto table, or its designator, part number or
            // manufacturer label is selected; all five values are stored together, so undo
            // restores every one of them.
            if (!(_selectedNodes.Contains(capturedId)
                || _selectedTables.Contains(AutoTableId(capturedId))
                || _selectedDesignators.Contains(capturedId)
                || _selectedPartNumbers.Contains(capturedId)
                || _selectedManufacturers.Contains(capturedId)))
            {
                continue;
            }
            // Elements are found again by Id through the predicate rather than by the reference
            // seen in this loop.
            CaptureProp(_viewModel.Nodes, n => n.Id == capturedId,
                n => (n.Position, n.TableOffset, n.DesignatorOffset, n.PartNumberOffset, n.ManufacturerOffset),
                (n, v) => { n.Position = v.Item1; n.TableOffset = v.Item2; n.DesignatorOffset = v.Item3; n.PartNumberOffset = v.Item4; n.ManufacturerOffset = v.Item5; });
        }

        foreach (var splice in _viewModel.Splices)
        {
            var capturedId = splice.Id;
            if (!(_selectedSplices.Contains(capturedId) || _selectedTables.Contains(AutoTableId(capturedId))))
            {
                continue;
            }
            CaptureProp(_viewModel.Splices, s => s.Id == capturedId,
                s => (s.Position, s.TableOffset),
                (s, v) => { s.Position = v.Item1; s.TableOffset = v.Item2; });
        }
        foreach (var id in _selectedTables)
        {
            var capturedId = id;
            CaptureProp(_viewModel.ConnectionTables, t => t.Id == capturedId,
                t => t.Position, (t, v) => t.Position = v);
        }
        // The copy keeps _selectedBranchNodes unchanged when the dragged node is added, and the
        // set drops it if it was already selected.
        var closuresPrimaryIds = _selectedBranchNodes.ToHashSet();
        if (_dragTargetData is BranchNode draggedBranch)
        {
            closuresPrimaryIds.Add(draggedBranch.Id);
        }
        foreach (var id in closuresPrimaryIds)
        {
            var capturedId = id;
            CaptureProp(_viewModel.BranchNodes, b => b.Id == capturedId,
                b => b.Position, (b, v) => b.Position = v);
        }
        foreach (var id in _selectedLooseEnds)
        {
            var capturedId = id;
            CaptureProp(_viewModel.LooseEnds, e => e.Id == capturedId,
                e => e.Position, (e, v) => e.Position = v);
        }
        foreach (var id in _selectedAnnotations)
        {
            var capturedId = id;
            CaptureProp(_viewModel.Annotations, a => a.Id == capturedId,
                a => a.Position, (a, v) => a.Position = v);
        }
        foreach (var id in _selectedImages)
        {
            var capturedId = id;
            CaptureProp(_viewModel.Images, i => i.Id == capturedId, i => i.Position, (i, v) => i.Position = v);
        }
        foreach (var id in _selectedNotes)
        {
            var capturedId = id;
            CaptureProp(_viewModel.Notes, n => n.Id == capturedId,
                n => n.Position, (n, v) => n.Position = v);
        }
        foreach (var id in _selectedDimensions)
        {
            var capturedId = id;
            CaptureProp(_viewModel.Dimensions, d => d.Id == capturedId,
                d => (d.Start, d.End), (d, v) => { d.Start = v.Item1; d.End = v.Item2; });
        }
        foreach (var id in _selectedArrows)
        {
            var capturedId = id;
            // Waypoints are copied into an array so later edits to the live list do not alter the
            // snapshot; the comparer checks contents, because arrays compare by reference.
            CaptureProp(_viewModel.Arrows, a => a.Id == capturedId,
                a => (a.Start, a.End, a.Waypoints.ToArray()),
                (a, v) => { a.Start = v.Item1; a.End = v.Item2; a.Waypoints = [.. v.Item3]; },
                (x, y) => x.Item1.Equals(y.Item1) && x.Item2.Equals(y.Item2) && x.Item3.SequenceEqual(y.Item3));
        }
        foreach (var id in _selectedShapes)
        {
            var capturedId = id;
            CaptureProp(_viewModel.Shapes, s => s.Id == capturedId,
                s => (s.Start, s.End), (s, v) => { s.Start = v.Item1; s.End = v.Item2; });
        }

        // Loose ends and nodes, and the wires that move with them.
        if (_selectedNodes.Count + _selectedSplices.Count + closuresPrimaryIds.Count + _selectedLooseEnds.Count + _selectedMarqueeWires.Count == 0)
        {
            return;
        }

        // Every wire in the view model is captured, not only the ones attached to selected
        // elements.
        foreach (var wire in _viewModel.Wires)
        {
            var capturedWireId = wire.Id;
            CaptureProp(_viewModel.Wires, w => w.Id == capturedWireId,
                w => w.Waypoints.ToArray(),
                (w, v) => w.Waypoints = [.. v],
                (a, b) => a.SequenceEqual(b));
            // Both constraint dictionaries are copied on capture and again on restore, so the
            // snapshot and the live wire never share one instance; the comparer sorts by key, so
            // insertion order does not count as a change.
            CaptureProp(_viewModel.Wires, w => w.Id == capturedWireId,
                w => new Dictionary<int, double>(w.SegmentLengthConstraints),
                (w, v) => w.SegmentLengthConstraints = new Dictionary<int, double>(v),
                (a, b) => a.OrderBy(p => p.Key).SequenceEqual(b.OrderBy(p => p.Key)));
            CaptureProp(_viewModel.Wires, w => w.Id == capturedWireId,
                w => new Dictionary<int, double>(w.LegLengthConstraints),
                (w, v) => w.LegLengthConstraints = new Dictionary<int, double>(v),
                (a, b) => a.OrderBy(p => p.Key).SequenceEqual(b.OrderBy(p => p.Key)));
            // End positions are nullable because StartNode or EndNode may be missing; restore
            // skips any end that is null on either side.
            CaptureProp(_viewModel.Wires, w => w.Id == capturedWireId,
                w => (w.StartNode?.Position, w.EndNode?.Position),
                (w, v) =>
                {
                    if (w.StartNode != null && v.Item1.HasValue) w.StartNode.Position = v.Item1.Value;
                    if (w.EndNode != null && v.Item2.HasValue) w.EndNode.Position = v.Item2.Value;
                });
        }
    }

    /// <summary>Build the captured UndoActions into one combined Undo entry.
    /// Empties the snapshot list.</summary>
    private void CommitMultiDragUndo()
    {
        // Without a prior capture, for example a single-item drag, no undo entry is written here.
        if (_viewModel == null || _multiDragUndo == null)
        {
            return;
        }
        var batch = _viewModel.UndoManager.BeginBatch();
        foreach (var action in _multiDragUndo)
        {
            var built = action();
            // Entries that return null are left out of the batch.
            if (built != null)
            {
                batch.Add(built);
            }
        }
        foreach (var labelAction in LabelFollowUndoActions())
        {
            batch.Add(labelAction);
        }
        // The label test repeats the guard in CaptureMultiDragUndo, so only a drag of one lone
        // branch node gets the specific label.
        batch.Commit(
            // A lone dragged branch node gets its own undo label.
            TotalMultiSelectionCount < 2 && _dragTargetData is BranchNode ? "Move branch node" : "Move selection");
        // Clearing stops a second call from committing the same snapshot twice.
        _multiDragUndo = null;
    }

    private void DrawSegment(FormboardWireSegment segment)
    {
        if (segment.Path.Count < 2)
        {
            return;
        }
        var polyline = new Polyline
        {
            Stroke = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
            StrokeThickness = Math.Max(4, segment.Wires.Count * 2),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Tag = segment
        };
        foreach (var point in segment.Path)
        {
            polyline.Points.Add(new Point(point.X, point.Y));
        }
        polyline.MouseDown += Segment_MouseDown;
        polyline.MouseEnter += Element_MouseEnter;
        polyline.MouseLeave += Element_MouseLeave;
        AttachLazyContextMenu(polyline, () => CreateSegmentContextMenu(segment));
        SegmentsLayer.Children.Add(polyline);

        // The covering is drawn after the segment polyline is added.
        if (segment.Covering != null && segment.Covering.Type != CoveringType.None)
        {
            DrawCovering(segment);
        }
        if (segment.ShowDimension && segment.Path.Count >= 2 && !HarnessOnlyRender)
        {
            DrawSegmentDimension(segment);
        }
    }

    private void DrawCovering(FormboardWireSegment segment)
    {
        // Comparing with false lets a null view model pass, since the null-conditional yields null
        // rather than false.
        if (_viewModel?.Data.ShowCoverings == false)
        {
            return;
        }
        if (segment.Covering == null || segment.Covering.Type == CoveringType.None)
        {
            return;
        }
        // The bundle diameter is derived from each wire's outer diameter, which comes from its
        // gauge.
        var bundleDiameter = BundleDiameterService.BundleDiameterMm(
            segment.Wires.Select(w => BundleDiameterService.WireOuterDiameterMm(w.Gauge)));
        DrawCoveringOnPath(segment.Path, segment.Covering, bundleDiameter);

        // A transparent polyline at least 10 wide takes the clicks and context menu, and it
        // follows only the covered sub-path between the covering's start and end offsets.
        var hitArea = new Polyline
        {
            Stroke = Brushes.Transparent,
            StrokeThickness = Math.Max(10, CoveringSelectionWidth(segment.Covering, bundleDiameter)),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Tag = segment,
            Cursor = Cursors.Hand
        };
        foreach (var point in GetCoveredSubPath(segment.Path, segment.Covering.StartOffset, segment.Covering.EndOffset))
        {
            hitArea.Points.Add(new Point(point.X, point.Y));
        }
        hitArea.MouseDown += Segment_MouseDown;
        AttachLazyContextMenu(hitArea, () => CreateSegmentContextMenu(segment));
        CoveringsLayer.Children.Add(hitArea);
    }

    private void DrawWireCoverings(FormboardWire wire, HashSet<int> secondarySegmentIndices = null)
    {
        if (_viewModel == null || !_viewModel.Data.ShowCoverings)
        {
            return;
        }
        // Only the coverings returned for index 0 are drawn; each covering's own LegIndex chooses
        // the path it follows.
        var coverings = _viewModel.GetCoveringsForSegment(wire, 0);
        if (coverings.Count == 0)
        {
            return;
        }
        var group = new Canvas { Tag = new CoveringGroupTag { WireId = wire.Id } };
        // While _coveringGroup is set, CoveringTarget returns this group, so the covering shapes
        // land in it; finally resets the field even if drawing throws.
        _coveringGroup = group;
        try
        {
            foreach (var covering in coverings)
            {
                var path = BuildCoveringPath(wire, covering.LegIndex, secondarySegmentIndices);
                if (path == null || path.Count < 2)
                {
                    continue;
                }
                // The physical bundle diameter is used only when the covering type calls for it
                // and its size has no nominal inch value; otherwise 0 is passed.
                double bundleDiameter = CoveringDimensions.UsesPhysicalDiameter(covering.Type)
                    && !CoveringFitService.NominalInches(covering.Size).HasValue
                    ? GetCoveringBundleDiameterMm(wire, covering.LegIndex)
                    : 0;
                DrawCoveringOnPath(path, covering, bundleDiameter);
                DrawCoveringHitArea(wire, 0, covering, path);
                if (covering.ShowLabel)
                {
                    DrawCoveringLabel(wire, 0, covering, path);
                }
            }
        }
        finally
        {
            _coveringGroup = null;
        }
        // An empty group is not added to the layer.
        if (group.Children.Count > 0)
        {
            CoveringsLayer.Children.Add(group);
        }
        // The stamp is recorded even when every path was skipped; a wire with no coverings returns
        // earlier and gets no new stamp.
        _coveringStamps[wire.Id] = CoveringShapeStamp(wire);
    }

    /// <summary>
    /// Falls back to the shared CoveringsLayer whenever no group is being filled.
    /// </summary>
    private Panel CoveringTarget => _coveringGroup ?? CoveringsLayer;
}
