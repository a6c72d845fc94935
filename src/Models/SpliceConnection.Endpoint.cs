using System;

namespace IxdeLor.Models
{
    /// <summary>The endpoint a splice connection joins (EndpointType is the formboard's).</summary>
    public partial class SpliceConnection
    {
        /// <summary>What SourceId names: a connector node or a wire.</summary>
        public EndpointType Type { get; set; }
        public Guid SourceId { get; set; }
        /// <summary>Designator of the endpoint joined here.</summary>
        public string Designator { get; set; } = string.Empty;
    }
}
