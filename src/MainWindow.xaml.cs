/*
 * Declares the fields of the main window's partial class: bool flags, counters, dispatcher timers,
 * string stamps and references to the workbench, canvas, floating windows and dialogs, grouped
 * under licensing, floating panels and the elements panel. Every bool and int starts at false or
 * 0, and every reference starts at null, unless an initializer or a constructor sets it. Beside
 * the window sit a nested alias that maps the device-assembly sheet kind onto SheetType.Formboard,
 * the SchWireListFilter enum for the schematic wire list, and ConnectorType, a set of connector
 * type names held as string constants.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using IxdeLor.Views;
using Newtonsoft.Json;
using System.Data.OleDb;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        private IxdeLor.Views.InspectorCardsView _inspectorCards;
        /// <summary>Batches several queued re-renders into a single tick.</summary>
        private bool _inspectorCardsQueued;

        private string _sheetSettingsLabel;
        private bool _inspectorCardsForce;

        // ── Licensing / trial ─────────────────────────────────────────────────────
        private bool _licenseGateOpen;
        private bool _licenseExitApproved;
        /// <summary>
        /// Being readonly, the recovery window id can be assigned only in a field initializer or a
        /// constructor, and it keeps that value for the window's lifetime.
        /// </summary>
        private readonly string _recoveryWindowId;
        private bool _trialShown;
        private int _trialPurchaseTicks;
        /// <summary>
        /// Readonly fixes which timer object this field refers to, but the timer itself can still
        /// be started, stopped and reconfigured.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _trialPurchasePoll;
        /// <summary>
        /// As a const, QuickStartEnabled is fixed at build time, so any code that tests it always
        /// sees false at run time.
        /// </summary>
        private const bool QuickStartEnabled = false;
        private bool _projectCardsSubscribed;
        private bool _libraryCountsQueued;
        private const double DashboardCardMinWidth = 246d;
        private const double DashboardWideWidth = 940d;
        private const string ReleaseLockMessage = "Released drawing — reopen it as a draft to edit";

        private bool _undoNetQueued;
        private bool _undoNetKeyboardOnly;
        // Formboard workbench (top-level windows share _workbench; layout window hosts thumbnails only while open).
        private HarnessWorkbench? _workbench;
        private HarnessWorkbenchWindow? _workbenchWindow;
        private readonly MainViewModel _viewModel;
        private readonly WorkspaceLayoutState _workspaceLayout;
        private bool _syncingSheetSelection;
        /// <summary>
        /// A HashSet keeps each sheet id at most once, so adding an already closed sheet again
        /// changes nothing, and membership checks take constant time on average.
        /// </summary>
        private readonly HashSet<Guid> _closedTabSheetIds = new();
        private ICollectionView? _tabsView;
        private bool _isUpdatingProjectName;
        private bool _isFormboardView = false;
        private string _schWireSearch = "";
        /// <summary>
        /// Starts at All, the first member of SchWireListFilter and so its value 0.
        /// </summary>
        private SchWireListFilter _schWireFilter = SchWireListFilter.All;
        private bool _isLibraryView = false;
        private bool _isDashboardView = false;
        private Connector? _selectedConnectorForPlacement;
        private readonly System.Windows.Threading.DispatcherTimer _connectorSearchTimer;
        private bool _isLoadingWireProperties;
        private WireSchSnapshot? _wireSchSnapshot;
        private WireFbSnapshot? _wireFbSnapshot;
        private System.Windows.Threading.DispatcherTimer? _elementsPanelSyncTimer;
        private bool _signOutOnClose = false;
        private ImageLibraryWindow? _imageLibraryWindow;
        private CanvasWindow? _canvasWindow;
        private WireWorkstationPanel? _wireWorkstation;
        private Grid? _canvasOriginalParent;
        private int _canvasOriginalIndexSch;
        private int _canvasOriginalIndexFb;

        // ── Floating panel windows ─────────────────────────────────────────────────
        private FloatingViewWindow? _floatSchematicWindow;
        private FloatingViewWindow? _floatFormboardWindow;
        private FloatingViewWindow? _floatWorkstationWindow;
        private Grid? _floatSchOriginalParent;
        private Grid? _floatFbOriginalParent;
        /// <summary>
        /// Both indices start at 0, which is itself a valid child index, so the value alone does
        /// not show whether a position was recorded.
        /// </summary>
        private int _floatSchOriginalIndex;
        private int _floatFbOriginalIndex;

        // ── Elements panel state ──────────────────────────────────────────────────
        private readonly Dictionary<string, bool> _elementsSectionExpanded = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Connectors", true }, { "Wires", true }, { "Functions", true }, { "Splices", true },
            { "Branch Nodes", true }, { "Texts", true }, { "Coverings", true },
            { "Notes", true }
        };
        private string? _elementsCategory;
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, as in the expanded-section map above, so "Wires"
        /// and "wires" name one entry; a key that was never added has no entry at all rather than
        /// 0, and reading it through the indexer throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, int> _functionCycleIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _elementsSectionCounts = new(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Threading.DispatcherTimer? _elementsSearchTimer;
        private string? _elementsPanelSignature;
        private string _sidebarMainTab = "Sheets";
        private string _sidebarSubTab = "Wires";
        private Window? _settingsWindow;
        private Panel? _settingsPanelHome;
        private Grid? _openSettingsPanel;
        private bool _suppressComponentsListSelection;
        private bool _syncingDefaultConnectorSize;
        private bool _syncingFormboardVisibility;

        private IxdeLor.Views.MultiWirePinReviewDialog? _multiWireReview;
        private bool _loadingPlacementDraft;
        private SymbolInstance _pictureSymbolInPanel;
        private bool _isLoadingTableProperties;
        private bool _sheetSettingsOnTablesTab;
        private bool _isLoadingSymbolProperties;
        private SymbolInstance? _schematicSummarySymbol;
        private System.Windows.Threading.DispatcherTimer _symbolPropRefreshTimer;
        private bool _symbolPropRefreshList;
        private bool _isLoadingConnectorProperties;

        private string _componentCardsStamp;
        private bool _connectorPropsEnterWired;
        private bool _isLoadingSpliceProperties;

        /// <summary>The sheet kinds the release handling tells apart: a device assembly is a formboard sheet.</summary>
        private static class FormboardSheetType
        {
            /// <summary>
            /// Being a const, DeviceAssembly is replaced by SheetType.Formboard at compile time, so
            /// a sheet whose type is Formboard counts as a device assembly wherever this alias is
            /// compared.
            /// </summary>
            public const SheetType DeviceAssembly = SheetType.Formboard;
        }
    }

    /// <summary>Which schematic wires the wire list shows.</summary>
    public enum SchWireListFilter { All, WithFunction, NoFunction }

    /// <summary>The connector type names the library's type filter knows (Connector.Type holds them as text).</summary>
    public static class ConnectorType
    {
        /// <summary>
        /// All eight names are const strings, so they can serve as switch case labels, and a
        /// case-sensitive comparison with Connector.Type matches only the exact casing written
        /// here.
        /// </summary>
        public const string Header = "Header", Socket = "Socket", Terminal = "Terminal", Test = "Test",
            RF = "RF", USB = "USB", Ethernet = "Ethernet", Power = "Power";
    }
}
