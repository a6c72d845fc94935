using System;
using System.Collections.Generic;

namespace IxdeLor.Models
{
    /// <summary>
    /// Opaque centerline renderer state. Endpoint indexes stay attached to their
    /// wire IDs; endpoint coincidence never implies electrical equivalence.
    /// </summary>
    public class MergedWireSegment
    {
        public Point2D Start { get; set; }
        public Point2D End { get; set; }
        /// <summary>
        /// An explicit entry here overrides the default of segment index + 1 for that wire.
        /// </summary>
        public Dictionary<Guid, int> EndPointIndices { get; set; } = new();
        public List<Point2D>? SourcePath { get; set; }
        public int? SourceSegmentId { get; set; }

        /// <summary>Exact FBDU arc for one attached wire, when that wire is curved.</summary>
        public Point2D? CanonicalP0 { get; set; }
        public Point2D? CanonicalP3 { get; set; }

        /// <summary>Distinct wire IDs overlapping this centerline.</summary>
        public HashSet<Guid> WireIds { get; set; } = new();

        /// <summary>Supporting map keeping each ID's neighbouring endpoint.</summary>
        public Dictionary<Guid, int> SegmentIndices { get; set; } = new();

        /// <summary>End point index of a wire; defaults to the point after its segment index.</summary>
        public int EndPointIndex(Guid wireId)
        {
            if (EndPointIndices.TryGetValue(wireId, out var index))
                return index;
            // A wire absent from both maps makes the dictionary indexer throw
            // KeyNotFoundException. Example: segment index 3 with no override gives end point 4.
            return SegmentIndices[wireId] + 1;
        }

        /// <summary>Number of attached wire IDs.</summary>
        public int WireCount => WireIds.Count;

        /// <summary>The centerline's points: its source path when it has one, else Start and End.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public List<Point2D> Points => SourcePath ?? new List<Point2D> { Start, End };
    }

    /// <summary>
    /// Individual wire reference for schedule tables
    /// </summary>
    public class WireReference
    {
        public Guid WireId { get; set; }
        public string WireNumber { get; set; } = string.Empty;
        public string Color { get; set; } = "#000000";
        public string? StripeColor { get; set; } = null;
        public string Gauge { get; set; } = string.Empty;
    }
}
