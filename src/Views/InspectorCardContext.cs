using System;
using System.Collections.Generic;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    /// <summary>
    /// Everything the Inspector renderers need, captured at RefreshInspector
    /// time. Commands are delegates (exactly what CardDef.Command already is),
    /// data is data; between refreshes the sheet is stable because the
    /// Inspector only shows while a formboard sheet is open.
    /// </summary>
    public sealed class InspectorCardContext
    {
        public bool IsFormboard { get; init; }
        public Project? Project { get; init; }
        public FormboardSheet? Sheet { get; init; }
        public FormboardViewModel? Formboard { get; init; }
        public SchematicViewModel? Schematic { get; init; }
        public HarnessWorkbench? Workbench { get; init; }
        /// <summary>
        /// Defaults to empty rather than null, so renderers can enumerate it without a check.
        /// </summary>
        public IReadOnlyList<string> RecentFiles { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Used as the label when the creator sets none.
        /// </summary>
        public string SheetSettingsLabel { get; init; } = "Sheet Settings";
        /// <summary>
        /// Every Action member may be null. Invoke them with ?. rather than directly.
        /// </summary>
        public Action? SheetSettings { get; init; }
        public Action? ExportPdf { get; init; }
        public Action? Print { get; init; }
        public Action? DesignCheck { get; init; }
        public Action? RevisionManager { get; init; }
        public Action? ConfigureCards { get; init; }
        public Action<string>? OpenWorkbench { get; init; }
        public Action<string>? OpenRecent { get; init; }
    }
}
