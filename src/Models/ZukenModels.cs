global using IxdeLor.Models.Zuken;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IxdeLor.Models.Zuken
{
    /// <summary>What a Zuken import found and what it could not resolve.</summary>
    public class ZukenImportReport
    {
        public string SourceFile { get; set; } = "";
        public string SourceUnits { get; set; } = "";
        public int SourceSheetCount { get; set; }
        public int SourceConnectionCount { get; set; }
        public List<ZukenConnectorMatch> Connectors { get; set; } = new();
        public List<ZukenWireSource> Wires { get; set; } = new();
        public List<ZukenImportIssue> Issues { get; set; } = new();
    }

    /// <summary>One finding that needs review; SheetId and ObjectId are null when not tied to one.</summary>
    public class ZukenImportIssue
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public int? SheetId { get; set; }
        public int? ObjectId { get; set; }
    }

    /// <summary>
    /// Where an imported wire came from and what the source says about its route and length.
    /// Lengths are in points (72 per inch); null means the source gave no positive value.
    /// </summary>
    public class ZukenWireSource
    {
        public string Project { get; set; } = "";
        public int SheetId { get; set; }
        public int ConnectionId { get; set; }
        public List<int> ConnectionIds { get; set; } = new();
        public int? CoreId { get; set; }
        public string Units { get; set; } = "";
        public List<int> SourcePinIds { get; set; } = new();
        public List<int> SegmentIds { get; set; } = new();
        public List<ZukenRouteSegment> Segments { get; set; } = new();

        public int FromDeviceId { get; set; }
        public int ToDeviceId { get; set; }
        public int FromPinId { get; set; }
        public int ToPinId { get; set; }
        public string FromDesignator { get; set; } = "";
        public string ToDesignator { get; set; } = "";
        public string FromPin { get; set; } = "";
        public string ToPin { get; set; } = "";

        /// <summary>Route ends as offsets from their owners (node offsets in the node's unrotated frame).</summary>
        public Point2D StartOffset { get; set; }
        public Point2D EndOffset { get; set; }

        public bool RouteResolved { get; set; }
        public string RouteStatus { get; set; } = "";
        public double? DrawingLengthPoints { get; set; }
        public double? MaximumEndpointErrorMm { get; set; }
        public double? ConductorLengthPoints { get; set; }
        public double? ManufacturingLengthPoints { get; set; }

        /// <summary>
        /// The wire's length from the source: the manufacturing (cut) length, else the conductor
        /// length, else null. Drawing distances never count.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double? LengthPoints => ManufacturingLengthPoints ?? ConductorLengthPoints;

        /// <summary>Which source length <see cref="LengthPoints"/> uses.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string LengthStatus => ManufacturingLengthPoints.HasValue ? "Source manufacturing length"
            : ConductorLengthPoints.HasValue ? "Source conductor length"
            : "Unresolved source length";
    }

    /// <summary>
    /// One source segment inside a wire's waypoint chain, from FirstPointIndex to LastPointIndex
    /// of the wire's full point list. A curve control point makes the span a quadratic curve.
    /// </summary>
    public class ZukenRouteSegment
    {
        public int SourceId { get; set; }
        public int FirstPointIndex { get; set; }
        public int LastPointIndex { get; set; }
        public Point2D? CurveControlPoint { get; set; }
    }

    /// <summary>
    /// The source sheet's own drawing (gzip-compressed SVG), shown in place of the sheet when
    /// ShowOriginal is on. SourceUnitsToPoints, Left and Top map source units to points.
    /// </summary>
    public partial class ZukenSourceDrawing
    {
        public byte[] SvgGzip { get; set; } = System.Array.Empty<byte>();
        public double SourceUnitsToPoints { get; set; } = 1;
        public double Left { get; set; }
        public double Top { get; set; }
        public double WidthPoints { get; set; }
        public double HeightPoints { get; set; }
        public bool ShowOriginal { get; set; }
    }
}
