/*
 * Builds the formboard canvas visuals for one wire: its stroke, stripe, labels, coverings and
 * length dimension labels. It also holds the two commands that switch a single wire segment
 * between straight and curved. The drawing methods read the wire's point list, spline flags,
 * length constraints and stored label offsets. Dimension labels come either per segment or per
 * leg, where GetWireLegs splits a wire into legs at junctions. Each label gets a lazily built
 * context menu and dialogs that change the wire. Every edit sets HasUnsavedChanges and calls
 * RefreshCanvas, so the canvas is rebuilt from the changed model rather than patched in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    /// <summary>
    /// Curves one merged segment on every wire it covers, addressed by each wire's own segment
    /// index. Segments backed by a native source path are handed to ConvertNativeSegment instead.
    /// </summary>
    private void ConvertSegmentToCurve(MergedWireSegment segment)
    {
        if (_viewModel == null) return;

        // Native segments keep their own geometry, so none of the waypoint and index bookkeeping
        // below applies to them.
        if (segment.SourcePath != null)
        {
            ConvertNativeSegment(segment, curved: true);
            return;
        }

        Point2D? ctrl = null;
        // The straight-line distance between the segment ends decides whether a control point is
        // added, and it sets how far the curve bulges.
        var chordLen = Math.Sqrt(Math.Pow(segment.End.X - segment.Start.X, 2) + Math.Pow(segment.End.Y - segment.Start.Y, 2));
        // Segments no longer than 30 are only flagged as splines, with no control
        // point added.
        if (chordLen > 30)
        {
            // The control point sits at the chord midpoint, pushed along the unit normal (-dy,
            // dx)/len by 15% of the chord. For example, a chord from (0,0) to (100,0) gives the
            // normal (0,1), a bulge of 15 and a control point at (50,15).
            double midX = (segment.Start.X + segment.End.X) / 2;
            double midY = (segment.Start.Y + segment.End.Y) / 2;
            double dx = segment.End.X - segment.Start.X;
            double dy = segment.End.Y - segment.Start.Y;
            double nx = -dy / chordLen;
            double ny = dx / chordLen;
            double bulge = chordLen * 0.15;
            ctrl = new Point2D(midX + nx * bulge, midY + ny * bulge);
        }

        // Wires that can no longer be found, or that have no index recorded for this merged
        // segment, are skipped without error.
        foreach (var wireId in segment.WireIds)
        {
            var wire = _viewModel.GetWireById(wireId);
            if (wire == null) continue;
            if (!segment.SegmentIndices.TryGetValue(wireId, out var splitIdx)) continue;

            // The flag is set even when no control point is inserted, so short segments still
            // render as splines.
            wire.SegmentSplines[splitIdx] = true;

            if (ctrl.HasValue)
            {
                var c = ctrl.Value;
                // A waypoint is inserted only when splitIdx is below the last point index of the
                // wire.
                if (splitIdx < wire.GetAllPoints().Count - 1)
                {
                    // Inserting a waypoint splits segment splitIdx in two, so every per-segment
                    // dictionary keyed above splitIdx must move up by one. Otherwise flags,
                    // constraints and offsets would attach to the wrong segment.
                    wire.Waypoints.Insert(splitIdx, c);
                    
                    // Re-map all segments after the insertion
                    var newSplines = new Dictionary<int, bool>();
                    // Keys above splitIdx shift up by one and lower keys stay put. For example,
                    // {0:true, 2:true} with splitIdx 1 becomes {0:true, 3:true}, and the two lines
                    // below then add 1 and 2.
                    foreach (var kv in wire.SegmentSplines)
                    {
                        if (kv.Key > splitIdx)
                            newSplines[kv.Key + 1] = kv.Value;
                        else
                            newSplines[kv.Key] = kv.Value;
                    }
                    // Ensure the new split segments are splines
                    newSplines[splitIdx] = true;
                    // Both halves of the split segment are marked curved so that they render as
                    // one smooth bend through the new control point.
                    newSplines[splitIdx + 1] = true;
                    wire.SegmentSplines = newSplines;

                    // Length and angle constraints and label offsets above splitIdx move up one key too.
                    ShiftDictionaryIndices(wire.SegmentLengthConstraints, splitIdx);
                    ShiftDictionaryIndices(wire.SegmentAngleConstraints, splitIdx);
                    ShiftSegmentLabelOffsets(wire.SegmentLabelOffsets, splitIdx);
                }
            }
        }

        // The change is flagged unsaved and the canvas is redrawn from the model.
        if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>
    /// Straightens one merged segment on every wire it covers. Native segments are delegated to
    /// ConvertNativeSegment, as in ConvertSegmentToCurve.
    /// </summary>
    private void ConvertSegmentToStraight(MergedWireSegment segment)
    {
        if (_viewModel == null) return;

        if (segment.SourcePath != null)
        {
            ConvertNativeSegment(segment, curved: false);
            return;
        }

        foreach (var wireId in segment.WireIds)
        {
            var wire = _viewModel.GetWireById(wireId);
            if (wire == null) continue;
            if (!segment.SegmentIndices.TryGetValue(wireId, out var splitIdx)) continue;

            // Mark this specific segment as straight
            wire.SegmentSplines.Remove(splitIdx);

            // If the wire is entirely a spline, we must explicitly set every OTHER segment to true
            // so that only this segment becomes straight.
            if (wire.IsSpline)
            {
                // A whole-wire spline is turned into per-segment flags. For example, with 4 points
                // and splitIdx 1, keys 0 and 2 become true and key 1 stays absent, so only segment
                // 1 draws straight.
                wire.IsSpline = false;
                var pts = wire.GetAllPoints();
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    if (i != splitIdx) wire.SegmentSplines[i] = true;
                }
            }
        }

        if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>
    /// Draws the extras for a wire whose main stroke is drawn elsewhere. The secondary sets
    /// suppress dimensions or coverings on segments that another wire already accounts for, and
    /// drawnDimPositions is shared across wires so that overlapping labels are drawn once.
    /// </summary>
    private void DrawWireDecorations(FormboardWire wire, List<MergedWireSegment>? mergedSegments = null, HashSet<int>? secondarySegmentIndices = null, HashSet<int>? secondaryCoveringSegments = null, HashSet<string>? drawnDimPositions = null)
    {
        var points = wire.GetAllPoints();
        if (points.Count < 2) return;

        // With merged segments the stripe and labels follow the merged visual path (built with 20
        // as its third argument). The dimension labels below still measure the wire's own points.
        var visualPath = mergedSegments != null
            ? GetMergedWireVisualPath(wire, mergedSegments, 20)
            : GetWireVisualPath(wire);
        if (!string.IsNullOrEmpty(wire.StripeColor))
        {
            // The stripe is drawn only when a stripe colour is set.
            DrawWireStripe(visualPath, wire.StripeColor, SingleWireLineWidth, wire);
        }
        if (_showWireLabels && visualPath.Count >= 2 && !HarnessOnlyRender)
        {
            DrawWireLabels(wire, visualPath);
        }
        // Coverings are drawn in every mode, including harness-only rendering, before the early
        // return below.
        DrawWireCoverings(wire, secondaryCoveringSegments);

        // Native geometry must stay identical in every diagram mode.
        if (HarnessOnlyRender) return;

        if (_showDimensions)
        {
            // Per-segment labels are used only for wires that request them and have no Zuken
            // source. All other wires get leg labels.
            if (wire.ShowSegmentLengths && wire.ZukenSource == null)
            {
                DrawWireSegmentDimensionLabels(wire, points, secondarySegmentIndices, drawnDimPositions);
            }
            else
            {
                DrawWireLegDimensionLabels(wire, points, secondarySegmentIndices, drawnDimPositions);
            }
        }
    }

    /// <summary>
    /// Draws a single wire directly from its own points. Spline wires go to DrawSplineWire. Other
    /// wires become an interactive polyline that carries the wire in Tag, with mouse handlers and a
    /// lazily built context menu.
    /// </summary>
    private void DrawFormboardWire(FormboardWire wire)
    {
        var points = wire.GetAllPoints();
        if (points.Count < 2) return;

        var wireColor = ColorFromHex(GetWireColorHex(wire.Color));

        // Selection compares wire Ids, so a null view model or no selected wire means not
        // selected.
        bool isSelected              = _viewModel?.SelectedWire?.Id == wire.Id;
        bool isWorkbenchHighlighted  = IsWorkbenchWireHighlighted(wire.Id);

        // Selection highlight — wide transparent blue backing stroke (polyline wires only)
        if ((isSelected || isWorkbenchHighlighted) && !wire.IsSpline)
        {
            // This backing is added to the layer before the wire stroke, so it sits underneath it
            // as a halo. It ignores hit tests so that clicks still reach the wire.
            var sel = new Polyline
            {
                Stroke              = FormboardTheme.SelectionBrush(77),
                StrokeThickness     = 6,
                StrokeLineJoin      = PenLineJoin.Round,
                StrokeStartLineCap  = PenLineCap.Round,
                StrokeEndLineCap    = PenLineCap.Round,
                IsHitTestVisible    = false,
            };
            foreach (var p in points) sel.Points.Add(new Point(p.X, p.Y));
            SegmentsLayer.Children.Add(sel);
        }
        if (wire.IsSpline)
        {
            // Spline wires render from points derived by GetSplineRenderPoints, not from the raw
            // point list.
            var renderPts = GetSplineRenderPoints(wire, points);
            DrawSplineWire(wire, renderPts, wireColor);
            // Control-point handles appear only for the selected wire, not for a workbench
            // highlight, and never in harness-only rendering.
            if (isSelected && points.Count >= 2 && !HarnessOnlyRender) DrawSplineControlPoints(wire, points);
        }
        else
        {
            // A selected polyline is drawn one unit thicker (3 against 2).
            var thickness = isSelected ? 3.0 : 2.0;
            var polyline = new Polyline
            {
                Stroke = GetCachedColorBrush(wireColor),
                StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Tag = wire
            };

            foreach (var p in points)
                polyline.Points.Add(new Point(p.X, p.Y));

            // The handlers find the wire through the polyline's Tag, which is set above.
            polyline.MouseDown += FormboardWire_MouseDown;
            FormboardTheme.SetPreserveColors(polyline, true);
            polyline.MouseEnter += Wire_MouseEnter;
            polyline.MouseLeave += Wire_MouseLeave;
            // The context menu is built only when first needed, and the factory captures this
            // wire.
            AttachLazyContextMenu(polyline, () => CreateFormboardWireContextMenu(wire));

            SegmentsLayer.Children.Add(polyline);
        }

        if (!string.IsNullOrEmpty(wire.StripeColor))
        {
            // Unlike DrawWireDecorations, the stripe here follows the raw points, and null is
            // passed in place of the wire.
            DrawWireStripe(points, wire.StripeColor, SingleWireLineWidth, null);
        }

        if (_showWireLabels && points.Count >= 2 && !HarnessOnlyRender)
        {
            DrawWireLabels(wire, points);
        }

        DrawWireCoverings(wire, null);

        // Native geometry must stay identical in every diagram mode.
        if (HarnessOnlyRender) return;

        if (_showDimensions)
        {
            // Directly drawn wires always use per-segment dimension labels, whatever their
            // ShowSegmentLengths setting.
            DrawWireSegmentDimensionLabels(wire, points);
        }
    }

    /// <summary>
    /// Adds one clickable length label per segment, between points i and i+1. The value shown is
    /// the stored length constraint, or else the measured length converted to the document unit.
    /// </summary>
    private void DrawWireSegmentDimensionLabels(FormboardWire wire, List<Point2D> points, HashSet<int>? secondarySegmentIndices = null, HashSet<string>? drawnDimPositions = null)
    {
        if (_viewModel == null || points.Count < 2) return;
        var unit = _viewModel.Data.LengthUnit;
        var labelWirePath = LabelWirePath(wire);

        for (int i = 0; i < points.Count - 1; i++)
        {
            // Segments listed as secondary are left unlabelled, as are segments under 5 canvas
            // units long.
            if (secondarySegmentIndices != null && secondarySegmentIndices.Contains(i)) continue;

            var p1 = points[i];
            var p2 = points[i + 1];

            double rawLength;
            // Curved segments are measured along a cubic Bézier built with the usual Catmull-Rom
            // conversion. A two-point wire is always measured as a straight line, even when it is
            // flagged as a spline.
            if ((wire.IsSpline || (wire.SegmentSplines.TryGetValue(i, out bool isSplineSeg) && isSplineSeg)) && points.Count > 2)
            {
                // At the wire ends the missing neighbour is replaced by the end point itself. This
                // flattens the tangent there instead of reading outside the list.
                Point2D p0 = i > 0 ? points[i - 1] : points[i];
                Point2D p3 = i < points.Count - 2 ? points[i + 2] : points[i + 1];
                double ctrl1X = p1.X + (p2.X - p0.X) / 6.0;
                double ctrl1Y = p1.Y + (p2.Y - p0.Y) / 6.0;
                double ctrl2X = p2.X - (p3.X - p1.X) / 6.0;
                double ctrl2Y = p2.Y - (p3.Y - p1.Y) / 6.0;
                double sum = 0;
                double prevX = p1.X;
                double prevY = p1.Y;
                // The arc length is approximated by the sum of 20 chords sampled at evenly spaced
                // values of t.
                int steps = 20;
                for (int t = 1; t <= steps; t++)
                {
                    double tt = (double)t / steps;
                    double mt = 1 - tt;
                    double bx = mt * mt * mt * p1.X + 3 * mt * mt * tt * ctrl1X + 3 * mt * tt * tt * ctrl2X + tt * tt * tt * p2.X;
                    double by = mt * mt * mt * p1.Y + 3 * mt * mt * tt * ctrl1Y + 3 * mt * tt * tt * ctrl2Y + tt * tt * tt * p2.Y;
                    sum += Math.Sqrt((bx - prevX) * (bx - prevX) + (by - prevY) * (by - prevY));
                    prevX = bx;
                    prevY = by;
                }
                rawLength = sum;
            }
            else
            {
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                rawLength = Math.Sqrt(dx * dx + dy * dy);
            }

            if (rawLength < 5) continue;

            // Canvas units are read as 72 per inch. For example, a raw length of 144 shows as 2
            // in, about 0.167 ft or 5.08 cm. Any other unit falls to the ×25.4 arm, which is
            // inches to millimetres.
            double defaultLen = unit switch
            {
                LengthUnit.Inches => rawLength / 72.0,
                LengthUnit.Feet => (rawLength / 72.0) / 12.0,
                LengthUnit.Centimeters => (rawLength / 72.0) * 2.54,
                _ => (rawLength / 72.0) * 25.4
            };

            // A missing key leaves constraintLen at 0, so only a positive stored value counts as a
            // constraint. Stored constraints are in canvas units and are converted the same way.
            wire.SegmentLengthConstraints.TryGetValue(i, out var constraintLen);
            bool hasConstraint = constraintLen > 0;

            // During drag, don't show locked segment lengths — the wire stretches
            // along the drag direction while locked lengths are preserved, making
            // the display misleading. Locked lengths are only enforced when
            // dragging the whole wire (header grip), not individual nodes/splices.
            // Skip this for 'Preserve route lengths' wires (in-line splices measure
            // their legs and stay constant during parent drag)
            if (hasConstraint && !wire.PreserveMeasuredRouteLengths && _isDragging && 
                (_dragTargetData is FormboardNode || _dragTargetData is FormboardSplice || 
                 _dragTargetData is BranchNode || _dragTargetData is FormboardLooseEnd || 
                 _waypointDragBefore != null))
            {
                hasConstraint = false;
            }

            // A constrained value is shown instead of the measured one, and it is underlined below
            // to mark it.
            double displayLen = hasConstraint ? (unit switch
            {
                LengthUnit.Inches => constraintLen / 72.0,
                LengthUnit.Feet => (constraintLen / 72.0) / 12.0,
                LengthUnit.Centimeters => (constraintLen / 72.0) * 2.54,
                _ => (constraintLen / 72.0) * 25.4
            }) : defaultLen;
            var lengthText = LengthService.FormatLength(displayLen, unit, 1);

            // The label anchor comes from FormboardLabelGeometry. The default offset places the
            // label 20 units above it, and a stored per-segment offset replaces that default.
            var mid = FormboardLabelGeometry.SegmentAnchor(points, wire, i);
            var midX = mid.X;
            var midY = mid.Y;
            double offsetX = 0;
            double offsetY = -20;
            if (wire.SegmentLabelOffsets.TryGetValue(i, out var storedOffsetDim))
            {
                offsetX = storedOffsetDim.Width;
                offsetY = storedOffsetDim.Height;
            }

            if (drawnDimPositions != null)
            {
                // Deduplication keys on the rounded anchor before the offset is applied. A second
                // wire whose segment shares this anchor skips its label, and the key is recorded
                // against the wire that drew it.
                var key = $"{Math.Round(midX)},{Math.Round(midY)}";
                if (!drawnDimPositions.Add(key)) continue;
                RecordDimPosition(wire.Id, key);
            }

            // Check if this specific segment is selected to make it bold, or if parent wire is highlighted
            bool isThisSegmentSelected = IsSegmentSelected(p1, p2);
            bool isHighlighted = isThisSegmentSelected || IsWorkbenchWireHighlighted(wire.Id);

            var selBrush = FormboardTheme.SelectionStroke;
            var text = new CanvasText
            {
                Text = lengthText,
                FontSize = 10,
                FontWeight = isHighlighted ? FontWeights.Bold : FontWeights.Medium,
                Foreground = isHighlighted ? selBrush : Brushes.Black,
                TextDecorations = hasConstraint ? TextDecorations.Underline : null,
                Padding = new Thickness(6, 3, 6, 3)
            };
            // Copies of the endpoints are captured so that the restyle callback can later re-check
            // selection for this exact segment.
            var capP1 = p1;
            var capP2 = p2;
            RegisterSelectionStyledText(text, () => IsSegmentSelected(capP1, capP2) || IsWorkbenchWireHighlighted(wire.Id), FontWeights.Medium, isHighlighted);

            var border = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Child = text,
                Tag = new SegmentDimensionTag
                {
                    Wire = wire,
                    SegmentIndex = i
                },
                Cursor = Cursors.Hand
            };

            // The cache key includes the text, the constraint flag and the highlight flag, because
            // each of these changes the rendered size.
            var measured = MeasureLabel(border, $"segdim|{lengthText}|{hasConstraint}|{isHighlighted}");
            // The label is aligned against only the part of the label path between this segment's
            // endpoints.
            AlignWireLabel(border, IxdeLor.Services.MergedSegmentService.ExtractSubPath(labelWirePath, p1, p2), midX + offsetX, midY + offsetY, false);

            var labelWidth = measured.Width;
            var labelHeight = measured.Height;
            // The measured size centres the label on the anchor plus its offset.
            Canvas.SetLeft(border, midX + offsetX - labelWidth / 2);
            Canvas.SetTop(border, midY + offsetY - labelHeight / 2);

            var capWire = wire;
            var capSegIdx = i;
            // The menu is created on first opening. Each item closes over this segment's index and
            // wire.
            AttachLazyContextMenu(border, () => {
                    var segMenu = new ContextMenu();

                    if (hasConstraint)
                    {
                        // Removing the constraint deletes only this segment's entry and then
                        // redraws.
                        var removeItem = new MenuItem { Header = "Remove Length Constraint" };
                        int capturedIdx = capSegIdx;
                        removeItem.Click += (s, ev) =>
                        {
                            wire.SegmentLengthConstraints.Remove(capturedIdx);
                            _viewModel.HasUnsavedChanges = true;
                            RefreshCanvas();
                        };
                        segMenu.Items.Add(removeItem);
                    }

                    // Resetting the position drops the stored offset, so the label falls back to
                    // the default 20 units above the anchor.
                    var resetPosItem = new MenuItem { Header = "Reset Position" };
                    int captIdx = capSegIdx;
                    resetPosItem.Click += (s, ev) =>
                    {
                        wire.SegmentLabelOffsets.Remove(captIdx);
                        RefreshCanvas();
                    };
                    segMenu.Items.Add(resetPosItem);

                    segMenu.Items.Add(new Separator());

                    var segPropsItem = new MenuItem { Header = "Segment Properties..." };
                    segPropsItem.Click += (s, ev) =>
                    {
                        // After the dialog is accepted, branch nodes are moved to match the edited
                        // waypoints before the redraw.
                        var dialog = new SegmentLengthEditorDialog(capWire, capSegIdx, _viewModel) { Owner = Window.GetWindow(this) };
                        if (dialog.ShowDialog() == true)
                        {
                            SyncBranchNodePositionsToWaypoints(capWire);
                            RefreshCanvas();
                        }
                    };
                    segMenu.Items.Add(segPropsItem);

                    segMenu.Items.Add(new Separator());

                    var showLegsItem = new MenuItem { Header = "Show Leg Lengths" };
                    showLegsItem.Click += (s, ev) =>
                    {
                        // The whole wire is serialised to JSON before and after the flag change,
                        // and the two snapshots form the undo entry.
                        var oldState = System.Text.Json.JsonSerializer.Serialize(capWire);
                        capWire.ShowSegmentLengths = false;
                        var newState = System.Text.Json.JsonSerializer.Serialize(capWire);
                        
                        _viewModel!.UndoManager.RegisterAction(new IxdeLor.Services.UndoAction
                        {
                            Type = IxdeLor.Services.UndoActionType.ModifyWire,
                            Description = "Switch to leg lengths",
                            Snapshot = new IxdeLor.Services.UndoSnapshot
                            {
                                ElementId = capWire.Id,
                                OldState = oldState,
                                NewState = newState
                            }
                        });
                        _viewModel.HasUnsavedChanges = true;
                        RefreshCanvas();
                    };
                    segMenu.Items.Add(showLegsItem);

                    return segMenu;
                });

            border.MouseLeftButtonUp += (s, ev) =>
            {
                // A button release that ends a drag does not open the editor.
                if (_hasDragMoved) return;

                var dialog = new SegmentLengthEditorDialog(capWire, capSegIdx, _viewModel) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    SyncBranchNodePositionsToWaypoints(capWire);
                    RefreshCanvas();
                }
                // Marking the event handled keeps the click from reaching the canvas underneath.
                ev.Handled = true;
            };

            DimensionsLayer.Children.Add(border);
        }
    }

    /// <summary>
    /// Splits a wire into legs, each a point-index range [StartSegment, EndSegment] into points. A
    /// Zuken source's own segment list takes precedence; otherwise waypoints lying on branch nodes
    /// act as junctions.
    /// </summary>
    private List<WireLeg> GetWireLegs(FormboardWire wire, List<Point2D> points)
    {
        var legs = new List<WireLeg>();
        if (_viewModel == null || points.Count < 2) return legs;

        // Source segments are taken in order of their first point. Any segment whose range is
        // empty, reversed or outside the point list is dropped.
        if (wire.ZukenSource is { Segments.Count: > 0 } src)
        {
            foreach (var seg in src.Segments.OrderBy(s => s.FirstPointIndex))
            {
                if (seg.FirstPointIndex >= 0
                    && seg.LastPointIndex > seg.FirstPointIndex
                    && seg.LastPointIndex < points.Count)
                {
                    legs.Add(new WireLeg
                    {
                        StartSegment = seg.FirstPointIndex,
                        EndSegment = seg.LastPointIndex,
                        StartPoint = points[seg.FirstPointIndex],
                        EndPoint = points[seg.LastPointIndex]
                    });
                }
            }

            return legs;
        }

        // Each waypoint is tested against every branch node in the view model.
        var junctionSet = new HashSet<int>();
        for (int i = 0; i < wire.Waypoints.Count; i++)
        {
            foreach (var branch in _viewModel.BranchNodes)
            {
                // For Zuken wires, restrict splitting to actual F/P endpoints
                // or branch nodes physically adopting this specific wire.
                if (wire.ZukenSource != null)
                {
                    // A Zuken wire with no source segments splits only at branch nodes tied to
                    // this wire and at essentially the exact same position (within 1e-7).
                    if ((branch.ParentWireId == wire.Id || branch.ConnectedBranches.Contains(wire.Id)))
                    {
                        if (wire.Waypoints[i].DistanceTo(branch.Position) <= 0.0000001)
                        {
                            junctionSet.Add(i);
                        }
                    }
                }
                else
                {
                    // In-line (preserve route lengths) splices are logical markers attached to this wire.
                    // We must split the wire at them so each leg's length is stable and preserved,
                    // enabling total wire length recompute without reshaping airborne legs.
                    if (wire.PreserveMeasuredRouteLengths)
                    {
                        // With preserved route lengths, branch nodes unrelated to this wire are
                        // ignored.
                        if (branch.ParentWireId != wire.Id && !branch.ConnectedBranches.Contains(wire.Id))
                            continue;
                    }

                    // Other wires split at any branch node inside a 1-unit box around the
                    // waypoint. The first match is enough, so the scan stops there.
                    if (Math.Abs(wire.Waypoints[i].X - branch.Position.X) < 1 &&
                        Math.Abs(wire.Waypoints[i].Y - branch.Position.Y) < 1)
                    {
                        junctionSet.Add(i);
                        break;
                    }
                }
            }
        }

        // The code treats waypoint i as point i+1. For example, 5 points with a junction at
        // waypoint 1 give the legs [0,2] and [2,4].
        int currentStart = 0;
        for (int i = 0; i < wire.Waypoints.Count; i++)
        {
            if (junctionSet.Contains(i))
            {
                // Two junctions at the same point index produce no empty leg, because of the check
                // that follows.
                int junctionSegIdx = i + 1;
                if (junctionSegIdx > currentStart)
                {
                    legs.Add(new WireLeg
                    {
                        StartSegment = currentStart,
                        EndSegment = junctionSegIdx,
                        StartPoint = points[currentStart],
                        EndPoint = points[junctionSegIdx]
                    });
                }
                currentStart = junctionSegIdx;
            }
        }

        // The last leg runs from the final junction to the end point. With no junctions, it spans
        // the whole wire.
        int endSeg = points.Count - 1;
        if (currentStart < endSeg)
        {
            legs.Add(new WireLeg
            {
                StartSegment = currentStart,
                EndSegment = endSeg,
                StartPoint = points[currentStart],
                EndPoint = points[endSeg]
            });
        }

        return legs;
    }

    /// <summary>
    /// Adds one length label per leg from GetWireLegs. Leg lengths sum straight chords only, with
    /// no spline correction. Unlike segment labels, the editor opens only through the context menu.
    /// </summary>
    private void DrawWireLegDimensionLabels(FormboardWire wire, List<Point2D> points, HashSet<int>? secondarySegmentIndices = null, HashSet<string>? drawnDimPositions = null)
    {
        if (_viewModel == null || points.Count < 2) return;
        var unit = _viewModel.Data.LengthUnit;

        var legs = GetWireLegs(wire, points);
        var labelWirePath = LabelWirePath(wire);

        for (int i = 0; i < legs.Count; i++)
        {
            var leg = legs[i];
            // A leg is hidden only when every segment in it is secondary.
            if (secondarySegmentIndices != null)
            {
                bool allSecondary = true;
                for (int s = leg.StartSegment; s < leg.EndSegment; s++)
                {
                    if (!secondarySegmentIndices.Contains(s))
                    {
                        allSecondary = false;
                        break;
                    }
                }
                if (allSecondary) continue;
            }
            double rawLength = 0;
            for (int s = leg.StartSegment; s < leg.EndSegment; s++)
            {
                rawLength += points[s].DistanceTo(points[s + 1]);
            }

            if (rawLength < 5) continue;

            double defaultLen = unit switch
            {
                LengthUnit.Inches => rawLength / 72.0,
                LengthUnit.Feet => (rawLength / 72.0) / 12.0,
                LengthUnit.Centimeters => (rawLength / 72.0) * 2.54,
                _ => (rawLength / 72.0) * 25.4
            };

            // Leg constraints are keyed by the leg's position in the list, so they follow the
            // junctions that GetWireLegs finds.
            wire.LegLengthConstraints.TryGetValue(i, out var constraintLen);
            if (wire.PreserveMeasuredRouteLengths)
            {
                // Wires with preserved route lengths always show the measured span from
                // LengthService, underlined whenever it is positive.
                constraintLen = LengthService.MeasuredSpanLength(wire, points, leg.StartSegment, leg.EndSegment);
            }
            bool hasConstraint = constraintLen > 0;

            // While nodes, splices, branches, loose ends or waypoints are dragged, the constraint
            // is hidden. Preserve-route wires are exempt from this.
            if (hasConstraint && !wire.PreserveMeasuredRouteLengths && _isDragging &&
                (_dragTargetData is FormboardNode || _dragTargetData is FormboardSplice ||
                 _dragTargetData is BranchNode || _dragTargetData is FormboardLooseEnd ||
                 _waypointDragBefore != null))
            {
                hasConstraint = false;
            }

            double displayLen = hasConstraint ? (unit switch
            {
                LengthUnit.Inches => constraintLen / 72.0,
                LengthUnit.Feet => (constraintLen / 72.0) / 12.0,
                LengthUnit.Centimeters => (constraintLen / 72.0) * 2.54,
                _ => (constraintLen / 72.0) * 25.4
            }) : defaultLen;

            var lengthText = LengthService.FormatLength(displayLen, unit, 1);

            // The label sits halfway along the leg's length, not at its chord midpoint. For
            // example, the points (0,0), (60,0), (60,40) total 100. Half is 50, which falls in the
            // first segment at t = 50/60, giving (50,0).
            double halfRaw = rawLength / 2.0;
            double accRaw = 0;
            // The chord midpoint is kept as a fallback in case the walk below never reaches half
            // the length.
            double midX = (leg.StartPoint.X + leg.EndPoint.X) / 2.0;
            double midY = (leg.StartPoint.Y + leg.EndPoint.Y) / 2.0;

            for (int s = leg.StartSegment; s < leg.EndSegment; s++)
            {
                double segLen = points[s].DistanceTo(points[s + 1]);
                if (accRaw + segLen >= halfRaw)
                {
                    double tRaw = (halfRaw - accRaw) / segLen;
                    midX = points[s].X + (points[s + 1].X - points[s].X) * tRaw;
                    midY = points[s].Y + (points[s + 1].Y - points[s].Y) * tRaw;
                    break;
                }
                accRaw += segLen;
            }

            double offsetX = 0;
            double offsetY = -20;
            if (wire.LegLabelOffsets.TryGetValue(i, out var storedOffsetLeg))
            {
                offsetX = storedOffsetLeg.Width;
                offsetY = storedOffsetLeg.Height;
            }

            if (drawnDimPositions != null)
            {
                var key = $"{Math.Round(midX)},{Math.Round(midY)}";
                if (!drawnDimPositions.Add(key)) continue;
                RecordDimPosition(wire.Id, key);
            }

            // A leg counts as selected if any one of its segments is selected.
            bool isThisLegSelected = false;
            for (int s = leg.StartSegment; s < leg.EndSegment; s++)
            {
                if (IsSegmentSelected(points[s], points[s + 1]))
                {
                    isThisLegSelected = true;
                    break;
                }
            }

            bool isHighlighted = isThisLegSelected || IsWorkbenchWireHighlighted(wire.Id);

            var selBrush = FormboardTheme.SelectionStroke;
            var text = new CanvasText
            {
                Text = lengthText,
                FontSize = 10,
                FontWeight = isHighlighted ? FontWeights.Bold : FontWeights.Medium,
                Foreground = isHighlighted ? selBrush : Brushes.Black,
                TextDecorations = hasConstraint ? TextDecorations.Underline : null,
                Padding = new Thickness(6, 3, 6, 3)
            };
            var capLegStart = leg.StartSegment;
            var capLegEnd = leg.EndSegment;
            // The restyle callback repeats the same per-segment check, using the captured leg
            // range.
            RegisterSelectionStyledText(text, () => {
                for (int s = capLegStart; s < capLegEnd; s++)
                    if (IsSegmentSelected(points[s], points[s + 1])) return true;
                return IsWorkbenchWireHighlighted(wire.Id);
            }, FontWeights.Medium, isHighlighted);

            var captLegIdx = i;
            var captLeg = leg;
            var captWire = wire;

            // The tag carries the leg index, its range and the leg itself, so that handlers
            // elsewhere can find the leg this label belongs to.
            var border = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Child = text,
                Tag = new LegDimensionTag
                {
                    Wire = wire,
                    LegIndex = i,
                    StartSegment = leg.StartSegment,
                    EndSegment = leg.EndSegment,
                    Leg = leg
                },
                Cursor = Cursors.Hand
            };

            var measured = MeasureLabel(border, $"legdim|{lengthText}|{hasConstraint}|{isHighlighted}");
            AlignWireLabel(border,
                IxdeLor.Services.MergedSegmentService.ExtractSubPath(labelWirePath, leg.StartPoint, leg.EndPoint),
                midX + offsetX, midY + offsetY, false);

            var defWidth = measured.Width;
            var defHeight = measured.Height;
            Canvas.SetLeft(border, midX + offsetX - defWidth / 2);
            Canvas.SetTop(border, midY + offsetY - defHeight / 2);

            AttachLazyContextMenu(border, () => {
                var menu = new ContextMenu();

                if (hasConstraint)
                {
                    var removeItem = new MenuItem { Header = "Remove Length Constraint" };
                    removeItem.Click += (s, ev) =>
                    {
                        // The wire is serialised before and after the removal to build an undoable
                        // ModifyWire snapshot.
                        var oldState = System.Text.Json.JsonSerializer.Serialize(wire);

                        // Removing a leg constraint also clears any per-segment constraints inside
                        // the leg, so that none of them keeps fixing its length.
                        for (int seg = capLegStart; seg < capLegEnd; seg++)
                        {
                            captWire.SegmentLengthConstraints.Remove(seg);
                        }

                        captWire.LegLengthConstraints.Remove(captLegIdx);

                        var newState = System.Text.Json.JsonSerializer.Serialize(captWire);
                        _viewModel.UndoManager.RegisterAction(new IxdeLor.Services.UndoAction
                        {
                            Type = IxdeLor.Services.UndoActionType.ModifyWire,
                            Description = "Remove leg length constraint",
                            Snapshot = new IxdeLor.Services.UndoSnapshot
                            {
                                ElementId = captWire.Id,
                                OldState = oldState,
                                NewState = newState
                            }
                        });
                        _viewModel.HasUnsavedChanges = true;
                        RefreshCanvas();
                    };
                    menu.Items.Add(removeItem);
                }

                var resetPosItem = new MenuItem { Header = "Reset Position" };
                resetPosItem.Click += (s, ev) =>
                {
                    // This drops the stored leg offset, so the label returns to 20 units above the
                    // leg midpoint.
                    wire.LegLabelOffsets.Remove(captLegIdx);
                    RefreshCanvas();
                };
                menu.Items.Add(resetPosItem);

                menu.Items.Add(new Separator());

                var legPropsItem = new MenuItem { Header = "Leg Properties..." };
                legPropsItem.Click += (s, ev) =>
                {
                    // After the dialog is accepted, branch nodes are moved to the edited waypoints
                    // before the redraw.
                    var dialog = new LegLengthEditorDialog(captLeg, captWire, captLegIdx, _viewModel!)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        SyncBranchNodePositionsToWaypoints(captWire);
                        RefreshCanvas();
                    }
                };
                menu.Items.Add(legPropsItem);

                return menu;
            });

            DimensionsLayer.Children.Add(border);
        }
    }
}
