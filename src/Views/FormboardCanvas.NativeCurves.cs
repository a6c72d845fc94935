using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using UglyToad.PdfPig;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// Pairs each control point's display index with its index on the wire's axis path.
        ///
        /// Zuken-sourced wires use their route segments in path order: each segment's first point
        /// index, then the last segment's end. If any of those indices falls outside the path,
        /// no pairs are returned.
        ///
        /// Other wires match their visual points against the path, scanning forward from the
        /// previous match for the nearest path point within a unit distance. Points with no
        /// match are skipped.
        /// </summary>
        private static List<(int Index, int PathIndex)> ControlPointPathIndices(
            FormboardWire wire, List<Point2D> path, double stubOut)
        {
            var pairs = new List<(int Index, int PathIndex)>();

            var src = wire.ZukenSource;
            if (src?.Segments is { Count: > 0 })
            {
                // Ordered by first point so the display indices follow path order, whatever order
                // the source lists its segments in.
                var segments = src.Segments.OrderBy(s => s.FirstPointIndex).ToList();
                for (int i = 0; i < segments.Count; i++)
                    pairs.Add((i, segments[i].FirstPointIndex));
                // N segments give N+1 pairs: one per segment start, plus the last segment's end as
                // the closing control point.
                pairs.Add((segments.Count, segments[^1].LastPointIndex));

                // All or nothing: one index off the path drops every pair, so callers never see a
                // partial leg list.
                return pairs.All(p => p.PathIndex >= 0 && p.PathIndex < path.Count)
                    ? pairs
                    : new List<(int Index, int PathIndex)>();
            }

            var points = wire.GetVisualPoints(stubOut);
            const double MatchThreshold = 1.0;
            // Each search starts at the previous match, not after it, so two control points can
            // share a path index. Matches never move backwards along the path.
            var lastMatch = 0;
            for (int ci = 0; ci < points.Count; ci++)
            {
                int best = -1;
                // Starting at the threshold means only path points strictly closer than one unit
                // can match. With a strict < below, ties keep the earliest index.
                double bestDist = MatchThreshold;
                for (int i = lastMatch; i < path.Count; i++)
                {
                    var d = path[i].DistanceTo(points[ci]);
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                if (best >= 0)
                {
                    pairs.Add((ci, best));
                    lastMatch = best;
                }
            }
            return pairs;
        }

        private static double ArcLength(List<Point2D> path, int from, int to)
        {
            double a = 0;
            // Sums the polyline from index from to index to. It is 0 when to <= from. For
            // (0,0),(3,4),(3,10), ArcLength(0,2) = 5 + 6 = 11.
            for (int k = from; k < to; k++) a += path[k].DistanceTo(path[k + 1]);
            return a;
        }

        /// <summary>
        /// Express a point on an axis path as (leg, fraction) - how far along its leg it sits.
        /// False when the path has no matching leg.
        /// </summary>
        private static bool LegFractionOf(FormboardWire wire, List<Point2D> path, int seg, Point2D point,
            double stubOut, out int leg, out double fraction)
        {
            leg = -1; fraction = 0;
            var indices = ControlPointPathIndices(wire, path, stubOut);
            for (int gi = 0; gi < indices.Count - 1; gi++)
            {
                int from = indices[gi].PathIndex, to = indices[gi + 1].PathIndex;
                // A leg owns path segments from..to-1. The first leg containing seg wins.
                if (seg < from || seg >= to) continue;
                var length = ArcLength(path, from, to);
                // A near-zero leg would make the fraction a division by almost nothing, so it
                // counts as no match.
                if (length < 0.01) return false;
                // This assumes point lies on segment seg. With the path above, seg 1 and point
                // (3,7) give walked = 5 + 3 = 8, so the fraction is 8/11 ≈ 0.727.
                var walked = ArcLength(path, from, seg) + path[seg].DistanceTo(point);
                leg = indices[gi].Index;
                fraction = Math.Clamp(walked / length, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The axis-path position at a leg fraction, measured along the polyline.
        /// </summary>
        private static bool PointOnLeg(FormboardWire wire, List<Point2D> path, double stubOut,
            int leg, double fraction, out int seg, out Point2D point)
        {
            seg = 0; point = default;
            if (path.Count < 2) return false;
            var indices = ControlPointPathIndices(wire, path, stubOut);
            for (int gi = 0; gi < indices.Count - 1; gi++)
            {
                // Legs are found by their display index, not their position in the list, so this
                // undoes LegFractionOf even when control points were skipped.
                if (indices[gi].Index != leg) continue;
                var from = indices[gi].PathIndex;
                var to = indices[gi + 1].PathIndex;
                var target = fraction * ArcLength(path, from, to);
                double walked = 0;
                for (int k = from; k < to; k++)
                {
                    var step = path[k].DistanceTo(path[k + 1]);
                    // On the leg's last step it stops even if rounding leaves target just past the
                    // end, so a fraction of 1 always lands on the leg end.
                    if (walked + step >= target || k == to - 1)
                    {
                        // A zero-length step gives its start point rather than dividing by zero.
                        // Example: target 8 on the path above passes step 0 (5), then t = 3/6 =
                        // 0.5 on step 1, giving (3,7).
                        var t = step > 0.0001 ? Math.Clamp((target - walked) / step, 0, 1) : 0;
                        seg = k;
                        point = new Point2D(
                            path[k].X + (path[k + 1].X - path[k].X) * t,
                            path[k].Y + (path[k + 1].Y - path[k].Y) * t);
                        return true;
                    }
                    walked += step;
                }
                // A leg whose from equals to has no steps, so no point can be placed on it.
                return false;
            }
            return false;
        }

        public void RefreshMeasurementSettings()
        {
            if (_viewModel == null) return;
            _viewModel.LengthUnit = _viewModel.Data.LengthUnit;
            _viewModel.HasUnsavedChanges = true;
            UpdateSheetBorder();
            ReloadVisibilityFromData();
            RefreshCanvas();
        }

        /// <summary>
        /// The wires whose ZUKEN segments the curve control would edit for this merged piece -
        /// every wire whose source segment spans exactly this piece.
        /// </summary>
        private IEnumerable<(FormboardWire Wire, ZukenRouteSegment Span)> NativeSpansOf(MergedWireSegment segment)
        {
            foreach (var (wireId, start) in segment.SegmentIndices)
            {
                // Wires without a Zuken source have no spans to edit and are skipped.
                if (_viewModel!.Wires.FirstOrDefault(w => w.Id == wireId)?.ZukenSource is not { } zs) continue;
                // A span only counts if it starts and ends exactly at this merged piece's
                // endpoints. A span covering more or less of the wire is not edited.
                var span = zs.Segments.FirstOrDefault(s => s.FirstPointIndex == start
                    && segment.EndPointIndex(wireId) == s.LastPointIndex);
                if (span != null) yield return (_viewModel!.Wires.First(w => w.Id == wireId), span);
            }
        }

        /// <summary>
        /// Straighten/Curve acting directly on NDC segments: the Zuken source route is the
        /// editable artifact.
        /// </summary>
        private void ConvertNativeSegment(MergedWireSegment segment, bool curved)
        {
            // Curving an already-curved piece is a no-op, so its existing control point is kept
            // and not reset to the guess below.
            if (curved && NativeRouteEditing.IsCurved(segment.SourcePath)) return;
            var start = segment.Start; var end = segment.End;
            // Initial guess: a perpendicular 30%-of-span offset from the midpoint. All segments
            // of one merged piece move together, so they share one control.
            var control = new Point2D((start.X + end.X) / 2 - (end.Y - start.Y) * 0.3,
                (start.Y + end.Y) / 2 + (end.X - start.X) * 0.3);
            // ToList resolves every span before the first SetShape call runs.
            foreach (var (wire, span) in NativeSpansOf(segment).ToList())
                NativeRouteEditing.SetShape(wire, span, curved, control);
            FollowBundleLabels(null);
            _viewModel!.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        // --- Native (NDC) wire editing: span-control drag handles ---
        private void DrawNativeCurveControls(FormboardWire wire)
        {
            // Each curved NDC piece gets its own control-point handle - the same spline-control
            // vocabulary as drawn wires.
            foreach (var span in wire.ZukenSource!.Segments)
            {
                // Only spans with a control point get a handle, so straight spans show none.
                if (span.CurveControlPoint is not { } cp) continue;
                var handle = new Border
                {
                    Width = 10, Height = 10,
                    Background = Brushes.White,
                    BorderBrush = FormboardTheme.SelectionStroke, BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(2),
                    Cursor = Cursors.SizeAll,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform { Angle = 45 },
                    Tag = new SplineControlPointTag { Wire = wire, WaypointIndex = -1, NativeSpan = span },
                    ToolTip = "Drag to reshape this segment"
                };
                // The -5 offsets centre the 10×10 handle on the control point. The 45° rotation
                // about its centre draws it as a diamond.
                Canvas.SetLeft(handle, cp.X - 5);
                Canvas.SetTop(handle, cp.Y - 5);
                DimensionsLayer.Children.Add(handle);
            }
        }

        /// <summary>
        /// After a reshape, drops the segment and leg length constraints of every wire whose
        /// waypoints actually moved, so stale lengths don't fight the new route. Wires that
        /// preserve their measured route lengths are left alone. Compared structurally against
        /// the snapshot taken before the edit.
        /// </summary>
        private void ClearLengthsSetOnMovedRoutes(FormboardData before)
        {
            if (_viewModel == null) return;
            var pre = before.Wires.ToDictionary(w => w.Id);
            foreach (var wire in _viewModel.Wires)
            {
                if (wire.PreserveMeasuredRouteLengths) continue; // straightening, not an edited route
                // Waypoint comparisons are by index, so wires that are new or changed waypoint
                // count are skipped.
                if (!pre.TryGetValue(wire.Id, out var before2)
                    || before2.Waypoints.Count != wire.Waypoints.Count) continue;
                if (wire.SegmentLengthConstraints.Count == 0 && wire.LegLengthConstraints.Count == 0) continue;
                var moved = new HashSet<int>();
                for (int w = 0; w < wire.Waypoints.Count; w++)
                    if (before2.Waypoints[w].DistanceTo(wire.Waypoints[w]) > 0.01) { moved.Add(w); moved.Add(w + 1); }
                if (moved.Count == 0) continue;
                foreach (var old in moved) wire.SegmentLengthConstraints.Remove(old);
                var legs = GetWireLegs(wire, wire.GetAllPoints());
                // A leg constraint is removed if any marked segment falls in that leg's
                // [StartSegment, EndSegment).
                for (int leg = 0; leg < legs.Count; leg++)
                    if (moved.Any(s => s >= legs[leg].StartSegment && s < legs[leg].EndSegment))
                        wire.LegLengthConstraints.Remove(leg);
            }
        }

        private void BeginNativeCurveDrag(object? data)
        {
            // A plain waypoint drag snapshots the sheet at drag start; a native span drag
            // snapshots only its target wires.
            _nativeCurveDragBefore = null;
            // Only a plain waypoint handle, one with no NativeSpan, takes a whole-sheet snapshot.
            // Every other drag gets null here.
            _waypointDragBefore = data is SplineControlPointTag { NativeSpan: null } ? _viewModel?.CopyForSheetEdit() : null;
            _nativeCurveDragTargets.Clear();
            if (data is not SplineControlPointTag { NativeSpan: { } span } tag) return;
            // Grab ANY piece of a merged native bundle and reshape the whole piece, matching
            // vector curve-control semantics.
            var match = _currentMergedSegments?.FirstOrDefault(s => s.SegmentIndices.TryGetValue(tag.Wire.Id, out var start)
                && start == span.FirstPointIndex
                && s.EndPointIndex(tag.Wire.Id) == span.LastPointIndex);
            // If no merged piece matches, the grabbed span is reshaped on its own.
            if (match != null) _nativeCurveDragTargets.AddRange(NativeSpansOf(match));
            else _nativeCurveDragTargets.Add((tag.Wire, span));
            // Only the touched wires are snapshotted.
            _nativeCurveDragBefore = SnapshotWires(_nativeCurveDragTargets.Select(t => t.Wire));
        }

        private void MoveNativeCurveControl(Point2D control)
        {
            // Every target gets the same control point, so a merged piece keeps one shape across
            // all its wires.
            foreach (var (wire, span) in _nativeCurveDragTargets)
                NativeRouteEditing.SetShape(wire, span, true, control);
            // Deliberately no FollowBundleLabels here: labels are re-placed once the drag ends.
            if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        }

        private void ShowNoteDialog(FormboardNote note)
        {
            if (_viewModel == null) return;
            // The dialog edits this working copy. The note's style is only written after OK.
            var look = NoteStyleDefaults.From(note);
            var dialog = new Window
            {
                Title = "Edit Note", Width = 600, Height = 360, MinWidth = 520, MinHeight = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this), ResizeMode = ResizeMode.CanResize,
                FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI")
            };
            dialog.SetResourceReference(BackgroundProperty, "SurfaceSecondary");
            var root = new DockPanel { Margin = new Thickness(16) };
            var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(actions, Dock.Bottom);
            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            var setDefault = new Button
            {
                Content = "Set as Default", Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 8, 0), ToolTip = "New notes will start with this look"
            };
            var useDefault = new Button
            {
                Content = "Use Default", Padding = new Thickness(10, 0, 10, 0),
                ToolTip = "Give this note the saved default look"
            };
            var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0), FontSize = 11 };
            status.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            var primaryActions = new StackPanel { Orientation = Orientation.Horizontal };
            primaryActions.Children.Add(ok);
            primaryActions.Children.Add(cancel);
            DockPanel.SetDock(primaryActions, Dock.Right);
            var defaultActions = new StackPanel { Orientation = Orientation.Horizontal };
            defaultActions.Children.Add(setDefault);
            defaultActions.Children.Add(useDefault);
            DockPanel.SetDock(defaultActions, Dock.Left);
            actions.Children.Add(primaryActions);
            actions.Children.Add(defaultActions);
            actions.Children.Add(status);
            root.Children.Add(actions);

            var style = new Grid
            {
                Width = 230, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top
            };
            DockPanel.SetDock(style, Dock.Right);
            style.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            style.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The read and write lambdas capture the look variable itself, so after Use Default
            // replaces it they act on the new object.
            Button colorButton(Func<string> read, Action<string> write) => NoteStyleAppearance.ColorButton(
                read, write, this, () => dialog, () => note, look);

            var backgroundButton = colorButton(() => look.BackgroundHex, v => look.BackgroundHex = v);
            var borderButton = colorButton(() => look.BorderHex, v => look.BorderHex = v);
            var textColorButton = colorButton(() => look.TextHex, v => look.TextHex = v);
            var borderStyleBox = new ComboBox();
            foreach (var choice in NoteBorderChoices) borderStyleBox.Items.Add(choice.Label);
            var borderWidthBox = IntegerCombo(new[] { 0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 6.0 });
            var fontSizeBox = IntegerCombo(new[] { 8.0, 9.0, 10.0, 11.0, 12.0, 14.0, 16.0, 18.0, 20.0, 24.0, 28.0, 36.0, 48.0 });
            Field("Background", backgroundButton);
            Field("Border color", borderButton);
            Field("Border style", borderStyleBox);
            Field("Border width", borderWidthBox);
            Field("Text color", textColorButton);
            Field("Font size", fontSizeBox);
            root.Children.Add(style);
            var textBox = new TextBox
            {
                Text = note.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8, 4, 8, 4)
            };
            root.Children.Add(textBox);
            dialog.Content = root;
            ApplyCurrentLook();
            void Field(string label, FrameworkElement control)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var name = new TextBlock
                {
                    Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12
                };
                name.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                Grid.SetColumn(control, 1);
                row.Children.Add(name);
                row.Children.Add(control);
                style.Children.Add(row);
            }
            void ApplyCurrentLook()
            {
                NoteStyleAppearance.Paint(note.Text, look, root, backgroundButton, borderButton,
                    textColorButton, borderStyleBox, borderWidthBox, fontSizeBox);
            }
            setDefault.Click += (_, _) => NoteStyleAppearance.UpdateDefault(_viewModel.Data, look, status);
            useDefault.Click += (_, _) =>
            { look = NoteStyleDefaults.Current.Clone(); ApplyCurrentLook(); status.Text = "Default look applied to this note"; };
            ok.Click += (_, _) => dialog.DialogResult = true;
            // Cancel or closing the window returns here with the note's text and style unchanged.
            if (dialog.ShowDialog() != true) return;
            var before = look.Clone();
            _viewModel.RecordSheetEdit("Edit Note", () =>
            {
                NoteStyleAppearance.CopyTo(look, note);
                // Saved text is trimmed of leading and trailing whitespace.
                note.Text = textBox.Text.Trim();
                if (!NoteStyleAppearance.Changed(before, note)) RefreshCanvas();
            });
            RefreshCanvas();
        }

        /// <summary>
        /// A paint tool with no attributes armed would paint nothing while looking enabled, so whoever
        /// activates painting gets a template first.
        /// </summary>
        public WireAttributeTemplate? PaintTemplate { get; set; }

        public void ArmPaintTool()
        {
            // Falls back from the library's first template to the built-in defaults. First()
            // throws if there are no defaults either.
            PaintTemplate ??= ConnectorLibraryService.Instance.WireAttributeTemplates.FirstOrDefault()
                              ?? WireAttributeTemplate.DefaultTemplates.First();
            _paintingWireAttributes = true;
            // Armed explicitly, so releasing V or H keeps the paint tool active. See Canvas_KeyUp.
            _painterArmedByKey = false;
            // Drops any half-finished stroke so painted legs from before arming are not carried
            // over.
            EndPaintStroke();
            SetTool("PaintAttributes");
        }

        /// <summary>
        /// Opens the wire attribute editor; when the user chooses to start painting, its template
        /// becomes the paint template and the paint tool is armed.
        /// </summary>
        public void ActivatePaintMode()
        {
            var dialog = new WireAttributeEditorDialog(PaintTemplate) { Owner = Window.GetWindow(this) };
            // Cancelling, or closing without Start Painting, leaves PaintTemplate and the current
            // tool unchanged.
            if (dialog.ShowDialog() == true && dialog.StartPainting && dialog.PaintTemplate != null)
            { PaintTemplate = dialog.PaintTemplate; ArmPaintTool(); }
        }


        /// <summary>
        /// Entering PaintAttributes via V-key/H-key from another mode must also switch
        /// _currentTool at once, or MouseMove paints nothing until the tool is re-clicked.
        /// </summary>
        private void ArmPaintWithConstraint(bool vertical)
        {
            if (_currentTool != "PaintAttributes")
            {
                // From BranchLabel the tool is switched without ArmPaintTool, so the template and
                // the wire-versus-sleeve mode stay as they were.
                if (_currentTool == "BranchLabel") SetTool("PaintAttributes");
                else ArmPaintTool();
                // Marks key-armed painting so releasing the key returns to Select.
                _painterArmedByKey = true;
            }

            var kind = _paintingWireAttributes ? "Paint " + PaintTemplate?.Name : "Paint sleeve";
            ShowToolIndicator(vertical
                ? kind + " — hold V and drag down a column of wires; release V to stop"
                : kind + " — hold H and drag across a row of wires; release H to stop");
            // While the key stays held, repeat calls keep the first anchor position, so the guide
            // does not follow the mouse.
            if (vertical && !_isVerticalConstraint)
            {
                _isVerticalConstraint = true;
                _verticalConstraintX = Mouse.GetPosition(DrawingCanvas).X;
                ShowVerticalGuide(_verticalConstraintX);
            }
            else if (!vertical && !_isHorizontalConstraint)
            {
                _isHorizontalConstraint = true;
                _horizontalConstraintY = Mouse.GetPosition(DrawingCanvas).Y;
                ShowHorizontalGuide(_horizontalConstraintY);
            }
        }

        private void ShowVerticalGuide(double canvasX)
        {
            VerticalGuide.X1 = canvasX;
            VerticalGuide.Y1 = 0;
            VerticalGuide.X2 = canvasX;
            // Height is NaN when unset, so > 0 fails and the guide falls back to a long fixed
            // line.
            VerticalGuide.Y2 = DrawingCanvas.Height > 0 ? DrawingCanvas.Height : 10000;
            VerticalGuide.Visibility = Visibility.Visible;
        }

        private void ShowHorizontalGuide(double canvasY)
        {
            HorizontalGuide.X1 = 0;
            HorizontalGuide.Y1 = canvasY;
            HorizontalGuide.X2 = DrawingCanvas.Width > 0 ? DrawingCanvas.Width : 10000;
            HorizontalGuide.Y2 = canvasY;
            HorizontalGuide.Visibility = Visibility.Visible;
        }


        private void Canvas_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.V && e.Key != Key.H) return;
            if (e.Key == Key.V) { _isVerticalConstraint = false; VerticalGuide.Visibility = Visibility.Collapsed; }
            else { _isHorizontalConstraint = false; HorizontalGuide.Visibility = Visibility.Collapsed; }
            // If both constraints are now off, return to Select (bare hold only)
            if (!_isVerticalConstraint && !_isHorizontalConstraint && _currentTool == "PaintAttributes")
            {
                // Sleeve painting, or wire painting entered by key, ends when both keys are up.
                // Painting armed with ArmPaintTool stays active.
                if (!_paintingWireAttributes || _painterArmedByKey)
                {
                    EndPaintStroke();
                    SetTool("Select");
                }
            }
        }

        private void EndPaintStroke()
        {
            _isPaintingStroke = false;
            _paintedLegs.Clear();
        }

        private (FormboardWire Wire, List<Point2D> Path, int Segment, Point2D Point)? FindClosestBundlePoint(Point2D position, double tolerance)
        {
            if (_viewModel == null) return null;

            FormboardWire? nearestWire = null;
            List<Point2D>? nearestPath = null;
            // Starting at tolerance means only paths strictly closer than tolerance can snap. Null
            // means nothing was within range.
            double minDistance = tolerance;
            int bestSegIndex = 0;
            Point2D bestSnapPoint = position;

            // Cache the merged snapshot for snap guides: during a drag, re-merging (the
            // O(wires²) redistribution) on every MouseMove stalls the UI once bundles
            // contain resized wires.
            var merged = _isDragging && _dragSnapMergedCache != null
                ? _dragSnapMergedCache : ComputeMergedSegments();
            // The cache is filled on the first call in a drag and reused for the rest of it. It is
            // not cleared here.
            if (_isDragging) _dragSnapMergedCache = merged;
            foreach (var wire in _viewModel.Wires)
            {
                List<Point2D> wirePath;
                // With no merged bundles, the wire's own visual path is used.
                if (merged.Count > 0)
                {
                    // The visual polyline the canvas renders for this wire within the merged bundles.
                    wirePath = GetMergedWireVisualPath(wire, merged, 20);
                }
                else
                    wirePath = GetWireVisualPath(wire);

                if (wirePath.Count < 2) continue;

                // Nearest point on any segment of the path.
                for (int i = 0; i < wirePath.Count - 1; i++)
                {
                    var p1 = wirePath[i];
                    var p2 = wirePath[i + 1];

                    double dx = p2.X - p1.X;
                    double dy = p2.Y - p1.Y;
                    double segLenSq = dx * dx + dy * dy;
                    // Skipping near-zero segments avoids dividing by segLenSq.
                    if (segLenSq < 0.001) continue;

                    // Projection clamped to the segment. Example: p1 (0,0), p2 (10,0) and position
                    // (4,3) give t = 0.4, snap point (4,0) and dist 3.
                    double t = Math.Clamp(((position.X - p1.X) * dx + (position.Y - p1.Y) * dy) / segLenSq, 0, 1);
                    double sx = p1.X + dx * t;
                    double sy = p1.Y + dy * t;
                    double dist = Math.Sqrt((position.X - sx) * (position.X - sx) + (position.Y - sy) * (position.Y - sy));

                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nearestWire = wire;
                        nearestPath = wirePath;
                        bestSegIndex = i;
                        bestSnapPoint = new Point2D(sx, sy);
                    }
                }
            }

            if (nearestWire != null && nearestPath != null)
                return (nearestWire, nearestPath, bestSegIndex, bestSnapPoint);

            return null;
        }

        /// <summary>
        /// Tangent direction at a path segment, normalized into [-90, 90) degrees.
        /// Branch labels rotate with a snapped wire's tangent so they read as "on the wire"
        /// along any diagonal, with no 0/180 readability flip.
        /// </summary>
        private static double WireTangentAngle(List<Point2D> path, int segIndex)
        {
            var a = path[segIndex];
            var b = path[segIndex + 1];
            // Screen Y grows downward, so a segment running straight down gives 90, which
            // normalizes to -90. Leftward (180) becomes 0.
            double angle = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            while (angle >= 90) angle -= 180;
            while (angle < -90) angle += 180;
            return angle;
        }

        /// <summary>
        /// Angle a sleeve/block should be drawn at so it sits square to the wire: a sleeve
        /// rectangle's length is its X extent, so square-to-the-wire is the tangent plus 90.
        /// </summary>
        private static double SleeveAngleForSegment(List<Point2D> path, int segIndex)
        {
            // A horizontal tangent of 0 gives 90, which normalizes to -90, so the sleeve stands
            // vertical.
            double angle = WireTangentAngle(path, segIndex) + 90;
            while (angle >= 90) angle -= 180;
            while (angle < -90) angle += 180;
            return angle;
        }
}
