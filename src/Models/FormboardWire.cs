using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using IxdeLor.Services;

namespace IxdeLor.Models
{
    /// <summary>
    /// A harness wire on the formboard. Each end attaches to a loose end, a splice or a node,
    /// checked in that priority order. When ZukenSource is set, geometry and length come from the
    /// imported source instead of the authored endpoints.
    /// </summary>
    public class FormboardWire : INamedHarnessWire
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ZukenWireSource? ZukenSource { get; set; }
        private string _wireId = string.Empty;
        public string WireId
        {
            get => _wireId;
            set
            {
                // Validation runs before the field is written, so the policy still sees the
                // previous id on this wire. Null is stored as an empty string.
                WireIdentityPolicy.ValidateChange(this, value);
                _wireId = value ?? string.Empty;
            }
        }
        public string Color { get; set; } = "Black";
        public string StripeColor { get; set; } = string.Empty; // For striped wires, the secondary color (leave empty for solid)
        public string Gauge { get; set; } = "18 AWG";
        public string WireFunction { get; set; } = string.Empty;

        // Routing
        public List<Point2D> Waypoints { get; set; } = new(); // Intermediate points (middle)

        // Route-start endpoint. A plain node/pin route ignores this; a loose
        // end uses the document or layout point its evidence references.
        public FormboardNode? StartNode { get; set; }
        public FormboardNode? EndNode { get; set; }
        
        // Specific logical connection points
        public ConnectorPin? StartPin { get; set; }
        public ConnectorPin? EndPin { get; set; }
        
        // Splice Support - if set, Start/End represents a Splice instead of a Node
        public FormboardSplice? StartSplice { get; set; }
        public FormboardSplice? EndSplice { get; set; }
        
        // Which pin of the splice is connected (e.g. "Left1", "Right2")
        public string? StartSplicePin { get; set; }
        public string? EndSplicePin { get; set; }

        /// <summary>
        /// A loose end takes priority over a splice and a node on the same side in every point
        /// calculation below.
        /// </summary>
        public FormboardLooseEnd? StartLooseEnd { get; set; }

        public FormboardLooseEnd? EndLooseEnd { get; set; }
        
        // Whether to suppress the incompatible wire type warning for this wire
        public bool AllowSpliceSignalMismatch { get; set; } = false;
        
        // Custom fields for cut sheets (Wire Run ID, Signal Name, From Location, To Location, etc.)
        public Dictionary<string, string>? CustomFields { get; set; } = null;

        // Reference to formalized WireType (if null, uses legacy WireFunction and Color fields)
        public Guid? WireTypeId { get; set; } = null;

        // Spline routing - if true, wire renders as smooth Bezier curves instead of straight segments
        public bool IsSpline { get; set; } = false;
        
        // Per-segment spline control - overrides global IsSpline for individual segments
        // Key is segment index (0 = start to first waypoint, 1 = first to second, etc.)
        public Dictionary<int, bool> SegmentSplines { get; set; } = new();

        // Independent routing junction locations between authored route points.
        // Empty means no intermediate routing junction.
        public List<Point2D> RoutingNodes { get; set; } = new();

        /// <summary>
        /// True when every rendered segment length came from verified route
        /// measurements. The flag is absent from older project JSON.
        /// </summary>
        public bool PreserveMeasuredRouteLengths { get; set; }
        public int MeasuredRouteLabelVersion { get; set; } = 0;

        // Segment constraints - per-leg locked lengths by segment index
        // Key is segment index (0 = start to first waypoint, 1 = first to second, etc.)
        public Dictionary<int, double> SegmentLengthConstraints { get; set; } = new();

        // Per-segment angle locking. Key = segment index (same indexing as
        // SegmentLengthConstraints). Value = target angle in degrees stored in
        // SCREEN convention: +Y is DOWN.
        public Dictionary<int, double> SegmentAngleConstraints { get; set; } = new();

        // Screen-space offset for each segment's 'Len()' dimension label, keyed by
        // segment index. Drag moves the label independently of the dimension line.
        // Stored as (dLabelX, dLabelY) in screen coordinates.
        public Dictionary<int, Size2D> SegmentLabelOffsets { get; set; } = new();
        public bool ShowSegmentLengths { get; set; } = false;

        // Leg-level locking for metric wires (LEG_LENGTH_METRIC property).
        // Key is the leg index = segment index / 2. Value is the TOTAL leg
        // distance = segA + segB.
        public Dictionary<int, double> LegLengthConstraints { get; set; } = new();

        // Per-leg screen-space offset for the leg label (the per-leg metric
        // dimension). Keyed by the same leg index used by LegLengthConstraints.
        // Stored in screen coordinates (dLabelX, dLabelY).
        public Dictionary<int, Size2D> LegLabelOffsets { get; set; } = new();


        // Metric length constraint (for METRIC wires)
        public WireLengthConstraint? LengthConstraint { get; set; } = null;
        
        // Insertion calculation fields (used for auto-rotate nodes calculation)
        public double StartInsertionDepth { get; set; } = 0.0; // Depth in points (pts) that form-in-place inserts into connector start node
        public double EndInsertionDepth { get; set; } = 0.0; // Depth in points (pts) that form-in-place inserts into connector end node
        
        // Calculated wire length (computed by solver in Points)
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public double CalculatedLength
        {
            // Length in points. Example without constraints: points (0,0), (30,40), (30,100) with
            // only segment 1 spline gives 50 + 60*1.15 = 119, plus both insertion depths.
            get
            {
                // Imported wires report the source length unchanged. Constraints, the spline
                // factor and insertion depths are not applied, and a missing length yields NaN
                // rather than 0.
                if (ZukenSource != null)
                    return ZukenSource.LengthPoints ?? double.NaN;

                double totalLength = 0;
                // Without ZukenSource this always returns at least start and end, so there is at
                // least one segment. A missing endpoint counts as the origin and still adds
                // length.
                var points = GetAllPoints();

                for (int i = 0; i < points.Count - 1; i++)
                {
                    // Check for per-segment length constraint first
                    if (SegmentLengthConstraints.TryGetValue(i, out double segmentLength))
                    {
                        // A locked segment length replaces the measured distance entirely, whether
                        // or not the segment is a spline.
                        totalLength += segmentLength;
                        continue;
                    }
                    
                    // Length formulas:
                    // - Spline segment (global or per-segment): straight line * 1.15
                    // - Straight segment: straight line only
                    var straightDist = points[i].DistanceTo(points[i + 1]);
                    bool isSpline = IsSpline || (SegmentSplines.TryGetValue(i, out var seg) && seg);
                    
                    if (isSpline)
                    {
                        totalLength += straightDist * 1.15;
                    }
                    else
                    {
                        // Straight wire - just use straight distance
                        totalLength += straightDist;
                    }
                }

                // Insertion depths are added once per wire, on top of any locked segment lengths.
                totalLength += this.StartInsertionDepth + this.EndInsertionDepth;

                return totalLength;
            }
        }
        
        // Routing / logical-network nodes authored between the endpoints.
        public List<Point2D> RoutePoints { get; set; }

        // Label arrays for ShowLabels
        public List<WireLabel> Labels { get; set; } = new();

        // Copies the geometry, terminations, and display data while
        // preserving this object's identity.
        public void CopyStateFrom(FormboardWire source)
        {
            // ZukenSource is deep-copied through a serialize round-trip. The lists and
            // dictionaries below are assigned by reference, so both wires then share them and an
            // edit to one shows on the other. Id, the endpoint nodes, splices and loose ends,
            // insertion depths and custom fields are left as they are.
            ZukenSource = source.ZukenSource == null
                ? null
                : ProjectFileService.DeserializeFragment<ZukenWireSource>(
                    ProjectFileService.SerializeFragment(source.ZukenSource));
            // Goes through the WireId setter, so the identity policy is checked for this wire.
            WireId = source.WireId;
            Color = source.Color;
            StripeColor = source.StripeColor;
            Gauge = source.Gauge;
            WireFunction = source.WireFunction;
            WireTypeId = source.WireTypeId;
            Waypoints = source.Waypoints;
            IsSpline = source.IsSpline;
            SegmentSplines = source.SegmentSplines;
            RoutingNodes = source.RoutingNodes;
            PreserveMeasuredRouteLengths = source.PreserveMeasuredRouteLengths;
            MeasuredRouteLabelVersion = source.MeasuredRouteLabelVersion;
            SegmentLengthConstraints = source.SegmentLengthConstraints;
            SegmentAngleConstraints = source.SegmentAngleConstraints;
            SegmentLabelOffsets = source.SegmentLabelOffsets;
            ShowSegmentLengths = source.ShowSegmentLengths;
            LegLengthConstraints = source.LegLengthConstraints;
            LegLabelOffsets = source.LegLabelOffsets;
            LengthConstraint = source.LengthConstraint;
            Labels = source.Labels;
            StartPin = source.StartPin;
            EndPin = source.EndPin;
            StartSplicePin = source.StartSplicePin;
            EndSplicePin = source.EndSplicePin;
        }

        /// <summary>
        /// Ordered start, waypoints, end. Imported wires resolve each end through SourceEndpoint,
        /// and an unresolved imported route yields an empty list.
        /// </summary>
        public List<Point2D> GetAllPoints()
        {
            if (ZukenSource != null)
            {
                // The route is ordered from the start endpoint to the end endpoint;
                // an unresolved route yields no points.
                if (!ZukenSource.RouteResolved)
                    return new();
                var allPoints = new List<Point2D> { SourceEndpoint(start: true) };
                allPoints.AddRange(Waypoints);
                allPoints.Add(SourceEndpoint(start: false));
                return allPoints;
            }

            // The priority is loose end, then splice, then node, and the origin if none is set.
            var start = StartLooseEnd?.Position ?? StartSplice?.Position ?? StartNode?.Position ?? new Point2D(0, 0);
            var end = EndLooseEnd?.Position ?? EndSplice?.Position ?? EndNode?.Position ?? new Point2D(0, 0);

            var result = new List<Point2D> { start };
            result.AddRange(Waypoints);
            result.Add(end);

            return result;
        }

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
                    var pin = HarnessNodeGeometry.PinPosition(StartNode, StartPin);
                    if (pin.HasValue) sourcePoints[0] = pin.Value;
                }
                if (EndLooseEnd == null && EndSplice == null)
                {
                    var pin = HarnessNodeGeometry.PinPosition(EndNode, EndPin);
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
                var pinPos = HarnessNodeGeometry.PinPosition(StartNode, StartPin);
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
                var pinPos = HarnessNodeGeometry.PinPosition(EndNode, EndPin);
                end = pinPos ?? (EndNode.Connector?.PartNumber == "ROUTE JUNCTION" ? EndNode.Position : EndNode.CalculateWireTerminationPoint(target, stubOutLength));
            }
            else end = new Point2D(0, 0);
            visual.Add(end);

            return visual;
        }

        /// <summary>
        /// Only reached from GetAllPoints inside its ZukenSource check, which is why ZukenSource is
        /// dereferenced without a null test.
        /// </summary>
        private Point2D SourceEndpoint(bool start)
        {
            var node = start ? StartNode : EndNode;
            var splice = start ? StartSplice : EndSplice;
            var loose = start ? StartLooseEnd : EndLooseEnd;
            var center = loose?.Position ?? splice?.Position ?? node?.Position ?? Point2D.Zero;
            var local = start ? ZukenSource!.StartOffset : ZukenSource!.EndOffset;
            // Only an authored component reference follows the component node's
            // rotation; loose-end and splice endpoints are exact coordinates.
            double theta = (loose != null || splice != null
                ? 0
                : node?.Rotation ?? 0) * Math.PI / 180.0;
            // Standard 2D rotation of the local offset about the centre. Example: centre
            // (100,100), offset (10,0), node Rotation 90 gives (100,110).
            return new Point2D(
                center.X + local.X * Math.Cos(theta) - local.Y * Math.Sin(theta),
                center.Y + local.X * Math.Sin(theta) + local.Y * Math.Cos(theta));
        }
    }

    /// <summary>
    /// Wire-level length constraint used by the metric wire solver.
    /// </summary>
    public class WireLengthConstraint
    {
        public double TargetLength { get; set; }
        /// <summary>
        /// Tolerance defaults to 1.0 in the unit named by Units, which defaults to "mm".
        /// </summary>
        public bool IsHard { get; set; }
        public double Tolerance { get; set; } = 1.0;
        public string Units { get; set; } = "mm";
    }
}
