/*
 * Reverses one recorded editing action on the formboard. PerformUndo runs the action's own
 * callback when it has one; otherwise the snapshot's Type picks a branch that either puts a moved
 * element back, removes an element that was added, or rebuilds a deleted element from the JSON
 * held in the snapshot. Each add and remove touches both the observable collection the view binds
 * to and the matching list in _formboardData, so the two stay in step. Wires rebuilt from JSON go
 * through RelinkWireNodes so that their endpoints point at the live node, splice and loose-end
 * objects instead of detached copies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels;

public partial class FormboardViewModel : ObservableObject
{
    // ==================== UNDO ENGINE ====================

    private void PerformUndo(UndoAction action)
    {
        // History undo: just apply the callback
        if (action.UndoCallback is not null)
        {
            // A callback-based action bypasses the snapshot entirely, and the early return also
            // skips setting HasUnsavedChanges at the end.
            action.UndoCallback();
            return;
        }

        // The snapshot's ElementId finds the target in every branch; lookups use the first element
        // with that Id, and a missing element makes the branch do nothing.
        var snap = action.Snapshot;

        switch (action.Type)
        {
            case UndoActionType.MoveNode:
            {
                var node = Nodes.FirstOrDefault(n => n.Id == snap.ElementId);
                if (node != null && snap.OldPosition.HasValue)
                {
                    // Undo the table offset change before restoring Position
                    if (!snap.TableRides)
                    {
                        // The offset is computed from node.Position before Position is overwritten
                        // on the next statement, so this must run first. Example: Position
                        // (150,80), OldPosition (100,80), TableOffset (20,0) gives X difference
                        // -50 and a new offset of (70,0). When TableRides is true the offset is
                        // left as it is.
                        node.TableOffset = new Size2D(
                            node.TableOffset.Width - (snap.OldPosition.Value.X - node.Position.X),
                            node.TableOffset.Height - (snap.OldPosition.Value.Y - node.Position.Y)
                        );
                    }
                    node.Position = snap.OldPosition.Value;
                }
                break;
            }

            case UndoActionType.MoveSplice:
            {
                var splice = Splices.FirstOrDefault(s => s.Id == snap.ElementId);
                if (splice != null && snap.OldPosition.HasValue)
                {
                    if (!snap.TableRides)
                    {
                        // Same offset arithmetic as for nodes, and it must likewise read the
                        // current Position before it is reset.
                        splice.TableOffset = new Size2D(
                            splice.TableOffset.Width - (snap.OldPosition.Value.X - splice.Position.X),
                            splice.TableOffset.Height - (snap.OldPosition.Value.Y - splice.Position.Y)
                        );
                    }
                    splice.Position = snap.OldPosition.Value;
                }
                break;
            }

            case UndoActionType.MoveBranch:
            {
                var branch = BranchNodes.FirstOrDefault(b => b.Id == snap.ElementId);
                if (branch != null && snap.OldPosition.HasValue)
                {
                    // The current position is captured before overwriting because
                    // SyncBranchWaypoints needs both the position being left and the one being
                    // restored.
                    var oldPos = branch.Position;
                    branch.Position = snap.OldPosition.Value;
                    // Recalc waypoints by undoing the delta
                    SyncBranchWaypoints(branch, oldPos, snap.OldPosition.Value);
                }
                break;
            }

            case UndoActionType.MoveAnnotation:
            {
                var ann = Annotations.FirstOrDefault(a => a.Id == snap.ElementId);
                if (ann != null && snap.OldPosition.HasValue)
                    ann.Position = snap.OldPosition.Value;
                break;
            }

            case UndoActionType.MoveBranchLabel:
            {
                var label = BranchLabels.FirstOrDefault(b => b.Id == snap.ElementId);
                if (label != null && snap.OldPosition.HasValue)
                    label.Position = snap.OldPosition.Value;
                break;
            }

            case UndoActionType.MoveImage:
            {
                var img = Images.FirstOrDefault(i => i.Id == snap.ElementId);
                if (img != null && snap.OldPosition.HasValue)
                    img.Position = snap.OldPosition.Value;
                break;
            }

            case UndoActionType.MoveNote:
            {
                var note = Notes.FirstOrDefault(n => n.Id == snap.ElementId);
                if (note != null && snap.OldPosition.HasValue)
                    note.Position = snap.OldPosition.Value;
                break;
            }

            case UndoActionType.MoveTable:
            {
                // Both positions are required, because the table is moved by a delta rather than
                // set to a point.
                if (snap.OldPosition.HasValue && snap.NewPosition.HasValue)
                {
                    // Delta is old minus new, so a table moved from (10,10) to (40,25) is shifted
                    // by (-30,-15) back to where it was.
                    var dx = snap.OldPosition.Value.X - snap.NewPosition.Value.X;
                    var dy = snap.OldPosition.Value.Y - snap.NewPosition.Value.Y;
                    MoveTableBy(snap.ElementId, dx, dy);
                }
                break;
            }

            case UndoActionType.MoveLabel:
            {
                // For labels NewPosition is treated as the offset that was applied, and
                // OldPosition is not read. Negating it undoes the move: NewPosition (5,-3) calls
                // MoveLabelBy with (-5,3). SegmentKey is assumed non-null here.
                if (snap.NewPosition.HasValue)
                {
                    var dx = -snap.NewPosition.Value.X;
                    var dy = -snap.NewPosition.Value.Y;
                    MoveLabelBy(snap.ElementId, snap.SegmentKey!, dx, dy);
                }
                break;
            }

            // Undoing an ADD = remove it
            case UndoActionType.AddNode:
            {
                var node = Nodes.FirstOrDefault(n => n.Id == snap.ElementId);
                // The same object reference is removed from both lists, so the live collection and
                // the saved data drop the same instance.
                if (node != null) { Nodes.Remove(node); _formboardData.Nodes.Remove(node); }
                break;
            }

            case UndoActionType.DeleteNode:
            {
                if (snap.OldState is not null)
                {
                    // The restored node is a fresh instance built from the JSON taken at delete
                    // time, and it is appended to the end of both lists.
                    var restored = JsonSerializer.Deserialize<FormboardNode>(snap.OldState);
                    if (restored is not null) { Nodes.Add(restored); _formboardData.Nodes.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddSplice:
            {
                var splice = Splices.FirstOrDefault(s => s.Id == snap.ElementId);
                if (splice != null) { Splices.Remove(splice); _formboardData.Splices.Remove(splice); }
                break;
            }

            case UndoActionType.DeleteSplice:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<FormboardSplice>(snap.OldState);
                    if (restored is not null) { Splices.Add(restored); _formboardData.Splices.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddLooseEnd:
            {
                var le = LooseEnds.FirstOrDefault(l => l.Id == snap.ElementId);
                if (le != null) { LooseEnds.Remove(le); _formboardData.LooseEnds.Remove(le); }
                break;
            }

            case UndoActionType.DeleteLooseEnd:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<FormboardLooseEnd>(snap.OldState);
                    if (restored is not null)
                    {
                        // The loose end is added to the collections before its wires are rebuilt,
                        // so the restored wires can attach to it.
                        LooseEnds.Add(restored); _formboardData.LooseEnds.Add(restored);

                        // Restore wires that were cascade-deleted with this terminal (by ID, not object reference)
                        if (snap.AffectedWireStates is not null)
                        {
                            // AffectedWireStates holds the JSON of the wires removed together with
                            // this terminal. Only its values are used here, and each one becomes a
                            // new wire.
                            foreach (var ws in snap.AffectedWireStates.Values)
                            {
                                var restoredWire = JsonSerializer.Deserialize<FormboardWire>(ws);
                                if (restoredWire is not null)
                                {
                                    // Endpoints that referred to the deleted loose end are pointed
                                    // at the restored instance directly by matching Id. Any other
                                    // endpoints are handled by RelinkWireNodes.
                                    if (restoredWire.StartLooseEnd?.Id == restored.Id) restoredWire.StartLooseEnd = restored;
                                    if (restoredWire.EndLooseEnd?.Id == restored.Id) restoredWire.EndLooseEnd = restored;
                                    RelinkWireNodes(restoredWire);
                                    Wires.Add(restoredWire); _formboardData.Wires.Add(restoredWire);
                                }
                            }
                        }
                    }
                }
                break;
            }

            case UndoActionType.MoveLooseEnd:
            {
                var le = LooseEnds.FirstOrDefault(l => l.Id == snap.ElementId);
                if (le != null && snap.OldPosition.HasValue)
                    le.Position = snap.OldPosition.Value;
                break;
            }

            case UndoActionType.AddWire:
            {
                var wire = Wires.FirstOrDefault(w => w.Id == snap.ElementId);
                // If the wire is no longer present, the undo changes nothing apart from the
                // unsaved flag.
                if (wire != null) { Wires.Remove(wire); _formboardData.Wires.Remove(wire); }
                break;
            }

            case UndoActionType.DeleteWire:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<FormboardWire>(snap.OldState);
                    // Relinking happens before the wire is added, so it is never present while its
                    // endpoints still point at detached copies.
                    if (restored is not null) { RelinkWireNodes(restored); Wires.Add(restored); _formboardData.Wires.Add(restored); }
                }
                break;
            }

            case UndoActionType.ModifyWire:
            {
                if (snap.OldState is not null)
                {
                    // Undo wire modifications (edits, force-route, reverse).
                    // Uses CopyStateFrom to copy all properties onto the live object,
                    // which automatically fires OnPropertyChanged for each changed
                    // property — triggering the UI bindings without touching Wires list.
                    var live = Wires.FirstOrDefault(w => w.Id == snap.ElementId);
                    // Only the state values are copied onto the existing instance, so anything
                    // holding a reference to the live wire keeps a valid one. If either the live
                    // wire or the snapshot JSON is missing, nothing is restored.
                    var oldWire = JsonSerializer.Deserialize<FormboardWire>(snap.OldState);
                    if (live != null && oldWire != null)
                        live.CopyStateFrom(oldWire);
                }
                break;
            }

            case UndoActionType.AddBranch:
            {
                // Undo add branch: restore the wire that was modified, restore segment coverings, remove the branch node
                var branch = BranchNodes.FirstOrDefault(b => b.Id == snap.ElementId);
                if (branch != null)
                {
                    // Restore the wire that was modified — CopyStateFrom fires OnPropertyChanged
                    // for each changed property, triggering UI bindings without touching Wires list
                    if (snap.AffectedWireStates is not null)
                    {
                        // Here AffectedWireStates is keyed by wire Id, and each live wire found by
                        // that key is reset to its state from before the branch was added. Ids
                        // with no live wire are skipped.
                        foreach (var kvp in snap.AffectedWireStates)
                        {
                            var liveWire = Wires.FirstOrDefault(w => w.Id == kvp.Key);
                            if (liveWire != null)
                            {
                                var oldWire = JsonSerializer.Deserialize<FormboardWire>(kvp.Value);
                                if (oldWire != null)
                                    liveWire.CopyStateFrom(oldWire);
                            }
                        }
                    }

                    // Restore segment coverings from NewState
                    if (snap.NewState is not null)
                    {
                        // NewState holds the whole segment-to-coverings map. Clearing and
                        // refilling it replaces the coverings on every segment, not only the ones
                        // near this branch.
                        var allCoverings = JsonSerializer.Deserialize<Dictionary<string, List<WireCovering>>>(snap.NewState);
                        if (allCoverings is not null)
                        {
                            _formboardData.SegmentCoverings.Clear();
                            foreach (var kvp in allCoverings)
                                _formboardData.SegmentCoverings[kvp.Key] = kvp.Value;
                        }
                    }

                    // The branch is removed last, after the wires and coverings it affected are
                    // restored. If the branch is not found, none of those restorations happen.
                    BranchNodes.Remove(branch); _formboardData.BranchNodes.Remove(branch);
                }
                break;
            }

            case UndoActionType.DeleteBranch:
            {
                // Undo delete branch: re-add the branch node
                if (snap.OldState is not null)
                {
                    // Only the branch node itself comes back. Wires and coverings are not touched
                    // by this branch.
                    var restored = JsonSerializer.Deserialize<BranchNode>(snap.OldState);
                    if (restored is not null) { BranchNodes.Add(restored); _formboardData.BranchNodes.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddAnnotation:
            {
                var ann = Annotations.FirstOrDefault(a => a.Id == snap.ElementId);
                // Annotation removal follows the same pattern as the other add-undos: a first
                // match by Id, taken out of both lists.
                if (ann != null) { Annotations.Remove(ann); _formboardData.Annotations.Remove(ann); }
                break;
            }

            case UndoActionType.DeleteAnnotation:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<FormboardAnnotation>(snap.OldState);
                    if (restored is not null) { Annotations.Add(restored); _formboardData.Annotations.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddImage:
            {
                var img = Images.FirstOrDefault(i => i.Id == snap.ElementId);
                if (img != null) { Images.Remove(img); _formboardData.Images.Remove(img); }
                break;
            }

            case UndoActionType.DeleteImage:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<FormboardImage>(snap.OldState);
                    // A deleted image is rebuilt from its snapshot JSON and appended to both
                    // lists.
                    if (restored is not null) { Images.Add(restored); _formboardData.Images.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddNote:
            {
                var note = Notes.FirstOrDefault(n => n.Id == snap.ElementId);
                if (note != null) { Notes.Remove(note); _formboardData.Notes.Remove(note); }
                break;
            }

            case UndoActionType.DeleteNote:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<FormboardNote>(snap.OldState);
                    if (restored is not null) { Notes.Add(restored); _formboardData.Notes.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddCovering:
            {
                // Undo add covering: remove it
                if (snap.SegmentKey != null && _formboardData.SegmentCoverings.TryGetValue(snap.SegmentKey, out var coverings))
                {
                    // Coverings are matched by Id inside the segment's list. A segment whose list
                    // becomes empty is removed, so the map does not keep empty entries.
                    coverings.RemoveAll(c => c.Id == snap.ElementId);
                    if (coverings.Count == 0)
                        _formboardData.SegmentCoverings.Remove(snap.SegmentKey);
                }
                break;
            }

            case UndoActionType.AddBranchLabel:
            {
                // Undo add branch label: remove from collection
                var lbl = BranchLabels.FirstOrDefault(b => b.Id == snap.ElementId);
                if (lbl != null) { BranchLabels.Remove(lbl); }
                // The data list is cleared by Id even when the observable collection had no
                // matching label, so a label present only in the saved data is still removed.
                _formboardData.BranchLabels.RemoveAll(b => b.Id == snap.ElementId);
                break;
            }

            case UndoActionType.RemoveCovering:
            {
                // Undo remove covering = re-add it
                if (snap.SegmentKey != null && snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<WireCovering>(snap.OldState);
                    if (restored != null)
                    {
                        // The segment's list is created when it does not exist, which covers the
                        // case where removing the covering had emptied the segment and deleted its
                        // key.
                        if (!_formboardData.SegmentCoverings.ContainsKey(snap.SegmentKey))
                            _formboardData.SegmentCoverings[snap.SegmentKey] = new List<WireCovering>();
                        // The restored covering is appended to the end of the segment's list.
                        _formboardData.SegmentCoverings[snap.SegmentKey].Add(restored);
                    }
                }
                break;
            }

            case UndoActionType.AddDimension:
            {
                var dim = Dimensions.FirstOrDefault(d => d.Id == snap.ElementId);
                // Dimensions, arrows and shapes below follow the same add and delete pattern, each
                // keeping its observable collection and its _formboardData list in step.
                if (dim != null) { Dimensions.Remove(dim); _formboardData.Dimensions.Remove(dim); }
                break;
            }

            case UndoActionType.DeleteDimension:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<DimensionAnnotation>(snap.OldState);
                    if (restored is not null) { Dimensions.Add(restored); _formboardData.Dimensions.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddArrow:
            {
                var arrow = Arrows.FirstOrDefault(a => a.Id == snap.ElementId);
                if (arrow != null) { Arrows.Remove(arrow); _formboardData.Arrows.Remove(arrow); }
                break;
            }

            case UndoActionType.DeleteArrow:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<ArrowAnnotation>(snap.OldState);
                    if (restored is not null) { Arrows.Add(restored); _formboardData.Arrows.Add(restored); }
                }
                break;
            }

            case UndoActionType.AddShape:
            {
                var shape = Shapes.FirstOrDefault(a => a.Id == snap.ElementId);
                if (shape != null) { Shapes.Remove(shape); _formboardData.Shapes.Remove(shape); }
                break;
            }

            case UndoActionType.DeleteShape:
            {
                if (snap.OldState is not null)
                {
                    var restored = JsonSerializer.Deserialize<ShapeAnnotation>(snap.OldState);
                    if (restored is not null) { Shapes.Add(restored); _formboardData.Shapes.Add(restored); }
                }
                break;
            }
        }

        // Reached by every snapshot-based undo, including an unknown Type or an element that was
        // not found, so the form is marked dirty even when nothing changed.
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// After deserializing a wire, the endpoint node references are each a separate object instance.
    /// Re-link by matching Id to the actual collection objects already in this form.
    /// </summary>
    private void RelinkWireNodes(FormboardWire wire)
    {
        // Each of the six endpoint references is checked on its own. A null endpoint is skipped,
        // and an endpoint whose Id matches no live object keeps its deserialized copy.
        if (wire.StartNode is not null)
        {
            // The lookup takes the first node with a matching Id, so the wire ends up sharing the
            // exact instance the view shows and moves with it.
            var startNode = Nodes.FirstOrDefault(n => n.Id == wire.StartNode.Id);
            if (startNode != null) wire.StartNode = startNode;
        }
        if (wire.EndNode is not null)
        {
            var endNode = Nodes.FirstOrDefault(n => n.Id == wire.EndNode.Id);
            if (endNode != null) wire.EndNode = endNode;
        }
        if (wire.StartSplice is not null)
        {
            // Splice endpoints are matched against Splices in the same way as nodes.
            var startSplice = Splices.FirstOrDefault(s => s.Id == wire.StartSplice.Id);
            if (startSplice != null) wire.StartSplice = startSplice;
        }
        if (wire.EndSplice is not null)
        {
            var endSplice = Splices.FirstOrDefault(s => s.Id == wire.EndSplice.Id);
            if (endSplice != null) wire.EndSplice = endSplice;
        }
        if (wire.StartLooseEnd is not null)
        {
            // Loose-end endpoints that were already set by the caller resolve to the same live
            // instance again, so repeating the assignment has no effect.
            var startLooseEnd = LooseEnds.FirstOrDefault(l => l.Id == wire.StartLooseEnd.Id);
            if (startLooseEnd != null) wire.StartLooseEnd = startLooseEnd;
        }
        if (wire.EndLooseEnd is not null)
        {
            var endLooseEnd = LooseEnds.FirstOrDefault(l => l.Id == wire.EndLooseEnd.Id);
            if (endLooseEnd != null) wire.EndLooseEnd = endLooseEnd;
        }
    }
}
