using System.Collections.Generic;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Result of a ZUKEN import: the schematic and formboard content together with
    /// entity counts, the import report and a status message.
    /// </summary>
    public class ZukenImportResult
    {
        public bool Success { get; set; }
        public SchematicData? Schematic { get; set; }

        /// <summary>
        /// Internal, so only code in this assembly can reach the source project.
        /// </summary>
        internal ZukenSourceProject? SourceProject { get; set; }
        public int SymbolCount { get; set; }
        public int WireCount { get; set; }
        public int ConnectorCount { get; set; }
        public int SpliceCount { get; set; }
        public int UnresolvedWireCount { get; set; }

        public FormboardData? Formboard { get; set; }
        public int FormboardNodeCount { get; set; }
        public int FormboardWireCount { get; set; }
        public int FormboardSpliceCount { get; set; }
        public int BranchNodeCount { get; set; }
        public double FormboardSheetWidthPts { get; set; }
        public double FormboardSheetHeightPts { get; set; }

        /// <summary>Per-sheet formboard data.</summary>
        public List<FormboardSheet> Sheets { get; set; } = new List<FormboardSheet>();

        /// <summary>
        /// Starts as an empty report instead of null, so callers can read it even when the import
        /// fails early.
        /// </summary>
        public ZukenImportReport Report { get; set; } = new ZukenImportReport();
        /// <summary>
        /// Defaults to empty rather than null, so it can be shown without a null check.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
