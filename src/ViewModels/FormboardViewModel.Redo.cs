/*
 * Replays undone edits and reloads the whole layout into the view model's observable collections.
 * PerformRedo runs an action's stored callback when it has one. Otherwise it switches on the
 * action type and reapplies the snapshot: moves write NewPosition, adds deserialize JSON into a
 * fresh instance and append it, and deletes look the element up by Id and remove it. Each add or
 * remove touches both the bound collection and the matching _formboardData list, so the two stay
 * holding the same instances that LoadFromData put in both. SetData swaps in new data, rebuilds
 * every collection through LoadFromData, and then re-finds the selected node and wire by Id. The
 * Select methods each clear all selection first, then set one typed property together with
 * SelectedObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels
{
    /// <summary>
    /// ViewModel for the Formboard layout tool.
    /// Manages nodes, wires, and their relationships with full undo/redo support.
    /// </summary>
    public partial class FormboardViewModel : ObservableObject
    {
        /// <summary>
        /// Reapplies an undone element onto the VM collections and the canonical
        /// _formboardData list.
        /// </summary>
        private void PerformRedo(UndoAction action)
        {
            // One-off geometry-mutating commands record their forward action
            // via InvokeRedo — replay it on the live objects instead of
            // snapshot-rebuilding.
            if (action.RedoCallback != null)
            {
                // The callback path returns before the switch, so HasUnsavedChanges is not set
                // here; the callback alone decides what state changes.
                action.RedoCallback();
                return;
            }
            // Add cases for nodes, splices, loose ends, wires, branches, annotations, images and
            // notes read the serialized element from OldState. Coverings, branch labels,
            // dimensions, arrows and shapes read it from NewState, so a snapshot must fill the
            // field its type's case reads.
            var snap = action.Snapshot;
            switch (action.Type)
            {
                case UndoActionType.MoveNode:
                    var node = Nodes.FirstOrDefault(n => n.Id == snap.ElementId);
                    if (node != null && snap.NewPosition.HasValue)
                    {
                        // When the table does not ride along, the offset shrinks by the same delta
                        // the node moves, so Position + TableOffset stays constant. Example:
                        // Position (10,20), offset (30,0), NewPosition (15,20) gives offset
                        // (25,0); the sum stays (40,20). The offset must be computed before
                        // Position is overwritten, because it reads the old Position.
                        if (!snap.TableRides)
                        {
                            node.TableOffset = new Size2D(
                                node.TableOffset.Width  - (snap.NewPosition.Value.X - node.Position.X),
                                node.TableOffset.Height - (snap.NewPosition.Value.Y - node.Position.Y));
                        }
                        node.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.MoveSplice:
                    var splice = Splices.FirstOrDefault(s => s.Id == snap.ElementId);
                    if (splice != null && snap.NewPosition.HasValue)
                    {
                        // Same offset compensation as MoveNode: the splice's offset absorbs the
                        // move so Position + TableOffset stays unchanged, and it reads Position
                        // before the assignment below.
                        if (!snap.TableRides)
                        {
                            splice.TableOffset = new Size2D(
                                splice.TableOffset.Width  - (snap.NewPosition.Value.X - splice.Position.X),
                                splice.TableOffset.Height - (snap.NewPosition.Value.Y - splice.Position.Y));
                        }
                        splice.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.MoveBranch:
                    var branch = BranchNodes.FirstOrDefault(b => b.Id == snap.ElementId);
                    if (branch != null && snap.NewPosition.HasValue)
                    {
                        // The old position must be captured before assignment, because
                        // SyncBranchWaypoints needs both the old and the new position to adjust
                        // the waypoints.
                        var oldBp = branch.Position;
                        branch.Position = snap.NewPosition.Value;
                        SyncBranchWaypoints(branch, oldBp, snap.NewPosition.Value);
                    }
                    break;

                case UndoActionType.MoveAnnotation:
                    var ann = Annotations.FirstOrDefault(a => a.Id == snap.ElementId);
                    if (ann != null && snap.NewPosition.HasValue)
                    {
                        ann.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.MoveBranchLabel:
                    var bl = BranchLabels.FirstOrDefault(b => b.Id == snap.ElementId);
                    if (bl != null && snap.NewPosition.HasValue)
                    {
                        bl.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.MoveImage:
                    var img = Images.FirstOrDefault(i => i.Id == snap.ElementId);
                    if (img != null && snap.NewPosition.HasValue)
                    {
                        img.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.MoveNote:
                    var note = Notes.FirstOrDefault(n => n.Id == snap.ElementId);
                    if (note != null && snap.NewPosition.HasValue)
                    {
                        note.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.MoveTable:
                    // Tables are moved by a delta rather than placed at a position, so both
                    // positions are needed. Example: Old (100,50), New (130,40) moves the table by
                    // (30,-10). If either position is missing, nothing happens.
                    if (snap.OldPosition.HasValue && snap.NewPosition.HasValue)
                    {
                        MoveTableBy(snap.ElementId,
                            snap.NewPosition.Value.X - snap.OldPosition.Value.X,
                            snap.NewPosition.Value.Y - snap.OldPosition.Value.Y);
                    }
                    break;

                case UndoActionType.MoveLabel:
                    // NewPosition's X and Y are passed straight through to MoveLabelBy. SegmentKey
                    // is asserted non-null with "!", so a snapshot without it reaches MoveLabelBy
                    // as null.
                    if (snap.NewPosition.HasValue)
                    {
                        MoveLabelBy(snap.ElementId, snap.SegmentKey!, snap.NewPosition.Value.X, snap.NewPosition.Value.Y);
                    }
                    break;

                case UndoActionType.AddNode:
                    if (snap.OldState != null)
                    {
                        // Deserializing creates a new object. The restored node matches the
                        // earlier one by Id, not by reference.
                        var newNode = JsonSerializer.Deserialize<FormboardNode>(snap.OldState);
                        if (newNode != null)
                        {
                            Nodes.Add(newNode);
                            _formboardData.Nodes.Add(newNode);
                        }
                    }
                    break;

                case UndoActionType.DeleteNode:
                    // Only the first node with a matching Id is removed. If no node matches, the
                    // redo is silently a no-op.
                    var delNode = Nodes.FirstOrDefault(n => n.Id == snap.ElementId);
                    if (delNode != null)
                    {
                        Nodes.Remove(delNode);
                        _formboardData.Nodes.Remove(delNode);
                    }
                    break;

                case UndoActionType.AddSplice:
                    if (snap.OldState != null)
                    {
                        var newSplice = JsonSerializer.Deserialize<FormboardSplice>(snap.OldState);
                        if (newSplice != null)
                        {
                            Splices.Add(newSplice);
                            _formboardData.Splices.Add(newSplice);
                        }
                    }
                    break;

                case UndoActionType.DeleteSplice:
                    var delSplice = Splices.FirstOrDefault(s => s.Id == snap.ElementId);
                    if (delSplice != null)
                    {
                        Splices.Remove(delSplice);
                        _formboardData.Splices.Remove(delSplice);
                    }
                    break;

                case UndoActionType.AddLooseEnd:
                    if (snap.OldState != null)
                    {
                        // The loose end comes back as a new instance. Wires that still point at an
                        // object with the same Id are re-pointed below, so each wire and the
                        // LooseEnds collection share one object.
                        var newLooseEnd = JsonSerializer.Deserialize<FormboardLooseEnd>(snap.OldState);
                        if (newLooseEnd != null)
                        {
                            LooseEnds.Add(newLooseEnd);
                            _formboardData.LooseEnds.Add(newLooseEnd);
                            // Reconnect wires to the restored loose end
                            foreach (var w in Wires)
                            {
                                if (w.StartLooseEnd?.Id == newLooseEnd.Id) w.StartLooseEnd = newLooseEnd;
                                if (w.EndLooseEnd?.Id == newLooseEnd.Id)   w.EndLooseEnd   = newLooseEnd;
                            }
                        }
                    }
                    break;

                case UndoActionType.DeleteLooseEnd:
                    var delLe = LooseEnds.FirstOrDefault(l => l.Id == snap.ElementId);
                    if (delLe != null)
                    {
                        // Every wire attached at either end is removed before the loose end
                        // itself. ToList copies the matches first, so removing from Wires inside
                        // the loop does not change the sequence being enumerated.
                        foreach (var w in Wires.Where(w => w.StartLooseEnd?.Id == delLe.Id || w.EndLooseEnd?.Id == delLe.Id).ToList())
                        {
                            Wires.Remove(w);
                            _formboardData.Wires.Remove(w);
                        }
                        LooseEnds.Remove(delLe);
                        _formboardData.LooseEnds.Remove(delLe);
                    }
                    break;

                case UndoActionType.MoveLooseEnd:
                    var leMove = LooseEnds.FirstOrDefault(l => l.Id == snap.ElementId);
                    if (leMove != null && snap.NewPosition.HasValue)
                    {
                        leMove.Position = snap.NewPosition.Value;
                    }
                    break;

                case UndoActionType.AddWire:
                    if (snap.OldState != null)
                    {
                        var newWire = JsonSerializer.Deserialize<FormboardWire>(snap.OldState);
                        if (newWire != null)
                        {
                            Wires.Add(newWire);
                            _formboardData.Wires.Add(newWire);
                        }
                    }
                    break;

                case UndoActionType.DeleteWire:
                    var delWire = Wires.FirstOrDefault(w => w.Id == snap.ElementId);
                    if (delWire != null)
                    {
                        Wires.Remove(delWire);
                        _formboardData.Wires.Remove(delWire);
                    }
                    break;

                case UndoActionType.ModifyWire:
                    if (snap.NewState != null)
                    {
                        // CopyStateFrom updates the existing wire in place instead of swapping in
                        // the deserialized one. References other code holds to the live wire
                        // therefore stay valid. If either the live wire or the JSON is missing,
                        // nothing changes.
                        var wire = Wires.FirstOrDefault(w => w.Id == snap.ElementId);
                        var restoredWire = JsonSerializer.Deserialize<FormboardWire>(snap.NewState);
                        if (wire != null && restoredWire != null)
                        {
                            wire.CopyStateFrom(restoredWire);
                        }
                    }
                    break;

                case UndoActionType.AddBranch:
                    if (snap.OldState != null)
                    {
                        var newBranch = JsonSerializer.Deserialize<BranchNode>(snap.OldState);
                        if (newBranch != null)
                        {
                            BranchNodes.Add(newBranch);
                            _formboardData.BranchNodes.Add(newBranch);
                        }
                    }
                    break;

                case UndoActionType.DeleteBranch:
                    var delBranch = BranchNodes.FirstOrDefault(b => b.Id == snap.ElementId);
                    if (delBranch != null)
                    {
                        BranchNodes.Remove(delBranch);
                        _formboardData.BranchNodes.Remove(delBranch);
                    }
                    break;

                case UndoActionType.AddAnnotation:
                    if (snap.OldState != null)
                    {
                        var newAnn = JsonSerializer.Deserialize<FormboardAnnotation>(snap.OldState);
                        if (newAnn != null)
                        {
                            Annotations.Add(newAnn);
                            _formboardData.Annotations.Add(newAnn);
                        }
                    }
                    break;

                case UndoActionType.DeleteAnnotation:
                    var delAnn = Annotations.FirstOrDefault(a => a.Id == snap.ElementId);
                    if (delAnn != null)
                    {
                        Annotations.Remove(delAnn);
                        _formboardData.Annotations.Remove(delAnn);
                    }
                    break;

                case UndoActionType.AddImage:
                    if (snap.OldState != null)
                    {
                        var newImage = JsonSerializer.Deserialize<FormboardImage>(snap.OldState);
                        if (newImage != null)
                        {
                            Images.Add(newImage);
                            _formboardData.Images.Add(newImage);
                        }
                    }
                    break;

                case UndoActionType.DeleteImage:
                    var delImage = Images.FirstOrDefault(i => i.Id == snap.ElementId);
                    if (delImage != null)
                    {
                        Images.Remove(delImage);
                        _formboardData.Images.Remove(delImage);
                    }
                    break;

                case UndoActionType.AddNote:
                    if (snap.OldState != null)
                    {
                        var newNote = JsonSerializer.Deserialize<FormboardNote>(snap.OldState);
                        if (newNote != null)
                        {
                            Notes.Add(newNote);
                            _formboardData.Notes.Add(newNote);
                        }
                    }
                    break;

                case UndoActionType.DeleteNote:
                    var delNote = Notes.FirstOrDefault(n => n.Id == snap.ElementId);
                    if (delNote != null)
                    {
                        Notes.Remove(delNote);
                        _formboardData.Notes.Remove(delNote);
                    }
                    break;

                case UndoActionType.AddCovering:
                    // Coverings live in a dictionary keyed by segment, not in a bound collection.
                    // A list is created on the first covering for a key, and only _formboardData
                    // is updated.
                    if (snap.SegmentKey != null && snap.NewState != null)
                    {
                        var coveringItem = JsonSerializer.Deserialize<WireCovering>(snap.NewState);
                        if (coveringItem != null)
                        {
                            if (!_formboardData.SegmentCoverings.ContainsKey(snap.SegmentKey))
                                _formboardData.SegmentCoverings[snap.SegmentKey] = new List<WireCovering>();
                            _formboardData.SegmentCoverings[snap.SegmentKey].Add(coveringItem);
                        }
                    }
                    break;

                case UndoActionType.AddBranchLabel:
                    if (snap.NewState != null)
                    {
                        var redoSleeve = JsonSerializer.Deserialize<BranchLabel>(snap.NewState);
                        // The Id guard keeps a repeated redo from adding the same branch label
                        // twice. Unlike the other add cases, a duplicate is skipped rather than
                        // appended.
                        if (redoSleeve != null && !BranchLabels.Any(b => b.Id == redoSleeve.Id))
                        {
                            _formboardData.BranchLabels.Add(redoSleeve);
                            BranchLabels.Add(redoSleeve);
                        }
                    }
                    break;

                case UndoActionType.RemoveCovering:
                    if (snap.SegmentKey != null &&
                        _formboardData.SegmentCoverings.TryGetValue(snap.SegmentKey, out var coveringList))
                    {
                        // Every covering with the Id is removed. A list left empty drops its key,
                        // so no segment keeps an empty covering entry. A missing key is ignored.
                        coveringList.RemoveAll(c => c.Id == snap.ElementId);
                        if (coveringList.Count == 0)
                            _formboardData.SegmentCoverings.Remove(snap.SegmentKey);
                    }
                    break;

                case UndoActionType.AddDimension:
                    if (snap.NewState != null)
                    {
                        var newDim = JsonSerializer.Deserialize<DimensionAnnotation>(snap.NewState);
                        if (newDim != null)
                        {
                            Dimensions.Add(newDim);
                            _formboardData.Dimensions.Add(newDim);
                        }
                    }
                    break;

                case UndoActionType.DeleteDimension:
                    var delDim = Dimensions.FirstOrDefault(d => d.Id == snap.ElementId);
                    if (delDim != null)
                    {
                        Dimensions.Remove(delDim);
                        _formboardData.Dimensions.Remove(delDim);
                    }
                    break;

                case UndoActionType.AddArrow:
                    if (snap.NewState != null)
                    {
                        var newArrow = JsonSerializer.Deserialize<ArrowAnnotation>(snap.NewState);
                        if (newArrow != null)
                        {
                            Arrows.Add(newArrow);
                            _formboardData.Arrows.Add(newArrow);
                        }
                    }
                    break;

                case UndoActionType.DeleteArrow:
                    var delArrow = Arrows.FirstOrDefault(a => a.Id == snap.ElementId);
                    if (delArrow != null)
                    {
                        Arrows.Remove(delArrow);
                        _formboardData.Arrows.Remove(delArrow);
                    }
                    break;

                case UndoActionType.AddShape:
                    if (snap.NewState != null)
                    {
                        var newShape = JsonSerializer.Deserialize<ShapeAnnotation>(snap.NewState);
                        if (newShape != null)
                        {
                            Shapes.Add(newShape);
                            _formboardData.Shapes.Add(newShape);
                        }
                    }
                    break;

                case UndoActionType.DeleteShape:
                    var delShape = Shapes.FirstOrDefault(a => a.Id == snap.ElementId);
                    if (delShape != null)
                    {
                        Shapes.Remove(delShape);
                        _formboardData.Shapes.Remove(delShape);
                    }
                    break;
            }
            // Reached for every snapshot-based action, including types no case matches, so even a
            // no-op redo marks the document dirty.
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// The selected node and wire are remembered by Id because LoadFromData fills the
        /// collections from the new data's objects, so old references would not match. Other kinds
        /// of selection are not carried over and end up cleared.
        /// </summary>
        public void SetData(FormboardData data)
        {
            // Preserve selected element IDs across the refresh
            var selectedNodeId = SelectedNode?.Id;
            // Both Ids are read before _formboardData is replaced and the collections are cleared.
            var selectedWireId = SelectedWire?.Id;

            // The data is replaced before LoadFromData, which reads only from _formboardData.
            _formboardData = data;
            LoadFromData();

            // ClearSelection runs after the reload, so anything still selected from the old data
            // is dropped before the node and wire are looked up again.
            ClearSelection();

            // Restore selection by matching IDs to the new object instances
            if (selectedNodeId.HasValue)
                SelectedNode = Nodes.FirstOrDefault(n => n.Id == selectedNodeId);
            // If the Id no longer exists in the new data, FirstOrDefault yields null and nothing
            // stays selected.
            if (selectedWireId.HasValue)
                SelectedWire = Wires.FirstOrDefault(w => w.Id == selectedWireId);
        }

        private void LoadFromData()
        {
            // The using declaration keeps the restore scope open for the whole method; it is
            // disposed when LoadFromData returns, after all collections and settings are filled.
            using var restore = WireIdentityPolicy.RestoreScope();

            // Every collection is emptied before refilling, so a reload never leaves elements from
            // the previous data mixed in.
            Nodes.Clear();
            Wires.Clear();
            Splices.Clear();
            LooseEnds.Clear();
            BranchNodes.Clear();
            Dimensions.Clear();
            Arrows.Clear();
            Shapes.Clear();
            Annotations.Clear();
            BranchLabels.Clear();
            Notes.Clear();
            Images.Clear();
            ConnectionTables.Clear();
            DrawnWireSegments.Clear();
            Connectors.Clear();
            Segments.Clear();
            WireTypes.Clear();

            // The bound collections are filled with the same instances as the _formboardData
            // lists, in the same order. That shared identity is why PerformRedo removes an element
            // from both by reference.
            foreach (var n in _formboardData.Nodes) Nodes.Add(n);
            foreach (var w in _formboardData.Wires) Wires.Add(w);
            foreach (var s in _formboardData.Splices) Splices.Add(s);
            foreach (var l in _formboardData.LooseEnds) LooseEnds.Add(l);
            foreach (var b in _formboardData.BranchNodes) BranchNodes.Add(b);
            foreach (var d in _formboardData.Dimensions) Dimensions.Add(d);
            foreach (var a in _formboardData.Arrows) Arrows.Add(a);
            foreach (var s in _formboardData.Shapes) Shapes.Add(s);
            foreach (var a in _formboardData.Annotations) Annotations.Add(a);
            foreach (var b in _formboardData.BranchLabels) BranchLabels.Add(b);
            foreach (var n in _formboardData.Notes) Notes.Add(n);
            foreach (var i in _formboardData.Images) Images.Add(i);
            foreach (var t in _formboardData.ConnectionTables) ConnectionTables.Add(t);
            foreach (var w in _formboardData.DrawnWireSegments) DrawnWireSegments.Add(w);
            // This pass changes wire objects that are already in Wires, in place. It runs before
            // Connectors, Segments and WireTypes are filled.
            foreach (var w in _formboardData.Wires)
            {
                // Transition-era files recorded checkpoint jobs as wire
                // length constraints; opening one is reopening that work,
                // so it keeps its measured shape through later moves.
                if (w.WireFunction == "ROUTE ONLY - assign circuits" && w.SegmentLengthConstraints.Count > 0)
                    w.PreserveMeasuredRouteLengths = true;

                // Normalize backward connector endpoints.
                // Some older saves have StartNode and EndNode pointing at the same
                // node while the wire actually ends at a splice or loose end.
                // Fix by clearing the node on the side that has a splice or loose end.
                if (w.EndSplice != null || w.EndLooseEnd != null)
                {
                    // Example: StartNode A, EndNode A and EndSplice S leave StartNode A with
                    // EndNode null. When both ends have a splice or loose end, only EndNode is
                    // cleared, because after that the second check finds EndNode null.
                    if (w.StartNode != null && w.EndNode != null && w.StartNode.Id == w.EndNode.Id)
                        w.EndNode = null;
                }
                if (w.StartSplice != null || w.StartLooseEnd != null)
                {
                    // Reached only if the first check did not already clear EndNode, so at most
                    // one node reference is dropped per wire.
                    if (w.StartNode != null && w.EndNode != null && w.StartNode.Id == w.EndNode.Id)
                        w.StartNode = null;
                }
            }
            foreach (var c in _formboardData.Connectors) Connectors.Add(c);
            foreach (var s in _formboardData.Segments) Segments.Add(s);
            foreach (var w in _formboardData.WireTypes) WireTypes.Add(w);

            // Called after every collection is filled, so it sees the fully loaded layout.
            CleanupCoverings();

            // Project settings and defaults come from the loaded data, replacing any values left
            // from before.
            ProjectName = _formboardData.ProjectName;
            LengthUnit = _formboardData.LengthUnit;
            DefaultWireGauge = _formboardData.DefaultWireGauge;
            DefaultWireColor = _formboardData.DefaultWireColor;
            DefaultConnectorScale = _formboardData.DefaultConnectorScale;
            DefaultShowConnectionTables = _formboardData.DefaultShowConnectionTables;
            // The numbering counters continue from the saved values, so numbers issued after a
            // reload carry on from where the saved document stopped.
            _nextConnectorNumber = _formboardData.NextConnectorNumber;
            _nextSpliceNumber = _formboardData.NextSpliceNumber;
            _nextLooseEndNumber = _formboardData.NextLooseEndNumber;
        }

        public void SelectNode(FormboardNode node)
        {
            // Clearing first means at most one typed selection is set after the call, alongside
            // SelectedObject.
            ClearSelection();
            SelectedNode = node;
            SelectedObject = node;
        }

        public void SelectWire(FormboardWire wire)
        {
            // Same pattern as SelectNode: everything is cleared, then only the wire and
            // SelectedObject are set.
            ClearSelection();
            SelectedWire = wire;
            SelectedObject = wire;
        }

        public void SelectSplice(FormboardSplice splice)
        {
            ClearSelection();
            SelectedSplice = splice;
            SelectedObject = splice;
        }

        public void SelectLooseEnd(FormboardLooseEnd looseEnd)
        {
            ClearSelection();
            SelectedLooseEnd = looseEnd;
            SelectedObject = looseEnd;
        }

        public void SelectTable(ConnectionTable table)
        {
            ClearSelection();
            SelectedConnectionTable = table;
            SelectedObject = table;
        }

        public void SelectBranchNode(BranchNode node)
        {
            ClearSelection();
            SelectedBranchNode = node;
            SelectedObject = node;
        }

        public void SelectAnnotation(FormboardAnnotation annotation)
        {
            ClearSelection();
            SelectedAnnotation = annotation;
            SelectedObject = annotation;
        }

        public void SelectConnector(FormboardConnector connector)
        {
            ClearSelection();
            SelectedConnector = connector;
            SelectedObject = connector;
        }

        public void SelectSegment(FormboardWireSegment segment)
        {
            ClearSelection();
            SelectedSegment = segment;
            SelectedObject = segment;
        }

        /// <summary>
        /// All nine typed selection properties and SelectedObject are reset. A new kind of
        /// selection needs a line here too, or it would survive a switch to another element.
        /// </summary>
        public void ClearSelection()
        {
            SelectedNode        = null;
            SelectedWire        = null;
            SelectedSplice       = null;
            SelectedLooseEnd     = null;
            SelectedConnectionTable = null;
            SelectedBranchNode   = null;
            SelectedAnnotation   = null;
            SelectedConnector    = null;
            SelectedSegment = null;
            SelectedObject      = null;
        }
    }
}
