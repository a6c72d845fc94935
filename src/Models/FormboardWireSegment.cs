using System;
using System.Collections.Generic;

namespace IxdeLor.Models
{
    /// <summary>
    /// One routed leg between two nodes, carrying the wires that run along it and an optional
    /// covering.
    /// </summary>
    public class FormboardWireSegment
    {
        /// <summary>
        /// Segment data for the formboard/editor model.
        /// ZUKEN placement includes opaque topology and adjacent leg-length
        /// datasets, so diagnostics must not flatten them into one ambiguous
        /// measured-length list.
        /// </summary>
        public int? ZukenSegmentId { get; set; }
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Either end id may be null, so consumers must not assume both ends resolve to a node.
        /// </summary>
        public Guid? StartNodeId { get; set; }  // Connector or junction node
        public Guid? EndNodeId { get; set; }    // Connector or junction node
        public List<Point2D> Path { get; set; } = new();
        
        // Wire references travelling along this segment
        public List<WireReference> Wires { get; set; } = new();
        
        // Covering (shrink tube / wire conduit) if present
        public WireCovering? Covering { get; set; }
        
        // Calculated length
        public double Length { get; set; }
        
        // Dimension display settings
        public bool ShowDimension { get; set; } = true;
        public Point2D DimensionOffset { get; set; } = new(0, 15);
    }
}
