using System;
using System.Collections.Generic;
using IxdeLor.Services;

namespace IxdeLor.Models
{
    /// <summary>The wire's drawn path, with connector-pin ends placed by <see cref="PinPositionOf"/>.</summary>
    public partial class FormboardWire
    {
        /// <summary>
        /// Where a connector pin sits on the sheet, read from the connector's picture; null when the
        /// picture records no spot for it. App sets it at start to HarnessNodeGeometry.PinPosition
        /// (WPF imaging); unset, every pin counts as unrecorded.
        /// </summary>
        public static Func<FormboardNode, ConnectorPin, Point2D?>? PinPositionOf { get; set; }

        /// <summary>
        /// Returns the path points with connector-attached endpoints offset to the wire termination point,
        /// producing a visual stub from the connector body to the wire path.
        /// Does NOT modify any underlying data.
        /// </summary>
        public List<Point2D> GetVisualPoints(double stubOutLength = 0)
        {
            if (ZukenSource != null)
            {
                var sourcePoints = GetAllPoints();
                // Fewer than two points (an unresolved route) is returned as-is. Imported wires
                // ignore stubOutLength and only snap node-attached ends to a known pin position.
                if (sourcePoints.Count < 2) return sourcePoints;
                if (StartLooseEnd == null && StartSplice == null)
                {
                    var pin = PinPositionOf?.Invoke(StartNode, StartPin);
                    if (pin.HasValue) sourcePoints[0] = pin.Value;
                }
                if (EndLooseEnd == null && EndSplice == null)
                {
                    var pin = PinPositionOf?.Invoke(EndNode, EndPin);
                    if (pin.HasValue) sourcePoints[^1] = pin.Value;
                }
                return sourcePoints;
            }

            var visual = new List<Point2D>();

            // Start endpoint
            Point2D start;
            if (StartLooseEnd != null)
            {
                start = StartLooseEnd.Position;
            }
            else if (StartSplice != null)
            {
                start = StartSplice.Position;
            }
            else if (StartNode != null)
            {
                // The clip direction aims at the first waypoint or, with no waypoints, at the
                // other end's centre. It never aims at the other end's clipped point.
                var target = Waypoints.Count > 0 ? Waypoints[0] : (EndLooseEnd?.Position ?? EndSplice?.Position ?? EndNode?.Position ?? new Point2D(0, 0));
                var pinPos = PinPositionOf?.Invoke(StartNode, StartPin);
                // A known pin position wins. Otherwise route-junction nodes terminate at their
                // centre and other connectors at the clipped image edge plus the stub.
                start = pinPos ?? (StartNode.Connector?.PartNumber == "ROUTE JUNCTION" ? StartNode.Position : StartNode.CalculateWireTerminationPoint(target, stubOutLength));
            }
            else start = new Point2D(0, 0);
            visual.Add(start);

            // Middle waypoints (unchanged)
            visual.AddRange(Waypoints);

            // End endpoint
            Point2D end;
            if (EndLooseEnd != null)
            {
                end = EndLooseEnd.Position;
            }
            else if (EndSplice != null)
            {
                end = EndSplice.Position;
            }
            else if (EndNode != null)
            {
                // Mirrors the start case, aiming at the last waypoint or the start end's centre.
                var target = Waypoints.Count > 0 ? Waypoints[^1] : (StartLooseEnd?.Position ?? StartSplice?.Position ?? StartNode?.Position ?? new Point2D(0, 0));
                var pinPos = PinPositionOf?.Invoke(EndNode, EndPin);
                end = pinPos ?? (EndNode.Connector?.PartNumber == "ROUTE JUNCTION" ? EndNode.Position : EndNode.CalculateWireTerminationPoint(target, stubOutLength));
            }
            else end = new Point2D(0, 0);
            visual.Add(end);

            return visual;
        }
    }
}
