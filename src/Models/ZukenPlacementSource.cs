using Newtonsoft.Json;
using System;

namespace IxdeLor.Models
{
    /// <summary>Where a placed BOM connector lives in the external CAD project.</summary>
    public class ZukenPlacementSource
    {
        /// <summary>
        /// All three ids default to zero until assigned.
        /// </summary>
        public int SheetId { get; set; }
        public int DeviceId { get; set; }
        public int SymbolId { get; set; }
        public Guid? LibraryConnectorId { get; set; }
        /// <summary>
        /// Starts as an empty string, not null, like the string fields of the match record below.
        /// </summary>
        public string Project { get; set; } = "";
    }

    /// <summary>A connector found by a library or device search.</summary>
    public class ZukenConnectorMatch
    {
        public int DeviceId { get; set; }
        public Guid? LibraryId { get; set; }
        public string Designator { get; set; } = "";
        public string PartNumber { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
