/*
 * Builds the right-click menu for one formboard wire, grouped under layout, waypoints,
 * constraints, appearance, coverings and edit headers, and returns it without opening it. Native
 * wires, whose ZukenSource is set, get only the items that flip a segment between curve and
 * straight. Other wires get waypoint and spline editing. Routing changes snapshot the affected
 * wires first and then commit an undo entry. Most other items change the wire or the view model
 * directly and set HasUnsavedChanges. Every handler that changes the drawing ends with
 * RefreshCanvas so the canvas shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    private ContextMenu CreateFormboardWireContextMenu(FormboardWire wire)
    {
        // Index of the wire leg under the right-click. It stays null when the wire has one leg or
        // fewer, or when the clicked segment lies in no leg's range. It is computed before the
        // coverings section and filters which coverings that section lists.
        int? clickedLegIdx;
        var menu = new ContextMenu();
        // Looked up once and shared by the delete items and the delete icon. FindResource throws
        // if the key is missing.
        var errorBrush = (Brush)Application.Current.FindResource("ErrorBrush");

        // ==================== LAYOUT ====================
        menu.Items.Add(MenuSectionHeader("LAYOUT"));

        var horizItem = new MenuItem { Header = "Make Horizontal", Icon = MenuIcon("\uE738") };
        horizItem.Click += (s, e) => { MakeWireHorizontal(wire); RefreshCanvas(); };
        menu.Items.Add(horizItem);

        var vertItem = new MenuItem { Header = "Make Vertical", Icon = MenuIcon("\uE744") };
        vertItem.Click += (s, e) => { MakeWireVertical(wire); RefreshCanvas(); };
        menu.Items.Add(vertItem);

        var angleItem = new MenuItem { Header = "Set Angle...", Icon = MenuIcon("\uE809") };
        angleItem.Click += (s, e) => { ShowSetWireAngleDialog(wire); };
        menu.Items.Add(angleItem);

        menu.Items.Add(new Separator());

        // ==================== WAYPOINTS ====================
        menu.Items.Add(MenuSectionHeader("WAYPOINTS"));

        var addWaypoint = new MenuItem { Header = "Add Waypoint", Icon = MenuIcon("\uECCD") };
        // Read while the menu is being built and captured by the handler. The waypoint goes where
        // the menu was opened, not where the pointer is when the item is chosen.
        var wpMenuPos = GetCanvasPosition();
        // The whole merged group is snapshotted before AddWireWaypoint runs, so undo can restore
        // every wire that the merge may affect.
        addWaypoint.Click += (s, e) => { var ctx = SnapshotWires(GetMergedWireGroup(wire)); AddWireWaypoint(wire, wpMenuPos); CommitWireRoutingUndo(ctx, "Add waypoint"); RefreshCanvas(); };
        // Native wires: waypoints are fixed shape points; there is no
        // dynamic waypoint editing (the router owns the shape). So the
        // add/remove/clear-waypoint commands and the spline items are not
        // offered — Curve/Straight (below) still flip a native segment's
        // arc.
        if (wire.ZukenSource == null)
            menu.Items.Add(addWaypoint);
        // Remove and clear are offered only when there is at least one waypoint, and only on
        // non-native wires.
        if (wire.ZukenSource == null && wire.Waypoints.Count > 0)
        {
            var removeWp = new MenuItem { Header = "Remove Nearest Waypoint", Icon = MenuIcon("\uE738") };
            // Captured at build time for the same reason as wpMenuPos. This path records no undo
            // snapshot.
            var removeWpPos = GetCanvasPosition();
            removeWp.Click += (s, e) => { RemoveNearestWaypoint(wire, removeWpPos); RefreshCanvas(); };
            menu.Items.Add(removeWp);

            var clearWp = new MenuItem { Header = "Clear All Waypoints", Icon = MenuIcon("\uE894") };
            clearWp.Click += (s, e) =>
            {
                // Only this wire is snapshotted, because clearing touches only its own waypoints.
                var ctx = SnapshotWires(new[] { wire });
                // Keep the turn waypoints that mark hanging-wire branch junctions.
                var branchTurns = GetBranchNodeWaypointIndices(wire);
                // Walks backwards so RemoveAt does not shift indices still to be checked. With
                // four waypoints and branch turn {1}, it removes 3, 2 and 0 and keeps the original
                // waypoint 1.
                for (int i = wire.Waypoints.Count - 1; i >= 0; i--)
                    if (!branchTurns.Contains(i)) wire.Waypoints.RemoveAt(i);
                CommitWireRoutingUndo(ctx, "Clear waypoints");
                RefreshCanvas();
            };
            menu.Items.Add(clearWp);
        }

        // && binds tighter than ||. The test reads (native and any segment curved) or (non-native
        // and the whole wire or any single segment is a spline). When it holds the menu offers
        // straight, otherwise it offers curve.
        if (wire.ZukenSource != null && NativeRouteEditing.IsCurved(wire.GetVisualPoints()) ||
            wire.ZukenSource == null && (wire.IsSpline || wire.SegmentSplines.Values.Any(v => v)))
        {
            var splineOff = new MenuItem { Header = "Convert All to Straight", Icon = MenuIcon("\uE738") };
            splineOff.Click += (s, e) =>
            {
                // The conversion applies to the whole merged group, not just the clicked wire. The
                // snapshot is taken before any wire changes.
                var group = GetMergedWireGroup(wire);
                var ctx = SnapshotWires(group);
                // For native wires the label seats are recorded before the shapes change. This
                // lets FollowBundleLabels move the labels afterwards and lets the undo entry
                // include those moves.
                if (wire.ZukenSource != null) CaptureLabelSeats(group); // bent curve: label seats

                foreach (var wr in group)
                {
                    if (wr.ZukenSource != null)
                    {
                        // Segments run from the highest FirstPointIndex down. If SetShape changes
                        // how many points follow a segment, the segments still waiting keep valid
                        // indices.
                        foreach (var h in wr.ZukenSource.Segments
                            .OrderByDescending(h => h.FirstPointIndex))
                            NativeRouteEditing.SetShape(wr, h, false);
                        continue;
                    }

                    // Clears both the whole-wire flag and every per-segment spline flag, so the
                    // test above will be false next time.
                    wr.IsSpline = false;
                    wr.SegmentSplines.Clear();

                    // Without a view model, branch node positions are unknown and no waypoints are
                    // pruned. Only the spline flags are cleared.
                    if (_viewModel != null)
                    {
                        // Remove any mid-wire control waypoints (not at connection nodes)
                        var branchPoints = _viewModel.BranchNodes
                            .Where(bn => bn.ParentWireId == wr.Id || bn.ConnectedBranches.Contains(wr.Id))
                            .Select(bn => bn.Position).ToList();
                        for (int i = wr.Waypoints.Count - 1; i >= 0; i--)
                        {
                            // A waypoint counts as sitting on a branch node when it is within 15
                            // units on both axes. With a node at (100,200), a waypoint at
                            // (110,190) is kept and one at (116,200) is removed.
                            bool isAtNode = branchPoints.Any(bp =>
                                Math.Abs(bp.X - wr.Waypoints[i].X) < 15 && Math.Abs(bp.Y - wr.Waypoints[i].Y) < 15);
                            if (!isAtNode) wr.Waypoints.RemoveAt(i);
                        }
                    }
                }
                // Moves bundle labels to follow the changed geometry. LabelFollowUndoActions then
                // lets a single undo restore both the route and the labels.
                if (wire.ZukenSource != null) FollowBundleLabels(null);
                CommitWireRoutingUndo(ctx, "Convert to straight",
                    wire.ZukenSource != null ? LabelFollowUndoActions() : null);
                RefreshCanvas();
            };
            menu.Items.Add(splineOff);
        }
        else
        {
            var splineOn = new MenuItem { Header = "Convert All to Curve", Icon = MenuIcon("\uE7EA") };
            splineOn.Click += (s, e) =>
            {
                var group = GetMergedWireGroup(wire);
                var ctx = SnapshotWires(group);
                if (wire.ZukenSource != null) CaptureLabelSeats(group); // bent curve: label seats

                foreach (var wr in group)
                {
                    if (wr.ZukenSource != null)
                    {
                        foreach (var seg in wr.ZukenSource.Segments
                            .OrderByDescending(i => i.FirstPointIndex))
                        {
                            // Points are re-read for each segment because SetShape on a later
                            // segment may have changed the list.
                            var points = wr.GetVisualPoints();
                            // Segments with an index range that does not fit the point list are
                            // skipped. With 5 points, a segment spanning 2..5 is skipped because 5
                            // >= 5.
                            if (seg.FirstPointIndex < 0 ||
                                seg.LastPointIndex <= seg.FirstPointIndex ||
                                seg.LastPointIndex >= points.Count)
                                continue;
                            // GetRange takes Last - First + 1 points, so a segment spanning 2..4
                            // gives 3 points.
                            var visible = points.GetRange(
                                seg.FirstPointIndex,
                                seg.LastPointIndex - seg.FirstPointIndex + 1);
                            // Only segments that are still straight are flipped, so segments
                            // already curved keep their shape.
                            if (!NativeRouteEditing.IsCurved(visible))
                                NativeRouteEditing.SetShape(wr, seg, true);
                        }
                        continue;
                    }

                    // A wire that is already a spline is left alone. Control points are generated
                    // only when the wire has no shaping waypoints to give the curve its form.
                    if (!wr.IsSpline)
                    {
                        wr.IsSpline = true;
                        if (!HasShapingWaypoints(wr))
                            EnsureSplineControlPoints(wr);
                    }
                }
                if (wire.ZukenSource != null) FollowBundleLabels(null);
                CommitWireRoutingUndo(ctx, "Convert to curve",
                    wire.ZukenSource != null ? LabelFollowUndoActions() : null);
                RefreshCanvas();
            };
            menu.Items.Add(splineOn);
        }

        // Control point items appear only for non-native wires that are splines as a whole. Wires
        // with only per-segment splines do not get them.
        if (wire.ZukenSource == null && wire.IsSpline)
        {
            var addCtrlPoint = new MenuItem { Header = "Add Control Point", Icon = MenuIcon("\uE710") };
            var cpMenuPos = GetCanvasPosition();
            // Marks unsaved changes only when a view model exists. This path takes no undo
            // snapshot.
            addCtrlPoint.Click += (s, e) => { AddWireWaypoint(wire, cpMenuPos); if (_viewModel != null) _viewModel.HasUnsavedChanges = true; RefreshCanvas(); };
            menu.Items.Add(addCtrlPoint);

            if (wire.Waypoints.Count > 0)
            {
                var clearCtrl = new MenuItem { Header = "Clear All Control Points", Icon = MenuIcon("\uE894") };
                // Unlike Clear All Waypoints above, this removes every waypoint, including the
                // branch-junction turns.
                clearCtrl.Click += (s, e) => { wire.Waypoints.Clear(); if (_viewModel != null) _viewModel.HasUnsavedChanges = true; RefreshCanvas(); };
                menu.Items.Add(clearCtrl);
            }
        }

        menu.Items.Add(new Separator());

        // ==================== CONSTRAINTS ====================
        menu.Items.Add(MenuSectionHeader("CONSTRAINTS"));

        var lenConstraint = new MenuItem { Header = "Set Length Constraint...", Icon = MenuIcon("\uECC6") };
        lenConstraint.Click += (s, e) =>
        {
            // A small modal dialog is built in code and owned by this control's window, so it
            // opens centred over that window.
            var dialog = new Window { Title = "Set Length Constraint", Width = 300, Height = 150, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize, Background = (Brush)Application.Current.FindResource("SurfacePrimary") };
            var panel = new StackPanel { Margin = new Thickness(16) };
            // Prefills with the existing target, or with the wire's calculated length when there
            // is no constraint.
            double currentLen = wire.LengthConstraint?.TargetLength ?? wire.CalculatedLength;
            // F1 shows one decimal, so 123.456 appears as 123.5.
            var lenText = new TextBox { Text = $"{currentLen:F1}", Padding = new Thickness(8, 4, 8, 4), Background = System.Windows.Media.Brushes.White, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x1D, 0x1F)), CaretBrush = System.Windows.Media.Brushes.Black };
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var okBtn = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            // Setting DialogResult closes the dialog, and ShowDialog returns true. Cancel is
            // IsCancel, so Cancel or Escape returns false.
            okBtn.Click += (s2, e2) => { dialog.DialogResult = true; };
            var cancelBtn = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            btnPanel.Children.Add(okBtn); btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(new CanvasText { Text = "Target length (mm):", Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(lenText); panel.Children.Add(btnPanel);
            dialog.Content = panel;
            // Text that fails to parse leaves the constraint unchanged without any message.
            // TryParse uses the current culture's decimal separator.
            if (dialog.ShowDialog() == true && double.TryParse(lenText.Text, out double len))
            {
                // Replaces the whole constraint object, with only TargetLength set.
                wire.LengthConstraint = new WireLengthConstraint { TargetLength = len };
                // The null-forgiving operator assumes a view model exists. This handler throws if
                // it does not.
                _viewModel!.HasUnsavedChanges = true; RefreshCanvas();
            }
        };
        menu.Items.Add(lenConstraint);

        if (wire.LengthConstraint != null)
        {
            var removeLen = new MenuItem { Header = "Remove Length Constraint", Icon = MenuIcon("\uE894") };
            removeLen.Click += (s, e) => { wire.LengthConstraint = null; _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
            menu.Items.Add(removeLen);
        }

        var angleConstraint = new MenuItem { Header = "Constrain Angle", Icon = MenuIcon("\uE809") };
        // Each choice is captured per item. The values 0, 90 and 45 go to the dictionary, and the
        // labels are display text only.
        foreach (var (label, angle) in new[] { ("Horizontal", 0.0), ("Vertical", 90.0), ("45°", 45.0) })
        {
            var item = new MenuItem { Header = label };
            double capturedAngle = angle;
            // Writes key 0 only, so choosing again overwrites the earlier angle rather than adding
            // one.
            item.Click += (s, e) => { wire.SegmentAngleConstraints[0] = capturedAngle; _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
            angleConstraint.Items.Add(item);
        }
        // Remove appears only when some constraint exists, and it clears every key, not just key
        // 0.
        if (wire.SegmentAngleConstraints.Count > 0)
        {
            angleConstraint.Items.Add(new Separator());
            var removeConstraint = new MenuItem { Header = "Remove Constraint" };
            removeConstraint.Click += (s, e) => { wire.SegmentAngleConstraints.Clear(); _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
            angleConstraint.Items.Add(removeConstraint);
        }
        menu.Items.Add(angleConstraint);

        menu.Items.Add(new Separator());

        // ==================== APPEARANCE ====================
        menu.Items.Add(MenuSectionHeader("APPEARANCE"));

        var wireColorMenu = new MenuItem { Header = "Wire Color", Icon = MenuIcon("\uE790") };
        const string colorMenuDefaultName = "Purple";
        // PickerNames receives the default name and the wire's current color, and it supplies the
        // order of the color items.
        foreach (var colorName in WireColorCatalog.PickerNames(
            colorMenuDefaultName, wire.Color))
        {
            // Matching ignores case. A wire with no color leaves every item unchecked.
            var colorItem = new MenuItem { Header = colorName, IsCheckable = true, IsChecked = wire.Color?.Equals(colorName, StringComparison.OrdinalIgnoreCase) ?? false };
            string capturedName = colorName;
            colorItem.Click += (s, e) => { wire.Color = capturedName; _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
            wireColorMenu.Items.Add(colorItem);
        }
        wireColorMenu.Items.Add(new Separator());
        var addColorItem = new MenuItem { Header = "Add Color…" };
        addColorItem.Click += (s, e) =>
        {
            string? newColor = WireColorPicker.PromptAddColor(Window.GetWindow(this));
            // A null result means the prompt was cancelled, and the wire keeps its color.
            if (newColor == null) return;
            wire.Color = newColor;
            _viewModel!.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        wireColorMenu.Items.Add(addColorItem);
        menu.Items.Add(wireColorMenu);

        var wireGaugeMenu = new MenuItem { Header = "Wire Gauge", Icon = MenuIcon("\uE915") };
        foreach (var gauge in new[] { "22 AWG", "20 AWG", "18 AWG", "16 AWG", "14 AWG", "12 AWG", "10 AWG" })
        {
            // The check is an exact string match. A gauge stored in another spelling leaves every
            // item unchecked, and choosing one overwrites it.
            var gaugeItem = new MenuItem { Header = gauge, IsCheckable = true, IsChecked = wire.Gauge == gauge };
            string capturedGauge = gauge;
            gaugeItem.Click += (s, e) => { wire.Gauge = capturedGauge; _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
            wireGaugeMenu.Items.Add(gaugeItem);
        }
        menu.Items.Add(wireGaugeMenu);

        // Resolves which leg the click fell on, using the same build-time position as the other
        // captured items.
        clickedLegIdx = null;
        {
            var clickedPos = GetCanvasPosition();
            var allPts = wire.GetAllPoints();
            var legs = GetWireLegs(wire, allPts);
            // With a single leg there is nothing to tell apart, so clickedLegIdx stays null and
            // the coverings apply to the whole wire.
            if (legs.Count > 1)
            {
                int clickedSegIdx = FindClosestSegmentIndex(wire, clickedPos);
                for (int li = 0; li < legs.Count; li++)
                {
                    // StartSegment is inclusive and EndSegment is exclusive. With legs [0,3) and
                    // [3,5), a click on segment 3 selects leg 1.
                    if (clickedSegIdx >= legs[li].StartSegment && clickedSegIdx < legs[li].EndSegment)
                    { clickedLegIdx = li; break; }
                }
            }
        }

        #region Covering commands

        var coveringsMenu = new MenuItem { Header = "Wire Coverings", Icon = MenuIcon("\uE81E") };

        var addItems = new (IxdeLor.Models.CoveringType type, string label)[]
        {
            (IxdeLor.Models.CoveringType.SplitLoom, "Add Split Loom"),
            (IxdeLor.Models.CoveringType.Tape, "Add Tape Wrap"),
            (IxdeLor.Models.CoveringType.HeatShrink, "Add Heat Shrink"),
            (IxdeLor.Models.CoveringType.Braided, "Add Braided Sleeving"),
            (IxdeLor.Models.CoveringType.PvcTubing, "Add PVC Tubing"),
            (IxdeLor.Models.CoveringType.Spiral, "Add Spiral Wrap"),
            (IxdeLor.Models.CoveringType.Fabric, "Add Fabric Sleeve")
        };

        // Copied once so every covering handler sees the leg resolved when the menu was built.
        var capturedLegIdx = clickedLegIdx;
        foreach (var (ctype, label) in addItems)
        {
            var item = new MenuItem { Header = label };
            var capturedType = ctype;
            item.Click += (s, e) =>
            {
                var dlg = new CoveringEditorDialog(capturedType) { Owner = Window.GetWindow(this) };
                // Sets up the dialog for this wire and leg before it is shown.
                PrepareCoveringDialog(dlg, wire, capturedLegIdx);
                if (dlg.ShowDialog() == true)
                {
                    // Stamps the leg on the new covering, or null for the whole wire. Every
                    // covering is stored against segment 0, and LegIndex tells legs apart.
                    dlg.Covering.LegIndex = capturedLegIdx;
                    _viewModel?.SetSegmentCovering(wire, 0, dlg.Covering);
                    RefreshCanvas();
                }
            };
            coveringsMenu.Items.Add(item);
        }

        // With no view model the list is empty, so no edit or delete items appear.
        var wirePruneCoverings = _viewModel?.GetCoveringsForSegment(wire, 0)
                           ?? new List<WireCovering>();
        // When a leg was resolved, only coverings stamped with that leg are listed. Otherwise
        // every covering on segment 0 is listed.
        var existingOnLeg = clickedLegIdx != null
            ? wirePruneCoverings.Where(c => c.LegIndex == clickedLegIdx).ToList()
            : wirePruneCoverings;

        if (existingOnLeg.Count > 0)
        {
            coveringsMenu.Items.Add(new Separator());
            foreach (var covering in existingOnLeg)
            {
                var capturedCovering = covering;
                var displayName = IxdeLor.Models.WireCovering.GetDisplayName(covering.Type);
                var editItem = new MenuItem { Header = $"Edit {displayName}..." };
                editItem.Click += (s, e) =>
                {
                    var dlg = new CoveringEditorDialog(capturedCovering) { Owner = Window.GetWindow(this) };
                    PrepareCoveringDialog(dlg, wire, capturedCovering.LegIndex);
                    if (dlg.ShowDialog() == true)
                    {
                        // Deleting from inside the editor removes the original covering by Id.
                        // Otherwise the edited copy replaces it.
                        if (dlg.WasDeleted)
                            _viewModel?.RemoveSegmentCovering(wire, 0, capturedCovering.Id);
                        else
                            _viewModel?.UpdateSegmentCovering(wire, 0, dlg.Covering);
                        RefreshCanvas();
                    }
                };
                coveringsMenu.Items.Add(editItem);

                var delItem = new MenuItem { Header = $"Delete {displayName}", Foreground = errorBrush };
                delItem.Click += (s, e) =>
                {
                    // Deletes straight away, with no confirmation and no undo snapshot.
                    _viewModel?.RemoveSegmentCovering(wire, 0, capturedCovering.Id);
                    RefreshCanvas();
                };
                coveringsMenu.Items.Add(delItem);
            }

            // This is shown only when more than one covering is listed. With a leg, it removes
            // only the coverings listed here.
            if (existingOnLeg.Count > 1)
            {
                coveringsMenu.Items.Add(new Separator());
                var removeAllItem = new MenuItem { Header = "Remove All Coverings", Foreground = errorBrush };
                removeAllItem.Click += (s, e) =>
                {
                    // With a leg, only the coverings listed for that leg are removed one by one.
                    // Without a leg, every covering on the wire goes.
                    if (capturedLegIdx != null)
                        foreach (var c in existingOnLeg) _viewModel?.RemoveSegmentCovering(wire, 0, c.Id);
                    else
                        _viewModel?.RemoveAllCoveringsForWire(wire);
                    RefreshCanvas();
                };
                coveringsMenu.Items.Add(removeAllItem);
            }
        }

        menu.Items.Add(coveringsMenu);

        #endregion

        menu.Items.Add(new Separator());

        // ==================== EDIT ====================
        menu.Items.Add(MenuSectionHeader("EDIT"));

        var reverseItem = new MenuItem { Header = "Reverse Direction", Icon = MenuIcon("\uE8AB") };
        reverseItem.Click += (s, e) =>
        {
            // Swaps each start and end field pair: node, pin, splice and splice pin. The waypoints
            // are also reversed so the path still runs from the new start to the new end.
            var tmpNode = wire.StartNode;
            wire.StartNode = wire.EndNode;
            wire.EndNode = tmpNode;
            var tmpPin = wire.StartPin;
            wire.StartPin = wire.EndPin;
            wire.EndPin = tmpPin;
            var tmpSplice = wire.StartSplice; wire.StartSplice = wire.EndSplice; wire.EndSplice = tmpSplice;
            var tmpSplicePin = wire.StartSplicePin; wire.StartSplicePin = wire.EndSplicePin; wire.EndSplicePin = tmpSplicePin;
            wire.Waypoints.Reverse();
            // Marks the change for saving only. This path records no undo snapshot.
            _viewModel!.HasUnsavedChanges = true;
            RefreshCanvas();
        };
        menu.Items.Add(reverseItem);

        var editFuncItem = new MenuItem { Header = "Edit Function...", Icon = MenuIcon("\uE8AC") };
        editFuncItem.Click += (s, e) => { ShowEditWireFunctionDialog(wire); };
        menu.Items.Add(editFuncItem);

        var editWireItem = new MenuItem { Header = "Edit Wire...", Icon = MenuIcon("\uE70F") };
        editWireItem.Click += (s, e) =>
        {
            var editDialog = new WireEditDialog(wire, _viewModel) { Owner = Window.GetWindow(this) };
            // The canvas is redrawn only when the dialog is confirmed.
            if (editDialog.ShowDialog() == true) RefreshCanvas();
        };
        menu.Items.Add(editWireItem);

        menu.Items.Add(new Separator());

        var addBranchItem = new MenuItem { Header = "Add Branch Node Here", Icon = MenuIcon("\uE710") };
        addBranchItem.Click += (s, e) =>
        {
            // The position is read when the item is clicked, not when the menu was built as the
            // waypoint items do.
            var pendingPosition = GetCanvasPosition();
            AddBranchNode(pendingPosition);
        };
        menu.Items.Add(addBranchItem);

        var addLabelHere = new MenuItem { Header = "Add Label Here", Icon = MenuIcon("\uE8AC") };
        // Like the branch node item, this reads the position at click time.
        addLabelHere.Click += (s, e) => PlaceBranchLabel(GetCanvasPosition());
        menu.Items.Add(addLabelHere);

        var segmentPropsItem = new MenuItem { Header = "Segment Properties...", Icon = MenuIcon("\uE946") };
        segmentPropsItem.Click += (s, e) =>
        {
            var clickedPos = GetCanvasPosition();
            // The nearest segment is found at click time. OpenSegmentOrLegProperties decides
            // whether to show segment or leg properties.
            int segIdx = FindClosestSegmentIndex(wire, clickedPos);
            OpenSegmentOrLegProperties(wire, segIdx);
        };
        menu.Items.Add(segmentPropsItem);

        var wirePropsItem = new MenuItem { Header = "Wire Properties...", Icon = MenuIcon("\uE90F"), FontWeight = FontWeights.SemiBold };
        wirePropsItem.Click += (s, e) => ShowWirePropertiesInfo(wire);
        menu.Items.Add(wirePropsItem);

        // Twisted-pair items are added here, after the properties items and before the delete
        // separator.
        AppendTwistedPairMenu(menu, wire);

        menu.Items.Add(new Separator());

        var deleteWire = new MenuItem { Header = "Delete Wire", Foreground = errorBrush, Icon = MenuIcon("\uE74D", errorBrush) };
        // If there is no view model, nothing is deleted and only the canvas refreshes.
        deleteWire.Click += (s, e) => { _viewModel?.DeleteWire(wire); RefreshCanvas(); };
        menu.Items.Add(deleteWire);

        return menu;
    }
}
