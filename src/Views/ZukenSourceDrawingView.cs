using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// The source sheet's own drawing, page-sized at the origin of the canvas layer it is added to.
/// Shown in place of the editable board or schematic while the original view is switched on.
/// </summary>
public sealed class ZukenSourceDrawingView : Image
{
    public ZukenSourceDrawingView(ZukenSourceDrawing drawing)
    {
        // Read caches the frozen drawing on the source, so redraws do not parse the SVG again.
        Source = new DrawingImage(ZukenSvgDrawing.Read(drawing));
        Width = drawing.WidthPoints;
        Height = drawing.HeightPoints;
        Stretch = Stretch.Fill;
        IsHitTestVisible = false;
    }
}
