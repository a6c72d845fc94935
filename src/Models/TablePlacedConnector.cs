using System;

namespace IxdeLor.Models
{
    /// <summary>A connector or splice listed on a connection table, by the id of the placed item.</summary>
    public class TablePlacedConnector
    {
        public Guid ReferenceId { get; set; }
    }
}
