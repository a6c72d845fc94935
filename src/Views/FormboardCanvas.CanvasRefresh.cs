/*
 * Rebuilds the formboard canvas from the view model. It runs either at once through RefreshCanvas,
 * or once on the next rendered frame through RequestCanvasRefresh, which folds repeated requests
 * into one behind the _refreshPending flag. A full refresh clears the layers and draws the border,
 * rulers and title block. It then refreshes the cached spline paths, computes merged wire
 * segments, and draws wires, nodes, connectors, annotations, labels, tables, notes and images in a
 * fixed order. During a wire drag (_fastWireRefresh) it instead hides the normal wire visuals and
 * draws every merged run into one overlay element. Spline sample paths are cached in
 * _splineVisualPaths and rebuilt only when a hash of the curve geometry changes or the dirty flag
 * is set.
 */
using System.Diagnostics;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    /// <summary>
    /// Queues exactly one canvas refresh on the next rendering pass instead of
    /// rebuilding the form from ViewModel.PropertyChanged. A move/resize can
    /// fire several property notifications for one user gesture; without this
    /// each one triggered a full O(N²) recompute + redraw, and any slow pass
    /// (merged-segment computation scales with the number of wires touching
    /// each node) froze the UI. Full refreshes only — the drag feedback path
    /// (UpdateSegmentVisuals and friends) stays synchronous.
    /// </summary>
    public void RequestCanvasRefresh()
    {
        // Only one Rendering subscription exists at a time, so any number of requests before the
        // next frame produce a single refresh.
        if (_refreshPending) return;
        _refreshPending = true;
        CompositionTarget.Rendering += OnRefreshTick;
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        // The handler unsubscribes and clears the flag before refreshing, so the
        // CancelPendingCanvasRefresh call inside RefreshCanvas finds nothing queued and returns at
        // once.
        CompositionTarget.Rendering -= OnRefreshTick;
        _refreshPending = false;
        RefreshCanvas();
    }

    /// <summary>
    /// Drops any queued deferred refresh. Called at the start of every
    /// synchronous RefreshCanvas: a queued tick that outlived its purpose would
    /// otherwise run a SECOND full refresh after the caller's own had returned.
    /// </summary>
    private void CancelPendingCanvasRefresh()
    {
        // Returns early when nothing is queued, so a synchronous refresh with no pending tick does
        // no event work.
        if (!_refreshPending) return;
        CompositionTarget.Rendering -= OnRefreshTick;
        _refreshPending = false;
    }

    /// <summary>
    /// Draws a horizontal ruler (top or bottom) with position labels.
    /// </summary>
    private void DrawHorizontalRuler(double startX, double endX, double y, bool isTop,
        double majorSpacing, double minorSpacing, double labelSpacing,
        Brush brush, LengthUnit unit)
    {
        // Ticks step by minorSpacing from startX through endX inclusive; for example, start 0,
        // minor 9 and major 36 give ticks at 0, 9, 18, 27 and 36, with 0 and 36 major. The 0.001
        // tolerance absorbs small floating-point residue from repeated addition.
        for (double x = startX; x <= endX; x += minorSpacing)
        {
            bool isMajor = Math.Abs(x % majorSpacing) < 0.001;
            // Major ticks are 15 units long and minor ticks 8; a top ruler's ticks grow downward
            // onto the board and a bottom ruler's grow upward.
            double tickLength = isMajor ? 15 : 8;
            double tickEndY = isTop ? y + tickLength : y - tickLength;

            BorderRulerLayer.Children.Add(new Line
            {
                X1 = x, Y1 = y,
                X2 = x, Y2 = tickEndY,
                Stroke = brush,
                StrokeThickness = 1
            });

            // Labels appear only on major ticks that are also multiples of labelSpacing, and never
            // at position 0.
            if (isMajor && Math.Abs(x % labelSpacing) < 0.001 && x > 0)
            {
                string label = FormatRulerLabel(x, unit);
                var text = new CanvasText
                {
                    Text = label,
                    FontSize = 9,
                    Foreground = Brushes.Black
                };
                // Measuring with unbounded space yields the text's natural DesiredSize before
                // layout runs, which is needed to centre the label on its tick.
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(text, x - text.DesiredSize.Width / 2);
                // Labels sit 18 units from the ruler line, 3 past the end of a major tick; bottom
                // labels move up by their own height so they stay on the board side.
                Canvas.SetTop(text, isTop ? y + 18 : y - 18 - text.DesiredSize.Height);
                BorderRulerLayer.Children.Add(text);
            }
        }
    }

    /// <summary>
    /// Draws a vertical ruler (left or right) with position labels.
    /// </summary>
    private void DrawVerticalRuler(double startY, double endY, double x, bool isLeft,
        double majorSpacing, double minorSpacing, double labelSpacing,
        Brush brush, LengthUnit unit)
    {
        // Same stepping, tolerance and labelling rules as the horizontal ruler, applied along Y.
        for (double y = startY; y <= endY; y += minorSpacing)
        {
            bool isMajor = Math.Abs(y % majorSpacing) < 0.001;
            double tickLength = isMajor ? 15 : 8;
            double tickEndX = isLeft ? x + tickLength : x - tickLength;

            BorderRulerLayer.Children.Add(new Line
            {
                X1 = x, Y1 = y,
                X2 = tickEndX, Y2 = y,
                Stroke = brush,
                StrokeThickness = 1
            });

            if (isMajor && Math.Abs(y % labelSpacing) < 0.001 && y > 0)
            {
                string label = FormatRulerLabel(y, unit);
                var text = new CanvasText
                {
                    Text = label,
                    FontSize = 9,
                    Foreground = Brushes.Black
                };
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Right-side labels shift left by their measured width so their right edge sits 18
                // units from the ruler; all labels are centred vertically on their tick.
                Canvas.SetLeft(text, isLeft ? x + 18 : x - 18 - text.DesiredSize.Width);
                Canvas.SetTop(text, y - text.DesiredSize.Height / 2);
                BorderRulerLayer.Children.Add(text);
            }
        }
    }

    /// <summary>
    /// Formats a position value for display on the ruler.
    /// </summary>
    private static string FormatRulerLabel(double position, LengthUnit unit)
    {
        // Positions are treated as 72 canvas units per inch. Example: 144 shows as 2" in inches,
        // "51" in millimetres (50.8 rounded), "5.1" in centimetres and 0.2' in feet (0.1667
        // rounded); any other unit falls back to inches.
        return unit switch
        {
            LengthUnit.Inches => $"{position / 72.0:F0}\"",
            LengthUnit.Millimeters => $"{position / 72.0 * 25.4:F0}",
            LengthUnit.Centimeters => $"{position / 72.0 * 2.54:F1}",
            LengthUnit.Feet => $"{position / 72.0 / 12.0:F1}'",
            _ => $"{position / 72.0:F0}\""
        };
    }

    /// <summary>
    /// Draws the title block in the bottom-right corner of the canvas.
    /// </summary>
    private void DrawCanvasTitleBlock(double boardWidth, double boardHeight, double borderInset)
    {
        // The null-forgiving access means this may only be called while a view model is attached.
        var data = _viewModel!.Data;
        double blockWidth = 340;
        double blockHeight = 180;
        double headerHeight = 34;

        // The 340×180 block is anchored so its bottom-right corner meets the border inset; a
        // 2000×1000 board with inset 20 places it at (1640, 800).
        double x = boardWidth - borderInset - blockWidth;
        double y = boardHeight - borderInset - blockHeight;

        // Border
        var border = new Rectangle
        {
            Width = blockWidth, Height = blockHeight,
            Stroke = Brushes.Black, StrokeThickness = 1.5
        };
        // A resource reference lets the paper fill follow changes to that resource without a
        // redraw.
        border.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "FormboardAnnotationPaperBrush");
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        BorderRulerLayer.Children.Add(border);

        // Header bar
        var header = new Rectangle
        {
            Width = blockWidth, Height = headerHeight,
            Fill = new SolidColorBrush(Color.FromRgb(230, 230, 230))
        };
        Canvas.SetLeft(header, x);
        Canvas.SetTop(header, y);
        BorderRulerLayer.Children.Add(header);

        BorderRulerLayer.Children.Add(new Line
        {
            X1 = x, Y1 = y + headerHeight, X2 = x + blockWidth, Y2 = y + headerHeight,
            Stroke = Brushes.Black, StrokeThickness = 1.5
        });

        // The value column starts 38% across, 129.2 units in, and its divider runs only below the
        // header.
        double col2X = blockWidth * 0.38;
        BorderRulerLayer.Children.Add(new Line
        {
            X1 = x + col2X, Y1 = y + headerHeight, X2 = x + col2X, Y2 = y + blockHeight,
            Stroke = Brushes.Black, StrokeThickness = 0.5
        });

        var projectName = string.IsNullOrEmpty(data.ProjectName) ? "Formboard" : data.ProjectName;
        var projectText = new CanvasText
        {
            Text = projectName,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black
        };
        Canvas.SetLeft(projectText, x + 8);
        // The project name is centred vertically assuming an 18-unit line height: (34 − 18) / 2
        // puts it 8 units below the block top.
        Canvas.SetTop(projectText, y + (headerHeight - 18) / 2);
        BorderRulerLayer.Children.Add(projectText);

        // Fixed 7-row layout.
        var titleBlock = data.TitleBlock;
        // Blank fields show a dash, except that revision defaults to A and each sheet part
        // defaults to 1, giving "1 / 1" when both are blank; the date uses the current culture's
        // short date pattern.
        var fields = new[]
        {
            ("Drawing #:", string.IsNullOrEmpty(titleBlock.DrawingNumber) ? "—" : titleBlock.DrawingNumber),
            ("Revision:",  string.IsNullOrEmpty(titleBlock.Revision)      ? "A" : titleBlock.Revision),
            ("Drawn By:",  string.IsNullOrEmpty(titleBlock.DrawnBy)       ? "—" : titleBlock.DrawnBy),
            ("Checked By:", string.IsNullOrEmpty(titleBlock.CheckedBy)    ? "—" : titleBlock.CheckedBy),
            ("Approved By:", string.IsNullOrEmpty(titleBlock.ApprovedBy)  ? "—" : titleBlock.ApprovedBy),
            ("Sheet:",     (string.IsNullOrEmpty(titleBlock.SheetNumber) ? "1" : titleBlock.SheetNumber) + " / " +
                            (string.IsNullOrEmpty(titleBlock.SheetTotal) ? "1" : titleBlock.SheetTotal)),
            ("Date:",      titleBlock.DateCreated.ToString("d"))
        };
        // Seven rows share the 146 units below the header, about 20.86 each, and text is centred
        // in each row assuming a 12-unit line height.
        double canvasRowH = (blockHeight - headerHeight) / fields.Length;
        for (int i = 0; i < fields.Length; i++)
        {
            double rowY = y + headerHeight + i * canvasRowH;
            // The first row gets no separator because the line under the header already marks its
            // top edge.
            if (i > 0)
                BorderRulerLayer.Children.Add(new Line
                {
                    X1 = x, Y1 = rowY, X2 = x + blockWidth, Y2 = rowY,
                    Stroke = Brushes.Black, StrokeThickness = 0.5
                });
            var label = new CanvasText { Text = fields[i].Item1, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Black };
            Canvas.SetLeft(label, x + 8);
            Canvas.SetTop(label, rowY + (canvasRowH - 12) / 2);
            BorderRulerLayer.Children.Add(label);
            var val = new CanvasText { Text = fields[i].Item2, FontSize = 10, Foreground = Brushes.Black };
            Canvas.SetLeft(val, x + col2X + 8);
            Canvas.SetTop(val, rowY + (canvasRowH - 12) / 2);
            BorderRulerLayer.Children.Add(val);
        }
    }

    private void EnsureSplineVisualPaths()
    {
        // A wire counts as curved when the whole wire is a spline or any segment flag is true;
        // straight wires are neither hashed nor sampled.
        static bool HasCurve(FormboardWire w) =>
            w.IsSpline || w.SegmentSplines.Values.Any(v => v);

        if (_viewModel == null) return;

        int shapeStamp;
        {
            // The stamp combines each branch node's id, position and parent wire with each curved
            // wire's id, spline flag, waypoint count, visual points and segment flags, all of
            // which feed the sampler below; an equal stamp is treated as unchanged geometry.
            var hc = new HashCode();
            hc.Add(_viewModel.BranchNodes.Count);
            foreach (var bn in _viewModel.BranchNodes)
            {
                // A null parent id hashes as Guid.Empty, so unattached nodes still add a value in
                // order.
                hc.Add(bn.Id); hc.Add(bn.Position); hc.Add(bn.ParentWireId ?? Guid.Empty);
            }

            foreach (var w in _viewModel.Wires)
            {
                if (!HasCurve(w)) continue;
                hc.Add(w.Id); hc.Add(w.IsSpline); hc.Add(w.Waypoints.Count);
                // Visual points depend on the document's stub-out length, so a change to that
                // length reaches the stamp through these points.
                foreach (var p in w.GetVisualPoints(_viewModel.Data.StubOutLength))
                {
                    hc.Add(p);
                }

                foreach (var kv in w.SegmentSplines)
                {
                    hc.Add(kv);
                }
            }

            shapeStamp = hc.ToHashCode();
        }

        // Returning here keeps repeated refreshes, such as each drag frame, from resampling curves
        // whose inputs are unchanged.
        if (!_splinePathsDirty && shapeStamp == _splineShapeStamp) return;

        // Clearing first drops cached paths for wires that are gone or no longer curved.
        _splineVisualPaths.Clear();
        double stubLen = _viewModel.Data.StubOutLength;

        foreach (var w in _viewModel.Wires)
        {
            if (!HasCurve(w)) continue;
            // The sampler gets the wire, all branch nodes and the visual points at the current
            // stub length; a null result leaves that wire without a cached path.
            var blockFree = IxdeLor.Services.MergedSegmentService.SampleBranchFreePath(
                w, _viewModel.BranchNodes, w.GetVisualPoints(stubLen), 20, 6.0);

            if (blockFree != null)
                _splineVisualPaths[w.Id] = blockFree;
        }

        // The flag and stamp are updated only after every curved wire has been sampled.
        _splinePathsDirty = false;
        _splineShapeStamp = shapeStamp;
    }

    /// <summary>
    /// Performs the full redraw unless a shortcut applies: an in-progress image resize redraws only
    /// that image, and a wire drag redraws only the wire overlay.
    /// </summary>
    public void RefreshCanvas()
    {
        CancelPendingCanvasRefresh();
        if (_viewModel == null) return;

        // During an image resize every layer but that image is left exactly as last drawn.
        if (_isResizingImage && _resizingImage != null)
        {
            RefreshResizingImage(_resizingImage);
            return;
        }

        // Evict image bitmap cache entries for images no longer in the current
        // document (e.g. after reopening a different project).
        if (_fbImageCache.Count > _viewModel.Images.Count)
        {
            // Eviction runs only when the cache holds more entries than the document has images;
            // entries whose ids are still live are kept.
            var liveImageIds = _viewModel.Images.Select(i => i.Id).ToHashSet();
            foreach (var staleId in _fbImageCache.Keys.Where(id => !liveImageIds.Contains(id)).ToList())
                _fbImageCache.Remove(staleId);
        }

        // ── Fast wire-drag path ────────────────────────────────────────────
        if (_fastWireRefresh)
        {
            // Node dimensions are refreshed before merging, in the same order as the full path.
            foreach (var n in _viewModel.Nodes) PrecomputeNodeDimensions(n);

            // One overlay child holds every wire for the whole drag — one draw
            // call for all of them. Nothing else on the canvas moves during a
            // wire drag, so the normal layers stay put.
            _wireDragOverlay ??= new WireDragOverlay();
            // The overlay is attached once per drag; later frames find it present and only replace
            // its segment list.
            if (!SegmentsLayer.Children.Contains(_wireDragOverlay))
            {
                // Hide the normal wire rendering first so it does not stay
                // visible underneath the overlay.
                _hiddenForDrag.Clear();
                foreach (UIElement child in SegmentsLayer.Children)
                {
                    // Only children that were visible get hidden and recorded, so _hiddenForDrag
                    // holds exactly the elements this drag hid.
                    if (child.Visibility == Visibility.Visible)
                    {
                        child.Visibility = Visibility.Hidden;
                        _hiddenForDrag.Add(child);
                    }
                }

                SegmentsLayer.Children.Add(_wireDragOverlay);
            }

            _wireDragOverlay.Segments.Clear();

            if (_showWires)
            {
                EnsureSplineVisualPaths();

                // A fresh merge reflects the live wires.
                var fastMerged = ComputeMergedSegments();
                // The live merge becomes the current set, while _staticMergedSegments keeps the
                // list from the last full refresh.
                _currentMergedSegments = fastMerged;
                RefreshMovedCoverings(fastMerged);

                RefreshMovedLengthLabels(fastMerged);
                foreach (var label in FollowBundleLabels(fastMerged))
                    RedrawElement(label);

                var wireById = new Dictionary<Guid, FormboardWire>(_viewModel.Wires.Count);
                foreach (var w in _viewModel.Wires)
                    wireById.TryAdd(w.Id, w);

                foreach (var run in fastMerged)
                {
                    // A run takes its colour from its first wire id that still exists; runs with
                    // no live wire are skipped.
                    FormboardWire? reference = null;
                    foreach (var id in run.WireIds)
                        if (wireById.TryGetValue(id, out reference)) break;
                    if (reference == null) continue;
                    var waypointLocal = ColorFromHex(GetWireColorHex(reference.Color));
                    var liveRenderPath = GetMergedSegmentRenderPath(run, 24);
                    // The render path is copied point by point into a plain Point array for the
                    // overlay.
                    var line = new Point[liveRenderPath.Count];
                    for (int i = 0; i < line.Length; i++) line[i] = new Point(liveRenderPath[i].X, liveRenderPath[i].Y);
                    // Stroke width grows by 0.3 per extra wire, capped at 3.5 extra: one wire
                    // draws at 2.0, five at 3.2, and thirteen or more at 5.5.
                    _wireDragOverlay.Segments.Add((line, waypointLocal,
                        2.0 + Math.Min(3.5, (run.WireCount - 1) * 0.3), run.WireCount));
                }
            }

            // The overlay is invalidated even when wires are hidden, so an emptied segment list
            // also clears its drawing.
            _wireDragOverlay.InvalidateVisual();
            RefreshLooseEndDirections();
            return;
        }

        Stopwatch rt = Stopwatch.StartNew();
        Stopwatch swPhase = Stopwatch.StartNew();
        // Phase returns the milliseconds since its previous call and restarts the phase timer.
        double Phase()
        {
            double ms = swPhase.Elapsed.TotalMilliseconds;
            swPhase.Restart();
            return ms;
        }

        TableDrawMs = 0;
        FullDrawCount++;
        // _drawnData records which document object this full pass drew.
        _drawnData = _viewModel.Data;
        _shownUnchanged = false;
        if (!IsVisible) _redrawGate.Forget();
        SegmentsLayer.Children.Clear();
        // The drag overlay and the hidden wire children leave with SegmentsLayer, so the record of
        // hidden elements is cleared with it; the overlay instance is reattached by the next drag
        // frame.
        _hiddenForDrag.Clear();
        CoveringsLayer.Children.Clear();
        _coveringStamps.Clear();
        _selectionStyledText.Clear();
        ConnectorsLayer.Children.Clear();
        NodesLayer.Children.Clear();
        SplicesLayer.Children.Clear();
        DimensionsLayer.Children.Clear();
        // BeginTablePass is matched by EndTablePass on both exit routes below.
        BeginTablePass();
        AnnotationsLayer.Children.Clear();
        DesignatorsLayer.Children.Clear();
        TitleBlockLayer.Children.Clear();
        Phase();

        var zukenDrawing = _viewModel.Data.ZukenDrawing;
        // When the source drawing is set to show as original, only that view is drawn, while the
        // table pass is still closed, the selection state recorded and CanvasRefreshed raised.
        if (zukenDrawing is { ShowOriginal: true })
        {
            AnnotationsLayer.Children.Add(new ZukenSourceDrawingView(zukenDrawing));
            EndTablePass();
            RecordDrawnSelectionState();
            CanvasRefreshed?.Invoke(this, EventArgs.Empty);
            return;
        }

        DrawBorderAndRulers();
        DrawFormboardTitleBlock();
        Phase();

        foreach (var n in _viewModel.Nodes) PrecomputeNodeDimensions(n);
        Phase();

        // The curve cache is brought up to date before the merge, in the same order as the drag
        // path.
        EnsureSplineVisualPaths();

        var merged = ComputeMergedSegments();
        // After a full refresh both fields reference the same merged list.
        _currentMergedSegments = _staticMergedSegments = merged;
        Phase();

        if (_showWires)
            foreach (var seg in merged)
                DrawMergedWireSegment(seg, merged);
        Phase();

        if (_showWires)
            foreach (var wire in _viewModel.Wires)
            {
                bool isSelected = _viewModel.SelectedWire?.Id == wire.Id;
                // Any curve the sampler renders (wire-level, segment-level, or
                // a curved source route) gets its control handles drawn.
                if (!(wire.IsSpline || (wire.ZukenSource?.Segments.Any(s => s.CurveControlPoint != null)) == true || wire.SegmentSplines.Values.Any(v => v)))
                    continue;
                // Control handles are drawn only for curved wires that are selected or when
                // waypoints are shown, never in harness-only rendering, and only for wires with at
                // least two points.
                if (!isSelected && !_showWaypoints) continue;
                if (HarnessOnlyRender) continue;
                var points = wire.GetAllPoints();
                if (points.Count >= 2)
                    DrawSplineControlPoints(wire, points);
            }

        var secondary = ComputeSecondarySegments(merged);

        // Dimension placement records are reset on each full draw, so decorations start with no
        // earlier positions.
        _drawnDimPositions.Clear();
        _dimPositionsByWire.Clear();
        var drawnDims = _drawnDimPositions;
        if (_showWires)
            foreach (var wire in _viewModel.Wires)
            {
                // Wires absent from the secondary map pass the default value to both suppression
                // arguments.
                secondary.TryGetValue(wire.Id, out var suppress);
                DrawWireDecorations(wire, merged, suppress, suppress, drawnDims);
            }
        Phase();

        foreach (var seg in _viewModel.Segments)
            DrawSegment(seg);

        // Nodes are added in ascending ZIndex, so later, higher-valued nodes draw on top within
        // the layer.
        foreach (var node in _viewModel.Nodes.OrderBy(n => n.ZIndex))
            DrawFormboardNode(node);
        Phase();

        foreach (var connector in _viewModel.Connectors)
            DrawConnector(connector);

        foreach (var bn in _viewModel.BranchNodes)
            DrawBranchNode(bn);

        foreach (var splice in _viewModel.Splices)
            DrawSplice(splice);

        foreach (var le in _viewModel.LooseEnds)
            DrawLooseEnd(le);
        Phase();

        if (_showDimensions)
            foreach (var dim in _viewModel.Dimensions)
                DrawDimension(dim);

        foreach (var arrow in _viewModel.Arrows)
            DrawArrowAnnotation(arrow);

        foreach (var shape in _viewModel.Shapes)
            DrawShapeAnnotation(shape);

        foreach (var ann in _viewModel.Annotations)
            DrawAnnotation(ann);

        // Branch labels follow their ATTACHED WIRE, not a pixel offset from a
        // route point: seat them onto the current merged-segment set.
        if (_viewModel.BranchLabels.Any(l => l.AttachedSegmentId != null))
        {
            // A separate merge is computed only when some label is attached to a segment; the
            // finally below clears _labelSeatMerged even if drawing a label throws, so it never
            // outlives this loop.
            EnsureSplineVisualPaths();
            _labelSeatMerged = ComputeMergedSegments();
        }

        try
        {
            foreach (var bl in _viewModel.BranchLabels)
                DrawBranchLabel(bl);
        }
        finally { _labelSeatMerged = null; }

        foreach (var table in _viewModel.ConnectionTables)
        {
            // Only tables whose id equals AutoTableId of an existing node or splice are drawn; any
            // other table is skipped.
            if (_viewModel.Nodes.Any(n => AutoTableId(n.Id) == table.Id)
                || _viewModel.Splices.Any(s => AutoTableId(s.Id) == table.Id))
                DrawConnectionTable(table);
        }
        EndTablePass();

        foreach (var note in _viewModel.Notes)
            DrawFormboardNote(note);

        foreach (var image in _viewModel.Images)
            DrawFormboardImage(image);
        Phase();

        // Selection highlights are drawn after all content so they sit on top, and the selection
        // state is then recorded as what this pass showed.
        DrawMultiSelectionHighlights();
        RecordDrawnSelectionState();
        Phase();

        // Raised only once every layer has been drawn.
        CanvasRefreshed?.Invoke(this, EventArgs.Empty);
    }
}
