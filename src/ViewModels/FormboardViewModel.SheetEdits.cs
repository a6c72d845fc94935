using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels;

public partial class FormboardViewModel : ObservableObject
{

    /// <summary>
    /// Every node within 20 units is checked without stopping, so the last match wins and a branch
    /// node overrides a connector at the same end. An end with no node that close keeps the id it
    /// already had. Only branch nodes record the segment back in ConnectedSegments.
    /// </summary>
    private void ConnectSegmentEndpoints(FormboardWireSegment segment)
    {
        if (segment.Path.Count < 2) return;

        var startPt = segment.Path[0];
        var endPt = segment.Path[^1];

        // Find connectors near start/end
        foreach (var conn in Connectors)
        {
            if (conn.Position.DistanceTo(startPt) < 20)
                segment.StartNodeId = conn.Id;
            if (conn.Position.DistanceTo(endPt) < 20)
                segment.EndNodeId = conn.Id;
        }

        // Also check branch nodes
        foreach (var branch in BranchNodes)
        {
            if (branch.Position.DistanceTo(startPt) < 20)
            {
                segment.StartNodeId = branch.Id;
                if (!branch.ConnectedSegments.Contains(segment.Id))
                    branch.ConnectedSegments.Add(segment.Id);
            }
            if (branch.Position.DistanceTo(endPt) < 20)
            {
                segment.EndNodeId = branch.Id;
                if (!branch.ConnectedSegments.Contains(segment.Id))
                    branch.ConnectedSegments.Add(segment.Id);
            }
        }
    }

    public Dictionary<string, int> GetWireCountByGauge()
    {
        var counts = new Dictionary<string, int>();
        foreach (var wire in Wires)
        {
            // A null gauge is counted as "Unknown", together with any wire whose gauge is
            // literally "Unknown". No wires gives an empty dictionary.
            var key = wire.Gauge ?? "Unknown";
            if (!counts.ContainsKey(key)) counts[key] = 0;
            counts[key]++;
        }
        return counts;
    }

    public Dictionary<string, int> GetWireCountByColor()
    {
        var counts = new Dictionary<string, int>();
        foreach (var wire in Wires)
        {
            var key = wire.Color ?? "Unknown";
            if (!counts.ContainsKey(key)) counts[key] = 0;
            counts[key]++;
        }
        return counts;
    }

    public bool RotateConnector(Guid nodeId, double deltaDegrees)
    {
        var connector = Nodes.FirstOrDefault(n => n.Id == nodeId);
        // A non-finite delta is rejected before it can reach the stored rotation.
        if (connector == null || !double.IsFinite(deltaDegrees)) return false;
        return SetConnectorRotation(nodeId, WireGeometry.Normalize(connector.Rotation + deltaDegrees), "Rotate connector");
    }

    public bool MakeConnectorHorizontal(Guid nodeId)
        => SquareConnector(nodeId, horizontal: true);

    public bool MakeConnectorVertical(Guid nodeId)
        => SquareConnector(nodeId, horizontal: false);

    private bool SquareConnector(Guid nodeId, bool horizontal)
    {
        var connector = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (connector == null) return false;

        return SetConnectorRotation(
            nodeId,
            SquaredAngle(connector.Rotation, horizontal),
            horizontal ? "Make connector horizontal" : "Make connector vertical");
    }

    /// <summary>
    /// For a normalized value of 135, horizontal gives 180 and vertical gives 90. For -30,
    /// horizontal gives 0 and vertical gives -90. Exactly 90 squares horizontally to 0, and 0
    /// squares vertically to 90.
    /// </summary>
    public static double SquaredAngle(double degrees, bool horizontal)
    {
        var value = WireGeometry.Normalize(degrees);
        if (horizontal)
            return Math.Abs(value) <= 90 ? 0 : 180;

        return value >= 0 ? 90 : -90;
    }

    private bool SetConnectorRotation(Guid nodeId, double newAngle, string description)
    {
        var connector = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (connector == null || !double.IsFinite(newAngle)) return false;

        // Applying always clears AutoRotate, so undo has to put back both the old flag and the old
        // angle.
        var oldAuto = connector.AutoRotate;
        var oldAngle = connector.Rotation;
        ApplyRotation(false, newAngle);
        // A step is registered even when the new angle equals the old one.
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = description,
            UndoCallback = () => ApplyRotation(oldAuto, oldAngle),
            RedoCallback = () => ApplyRotation(false, newAngle)
        });
        return true;

        // Looks the node up again by id, so undo and redo act on whichever node carries that id
        // when they run, not on the object captured here.
        void ApplyRotation(bool autoRotate, double angle)
        {
            var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node == null) return;
            node.AutoRotate = autoRotate;
            node.Rotation = angle;
            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Applies a sheet-content edit and registers it as one undoable step.
    /// The sheet is snapshotted before <paramref name="edit"/> runs, so an edit
    /// that turns out to be a no-op records no undo step.
    /// </summary>
    public bool RecordSheetEdit(string description, Action edit)
    {
        var before = HarnessSnapshot.CopySharingBytes(_formboardData);
        edit();
        return RecordSheetEdit(description, before);
    }

    /// <summary>
    /// A private working copy of the sheet for a caller that needs to mix
    /// sheet edits with other edits inside ONE undo step.
    /// The copy never aliases the live sheet, so the caller can edit it freely.
    /// </summary>
    public FormboardData CopyForSheetEdit() => HarnessSnapshot.CopySharingBytes(_formboardData);

    /// <summary>
    /// Replaces the sheet wholesale WITHOUT recording its own undo step - for a
    /// caller that already registered one covering it.
    /// </summary>
    public void RestoreSheet(FormboardData source)
    {
        var restored = HarnessSnapshot.CopySharingBytes(source);
        SetData(restored);
        OnDataReplaced?.Invoke(restored);
    }

    /// <summary>
    /// Records a sheet edit the caller has ALREADY applied, as one undo step:
    /// snapshot the sheet before mutating, mutate, then commit the result here.
    /// Both callbacks restore via a value copy, so undo and redo never
    /// accumulate aliases.
    /// </summary>
    public bool RecordSheetEdit(string description, FormboardData before)
    {
        if (HarnessSnapshot.SameContent(before, _formboardData)) return false;

        // Copied so that later edits to the live sheet cannot change what redo restores.
        var after = HarnessSnapshot.CopySharingBytes(_formboardData);
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = description,
            UndoCallback = () =>
            {
                // Each run copies again, so the stored snapshot never becomes the live sheet and a
                // second undo still sees the original.
                var restored = HarnessSnapshot.CopySharingBytes(before);
                SetData(restored);
                OnDataReplaced?.Invoke(restored);
            },
            RedoCallback = () =>
            {
                var reapplied = HarnessSnapshot.CopySharingBytes(after);
                SetData(reapplied);
                OnDataReplaced?.Invoke(reapplied);
            }
        });
        HasUnsavedChanges = true;
        return true;
    }

    /// <summary>
    /// Returns the end to move so THIS segment becomes horizontal or vertical
    /// without its length changing. The fixed end keeps its coordinate on the
    /// shared axis. Pure, so the geometry is unit-testable.
    /// </summary>
    public static Point2D StraightenedEnd(Point2D fixedEnd, Point2D moving, bool horizontal)
    {
        // Fixed (0,0) with moving (3,4) and horizontal gives length 5, so the result is (5,0). If
        // the moving end shares the fixed coordinate, it goes in the positive direction.
        var length = fixedEnd.DistanceTo(moving);
        if (!horizontal)
        {
            return new Point2D(fixedEnd.X, fixedEnd.Y + (moving.Y < fixedEnd.Y ? -length : length));
        }

        return new Point2D(fixedEnd.X + (moving.X < fixedEnd.X ? -length : length), fixedEnd.Y);
    }

    public bool StraightenSegment(IReadOnlyDictionary<Guid, int> segmentIndices, bool horizontal)
    {
        // Only one segment is straightened. Ordering by the id string makes the choice the same
        // every time when several are selected, and ids with no matching wire are skipped.
        var wire = segmentIndices.Keys
            .OrderBy(id => id.ToString())
            .Select(id => Wires.FirstOrDefault(w => w.Id == id))
            .FirstOrDefault(w => w != null);
        if (wire == null) return false;

        var index = segmentIndices[wire.Id];
        var points = wire.GetAllPoints();
        // A segment index needs points at index and index + 1.
        if (index < 0 || index + 1 >= points.Count) return false;

        // The less anchored end is the one that moves; a tie moves the
        // segment's own second point.
        var moveIndex = Anchors(index) < Anchors(index + 1) ? index : index + 1;
        var fixedIndex = moveIndex == index ? index + 1 : index;
        var from = points[moveIndex];
        var target = StraightenedEnd(points[fixedIndex], from, horizontal);
        // A segment already within 0.01 of straight records no undo step.
        if (target.DistanceTo(from) <= 0.01) return false;
        return RecordSheetEdit(horizontal ? "Make Horizontal" : "Make Vertical",
            () => wire.MoveSegmentEndpoint(index, from, target));

        // Uses the same 20-unit radius that links segment ends to nodes.
        int Anchors(int i) =>
            Connectors.Count(c => c.Position.DistanceTo(points[i]) < 20)
            + BranchNodes.Count(b => b.Position.DistanceTo(points[i]) < 20);
    }

    public FormboardTwistedPair? TwistedPairOf(Guid wireId)
    {
        return _formboardData.TwistedPairs.FirstOrDefault(pair => pair.WireIds.Contains(wireId));
    }

    public FormboardTwistedPair? AddTwistedPair(IEnumerable<Guid> wireIds)
    {
        var ids = wireIds.Distinct().Where(id => Wires.Any(wire => wire.Id == id)).ToList();
        // Duplicate ids and ids with no wire are dropped, and every wire must be free of any pair.
        // That keeps each wire in at most one pair, which TwistedPairOf relies on.
        if (ids.Count < 2 || ids.Any(id => TwistedPairOf(id) != null)) return null;
        var pair = new FormboardTwistedPair
        {
            Number = _formboardData.TwistedPairs.Count == 0 ? 1 : _formboardData.TwistedPairs.Max(p => p.Number) + 1,
            WireIds = ids
        };
        ApplyAdd();
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Add twisted pair",
            Snapshot = new UndoSnapshot { ElementId = pair.Id },
            UndoCallback = () =>
            {
                _formboardData.TwistedPairs.Remove(pair);
                HasUnsavedChanges = true;
            },
            RedoCallback = ApplyAdd
        });
        return pair;

        void ApplyAdd()
        {
            _formboardData.TwistedPairs.Add(pair);
            HasUnsavedChanges = true;
        }
    }

    public void RemoveTwistedPair(FormboardTwistedPair pair)
    {
        // The position is kept so undo reinserts the pair where it was, which holds only while
        // steps are undone in order.
        var index = _formboardData.TwistedPairs.IndexOf(pair);
        if (index < 0) return;
        ApplyRemove();
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Remove twisted pair",
            Snapshot = new UndoSnapshot { ElementId = pair.Id },
            UndoCallback = () =>
            {
                _formboardData.TwistedPairs.Insert(index, pair);
                HasUnsavedChanges = true;
            },
            RedoCallback = ApplyRemove
        });

        void ApplyRemove()
        {
            _formboardData.TwistedPairs.Remove(pair);
            HasUnsavedChanges = true;
        }
    }

    public void SetTwistedPairTurns(FormboardTwistedPair pair, double turnsPerFoot)
    {
        // Non-finite, zero, negative or unchanged rates are ignored without an undo step.
        if (!double.IsFinite(turnsPerFoot) || turnsPerFoot <= 0 || turnsPerFoot == pair.TurnsPerFoot) return;
        var before = pair.TurnsPerFoot;
        ApplyTurns(turnsPerFoot);
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Change twist rate",
            Snapshot = new UndoSnapshot { ElementId = pair.Id },
            UndoCallback = () => ApplyTurns(before),
            RedoCallback = () => ApplyTurns(turnsPerFoot)
        });

        void ApplyTurns(double value)
        {
            pair.TurnsPerFoot = value;
            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Every wire in drawn order, with the start position the renumber works from.
    /// </summary>
    public IReadOnlyList<WireRenumberEntry> WireRenumberEntries =>
        Wires.Select(w => new WireRenumberEntry(w.WireId, WireRenumbering.StartPosition(w))).ToArray();

    /// <summary>
    /// Renumbers every wire, one name per drawn wire, as one undo step. Returns the
    /// number changed, 0 for nothing to do, or -1 when no numbering could be produced.
    /// </summary>
    public int RenumberWires(int start = 1, WireNumberOrder order = WireNumberOrder.CurrentNumber, string prefix = "")
    {
        var names = WireRenumbering.Numbers(WireRenumberEntries, start, order, prefix);
        if (names == null) return -1;
        // names[i] belongs to Wires[i], because WireRenumberEntries is built from Wires in the
        // same order.
        var plan = Wires.Select((wire, i) => (wire, before: wire.WireId, after: names[i])).ToArray();
        var changed = plan.Count(p => p.before != p.after);
        if (changed == 0) return 0;

        Apply(false);
        UndoManager.RegisterAction(new UndoAction
        {
            Type = UndoActionType.WorkbenchEdit,
            Description = "Renumber wires",
            UndoCallback = () => Apply(true),
            RedoCallback = () => Apply(false),
        });
        return changed;

        void Apply(bool undo)
        {
            // Undo and redo reuse the plan captured here, so each wire gets back exactly its own
            // before or after name.
            foreach (var p in plan)
                p.wire.WireId = undo ? p.before : p.after;
            HasUnsavedChanges = true;
        }
    }
}
