/*
 * Handles editing of formboard wires on the canvas. It opens the segment or leg length dialog and
 * hit-tests the segment under the mouse. It builds context menus that add, edit or delete wire
 * coverings, and places a pending covering chosen in covering mode, with a size check first. It
 * also straightens a wire to horizontal and records undo snapshots for that change. The methods
 * share `_viewModel` and `_pendingCovering`, and after changing the model they redraw through
 * `RefreshCanvas`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>Opens the length editor dialog for the segment or its leg</summary>
        private void OpenSegmentOrLegProperties(FormboardWire wire, int segmentIndex)
        {
            // Both dialogs need the view model, so without one a double-click on a segment does
            // nothing.
            if (_viewModel == null) return;

            var allPoints = wire.GetAllPoints();
            var legs = GetWireLegs(wire, allPoints);

            // Legs cover half-open segment ranges [StartSegment, EndSegment). With legs (0,3) and
            // (3,5), segment 3 belongs to leg 1. The result is -1 when no leg contains the
            // segment.
            var legNumber = legs.FindIndex(l => segmentIndex >= l.StartSegment && segmentIndex < l.EndSegment);
            // The single-segment dialog is used when the segment lies in no leg or its leg spans
            // only one segment (EndSegment - StartSegment ≤ 1).
            if (legNumber < 0 || legs[legNumber].EndSegment - legs[legNumber].StartSegment <= 1)
            {
                var segmentDialog = new SegmentLengthEditorDialog(wire, segmentIndex, _viewModel)
                {
                    Owner = Window.GetWindow(this)
                };
                if (segmentDialog.ShowDialog() == true)
                {
                    // Accepting the segment dialog can move waypoints, so branch nodes are
                    // re-placed on them before the redraw.
                    SyncBranchNodePositionsToWaypoints(wire);
                    RefreshCanvas();
                }
                return;
            }
            var leg = legs[legNumber];
            // Produces a summary such as "J1 → Branch", naming what sits at the leg's first and
            // last point.
            var endpointSummary = $"{DescribeLegEnd(wire, allPoints, leg.StartSegment)} → {DescribeLegEnd(wire, allPoints, leg.EndSegment)}";
            var legDialog = new SegmentLengthEditorDialog(
                wire,
                legNumber,
                leg.StartSegment,
                leg.EndSegment,
                endpointSummary,
                _viewModel)
            {
                Owner = Window.GetWindow(this)
            };

            // Cancelling the leg dialog leaves the wire and its constraints unchanged.
            if (legDialog.ShowDialog() != true)
            {
                return;
            }

            // A null target means no leg length was requested, but the accepted dialog still leads
            // to a resync, the unsaved flag and a redraw below.
            if (legDialog.LegTargetLengthPoints != null)
            {
                var legLength = legDialog.LegTargetLengthPoints.Value;
                double currentLength = 0;
                // Sums the straight distances between consecutive points of the leg. For
                // StartSegment 2 and EndSegment 4 that is |p2p3| + |p3p4|, using the points read
                // before the dialog opened.
                for (int i = leg.StartSegment; i < leg.EndSegment; i++)
                {
                    currentLength += allPoints[i].DistanceTo(allPoints[i + 1]);
                }

                // Stores the target under the leg number, so the constraint is kept with the wire
                // as well as being applied now.
                wire.LegLengthConstraints[legNumber] = legLength;
                ApplyLegLengthConstraint(wire, leg, allPoints, currentLength, legLength);
            }

            SyncBranchNodePositionsToWaypoints(wire);
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        /// <summary>
        /// Index 0 or below names the start node or splice, and the last index or beyond names the
        /// end. Interior points look for a branch node within 1 unit on both axes and fall back to
        /// "Branch" when there is no match or no name.
        /// </summary>
        private string DescribeLegEnd(FormboardWire wire, List<Point2D> points, int pointIndex)
        {
            if (pointIndex <= 0)
                return wire.StartNode?.Designator ?? wire.StartSplice?.Designator ?? "Start";
            if (pointIndex >= points.Count - 1)
                return wire.EndNode?.Designator ?? wire.EndSplice?.Designator ?? "End";

            var point = points[pointIndex];
            var branch = _viewModel?.BranchNodes.FirstOrDefault(b =>
                Math.Abs(b.Position.X - point.X) < 1 && Math.Abs(b.Position.Y - point.Y) < 1);
            return !string.IsNullOrEmpty(branch?.Name) ? branch.Name : "Branch";
        }

        /// <summary>Finds the segment index closest to the mouse position</summary>
        private int FindClosestSegmentIndex(FormboardWire wire, Point mousePos)
        {
            // With fewer than two points there is no segment, and index 0 is returned.
            var points = wire.GetAllPoints();
            if (points.Count < 2) return 0;

            int closestIndex = 0;
            double closestDist = double.MaxValue;

            // A linear scan over every segment. The strict `<` keeps the earlier segment when two
            // are equally close.
            for (int i = 0; i < points.Count - 1; i++)
            {
                double dist = PointToSegmentDistance(mousePos,
                    new Point(points[i].X, points[i].Y),
                    new Point(points[i + 1].X, points[i + 1].Y));
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestIndex = i;
                }
            }

            return closestIndex;
        }

        /// <summary>Distance from a point to a line segment</summary>
        private static double PointToSegmentDistance(Point p, Point a, Point b)
        {
            // Projects p onto line ab and clamps the parameter to [0,1]. For a=(0,0), b=(10,0),
            // p=(15,3): t=1.5 clamps to 1, the projection is (10,0) and the distance is √34 ≈
            // 5.83.
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;

            // A segment whose squared length is under 0.001 is treated as the point a, which
            // avoids dividing by a near-zero length.
            if (lenSq < 0.001)
                return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));

            double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
            double projX = a.X + t * dx;
            double projY = a.Y + t * dy;

            return Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
        }

        #region Context Menu Event Handlers

        /// <summary>
        /// Unlike the wire-level menu below, this menu writes `segment.Covering` directly on the
        /// segment and does not go through the view model.
        /// </summary>
        private ContextMenu CreateSegmentContextMenu(FormboardWireSegment segment)
        {
            var menu = new ContextMenu();

            // Wire Coverings submenu
            var coveringsMenu = new MenuItem { Header = "Wire Coverings" };
            foreach (var (type, label) in new[]
            {
                (CoveringType.SplitLoom, "Add Split Loom"),
                (CoveringType.Tape, "Add Tape Wrap"),
                (CoveringType.HeatShrink, "Add Heat Shrink"),
                (CoveringType.Braided, "Add Braided Sleeving"),
                (CoveringType.PvcTubing, "Add PVC Tubing"),
                (CoveringType.Spiral, "Add Spiral Wrap"),
                (CoveringType.Fabric, "Add Fabric Sleeve")
            })
            {
                // Each menu item's handler keeps its own copy of the covering type.
                var capturedType = type; // Capture for lambda closure
                var item = new MenuItem { Header = label };
                item.Click += (s, e) =>
                {
                    // Replaces any covering already on the segment with the default for the chosen
                    // type.
                    segment.Covering = WireCovering.CreateDefault(capturedType);
                    RefreshCanvas();
                };
                coveringsMenu.Items.Add(item);
            }

            // Add separator if there's existing covering
            if (segment.Covering != null && segment.Covering.Type != CoveringType.None)
            {
                coveringsMenu.Items.Add(new Separator());

                var currentType = WireCovering.GetDisplayName(segment.Covering.Type);

                // Edit Covering — always the correct dialog for the current type
                var editItem = new MenuItem { Header = $"Edit {currentType}..." };
                editItem.Click += (s, e) =>
                {
                    var editDialog = new CoveringEditorDialog(segment.Covering) { Owner = Window.GetWindow(this) };
                    if (editDialog.ShowDialog() == true)
                    {
                        // The dialog reports deletion through `WasDeleted`. Otherwise its edited
                        // `Covering` replaces the segment's covering.
                        if (editDialog.WasDeleted)
                            segment.Covering = null;
                        else
                            segment.Covering = editDialog.Covering;
                        RefreshCanvas();
                    }
                };
                coveringsMenu.Items.Add(editItem);

                // Remove this specific covering type
                var deleteItem = new MenuItem { Header = $"Delete {currentType}" };
                deleteItem.Foreground = Brushes.Red;
                deleteItem.Click += (s, e) =>
                {
                    segment.Covering = null;
                    RefreshCanvas();
                };
                coveringsMenu.Items.Add(deleteItem);
            }

            menu.Items.Add(coveringsMenu);
            menu.Items.Add(new Separator());

            // Delete segment option
            var deleteSegItem = new MenuItem { Header = "Delete Segment" };
            deleteSegItem.Foreground = Brushes.Red;
            deleteSegItem.Click += (s, e) =>
            {
                // With no view model the delete does nothing, though the canvas is still redrawn.
                _viewModel?.DeleteSegment(segment);
                RefreshCanvas();
            };
            menu.Items.Add(deleteSegItem);

            return menu;
        }

        /// <summary>Shows the context menu for wire coverings</summary>
        private void ShowWireCoveringsMenu(FormboardWire wire, int? legIndex)
        {
            // Use theme error color
            var truncatedWireBrush = (Brush)Application.Current.FindResource("ErrorBrush");

            var menu = new ContextMenu();

            // Header - not clickable
            var header = new MenuItem
            {
                Header = "Wire Coverings",
                IsEnabled = false,
                FontWeight = FontWeights.Bold
            };
            menu.Items.Add(header);
            menu.Items.Add(new Separator());

            // Add covering options
            foreach (var (type, label) in new[]
            {
                (CoveringType.SplitLoom, "Add Split Loom"),
                (CoveringType.Tape, "Add Tape Wrap"),
                (CoveringType.HeatShrink, "Add Heat Shrink"),
                (CoveringType.Braided, "Add Braided Sleeving"),
                (CoveringType.PvcTubing, "Add PVC Tubing"),
                (CoveringType.Spiral, "Add Spiral Wrap"),
                (CoveringType.Fabric, "Add Fabric Sleeve")
            })
            {
                var capturedType = type;
                var item = new MenuItem { Header = label };
                item.Click += (s, e) =>
                {
                    // A new dialog seeded with the chosen type is prepared with the wire and leg
                    // before it is shown.
                    var dialog = new CoveringEditorDialog(capturedType) { Owner = Window.GetWindow(this) };
                    PrepareCoveringDialog(dialog, wire, legIndex);
                    if (dialog.ShowDialog() == true)
                    {
                        // The leg is set after the dialog closes, so the new covering attaches to
                        // the leg the menu was opened for, or stays null when none was given.
                        dialog.Covering.LegIndex = legIndex;
                        // Wire coverings are stored against segment index 0 of the wire;
                        // `LegIndex` is what tells legs apart.
                        _viewModel?.SetSegmentCovering(wire, 0, dialog.Covering);
                        RefreshCanvas();
                    }
                };
                menu.Items.Add(item);
            }

            // ALWAYS show existing coverings for this wire/leg so user can edit/delete them
            var allCoverings = _viewModel?.GetCoveringsForSegment(wire, 0) ?? new List<WireCovering>();
            // With a leg given, only coverings tagged with that leg are listed. Without one, every
            // covering on the wire is listed.
            var coveringsForLeg = legIndex.HasValue
                ? allCoverings.Where(c => c.LegIndex == legIndex).ToList()
                : allCoverings;

            if (coveringsForLeg.Count > 0)
            {
                menu.Items.Add(new Separator());

                foreach (var covering in coveringsForLeg)
                {
                    var capturedCovering = covering;
                    var typeName = WireCovering.GetDisplayName(covering.Type);

                    // Edit this covering — always the correct dialog for the current type
                    var editItem = new MenuItem { Header = $"Edit {typeName}..." };
                    editItem.Click += (s, e) =>
                    {
                        var dialog = new CoveringEditorDialog(capturedCovering) { Owner = Window.GetWindow(this) };
                        // An edit prepares the dialog with the covering's own leg, not with the
                        // leg the menu was opened for.
                        PrepareCoveringDialog(dialog, wire, capturedCovering.LegIndex);
                        if (dialog.ShowDialog() == true)
                        {
                            if (dialog.WasDeleted)
                                _viewModel?.RemoveSegmentCovering(wire, 0, capturedCovering.Id);
                            else
                                _viewModel?.UpdateSegmentCovering(wire, 0, dialog.Covering);
                            RefreshCanvas();
                        }
                    };
                    menu.Items.Add(editItem);

                    // Delete this covering
                    var deleteItem = new MenuItem { Header = $"Delete {typeName}" };
                    deleteItem.Foreground = truncatedWireBrush;
                    deleteItem.Click += (s, e) =>
                    {
                        _viewModel?.RemoveSegmentCovering(wire, 0, capturedCovering.Id);
                        RefreshCanvas();
                    };
                    menu.Items.Add(deleteItem);
                }

                // Option to delete all
                if (coveringsForLeg.Count > 1)
                {
                    menu.Items.Add(new Separator());
                    var deleteAllItem = new MenuItem { Header = "Remove All Coverings" };
                    deleteAllItem.Foreground = truncatedWireBrush;
                    deleteAllItem.Click += (s, e) =>
                    {
                        if (legIndex.HasValue)
                            foreach (var c in coveringsForLeg) _viewModel?.RemoveSegmentCovering(wire, 0, c.Id);
                        else
                            _viewModel?.RemoveAllCoveringsForWire(wire);
                        RefreshCanvas();
                    };
                    menu.Items.Add(deleteAllItem);
                }
            }

            // The menu is opened in code at the mouse position over the drawing canvas.
            menu.PlacementTarget = DrawingCanvas;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        #endregion

        /// <summary>Handles click when in covering mode - applies covering to clicked wire segment</summary>
        private void ApplyPendingCoveringAtPoint(Point clickPos)
        {
            // When there is no view model or no pending covering, covering mode is simply left.
            if (_viewModel == null || _pendingCovering == null)
            {
                SetTool("Select");
                return;
            }

            // Find the wire and segment to apply covering to
            var clickPoint = new Point2D(clickPos.X, clickPos.Y);
            FormboardWire? targetWire = null;
            // Only segments within 20 pixels count. The nearest segment across all wires wins, and
            // on ties the first one found is kept.
            double closestDist = 20.0; // Max distance threshold in pixels

            foreach (var wire in _viewModel.Wires)
            {
                // Hit-testing uses the drawn path, while the leg lookup below uses `GetAllPoints`
                // through `FindClosestSegmentIndex`.
                var points = GetWireVisualPath(wire);
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var dist = DistanceFromPointToSegment(clickPoint, points[i], points[i + 1]);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        targetWire = wire;
                    }
                }
            }

            if (targetWire != null)
            {
                // Find which leg was clicked (if the wire has multiple legs)
                int? legIndex = null;
                var allPoints = targetWire.GetAllPoints();
                var legs = GetWireLegs(targetWire, allPoints);
                // A leg is resolved only for wires with more than one leg. A single-leg wire gets
                // a null `LegIndex`.
                if (legs.Count > 1)
                {
                    var closestSegIdx = FindClosestSegmentIndex(targetWire, clickPos);
                    for (int li = 0; li < legs.Count; li++)
                    {
                        if (closestSegIdx >= legs[li].StartSegment && closestSegIdx < legs[li].EndSegment)
                        {
                            legIndex = li;
                            break;
                        }
                    }
                }

                // Create a copy of the pending covering with the clicked leg index
                var coveringToApply = new WireCovering
                {
                    Type = _pendingCovering.Type,
                    Pattern = _pendingCovering.Pattern,
                    Color = _pendingCovering.Color,
                    Size = _pendingCovering.Size,
                    StartOffset = _pendingCovering.StartOffset,
                    EndOffset = _pendingCovering.EndOffset,
                    Thickness = _pendingCovering.Thickness,
                    Opacity = _pendingCovering.Opacity,
                    Label = _pendingCovering.Label,
                    ShowLabel = _pendingCovering.ShowLabel,
                    PartNumber = _pendingCovering.PartNumber,
                    Material = _pendingCovering.Material,
                    LegIndex = legIndex
                };

                // Default offsets are filled in from the pixel length of the clicked leg, or of
                // the whole wire when `legIndex` is null.
                CoveringOffsetPresets.Current.ApplyDefaultsTo(
                    coveringToApply,
                    GetCoveringPathLengthPx(targetWire, legIndex));

                // Cancelling the size prompt skips placement, but the tool is still reset below.
                if (ConfirmCoveringFit(coveringToApply, targetWire, legIndex))
                {
                    _viewModel.SetSegmentCovering(targetWire, 0, coveringToApply);
                    RefreshCanvas();
                }
            }
            // Return to select tool after placing covering
            SetTool("Select");
            _pendingCovering = null;
        }

        /// <summary>
        /// Returns false only when the user cancels. A fit result of true or unknown (null) passes
        /// without any prompt. Yes with a recommended size resizes the covering in place. No, or
        /// Yes without a recommendation, keeps the size unchanged.
        /// </summary>
        private bool ConfirmCoveringFit(WireCovering covering, FormboardWire wire, int? legIndex)
        {
            // The metric flag is true only when the sheet units string is exactly "Millimeters".
            var result = CoveringFitService.Evaluate(
                covering.Type,
                covering.Size,
                GetCoveringBundleDiameterMm(wire, legIndex),
                GetSheetUnits() == "Millimeters");

            if (result.Fits != false)
            {
                return true;
            }

            var messageResult = ThemedMessageBox.Show(
                result.RecommendedSize != null
                    ? $"{result.Message}.\n\nUse {result.RecommendedSize}\" {WireCovering.GetDisplayName(covering.Type)} on {wire.WireId} instead?"
                    : $"{result.Message}.\n\nPlace the {covering.Size}\" covering on {wire.WireId} anyway?",
                "Covering Size",
                MessageBoxButton.YesNoCancel,
                Window.GetWindow(this));

            if (messageResult == MessageBoxResult.Cancel)
            {
                return false;
            }

            if (messageResult == MessageBoxResult.Yes && result.RecommendedSize != null)
            {
                // The label is updated only if it still matches the default label for the old
                // size, so a custom label survives the resize.
                var shouldSyncLabel = covering.Label == WireCovering.DefaultLabel(covering.Type, covering.Size);
                covering.Size = result.RecommendedSize;
                if (shouldSyncLabel)
                {
                    covering.Label = WireCovering.DefaultLabel(covering.Type, covering.Size);
                }
            }

            return true;
        }

        /// <summary>Makes a wire horizontal at its start-keyed height while preserving branch-node attachments.</summary>
        private void MakeWireHorizontal(FormboardWire wire)
        {
            // The wire is serialized before any change so the undo entry can restore it.
            var oldState = System.Text.Json.JsonSerializer.Serialize(wire);
            // Use start splice or node Y for the keeper line
            var startPt = wire.StartSplice?.Position ?? wire.StartNode?.Position ?? new Point2D(0, 0);
            var keepY = startPt.Y;
            var branchNodeWaypointIndices = GetBranchNodeWaypointIndices(wire);

            // Branch-aware path, used when the wire has branch-node waypoints and some branch node
            // names this wire as its parent.
            if (_viewModel != null && branchNodeWaypointIndices.Count > 0 &&
                _viewModel.BranchNodes.Any(b => b.ParentWireId == wire.Id && branchNodeWaypointIndices.Count > 0))
            {
                // The highest-index branch waypoint is the pin. Waypoints after it move to its Y,
                // the end moves to that Y keeping its X, and non-branch waypoints after the pin
                // are removed. Waypoints before the pin are left untouched.
                var mainPinIndex = branchNodeWaypointIndices.Max();
                var mainPin = wire.Waypoints[mainPinIndex];
                var sharedY = mainPin.Y;

                for (int i = mainPinIndex + 1; i < wire.Waypoints.Count; i++)
                {
                    wire.Waypoints[i] = new Point2D(wire.Waypoints[i].X, sharedY);
                }

                // Without an end splice or node, the pin's own X is used for the end.
                var endBefore = wire.EndSplice?.Position ?? wire.EndNode?.Position ?? mainPin;
                SetWireEndPosition(wire, new Point2D(endBefore.X, sharedY));

                // Removal runs backwards so the indices still to be checked stay valid.
                for (int i = wire.Waypoints.Count - 1; i >= 0; i--)
                {
                    if (!branchNodeWaypointIndices.Contains(i) && i > mainPinIndex)
                    {
                        wire.Waypoints.RemoveAt(i);
                    }
                }
            }
            else
            {
                // Fallback path: every waypoint and the end move to the start height, every
                // non-branch waypoint is removed, and branch nodes are then re-placed on the
                // remaining waypoints.
                for (int i = 0; i < wire.Waypoints.Count; i++)
                {
                    wire.Waypoints[i] = new Point2D(wire.Waypoints[i].X, keepY);
                }

                var endBeforeFallback = wire.EndSplice?.Position ?? wire.EndNode?.Position ?? startPt;
                SetWireEndPosition(wire, new Point2D(endBeforeFallback.X, keepY));

                for (int i = wire.Waypoints.Count - 1; i >= 0; i--)
                {
                    if (!branchNodeWaypointIndices.Contains(i))
                    {
                        wire.Waypoints.RemoveAt(i);
                    }
                }

                SyncBranchNodePositionsToWaypoints(wire);

                if (_viewModel != null)
                {
                    foreach (var branch in _viewModel.BranchNodes.Where(b => b.ParentWireId == wire.Id))
                    {
                        // Each child branch node is forced to the start height, and connected
                        // wires follow it.
                        branch.Position = new Point2D(branch.Position.X, keepY);
                        foreach (var connId in branch.ConnectedBranches)
                        {
                            var connWire = _viewModel.GetWireById(connId);
                            if (connWire != null)
                            {
                                for (int i = 0; i < connWire.Waypoints.Count; i++)
                                {
                                    // Waypoints of connected wires within 50 units of the moved
                                    // branch node snap onto its new position.
                                    if (connWire.Waypoints[i].DistanceTo(branch.Position) < 50)
                                    {
                                        connWire.Waypoints[i] = branch.Position;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Clears the spline flag and the per-segment splines, angle and length constraints and
            // label offsets, so none of them can reshape the straightened wire.
            wire.IsSpline = false;
            wire.SegmentSplines.Clear();
            wire.SegmentAngleConstraints.Clear();
            wire.SegmentLengthConstraints.Clear();
            wire.SegmentLabelOffsets.Clear();

            // Undo is recorded only when a view model exists, as before and after JSON snapshots
            // of this wire alone.
            if (_viewModel != null)
            {
                var newState = System.Text.Json.JsonSerializer.Serialize(wire);
                _viewModel.UndoManager.RegisterAction(new UndoAction
                {
                    Type = UndoActionType.ModifyWire,
                    Description = "Make wire horizontal",
                    Snapshot = new UndoSnapshot
                    {
                        ElementId = wire.Id,
                        OldState = oldState,
                        NewState = newState
                    }
                });
                _viewModel.HasUnsavedChanges = true;
            }
            RefreshCanvas();
        }
    }
}
