using System;
using IxdeLor.Models;

namespace IxdeLor.Views;

/// <summary>
/// The pure arithmetic behind dragging a placed image's handle to resize it, kept free of
/// WPF state so it can be tested without a canvas.
/// </summary>
public static class ImageResizeMath
{
    /// <summary>
    /// Which way the handle moves the image along each axis: (-1,-1) top-left, (1,-1)
    /// top-right, (1,1) bottom-right, (-1,1) bottom-left. An edge handle contributes zero
    /// along the axis it does not resize. Any other handle is (0,0).
    /// </summary>
    public static (int Axis1, int Axis2) Axes(ResizeHandle handle)
    {
        var axis1 = handle is ResizeHandle.TopLeft or ResizeHandle.Left or ResizeHandle.BottomLeft ? -1
                  : handle is ResizeHandle.TopRight or ResizeHandle.Right or ResizeHandle.BottomRight ? 1 : 0;
        var axis2 = handle is ResizeHandle.TopLeft or ResizeHandle.Top or ResizeHandle.TopRight ? -1
                  : handle is ResizeHandle.BottomLeft or ResizeHandle.Bottom or ResizeHandle.BottomRight ? 1 : 0;
        return (axis1, axis2);
    }

    /// <summary>
    /// Whether <paramref name="handle"/> is shown for a frame of the given size. Corner
    /// handles are always shown; a handle with no horizontal axis needs a width of at least
    /// <paramref name="minimumSide"/>, and one with no vertical axis needs that height.
    /// </summary>
    public static bool ShowsHandle(ResizeHandle handle, double width, double height, double minimumSide)
    {
        var (axis1, axis2) = Axes(handle);
        // Top and Bottom need the width, and Left and Right need the height. With minimumSide 20,
        // a Top handle on a 15-wide frame is hidden.
        return axis1 == 0 ? width >= minimumSide
                          : axis2 != 0 || height >= minimumSide;
    }

    /// <summary>
    /// Where a hit-testing rectangle for <paramref name="handle"/> should sit. On a small
    /// frame the rectangle is pushed back along each axis of its handle, by up to half the
    /// hit size, so it does not poke past the neighbouring handles.
    /// </summary>
    public static (double Dx, double Dy) HitOffset(ResizeHandle handle, double width, double height, double hitSize)
    {
        var (axis1, axis2) = Axes(handle);
        var half = hitSize / 2;
        // The offset is zero once the side reaches twice the hit size. With hitSize 12 and width
        // 16, half is 6 and width/4 is 4, so Dx is ±2. From width 24 upward, Dx is 0.
        return (axis1 * (half - Math.Min(half, width / 4)),
                axis2 * (half - Math.Min(half, height / 4)));
    }

    /// <summary>
    /// Turns a drag of the placed image's handle into a new element frame: the width follows
    /// the pointer movement along the handle's first axis and the height along its second,
    /// each divided by <paramref name="scale"/> and never below <paramref name="minimum"/>.
    /// The centre is shifted by half of each size change, rotated by the image's own
    /// rotation, so the opposite side stays put.
    /// </summary>
    public static (Size2D NewSize, Point2D NewCentre) Resize(
        ResizeHandle handle, double dx, double dy,
        Size2D originalSize, Point2D originalCentre,
        double scale = 1, double rotationDegrees = 0, double minimum = 20)
    {
        // A zero, negative or NaN scale would divide by zero or flip the drag, so it falls back to
        // 1.
        if (scale <= 0 || double.IsNaN(scale)) scale = 1;
        var (axis1, axis2) = Axes(handle);

        // Width follows the movement along the corner's own axis 1, height along axis 2.
        // `Max` is what stops a corner crossing its opposite side.
        var newWidth = Math.Max(minimum, originalSize.Width + (axis1 * dx / scale));
        // An edge handle has a zero axis here, so the size on that axis and its shift stay
        // unchanged.
        var newHeight = Math.Max(minimum, originalSize.Height + (axis2 * dy / scale));

        // Grow the width only on the grabbed side, so the other corner does not move.
        var shiftX = axis1 * (newWidth - originalSize.Width) * scale / 2.0;
        // The size change is multiplied back by scale. For example, width 100, dx 40 and scale 2
        // give width 120 and shiftX 20.
        var shiftY = axis2 * (newHeight - originalSize.Height) * scale / 2.0;
        // The shift is rotated by the image's own angle so the centre moves along the rotated
        // sides rather than the screen axes.
        var rotRad = rotationDegrees * Math.PI / 180.0;
        var newCentre = new Point2D(
            originalCentre.X + (shiftX * Math.Cos(rotRad)) - (shiftY * Math.Sin(rotRad)),
            originalCentre.Y + (shiftX * Math.Sin(rotRad)) + (shiftY * Math.Cos(rotRad)));

        return (new Size2D(newWidth, newHeight), newCentre);
    }
}
