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
    public partial class FormboardWire : INamedHarnessWire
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

        /// <summary>Another name for CustomFields.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<string, string>? CustomAttributes { get => CustomFields; set => CustomFields = value; }

        /// <summary>The splice the wire runs to: its start splice, else its end splice.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public FormboardSplice? Splice => StartSplice ?? EndSplice;

        /// <summary>Id of the start node, or null when the wire starts elsewhere.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Guid? SourceNodeId => StartNode?.Id;

        /// <summary>Id of the end node, or null when the wire ends elsewhere.</summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Guid? TargetNodeId => EndNode?.Id;

        /// <summary>Drawn thickness of the wire in points (the canvas draws wires 2 wide).</summary>
        public double WireDiameter { get; set; } = 2.0;

        /// <summary>Draw the wire at double thickness, standing for its actual size.</summary>
        public bool ShowActualSize { get; set; }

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
            // dictionaries below are copied into new collections, so each wire owns its own
            // and an edit to one does not show on the other. Id, the endpoint nodes, splices and loose ends,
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
            Waypoints = new List<Point2D>(source.Waypoints);
            IsSpline = source.IsSpline;
            SegmentSplines = new Dictionary<int, bool>(source.SegmentSplines);
            RoutingNodes = new List<Point2D>(source.RoutingNodes);
            PreserveMeasuredRouteLengths = source.PreserveMeasuredRouteLengths;
            MeasuredRouteLabelVersion = source.MeasuredRouteLabelVersion;
            SegmentLengthConstraints = new Dictionary<int, double>(source.SegmentLengthConstraints);
            SegmentAngleConstraints = new Dictionary<int, double>(source.SegmentAngleConstraints);
            SegmentLabelOffsets = new Dictionary<int, Size2D>(source.SegmentLabelOffsets);
            ShowSegmentLengths = source.ShowSegmentLengths;
            LegLengthConstraints = new Dictionary<int, double>(source.LegLengthConstraints);
            LegLabelOffsets = new Dictionary<int, Size2D>(source.LegLabelOffsets);
            LengthConstraint = source.LengthConstraint == null
                ? null
                : new WireLengthConstraint
                {
                    TargetLength = source.LengthConstraint.TargetLength,
                    IsHard = source.LengthConstraint.IsHard,
                    Tolerance = source.LengthConstraint.Tolerance,
                    Units = source.LengthConstraint.Units
                };
            Labels = new List<WireLabel>(source.Labels);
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
        /// Moves one end of segment <paramref name="segmentIndex"/> (the one at
        /// <paramref name="from"/>) to <paramref name="to"/>. An inner point is a waypoint and
        /// moves alone; the wire's first or last point moves the loose end, splice or node it sits
        /// on. Nothing happens when neither end of the segment is at <paramref name="from"/>.
        /// </summary>
        public void MoveSegmentEndpoint(int segmentIndex, Point2D from, Point2D to)
        {
            var points = GetAllPoints();
            if (segmentIndex < 0 || segmentIndex + 1 >= points.Count) return;
            int index = points[segmentIndex].DistanceTo(from) <= points[segmentIndex + 1].DistanceTo(from)
                ? segmentIndex : segmentIndex + 1;
            if (points[index].DistanceTo(from) > 0.01) return;
            if (index > 0 && index < points.Count - 1)
            {
                Waypoints[index - 1] = to;
                return;
            }
            bool start = index == 0;
            if ((start ? StartLooseEnd : EndLooseEnd) is { } loose) loose.Position = to;
            else if ((start ? StartSplice : EndSplice) is { } splice) splice.Position = to;
            else if ((start ? StartNode : EndNode) is { } node) node.Position = to;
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
