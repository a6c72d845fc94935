using System;
using System.Windows;
using IxdeLor.Models;

namespace IxdeLor.Views;

/// <summary>
/// Geometry of an image placed on the schematic. Its Position is the centre and it turns
/// about that centre.
/// </summary>
public static class SchematicImageGeometry
{
    /// <summary>
    /// The axis-aligned box the image covers on the sheet, rotation included. For example a
    /// 200×100 image at (500, 300) covers x 400–600 and y 250–350 unrotated, and x 450–550,
    /// y 200–400 when turned 90°.
    /// </summary>
    public static Rect Bounds(SchematicImage image)
    {
        double w = Math.Max(0, image.Size.Width);
        double h = Math.Max(0, image.Size.Height);
        double rad = image.Rotation * Math.PI / 180;
        double cos = Math.Abs(Math.Cos(rad));
        double sin = Math.Abs(Math.Sin(rad));
        double bw = w * cos + h * sin;
        double bh = w * sin + h * cos;
        return new Rect(image.Position.X - bw / 2, image.Position.Y - bh / 2, bw, bh);
    }
}
