/*
 * Draws merged wire segments, where several wires share one stretch, onto SegmentsLayer, along
 * with their wire-count and diameter labels and the context menu that acts on the whole segment.
 * DrawMergedWireSegment takes its styling from the first wire id the view model can resolve. It
 * picks a polyline, a trimmed spline sub-path, a rebuilt Bezier or a plain line, and adds glow and
 * outline shapes before the stroke itself. Both label kinds use a "firstWireId:segmentIndex"
 * string to look up stored offsets and hidden-label sets in the view model data. Hiding or
 * restoring a label changes those sets, marks unsaved changes and redraws the canvas. The segment
 * context menu starts as the primary wire's own menu and is then edited in place, and the
 * bundle-diameter helpers pass resolved wires to BundleDiameterService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas
    {
        /// <summary>
        /// Chooses the geometry, adds glow and outline when needed, then the stroke, its mouse
        /// handlers and its lazy context menu, and finally the labels for segments with more than
        /// one wire.
        /// </summary>
        private void DrawMergedWireSegment(MergedWireSegment segment, List<MergedWireSegment> allSegments)
        {
            if (_viewModel == null) return;

            // Find the primary wire for styling
            FormboardWire? primaryWire = null;
            // Ids that the view model cannot resolve are skipped, so the first resolvable wire
            // sets the colour and becomes the tag's PrimaryWire.
            foreach (var wireId in segment.WireIds)
            {
                primaryWire = _viewModel.GetWireById(wireId);
                if (primaryWire != null) break;
            }
            // If no id resolves, nothing is drawn for this segment, labels included.
            if (primaryWire == null) return;

            var color = ColorFromHex(GetWireColorHex(primaryWire.Color));

            bool isSelected = SegmentIsSelected(segment);
            bool isHighlighted = SegmentIsHighlighted(segment);
            double lineWidth = SegmentLineWidth(segment, isSelected, isHighlighted);

            bool spline = TryResolveSegmentSpline(segment, out var srcWire, out var localIdx);
            bool darkMode = FormboardTheme.GetDark(DrawingCanvas);
            // Dark mode outlines dark colours, meaning the brightest channel is below 110 (RGB
            // 100,40,20 qualifies because its max is 100). Light mode outlines near-white colours,
            // where every channel is above 200 (230,230,210 qualifies).
            bool needOutline = darkMode
                ? Math.Max(color.R, Math.Max(color.G, color.B)) < 110
                : color.R > 200 && color.G > 200 && color.B > 200;
            Brush outlineBrush = darkMode ? (Brush)FormboardTheme.HaloBrush : Brushes.Black;

            var mergedTag = new MergedWireSegmentTag { Segment = segment, PrimaryWire = primaryWire };

            // The curved Path branch runs when the segment carries its own SourcePath, or when a
            // spline source wire and a non-negative local index were resolved. Every other case
            // becomes a straight Line.
            if (segment.SourcePath != null || (spline && srcWire != null && localIdx >= 0))
            {
                // Single-source merged segments are rendered through the same trimmed-exemplar
                // path used by regular spline wires, so the glow/stroke follow the native curve.
                var start = segment.Start;
                var end = segment.End;
                Geometry pathData;

                // An explicit SourcePath takes precedence over the cached spline exemplar of the
                // source wire.
                if (segment.SourcePath != null)
                {
                    pathData = CreatePolylineGeometry(segment.SourcePath);
                }
                else if (_splineVisualPaths.TryGetValue(srcWire!.Id, out var exemplarPath))
                {
                    // The exemplar is trimmed between this segment's endpoints. If the result has
                    // fewer than two points, a straight LineGeometry is drawn instead.
                    var sub = ExtractSplineSubPath(exemplarPath, start, end);
                    pathData = sub.Count >= 2
                        ? CreatePolylineGeometry(sub)
                        : new LineGeometry(new Point(start.X, start.Y), new Point(end.X, end.Y));
                }
                else
                {
                    // Fallback: rebuild the Bezier from the stored canonical control points
                    var cp = segment.CanonicalP0 ?? start;
                    // Missing canonical neighbours fall back to the segment's own end, so with
                    // start (0,0), end (60,0) and neither set, the controls become (10,0) and
                    // (50,0).
                    var cp2 = segment.CanonicalP3 ?? end;
                    // The controls follow the Catmull-Rom to Bezier conversion, offsetting by one
                    // sixth of the chord between each endpoint's neighbours.
                    var seg = new BezierSegment(
                        new Point(start.X + (end.X - cp.X) / 6.0, start.Y + (end.Y - cp.Y) / 6.0),
                        new Point(end.X - (cp2.X - start.X) / 6.0, end.Y - (cp2.Y - start.Y) / 6.0),
                        new Point(end.X, end.Y),
                        true);
                    var figure = new PathFigure { StartPoint = new Point(start.X, start.Y) };
                    figure.Segments.Add(seg);
                    var geom = new PathGeometry();
                    geom.Figures.Add(figure);
                    pathData = geom;
                }

                // The tag lets MergedSegment_MouseDown recover the segment and primary wire from
                // the clicked element.
                var path = new Path
                {
                    Stroke = GetCachedColorBrush(color),
                    StrokeThickness = lineWidth,
                    Data = pathData,
                    Tag = mergedTag
                };

                // Glow and outline are added before the stroke so they render beneath it in the
                // layer's child order.
                if (isSelected || isHighlighted)
                    SegmentsLayer.Children.Add(CreateSegmentGlow(path, segment, lineWidth));
                if (needOutline)
                    SegmentsLayer.Children.Add(CreateSegmentOutline(path, segment, lineWidth, outlineBrush));

                path.MouseDown += MergedSegment_MouseDown;
                FormboardTheme.SetPreserveColors(path, true);
                path.MouseEnter += Wire_MouseEnter;
                path.MouseLeave += Wire_MouseLeave;
                // The menu is only built by the supplied factory, which captures this segment.
                AttachLazyContextMenu(path, () => CreateMergedSegmentContextMenu(segment));
                SegmentsLayer.Children.Add(path);
            }
            else
            {
                // Uses round caps so adjacent straight segments meet without visible notches.
                var line = new Line
                {
                    X1 = segment.Start.X,
                    Y1 = segment.Start.Y,
                    X2 = segment.End.X,
                    Y2 = segment.End.Y,
                    Stroke = GetCachedColorBrush(color),
                    StrokeThickness = lineWidth,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Tag = mergedTag
                };
                if (isSelected || isHighlighted)
                    SegmentsLayer.Children.Add(CreateSegmentGlow(line, segment, lineWidth));
                if (needOutline)
                    SegmentsLayer.Children.Add(CreateSegmentOutline(line, segment, lineWidth, outlineBrush));
                line.MouseDown += MergedSegment_MouseDown;
                FormboardTheme.SetPreserveColors(line, true);
                line.MouseEnter += Wire_MouseEnter;
                line.MouseLeave += Wire_MouseLeave;
                AttachLazyContextMenu(line, () => CreateMergedSegmentContextMenu(segment));
                SegmentsLayer.Children.Add(line);
            }

            // The combined state drives bold text and the selection colour on both labels.
            bool isActive = isSelected || isHighlighted;

            // Add wire count label if more than one wire
            if (segment.WireCount > 1 && !HarnessOnlyRender)
            {
                // Labels are drawn only for segments shared by more than one wire, and never in
                // harness-only rendering.
                DrawWireCountLabel(segment, isActive);
            }

            // Add diameter label if enabled and more than one wire
            if (_showDiameterLabels && segment.WireCount > 1 && !HarnessOnlyRender)
            {
                DrawDiameterLabel(segment, isActive);
            }
        }

        /// <summary>
        /// Resamples the render path and walks it until half its total length is used up, then
        /// interpolates inside that piece. For (0,0),(30,0),(30,40) the length is 70 and the target
        /// 35; the first piece uses 30, leaving 5 on the second, so t=0.125 gives (30,5).
        /// </summary>
        private Point2D SegmentLabelMidpoint(MergedWireSegment segment)
        {
            var path = GetMergedSegmentRenderPath(segment, 24);
            double target = IxdeLor.Services.ZukenGeometry.Length(path) / 2.0;
            for (int i = 1; i < path.Count; i++)
            {
                double len = path[i - 1].DistanceTo(path[i]);
                // Zero-length pieces are skipped, which avoids dividing by zero. If no piece
                // contains the target, the segment start is returned.
                if (len > 0 && target <= len)
                {
                    double t = target / len;
                    return new Point2D(
                        path[i - 1].X + (path[i].X - path[i - 1].X) * t,
                        path[i - 1].Y + (path[i].Y - path[i - 1].Y) * t);
                }

                target -= len;
            }

            return segment.Start;
        }


        // Helper class to tag wire count labels
        private class WireCountLabelTag
        {
            /// <summary>
            /// MidPoint holds the anchor before the stored offset is added, and OffsetKey is the
            /// same key used for the offset and hidden-label lookups.
            /// </summary>
            public MergedWireSegment Segment { get; set; } = null!;
            public string OffsetKey { get; set; } = null!;
            public Point2D MidPoint { get; set; }
        }

        // Helper class to tag diameter labels
        private class DiameterLabelTag
        {
            /// <summary>
            /// Has the same shape as WireCountLabelTag, but is a separate type so a diameter label
            /// can be told apart from a count label by its tag.
            /// </summary>
            public MergedWireSegment Segment { get; set; } = null!;
            public string OffsetKey { get; set; } = null!;
            public Point2D MidPoint { get; set; }
        }

        /// <summary>
        /// Places a "Nx" label at the path midpoint plus an offset, either stored or defaulted, and
        /// gives it a "Hide Label" context menu.
        /// </summary>
        private void DrawWireCountLabel(MergedWireSegment segment, bool isActive = false)
        {
            // Calculate midpoint
            var labelPoint = SegmentLabelMidpoint(segment);
            double midX = labelPoint.X;
            double midY = labelPoint.Y;

            // Build unique offset key from the first wire + segment index
            Guid firstWireId = segment.WireIds.FirstOrDefault();
            int segIndex = 0;
            if (firstWireId != Guid.Empty && segment.SegmentIndices.TryGetValue(firstWireId, out var si))
                segIndex = si;
            // Yields "<wire id>:<index>", for example "<id>:2" when the first wire's piece of this
            // segment has index 2.
            string offsetKey = $"{firstWireId}:{segIndex}";
            // The global switch is checked after the key is built and suppresses every count
            // label. The per-key hidden set is checked next.
            if (_viewModel?.Data.ShowWireCountLabels == false)
                return;
            if (_viewModel?.Data.HiddenWireCountLabels.Contains(offsetKey) == true)
                return;

            // Apply offset from _viewModel if present
            double offsetX = 0;
            // The default offset of (0,-10) sits 10 units above the line, because canvas Y grows
            // downward. A stored offset replaces both defaults rather than adding to them.
            double offsetY = -10; // default above the line
            if (_viewModel?.Data.WireCountLabelOffsets.TryGetValue(offsetKey, out var offset) == true)
            {
                offsetX = offset.Width;
                offsetY = offset.Height;
            }
            var label = new CanvasText
            {
                Text = $"{segment.WireCount}x",
                FontSize = 10.0,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = FontCache.Get("Ubuntu Mono"),
                Foreground = isActive ? (Brush)FormboardTheme.SelectionStroke : Brushes.Black,
                Padding = new Thickness(3, 1, 3, 1)
            };
            RegisterSelectionStyledText(label, () => SegmentIsActive(segment), FontWeights.Normal, isActive);
            var tag = new WireCountLabelTag { Segment = segment, OffsetKey = offsetKey, MidPoint = new Point2D(midX, midY) };
            // A transparent, rather than null, background makes the whole padded border
            // hit-testable.
            var borderWrapper = new Border
            {
                Background = Brushes.Transparent,
                Child = label,
                Tag = tag,
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            // This copy of the key is what the hide handler adds when clicked.
            string capturedKey = offsetKey;
            AttachLazyContextMenu(borderWrapper, () =>
            {
                var cm = new ContextMenu();
                var hideItem = new MenuItem { Header = "Hide Label" };
                // After the key is added, the next redraw returns early at the hidden-set check,
                // so the label disappears.
                hideItem.Click += (s, e) =>
                {
                    if (_viewModel != null)
                    {
                        _viewModel.Data.HiddenWireCountLabels.Add(capturedKey);
                        _viewModel.HasUnsavedChanges = true;
                        RefreshCanvas();
                    }
                };
                cm.Items.Add(hideItem);
                return cm;
            });

            // The measurement key combines the count and the active state, the two inputs that
            // change this label's text and weight.
            var labelSize = MeasureLabel(borderWrapper, $"count|{segment.WireCount}|{isActive}");
            AlignWireLabel(borderWrapper, GetMergedSegmentRenderPath(segment, 24),
                midX + offsetX, midY + offsetY, atTopLeft: false);
            // Centres the label on the offset anchor. With midpoint (100,50), the default offset
            // and size 20×14, left is 90 and top is 50−10−7=33.
            Canvas.SetLeft(borderWrapper, midX + offsetX - labelSize.Width / 2);
            Canvas.SetTop(borderWrapper, midY + offsetY - labelSize.Height / 2);
            SegmentsLayer.Children.Add(borderWrapper);
        }

        /// <summary>
        /// Works like DrawWireCountLabel, but shows the size part of the bundle diameter text,
        /// defaults to 8 units below the line and has no global toggle here.
        /// </summary>
        private void DrawDiameterLabel(MergedWireSegment segment, bool isActive = false)
        {
            // Calculate midpoint of the segment
            var labelPoint = SegmentLabelMidpoint(segment);
            double midX = labelPoint.X;
            double midY = labelPoint.Y;

            // Build unique offset key from the first wire + segment index
            Guid firstWireId = segment.WireIds.FirstOrDefault();
            int segIndex = 0;
            if (firstWireId != Guid.Empty && segment.SegmentIndices.TryGetValue(firstWireId, out var si))
                segIndex = si;
            string offsetKey = $"{firstWireId}:{segIndex}";
            // Diameter labels share the key format with count labels but keep a separate hidden
            // set, so hiding one kind leaves the other visible.
            if (_viewModel?.Data.HiddenDiameterLabels.Contains(offsetKey) == true)
                return;

            // Apply offset from _viewModel if present
            double offsetX = 0;
            double offsetY = 8; // default below the line
            if (_viewModel?.Data.DiameterLabelOffsets.TryGetValue(offsetKey, out var offset) == true)
            {
                offsetX = offset.Width;
                offsetY = offset.Height;
            }
            string diameterText = CalculateSegmentDiameter(segment);

            // Extract just the size part (after first comma)
            string displayText = diameterText;
            // From "Bundle: 3 wires, ≈X dia", everything two characters past the first comma is
            // kept, giving "≈X dia". The N/A text has no comma, so it is shown whole.
            int commaIndex = diameterText.IndexOf(',');
            if (commaIndex >= 0)
            {
                displayText = diameterText.Substring(commaIndex + 2).Trim();
            }
            var label = new CanvasText
            {
                Text = displayText,
                FontSize = 8.5,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = FontCache.Get("Ubuntu Mono"),
                Foreground = isActive ? (Brush)FormboardTheme.SelectionStroke : Brushes.Black,
                Padding = new Thickness(3, 1, 3, 1)
            };
            RegisterSelectionStyledText(label, () => SegmentIsActive(segment), FontWeights.Normal, isActive);
            var tag = new DiameterLabelTag { Segment = segment, OffsetKey = offsetKey, MidPoint = new Point2D(midX, midY) };
            var borderWrapper = new Border
            {
                Background = Brushes.Transparent,
                Child = label,
                Tag = tag,
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            string capturedKey = offsetKey;
            AttachLazyContextMenu(borderWrapper, () =>
            {
                var cm = new ContextMenu();
                var hideItem = new MenuItem { Header = "Hide Diameter Label" };
                hideItem.Click += (s, e) =>
                {
                    if (_viewModel != null)
                    {
                        // Adds the key to the diameter hidden set, which the early return near the
                        // top of DrawDiameterLabel checks on the next redraw.
                        _viewModel.Data.HiddenDiameterLabels.Add(capturedKey);
                        _viewModel.HasUnsavedChanges = true;
                        RefreshCanvas();
                    }
                };
                cm.Items.Add(hideItem);
                return cm;
            });

            // The measurement key includes the display text and active state, which set this
            // label's size.
            var labelSize = MeasureLabel(borderWrapper, $"dia|{displayText}|{isActive}");
            AlignWireLabel(borderWrapper, GetMergedSegmentRenderPath(segment, 24),
                midX + offsetX, midY + offsetY, atTopLeft: false);
            Canvas.SetLeft(borderWrapper, midX + offsetX - labelSize.Width / 2);
            Canvas.SetTop(borderWrapper, midY + offsetY - labelSize.Height / 2);
            SegmentsLayer.Children.Add(borderWrapper);
        }

        /// <summary>
        /// Acts only with the Select tool. It replaces any multi-selection with the primary wire
        /// and remembers the clicked merged segment. Marking the event handled keeps it from
        /// reaching handlers further up.
        /// </summary>
        private void MergedSegment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentTool != "Select") return;
            if (sender is FrameworkElement element && element.Tag is MergedWireSegmentTag tag)
            {
                ClearMultiSelection();
                _viewModel?.SelectWire(tag.PrimaryWire);
                _selectedMergedSegment = tag.Segment;
                e.Handled = true;
                RefreshSelection();
            }
        }

        private ContextMenu CreateMergedSegmentContextMenu(MergedWireSegment segment)
        {
            // Create context menu for the primary wire (first one found in the segment)
            FormboardWire? primaryWire = null;
            // Resolves the primary wire the same way DrawMergedWireSegment does. If none resolves,
            // an empty menu is returned.
            foreach (var wireId in segment.WireIds)
            {
                primaryWire = _viewModel?.GetWireById(wireId);
                if (primaryWire != null) break;
            }

            if (primaryWire == null) return new ContextMenu();

            // The wire's own menu is the base, and later steps insert, append or replace items in
            // it.
            var menu = CreateFormboardWireContextMenu(primaryWire);

            // Add merged segment info at the top
            if (segment.WireCount > 1 && _viewModel != null)
            {
                // insertIdx grows after each insert, so the header, separator, select submenu and
                // separator stay in that order at the top.
                int insertIdx = 0;

                // Add header showing merged info
                var headerItem = new MenuItem
                {
                    Header = $"Merged Segment ({segment.WireCount} wires)",
                    IsEnabled = false,
                    FontWeight = FontWeights.Bold
                };
                menu.Items.Insert(insertIdx++, headerItem);
                menu.Items.Insert(insertIdx++, new Separator());

                // Add submenu for wire selection
                var selectWireMenu = new MenuItem
                {
                    Header = $"Select wire ({segment.WireCount})"
                };

                // Create a menu item for each wire with its ID
                foreach (var wireId in segment.WireIds)
                {
                    var wire = _viewModel.GetWireById(wireId);
                    if (wire != null)
                    {
                        // Capture wire in closure
                        var capturedWire = wire;
                        var wireMenuItem = new MenuItem
                        {
                            Header = wire.WireId
                        };
                        // Selecting here chooses one wire of the bundle and highlights it by id.
                        wireMenuItem.Click += (s, e) =>
                        {
                            _viewModel.SelectWire(capturedWire);
                            HighlightWire(capturedWire.Id);
                        };
                        selectWireMenu.Items.Add(wireMenuItem);
                    }
                }

                menu.Items.Insert(insertIdx++, selectWireMenu);
                menu.Items.Insert(insertIdx++, new Separator());
            }

            // Add diameter of merged wires at the bottom
            if (_viewModel != null)
            {
                // The diameter summary is appended near the bottom as a disabled, informational
                // item.
                string diameterText = CalculateSegmentDiameter(segment);
                var diameterItem = new MenuItem
                {
                    Header = diameterText,
                    IsEnabled = false,
                    FontStyle = FontStyles.Italic
                };
                menu.Items.Add(new Separator());
                menu.Items.Add(diameterItem);
            }

            // Add segment-level convert options (these convert the entire merged segment)
            // Determine if segment is currently curved (if any wire is spline)
            if (_viewModel != null)
            {
                // The segment counts as curved if its SourcePath is curved. Failing that, any
                // non-Zuken wire with an index here that is a spline overall, or whose segment at
                // that index is a spline, makes it curved.
                bool isCurved = segment.SourcePath != null &&
                    IxdeLor.Services.NativeRouteEditing.IsCurved(segment.SourcePath);
                if (!isCurved)
                {
                    foreach (var wireId in segment.WireIds)
                    {
                        var wire = _viewModel.GetWireById(wireId);
                        if (wire == null || wire.ZukenSource != null) continue;
                        if (!segment.SegmentIndices.TryGetValue(wireId, out int segmentIndex)) continue;
                        bool wireIsSpline = wire.IsSpline || (wire.SegmentSplines.TryGetValue(segmentIndex, out var s) && s);
                        if (wireIsSpline) { isCurved = true; break; }
                    }
                }

                // Find position to insert after "Convert All to Curve/Straight"
                int convertAllIndex = -1;
                // Finds the wire menu's convert-all item by its exact header text, so the
                // segment-level option lands just after it. If neither header is present, the
                // option is appended.
                for (int i = 0; i < menu.Items.Count; i++)
                {
                    if (menu.Items[i] is MenuItem item &&
                        (item.Header as string == "Convert All to Curve" ||
                         item.Header as string == "Convert All to Straight"))
                    {
                        convertAllIndex = i;
                        break;
                    }
                }

                var capturedSegment = segment;
                if (isCurved)
                {
                    var convertStraightItem = new MenuItem
                    {
                        Header = "Convert Segment to Straight"
                    };
                    convertStraightItem.Click += (s, e) =>
                    {
                        // The wire snapshot is taken before conversion so the undo step can
                        // restore it. Label seats are captured only for SourcePath segments, which
                        // are the only ones that pass label-follow actions to the undo commit.
                        var before = SnapshotWires(WiresOf(capturedSegment));
                        if (capturedSegment.SourcePath != null) CaptureLabelSeats(WiresOf(capturedSegment));
                        ConvertSegmentToStraight(capturedSegment);
                        CommitWireRoutingUndo(before, "Convert segment to straight",
                            capturedSegment.SourcePath != null ? LabelFollowUndoActions() : null);
                    };
                    if (convertAllIndex >= 0)
                        menu.Items.Insert(convertAllIndex + 1, convertStraightItem);
                    else
                        menu.Items.Add(convertStraightItem);
                }
                else
                {
                    var convertCurveItem = new MenuItem
                    {
                        Header = "Convert Segment to Curve"
                    };
                    convertCurveItem.Click += (s, e) =>
                    {
                        // Uses the same snapshot, convert and commit order as the straight
                        // conversion, this time converting to a curve.
                        var before = SnapshotWires(WiresOf(capturedSegment));
                        if (capturedSegment.SourcePath != null) CaptureLabelSeats(WiresOf(capturedSegment));
                        ConvertSegmentToCurve(capturedSegment);
                        CommitWireRoutingUndo(before, "Convert segment to curve",
                            capturedSegment.SourcePath != null ? LabelFollowUndoActions() : null);
                    };
                    if (convertAllIndex >= 0)
                        menu.Items.Insert(convertAllIndex + 1, convertCurveItem);
                    else
                        menu.Items.Add(convertCurveItem);
                }
            }
            // Replace straighten options with segment-level versions (applies to entire merged segment)
            {
                var capturedSegment2 = segment;
                // Walks backwards and removes then inserts at the same index, so each replacement
                // keeps the original item's position.
                for (int i = menu.Items.Count - 1; i >= 0; i--)
                {
                    if (menu.Items[i] is MenuItem item)
                    {
                        if (item.Header as string == "Make Horizontal")
                        {
                            menu.Items.RemoveAt(i);
                            var segHItem = new MenuItem
                            {
                                Header = "Make Segment Horizontal",
                                Icon = MenuIcon("\uE738", null)
                            };
                            // Straightens the whole merged segment instead of the single wire,
                            // then redraws.
                            segHItem.Click += (s, e) => { MakeSegmentHorizontal(capturedSegment2); RefreshCanvas(); };
                            menu.Items.Insert(i, segHItem);
                        }
                        else if (item.Header as string == "Make Vertical")
                        {
                            menu.Items.RemoveAt(i);
                            var segVItem = new MenuItem
                            {
                                Header = "Make Segment Vertical",
                                Icon = MenuIcon("\uE744", null)
                            };
                            segVItem.Click += (s, e) => { MakeSegmentVertical(capturedSegment2); RefreshCanvas(); };
                            menu.Items.Insert(i, segVItem);
                        }
                    }
                }
            }

            // "Show All Hidden Wire Count Labels" restore option
            if (_viewModel?.Data.HiddenWireCountLabels.Count > 0)
            {
                // Appears only while some count label is hidden. Clicking it clears every hidden
                // count key, including keys from other segments.
                menu.Items.Add(new Separator());
                var restoreItem = new MenuItem { Header = "Show All Hidden Wire Count Labels" };
                restoreItem.Click += (s, e) =>
                {
                    _viewModel.Data.HiddenWireCountLabels.Clear();
                    _viewModel.HasUnsavedChanges = true;
                    RefreshCanvas();
                };
                menu.Items.Add(restoreItem);
            }

            return menu;
        }

        /// <summary>
        /// Returns 0 without a view model. Ids that do not resolve are dropped before the service
        /// computes the diameter.
        /// </summary>
        private double GetSegmentBundleDiameterMm(MergedWireSegment segment)
        {
            if (_viewModel == null) return 0;
            var wires = segment.WireIds.Select(id => _viewModel.GetWireById(id)).Where(w => w != null).Select(w => w!);
            return IxdeLor.Services.BundleDiameterService.BundleDiameterMm(wires);
        }

        private string CalculateSegmentDiameter(MergedWireSegment segment)
        {
            // Returns N/A without a view model or for a non-positive diameter. Otherwise it builds
            // the comma-separated text that DrawDiameterLabel splits, taking the count from
            // WireCount.
            if (_viewModel == null) return "Segment Diameter: N/A";
            double bundleMm = GetSegmentBundleDiameterMm(segment);
            if (bundleMm <= 0) return "Segment Diameter: N/A";
            string size = "≈" + IxdeLor.Services.BundleDiameterService.Format(bundleMm, _viewModel.Data.LengthUnit);
            return $"Bundle: {segment.WireCount} wires, {size} dia";
        }

        /// <summary>
        /// Bundle (covering) diameter for a wire — or its leg when legIndex is given — taking into account
        /// the wires merged with it along that stretch.
        /// </summary>
        internal double GetCoveringBundleDiameterMm(FormboardWire wire, int? legIndex)
        {
            // Without a view model, this falls back to the wire's own outer diameter for its
            // gauge.
            if (_viewModel == null) return IxdeLor.Services.BundleDiameterService.WireOuterDiameterMm(wire.Gauge);

            var pts = wire.GetAllPoints();
            // A wire with fewer than two points has no segment, so it reports 0.
            if (pts.Count < 2) return 0;

            // Segment range being painted.
            int startSegment = 0, endSegment = pts.Count - 1;
            // A leg index narrows the range to that leg's segments. An out-of-range index returns
            // 0.
            if (legIndex.HasValue)
            {
                var legs = GetWireLegs(wire, pts);
                if (legIndex.Value < 0 || legIndex.Value >= legs.Count) return 0;
                startSegment = legs[legIndex.Value].StartSegment;
                endSegment = legs[legIndex.Value].EndSegment;
            }

            // Reuses the merged segments from the last render when present and computes them
            // otherwise.
            var mergedSegments = _currentMergedSegments ?? ComputeMergedSegments();
            return IxdeLor.Services.BundleDiameterService.CoveringBundleDiameterMm(
                wire, _viewModel.Data.Wires, mergedSegments, startSegment, endSegment);
        }

        /// <summary>
        /// Gives the dialog the path length and sheet units, then the bundle diameter, for the same
        /// wire or leg.
        /// </summary>
        private void PrepareCoveringDialog(CoveringEditorDialog dialog, FormboardWire wire, int? legIndex)
        {
            dialog.SetMeasurementContext(GetCoveringPathLengthPx(wire, legIndex), GetSheetUnits());
            dialog.SetBundleContext(GetCoveringBundleDiameterMm(wire, legIndex));
        }
    }
}
