/*
 * Turns a BranchLabel into a WPF element tree drawn as either a gradient sleeve or a flag made of
 * a band over a tag. Both shapes get their text from BuildText, which uses the label's resolved
 * rows when there are any and its display name otherwise. PlacePrint then positions that text in
 * the shape's box, optionally fitting it and rotating it about the box centre. The color helpers
 * derive the sleeve's gradient from the background color. The dash helpers replace the plain
 * Border outlines with dashed paths when the border style asks for one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

// Draws a BranchLabel for the printed Branch Detail: the "Sleeve" style is drawn as a sleeve, every other style as a flag.
internal static class BranchLabelVisualFactory
{
    public static FrameworkElement Build(BranchLabel label)
    {
        // The match is exact and case-sensitive, so any other value, including null or a different
        // casing, produces a flag.
        if (label.LabelStyle != "Sleeve") return BuildFlag(label);
        return BuildSleeve(label);
    }

    private static string DisplayText(BranchLabel label)
    {
        // Falls back from Name to Designator, and then to the literal "Label" when both are null
        // or empty.
        string text = !string.IsNullOrEmpty(label.Name) ? label.Name : label.Designator;
        return string.IsNullOrEmpty(text) ? "Label" : text;
    }

    // A rows label renders its resolved lines (text plus any Code 128/QR code, black on white) instead of the flat
    // name text; null when it has no resolved lines, so the caller falls back to the flat text.
    internal static FrameworkElement? RowsPrint(BranchLabel label, Brush? textOverride = null)
    {
        var lines = label.RenderedLines;
        if (lines == null || lines.Count == 0) return null;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // Rows with no font size of their own use the label's size, or 10 when the label's size is
        // zero or negative.
        double fallbackSize = label.FontSize > 0 ? label.FontSize : 10;
        foreach (var line in lines)
        {
            // Any alignment other than "left" or "right", including null, centres the row.
            var align = line.Alignment switch { "left" => System.Windows.HorizontalAlignment.Left, "right" => System.Windows.HorizontalAlignment.Right, _ => System.Windows.HorizontalAlignment.Center };
            // An override brush wins for every row; otherwise the row's color is used, then the
            // label's, then black if the string doesn't parse.
            Brush brush = textOverride ?? new SolidColorBrush(ParseColor(line.TextColor ?? label.TextColor, Colors.Black));
            if (!line.IsCode)
            {
                panel.Children.Add(new CanvasText
                {
                    Text = line.Text.Length == 0 ? " " : line.Text,
                    FontSize = line.FontSize ?? fallbackSize,
                    FontFamily = FontCache.Get(label.FontFamily),
                    FontWeight = Weight(line.FontWeight ?? label.FontWeight),
                    Foreground = brush,
                    HorizontalAlignment = align
                });
            }
            else
            {
                // Codes are never drawn smaller than 8 units square or tall, whatever the line
                // asks for.
                double size = Math.Max(line.CodeSize, 8);
                var codeView = CodeVisual(line, size);
                codeView.Margin = new Thickness(0, 2, 0, 2);
                codeView.HorizontalAlignment = align;
                panel.Children.Add(codeView);
            }
        }
        return panel;
    }

    // The Code 128 / QR code drawn as black bars on white, sized by the line's code size.
    internal static FrameworkElement CodeVisual(ResolvedLabelLine line, double size)
    {
        var data = new StreamGeometry();
        double width = size;
        using (var ctx = data.Open())
        {
            // Adds one filled, closed rectangle with unstroked edges; every dark run is emitted
            // through this into the single geometry.
            void Bar(double x, double y, double w, double r) { ctx.BeginFigure(new Point(x, y), true, true); ctx.LineTo(new Point(x + w, y), false, false); ctx.LineTo(new Point(x + w, y + r), false, false); ctx.LineTo(new Point(x, y + r), false, false); }
            if (line.Kind == "barcode")
            {
                var modules = LabelCodes.Code128(line.Text);
                width = LabelCodes.BarcodeWidth(modules, size);
                // The width is split into the module count plus four, leaving two empty modules on
                // each side. For example, 100 modules over a width of 208 gives a module of 2,
                // with the first bar starting at x = 4.
                double module = width / Math.Max(modules.Length + 4, 1);
                for (int i = 0; i < modules.Length; i++)
                {
                    if (!modules[i]) continue;
                    // Consecutive dark modules are merged into one wider bar, and the loop index
                    // then skips past the run.
                    int run = 1; while (i + run < modules.Length && modules[i + run]) run++;
                    Bar((i + 2) * module, 0, run * module, size);
                    i += run - 1;
                }
            }
            else
            {
                // Cells are read as a square grid indexed [row, column]; a null result leaves the
                // code as a blank white square.
                var cells = LabelCodes.Qr(line.Text);
                if (cells != null)
                {
                    int n = cells.GetLength(0);
                    // For example, a size of 40 and a 21-cell grid give cells about 1.905 units
                    // wide.
                    double cell = size / n;
                    for (int y = 0; y < n; y++)
                    {
                        for (int x = 0; x < n; x++)
                        {
                            if (!cells[y, x]) continue;
                            int run = 1; while (x + run < n && cells[y, x + run]) run++;
                            // Each run is widened and heightened by 0.02 so that neighbouring runs
                            // and rows overlap slightly instead of meeting exactly at an edge.
                            Bar(x * cell, y * cell, run * cell + 0.02, cell + 0.02);
                            x += run - 1;
                        }
                    }
                }
            }
        }
        data.Freeze();
        // The canvas is the barcode's computed width, or `size` for a QR code, and always `size`
        // tall, on a white background.
        var codeCanvas = new Canvas { Width = width, Height = size, Background = Brushes.White, IsHitTestVisible = false };
        codeCanvas.Children.Add(new Path { Data = data, Fill = Brushes.Black });
        return codeCanvas;
    }

    private static FontWeight Weight(string weight) => weight switch { "Bold" => FontWeights.Bold, "Regular" => FontWeights.Normal, _ => FontWeights.SemiBold };

    private static FrameworkElement BuildText(BranchLabel label)
    {
        // Resolved rows take precedence; the flat TextBlock below is only built when RowsPrint
        // returns null.
        var rows = RowsPrint(label);
        if (rows != null) return rows;
        var text = new TextBlock
        {
            Text = DisplayText(label),
            FontSize = label.FontSize,
            FontFamily = FontCache.Get(label.FontFamily),
            FontWeight = label.FontWeight switch
            {
                "Bold" => FontWeights.Bold,
                "Regular" => FontWeights.Normal,
                _ => FontWeights.SemiBold
            },
            Foreground = new SolidColorBrush(ParseColor(label.TextColor, Colors.Black)),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        return text;
    }

    // Places the label's text in a `boxW` x `boxH` box at its own offset and rotation. With `fit` the text is scaled uniformly
    // into its slot. A quarter-turned text (`TextIsQuarterTurned`) uses the swapped `boxH` x `boxW` slot, centered in the box,
    // which is then turned around its center.
    internal static FrameworkElement PlacePrint(BranchLabel label, FrameworkElement text, double boxW, double boxH, bool fit)
    {
        bool quarterTurn = label.TextIsQuarterTurned;
        double slotW = quarterTurn ? boxH : boxW;
        double slotH = quarterTurn ? boxW : boxH;
        // Offsets under 0.01 on both axes count as none, so no translate transform is set.
        var offset = Math.Abs(label.TextOffsetX) > 0.01 || Math.Abs(label.TextOffsetY) > 0.01
            ? new TranslateTransform(label.TextOffsetX, label.TextOffsetY)
            : null;
        FrameworkElement panel = text;
        if (fit)
        {
            var viewbox = new Viewbox { Stretch = Stretch.Uniform, Margin = new Thickness(FormboardCanvas.FitTextMargin(slotW, slotH)) };
            viewbox.Child = text;
            panel = viewbox;
        }
        // The offset sits on the text or its Viewbox inside the rotating grid, so it is turned
        // together with the text.
        panel.RenderTransform = offset;
        // With no rotation the element is returned directly, without a fixed-size wrapper, and the
        // caller lays it out.
        if (Math.Abs(label.TextRotation) < 0.01) return panel;
        var rotating = new Grid { Width = slotW, Height = slotH };
        rotating.Children.Add(panel);
        rotating.RenderTransformOrigin = new Point(0.5, 0.5);
        rotating.RenderTransform = new RotateTransform(label.TextRotation);
        // The swapped slot is centred on the box. For example, a 30 x 80 box gives an 80 x 30 slot
        // at left -25 and top 25, and a 90-degree turn then makes it cover the box exactly.
        Canvas.SetLeft(rotating, (boxW - slotW) / 2);
        Canvas.SetTop(rotating, (boxH - slotH) / 2);
        var wrapper = new Canvas { Width = boxW, Height = boxH, IsHitTestVisible = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        wrapper.Children.Add(rotating);
        return wrapper;
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        // Any string the color converter rejects, and any blank string, yields the fallback color.
        try { if (!string.IsNullOrWhiteSpace(hex)) return (Color)ColorConverter.ConvertFromString(hex); }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Shade scales each RGB channel by f, capped at 255, and keeps alpha. For example, R = 200
    /// with f = 0.78 gives 156.
    /// </summary>
    private static Color Shade(Color c, double f) => Color.FromArgb(c.A, (byte)Math.Min(255, c.R * f), (byte)Math.Min(255, c.G * f), (byte)Math.Min(255, c.B * f));
    /// <summary>
    /// Lighten moves each channel the fraction f of the way toward 255. For example, R = 200 with f
    /// = 0.35 gives 219.
    /// </summary>
    private static Color Lighten(Color c, double f) => Color.FromArgb(c.A, (byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));

    // The sleeve body's top-to-bottom gradient fill.
    internal static Brush SleeveTubeBrush(Color baseColor)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // The fill is darker at the top and bottom edges, brightest at 30%, and the pure base
        // color at 55%.
        brush.GradientStops.Add(new GradientStop(Shade(baseColor, 0.78), 0));
        brush.GradientStops.Add(new GradientStop(Lighten(baseColor, 0.35), 0.30));
        brush.GradientStops.Add(new GradientStop(baseColor, 0.55));
        brush.GradientStops.Add(new GradientStop(Shade(baseColor, 0.88), 0.80));
        brush.GradientStops.Add(new GradientStop(Shade(baseColor, 0.70), 1));
        // Frozen so the brush is read-only and can be shared without change tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// WPF dash lengths are multiples of the stroke thickness; styles other than "Dashed" and
    /// "Dotted" return null, which callers treat as a solid border.
    /// </summary>
    internal static DoubleCollection? DashArray(string borderStyle) => borderStyle switch
    {
        "Dashed" => new DoubleCollection { 4, 2 },
        "Dotted" => new DoubleCollection { 1, 1.5 },
        _ => null
    };

    // The visible border drawn as a rounded rect over the gradient body.
    internal static Rectangle SleeveBorderOverlay(double cornerRadius, Brush stroke, double thickness, DoubleCollection dash) => new()
    {
        RadiusX = cornerRadius,
        RadiusY = cornerRadius,
        Stroke = stroke,
        StrokeThickness = thickness,
        StrokeDashArray = dash,
        Fill = null,
        IsHitTestVisible = false
    };

    // The flag band's border: left, top and right sides, the bottom left open.
    internal static Path FlagBandBorderPath(double w, double h, Brush stroke, double thickness, DoubleCollection dash)
    {
        var data = new StreamGeometry();
        using (var ctx = data.Open())
        {
            // The figure is neither closed nor filled, so only the three drawn sides are stroked
            // and the bottom edge stays open.
            ctx.BeginFigure(new Point(0, h), false, false);
            ctx.LineTo(new Point(0, 0), true, false);
            ctx.LineTo(new Point(w, 0), true, false);
            ctx.LineTo(new Point(w, h), true, false);
        }
        data.Freeze();
        return new Path { Data = data, Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dash, IsHitTestVisible = false };
    }

    // The flag tag's border: left, bottom and right sides with rounded bottom corners, the top left open.
    internal static Path FlagTagBorderPath(double w, double h, double cornerRadius, Brush stroke, double thickness, DoubleCollection dash)
    {
        // The radius is clamped to half the smaller side. For example, radius 10 on a 12-wide tag
        // becomes 6.
        double cr = Math.Min(cornerRadius, Math.Min(h / 2, w / 2));
        var data = new StreamGeometry();
        using (var ctx = data.Open())
        {
            ctx.BeginFigure(new Point(0, 0), false, false);
            ctx.LineTo(new Point(0, h - cr), true, false);
            // The arcs round the bottom-left and then the bottom-right corner, sweeping
            // counterclockwise along the path from the left side down and across.
            if (cr > 0) ctx.ArcTo(new Point(cr, h), new Size(cr, cr), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(w - cr, h), true, false);
            if (cr > 0) ctx.ArcTo(new Point(w, h - cr), new Size(cr, cr), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(w, 0), true, false);
        }
        data.Freeze();
        return new Path { Data = data, Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dash, IsHitTestVisible = false };
    }

    private static FrameworkElement BuildSleeve(BranchLabel label)
    {
        var text = BuildText(label);
        double width, height;
        FrameworkElement content;
        // A band size other than the default sets the box and the text is placed in it; otherwise the
        // text sets the box.
        if (Math.Abs(label.BandWidth - 30) > 0.01 || Math.Abs(label.BandHeight - 40) > 0.01)
        {
            width = label.BandWidth;
            height = label.BandHeight;
            content = PlacePrint(label, text, width, height, label.FitText);
        }
        else
        {
            // Measuring with unlimited space gives the text's natural size. For example, 50 x 14
            // text with padding 4 yields 58 x 20, which becomes 20 x 58 when the text is
            // quarter-turned.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = text.DesiredSize.Width + label.Padding * 2;
            height = Math.Max(text.DesiredSize.Height + 6, 18);
            if (label.TextIsQuarterTurned) (width, height) = (height, width);
            content = PlacePrint(label, text, width, height, false);
        }
        var border = new System.Windows.Controls.Border
        {
            Width = width,
            Height = height,
            Background = SleeveTubeBrush(ParseColor(label.BackgroundColor, Colors.White)),
            BorderBrush = new SolidColorBrush(ParseColor(label.BorderColor, Colors.Black)),
            BorderThickness = new Thickness(label.BorderWidth),
            CornerRadius = new CornerRadius(System.Math.Min(label.CornerRadius, height / 2))
        };
        border.Child = content;
        // With a dash style set, the border is drawn as a dashed rounded rect over the body instead of the Border's own outline.
        var dash = DashArray(label.BorderStyle);
        if (dash != null && label.BorderWidth > 0)
        {
            // The Border's own outline is removed, and content must be detached from the Border
            // before it can be added to the grid, since an element has only one parent.
            border.BorderThickness = new Thickness(0);
            border.Child = null;
            var layered = new Grid();
            layered.Children.Add(content);
            layered.Children.Add(SleeveBorderOverlay(System.Math.Min(label.CornerRadius, height / 2), border.BorderBrush, label.BorderWidth, dash));
            border.Child = layered;
        }
        // Rotation turns the whole sleeve about its centre, separately from the text's own
        // rotation.
        if (label.Rotation != 0)
        {
            border.RenderTransform = new RotateTransform(label.Rotation);
            border.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        return border;
    }

    private static FrameworkElement BuildFlag(BranchLabel label)
    {
        // Each label size maps to a band width in inches.
        double bandW;
        switch (label.LabelSize)
        {
            case "1/4": bandW = 0.375; break;
            case "3/8": bandW = 0.500; break;
            case "1/2": bandW = 0.625; break;
            case "3/4": bandW = 0.875; break;
            case "1":   bandW = 1.125; break;
            default: bandW = 0.375; break;
        }
        // Sizes are in inches at 72 units each; the band is square and the tag is 1.5 times as
        // tall. For example, "1/2" gives a 45-unit width, a 45-unit band and a 67.5-unit tag.
        double w = bandW * 72, bH = bandW * 72, tH = bandW * 1.5 * 72;
        // Any band size other than exactly 30 x 40 replaces the table: BandWidth sets the width
        // and BandHeight sets the tag height. For example, 20 x 50 gives a 20-high band and a
        // 50-high tag.
        if (label.BandWidth != 30 || label.BandHeight != 40)
        {
            w = label.BandWidth;
            tH = label.BandHeight;
            // The band's own height follows its chosen width, capped at 24.
            bH = System.Math.Min(w, 24);
        }
        var back = new SolidColorBrush(ParseColor(label.BackgroundColor, Colors.White));
        var line = new SolidColorBrush(ParseColor(label.BorderColor, Colors.Black));

        // Band and tag sit 3 units in from the left, giving 3 units of margin on each side and 6
        // spare units below the tag.
        var outer = new Canvas { Width = w + 6, Height = bH + tH + 6, Background = Brushes.Transparent };

        // Band across the top, open at the bottom
        var band = new System.Windows.Controls.Border
        {
            Width = w,
            Height = bH,
            Background = back,
            BorderBrush = line,
            BorderThickness = new Thickness(label.BorderWidth, label.BorderWidth, label.BorderWidth, 0)
        };
        Canvas.SetLeft(band, 3);
        Canvas.SetTop(band, 0);
        outer.Children.Add(band);

        // Tag beneath, open at the top. A quarter-turned text is drawn across the whole band and tag instead, so the tag
        // gets no text of its own then.
        var tag = new System.Windows.Controls.Border
        {
            Width = w,
            Height = tH,
            Background = back,
            BorderBrush = line,
            BorderThickness = new Thickness(label.BorderWidth, 0, label.BorderWidth, label.BorderWidth),
            CornerRadius = new CornerRadius(0, 0, label.CornerRadius, label.CornerRadius)
        };
        // A fresh text element is built for each placement, because one element can't be the child
        // of two parents.
        tag.Child = label.TextIsQuarterTurned ? null : PlacePrint(label, BuildText(label), w, tH, label.FitText);
        Canvas.SetLeft(tag, 3);
        Canvas.SetTop(tag, bH);
        outer.Children.Add(tag);

        // A quarter-turned text spans the whole band-and-tag box and is drawn on top of both.
        if (label.TextIsQuarterTurned)
        {
            var quarterTurned = PlacePrint(label, BuildText(label), w, bH + tH, label.FitText);
            Canvas.SetLeft(quarterTurned, 3);
            Canvas.SetTop(quarterTurned, 0);
            // Z-index 1 keeps this text above the dashed border paths, which are added after it
            // with the default z-index.
            Panel.SetZIndex(quarterTurned, 1);
            outer.Children.Add(quarterTurned);
        }

        // With a dash style set, the band and tag borders are drawn as open dashed paths instead of the Borders' own outlines.
        var dash = DashArray(label.BorderStyle);
        if (dash != null && label.BorderWidth > 0)
        {
            // Band and tag keep their background fills; only their outlines are replaced by the
            // open paths.
            band.BorderThickness = new Thickness(0);
            tag.BorderThickness = new Thickness(0);
            var bandEdges = FlagBandBorderPath(w, bH, line, label.BorderWidth, dash);
            Canvas.SetLeft(bandEdges, 3);
            Canvas.SetTop(bandEdges, 0);
            outer.Children.Add(bandEdges);
            var tagEdges = FlagTagBorderPath(w, tH, label.CornerRadius, line, label.BorderWidth, dash);
            Canvas.SetLeft(tagEdges, 3);
            Canvas.SetTop(tagEdges, bH);
            outer.Children.Add(tagEdges);
        }

        // Rotation turns the whole flag, margins included, about the centre of the outer canvas.
        if (label.Rotation != 0)
        {
            outer.RenderTransform = new RotateTransform(label.Rotation);
            outer.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        return outer;
    }
}
