/*
 * Applies a group drag to the multi-selection on the formboard canvas. The first method shifts
 * each selected element by a world-space delta and skips the element identified by the drag's data
 * object. The second method runs against positions that have already moved. It copies node
 * positions onto wire ends and pulls branch-point waypoints to their branch nodes. It rebuilds
 * each branch node's pre-move position by subtracting the same delta. Both methods read the shared
 * `_selected*` id sets, plus `_branchDragPoints`, `_lockedWaypoints` and `_dragCarriesTable`.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
using Shape = System.Windows.Shapes.Shape;
using WinCursors = System.Windows.Input.Cursors;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    // Grouped-move helper for multi-selected elements. DragDelta on the dragged element
    // already translated it (Node/Splice/BranchNode/Annotation/Dimension/Arrow/Shape), so
    // we skip those via identity in `exclude` to avoid double-moving. Everything else in
    // `_selected*` sets is moved here, plus waypoints on wires in `_selectedMarqueeWires`.
    // Table auto-follow: a moved node's table follows (offset shrinks in delta direction
    // so world position stays put). Splice tables use AutoTableId(splice.Id).
    private void MoveSelectedElementsByDelta(double deltaX, double deltaY, object? excludeData)
    {
        // Without a view model there is no model data to move, so nothing in the selection sets is
        // touched.
        if (_viewModel is null) return;

        // Connection tables resolve to the table's own id. A dragged node label excludes no node,
        // so its selected owner still moves with the group. Images and notes have no case here.
        var excludeNodeId = excludeData switch
        {
            FormboardNode n => (Guid?)n.Id,
            FormboardSplice s => (Guid?)s.Id,
            BranchNode b => (Guid?)b.Id,
            FormboardAnnotation ann => (Guid?)ann.Id,
            DimensionAnnotation d => (Guid?)d.Id,
            ArrowAnnotation ar => (Guid?)ar.Id,
            ShapeAnnotation sh => (Guid?)sh.Id,
            ConnectionTable t => (Guid?)t.Id,
            _ => (Guid?)null,
        };
        // Each label kind has its own exclude id, so only that same label of that node is skipped.
        // For example, dragging node A's designator still moves A's selected part-number label.
        var excludeDesignatorNodeId = (excludeData as NodeDesignatorTag)?.Node.Id;
        var excludePartNumberNodeId = (excludeData as NodePartNumberTag)?.Node.Id;
        var excludeManufacturerNodeId = (excludeData as NodeManufacturerTag)?.Node.Id;

        // Ids that no longer resolve to a node in the view model are silently skipped.
        foreach (var nodeId in _selectedNodes)
        {
            if (nodeId == excludeNodeId) continue;
            var n = _viewModel.Nodes.FirstOrDefault(x => x.Id == nodeId);
            if (n is null) continue;
            n.Position = new Point2D(n.Position.X + deltaX, n.Position.Y + deltaY);
            // A table's world position is its owner's position plus TableOffset, as the table loop
            // below treats it. Shrinking the offset by the delta therefore leaves an unselected
            // table in place. For example, a node at (100,50) with offset (30,-20) puts its table
            // at (130,30). After a move of (+10,0) the node is at (110,50), the offset is
            // (20,-20), and the table is still at (130,30).
            if (!_dragCarriesTable && !_selectedTables.Contains(AutoTableId(n.Id)))
                n.TableOffset = new Size2D(n.TableOffset.Width - deltaX, n.TableOffset.Height - deltaY);
        }
        // Splices follow the same position and table-offset rule as nodes.
        foreach (var spliceId in _selectedSplices)
        {
            if (spliceId == excludeNodeId) continue;
            var s = _viewModel.Splices.FirstOrDefault(x => x.Id == spliceId);
            if (s is null) continue;
            s.Position = new Point2D(s.Position.X + deltaX, s.Position.Y + deltaY);
            if (!_dragCarriesTable && !_selectedTables.Contains(AutoTableId(s.Id)))
                s.TableOffset = new Size2D(s.TableOffset.Width - deltaX, s.TableOffset.Height - deltaY);
        }
        // Branch nodes and loose ends carry no table, so only their position shifts.
        foreach (var bnId in _selectedBranchNodes)
        {
            if (bnId == excludeNodeId) continue;
            var bn = _viewModel.BranchNodes.FirstOrDefault(x => x.Id == bnId);
            if (bn is null) continue;
            bn.Position = new Point2D(bn.Position.X + deltaX, bn.Position.Y + deltaY);
        }
        foreach (var leId in _selectedLooseEnds)
        {
            if (leId == excludeNodeId) continue;
            var le = _viewModel.LooseEnds.FirstOrDefault(x => x.Id == leId);
            if (le is null) continue;
            le.Position = new Point2D(le.Position.X + deltaX, le.Position.Y + deltaY);
        }
        foreach (var annId in _selectedAnnotations)
        {
            if (annId == excludeNodeId) continue;
            var ann = _viewModel.Annotations.FirstOrDefault(x => x.Id == annId);
            if (ann is null) continue;
            ann.Position = new Point2D(ann.Position.X + deltaX, ann.Position.Y + deltaY);
        }
        // Images and notes are never compared with the exclude id, so every selected one is
        // shifted here.
        foreach (var imgId in _selectedImages)
        {
            var img = _viewModel.Images.FirstOrDefault(x => x.Id == imgId);
            if (img is null) continue;
            img.Position = new Point2D(img.Position.X + deltaX, img.Position.Y + deltaY);
        }
        foreach (var noteId in _selectedNotes)
        {
            var note = _viewModel.Notes.FirstOrDefault(x => x.Id == noteId);
            if (note is null) continue;
            note.Position = new Point2D(note.Position.X + deltaX, note.Position.Y + deltaY);
        }
        // A selected table id is resolved first as a node's auto table, then as a splice's auto
        // table, then as a manual connection table. The first match ends the search for that id.
        foreach (var tableId in _selectedTables)
        {
            if (tableId == excludeNodeId) continue;
            var node = _viewModel.Nodes.FirstOrDefault(n => AutoTableId(n.Id) == tableId);
            if (node is not null)
            {
                // Skip the owning node's own body: moving the node above already carries
                // its table (its offset is kept), so adding here would double-move.
                if (!_selectedNodes.Contains(node.Id))
                    node.TableOffset = new Size2D(node.TableOffset.Width + deltaX, node.TableOffset.Height + deltaY);
                // Continuing here keeps a matched node table from also being tested against
                // splices and manual tables.
                continue;
            }
            var splice = _viewModel.Splices.FirstOrDefault(s => AutoTableId(s.Id) == tableId);
            if (splice is not null)
            {
                if (!_selectedSplices.Contains(splice.Id))
                    splice.TableOffset = new Size2D(splice.TableOffset.Width + deltaX, splice.TableOffset.Height + deltaY);
                continue;
            }
            // A manual table moves by its own Position rather than an offset. An id matching
            // nothing is ignored.
            var manualTable = _viewModel.ConnectionTables.FirstOrDefault(t => t.Id == tableId);
            if (manualTable is not null)
                manualTable.Position = new Point2D(manualTable.Position.X + deltaX, manualTable.Position.Y + deltaY);
        }
        // Both endpoints shift by the same delta, so a dimension's length and direction are
        // unchanged.
        foreach (var dimId in _selectedDimensions)
        {
            if (dimId == excludeNodeId) continue;
            var dim = _viewModel.Dimensions.FirstOrDefault(x => x.Id == dimId);
            if (dim is null) continue;
            dim.Start = new Point2D(dim.Start.X + deltaX, dim.Start.Y + deltaY);
            dim.End = new Point2D(dim.End.X + deltaX, dim.End.Y + deltaY);
        }
        foreach (var arrowId in _selectedArrows)
        {
            if (arrowId == excludeNodeId) continue;
            var arrow = _viewModel.Arrows.FirstOrDefault(x => x.Id == arrowId);
            if (arrow is null) continue;
            // Arrow geometry is shifted through ArrowPath.Translate rather than by editing a
            // single position here.
            ArrowPath.Translate(arrow, deltaX, deltaY);
        }
        foreach (var shapeId in _selectedShapes)
        {
            if (shapeId == excludeNodeId) continue;
            var shape = _viewModel.Shapes.FirstOrDefault(x => x.Id == shapeId);
            if (shape is null) continue;
            shape.Start = new Point2D(shape.Start.X + deltaX, shape.Start.Y + deltaY);
            shape.End = new Point2D(shape.End.X + deltaX, shape.End.Y + deltaY);
        }
        // Label offsets are relative to their node. When the node itself is selected, its move
        // already carries the label, so adding the delta here would move it twice.
        foreach (var nodeId in _selectedDesignators)
        {
            if (nodeId == excludeDesignatorNodeId) continue;
            if (_selectedNodes.Contains(nodeId)) continue;
            var n = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (n is null) continue;
            n.DesignatorOffset = new Size2D(n.DesignatorOffset.Width + deltaX, n.DesignatorOffset.Height + deltaY);
        }
        foreach (var nodeId in _selectedPartNumbers)
        {
            if (nodeId == excludePartNumberNodeId) continue;
            if (_selectedNodes.Contains(nodeId)) continue;
            var n = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (n is null) continue;
            n.PartNumberOffset = new Size2D(n.PartNumberOffset.Width + deltaX, n.PartNumberOffset.Height + deltaY);
        }
        foreach (var nodeId in _selectedManufacturers)
        {
            if (nodeId == excludeManufacturerNodeId) continue;
            if (_selectedNodes.Contains(nodeId)) continue;
            var n = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (n is null) continue;
            n.ManufacturerOffset = new Size2D(n.ManufacturerOffset.Width + deltaX, n.ManufacturerOffset.Height + deltaY);
        }
        // Every wire is examined, not just selected ones, because wires attached to moved elements
        // may need their waypoints shifted.
        foreach (var wire in _viewModel.Wires)
        {
            // Waypoints move when the wire is marquee-selected or both of its ends move.
            // Points captured by a branch drag, points sitting on a moved branch node and
            // locked waypoints stay where they are.
            var skipStart = (wire.StartNode is not null && _selectedNodes.Contains(wire.StartNode.Id))
                         || (wire.StartSplice is not null && _selectedSplices.Contains(wire.StartSplice.Id))
                         || (wire.StartLooseEnd is not null && _selectedLooseEnds.Contains(wire.StartLooseEnd.Id));
            // A flag is true when that end of the wire is attached to a selected node, splice or
            // loose end, meaning the end already moved with the group.
            var skipEnd   = (wire.EndNode is not null && _selectedNodes.Contains(wire.EndNode.Id))
                         || (wire.EndSplice is not null && _selectedSplices.Contains(wire.EndSplice.Id))
                         || (wire.EndLooseEnd is not null && _selectedLooseEnds.Contains(wire.EndLooseEnd.Id));

            var isMarqueeWire = _selectedMarqueeWires.Contains(wire.Id);
            if (isMarqueeWire)
            {
                // For a marquee-selected wire, an end node that was not moved as part of the
                // selection is moved here. Ends attached at a splice are left alone.
                if (wire.StartNode is not null && !skipStart && wire.StartSplice is null)
                    wire.StartNode.Position = new Point2D(wire.StartNode.Position.X + deltaX, wire.StartNode.Position.Y + deltaY);
                if (wire.EndNode is not null && !skipEnd && wire.EndSplice is null)
                    wire.EndNode.Position = new Point2D(wire.EndNode.Position.X + deltaX, wire.EndNode.Position.Y + deltaY);
            }

            // If only one end moved, the waypoints stay put and just the end segment stretches.
            // When both ends moved, or the wire was marquee-selected, the whole polyline
            // translates rigidly.
            if ((isMarqueeWire || (skipStart && skipEnd)) && wire.Waypoints.Count > 0)
            {
                for (var i = 0; i < wire.Waypoints.Count; i++)
                {
                    // Waypoints captured in `_branchDragPoints` for any branch node are left for
                    // the sync pass, which places them explicitly.
                    var isBranchPoint = _branchDragPoints.Values.Any(points => points.Any(p => p.WireId == wire.Id && p.Index == i));
                    foreach (var bnId in _selectedBranchNodes)
                    {
                        var bn = _viewModel.BranchNodes.FirstOrDefault(b => b.Id == bnId);
                        if (bn is null) continue;
                        // Branch-node positions were already shifted above, so subtracting the
                        // delta recovers their pre-move spot. A waypoint within 2 units of that
                        // spot on both axes counts as the junction. For example, a branch node
                        // moved from (50,50) to (60,50) with delta (10,0) matches a waypoint at
                        // (51,49), and that waypoint is not moved.
                        if (Math.Abs(wire.Waypoints[i].X - (bn.Position.X - deltaX)) < 2 &&
                            Math.Abs(wire.Waypoints[i].Y - (bn.Position.Y - deltaY)) < 2)
                        {
                            isBranchPoint = true;
                            break;
                        }
                    }

                    // Locked waypoints are keyed by wire id and waypoint index, so reordering
                    // waypoints changes which point is locked.
                    if (!isBranchPoint && !_lockedWaypoints.Contains((wire.Id, i)))
                        wire.Waypoints[i] = new Point2D(wire.Waypoints[i].X + deltaX, wire.Waypoints[i].Y + deltaY);
                }
            }
        }
    }

    /// <summary>
    /// Copies the current node positions onto wire end references and moves waypoints that sit at
    /// branch junctions. The deltas default to zero.
    /// </summary>
    private void SyncWireConnectionsForSelectedNodes(object? excludeData, double deltaX = 0, double deltaY = 0)
    {
        if (_viewModel is null) return;

        // Only nodes and branch nodes can be excluded here, because splices, loose ends and
        // annotations are not synced by this method.
        var excludeNodeId = excludeData switch
        {
            FormboardNode n => (Guid?)n.Id,
            BranchNode b => (Guid?)b.Id,
            _ => (Guid?)null
        };

        foreach (var nodeId in _selectedNodes)
        {
            if (nodeId == excludeNodeId) continue;
            var node = _viewModel.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node is null) continue;
            foreach (var wire in _viewModel.Wires)
            {
                // A wire end matched by id gets the node's current position. Where the wire
                // already holds the same instance, this just reassigns the value.
                if (wire.StartNode?.Id == nodeId) wire.StartNode.Position = node.Position;
                if (wire.EndNode?.Id == nodeId) wire.EndNode.Position = node.Position;
            }
        }
        
        foreach (var bnId in _selectedBranchNodes)
        {
            if (bnId == excludeNodeId) continue;
            var bn = _viewModel.BranchNodes.FirstOrDefault(b => b.Id == bnId);
            if (bn is null) continue;

            // Branch nodes with points captured at drag start are placed through
            // MoveCapturedBranchPoints. Branch nodes without captured points fall back to a
            // nearest-waypoint search.
            if (_branchDragPoints.ContainsKey(bn.Id))
            {
                MoveCapturedBranchPoints(bn, bn.Position);
            }
            else
            {
                // This is the pre-move position, assuming the delta was already applied. With the
                // default zero delta it equals the current position, so the search looks around
                // where the branch node is now.
                var oldPos = new Point2D(bn.Position.X - deltaX, bn.Position.Y - deltaY);
                // Candidate wires are the parent wire plus each connected branch wire. Ids that
                // don't resolve are skipped.
                var linkedWires = new List<FormboardWire>();
                if (bn.ParentWireId is not null)
                {
                    var parent = _viewModel.Wires.FirstOrDefault(w => w.Id == bn.ParentWireId);
                    if (parent is not null) linkedWires.Add(parent);
                }
                foreach (var bwId in bn.ConnectedBranches)
                {
                    var bw = _viewModel.Wires.FirstOrDefault(w => w.Id == bwId);
                    if (bw is not null) linkedWires.Add(bw);
                }
                
                foreach (var w in linkedWires)
                {
                    int bestIdx = -1;
                    // The search radius is 15 units and the comparison is strict, so only the
                    // single closest waypoint is snapped. For example, with oldPos (100,100) and
                    // waypoints at (108,100) and (120,100), the distances are 8 and 20, so index 0
                    // moves to the branch node.
                    double bestDist = 15.0;
                    for (int i = 0; i < w.Waypoints.Count; i++)
                    {
                        var d = oldPos.DistanceTo(w.Waypoints[i]);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            bestIdx = i;
                        }
                    }
                    // If no waypoint lies within the radius, the wire is left unchanged.
                    if (bestIdx >= 0)
                    {
                        w.Waypoints[bestIdx] = bn.Position;
                    }
                }
            }
        }
    }
}
