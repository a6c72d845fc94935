using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

/// <summary>Wire, dimension and arrow drawing and the small edits they lead to.</summary>
public partial class FormboardCanvas
{
    /// <summary>Draws a curved wire through its render points, with the same handlers as a straight one.</summary>
    private void DrawSplineWire(FormboardWire wire, List<Point2D> renderPoints, Color wireColor)
    {
        bool isSelected = _viewModel?.SelectedWire?.Id == wire.Id;
        var path = renderPoints.Count > 2 ? SampleSplinePath(renderPoints) : renderPoints;
        var polyline = new Polyline
        {
            Stroke = GetCachedColorBrush(wireColor),
            StrokeThickness = isSelected ? 3.0 : 2.0,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Tag = wire
        };
        foreach (var p in path) polyline.Points.Add(new Point(p.X, p.Y));
        polyline.MouseDown += FormboardWire_MouseDown;
        FormboardTheme.SetPreserveColors(polyline, true);
        polyline.MouseEnter += Wire_MouseEnter;
        polyline.MouseLeave += Wire_MouseLeave;
        AttachLazyContextMenu(polyline, () => CreateFormboardWireContextMenu(wire));
        SegmentsLayer.Children.Add(polyline);
    }

    /// <summary>
    /// Draws the tracer stripe of a two-colour wire as a dashed core line over the wire body. The
    /// stripe takes no clicks, so the wire underneath stays selectable.
    /// </summary>
    private void DrawWireStripe(List<Point2D> points, string stripeColor, double lineWidth, FormboardWire? wire)
    {
        if (points.Count < 2 || string.IsNullOrEmpty(stripeColor)) return;
        var stripe = new Polyline
        {
            Stroke = GetCachedColorBrush(ColorFromHex(GetWireColorHex(stripeColor))),
            StrokeThickness = Math.Max(0.6, lineWidth * 0.45),
            StrokeDashArray = new DoubleCollection { 4, 3 },
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
            Tag = new WireStripeTag { WireId = wire?.Id ?? Guid.Empty }
        };
        foreach (var p in points) stripe.Points.Add(new Point(p.X, p.Y));
        FormboardTheme.SetPreserveColors(stripe, true);
        SegmentsLayer.Children.Add(stripe);
    }

    /// <summary>
    /// Draws the wire's visible labels along the given path: each sits at its PositionT plus its
    /// Offset, centred, turned with the wire when it follows the wire's angle. A wire without
    /// labels shows the default wire-number label the PDF prints; its tag carries no LabelId, so
    /// its first move makes it one of the wire's labels.
    /// </summary>
    private void DrawWireLabels(FormboardWire wire, List<Point2D> points)
    {
        if (points.Count < 2) return;
        bool unlabelled = wire.Labels.Count == 0;
        foreach (var label in unlabelled ? [WireLabel.DefaultWireNumber()] : wire.Labels)
        {
            if (!label.IsVisible) continue;
            var text = WireLabelResolver.GetDisplayText(wire, label, _colorCodeStandard,
                ConnectorLibraryService.Instance.WireAttributeTemplates);
            if (string.IsNullOrWhiteSpace(text)) continue;

            var anchor = PointAtFraction(points, Math.Clamp(label.PositionT, 0, 1)).Item2;
            double x = anchor.X + label.Offset.X, y = anchor.Y + label.Offset.Y;
            var block = new CanvasText
            {
                Text = text,
                FontSize = label.FontSize > 0 ? label.FontSize : 10,
                FontFamily = new FontFamily(string.IsNullOrEmpty(label.FontFamily) ? "Ubuntu Mono" : label.FontFamily),
                Foreground = Brushes.Black
            };
            var border = new Border
            {
                Child = block,
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(6),
                Background = label.DisplayMode == WireLabelDisplayMode.Attached ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(166, 255, 255, 255)),
                Cursor = Cursors.Hand
            };
            var size = MeasureLabel(border, $"wirelabel|{text}|{block.FontSize}|{label.FontFamily}|{label.DisplayMode}");
            border.Tag = new WireLabelTag
            {
                Wire = wire,
                LabelId = unlabelled ? null : label.Id,
                PositionT = label.PositionT,
                CenterShift = new Point2D(size.Width / 2, size.Height / 2),
                Points = points
            };
            Canvas.SetLeft(border, x - size.Width / 2);
            Canvas.SetTop(border, y - size.Height / 2);
            if (label.FormboardFollowWireAngle) AlignWireLabel(border, points, x, y);
            else RotateWireLabel(border, label.Rotation);
            AttachLazyContextMenu(border, () => CreateFormboardWireContextMenu(wire));
            DesignatorsLayer.Children.Add(border);
        }
    }

    /// <summary>
    /// Shows the curve handles of a selected spline wire: a square on each interior waypoint
    /// (drag to reshape) and a small marker on each end. Wires from a native route show their
    /// span control handles instead.
    /// </summary>
    private void DrawSplineControlPoints(FormboardWire wire, List<Point2D> points)
    {
        if (HarnessOnlyRender) return;
        if (wire.ZukenSource != null && wire.ZukenSource.Segments.Any(s => s.CurveControlPoint.HasValue))
        {
            DrawNativeCurveControls(wire);
            return;
        }
        for (int i = 0; i < wire.Waypoints.Count; i++)
        {
            var wp = wire.Waypoints[i];
            var handle = new Border
            {
                Width = 10, Height = 10,
                Background = Brushes.White,
                BorderBrush = FormboardTheme.SelectionStroke, BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(2),
                Cursor = Cursors.SizeAll,
                Tag = new SplineControlPointTag { Wire = wire, WaypointIndex = i },
                ToolTip = "Drag to reshape the curve"
            };
            // Centred on the waypoint; the drag adds the half size back.
            Canvas.SetLeft(handle, wp.X - 5);
            Canvas.SetTop(handle, wp.Y - 5);
            DimensionsLayer.Children.Add(handle);
        }
        foreach (var end in new[] { points[0], points[^1] })
        {
            var marker = new Ellipse
            {
                Width = 6, Height = 6,
                Fill = FormboardTheme.SelectionStroke,
                IsHitTestVisible = false,
                Tag = new SplineEndpointMarkerTag(wire)
            };
            Canvas.SetLeft(marker, end.X - 3);
            Canvas.SetTop(marker, end.Y - 3);
            DimensionsLayer.Children.Add(marker);
        }
    }

    /// <summary>
    /// Draws a dimension: extension lines, the dimension line offset from the measured points,
    /// an arrowhead at each end and the value in a draggable label.
    /// </summary>
    private void DrawDimension(DimensionAnnotation dimension)
    {
        double sx = dimension.Start.X, sy = dimension.Start.Y, ex = dimension.End.X, ey = dimension.End.Y;
        double angle = Math.Atan2(ey - sy, ex - sx);
        double flip = dimension.IsFlipped ? -1.0 : 1.0;
        double nx = -Math.Sin(angle) * dimension.Offset * flip, ny = Math.Cos(angle) * dimension.Offset * flip;
        var ds = new Point(sx + nx, sy + ny);
        var de = new Point(ex + nx, ey + ny);
        var brush = GetCachedColorBrush(ColorFromHex(string.IsNullOrEmpty(dimension.Color) ? "#000000" : dimension.Color));
        bool selected = _selectedDimensions.Contains(dimension.Id);

        var visual = new Canvas { Tag = dimension, Cursor = Cursors.SizeAll };
        // A wide transparent line under the drawn one makes the thin dimension easy to grab.
        visual.Children.Add(new Line { X1 = ds.X, Y1 = ds.Y, X2 = de.X, Y2 = de.Y, Stroke = Brushes.Transparent, StrokeThickness = 10 });
        visual.Children.Add(new Line { X1 = sx, Y1 = sy, X2 = ds.X, Y2 = ds.Y, Stroke = brush, StrokeThickness = 0.5 });
        visual.Children.Add(new Line { X1 = ex, Y1 = ey, X2 = de.X, Y2 = de.Y, Stroke = brush, StrokeThickness = 0.5 });
        visual.Children.Add(new Line { X1 = ds.X, Y1 = ds.Y, X2 = de.X, Y2 = de.Y, Stroke = selected ? FormboardTheme.SelectionStroke : brush, StrokeThickness = selected ? 2 : 1 });
        DrawArrowHead(visual, ds, angle + Math.PI, dimension.ArrowSize, dimension.ArrowStyle, brush);
        DrawArrowHead(visual, de, angle, dimension.ArrowSize, dimension.ArrowStyle, brush);
        AttachLazyContextMenu(visual, () => CreateDimensionContextMenu(dimension));
        DimensionsLayer.Children.Add(visual);

        var text = dimension.DisplayText ?? "";
        if (text.Length == 0) return;
        var mid = new Point((ds.X + de.X) / 2, (ds.Y + de.Y) / 2);
        var label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Cursor = Cursors.Hand,
            Child = new CanvasText { Text = text, FontSize = dimension.FontSize > 0 ? dimension.FontSize : 10, FontFamily = new FontFamily("Ubuntu Mono"), Foreground = brush },
            Tag = new DimensionLabelTag { Dimension = dimension, MidPoint = mid }
        };
        var size = MeasureLabel(label, $"dim|{text}|{dimension.FontSize}");
        Canvas.SetLeft(label, mid.X + dimension.LabelOffset.Width - size.Width / 2);
        Canvas.SetTop(label, mid.Y + dimension.LabelOffset.Height - size.Height / 2);
        AttachLazyContextMenu(label, () => CreateDimensionContextMenu(dimension));
        DimensionsLayer.Children.Add(label);
    }

    private ContextMenu CreateDimensionContextMenu(DimensionAnnotation dimension)
    {
        var menu = new ContextMenu();
        var edit = new MenuItem { Header = "Edit Dimension...", FontWeight = FontWeights.SemiBold };
        edit.Click += (s, e) => PromptDimensionLength(dimension);
        menu.Items.Add(edit);
        var flip = new MenuItem { Header = "Flip Side" };
        flip.Click += (s, e) => { dimension.IsFlipped = !dimension.IsFlipped; _viewModel!.HasUnsavedChanges = true; RefreshCanvas(); };
        menu.Items.Add(flip);
        menu.Items.Add(new Separator());
        var delete = new MenuItem { Header = "Delete Dimension", Foreground = Brushes.DarkRed };
        delete.Click += (s, e) => { _viewModel?.DeleteDimension(dimension); RefreshCanvas(); };
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>Opens the dimension editor; Delete in the editor removes the dimension.</summary>
    private void PromptDimensionLength(DimensionAnnotation dimension)
    {
        if (_viewModel == null) return;
        var dialog = new DimensionEditDialog(dimension) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        if (dialog.WasDeleted) _viewModel.DeleteDimension(dimension);
        else _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>Draws an arrow along its path with its head (and tail head when shown).</summary>
    private void DrawArrowAnnotation(ArrowAnnotation arrow)
    {
        var points = ArrowPath.Points(arrow);
        if (points.Count < 2) return;
        var brush = GetCachedColorBrush(ColorFromHex(string.IsNullOrEmpty(arrow.Color) ? "#000000" : arrow.Color));
        var visual = new Canvas { Tag = arrow, Cursor = Cursors.SizeAll };
        var hit = new Polyline { Stroke = Brushes.Transparent, StrokeThickness = Math.Max(10, arrow.StrokeWidth + 8) };
        var line = new Polyline { Stroke = brush, StrokeThickness = arrow.StrokeWidth, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        foreach (var p in points)
        {
            hit.Points.Add(new Point(p.X, p.Y));
            line.Points.Add(new Point(p.X, p.Y));
        }
        visual.Children.Add(hit);
        visual.Children.Add(line);
        DrawArrowHead(visual, new Point(arrow.End.X, arrow.End.Y), ArrowPath.EndAngle(arrow), arrow.HeadSize, arrow.HeadStyle, brush);
        if (arrow.ShowTailHead)
            DrawArrowHead(visual, new Point(arrow.Start.X, arrow.Start.Y), ArrowPath.StartAngle(arrow), arrow.HeadSize, arrow.HeadStyle, brush);
        AttachLazyContextMenu(visual, () => CreateArrowContextMenu(arrow));
        DimensionsLayer.Children.Add(visual);
    }

    /// <summary>Sets or removes (null) the light- or dark-mode render of an image.</summary>
    private void ApplyImageAppearance(FormboardImage image, byte[]? bytes, bool isDark)
    {
        if (isDark) image.DarkImageData = bytes;
        else image.LightImageData = bytes;
        _fbImageCache.Remove(image.Id);
        if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>Re-selects the image so panels bound to the selection show its new appearance.</summary>
    private void ReloadAppearancePanel(FormboardImage image)
    {
        if (_viewModel == null) return;
        _viewModel.SelectedObject = null;
        _viewModel.SelectedObject = image;
    }

    /// <summary>Shows or hides wire labels board-wide and stores the choice with the sheet.</summary>
    private void ApplyLabelVisibility(bool visible)
    {
        _showWireLabels = visible;
        if (_viewModel != null)
        {
            _viewModel.Data.DefaultShowWireLabels = visible;
            _viewModel.HasUnsavedChanges = true;
        }
        RequestCanvasRefresh();
    }

    private void ApplyLooseEndLabelVisibility(FormboardLooseEnd looseEnd, bool show)
    {
        looseEnd.ShowLabel = show;
        if (_viewModel != null) _viewModel.HasUnsavedChanges = true;
        RefreshCanvas();
    }

    /// <summary>
    /// Attaches the label to the wire its leader now points at (or, without a leader, the wire
    /// under the label). Nothing changes when no bundle is within reach.
    /// </summary>
    private void ReassignBranchLabelWire(BranchLabel label)
    {
        if (_viewModel == null) return;
        var target = label.ShowLeaderLine && label.LeaderLineEndPoint is { } end ? end : label.Position;
        var hit = FindClosestBundlePoint(target, 40);
        if (hit == null) return;
        BranchLabelAttachment.Attach(label, hit.Value.Wire,
            hit.Value.Wire.GetVisualPoints(_viewModel.Data?.StubOutLength ?? 0), hit.Value.Point);
    }

    /// <summary>The connector's pin matching a wire end's pin: by id, then by number; the old pin when neither matches.</summary>
    private static ConnectorPin ResolvePinForConnector(Connector connector, ConnectorPin pin)
    {
        if (pin == null) return pin!;
        return connector.Pins.FirstOrDefault(p => p.Id == pin.Id)
            ?? connector.Pins.FirstOrDefault(p => !string.IsNullOrEmpty(pin.Number) && p.Number == pin.Number)
            ?? pin;
    }

    /// <summary>True when the wire end sits on an endpoint that is part of the current drag selection.</summary>
    private bool BranchDragTargetsWireEnd(FormboardNode? node, FormboardSplice? splice, FormboardLooseEnd? looseEnd)
    {
        return node != null && _selectedNodes.Contains(node.Id)
            || splice != null && _selectedSplices.Contains(splice.Id)
            || looseEnd != null && _selectedLooseEnds.Contains(looseEnd.Id);
    }

    /// <summary>True when a splice sits on the point (within 1 unit).</summary>
    private bool WaypointIsSplice(Point2D point)
    {
        return _viewModel != null && _viewModel.Splices.Any(s => s.Position.DistanceTo(point) < 1.0);
    }

    /// <summary>Clicking a leg's length label edits that leg.</summary>
    private void SetLegLength(FormboardWire wire, int legIndex, WireLeg? leg, List<Point2D> points)
    {
        if (leg is not { } l || points.Count < 2) return;
        OpenSegmentOrLegProperties(wire, l.StartSegment);
    }

    /// <summary>
    /// Stretches one leg to the target length: its interior points are scaled about the leg's
    /// start and everything after the leg moves with its end. When the leg ends at the wire's
    /// end, that endpoint (node, splice or loose end) moves instead.
    /// </summary>
    private static void ApplyLegLengthConstraint(FormboardWire wire, WireLeg leg, List<Point2D> allPoints, double currentLength, double targetLength)
    {
        if (currentLength < 0.001 || targetLength <= 0 || leg.EndSegment >= allPoints.Count) return;
        double scale = targetLength / currentLength;
        var origin = allPoints[leg.StartSegment];
        var oldEnd = allPoints[leg.EndSegment];
        var newEnd = new Point2D(origin.X + (oldEnd.X - origin.X) * scale, origin.Y + (oldEnd.Y - origin.Y) * scale);
        double dx = newEnd.X - oldEnd.X, dy = newEnd.Y - oldEnd.Y;
        int last = allPoints.Count - 1;
        for (int i = leg.StartSegment + 1; i <= last; i++)
        {
            var p = allPoints[i];
            var moved = i <= leg.EndSegment
                ? new Point2D(origin.X + (p.X - origin.X) * scale, origin.Y + (p.Y - origin.Y) * scale)
                : new Point2D(p.X + dx, p.Y + dy);
            // Point 0 and the last point are the wire's ends; the others are waypoints shifted by one.
            if (i < last) wire.Waypoints[i - 1] = moved;
        }
        if (wire.EndSplice != null) wire.EndSplice.Position = new Point2D(wire.EndSplice.Position.X + dx, wire.EndSplice.Position.Y + dy);
        else if (wire.EndLooseEnd != null) wire.EndLooseEnd.Position = new Point2D(wire.EndLooseEnd.Position.X + dx, wire.EndLooseEnd.Position.Y + dy);
        else if (wire.EndNode != null) wire.EndNode.Position = new Point2D(wire.EndNode.Position.X + dx, wire.EndNode.Position.Y + dy);
    }

    /// <summary>
    /// The leg editor opened from a leg label: the segment-length editor in leg mode, which
    /// stores and applies the typed leg length when it closes with OK.
    /// </summary>
    private sealed class LegLengthEditorDialog : SegmentLengthEditorDialog
    {
        private readonly FormboardWire _legWire;
        private readonly WireLeg _leg;
        private readonly int _legNumber;
        private readonly FormboardViewModel _owner;

        public LegLengthEditorDialog(WireLeg leg, FormboardWire wire, int legIndex, FormboardViewModel viewModel)
            : base(wire, legIndex, leg.StartSegment, leg.EndSegment, $"Leg {legIndex + 1}", viewModel)
        {
            _legWire = wire; _leg = leg; _legNumber = legIndex; _owner = viewModel;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (DialogResult != true || LegTargetLengthPoints is not { } target) return;
            var points = _legWire.GetAllPoints();
            double current = 0;
            for (int i = _leg.StartSegment; i < _leg.EndSegment && i + 1 < points.Count; i++)
                current += points[i].DistanceTo(points[i + 1]);
            _legWire.LegLengthConstraints[_legNumber] = target;
            ApplyLegLengthConstraint(_legWire, _leg, points, current, target);
            _owner.HasUnsavedChanges = true;
        }
    }
}
