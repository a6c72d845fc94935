/*
 * Turns a wire's waypoint list into WPF drawing objects and answers pointer queries against the
 * same waypoints. CreateWirePath picks a geometry builder by WireRenderMode: a straight polyline,
 * a polyline with circular arcs at its corners, or a Catmull-Rom curve converted to cubic Bezier
 * segments. It then strokes that geometry in the wire's hex colour and stores the wire in the
 * Path's Tag. Fillet mode first drops repeated and straight-through points, then asks
 * CalculateFillet for tangent points and an arc size at each remaining corner. Hit testing and
 * closest-position lookup measure against the straight segments between waypoints, not against the
 * rounded or curved shape that is drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Static renderer for wire connections between components
    /// </summary>
    public static class WireRenderer
    {
        /// <summary>
        /// Rendering mode for wire corners
        /// </summary>
        public enum WireRenderMode
        {
            /// <summary>
            /// Straight lines join consecutive waypoints, so each corner takes whatever angle the
            /// waypoints give it.
            /// </summary>
            Sharp,      // 90° corners
            Filleted,   // Rounded corners with arcs
            Spline      // Catmull-Rom smooth curves
        }

        /// <summary>
        /// Creates a WPF Path for the given wire connection
        /// </summary>
        public static Path CreateWirePath(WireConnection wire, 
            WireRenderMode mode, 
            double cornerRadius = 10)
        {
            // Fewer than two waypoints yields a bare Path with no stroke, data or Tag.
            if (wire.Waypoints.Count < 2)
                return new Path();

            var geometry = CreateWireGeometry(wire.Waypoints, wire.WaypointRadii, mode, cornerRadius);
            // ParseColor falls back to black for any string that is not 6 or 8 characters once a
            // leading '#' is removed.
            var color = ParseColor(wire.Color);

            // Tag holds the wire so a Path picked on screen can be traced back to its
            // WireConnection.
            var path = new Path
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = geometry,
                Tag = wire
            };

            return path;
        }

        /// <summary>
        /// Creates geometry from waypoints based on render mode
        /// </summary>
        public static Geometry CreateWireGeometry(List<Point2D> waypoints, 
            List<double> radii, WireRenderMode mode, double defaultRadius = 10)
        {
            // Repeats CreateWirePath's guard, so callers that skip the Path wrapper also get
            // Geometry.Empty.
            if (waypoints.Count < 2)
                return Geometry.Empty;

            // Any enum value outside the three named modes is drawn as a plain polyline.
            return mode switch
            {
                WireRenderMode.Sharp => CreateSharpGeometry(waypoints),
                WireRenderMode.Filleted => CreateFilletedGeometry(waypoints, radii, defaultRadius),
                WireRenderMode.Spline => CreateSplineGeometry(waypoints),
                _ => CreateSharpGeometry(waypoints)
            };
        }

        /// <summary>
        /// Creates simple polyline geometry
        /// </summary>
        private static Geometry CreateSharpGeometry(List<Point2D> waypoints)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The figure is neither filled nor closed, because a wire is an open stroke.
                ctx.BeginFigure(ToPoint(waypoints[0]), false, false);
                for (int i = 1; i < waypoints.Count; i++)
                {
                    ctx.LineTo(ToPoint(waypoints[i]), true, false);
                }
            }
            // Freezing makes the geometry read-only, which lets WPF share it without change
            // tracking.
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Creates geometry with filleted corners at each waypoint
        /// </summary>
        private static Geometry CreateFilletedGeometry(List<Point2D> waypoints, 
            List<double> radii, double defaultRadius)
        {
            // With only two points there is no interior corner to round.
            if (waypoints.Count < 3)
                return CreateSharpGeometry(waypoints);

            // STEP 1: Pre-filter waypoints to remove collinear middle points
            var filteredIndices = new List<int>();
            
            // filteredIndices keeps indices into waypoints rather than copies, so the radius
            // lookup below can still use each point's original position. For example,
            // (0,0),(5,0),(10,0),(10,5) keeps indices 0, 2 and 3, because at (10,0) both legs are
            // (5,0): the cross product is 0 and the dot product is 25. A reversal such as
            // (0,0),(5,0),(2,0) has a dot product of 0 or less, so it is kept as a corner.
            for (int i = 0; i < waypoints.Count; i++)
            {
                if (filteredIndices.Count > 0)
                {
                    // Check if last waypoint is duplicate
                    var lastIdx = filteredIndices[filteredIndices.Count - 1];
                    var lastPoint = waypoints[lastIdx];
                    var currentPoint = waypoints[i];
                    var dist = Distance(lastPoint, currentPoint);
                    
                    // A point within 0.0001 of the last kept point adds no length and cannot form
                    // a corner.
                    if (dist < 0.0001)
                        continue; // Skip duplicate point
                    
                    // Check if collinear with previous two waypoints
                    while (filteredIndices.Count > 1)
                    {
                        var prevPrevPoint = waypoints[filteredIndices[filteredIndices.Count - 2]];
                        var prevPoint = waypoints[filteredIndices[filteredIndices.Count - 1]];
                        
                        // The loop repeats because popping a point exposes a new pair that is
                        // tested against the same current point.
                        var v1 = new Point2D(prevPoint.X - prevPrevPoint.X, prevPoint.Y - prevPrevPoint.Y);
                        var v2 = new Point2D(currentPoint.X - prevPoint.X, currentPoint.Y - prevPoint.Y);
                        
                        // Cross product for collinearity
                        var cross = v1.X * v2.Y - v1.Y * v2.X;
                        
                        // Dot product for same direction
                        var dot = v1.X * v2.X + v1.Y * v2.Y;
                        
                        // Stop once the previous point is a real corner
                        if (Math.Abs(cross) > 0.0001 || dot <= 0)
                            break;

                        // Collinear and same direction: remove previous point
                        filteredIndices.RemoveAt(filteredIndices.Count - 1);
                    }
                }
                
                // Index 0 is always kept because the list is empty on the first pass, which is why
                // StartPoint can use waypoints[0].
                filteredIndices.Add(i);
            }
            
            var geometry = new PathFigure
            {
                StartPoint = ToPoint(waypoints[0]),
                IsClosed = false
            };

            // STEP 2: Add path segments with filletedcorners
            for (int i = 1; i < filteredIndices.Count - 1; i++)
            {
                // Only interior kept points get a fillet; the endpoints stay sharp. If filtering
                // leaves just two points, this loop never runs and the figure is one line.
                var originalIdx = filteredIndices[i];
                var prevWaypoint = waypoints[filteredIndices[i - 1]];
                var currWaypoint = waypoints[originalIdx];
                var nextWaypoint = waypoints[filteredIndices[i + 1]];

                // Get radius for this waypoint (check original index for radius)
                var radius = (radii != null && originalIdx - 1 < radii.Count)
                    ? radii[originalIdx - 1]
                    : defaultRadius;

                if (radius <= 0)
                {
                    // No fillet - sharp corner
                    geometry.Segments.Add(new LineSegment(ToPoint(currWaypoint), true));
                    continue;
                }

                // Calculate fillet geometry
                var fillet = CalculateFillet(prevWaypoint, currWaypoint, nextWaypoint, radius);
                
                // CalculateFillet returns null when the legs are nearly straight or nearly
                // reversed, and the corner is then reached by a plain line.
                if (fillet != null)
                {
                    // Line to fillet start
                    geometry.Segments.Add(new LineSegment(ToPoint(fillet.Value.Start), true));
                    
                    // Arc through the fillet
                    geometry.Segments.Add(new ArcSegment
                    {
                        Point = ToPoint(fillet.Value.End),
                        Size = new Size(fillet.Value.Radius, fillet.Value.Radius),
                        RotationAngle = 0,
                        IsLargeArc = false,
                        SweepDirection = fillet.Value.Clockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                        IsStroked = true
                    });
                }
                else
                {
                    // Fallback to sharp corner
                    geometry.Segments.Add(new LineSegment(ToPoint(currWaypoint), true));
                }
            }

            // Add final segment to last waypoint
            geometry.Segments.Add(new LineSegment(ToPoint(waypoints[waypoints.Count - 1]), true));

            var pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(geometry);
            pathGeometry.Freeze();
            return pathGeometry;
        }

        /// <summary>
        /// Creates smooth spline geometry using Catmull-Rom interpolation
        /// </summary>
        private static Geometry CreateSplineGeometry(List<Point2D> waypoints)
        {
            if (waypoints.Count < 2)
                return Geometry.Empty;

            // Two points give a straight line. Three or more go through Catmull-Rom, whose curve
            // passes through every waypoint, because each Bezier ends on the next point.
            if (waypoints.Count == 2)
                return CreateSharpGeometry(waypoints);

            var geometry = new PathFigure
            {
                StartPoint = ToPoint(waypoints[0]),
                IsClosed = false
            };

            // Yields one cubic segment per consecutive pair of waypoints, each starting where the
            // previous one ended.
            var segments = CatmullRomToBezier(waypoints);

            foreach (var segment in segments)
            {
                // The type is fully qualified because the private BezierSegment struct below hides
                // WPF's type of the same name inside this class.
                geometry.Segments.Add(new System.Windows.Media.BezierSegment(
                    ToPoint(segment.Control1),
                    ToPoint(segment.Control2),
                    ToPoint(segment.End),
                    true));
            }

            var pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(geometry);
            pathGeometry.Freeze();
            return pathGeometry;
        }

        /// <summary>
        /// Creates a preview path while drawing a wire (includes mouse position)
        /// </summary>
        public static Path CreateWirePreview(List<Point2D> points, bool orthogonalMode = false)
        {
            // An empty list still returns a frozen, empty geometry inside a dashed Path.
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                if (points.Count > 0)
                {
                    ctx.BeginFigure(ToPoint(points[0]), false, false);
                    for (int i = 1; i < points.Count; i++)
                    {
                        // Only the final leg, normally the one to the cursor, is bent
                        // orthogonally. For prev (0,0) and curr (10,5), it runs horizontally to
                        // (10,0) and then vertically to (10,5).
                        if (orthogonalMode && i == points.Count - 1 && points.Count >= 2)
                        {
                            // Create orthogonal path
                            var prev = points[i - 1];
                            var curr = points[i];
                            ctx.LineTo(new Point(curr.X, prev.Y), true, false);
                            ctx.LineTo(ToPoint(curr), true, false);
                        }
                        else
                        {
                            ctx.LineTo(ToPoint(points[i]), true, false);
                        }
                    }
                }
            }
            geometry.Freeze();

            // WPF dash lengths scale with StrokeThickness, so {4, 2} at thickness 2 draws 8-unit
            // dashes with 4-unit gaps.
            return new Path
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0, 122, 204)), // Blue preview color
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 }, // Dashed
                Data = geometry
            };
        }

        #region Private Helpers

        /// <summary>
        /// Start and End are the tangent points on the incoming and outgoing legs. Radius is the
        /// arc size after clamping, and Clockwise gives the sweep direction.
        /// </summary>
        private struct FilletResult
        {
            public Point2D Start;
            public Point2D End;
            public double Radius;
            public bool Clockwise;
        }

        /// <summary>
        /// Calculates fillet geometry for a corner
        /// </summary>
        private static FilletResult? CalculateFillet(Point2D prev, Point2D curr, Point2D next, double radius)
        {
            // Vectors from current point
            var v1 = Normalize(new Point2D(prev.X - curr.X, prev.Y - curr.Y));
            // Both unit vectors point away from the corner, so their angle is the interior angle
            // between the two legs.
            var v2 = Normalize(new Point2D(next.X - curr.X, next.Y - curr.Y));

            // Angle between vectors
            var dot = v1.X * v2.X + v1.Y * v2.Y;
            // Rounding can push the dot product just past ±1, where Math.Acos returns NaN.
            dot = Math.Clamp(dot, -1, 1);
            var angle = Math.Acos(dot);

            // Skip if angle is too small or too large
            if (angle < 0.01 || angle > Math.PI - 0.01)
                return null;

            // Distance from corner to tangent points
            var tangentDist = radius / Math.Tan(angle / 2);

            // Limit tangent distance to half the segment length
            var distPrev = Distance(prev, curr);
            var distNext = Distance(curr, next);
            // Capping at half the shorter leg keeps the fillets on either end of a shared leg from
            // overlapping. For r = 10 at a right angle with legs of 30 and 12, the distance
            // becomes 6, and the arc radius later works out to 6 × 1 = 6.
            tangentDist = Math.Min(tangentDist, Math.Min(distPrev, distNext) / 2);

            // Tangent points
            var tangentStart = new Point2D(
                curr.X + v1.X * tangentDist,
                curr.Y + v1.Y * tangentDist);
            var tangentEnd = new Point2D(
                curr.X + v2.X * tangentDist,
                curr.Y + v2.Y * tangentDist);

            // Determine sweep direction via cross product
            var cross = v1.X * v2.Y - v1.Y * v2.X;

            // The radius is recomputed from the clamped distance, so the arc stays tangent to both
            // legs even when the requested radius did not fit.
            return new FilletResult
            {
                Start = tangentStart,
                End = tangentEnd,
                Radius = tangentDist * Math.Tan(angle / 2), // Actual arc radius
                Clockwise = cross < 0
            };
        }

        /// <summary>
        /// Holds one cubic segment's two control points and its end point; the start is the
        /// previous segment's end.
        /// </summary>
        private struct BezierSegment
        {
            public Point2D Control1;
            public Point2D Control2;
            public Point2D End;
        }

        /// <summary>
        /// Converts Catmull-Rom spline to Bezier control points
        /// </summary>
        private static List<BezierSegment> CatmullRomToBezier(List<Point2D> points)
        {
            var segments = new List<BezierSegment>();
            
            // The Spline path never calls this with fewer than three points; this check guards
            // direct use.
            if (points.Count < 2)
                return segments;

            // Extend points at the ends for boundary conditions
            var extended = new List<Point2D>();
            
            // First point mirrored
            extended.Add(new Point2D(
                2 * points[0].X - points[1].X,
                2 * points[0].Y - points[1].Y));
            
            // Original points
            extended.AddRange(points);
            
            // Last point mirrored
            extended.Add(new Point2D(
                2 * points[points.Count - 1].X - points[points.Count - 2].X,
                2 * points[points.Count - 1].Y - points[points.Count - 2].Y));

            // Convert each segment to Bezier
            for (int i = 1; i < extended.Count - 2; i++)
            {
                var p0 = extended[i - 1];
                var p1 = extended[i];
                var p2 = extended[i + 1];
                var p3 = extended[i + 2];

                // Catmull-Rom to Bezier conversion
                // Tension factor (0.5 is standard Catmull-Rom)
                const double tension = 0.5;

                // A tension of 0.5 divided by 3 is one sixth, the uniform Catmull-Rom control
                // offset. With p0 (-10,0), p1 (0,0) and p2 (10,0), cp1 is (3.33,0).
                var cp1 = new Point2D(
                    p1.X + (p2.X - p0.X) * tension / 3,
                    p1.Y + (p2.Y - p0.Y) * tension / 3);
                var cp2 = new Point2D(
                    p2.X - (p3.X - p1.X) * tension / 3,
                    p2.Y - (p3.Y - p1.Y) * tension / 3);

                segments.Add(new BezierSegment
                {
                    Control1 = cp1,
                    Control2 = cp2,
                    End = p2
                });
            }

            return segments;
        }

        private static Point ToPoint(Point2D p) => new(p.X, p.Y);

        private static Point2D Normalize(Point2D v)
        {
            var len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            // A near-zero vector returns (0,0) instead of dividing by almost nothing.
            if (len < 0.0001) return new Point2D(0, 0);
            return new Point2D(v.X / len, v.Y / len);
        }

        private static double Distance(Point2D a, Point2D b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static Color ParseColor(string hex)
        {
            hex = hex.TrimStart('#');
            // Six characters read as RRGGBB, fully opaque; eight read as AARRGGBB, with alpha
            // first. Convert.ToByte throws FormatException on characters that are not hex.
            if (hex.Length == 6)
                return Color.FromRgb(
                    Convert.ToByte(hex[..2], 16),
                    Convert.ToByte(hex[2..4], 16),
                    Convert.ToByte(hex[4..], 16));
            if (hex.Length == 8)
                return Color.FromArgb(
                    Convert.ToByte(hex[..2], 16),
                    Convert.ToByte(hex[2..4], 16),
                    Convert.ToByte(hex[4..6], 16),
                    Convert.ToByte(hex[6..], 16));
            return Colors.Black;
        }

        #endregion

        #region Hit Testing

        /// <summary>
        /// Tests if a point hits a wire within tolerance
        /// </summary>
        public static bool HitTest(WireConnection wire, Point2D point, double tolerance = 5)
        {
            // Tests only the straight segments between waypoints, so a point on a filleted or
            // spline drawing can miss by up to how far that curve departs from the polyline. Fewer
            // than two waypoints always gives false.
            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                if (DistanceToSegment(point, wire.Waypoints[i], wire.Waypoints[i + 1]) <= tolerance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the closest point on a wire to a given point
        /// </summary>
        public static (int segmentIndex, double t) FindClosestPosition(WireConnection wire, Point2D point)
        {
            int bestSegment = 0;
            double bestT = 0;
            double bestDist = double.MaxValue;

            for (int i = 0; i < wire.Waypoints.Count - 1; i++)
            {
                var (t, dist) = ClosestPointOnSegment(point, wire.Waypoints[i], wire.Waypoints[i + 1]);
                // The strict comparison keeps the earlier segment on a tie. With fewer than two
                // waypoints, the result is (0, 0).
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestSegment = i;
                    bestT = t;
                }
            }

            return (bestSegment, bestT);
        }

        /// <summary>
        /// Calculates distance from point to line segment
        /// </summary>
        private static double DistanceToSegment(Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            var (_, dist) = ClosestPointOnSegment(point, lineStart, lineEnd);
            return dist;
        }

        /// <summary>
        /// Finds closest point on segment and returns parameter t (0-1) and distance
        /// </summary>
        private static (double t, double dist) ClosestPointOnSegment(
            Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            var dx = lineEnd.X - lineStart.X;
            var dy = lineEnd.Y - lineStart.Y;
            var lenSq = dx * dx + dy * dy;

            // A segment shorter than 0.01 is treated as a single point at its start, with t = 0,
            // which also avoids dividing by near zero.
            if (lenSq < 0.0001)
                return (0, Distance(point, lineStart));

            // t is the projection of the point onto the segment, clamped to [0,1]. For a segment
            // from (0,0) to (10,0), the point (4,3) gives t = 0.4 and distance 3. The point (15,2)
            // clamps to t = 1 and gives distance √29 ≈ 5.39.
            var t = Math.Clamp(((point.X - lineStart.X) * dx + (point.Y - lineStart.Y) * dy) / lenSq, 0, 1);
            
            var closest = new Point2D(
                lineStart.X + t * dx,
                lineStart.Y + t * dy);

            return (t, Distance(point, closest));
        }

        #endregion
    }
}
