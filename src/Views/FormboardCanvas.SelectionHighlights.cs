/*
 * Draws the selection overlays for the canvas. The pin-endpoint and covered-segment refreshes run
 * first. Then each selection set (nodes, splices, branch nodes, loose ends, annotations, images,
 * notes, tables, wires, arrows, shapes, dimensions, dimension labels) is walked in turn. Each
 * selected id is resolved against the view model, or for tables against TablesLayer. A
 * non-hit-testable shape is then added to AnnotationsLayer at the item's canvas coordinates, so
 * clicks still reach the real elements. Most overlays are tagged "selHighlight:{id}", but
 * dimension labels get their own Border restyled instead. A sidebar hover outline for a branch
 * label is appended last.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class FormboardCanvas
    {
        /// <summary>Selection rendering: overlays ON TOP of rendered elements.
        /// Elements are NEVER mutated (except dimension label borders) — overlays are IsHitTestVisible=false
        /// so clicks pass through to the actual elements below.</summary>
        private void DrawMultiSelectionHighlights()
        {
            // These two refreshes run before the early return below, so they still happen when
            // nothing is multi-selected.
            RefreshCoveredSegmentHighlights();
            RefreshPinEndpointMarkers();

            // Because of this return, the sidebar hover outline at the end of the method is also
            // drawn only while at least one item is selected.
            if (TotalMultiSelectionCount == 0) return;

            var highlightColor = FormboardTheme.SelectionStroke;
            var highlightFill = FormboardTheme.SelectionFill;

            // Multi-selected nodes — stroke follows the real (possibly rotated) image, not its layout box
            foreach (var nodeId in _selectedNodes)
            {
                // Each id is looked up by a linear scan. Ids with no matching node, or a null view
                // model, produce no outline, and the same holds for every loop below.
                var node = _viewModel?.Nodes.FirstOrDefault(n => n.Id == nodeId);
                if (node != null)
                {
                    // The outline is sized from the same image source, anchor and height used to
                    // render the node, so it matches the drawn picture rather than a fixed box.
                    ResolveNodeImageSource(node, out var nodeSrc, out var nodeAnchor, out var nodeHeight);
                    var nodeBox = HarnessNodeGeometry.DisplayBox(node, HarnessNodeGeometry.AspectOf(nodeSrc), nodeHeight);
                    double nw = nodeBox.Item1, nh = nodeBox.Item2;
                    // A horizontally flipped node mirrors its anchor. For example, an anchor X of
                    // 0.25 becomes 0.75, keeping the outline pinned to the same point on the
                    // flipped image.
                    double anchorX = node.GetFlippedH() ? 1.0 - nodeAnchor.X : nodeAnchor.X;

                    // The brackets are 8 units larger than the image, giving a 4-unit margin on
                    // every side.
                    var outline = CreateConnectorSelectionBrackets(nw + 8, nh + 8);
                    if (node.Rotation != 0)
                        outline.RenderTransform = new RotateTransform(node.Rotation, anchorX * nw + 4, nodeAnchor.Y * nh + 4);
                    // The tag carries the item id in the form "selHighlight:{id}", which every
                    // overlay in this method follows except the sidebar outline.
                    outline.Tag = $"selHighlight:{node.Id}";
                    // Node.Position is the anchor point on the canvas. For example, a node at
                    // (100,50) with a 40x20 box and anchor (0.5,0.5) gets a 48x28 outline whose
                    // top-left is at (76,36).
                    Canvas.SetLeft(outline, node.Position.X - anchorX * nw - 4);
                    Canvas.SetTop(outline, node.Position.Y - nodeAnchor.Y * nh - 4);
                    AnnotationsLayer.Children.Add(outline);
                }
            }
            // Multi-selected splices
            foreach (var spliceId in _selectedSplices)
            {
                var sp = _viewModel?.Splices.FirstOrDefault(s => s.Id == spliceId);
                if (sp != null)
                {
                    // Use a transparent rounded rect — NOT a bracket. Brackets on a small splice visually
                    // dominate the dot and make the canvas look cluttered for every selected splice.
                    var hl = new System.Windows.Shapes.Rectangle
                    {
                        Width = sp.Size * 2 + 12, Height = sp.Size * 2 + 12,
                        Stroke = highlightColor, StrokeThickness = 2, Fill = highlightFill,
                        RadiusX = 6, RadiusY = 6,
                        IsHitTestVisible = false
                    };
                    hl.Tag = $"selHighlight:{sp.Id}";
                    Canvas.SetLeft(hl, sp.Position.X - sp.Size - 6);
                    Canvas.SetTop(hl, sp.Position.Y - sp.Size - 6);
                    AnnotationsLayer.Children.Add(hl);
                }
            }
            // Multi-selected branch nodes
            foreach (var bnId in _selectedBranchNodes)
            {
                var bn = _viewModel?.BranchNodes.FirstOrDefault(b => b.Id == bnId);
                if (bn != null)
                {
                    // Branch nodes get a fixed 24-unit circle centred on their position, whatever
                    // their own size.
                    var hl = new System.Windows.Shapes.Ellipse
                    {
                        Width = 24, Height = 24, Stroke = highlightColor,
                        StrokeThickness = 2, Fill = highlightFill, IsHitTestVisible = false
                    };
                    hl.Tag = $"selHighlight:{bn.Id}";
                    Canvas.SetLeft(hl, bn.Position.X - 12);
                    Canvas.SetTop(hl, bn.Position.Y - 12);
                    AnnotationsLayer.Children.Add(hl);
                }
            }
            // Multi-selected loose ends — same transparent ellipse style as branch nodes above.
            foreach (var leId in _selectedLooseEnds)
            {
                var le = _viewModel?.LooseEnds.FirstOrDefault(l => l.Id == leId);
                if (le != null)
                {
                    // The circle radius is the loose end's Size plus 8. Size 4 gives r = 12, a
                    // 24-unit circle with its top-left at Position minus 12.
                    double r = le.Size + 8;
                    var hl = new System.Windows.Shapes.Ellipse
                    {
                        Width = r * 2, Height = r * 2,
                        Stroke = highlightColor, StrokeThickness = 2, Fill = highlightFill,
                        IsHitTestVisible = false
                    };
                    hl.Tag = $"selHighlight:{le.Id}";
                    Canvas.SetLeft(hl, le.Position.X - r);
                    Canvas.SetTop(hl, le.Position.Y - r);
                    AnnotationsLayer.Children.Add(hl);
                }
            }
            // Multi-selected annotations
            foreach (var annId in _selectedAnnotations)
            {
                var ann = _viewModel?.Annotations.FirstOrDefault(a => a.Id == annId);
                if (ann != null)
                {
                    // The rendered element is found by comparing its Tag with the annotation
                    // object itself; Tag is an object, so this is a reference match. Highlight
                    // rectangles carry string tags and never match. If no rendered element is
                    // found, the annotation gets no highlight.
                    var elem = AnnotationsLayer.Children.OfType<FrameworkElement>()
                        .FirstOrDefault(v => v.Tag == ann);
                    if (elem != null)
                    {
                        // Measuring with unbounded space yields the element's natural size, which
                        // is used even if it has not been laid out yet.
                        elem.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        var sz = elem.DesiredSize;
                        var hl = new System.Windows.Shapes.Rectangle
                        {
                            Width = sz.Width + 8, Height = sz.Height + 8,
                            Stroke = highlightColor, StrokeThickness = 2,
                            Fill = highlightFill, RadiusX = 4, RadiusY = 4,
                            IsHitTestVisible = false
                        };
                        hl.Tag = $"selHighlight:{ann.Id}";
                        // Annotation Position is the top-left corner, so the halo is offset by its
                        // 4-unit margin and rotated about its own centre to follow the
                        // annotation's rotation.
                        hl.RenderTransformOrigin = new Point(0.5, 0.5);
                        hl.RenderTransform = new RotateTransform(ann.Rotation);
                        Canvas.SetLeft(hl, ann.Position.X - 4);
                        Canvas.SetTop(hl, ann.Position.Y - 4);
                        AnnotationsLayer.Children.Add(hl);
                    }
                }
            }
            // Multi-selected images — sized to the image's scaled dimensions, centred on its position.
            foreach (var imgId in _selectedImages)
            {
                var img = _viewModel?.Images.FirstOrDefault(i => i.Id == imgId);
                if (img != null)
                {
                    // Image Position is the centre, and the displayed size is the stored Size
                    // times Scale. A 200x100 image at scale 0.5 at (300,300) gets a 108x58 frame
                    // with its top-left at (246,221).
                    var fitW = img.Size.Width * img.Scale;
                    var fitH = img.Size.Height * img.Scale;
                    var hl = new System.Windows.Shapes.Rectangle
                    {
                        Width = fitW + 8, Height = fitH + 8,
                        Stroke = highlightColor, StrokeThickness = 2,
                        Fill = System.Windows.Media.Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    hl.Tag = $"selHighlight:{img.Id}";
                    // The rotation pivot is the frame centre, which coincides with the image's
                    // centre position.
                    if (img.Rotation != 0)
                        hl.RenderTransform = new RotateTransform(img.Rotation,
                            (fitW + 8) / 2, (fitH + 8) / 2);
                    Canvas.SetLeft(hl, img.Position.X - fitW / 2 - 4);
                    Canvas.SetTop(hl, img.Position.Y - fitH / 2 - 4);
                    AnnotationsLayer.Children.Add(hl);
                }
            }
            // Multi-selected notes
            foreach (var noteId in _selectedNotes)
            {
                var note = _viewModel?.Notes.FirstOrDefault(n => n.Id == noteId);
                if (note != null)
                {
                    var hl = new System.Windows.Shapes.Rectangle
                    {
                        Width = note.Size.Width + 8, Height = note.Size.Height + 8,
                        Stroke = highlightColor, StrokeThickness = 2,
                        Fill = highlightFill, RadiusX = 4, RadiusY = 4,
                        IsHitTestVisible = false
                    };
                    hl.Tag = $"selHighlight:{note.Id}";
                    Canvas.SetLeft(hl, note.Position.X - 4);
                    Canvas.SetTop(hl, note.Position.Y - 4);
                    AnnotationsLayer.Children.Add(hl);
                }
            }
            // Multi-selected tables
            foreach (var child in TablesLayer.Children)
            {
                // Tables are resolved from the rendered children of TablesLayer, not from the view
                // model. Only children whose Tag is a selected ConnectionTable are outlined.
                if (child is FrameworkElement fe && fe.Tag is ConnectionTable t && _selectedTables.Contains(t.Id))
                {
                    // Before layout has run, ActualWidth and ActualHeight are 0, so DesiredSize is
                    // used instead. If both are still 0, the table is skipped.
                    double w = fe.ActualWidth > 0 ? fe.ActualWidth : fe.DesiredSize.Width;
                    double h = fe.ActualHeight > 0 ? fe.ActualHeight : fe.DesiredSize.Height;
                    if (w <= 0 || h <= 0) continue;
                    double x = Canvas.GetLeft(fe), y = Canvas.GetTop(fe);
                    // Canvas.GetLeft and GetTop return NaN when no position has been set, and an
                    // overlay placed there would be meaningless, so such tables are skipped.
                    if (double.IsNaN(x) || double.IsNaN(y)) continue;
                    var hl = new System.Windows.Shapes.Rectangle
                    {
                        Width = w + 8, Height = h + 8,
                        Stroke = highlightColor, StrokeThickness = 2,
                        Fill = highlightFill, RadiusX = 6, RadiusY = 6,
                        IsHitTestVisible = false
                    };
                    hl.Tag = $"selHighlight:{t.Id}";
                    Canvas.SetLeft(hl, x - 4);
                    Canvas.SetTop(hl, y - 4);
                    AnnotationsLayer.Children.Add(hl);
                }
            }
            // Wires whose both ends are selected
            if (_viewModel != null && _showWires)
            {
                foreach (var wire in _viewModel.Wires)
                {
                    bool isStartSelected =
                        (wire.StartNode != null && _selectedNodes.Contains(wire.StartNode.Id)) ||
                        (wire.StartSplice != null && _selectedSplices.Contains(wire.StartSplice.Id)) ||
                        (wire.StartLooseEnd != null && _selectedLooseEnds.Contains(wire.StartLooseEnd.Id));
                    bool isEndSelected =
                        (wire.EndNode != null && _selectedNodes.Contains(wire.EndNode.Id)) ||
                        (wire.EndSplice != null && _selectedSplices.Contains(wire.EndSplice.Id)) ||
                        (wire.EndLooseEnd != null && _selectedLooseEnds.Contains(wire.EndLooseEnd.Id));

                    if (isStartSelected && isEndSelected)
                    {
                        // The halo follows the wire's drawn path point by point. Paths with fewer
                        // than two points cannot form a line and are skipped.
                        var path = GetWireVisualPath(wire);
                        if (path.Count < 2) continue;

                        // A wide, semi-transparent stroke sits under and around the wire, so the
                        // wire itself stays visible through it.
                        var hl = new System.Windows.Shapes.Polyline
                        {
                            Stroke = highlightColor,
                            StrokeThickness = 6,
                            Opacity = 0.4,
                            StrokeLineJoin = PenLineJoin.Round,
                            IsHitTestVisible = false,
                            Tag = $"selHighlight:{wire.Id}"
                        };
                        foreach (var p in path) hl.Points.Add(new Point(p.X, p.Y));
                        AnnotationsLayer.Children.Add(hl);
                    }
                }
            }
            // Multi-selected arrows — highlight the actual tail→...→head polyline, plus vertex
            // grips on each selected arrow so it can be re-pointed.
            foreach (var arrowId in _selectedArrows)
            {
                var arrow = _viewModel?.Arrows.FirstOrDefault(a => a.Id == arrowId);
                if (arrow != null)
                {
                    var hl = new System.Windows.Shapes.Polyline
                    {
                        Points = new PointCollection(ArrowPath.Points(arrow).Select(p => new Point(p.X, p.Y))),
                        Stroke = highlightColor, StrokeThickness = arrow.StrokeWidth + 4,
                        StrokeLineJoin = PenLineJoin.Round,
                        Opacity = 0.4, IsHitTestVisible = false,
                        Tag = $"selHighlight:{arrow.Id}"
                    };
                    AnnotationsLayer.Children.Add(hl);
                    // Grips are added for every selected arrow, right after its halo, so that its
                    // points can be re-pointed.
                    DrawArrowPointGrips(arrow, highlightColor);
                }
            }
            // Multi-selected shapes — the halo traces the shape's own outline (line: its segment;
            // rect/ellipse: its bounding box).
            foreach (var shapeId in _selectedShapes)
            {
                var shape = _viewModel?.Shapes.FirstOrDefault(s => s.Id == shapeId);
                if (shape != null)
                {
                    // Shape kind is compared with the exact string "Line". Any other kind is
                    // outlined by the bounding box of Start and End.
                    if (shape.Kind == "Line")
                    {
                        // The line halo copies the segment's endpoints and uses round caps, so the
                        // glow also covers the ends.
                        var l = new System.Windows.Shapes.Line
                        {
                            X1 = shape.Start.X, Y1 = shape.Start.Y,
                            X2 = shape.End.X, Y2 = shape.End.Y,
                            Stroke = highlightColor, StrokeThickness = shape.StrokeWidth + 4,
                            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                            Opacity = 0.4, IsHitTestVisible = false,
                            Tag = $"selHighlight:{shape.Id}"
                        };
                        AnnotationsLayer.Children.Add(l);
                    }
                    else
                    {
                        var hl = new System.Windows.Shapes.Rectangle
                        {
                            Width = Math.Abs(shape.End.X - shape.Start.X) + 8,
                            Height = Math.Abs(shape.End.Y - shape.Start.Y) + 8,
                            Stroke = highlightColor, StrokeThickness = 2,
                            Fill = highlightFill, RadiusX = 4, RadiusY = 4,
                            IsHitTestVisible = false,
                            Tag = $"selHighlight:{shape.Id}"
                        };
                        Canvas.SetLeft(hl, Math.Min(shape.Start.X, shape.End.X) - 4);
                        Canvas.SetTop(hl, Math.Min(shape.Start.Y, shape.End.Y) - 4);
                        AnnotationsLayer.Children.Add(hl);
                    }
                }
            }
            // Multi-selected dimensions — traces the measurement line (offset perpendicular to the run)
            // instead of a bounding box.
            foreach (var dimId in _selectedDimensions)
            {
                var dim = _viewModel?.Dimensions.FirstOrDefault(d => d.Id == dimId);
                if (dim != null)
                {
                    // The angle of the run plus a quarter turn gives the perpendicular direction
                    // in which the measurement line is offset.
                    double ang = Math.Atan2(dim.End.Y - dim.Start.Y, dim.End.X - dim.Start.X) + Math.PI / 2;
                    // A flipped dimension moves its measurement line to the other side of the run.
                    double s = dim.IsFlipped ? -1.0 : 1.0;
                    double ox = Math.Cos(ang) * dim.Offset * s;
                    double oy = Math.Sin(ang) * dim.Offset * s;
                    // For Start (0,0), End (100,0) and Offset 10, the angle is π/2, giving ox ≈ 0
                    // and oy = 10. The halo then runs from (0,10) to (100,10), or at y = -10 when
                    // flipped.
                    var a = new Point(dim.Start.X + ox, dim.Start.Y + oy);
                    var b = new Point(dim.End.X + ox, dim.End.Y + oy);
                    var l = new System.Windows.Shapes.Line
                    {
                        X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                        Stroke = highlightColor, StrokeThickness = 5,
                        Opacity = 0.4, IsHitTestVisible = false,
                        Tag = $"selHighlight:{dim.Id}"
                    };
                    AnnotationsLayer.Children.Add(l);
                }
            }
            // Multi-selected dimension labels — the label's own border is stroked with the highlight color.
            foreach (var labelDimId in _selectedDimensionLabels)
            {
                // Each selected label id triggers a full scan of DimensionsLayer. The label's
                // existing Border is restyled in place; no overlay is added.
                foreach (var child in DimensionsLayer.Children)
                {
                    if (child is Border lb && lb.Tag is DimensionLabelTag tag && tag.Dimension.Id == labelDimId)
                    {
                        // This is the one place where a rendered element itself is changed, and
                        // this method does not restore the previous brush or thickness.
                        lb.BorderBrush = highlightColor;
                        lb.BorderThickness = new Thickness(1.5);
                    }
                }
            }

            // Sidebar hover highlight — a temporary outline around the label matching a Labels-tab row.
            // Kept in AnnotationsLayer, never changes what's selected or where the label sits.
            if (_sidebarHighlightId != Guid.Empty && _viewModel?.Data != null)
            {
                var hlLabel = _viewModel.Data.BranchLabels.FirstOrDefault(l => l.Id == _sidebarHighlightId);
                if (hlLabel != null)
                {
                    // The helper returns the label's outline width and height plus a vertical
                    // offset from its Position to the box centre.
                    var (hw, hh, yOffset) = BranchLabelOutlineBox(hlLabel);
                    var hlBox = new System.Windows.Shapes.Rectangle
                    {
                        Width = hw + 4, Height = hh + 4,
                        Stroke = highlightColor,
                        StrokeThickness = Math.Max(hlLabel.BorderWidth, 2),
                        RadiusX = Math.Min(hlLabel.CornerRadius + 2, hh / 2),
                        RadiusY = Math.Min(hlLabel.CornerRadius + 2, hh / 2),
                        IsHitTestVisible = false,
                        Tag = LabelSelectionOutlineTag,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(hlLabel.Rotation)
                    };
                    // Label Position is the horizontal centre, with the vertical centre shifted by
                    // yOffset. The box is placed around that point and rotated about its own
                    // centre to match the label.
                    Canvas.SetLeft(hlBox, hlLabel.Position.X - hw / 2 - 2);
                    Canvas.SetTop(hlBox, hlLabel.Position.Y + yOffset - hh / 2 - 2);
                    AnnotationsLayer.Children.Add(hlBox);
                }
            }
        }
    }
}
