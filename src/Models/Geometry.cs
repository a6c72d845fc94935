using System;

namespace IxdeLor.Models
{
    /// <summary>
    /// A point in drawing units (72 per inch). A value type, so copies never share state, and
    /// two points with the same coordinates compare equal.
    /// </summary>
    public record struct Point2D(double X, double Y)
    {
        public static Point2D Zero => new(0, 0);

        /// <summary>Adds coordinate by coordinate, so a point plus a shift is the moved point.</summary>
        public static Point2D operator +(Point2D a, Point2D b) => new(a.X + b.X, a.Y + b.Y);

        /// <summary>Straight-line (Euclidean) distance, so (0,0) to (3,4) is 5.</summary>
        public readonly double DistanceTo(Point2D other)
        {
            double dx = other.X - X, dy = other.Y - Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The offset from b to a.</summary>
        public static Point2D operator -(Point2D a, Point2D b) => new(a.X - b.X, a.Y - b.Y);
    }

    /// <summary>
    /// A width and height in drawing units, also used for label offsets (Width = dx, Height = dy).
    /// </summary>
    public record struct Size2D(double Width, double Height);
}
