/*
 * Removes, edits and hit-tests formboard elements, and keeps wire coverings in a dictionary keyed
 * by "wireId:segmentIndex". Most deletes follow one pattern: they record the element's position in
 * both the view collection and its _formboardData twin, build local Remove and Undo closures, run
 * Remove once, then register an UndoAction whose RedoCallback is that same Remove. Because undo
 * and redo reuse the captured indices, each relies on the lists being back in the state the
 * opposite callback left them. Length-constraint, covering and label edits instead register a
 * snapshot of serialized JSON state with no callbacks. Each hit test scans its collection in order
 * and returns the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels;

/// <summary>
/// ViewModel for the formboard canvas.
/// Manages connectors, splices, wires, and loose ends.
/// </summary>
public partial class FormboardViewModel : ObservableObject
{
    /// <summary>
    /// Deletes a connector-like owner together with its dependents: the wires chosen by the
    /// connected predicate, its placed-connector entries in connection tables, and Connector-type
    /// splice connections whose SourceId is id. If the owner is missing from either items or data,
    /// nothing is removed and no undo entry is made.
    /// </summary>
    private void DeleteTableOwner<T>(T owner, Guid id, string designator, IList<T> items, IList<T> data, Func<FormboardWire, bool> connected, UndoActionType actionType) where T : class
    {
        // These indices are captured once and reused by every later undo and redo.
        var index = items.IndexOf(owner); var dataIndex = data.IndexOf(owner);
        if (index < 0 || dataIndex < 0) return;
        // The connected wires go with the owner; each keeps its position in the view list and in
        // the data list so undo puts it back there.
        var wires = Wires.Where(connected).Select(w=>(w,index:Wires.IndexOf(w),dataIndex:_formboardData.Wires.IndexOf(w))).ToList();
        var wireIds = wires.Select(w=>w.w.Id).ToHashSet();
        // Here i counts only the tables that matched, not their place in ConnectionTables; r comes
        // from FindIndex, so only the first entry with this id in each table is taken.
        var tables = ConnectionTables.Where(t=>t.PlacedConnectors.Any(p=>p.ReferenceId==id)).Select((t,i)=>(t,i,r:t.PlacedConnectors.FindIndex(p=>p.ReferenceId==id))).ToList();
        // Connections are numbered before filtering, so i is the connection's real position in its
        // splice's Connections list.
        var connections = Splices.SelectMany(s=>s.Connections.Select((c,i)=>(s,c,i))).Where(x=>x.c.Type==EndpointType.Connector && x.c.SourceId==id).ToList();
        void Remove()
        {
            // Removing from the highest index down keeps the lower stored indices valid.
            foreach (var x in tables.OrderByDescending(x=>x.r)) x.t.PlacedConnectors.RemoveAt(x.r);
            // Within one splice, descending order matters: with hits at 1 and 3, removing 1 first
            // would shift the entry at 3 down to 2.
            foreach (var x in connections.OrderByDescending(x=>x.i)) x.s.Connections.RemoveAt(x.i);
            // Wires are removed by reference from both lists, so their stored indices are needed
            // only for the undo.
            foreach (var w in wires) { Wires.Remove(w.w); _formboardData.Wires.Remove(w.w); }
            // The owner goes last, after everything that refers to its id.
            items.RemoveAt(index); data.RemoveAt(dataIndex);
        }
        void Undo()
        {
            // Undo runs the steps in reverse, putting the owner back first.
            items.Insert(index, owner); data.Insert(dataIndex, owner);
            // Ascending order rebuilds each splice's list: inserting at 1 and then at 3 returns
            // both entries to their old slots.
            foreach (var x in connections.OrderBy(x=>x.i)) x.s.Connections.Insert(x.i, x.c);
            // A fresh entry carrying only ReferenceId is inserted, not the object that was
            // removed.
            foreach (var x in tables.OrderBy(x=>x.i)) x.t.PlacedConnectors.Insert(x.r, new TablePlacedConnector{ReferenceId=id});
            // A wire goes back into the data list only if it was in _formboardData.Wires when
            // captured, which is what dataIndex >= 0 marks.
            foreach (var w in wires.OrderBy(x=>x.index)) Wires.Insert(w.index, w.w); foreach (var w in wires.Where(x=>x.dataIndex>=0).OrderBy(x=>x.dataIndex)) _formboardData.Wires.Insert(w.dataIndex, w.w);
        }
        // Remove runs here for the first time; redo later calls the same closure.
        Remove(); UndoManager.RegisterAction(new UndoAction{Type=actionType,Description="Delete "+designator,Snapshot=new UndoSnapshot{ElementId=id},UndoCallback=Undo,RedoCallback=Remove});
    }
    /// <summary>
    /// Deleting a branch node also straightens the parent wire and the connected branch wires at
    /// the node's position. Undo and redo swap whole serialized wire fragments instead of replaying
    /// the geometry edit.
    /// </summary>
    public void DeleteBranchNode(BranchNode node)
    {
        var dataIndex = _formboardData.BranchNodes.IndexOf(node);
        var index = BranchNodes.IndexOf(node);
        if (dataIndex < 0 || index < 0) return;
        // The affected wires are the parent wire and every wire listed in ConnectedBranches.
        var wires = Wires.Where(wire => wire.Id == node.ParentWireId || node.ConnectedBranches.Contains(wire.Id)).ToList();
        var before = wires.ToDictionary(w=>w.Id, w=>ProjectFileService.SerializeFragment(w));
        // The bend is removed now, between the two snapshots, so after holds the edited geometry.
        // The first Remove then reapplies that same state.
        foreach (var wire in wires) NativeRouteEditing.RemoveBranchBend(wire, node.Position);
        var after = wires.ToDictionary(w=>w.Id, w=>ProjectFileService.SerializeFragment(w));
        void Remove()
        {
            BranchNodes.RemoveAt(index);
            _formboardData.BranchNodes.RemoveAt(dataIndex);
            // Wires.First needs each captured wire to still be in Wires when this runs; it throws
            // if one is missing.
            foreach(var pair in after) ProjectFileService.ApplyWireFragment(Wires.First(w=>w.Id==pair.Key), pair.Value);
        }
        void Undo()
        { BranchNodes.Insert(index, node); _formboardData.BranchNodes.Insert(dataIndex, node); foreach(var pair in before) ProjectFileService.ApplyWireFragment(Wires.First(w=>w.Id==pair.Key), pair.Value); }
        Remove(); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.DeleteBranch,Description="Delete branch node",Snapshot=new UndoSnapshot{ElementId=node.Id},UndoCallback=Undo,RedoCallback=Remove});
    }
    /// <summary>
    /// Deletes a wire and takes out the splice connections that point to it, keeping what was taken
    /// so undo can put it back.
    /// </summary>
    public void DeleteWire(FormboardWire wire)
    {
        var wireIndex = Wires.IndexOf(wire);
        var dataIndex = _formboardData.Wires.IndexOf(wire);
        if (wireIndex < 0 || dataIndex < 0) return;
        // Each entry holds the splice, the removed connection and the index it had in that
        // splice's Connections.
        var retired = new List<(FormboardSplice owner, SpliceConnection connection, int index)>();
        void Remove()
        {
            // Each run, redo too, retires afresh, so undo puts back only what the last run took out.
            retired.Clear();
            Wires.RemoveAt(wireIndex);
            _formboardData.Wires.RemoveAt(dataIndex);
            // Each splice is scanned from its last connection back, so RemoveAt(i) never shifts a
            // connection that is still to be visited.
            foreach (var owner in Splices)
            for (int i=owner.Connections.Count-1;i>=0;i--)
            {
                var c = owner.Connections[i];
                if (c.Type==EndpointType.Wire && c.SourceId==wire.Id)
                    foreach (var other in Wires.Where(w=>(w.StartNode?.Id==wire.StartNode?.Id && w.StartNode!=null)||(w.EndNode?.Id==wire.EndNode?.Id && w.EndNode!=null)))
                        if((other.StartNode?.Designator==c.Designator&&other.StartNode!=null)||(other.EndNode?.Designator==c.Designator&&other.EndNode!=null)){retired.Add((owner,c,i));owner.Connections.RemoveAt(i);break;}
            }
        }
        void Undo()
        {
            Wires.Insert(wireIndex, wire);
            _formboardData.Wires.Insert(dataIndex, wire);
            // retired was filled from high index to low within each splice, so it is sorted
            // ascending here to rebuild the positions.
            foreach(var item in retired.OrderBy(x=>x.index)) item.owner.Connections.Insert(item.index,item.connection);
        }
        Remove();
        UndoManager.RegisterAction(new UndoAction { Type = UndoActionType.DeleteWire, Description = $"Delete wire {wire.WireId}", Snapshot = new UndoSnapshot { ElementId = wire.Id }, UndoCallback = Undo, RedoCallback = Remove });
    }
    /// <summary>
    /// Branch nodes that held the deleted segment let go of it, and undo gives it back to them.
    /// </summary>
    public void DeleteSegment(FormboardWireSegment segment)
    { int index=Segments.IndexOf(segment),dataIndex=_formboardData.Segments.IndexOf(segment); if(index<0||dataIndex<0)return; var refs=BranchNodes.Where(node=>node.ConnectedSegments.Contains(segment.Id)).ToList(); void Remove(){Segments.RemoveAt(index);_formboardData.Segments.RemoveAt(dataIndex);foreach(var node in refs)node.ConnectedSegments.Remove(segment.Id);} void Undo(){Segments.Insert(index,segment);_formboardData.Segments.Insert(dataIndex,segment);foreach(var node in refs)node.ConnectedSegments.Add(segment.Id);} Remove(); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.WorkbenchEdit,Description="Delete segment",Snapshot=new UndoSnapshot{ElementId=segment.Id},UndoCallback=Undo,RedoCallback=Remove}); }
    /// <summary>
    /// Both lists must hold the annotation, or nothing happens.
    /// </summary>
    public void DeleteAnnotation(FormboardAnnotation annotation)
    { int index=Annotations.IndexOf(annotation),dataIndex=_formboardData.Annotations.IndexOf(annotation); if(index<0||dataIndex<0)return; void Remove(){Annotations.RemoveAt(index);_formboardData.Annotations.RemoveAt(dataIndex);} void Undo(){Annotations.Insert(index,annotation);_formboardData.Annotations.Insert(dataIndex,annotation);} Remove(); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.DeleteAnnotation,Description="Delete text annotation",Snapshot=new UndoSnapshot{ElementId=annotation.Id},UndoCallback=Undo,RedoCallback=Remove}); }
    /// <summary>
    /// Same pattern as annotations, but the undo entry carries no snapshot.
    /// </summary>
    public void DeleteImage(FormboardImage image)
    { int index=Images.IndexOf(image),dataIndex=_formboardData.Images.IndexOf(image); if(index<0||dataIndex<0)return; void Remove(){Images.RemoveAt(index);_formboardData.Images.RemoveAt(dataIndex);} void Undo(){Images.Insert(index,image);_formboardData.Images.Insert(dataIndex,image);} Remove(); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.DeleteImage,Description="Delete image",UndoCallback=Undo,RedoCallback=Remove}); }
    /// <summary>
    /// The note is appended to both lists. Undo removes it by reference, and redo appends it at the
    /// end again.
    /// </summary>
    public void AddNote(FormboardNote note, string description = "Add note")
    { _formboardData.Notes.Add(note);Notes.Add(note);UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.AddNote,Description=description,Snapshot=new UndoSnapshot{ElementId=note.Id},UndoCallback=()=>{Notes.Remove(note);_formboardData.Notes.Remove(note);},RedoCallback=()=>{Notes.Add(note);_formboardData.Notes.Add(note);}}); }
    /// <summary>
    /// The delete goes ahead when the note is in either list. Each list is changed only at the
    /// position where it held the note, and a list that did not hold it is left alone.
    /// </summary>
    public void DeleteNote(FormboardNote note)
    { int index=Notes.IndexOf(note),dataIndex=_formboardData.Notes.IndexOf(note); if(index<0&&dataIndex<0)return; void Remove(){if(index>=0)Notes.RemoveAt(index);if(dataIndex>=0)_formboardData.Notes.RemoveAt(dataIndex);} void Undo(){if(index>=0)Notes.Insert(index,note);if(dataIndex>=0)_formboardData.Notes.Insert(dataIndex,note);} Remove(); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.DeleteNote,Description=note.Table!=null?"Delete table":"Delete note",Snapshot=new UndoSnapshot{ElementId=note.Id},UndoCallback=Undo,RedoCallback=Remove}); }
    /// <summary>
    /// All three fields are captured and written together, so undo restores the table, the text and
    /// the size as one unit.
    /// </summary>
    public void ReplaceNoteTable(FormboardNote note, SheetTable? table, string text, Size2D size)
    { var before=(note.Table,note.Text,note.Size); var after=(table,text,size); void Apply((SheetTable?, string, Size2D) value){note.Table=value.Item1;note.Text=value.Item2;note.Size=value.Item3;} Apply(after); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.WorkbenchEdit,Description="Edit table",Snapshot=new UndoSnapshot{ElementId=note.Id},UndoCallback=()=>Apply(before),RedoCallback=()=>Apply(after)}); }
    /// <summary>
    /// A wire whose Id is Guid.Empty is matched by reference; any other wire is matched by Id. The
    /// function is trimmed, and null becomes empty. For example, if the previous value is "Power"
    /// and the new one is " Power ", the normalized text is equal, so it returns false and records
    /// no undo. Each apply, undo and redo raises a change for Wires and marks the board unsaved.
    /// </summary>
    public bool SetWireFunction(FormboardWire wire, string? function)
    { var target=Wires.FirstOrDefault(w=>(wire.Id!=Guid.Empty&&w.Id==wire.Id)||(wire.Id==Guid.Empty&&ReferenceEquals(w,wire))); if(target is null)return false; string previous=target.WireFunction, normalized=function?.Trim()??string.Empty; if(previous==normalized)return false; void Apply(string value){target.WireFunction=value;base.OnPropertyChanged(nameof(Wires));HasUnsavedChanges=true;} Apply(normalized); UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.ModifyWire,Description="Edit wire function",UndoCallback=()=>Apply(previous),RedoCallback=()=>Apply(normalized)});return true; }
    /// <summary>
    /// The whole wire is serialized before and after the edit. The undo entry carries both states
    /// and no callbacks.
    /// </summary>
    public void SetSegmentLengthConstraint(FormboardWire wire, int segmentIndex, double length)
    {
        var oldState = System.Text.Json.JsonSerializer.Serialize(wire);
        wire.SegmentLengthConstraints[segmentIndex] = length;
        var newState = System.Text.Json.JsonSerializer.Serialize(wire);
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.ModifyWire,
            Description = "Set segment length constraint",
            Snapshot = new UndoSnapshot { ElementId = wire.Id, OldState = oldState, NewState = newState }
        });
        HasUnsavedChanges = true;
        // A constraint can change the computed length, so TotalWireLength is re-announced.
        OnPropertyChanged(nameof(TotalWireLength));
    }

    /// <summary>
    /// This mirrors SetSegmentLengthConstraint: the wire is serialized around the removal, and the
    /// action and flags follow whatever the removal did.
    /// </summary>
    public void RemoveSegmentLengthConstraint(FormboardWire wire, int segmentIndex)
    {
        var oldState = System.Text.Json.JsonSerializer.Serialize(wire);
        wire.SegmentLengthConstraints.Remove(segmentIndex);
        var newState = System.Text.Json.JsonSerializer.Serialize(wire);
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.ModifyWire,
            Description = "Remove segment length constraint",
            Snapshot = new UndoSnapshot { ElementId = wire.Id, OldState = oldState, NewState = newState }
        });
        HasUnsavedChanges = true;
        OnPropertyChanged(nameof(TotalWireLength));
    }

    /// <summary>
    /// This toggle registers no undo action; it only marks the board unsaved and refreshes the
    /// total length.
    /// </summary>
    public void ToggleWireSpline(FormboardWire wire)
    {
        wire.IsSpline = !wire.IsSpline;
        HasUnsavedChanges = true;
        OnPropertyChanged(nameof(TotalWireLength));
    }

    // Covering management methods
    public void SetSegmentCovering(FormboardWire wire, int segmentIndex, WireCovering covering)
    {
        // An interpolated Guid uses its hyphenated form, which has no colons. CleanupCoverings
        // relies on this when it splits a key into exactly two parts.
        var key = $"{wire.Id}:{segmentIndex}";
        if (!_formboardData.SegmentCoverings.ContainsKey(key))
            _formboardData.SegmentCoverings[key] = new List<WireCovering>();
        _formboardData.SegmentCoverings[key].Add(covering);
        // Only the added covering is serialized, not the segment's whole list.
        var newState = System.Text.Json.JsonSerializer.Serialize(covering);
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.AddCovering,
            Description = $"Add {covering.Type} covering",
            Snapshot = new UndoSnapshot { ElementId = covering.Id, SegmentKey = key, NewState = newState }
        });
        HasUnsavedChanges = true;
    }

    public List<WireCovering> GetCoveringsForSegment(FormboardWire wire, int segmentIndex)
    {
        var key = $"{wire.Id}:{segmentIndex}";
        // A stored list is returned as is, so changes to it by the caller reach _formboardData. A
        // missing key gives a new empty list that is not stored.
        return _formboardData.SegmentCoverings.TryGetValue(key, out var list) ? list : new List<WireCovering>();
    }

    /// <summary>
    /// Lists the segments of one wire that have coverings, in dictionary enumeration order, not
    /// sorted by index.
    /// </summary>
    public List<(int SegmentIndex, List<WireCovering> Coverings)> GetCoveringsForWire(FormboardWire wire)
    {
        var result = new List<(int, List<WireCovering>)>();
        var prefix = $"{wire.Id}:";
        foreach (var kvp in _formboardData.SegmentCoverings)
        {
            // The prefix ends in a colon, so another wire's key cannot match by chance. Keys
            // holding an empty list are skipped.
            if (kvp.Key.StartsWith(prefix) && kvp.Value.Count > 0)
            {
                var suffix = kvp.Key.Substring(prefix.Length);
                // A key whose suffix is not an integer is left out silently.
                if (int.TryParse(suffix, out int idx))
                    result.Add((idx, kvp.Value));
            }
        }
        return result;
    }

    public void RemoveSegmentCovering(FormboardWire wire, int segmentIndex, Guid coveringId)
    {
        var key = $"{wire.Id}:{segmentIndex}";
        if (_formboardData.SegmentCoverings.TryGetValue(key, out var list))
        {
            var covering = list.FirstOrDefault(c => c.Id == coveringId);
            if (covering != null)
            {
                // An undo entry is recorded only when the covering is found.
                var oldState = System.Text.Json.JsonSerializer.Serialize(covering);
                UndoManager.RegisterAction(new UndoAction
                {
                    Type = UndoActionType.RemoveCovering,
                    Description = $"Remove {covering.Type} covering",
                    Snapshot = new UndoSnapshot { ElementId = coveringId, SegmentKey = key, OldState = oldState }
                });
            }
            // Every covering with this id is removed. An emptied list takes its key with it.
            list.RemoveAll(c => c.Id == coveringId);
            if (list.Count == 0)
                _formboardData.SegmentCoverings.Remove(key);
            // The board is marked unsaved whenever the key exists, even if no covering matched.
            HasUnsavedChanges = true;
        }
    }

    /// <summary>Add a painted sleeve label, giving it a designator if it has none.</summary>
    public void RegisterPaintedBranchLabel(BranchLabel label)
    {
        // "LBL" is not one of the counted prefixes, so numbering starts at 1 and climbs past any
        // designator already in use: LBL1, then LBL2 if LBL1 exists.
        if (string.IsNullOrEmpty(label.Designator)) label.Designator = GenerateDesignator("LBL");
        _formboardData.BranchLabels.Add(label); BranchLabels.Add(label); RecordBranchLabelAdded(label, "Paint sleeve label");
    }

    /// <summary>Record an added branch label as an undo action.</summary>
    public void RecordBranchLabelAdded(BranchLabel label, string description="Add label")
    {
        // This only records the undo entry with the serialized label; the caller must already have
        // added the label to the lists.
        UndoManager.RegisterAction(new UndoAction{Type=UndoActionType.AddBranchLabel,Description=description,Snapshot=new UndoSnapshot{ElementId=label.Id,NewState=System.Text.Json.JsonSerializer.Serialize(label)}}); HasUnsavedChanges=true;
    }

    /// <summary>Replace a covering on a specific segment.</summary>
    public void UpdateSegmentCovering(FormboardWire wire, int segmentIndex, WireCovering updated)
    {
        // Replacement is by covering Id, in the same slot. An unknown key or id changes nothing,
        // and no undo is recorded.
        var key = $"{wire.Id}:{segmentIndex}";
        if (_formboardData.SegmentCoverings.TryGetValue(key, out var list))
        {
            var existing = list.FindIndex(c => c.Id == updated.Id);
            if (existing >= 0)
            {
                list[existing] = updated;
                HasUnsavedChanges = true;
            }
        }
    }

    /// <summary>Remove all coverings for all segments of a wire.</summary>
    public void RemoveAllCoveringsForWire(FormboardWire wire)
    {
        var prefix = $"{wire.Id}:";
        // The keys are copied into a list first, so the dictionary is not changed while its Keys
        // are being enumerated.
        var keysToRemove = _formboardData.SegmentCoverings.Keys.Where(k => k.StartsWith(prefix)).ToList();
        foreach (var key in keysToRemove)
            _formboardData.SegmentCoverings.Remove(key);
        if (keysToRemove.Count > 0) HasUnsavedChanges = true;
    }

    /// <summary>Remove orphaned segment coverings (keys referencing non-existent wires or invalid indices).</summary>
    private void CleanupCoverings()
    {
        // Drops keys that do not split into two parts or do not start with a Guid, and keys whose
        // wire is not in Wires. For surviving keys it trims leg-specific coverings. An emptied
        // list keeps its key.
        var keysToRemove = new List<string>();
        foreach (var kvp in _formboardData.SegmentCoverings)
        {
            var parts = kvp.Key.Split(':');
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out var wireId))
            {
                keysToRemove.Add(kvp.Key);
                continue;
            }
            var wire = Wires.FirstOrDefault(w => w.Id == wireId);
            if (wire == null)
            {
                keysToRemove.Add(kvp.Key);
                continue;
            }
            // Count actual legs based on shared-point threshold
            int legCount = 0;
            // A waypoint counts as a leg break when it lies within 2.0 units on both axes of any
            // branch node; the break counts each waypoint at most once.
            foreach (var wp in wire.Waypoints)
            {
                foreach (var branch in BranchNodes)
                {
                    if (Math.Abs(wp.X - branch.Position.X) < 2.0 && Math.Abs(wp.Y - branch.Position.Y) < 2.0)
                    {
                        legCount++;
                        break;
                    }
                }
            }
            // For example, two waypoints at branch nodes give three legs, indexes 0 to 2. A
            // covering with LegIndex 3 is dropped, and one with no LegIndex is kept.
            int maxLegs = legCount + 1;
            // Leg-specific coverings must index a current leg.
            kvp.Value.RemoveAll(cov => cov.LegIndex.HasValue && cov.LegIndex.Value >= maxLegs);
        }
        // Keys are removed after the loop rather than while the dictionary is being enumerated.
        foreach (var key in keysToRemove)
            _formboardData.SegmentCoverings.Remove(key);
    }

    /// <summary>Get all coverings across all segments, returning key + covering pairs.</summary>
    public List<(string SegmentKey, WireCovering Covering)> GetAllCoverings()
    {
        // Flattens every list into key and covering pairs; empty lists add nothing.
        var result = new List<(string, WireCovering)>();
        foreach (var kvp in _formboardData.SegmentCoverings)
        {
            foreach (var cov in kvp.Value)
                result.Add((kvp.Key, cov));
        }
        return result;
    }

    /// <summary>
    /// Hit test for nodes.
    /// </summary>
    public FormboardNode? HitTestNode(Point2D position, double tolerance = 30)
    {
        foreach (var node in Nodes)
        {
            // The hit area is a square centered on the node, with its side scaled by ImageScale. A
            // node with ImageScale 2 has a square twice as wide.
            var side = HarnessNodeGeometry.DefaultImageExtent * node.ImageScale;
            var bounds = new Rect2D(
                node.Position.X - side / 2,
                node.Position.Y - side / 2,
                side,
                side);

            if (bounds.Contains(position))
                return node;
        }
        return null;
    }

    /// <summary>
    /// Hit test for wires.
    /// </summary>
    public FormboardWire? HitTestWire(Point2D position, double tolerance = 10)
    {
        foreach (var wire in Wires)
        {
            var points = wire.GetAllPoints();
            // Each pair of consecutive points is one segment. A wire with fewer than two points is
            // never hit.
            for (int i = 0; i < points.Count - 1; i++)
            {
                var dist = DistanceToLineSegment(position, points[i], points[i + 1]);
                // The test is strict, so a point exactly at the tolerance is a miss.
                if (dist < tolerance)
                    return wire;
            }
        }
        return null;
    }

    /// <summary>
    /// Hit test for loose end terminals.
    /// </summary>
    public FormboardLooseEnd? HitTestLooseEnd(Point2D position, double tolerance = 15)
    {
        foreach (var looseEnd in LooseEnds)
        {
            var dist = looseEnd.Position.DistanceTo(position);
            // The hit radius is Size plus tolerance: with Size 10 and the default 15, anything
            // closer than 25 hits.
            if (dist < looseEnd.Size + tolerance)
                return looseEnd;
        }
        return null;
    }

    /// <summary>
    /// Hit test for splices.
    /// </summary>
    public FormboardSplice? HitTestSplice(Point2D position, double tolerance = 15)
    {
        foreach (var splice in Splices)
        {
            var dist = splice.Position.DistanceTo(position);
            // Same radius rule as loose ends: the splice's Size plus the tolerance.
            if (dist < splice.Size + tolerance)
                return splice;
        }
        return null;
    }

    /// <summary>
    /// Hit test for branch nodes.
    /// </summary>
    public BranchNode? HitTestBranchNode(Point2D position, double tolerance = 15)
    {
        foreach (var node in BranchNodes)
        {
            var dist = node.Position.DistanceTo(position);
            // The radius is half the diameter plus tolerance: a 20-unit node hits within 25.
            if (dist < node.Diameter / 2 + tolerance)
                return node;
        }
        return null;
    }

    /// <summary>
    /// Hit test for connectors.
    /// </summary>
    public FormboardConnector? HitTestConnector(Point2D position, double tolerance = 30)
    {
        foreach (var connector in Connectors)
        {
            // Only the distance to the connector's position counts; its size plays no part.
            if (connector.Position.DistanceTo(position) < tolerance)
                return connector;
        }
        return null;
    }

    private string GenerateDesignator(string prefix)
    {
        // Connectors, splices and loose ends start from their own counters, and any other prefix
        // starts at 1. The counters are not advanced here. For example, with _nextSpliceNumber at
        // 3 and SP3 taken, the result is SP4.
        int n = prefix switch {
            "J" => _nextConnectorNumber,
            "SP" => _nextSpliceNumber,
            "LE" => _nextLooseEndNumber,
            _ => 1 };
        // Skip designators that collide with any existing element
        while (true)
        {
            var candidate = $"{prefix}{n}";
            if (!DesignatorExists(candidate)) return candidate;
            n++;
        }
    }

    /// <summary>
    /// The next wire number is derived from the WireIds of all current wires.
    /// </summary>
    private string GenerateWireId()
        => WireIdentityPolicy.NextNumber(Wires.Select(w => w.WireId));

    private bool DesignatorExists(string designator)
    {
        // Matching is exact string equality; branch nodes are compared by Name rather than
        // Designator.
        return LooseEnds.Any(l => l.Designator == designator)
            || Nodes.Any(n => n.Designator == designator)
            || Splices.Any(s => s.Designator == designator)
            || BranchNodes.Any(b => b.Name == designator)
            || Connectors.Any(c => c.Designator == designator)
            || BranchLabels.Any(l => l.Designator == designator);
    }

    /// <summary>
    /// Adds up the distances between consecutive points. For example, (0,0), (3,4), (3,10) gives 5
    /// + 6 = 11. An empty or single-point path gives 0.
    /// </summary>
    private double CalculatePathLength(List<Point2D> path)
    {
        double length = 0;
        for (int i = 0; i < path.Count - 1; i++)
            length += path[i].DistanceTo(path[i + 1]);
        return length;
    }

    private double DistanceToLineSegment(Point2D point, Point2D lineStart, Point2D lineEnd)
    {
        var dx = lineEnd.X - lineStart.X;
        var dy = lineEnd.Y - lineStart.Y;
        var lengthSq = dx * dx + dy * dy;

        // A zero-length segment would divide by zero below, so it falls back to the distance to
        // its start point.
        if (lengthSq == 0)
            return point.DistanceTo(lineStart);

        // t is where the point projects onto the line, clamped to the segment's ends. For the
        // segment (0,0) to (10,0) and the point (15,5), t is 150/100 = 1.5, clamped to 1, which
        // gives a projection of (10,0) and a distance of about 7.07.
        var t = Math.Max(0, Math.Min(1, 
            ((point.X - lineStart.X) * dx + (point.Y - lineStart.Y) * dy) / lengthSq));
        
        var projection = new Point2D(
            lineStart.X + t * dx,
            lineStart.Y + t * dy);

        return point.DistanceTo(projection);
    }

}
