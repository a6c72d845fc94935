using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

// Presentation-only canvas overlays for release status. These never enter the
// FormboardSheet model.
internal static class ReleaseMarkVisuals
{
    /// <summary>
    /// Diagonal watermark across the sheet for released or superseded
    /// sheets (rotated text, 12% opacity). Returns null when there is no
    /// watermark text or the sheet has no size.
    /// </summary>
    public static UIElement? Watermark(FormboardSheet sheet, double sheetWidth, double sheetHeight, bool darkPaper)
    {
        string? text = DrawingRelease.CanvasWatermarkText(sheet, CanvasReleaseDisplay.Show);
        // A zero or negative sheet size returns before WatermarkFontSize is called.
        if (text is null || sheetWidth <= 0 || sheetHeight <= 0) return null;
        // The watermark is not hit-testable, so clicks pass through to the sheet content beneath
        // it.
        var tb = new CanvasText
        {
            Text = text,
            FontSize = DrawingRelease.WatermarkFontSize(text, sheetWidth, sheetHeight),
            FontWeight = FontWeights.Black,
            FontFamily = FontCache.Get("Segoe UI"),
            Foreground = darkPaper ? Brushes.White : Brushes.Black,
            Opacity = DrawingRelease.WatermarkOpacity,
            IsHitTestVisible = false
        };
        // DesiredSize stays zero until the element is measured, and the centring below depends on
        // it.
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(tb, sheetWidth / 2 - tb.DesiredSize.Width / 2);
        Canvas.SetTop(tb, sheetHeight / 2 - tb.DesiredSize.Height / 2);
        // Rotating about the element's own centre keeps the text centred on the sheet. A render
        // transform does not change the Canvas position set above.
        tb.RenderTransformOrigin = new Point(0.5, 0.5);
        tb.RenderTransform = new RotateTransform(DrawingRelease.WatermarkAngle);
        return tb;
    }

    /// <summary>
    /// Small boxed release stamp just above the title block's top-right
    /// corner. Returns null when the sheet is not released or the canvas
    /// setting is off.
    /// </summary>
    public static UIElement? Stamp(FormboardSheet sheet, double tbX, double tbY, double tbWidth)
    {
        if (!DrawingRelease.IsReleased(sheet) || !CanvasReleaseDisplay.Show) return null;
        var tb = new CanvasText
        {
            Text = DrawingRelease.StampText(sheet),
            FontSize = DrawingRelease.StampFontSize,
            FontWeight = FontWeights.Bold,
            FontFamily = FontCache.Get("Segoe UI"),
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center
        };
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1),
            Height = DrawingRelease.StampHeight,
            Padding = new Thickness(5, 0, 5, 0),
            Child = tb,
            IsHitTestVisible = false
        };
        // The border is measured to get its width, including padding and border, so its right edge
        // lines up with the title block's right edge at tbX + tbWidth.
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(border, tbX + tbWidth - border.DesiredSize.Width);
        // 18 is the 14-unit stamp height plus a 4-unit gap.
        Canvas.SetTop(border, tbY - DrawingRelease.StampGap - DrawingRelease.StampHeight);   // just above the title block's top edge
        return border;
    }
}
