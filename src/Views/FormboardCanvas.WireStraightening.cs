using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas
    {
        private void MakeWireVertical(FormboardWire wire)
        {
            // The snapshot is taken before any waypoint or endpoint changes, so the undo entry can
            // restore the wire as it was before this command.
            var oldSerialized = JsonSerializer.Serialize(wire);

            // Use merge-aware visual endpoint so the wire doesn't drift after refresh.
            var start = wire.StartSplice?.Position ?? wire.StartNode?.Position ?? new Point2D(0, 0);

            // Preserve branch node waypoints (those embedded in waypoints)
            // Find the index of the last branch node waypoint, set all waypoints after it to same X as that node
            var branchNodeWaypointIndices = GetBranchNodeWaypointIndices(wire);

            // This case applies when some waypoints lie near branch nodes but no branch node has
            // this wire as its parent. Those anchors therefore come only from nodes that list this
            // wire in ConnectedBranches.
            if (_viewModel != null && branchNodeWaypointIndices.Count > 0 && !_viewModel.BranchNodes.Any(b => b.ParentWireId == wire.Id))
                // DISCONNECTED BRANCH WIRE CASE: The branch exists only as waypoints in the parent wire
                // Don't move the start node (it stays at the parent), only fix waypoint positions
                // This prevents the disconnected branch from jumping away
            {
                // Find the last branch node waypoint; this is the previous branch's END (fixed anchor point)
                var lastBranchNodeWaypointIdx = branchNodeWaypointIndices.Max();
                // The highest anchor index is the fixed point. Waypoints before it, anchor or not,
                // keep both X and Y.
                var branchEndPos = wire.Waypoints[lastBranchNodeWaypointIdx];
                var anchorX = branchEndPos.X;

                // Make all waypoints AFTER the last branch node waypoint vertical to match its X
                // This allows new auto-branches to be created while preserving branch anchors
                for (int i = lastBranchNodeWaypointIdx + 1; i < wire.Waypoints.Count; i++)
                {
                    wire.Waypoints[i] = new Point2D(anchorX, wire.Waypoints[i].Y);
                }

                var end = wire.EndSplice?.Position ?? wire.EndNode?.Position ?? branchEndPos;
                SetWireEndPosition(wire, new Point2D(anchorX, end.Y)); // Explicitly set end node to anchorX

                // Keep only waypoints up to and including the last branch node waypoint
                for (int i = wire.Waypoints.Count - 1; i >= 0; i--)
                {
                    // Only waypoints after the last anchor are removed, because the anchor check
                    // cannot fail for them. With 5 waypoints and anchors {1,3}, index 4 is removed
                    // and 0 to 3 stay.
                    if (!branchNodeWaypointIndices.Contains(i) && i > lastBranchNodeWaypointIdx)
                    {
                        wire.Waypoints.RemoveAt(i);
                    }
                }

                // DO NOT call SyncBranchNodePositionsToWaypoints for disconnected branches
                // DO NOT move the branch node position - it should stay at parent's waypoint
            }
            else
                // For connected branches or wires without branch nodes
            {
                // Make all waypoints have same X as start (makes wire vertical)
                var x = start.X;
                for (int i = 0; i < wire.Waypoints.Count; i++)
                {
                    wire.Waypoints[i] = new Point2D(x, wire.Waypoints[i].Y);
                }

                // Also move end node to match (ensures it's truly vertical)
                var end = wire.EndSplice?.Position ?? wire.EndNode?.Position ?? start;
                SetWireEndPosition(wire, new Point2D(x, end.Y)); // Explicitly set end node to match start X

                // Keep only ONE waypoint per branch node, remove all other waypoints
                for (int i = wire.Waypoints.Count - 1; i >= 0; i--)
                {
                    // Iterating backwards keeps the indices not yet visited valid after RemoveAt.
                    // The anchor indices were computed before X was changed, and only X has
                    // changed since, so they still match the list.
                    if (!branchNodeWaypointIndices.Contains(i))
                    {
                        wire.Waypoints.RemoveAt(i);
                    }
                }

                // Sync branch node positions to their waypoints after removal
                SyncBranchNodePositionsToWaypoints(wire);

                // Also update branch nodes whose ParentWireId is this wire
                if (_viewModel != null)
                {
                    foreach (var branch in _viewModel.BranchNodes.Where(b => b.ParentWireId == wire.Id))
                    {
                        // Move branch node to match the wire's new X position
                        var oldBranchPos = branch.Position;
                        branch.Position = new Point2D(x, branch.Position.Y);

                        // Update connected wires' waypoints that are near the branch node to match new X
                        foreach (var connectedWireId in branch.ConnectedBranches)
                        {
                            var connectedWire = _viewModel.GetWireById(connectedWireId);
                            if (connectedWire != null)
                            {
                                for (int i = 0; i < connectedWire.Waypoints.Count; i++)
                                {
                                    // Any connected waypoint within 50mm of the node's old position
                                    // takes the node's full position, not just its X.
                                    if (connectedWire.Waypoints[i].DistanceTo(oldBranchPos) < 50) // Within 50mm
                                    {
                                        connectedWire.Waypoints[i] = branch.Position;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Clear all spline and boundary flags - we want pure vertical lines at this point
            wire.IsSpline = false;
            // Spline flags and segment constraints are keyed by segment index. Removing waypoints
            // renumbers the segments, so the old keys would point at the wrong segments.
            wire.SegmentSplines.Clear();
            wire.SegmentAngleConstraints.Clear();
            wire.SegmentLengthConstraints.Clear();
            wire.SegmentLabelOffsets.Clear();

            // Without a view model, no undo entry is registered and the unsaved flag is not set,
            // but the canvas is still refreshed.
            if (_viewModel != null)
            {
                // Register undo using UndoAction directly
                var newSerialized = JsonSerializer.Serialize(wire);
                // The undo entry holds only this wire's JSON. Branch nodes and connected wires
                // moved above are not part of it.
                _viewModel.UndoManager.RegisterAction(new UndoAction
                {
                    Type = UndoActionType.ModifyWire,
                    Description = "Make wire vertical",
                    Snapshot = new UndoSnapshot
                    {
                        ElementId = wire.Id,
                        OldState = oldSerialized,
                        NewState = newSerialized
                    }
                });

                _viewModel.HasUnsavedChanges = true;
            }

            RefreshCanvas();
        }

        private void MakeSegmentHorizontal(MergedWireSegment segment)
        {
            // Without a view model nothing is straightened.
            _viewModel?.StraightenSegment(segment.SegmentIndices, horizontal: true);
        }

        private void MakeSegmentVertical(MergedWireSegment segment)
        {
            _viewModel?.StraightenSegment(segment.SegmentIndices, horizontal: false);
        }

        /// <summary>
        /// pointIndex follows GetAllPoints order. 0 is the start, totalPoints - 1 is the end, and
        /// anything else is waypoint pointIndex - 1. With 5 points, indices 1 to 3 map to waypoints
        /// 0 to 2. An out-of-range index changes nothing.
        /// </summary>
        private void MoveWirePoint(FormboardWire wire, int pointIndex, int totalPoints, Point2D newPosition)
        {
            if (pointIndex == 0)
            {
                // Start point - use whichever exists
                if (wire.StartLooseEnd != null)
                    wire.StartLooseEnd.Position = newPosition;
                else if (wire.StartSplice != null)
                    wire.StartSplice.Position = newPosition;
                else if (wire.StartNode != null)
                    wire.StartNode.Position = newPosition;
            }
            else if (pointIndex == totalPoints - 1)
            {
                // End point - use whichever exists
                SetWireEndPosition(wire, newPosition);
            }
            else
            {
                // Waypoint
                var waypointIndex = pointIndex - 1;
                if (waypointIndex >= 0 && waypointIndex < wire.Waypoints.Count)
                {
                    wire.Waypoints[waypointIndex] = newPosition;
                }
            }
        }

        /// <summary>
        /// After moving a merged segment's waypoints, update any BranchNodes
        /// that were at the segment endpoints to match the new visual positions.
        /// </summary>
        private void SyncMovedPointsToBranchNodes(MergedWireSegment segment)
        {
            if (_viewModel == null) return;

            // Only the first wire in the segment is used to find the moved end. First throws if
            // WireIds is empty.
            var wire = _viewModel.GetWireById(segment.WireIds.First());
            if (wire == null) return;

            if (!segment.SegmentIndices.TryGetValue(wire.Id, out var fromIdx)) return;

            var allPoints = wire.GetAllPoints();
            // For segment index fromIdx, the segment's end is point fromIdx + 1 in GetAllPoints.
            if (fromIdx + 1 >= allPoints.Count) return;

            var movedEnd = allPoints[fromIdx + 1];

            foreach (var branch in _viewModel.BranchNodes)
            {
                // A node matches if it sits within 5mm of either the segment's recorded end or the
                // point that end has moved to.
                if (branch.Position.DistanceTo(segment.End) < 5 ||
                    branch.Position.DistanceTo(movedEnd) < 5)
                {
                    // The old position is kept so that waypoints which sat on the node can be
                    // found and moved with it.
                    var oldPos = branch.Position;
                    branch.Position = movedEnd;

                    var targetWires = new List<FormboardWire>();
                    if (branch.ParentWireId.HasValue)
                    {
                        var pw = _viewModel.GetWireById(branch.ParentWireId);
                        if (pw != null) targetWires.Add(pw);
                    }
                    foreach (var bwId in branch.ConnectedBranches)
                    {
                        var bw = _viewModel.GetWireById(bwId);
                        if (bw != null) targetWires.Add(bw);
                    }

                    foreach (var tw in targetWires)
                    {
                        for (int i = 0; i < tw.Waypoints.Count; i++)
                        {
                            if (tw.Waypoints[i].DistanceTo(oldPos) < 5)
                                tw.Waypoints[i] = branch.Position;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only one end element is moved, chosen in this order: loose end, then splice, then node.
        /// If none exists, nothing changes.
        /// </summary>
        private void SetWireEndPosition(FormboardWire wire, Point2D newPosition)
        {
            if (wire.EndLooseEnd != null)
                wire.EndLooseEnd.Position = newPosition;
            else if (wire.EndSplice != null)
                wire.EndSplice.Position = newPosition;
            else if (wire.EndNode != null)
                wire.EndNode.Position = newPosition;
        }

        /// <summary>
        /// Recalculates segment length constraints after wire points have been moved via autosize or other operations.
        /// This ensures segment length parameters accurately reflect the wire's new geometry while allowing dragging.
        /// </summary>
        private void RecalculateSegmentConstraints(FormboardWire wire)
        {
            // Only lengths that already have a key are recomputed, and no new keys are added. A
            // key outside the current segment range is dropped when the dictionary is rebuilt.
            if (wire.SegmentLengthConstraints.Count == 0)
                return;

            var points = wire.GetAllPoints();
            var updatedLengths = new Dictionary<int, double>();

            // Recalculate each segment's actual length based on new point positions
            foreach (var kvp in wire.SegmentLengthConstraints)
            {
                int segmentIdx = kvp.Key;
                if (segmentIdx < 0 || segmentIdx >= points.Count - 1)
                    continue;

                var p1 = points[segmentIdx];
                var p2 = points[segmentIdx + 1];
                var deltaX = p2.X - p1.X;
                var deltaY = p2.Y - p1.Y;
                // For example, points (0,0) and (30,40) give a length of 50.
                var actualLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

                // Store the recalculated length so user can adjust it via parameter editing
                updatedLengths[segmentIdx] = actualLength;
            }

            // Update the dictionary with recalculated values
            wire.SegmentLengthConstraints.Clear();
            foreach (var kvp in updatedLengths)
            {
                wire.SegmentLengthConstraints[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Indices of the wire's waypoints that serve as branch node anchor points
        /// (the nearest waypoint to each related branch node, within 20mm).
        /// </summary>
        private HashSet<int> GetBranchNodeWaypointIndices(FormboardWire wire)
        {
            var indices = new HashSet<int>();
            if (_viewModel == null) return indices;

            // Both parent and connected branch nodes count. Each node claims its nearest waypoint
            // only if that waypoint is within 20mm. Two nodes can claim the same index, so the set
            // may be smaller than the number of nodes. A wire with no waypoints yields an empty
            // set.
            foreach (var branch in _viewModel.BranchNodes.Where(b => b.ParentWireId == wire.Id || b.ConnectedBranches.Contains(wire.Id)))
            {
                double bestDist = double.MaxValue;
                int bestIdx = -1;
                for (int i = 0; i < wire.Waypoints.Count; i++)
                {
                    var dist = branch.Position.DistanceTo(wire.Waypoints[i]);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIdx = i;
                    }
                }

                if (bestIdx >= 0 && bestDist < 20)
                    indices.Add(bestIdx);
            }

            return indices;
        }

        /// <summary>
        /// Snaps the wire's branch nodes to their nearest waypoints and carries
        /// connected waypoints along when a node moved.
        /// </summary>
        private void SyncBranchNodePositionsToWaypoints(FormboardWire wire)
        {
            if (_viewModel == null) return;

            // Only nodes whose parent is this wire are snapped. They snap to the nearest waypoint
            // at any distance, unlike the 20mm limit used for anchor lookup.
            foreach (var branch in _viewModel.BranchNodes.Where(b => b.ParentWireId == wire.Id).ToList())
            {
                var oldPos = branch.Position;
                double bestDist = double.MaxValue;
                int bestIdx = -1;
                for (int i = 0; i < wire.Waypoints.Count; i++)
                {
                    var dist = branch.Position.DistanceTo(wire.Waypoints[i]);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIdx = i;
                    }
                }

                if (bestIdx >= 0)
                    branch.Position = wire.Waypoints[bestIdx];

                var dx = branch.Position.X - oldPos.X;
                var dy = branch.Position.Y - oldPos.Y;
                // If the node moved less than 0.1 on both axes, nothing else is carried along.
                if (Math.Abs(dx) < 0.1 && Math.Abs(dy) < 0.1)
                    continue;

                // Carry connected branch wires' waypoints along with the node
                foreach (var connectedWireId in branch.ConnectedBranches)
                {
                    var connectedWire = _viewModel.GetWireById(connectedWireId);
                    if (connectedWire == null) continue;
                    for (int i = 0; i < connectedWire.Waypoints.Count; i++)
                    {
                        if (connectedWire.Waypoints[i].DistanceTo(oldPos) < 50)
                            connectedWire.Waypoints[i] = branch.Position;
                    }
                }

                // Any other wire with a waypoint at the old node position follows too
                foreach (var other in _viewModel.Wires)
                {
                    if (other.Id == wire.Id) continue;
                    for (int i = 0; i < other.Waypoints.Count; i++)
                    {
                        // Wires outside the connected set follow only when a waypoint sits within
                        // 5mm of the old node position. Connected wires use 50mm above.
                        if (other.Waypoints[i].DistanceTo(oldPos) < 5)
                            other.Waypoints[i] = branch.Position;
                    }
                }
            }
        }

        private void ShowSetWireAngleDialog(FormboardWire wire)
        {
            // The angle and length are measured from the wire's start to its end. The length is kept, so
            // start (0,0) to end (100,0) at a new angle of 90 gives an end of about (0,100).
            if (!((wire.StartLooseEnd?.Position ?? wire.StartSplice?.Position ?? wire.StartNode?.Position) is Point2D startPos) ||
                !((wire.EndLooseEnd?.Position ?? wire.EndSplice?.Position ?? wire.EndNode?.Position) is Point2D endPos))
                return;

            double currentDeltaX = endPos.X - startPos.X;
            double currentDeltaY = endPos.Y - startPos.Y;
            double currentAngle = Math.Atan2(currentDeltaY, currentDeltaX) * 180 / Math.PI;
            double length = Math.Sqrt(currentDeltaX * currentDeltaX + currentDeltaY * currentDeltaY);

            var inputWindow = new Window
            {
                Title = "Set Wire Angle",
                Width = 300,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(15) };

            panel.Children.Add(new CanvasText { Text = $"Current angle: {currentAngle:F1}°", Margin = new Thickness(0, 0, 0, 8) });

            var angleBox = new TextBox { Text = currentAngle.ToString("F1"), Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(new CanvasText { Text = "New angle (degrees):", Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(angleBox);

            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var cancelBtn = new Button { Content = "Cancel", Width = 75, Margin = new Thickness(0, 0, 8, 0) };
            var okBtn = new Button { Content = "OK", Width = 75, IsDefault = true };

            cancelBtn.Click += (s, e) => { inputWindow.DialogResult = false; };
            okBtn.Click += (s, e) =>
            {
                // Parsing uses the current culture. On invalid input the dialog stays open.
                if (double.TryParse(angleBox.Text, out double newAngle))
                {
                    // Calculate new end position
                    var newAngleRad = newAngle * Math.PI / 180;
                    var newEndX = startPos.X + length * Math.Cos(newAngleRad);
                    var newEndY = startPos.Y + length * Math.Sin(newAngleRad);

                    SetWireEndPosition(wire, new Point2D(newEndX, newEndY));

                    // Preserve branch node waypoints, remove only non-branch waypoints
                    var branchNodeWaypointIndices = GetBranchNodeWaypointIndices(wire);
                    // Without any branch anchors, every waypoint is dropped and the wire becomes
                    // one straight segment.
                    if (branchNodeWaypointIndices.Count > 0)
                    {
                        // Branch node waypoints exist - remove only non-branch waypoints
                        for (int i = wire.Waypoints.Count - 1; i >= 0; i--)
                        {
                            if (!branchNodeWaypointIndices.Contains(i))
                            {
                                wire.Waypoints.RemoveAt(i);
                            }
                        }
                    }
                    else
                    {
                        wire.Waypoints.Clear();
                    }

                    inputWindow.DialogResult = true;
                }
                else
                {
                    ThemedMessageBox.Show("Please enter a valid number.", "Invalid Input", MessageBoxButton.OK, Window.GetWindow(this));
                }
            };

            buttonPanel.Children.Add(cancelBtn);
            buttonPanel.Children.Add(okBtn);
            panel.Children.Add(buttonPanel);

            inputWindow.Content = panel;

            // Syncing and refreshing happen only after OK. This path registers no undo entry and
            // does not set HasUnsavedChanges.
            if (inputWindow.ShowDialog() == true)
            {
                // Sync branch node positions to their waypoints after angle change
                SyncBranchNodePositionsToWaypoints(wire);
                RefreshCanvas();
            }
        }

        // ─── Undo helpers for merged-wire drags ─────────────

        /// <summary>Snapshot of a wire before a routing change, for undo diffing.</summary>
        private static string SnapshotWire(FormboardWire wire)
            => JsonSerializer.Serialize(wire);

        /// <summary>Snapshot every wire in a set, keyed by id, to compare after a drag.</summary>
        private static Dictionary<Guid, (FormboardWire Wire, string Json)> SnapshotWires(IEnumerable<FormboardWire> wires)
        {
            // If two wires share an id, the later one replaces the earlier one.
            var map = new Dictionary<Guid, (FormboardWire, string)>();
            foreach (var w in wires) map[w.Id] = (w, SnapshotWire(w));
            return map;
        }

        /// <summary>The concrete wires that make up a (collapsed or single) merged segment.</summary>
        private IEnumerable<FormboardWire> WiresOf(MergedWireSegment segment)
            => _viewModel?.Wires.Where(w => segment.WireIds.Contains(w.Id)) ?? Enumerable.Empty<FormboardWire>();

        /// <summary>
        /// Registers one undo batch containing an entry for every wire whose serialized
        /// state changed since <paramref name="before"/>, plus any extra actions (e.g. a
        /// wire points-tag move).
        /// </summary>
        private void CommitWireRoutingUndo(
            Dictionary<Guid, (FormboardWire Wire, string Json)> before,
            string description,
            IEnumerable<UndoAction> additionalActions = null)
        {
            if (_viewModel == null) return;

            var batch = _viewModel.UndoManager.BeginBatch();
            foreach (var entry in before.Values)
            {
                var wire = entry.Wire;
                var oldJson = entry.Json;
                var newJson = SnapshotWire(wire);
                // Unchanged wires are detected by comparing serialized strings, so the snapshots
                // must come from the same serializer settings.
                if (newJson == oldJson) continue; // unchanged — nothing to undo

                batch.Add(new UndoAction
                {
                    Type = UndoActionType.ModifyWire,
                    Description = description,
                    Snapshot = new UndoSnapshot
                    {
                        ElementId = wire.Id,
                        OldState = oldJson,
                        NewState = newJson
                    }
                });
            }

            if (additionalActions != null)
            {
                foreach (var extra in additionalActions)
                    batch.Add(extra);
            }

            // The batch is committed even when nothing changed and no extra actions were added.
            batch.Commit(description);
            _viewModel.HasUnsavedChanges = true;
        }

        /// <summary>
        /// True when the wire has editable shaping points — a waypoint that is not a
        /// structural branch node (endpoint splices / branch nodes are not shaping).
        /// </summary>
        private bool HasShapingWaypoints(FormboardWire wire)
        {
            var branchIdx = GetBranchNodeWaypointIndices(wire);
            // This compares counts only. For example, 3 waypoints with anchors {0,2} returns true.
            return wire.Waypoints.Count > branchIdx.Count;
        }

        /// <summary>
        /// Inserts a waypoint into <paramref name="wire"/> at waypoint index
        /// <paramref name="index"/>, shifting every per-wire shaping collection that is
        /// keyed by index so their associations are preserved.
        /// Keys &gt; index shift up by one; key == index stays put.
        /// </summary>
        private static void InsertWaypointAt(FormboardWire wire, int index, Point2D point)
        {
            wire.Waypoints.Insert(index, point);

            // SegmentSplines keyed by INDEX (value true => spline)
            if (wire.SegmentSplines.Count > 0)
            {
                var shifted = new Dictionary<int, bool>();
                foreach (var kv in wire.SegmentSplines)
                {
                    // Inserting at waypoint index i splits segment i into i and i+1. Both halves
                    // keep the old spline flag, and higher keys move up by one. For example,
                    // {2:true, 3:false} inserted at 2 becomes {2:true, 3:true, 4:false}.
                    if (kv.Key > index) shifted[kv.Key + 1] = kv.Value;
                    else if (kv.Key == index)
                    {
                        shifted[index] = kv.Value;       // original segment keeps same key
                        shifted[index + 1] = kv.Value;  // new segment inherits state
                    }
                    else shifted[kv.Key] = kv.Value;
                }
                wire.SegmentSplines = shifted;
            }

            // SegmentLengthConstraints keyed by INDEX
            ShiftDictionaryIndices(wire.SegmentLengthConstraints, index);
            // SegmentAngleConstraints keyed by INDEX
            ShiftDictionaryIndices(wire.SegmentAngleConstraints, index);
        }

        /// <summary>
        /// Propagates a newly added waypoint to every other wire in the same merge group
        /// at the proximity-matched segment position on that wire's own Waypoints[] list.
        /// </summary>
        private void SyncAddWaypointToMergeGroup(FormboardWire sourceWire, Point2D point)
        {
            var mergedWires = GetMergedWireGroup(sourceWire);
            foreach (var otherWire in mergedWires)
            {
                if (otherWire.Id == sourceWire.Id) continue;

                // Skip wires that already have a waypoint near the clicked position
                if (otherWire.Waypoints.Any(wp => wp.DistanceTo(point) < 2.0)) continue;

                var otherCorners = otherWire.GetAllPoints();
                for (int i = 0; i < otherCorners.Count - 1; i++)
                {
                    var dist = DistanceFromPointToSegment(point, otherCorners[i], otherCorners[i + 1]);
                    if (dist < 2.0)
                    {
                        // Segment i of GetAllPoints is split by inserting at waypoint index i.
                        // Only the first segment within 2mm receives the point.
                        InsertWaypointAt(otherWire, i, point);
                        break;
                    }
                }
            }
        }

        private void AddWireWaypoint(FormboardWire wire, Point? clickPos = null)
        {
            var allPoints = wire.GetAllPoints();

            int insertIndex;
            if (clickPos.HasValue)
            {
                // The click is first matched against the drawn path, which can differ from the
                // model points. The projected point is then matched to the nearest model segment
                // to choose insertIndex.
                var visualPath = GetWireVisualPath(wire);
                var clicked = new Point2D(clickPos.Value.X, clickPos.Value.Y);

                int visualSegIndex = 0;
                double bestDist = double.MaxValue;
                for (int i = 0; i < visualPath.Count - 1; i++)
                {
                    double dist = DistanceFromPointToSegment(clicked, visualPath[i], visualPath[i + 1]);
                    if (dist < bestDist) { bestDist = dist; visualSegIndex = i; }
                }
                var projected = ProjectPointOntoSegment(clicked, visualPath[visualSegIndex], visualPath[visualSegIndex + 1]);

                insertIndex = 0;
                double bestDist2 = double.MaxValue;
                for (int i = 0; i < allPoints.Count - 1; i++)
                {
                    var dist = DistanceFromPointToSegment(projected, allPoints[i], allPoints[i + 1]);
                    if (dist < bestDist2) { bestDist2 = dist; insertIndex = i; }
                }
            }
            else
            {
                // Without a click position, the longest segment is split. A tie keeps the earliest
                // segment.
                insertIndex = 0;
                double bestDist = 0;
                for (int i = 0; i < allPoints.Count - 1; i++)
                {
                    var segLen = allPoints[i].DistanceTo(allPoints[i + 1]);
                    if (segLen > bestDist) { bestDist = segLen; insertIndex = i; }
                }
            }

            var p1 = allPoints[insertIndex];
            var p2 = allPoints[insertIndex + 1];

            Point2D newPoint;
            // The new point follows the curve when the whole wire is a spline or only this segment
            // is flagged.
            bool spline = wire.IsSpline || (wire.SegmentSplines.TryGetValue(insertIndex, out var si) && si);
            // With only two points there are no neighbours to shape a curve, so the midpoint is
            // used.
            if (spline && allPoints.Count > 2)
            {
                var p0 = insertIndex > 0 ? allPoints[insertIndex - 1] : allPoints[insertIndex];
                var p3 = insertIndex < allPoints.Count - 2 ? allPoints[insertIndex + 2] : allPoints[insertIndex + 1];
                const double tc = 0.5;
                const double tc2 = tc * tc;
                const double tc3 = tc2 * tc;
                // This is a Catmull-Rom point at t = 0.5, which reduces to (-p0 + 9p1 + 9p2 - p3)
                // / 16. Evenly spaced points on one line, at 0, 10, 20 and 30, give 15, the plain
                // midpoint. At the wire's ends, p0 or p3 repeats the neighbouring point.
                var x = 0.5 * (2 * p1.X + (-p0.X + p2.X) * tc + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * tc2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * tc3);
                var y = 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * tc + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * tc2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * tc3);
                newPoint = new Point2D(x, y);
            }
            else
            {
                newPoint = new Point2D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
            }

            InsertWaypointAt(wire, insertIndex, newPoint);
            // The source wire is updated first. Merged wires then get the same point only where
            // one of their segments passes within 2mm of it.
            SyncAddWaypointToMergeGroup(wire, newPoint);
        }

        /// <summary>
        /// Keys at or below insertedAt stay. Higher keys move by amount, so {1, 3} inserted at 1
        /// becomes {1, 4}.
        /// </summary>
        private static void ShiftDictionaryIndices(Dictionary<int, double> dict, int insertedAt, int amount = 1)
        {
            if (dict.Count == 0) return;
            var updated = new Dictionary<int, double>();
            foreach (var kv in dict)
            {
                if (kv.Key > insertedAt) updated[kv.Key + amount] = kv.Value;
                else updated[kv.Key] = kv.Value;
            }
            dict.Clear();
            foreach (var kv in updated) dict[kv.Key] = kv.Value;
        }

        private static void ShiftSegmentLabelOffsets(Dictionary<int, Size2D> dict, int insertedAt, int amount = 1)
        {
            if (dict.Count == 0) return;
            var updated = new Dictionary<int, Size2D>();
            foreach (var kv in dict)
            {
                if (kv.Key > insertedAt) updated[kv.Key + amount] = kv.Value;
                else updated[kv.Key] = kv.Value;
            }
            dict.Clear();
            foreach (var kv in updated) dict[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Catmull-Rom neighbours are converted to cubic Bézier control points by adding one sixth
        /// of each neighbour difference. The curve is then evaluated at t, from p1 at 0 to p2 at 1.
        /// </summary>
        private static Point2D CatmullRomSamplePoint(Point2D p0, Point2D p1, Point2D p2, Point2D p3, double t)
        {
            double cp1x = p1.X + (p2.X - p0.X) / 6.0;
            double cp1y = p1.Y + (p2.Y - p0.Y) / 6.0;
            double cp2x = p2.X - (p3.X - p1.X) / 6.0;
            double cp2y = p2.Y - (p3.Y - p1.Y) / 6.0;

            double mt = 1 - t;
            double x = mt * mt * mt * p1.X + 3 * mt * mt * t * cp1x + 3 * mt * t * t * cp2x + t * t * t * p2.X;
            double y = mt * mt * mt * p1.Y + 3 * mt * mt * t * cp1y + 3 * mt * t * t * cp2y + t * t * t * p2.Y;
            return new Point2D(x, y);
        }

        private void RemoveNearestWaypoint(FormboardWire wire, Point? clickPos)
        {
            // Without waypoints or a click position there is nothing to remove.
            if (wire.Waypoints.Count == 0 || !clickPos.HasValue)
                return;

            var clickPoS = new Point2D(clickPos.Value.X, clickPos.Value.Y);

            // Get set of branch node waypoint indices — skip these during removal
            var branchNodeWaypointIndices = GetBranchNodeWaypointIndices(wire);

            int nearestIndex = -1;
            double minDistance = double.MaxValue;

            // Find the nearest non-branch-node waypoint to the clicked point
            for (int i = 0; i < wire.Waypoints.Count; i++)
            {
                // Skip waypoints that are branch node anchor points
                if (branchNodeWaypointIndices.Contains(i))
                    continue;

                var distance = clickPoS.DistanceTo(wire.Waypoints[i]);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearestIndex = i;
                }
            }

            // Only remove if we found a non-branch-node waypoint
            if (nearestIndex < 0)
                return;

            // The position is read before removal so merged wires can find their matching
            // waypoint.
            var removedPos = wire.Waypoints[nearestIndex];
            RemoveWaypointAtIndex(wire, nearestIndex);
            SyncRemoveWaypointFromMergeGroup(wire, removedPos);
            if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        }

        /// <summary>
        /// Removes the waypoint at the specified index, shifting dictionary keys appropriately.
        /// </summary>
        /// <param name="wire">The wire to modify</param>
        /// <param name="idx">Waypoint index to remove</param>
        private void RemoveWaypointAtIndex(FormboardWire wire, int idx)
        {
            wire.Waypoints.RemoveAt(idx);

            // Adjust segment spline keys accounting for shifted waypoint indices
            if (wire.SegmentSplines.Count > 0)
            {
                var updated = new Dictionary<int, bool>();
                foreach (var kvp in wire.SegmentSplines)
                {
                    // Removing waypoint idx joins segments idx and idx+1 into segment idx, which
                    // stays a spline if either part was. For example, {2:true, 3:false, 5:true}
                    // with idx 2 becomes {2:true, 4:true}.
                    if (kvp.Key == idx || kvp.Key == idx + 1)
                    {
                        // Merge spline states from removed segments
                        updated[idx] = updated.GetValueOrDefault(idx) || kvp.Value;
                    }
                    else if (kvp.Key > idx + 1)
                    {
                        // Shift down all indices after the removed waypoint
                        updated[kvp.Key - 1] = kvp.Value;
                    }
                    else
                    {
                        // Keep indices before the removed waypoint
                        updated[kvp.Key] = kvp.Value;
                    }
                }
                wire.SegmentSplines = updated;
            }

            // Adjust length and angle constraint keys accounting for shifted waypoint indices
            UnshiftDictionaryIndices(wire.SegmentLengthConstraints, idx);
            UnshiftDictionaryIndices(wire.SegmentAngleConstraints, idx);
        }

        /// <summary>
        /// Removes the waypoint at removedPos from all other wires in the same merge group.
        /// Called after removing a waypoint from a standalone wire so branches don't spider.
        /// </summary>
        private void SyncRemoveWaypointFromMergeGroup(FormboardWire sourceWire, Point2D removedPos)
        {
            if (_viewModel == null) return;
            var mergedWires = GetMergedWireGroup(sourceWire);
            foreach (var other in mergedWires)
            {
                if (other.Id == sourceWire.Id) continue;
                for (int i = 0; i < other.Waypoints.Count; i++)
                {
                    // The match is a 5mm box on each axis rather than a Euclidean distance.
                    if (Math.Abs(other.Waypoints[i].X - removedPos.X) >= 5.0) continue;
                    if (Math.Abs(other.Waypoints[i].Y - removedPos.Y) >= 5.0) continue;

                    // Protect branch node anchor points — removing one would detach the branch
                    if (GetBranchNodeWaypointIndices(other).Contains(i)) break;

                    // At most one waypoint is removed per wire. It is removed through the same
                    // index-shifting path, so that wire's spline and constraint keys stay aligned.
                    RemoveWaypointAtIndex(other, i);
                    break;
                }
            }
        }
    }
}
