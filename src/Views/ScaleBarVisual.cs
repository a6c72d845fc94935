/*
 * Turns the bars and segments computed by ScaleBarLayout into Rectangle and CanvasText elements,
 * placed on a Canvas through the attached Left/Top properties. AddTo appends them only when the
 * layout reports the bar as shown. Build can be called on its own and returns the elements in draw
 * order: for each bar, its segments, then its outline, then its start and end labels.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// The on-canvas scale bar. Geometry comes from <see cref="ScaleBarLayout"/>;
/// this only realises it as framework elements.
/// </summary>
internal static class ScaleBarVisual
{
    /// <summary>
    /// Adds the bar to <paramref name="layer"/> when
    /// <see cref="ScaleBarLayout.IsShown"/> says the sheet shows it. Each
    /// element is tagged "ScaleBar".
    /// </summary>
    public static void AddTo(Canvas layer, FormboardSheet sheet,
        double sheetWidth, double sheetHeight, string paperBrushKey)
    {
        if (!ScaleBarLayout.IsShown(sheet))
        {
            return;
        }

        foreach (FrameworkElement element in Build(sheet, sheetWidth, sheetHeight, paperBrushKey))
        {
            layer.Children.Add(element);
        }
    }

    public static List<FrameworkElement> Build(FormboardSheet sheet,
        double sheetWidth, double sheetHeight, string paperBrushKey)
    {
        var elements = new List<FrameworkElement>();
        var origin = ScaleBarLayout.Origin(sheet, sheetWidth, sheetHeight, 20);

        foreach (ScaleBarLayout.Bar bar in ScaleBarLayout.Bars(origin))
        {
            foreach (ScaleBarLayout.Segment segment in bar.Segments)
            {
                var rectangle = new Rectangle
                {
                    Width = segment.Width,
                    Height = segment.Height,
                    IsHitTestVisible = false,
                    Tag = "ScaleBar"
                };
                // Filled segments are painted black; unfilled ones take the paper colour.
                if (segment.Filled)
                {
                    rectangle.Fill = Brushes.Black;
                }
                else
                {
                    // Resource reference: repaints on theme switch.
                    rectangle.SetResourceReference(Shape.FillProperty, paperBrushKey);
                }
                Place(rectangle, segment.X, segment.Y);
                elements.Add(rectangle);
            }

            // Outline last, so it caps everything.
            var outline = new Rectangle
            {
                Width = bar.Width,
                Height = bar.Height,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5,
                IsHitTestVisible = false,
                Tag = "ScaleBar"
            };
            Place(outline, bar.X, bar.Y);
            elements.Add(outline);

            // Labels sit in a 10-unit-high box whose bottom edge meets the bar's top edge: for a
            // bar at Y = 500 the box spans 490 to 500.
            double labelY = bar.Y - 9 - 1;
            // Both labels span the full bar width, so left and right alignment put one text at
            // each end of the bar.
            elements.Add(Label(bar.StartLabel, bar.X, labelY, bar.Width, TextAlignment.Left));
            elements.Add(Label(bar.EndLabel, bar.X, labelY, bar.Width, TextAlignment.Right));
        }

        return elements;
    }

    private static CanvasText Label(string text, double x, double y, double width, TextAlignment alignment)
    {
        var label = new CanvasText
        {
            Text = text,
            FontSize = 7,
            Foreground = Brushes.Black,
            Width = width,
            Height = 10,
            TextAlignment = alignment,
            IsHitTestVisible = false,
            Tag = "ScaleBar"
        };
        Place(label, x, y);
        return label;
    }

    /// <summary>
    /// Sets the Canvas attached position, which takes effect only when the element is a Canvas
    /// child.
    /// </summary>
    private static void Place(UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
    }
}
