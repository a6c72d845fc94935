/*
 * Turns shape annotations into WPF visuals on the dimensions layer, and draws the temporary
 * previews shown while a shape or fixture tool is dragged. DrawShapeAnnotation sends each
 * committed shape down one path: print pages go to DrawPrintPage, fixtures to BuildFixtureVisual,
 * and every other kind to BuildShapeVisual. It then tags the visual with its model, gives it a
 * lazily built context menu, and adds a flag when the shape is a revision cloud. The previews
 * reuse those same builders, drawn translucent and not hit-testable, and share the single
 * _shapePreviewEl field. Each preview update calls RemoveShapePreview first, so a new preview
 * replaces the old one rather than piling up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public partial class FormboardCanvas : UserControl
{
    /// <summary>
    /// The angle is the direction the line travels into the tip, because each barb point is placed
    /// at tip minus size along angle±30°. For example, angle 0 with size 10 gives barbs at
    /// (tip.X−8.66, tip.Y+5) and (tip.X−8.66, tip.Y−5), trailing back to the left.
    /// </summary>
    private void DrawArrowHead(Canvas parent, Point tip, double angle, double size, ArrowStyle style, SolidColorBrush color)
    {
        // None returns early, and any style the switch below does not list also falls through
        // without adding anything.
        if (style is ArrowStyle.None)
        {
            return;
        }

        // Thirty degrees either side of the shaft, which gives the Filled and Open heads a 60°
        // opening.
        var halfAngle = Math.PI / 6.0;

        switch (style)
        {
            case ArrowStyle.Filled:
            {
                var p1 = new Point(tip.X - (size * Math.Cos(angle - halfAngle)), tip.Y - (size * Math.Sin(angle - halfAngle)));
                var p2 = new Point(tip.X - (size * Math.Cos(angle + halfAngle)), tip.Y - (size * Math.Sin(angle + halfAngle)));
                var poly = new Polygon
                {
                    Points = new PointCollection { tip, p1, p2 },
                    Fill = color,
                    Stroke = color,
                    StrokeThickness = 1
                };

                parent.Children.Add(poly);
                break;
            }
            case ArrowStyle.Open:
            {
                var p1 = new Point(tip.X - (size * Math.Cos(angle - halfAngle)), tip.Y - (size * Math.Sin(angle - halfAngle)));
                var p2 = new Point(tip.X - (size * Math.Cos(angle + halfAngle)), tip.Y - (size * Math.Sin(angle + halfAngle)));
                // The points go in the order p1, tip, p2 and are not closed, so the result is a V
                // with no base.
                var poly = new Polyline
                {
                    Points = new PointCollection { p1, tip, p2 },
                    Stroke = color,
                    StrokeThickness = 1.5,
                    Fill = Brushes.Transparent
                };

                parent.Children.Add(poly);
                break;
            }
            case ArrowStyle.Dot:
            {
                // The dot's diameter is size, and its top-left is offset by the radius so the
                // circle is centred on the tip.
                var radius = size / 2;
                var ellipse = new Ellipse
                {
                    Width = size,

                    Height = size,
                    Fill = color
                };

                Canvas.SetLeft(ellipse, tip.X - radius);
                Canvas.SetTop(ellipse, tip.Y - radius);
                parent.Children.Add(ellipse);
                break;
            }
            case ArrowStyle.Tick:
            {
                var half = size / 2;
                // The tick is a stroke of total length size, centred on the tip and turned 45°
                // from the line direction. With angle 0 and size 8 it runs from tip−(2.83, 2.83)
                // to tip+(2.83, 2.83).
                var perp = angle + (Math.PI / 4.0);

                var line = new Line
                {
                    X1 = tip.X - (half * Math.Cos(perp)),

                    Y1 = tip.Y - (half * Math.Sin(perp)),
                    X2 = tip.X + (half * Math.Cos(perp)),
                    Y2 = tip.Y + (half * Math.Sin(perp)),
                    Stroke = color,
                    StrokeThickness = 2
                };

                parent.Children.Add(line);
                break;
            }
        }
    }

    /// <summary>
    /// Draws one committed shape annotation on the dimension layer, parallel to
    /// DrawDimension/DrawLabel.
    /// </summary>
    private void DrawShapeAnnotation(ShapeAnnotation shape)
    {
        // Print pages have their own drawing routine.
        if (PrintPages.IsPage(shape))
        {
            // Returning here keeps a print page from also being drawn a second time as a plain
            // shape.
            DrawPrintPage(shape);
            return;
        }

        // Fixtures draw their own geometry; plain shapes keep the shared builder.
        var visual = ShapeFixtures.IsFixture(shape)
            ? BuildFixtureVisual(shape)
            : BuildShapeVisual(shape.Kind, new Point(shape.Start.X, shape.Start.Y), new Point(shape.End.X, shape.End.Y),
                shape.StrokeColor, shape.StrokeWidth, shape.FillColor, isPreview: false);

        // The Tag links the visual back to its ShapeAnnotation model; the menu factory only runs
        // when the menu is first needed.
        visual.Tag = shape;
        AttachLazyContextMenu(visual, () => CreateShapeContextMenu(shape));
        DimensionsLayer.Children.Add(visual);

        // A revision cloud carries a flag showing its label.
        if (RevisionCloud.IsCloud(shape))
        {
            // The flag is a separate element added after the cloud, so it renders above the
            // cloud's outline.
            DrawRevisionCloudFlag(shape);
        }
    }

    /// <summary>
    /// The scalloped outline PathGeometry for a cloud of exactly the drawn size, through the shared
    /// RevisionCloud arc builder.
    /// </summary>
    private static Geometry RevisionCloudGeometry(double x, double y, double w, double h)
    {
        // Outline supplies a start point and a sequence of (control, end) pairs, and each pair
        // becomes one quadratic Bézier scallop of a closed, filled figure.
        var (start, arcs) = RevisionCloud.Outline(x, y, w, h);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(start.X, start.Y), isFilled: true, isClosed: true);
            foreach (var (control, end) in arcs)
            {
                context.QuadraticBezierTo(new Point(control.X, control.Y), new Point(end.X, end.Y), true, true);
            }
        }

        // Freezing makes the geometry read-only. BuildShapeVisual hands this one instance to both
        // the visible path and the hit path.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// The cloud's flag: a small polygon placed by RevisionCloud.Flag, with the shape's label
    /// centered on RevisionCloud.FlagLabelCenter.
    /// </summary>
    private void DrawRevisionCloudFlag(ShapeAnnotation shape)
    {
        var brush = new SolidColorBrush(ColorFromHex(shape.StrokeColor));
        // The flag's Tag is a RevisionFlagTag rather than the shape itself, which lets it be told
        // apart from the cloud body that carries the bare shape.
        var visual = new Canvas
        {
            // SizeAll cursor marks the flag as movable.
            Cursor = Cursors.SizeAll,
            Tag = new RevisionFlagTag { Shape = shape }
        };

        // The white fill hides whatever lies behind the flag. The stroke never goes thinner than
        // 0.5, even when the shape's own stroke width is smaller.
        var flagPath = new Polygon
        {
            Points = new PointCollection(RevisionCloud.Flag(shape).Select(p => new Point(p.X, p.Y))),
            Fill = Brushes.White,
            Stroke = brush,
            StrokeThickness = Math.Max(0.5, shape.StrokeWidth),
            StrokeLineJoin = PenLineJoin.Round
        };
        visual.Children.Add(flagPath);

        var legend = new CanvasText
        {
            Text = shape.Label ?? "",
            FontSize = 8,
            FontFamily = new FontFamily("Arial"),
            FontWeight = FontWeights.Bold,
            Foreground = brush,
            IsHitTestVisible = false
        };

        // Measuring against unbounded space fills in DesiredSize, and the placement below needs
        // it. The label is centred by subtracting half its size: a 20-wide label centred at x =
        // 100 gets Left = 90.
        legend.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var legendAt = RevisionCloud.FlagLabelCenter(shape);
        Canvas.SetLeft(legend, legendAt.X - (legend.DesiredSize.Width / 2.0));
        Canvas.SetTop(legend, legendAt.Y - (legend.DesiredSize.Height / 2.0));
        visual.Children.Add(legend);
        AttachLazyContextMenu(visual, () => CreateShapeContextMenu(shape));
        DimensionsLayer.Children.Add(visual);
    }

    /// <summary>
    /// Builds one shape annotation's visual (line vs rectangle/ellipse), with a transparent
    /// wider-line variant of the same geometry behind it as the hit target so thin strokes
    /// are still easy to right-click/select.
    /// </summary>
    private FrameworkElement BuildShapeVisual(string kind, Point start, Point end, string strokeHex, double strokeWidth, string fillHex, bool isPreview)
    {
        // An empty fillHex gives a null fill, and later that null decides whether the interior can
        // be clicked at all.
        var stroke = new SolidColorBrush(ColorFromHex(strokeHex));
        var fill = string.IsNullOrEmpty(fillHex) ? null : new SolidColorBrush(ColorFromHex(fillHex));
        const double HitSlop = 12;

        var container = new Canvas();
        // A preview is drawn at 55% opacity and is never a hit-test result, so it cannot become a
        // click target during the drag.
        if (isPreview)
        {
            container.Opacity = 0.55;
            container.IsHitTestVisible = false;
        }

        if (kind == "Line")
        {
            // Previews get no hit target. For committed lines, a transparent 12-wide copy is added
            // first, so it sits beneath the visible stroke and widens the clickable band.
            if (!isPreview)
            {
                container.Children.Add(new Line
                {
                    X1 = start.X,
                    Y1 = start.Y,
                    X2 = end.X,
                    Y2 = end.Y,
                    Stroke = Brushes.Transparent,
                    StrokeThickness = HitSlop
                });
            }

            container.Children.Add(new Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                Stroke = stroke,
                StrokeThickness = strokeWidth,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
        else
        {
            // The drag box is normalised so any drag direction works, and width and height are
            // held to at least 1. Dragging from (50, 40) to (20, 40) gives x = 20, y = 40, w = 30,
            // h = 1.
            var x = Math.Min(start.X, end.X);
            var y = Math.Min(start.Y, end.Y);
            var w = Math.Max(1, Math.Abs(end.X - start.X));

            var h = Math.Max(1, Math.Abs(end.Y - start.Y));

            if (kind == "RevisionCloud")
            {
                // The cloud's defining shape is its arced outline (see RevisionCloud.Outline).
                var geometry = RevisionCloudGeometry(x, y, w, h);
                container.Children.Add(new Path
                {
                    Data = geometry,
                    Stroke = stroke,
                    StrokeThickness = strokeWidth,
                    Fill = fill,
                    StrokeLineJoin = PenLineJoin.Round
                });

                // A transparent brush still takes hits where null does not. So an unfilled cloud
                // can be selected only along its arcs, while a filled one can be selected across
                // its interior too.
                if (!isPreview)
                {
                    // A transparent stroked version of the same geometry is added as the hit
                    // target, so a click anywhere along the arcs selects the cloud.
                    container.Children.Add(new Path
                    {
                        Data = geometry,
                        Stroke = Brushes.Transparent,
                        StrokeThickness = Math.Max(HitSlop, strokeWidth),
                        Fill = fill != null ? Brushes.Transparent : null
                    });
                }

                return container;
            }

            // Every kind other than Ellipse, including PrintPage and any unrecognised kind, falls
            // back to a rounded rectangle.
            Shape primary = kind switch
            {
                "Ellipse" => new Ellipse(),
                _ => new Rectangle { RadiusX = 2, RadiusY = 2 }
            };

            primary.Width = w;
            primary.Height = h;
            primary.Stroke = stroke;
            primary.StrokeThickness = strokeWidth;
            primary.Fill = fill;

            // Print pages get a dashed border.
            if (kind == "PrintPage")
            {
                // The dash pattern is 6 on and 4 off, measured in multiples of the stroke
                // thickness.
                primary.StrokeDashArray = new DoubleCollection { 6, 4 };
            }

            Canvas.SetLeft(primary, x);
            Canvas.SetTop(primary, y);
            container.Children.Add(primary);

            if (!isPreview)
            {
                // The hit target repeats the primary's geometry and is added after it, so it sits
                // on top. Its transparent stroke is at least 12 wide, and its interior is
                // clickable only when the shape has a fill.
                Shape hitTarget = kind switch
                {
                    "Ellipse" => new Ellipse(),
                    _ => new Rectangle()
                };
                hitTarget.Width = w;
                hitTarget.Height = h;
                hitTarget.Stroke = Brushes.Transparent;
                hitTarget.StrokeThickness = Math.Max(HitSlop, strokeWidth);
                hitTarget.Fill = fill != null ? Brushes.Transparent : null;
                Canvas.SetLeft(hitTarget, x);
                Canvas.SetTop(hitTarget, y);
                container.Children.Add(hitTarget);
            }
        }

        return container;
    }

    /// <summary>
    /// Builds one fixture's visual from its own coordinates: a transparent hit rectangle around
    /// the fixture's bounds, the symbol (nail or connector holder), the plan glyph, and the tag.
    /// </summary>
    private FrameworkElement BuildFixtureVisual(ShapeAnnotation shape)
    {
        var stroke = new SolidColorBrush(ColorFromHex(shape.StrokeColor));
        var fill = string.IsNullOrEmpty(shape.FillColor) ? null : new SolidColorBrush(ColorFromHex(shape.FillColor));
        // The fixture's own bounds come from ShapeFixtures rather than from the Start/End box, and
        // each side is clamped to at least 1. The stroke thickness is held to at least 0.1.
        var (x, y, w, h) = ShapeFixtures.Bounds(shape);
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        var thickness = Math.Max(0.1, shape.StrokeWidth);
        var cell = new Canvas();

        // The transparent hit target, padded like the shape tools'.
        var hitPad = 4.0;
        // The rectangle is padded by 4 on every side: a fixture 10 wide gets a hit box 18 wide
        // starting at x − 4. It always has a transparent fill, and it is the only child of the
        // cell that takes hits.
        var hit = new Rectangle
        {
            Width = w + (hitPad * 2),
            Height = h + (hitPad * 2),
            Fill = Brushes.Transparent
        };
        Canvas.SetLeft(hit, x - hitPad);
        Canvas.SetTop(hit, y - hitPad);
        cell.Children.Add(hit);

        // The plan glyph as ONE geometry: a nail's cross, a wire fork's U-bend with its down-leg,
        // otherwise an X.
        var glyph = new StreamGeometry();

        using (var ctx = glyph.Open())
        {
            // Each call starts a new open, unfilled figure, so the segments of a glyph are never
            // joined into one shape.
            void Segment(double x1, double y1, double x2, double y2)
            {
                ctx.BeginFigure(new Point(x1, y1), false, false);
                ctx.LineTo(new Point(x2, y2), true, true);
            }

            switch (shape.Kind)
            {
                case "Nail":
                    // The nail's cross passes through the centre of the bounds, and each arm
                    // reaches past the edges by NailReach on both sides.
                    var reach = ShapeFixtures.NailReach(w, h);
                    Segment(x - reach, y + (h / 2), x + w + reach, y + (h / 2));
                    Segment(x + (w / 2), y - reach, x + (w / 2), y + h + reach);
                    break;
                case "WireFork":
                    // The fork runs down the left edge to just above the throat and arcs across
                    // with a radius of half the width. It then rises up the right edge, and a
                    // separate stem drops from the throat to the bottom at the centre.
                    var throat = ShapeFixtures.ForkThroat(y, h);
                    var radius = w / 2;
                    ctx.BeginFigure(new Point(x, y), false, false);
                    ctx.LineTo(new Point(x, throat - radius), true, true);
                    ctx.ArcTo(new Point(x + w, throat - radius), new Size(radius, radius), 0, false,
                        SweepDirection.Counterclockwise, true, true);
                    ctx.LineTo(new Point(x + w, y), true, true);
                    Segment(x + (w / 2), throat, x + (w / 2), y + h);
                    break;
                default:
                    // Corner to corner both ways.
                    Segment(x, y, x + w, y + h);
                    Segment(x + w, y, x, y + h);
                    break;
            }
        }

        glyph.Freeze();

        // The symbol — Nail and ConnectorHolder only.
        switch (shape.Kind)
        {
            // Only Nail and ConnectorHolder get a symbol, and it is added before the glyph so the
            // glyph draws over it. Other kinds show just the glyph and the tag.
            case "Nail":
                var symbol = new Ellipse
                {
                    Width = w,
                    Height = h,
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(symbol, x);
                Canvas.SetTop(symbol, y);
                cell.Children.Add(symbol);
                break;
            case "ConnectorHolder":
                var box = new Rectangle
                {
                    Width = w,
                    Height = h,
                    RadiusX = 2,
                    RadiusY = 2,
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(box, x);
                Canvas.SetTop(box, y);
                cell.Children.Add(box);
                break;
        }

        cell.Children.Add(new Path
        {
            Data = glyph,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        });

        // The tag, when nonempty: measured and placed with its bottom on ShapeFixtures.TagOrigin.
        if (!string.IsNullOrEmpty(shape.Label))
        {
            var tag = new CanvasText
            {
                Text = shape.Label,
                FontSize = 6,
                FontWeight = FontWeights.Medium,
                Foreground = stroke,
                IsHitTestVisible = false
            };
            // The tag is measured so that its top can be set to origin.Y minus its height, which
            // puts its bottom edge on the TagOrigin point.
            tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var origin = ShapeFixtures.TagOrigin(shape);
            Canvas.SetLeft(tag, origin.X);
            Canvas.SetTop(tag, origin.Y - tag.DesiredSize.Height);
            cell.Children.Add(tag);
        }

        return cell;
    }

    /// <summary>
    /// Live preview while a shape drag is in progress.
    /// </summary>
    private void UpdateShapePreview(Point current)
    {
        // The preview is rebuilt from scratch on every pointer update instead of being edited in
        // place.
        RemoveShapePreview();
        // The kind is the tool name without its "Shape" prefix, so "ShapeEllipse" gives "Ellipse",
        // and any other tool name falls back to Rectangle. The preview is always blue, 2 wide and
        // unfilled.
        _shapePreviewEl = BuildShapeVisual(_currentTool.StartsWith("Shape") ? _currentTool["Shape".Length..] : "Rectangle", _shapeStartPoint, current, "#1E6BF2", 2, "", isPreview: true);
        DimensionsLayer.Children.Add(_shapePreviewEl);
    }

    /// <summary>
    /// The fixture tools' drag preview is the fixture that would be stamped at the cursor, drawn
    /// translucent from the same ShapeFixtures coordinates the stamp uses.
    /// </summary>
    private void UpdateFixtureGhost(Point current)
    {
        RemoveShapePreview();
        // Without a view model no ghost is drawn, although any earlier preview has already been
        // removed.
        if (_viewModel is null)
        {
            return;
        }

        // The first five characters are dropped, so a tool named "ShapeNail" produces the kind
        // "Nail".
        var kind = _currentTool["Shape".Length..];
        // The ghost's label comes from NextTag over the current shapes, so the preview shows the
        // tag the next stamp would get.
        var ghost = ShapeFixtures.Create(kind, new Point2D(current.X, current.Y), ShapeFixtures.NextTag(kind, _viewModel.Shapes));
        var visual = BuildFixtureVisual(ghost);
        visual.Opacity = 0.55;
        visual.IsHitTestVisible = false;
        _shapePreviewEl = visual;
        DimensionsLayer.Children.Add(visual);
    }

    private void RemoveShapePreview()
    {
        // Calling this when there is no preview does nothing. Clearing the field afterwards stops
        // a later call from removing the same element twice.
        if (_shapePreviewEl is not null)
        {
            DimensionsLayer.Children.Remove(_shapePreviewEl);
            _shapePreviewEl = null;
        }
    }
}
