/*
 * Builds the whole main window in code. The fields hold every control the window's handlers reach.
 * InitializeComponent first creates each control with its handler attached, then sets texts, tags,
 * templates and bindings and nests the controls into the final tree. The menu is created as one
 * flat list and later regrouped by index into File, Edit, View, Insert, Tools, Library and Help.
 * Several layout steps find controls by their position among a parent's children, so the order and
 * count in which controls are created must match the order in which the layout reads them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor;

public partial class MainWindow : Window
{
    // ── Shell ───────────────────────────────────────────────────────
    internal Grid RootShell;
    /// <summary>
    /// First column of RootShell, holding the navigation sidebar. The second column, for the editor
    /// body, is added only during layout, so this one stays at index 0.
    /// </summary>
    internal ColumnDefinition NavigationColumn;
    internal Border ShellHeader;
    internal StackPanel HeaderBrand;
    internal TextBlock HeaderEngineering;
    internal Menu ShellMenu;
    /// <summary>
    /// Submenu of four theme items. During layout each item gets its display name and, in its Tag,
    /// the theme value, in the order Light, Dark, FieldManual, NightShift.
    /// </summary>
    internal MenuItem AppearanceMenu;
    internal MenuItem MenuSchematicView;
    internal MenuItem MenuFormboardView;
    /// <summary>
    /// Made checkable during layout, as is MenuDetachCanvas, so a click toggles its check mark as
    /// well as raising its handler.
    /// </summary>
    internal MenuItem MenuShowReleaseMarks;
    internal MenuItem MenuDetachCanvas;
    internal MenuItem ZukenImportReportMenu;
    internal MenuItem ZukenSourceDrawingMenu;
    /// <summary>
    /// Has no Click handler. After the User Manual item and a separator are inserted above it, it
    /// sits at index 2 of the help menu, which moves Sign Out to 3 and Quick Start to 4; the layout
    /// retitles those items by these shifted indices.
    /// </summary>
    internal MenuItem MenuSignedInAs;
    internal MenuItem MenuQuickStart;
    internal TextBlock HeaderProjectTitle;
    internal StackPanel HeaderMotto;
    internal StackPanel HeaderWindowButtons;
    /// <summary>
    /// Its content is HeaderMaximizeGlyph rather than a fixed glyph, so the glyph can be changed
    /// without rebuilding the button.
    /// </summary>
    internal Button HeaderMaximize;
    internal TextBlock HeaderMaximizeGlyph;

    // ── Navigation sidebar ──────────────────────────────────────────
    internal Border NavigationSidebar;
    internal StackPanel NavBrandBlock;
    internal Button ThemeToggleBtn;
    internal TextBlock ThemeToggleIcon;
    internal TextBlock NavThemeLabel;
    internal Button NavCollapseButton;
    internal TextBlock NavCollapseIcon;
    internal TextBlock NavCollapseLabel;
    internal Button NavSignOutButton;
    internal TextBlock NavSignOutLabel;
    internal TextBlock NavHomeGroupLabel;
    internal RadioButton NavDashboard;
    internal TextBlock NavDashboardLabel;
    internal TextBlock NavWorkspaceGroupLabel;
    internal RadioButton NavFormboard;
    internal TextBlock NavFormboardLabel;
    internal RadioButton NavSchematic;
    internal TextBlock NavSchematicLabel;
    internal TextBlock NavDataGroupLabel;
    internal RadioButton NavDatabase;
    internal TextBlock NavLibraryLabel;
    internal ContentControl NavLibraryCategories;
    internal TextBlock NavPinoutGroupLabel;
    /// <summary>
    /// Rows come from a template that puts each item's Path in the row's Tag and binds Name,
    /// Opacity, ToolTip and LabelVisibility into the row. The container style gives every row the
    /// same Open / Show in Explorer / Remove menu.
    /// </summary>
    internal ItemsControl NavPinoutList;
    internal Button NavPinoutAddButton;
    internal TextBlock NavPinoutAddLabel;

    // ── Editor header and toolbar ───────────────────────────────────
    internal Border EditorHeaderBar;
    internal TextBlock HeaderViewTitle;
    internal TextBox HeaderProjectName;
    internal Button SheetPropertiesHeaderButton;
    /// <summary>
    /// Laid out as a horizontal strip. Each tab carries a close button whose Tag is bound to the
    /// sheet item itself, so the close handler gets the sheet and not just its name.
    /// </summary>
    internal ListBox SheetTabsList;
    internal Button AddSheetTabButton;
    internal TextBlock HeaderStatsText;
    internal Border HeaderViewBadge;
    internal TextBlock HeaderBadgeText;
    /// <summary>
    /// Its ItemsSource is bound to SheetsList.ItemsSource, so it lists the same sheets by Name. It
    /// starts collapsed.
    /// </summary>
    internal ComboBox HeaderSheetSelector;
    internal Border EditorToolbar;
    internal Button ToggleBrowserButton;
    internal Button ToggleInspectorButton;
    internal Button SettingsGearBtn;
    /// <summary>
    /// Holds three buttons created before layout: Delete, Rotate and Duplicate, in that order, each
    /// with its tool value from SchematicCanvas in Tag.
    /// </summary>
    internal StackPanel SchEditToolsPanel;
    internal ToggleButton SelectToolBtn;
    internal ToggleButton WireToolBtn;
    internal ToggleButton SpliceToolBtn;
    internal ToggleButton ConnectorToolBtn;
    internal ToggleButton BranchToolBtn;
    internal ToggleButton CoveringToolBtn;
    internal ToggleButton DimensionToolBtn;
    internal ToggleButton ArrowToolBtn;
    internal ToggleButton TextToolBtn;
    internal ToggleButton NoteToolBtn;
    /// <summary>
    /// Its command parameter is "BranchLabel", not its caption "Label".
    /// </summary>
    internal ToggleButton LabelToolBtn;
    internal ToggleButton ImageToolBtn;
    /// <summary>
    /// Its context menu lists Rectangle, Ellipse and Line first, tagged "ShapeRectangle",
    /// "ShapeEllipse" and "ShapeLine", then the cloud, print-page and fixture items. The shape
    /// items share ShapeKind_Click and are told apart by Tag.
    /// </summary>
    internal ToggleButton ShapeToolBtn;
    internal MenuItem ShapeCloudItem;
    internal Separator ShapePrintPageSeparator;
    internal MenuItem ShapePrintPageItem;
    internal MenuItem ShapeShowPrintPagesItem;
    internal Separator ShapeFixtureSeparator;
    /// <summary>
    /// Has no handler and is disabled during layout, so it acts only as a caption above the nail,
    /// fork and holder items.
    /// </summary>
    internal MenuItem ShapeFixtureHeader;
    internal MenuItem ShapeNailItem;
    internal MenuItem ShapeForkItem;
    internal MenuItem ShapeHolderItem;
    internal ToggleButton PaintAttrToolBtn;
    internal ComboBox PaintAttrCombo;

    // ── Workspace grid ──────────────────────────────────────────────
    internal Grid WorkspaceGrid;
    /// <summary>
    /// The five workspace columns end up as browser 240, splitter Auto, canvas at the default one
    /// star, splitter Auto, inspector 280.
    /// </summary>
    internal ColumnDefinition BrowserColumn;
    internal ColumnDefinition BrowserSplitterColumn;
    internal ColumnDefinition CanvasColumn;
    internal ColumnDefinition InspectorSplitterColumn;
    internal ColumnDefinition InspectorColumn;

    // ── Dashboard sidebar ───────────────────────────────────────────
    internal Border DashboardSidebar;
    internal Border DashFoldersEmpty;
    internal ItemsControl DashFolderRootsList;
    internal Border DashPinnedEmpty;
    internal ItemsControl DashPinnedList;

    // ── Left sidebar ────────────────────────────────────────────────
    internal Border LeftSidebarBorder;
    internal Border SidebarTabBar;
    internal RadioButton TabSheets;
    internal RadioButton TabElements;
    internal RadioButton TabSettings;
    /// <summary>
    /// Created without a Click handler and collapsed during layout, unlike the other three tabs.
    /// </summary>
    internal RadioButton TabSymbols;
    internal WrapPanel SidebarSubTabBar;
    internal Border SchematicSidebarTabBar;
    internal RadioButton SchTabSheets;
    internal RadioButton SchTabComponents;
    internal RadioButton SchTabSymbols;
    internal RadioButton SchTabWires;
    internal RadioButton SchTabSettings;
    internal Grid SchComponentsPanel;
    internal ListBox SchComponentsList;
    internal Grid SchSymbolsPanel;
    internal TextBlock SchSymbolsEmptyHint;
    internal StackPanel SchematicTemplateSidebarList;
    internal Grid SchWiresPanel;
    internal TextBox SchWireSearchBox;
    internal RadioButton SchWireFilterAll;
    internal RadioButton SchWireFilterWithFunc;
    internal RadioButton SchWireFilterNoFunc;
    internal ListBox SchWiresList;
    internal TextBlock SchWireCountText;
    internal Grid SchSettingsPanel;
    internal TextBlock SchStatsSymbolCount;
    internal TextBlock SchStatsWireCount;
    internal TextBlock SchStatsSpliceCount;
    internal CheckBox SchShowGridCheck;
    internal CheckBox SchDotGridCheck;
    internal CheckBox SchShowPinNumbersCheck;
    internal CheckBox SchShowComponentValuesCheck;
    internal CheckBox SchShowWireLabelsCheck;
    internal CheckBox SchShowDrawingZonesCheck;
    internal ComboBox SchColorCodeStandardCombo;
    internal CheckBox SchSnapToGridCheck;
    internal TextBox SchGridSpacingBox;
    internal ComboBox SchDefaultPinStyleCombo;
    internal TextBlock SchPinStyleDesc;
    internal ComboBox SchDefaultBlockStyleCombo;
    internal TextBlock SchBlockStyleDesc;
    internal ComboBox SchDefaultConnectorStyleCombo;
    internal TextBlock SchConnectorStyleDesc;
    internal ComboBox SchDefaultRingTermStyleCombo;
    internal TextBlock SchRingTermStyleDesc;
    internal CheckBox SchDefaultShowMfrCheck;
    internal Button SchApplyDefaultStylesButton;
    internal Grid SheetsPanel;
    internal Button AddSchematicSheetButton;
    internal Button AddFormboardSheetButton;
    internal ListBox SheetsList;
    internal DockPanel FormboardComponentsPanel;
    internal ListBox FormboardComponentCards;
    internal Grid ConnectorsPanel;
    internal TextBox ConnectorSearchBox;
    internal ComboBox ConnectorFilterCombo;
    internal ComboBox ConnectorSortCombo;
    internal ComboBox ManufacturerFilterCombo;
    internal ComboBox TypeFilterCombo;
    internal ListBox ConnectorLibraryList;
    internal Grid SymbolsPanel;
    internal ListBox SymbolLibraryList;
    internal Grid WiresPanel;
    internal TextBox WireSearchBox;
    internal ListBox FormboardWiresList;
    internal TextBlock WiresTotalCount;
    internal TextBlock WiresTotalLength;
    internal Grid FormboardConnectorsPanel;
    internal StackPanel FormboardConnectorsList;
    internal Grid SplicesPanel;
    internal StackPanel SplicesList;
    internal Grid CoveringsPanel;
    internal StackPanel CoveringsList;
    internal Grid BranchNodesPanel;
    internal Grid ElementsPanel;
    /// <summary>
    /// Six radio buttons in three columns, tagged connectors, wires, functions, splices, branches
    /// and coverings. Only the first starts checked.
    /// </summary>
    internal UniformGrid ElementsCategoryPicker;
    internal TextBox ElementsSearchBox;
    internal TextBlock ElementsSearchClear;
    /// <summary>
    /// Children alternate between a header Border and an item list, as AddElementsSection appends
    /// them, so section i's header sits at index 2i. The layout relies on this for the eight
    /// sections in the order connectors, wires, functions, splices, branches, labels, coverings,
    /// notes.
    /// </summary>
    internal StackPanel ElementsSectionsHost;
    internal TextBlock ElementsChevronConnectors;
    internal TextBlock ElementsCountConnectors;
    internal StackPanel ElementsConnectorsList;
    internal TextBlock ElementsChevronWires;
    internal TextBlock ElementsCountWires;
    internal StackPanel ElementsWiresList;
    internal TextBlock ElementsChevronFunctions;
    internal TextBlock ElementsCountFunctions;
    internal StackPanel ElementsFunctionsList;
    internal TextBlock ElementsChevronSplices;
    internal TextBlock ElementsCountSplices;
    internal StackPanel ElementsSplicesList;
    internal TextBlock ElementsChevronBranches;
    internal TextBlock ElementsCountBranches;
    internal StackPanel ElementsBranchNodesList;
    internal TextBlock ElementsChevronLabels;
    internal TextBlock ElementsCountLabels;
    internal StackPanel ElementsLabelsList;
    internal TextBlock ElementsChevronCoverings;
    internal TextBlock ElementsCountCoverings;
    internal StackPanel ElementsCoveringsList;
    internal TextBlock ElementsChevronNotes;
    internal TextBlock ElementsCountNotes;
    internal StackPanel ElementsNotesList;
    internal Grid SettingsPanel;
    internal ComboBox FbColorCodeStandardCombo;
    internal TextBlock StatsConnectorCount;
    internal TextBlock StatsWireCount;
    internal TextBlock StatsSpliceCount;
    internal TextBlock StatsTotalLength;
    internal CheckBox ShowGridCheck;
    internal CheckBox ShowDimensionsCheck;
    internal CheckBox ShowWiresCheck;
    internal CheckBox ShowCoveringsCheck;
    internal CheckBox ShowWireLabelsCheck;
    internal CheckBox ShowTitleBlockCheck;
    internal CheckBox ShowDiameterLabelsCheck;
    internal CheckBox ShowWireCountLabelsCheck;
    internal CheckBox ShowWaypointsCheck;
    internal CheckBox ShowRulersCheck;
    internal CheckBox ShowAltGridCheck;
    internal CheckBox ShowDrawingZonesCheck;
    internal CheckBox SnapToGridCheck;
    internal TextBox GridSpacingBox;
    internal ComboBox DefaultConnectorSizeCombo;
    internal TextBlock CurrentSheetSizeText;
    /// <summary>
    /// Four pixels wide in its own Auto column. PreviousAndNext makes it resize the browser and
    /// canvas columns on either side.
    /// </summary>
    internal GridSplitter LeftSplitter;

    // ── Canvas area ─────────────────────────────────────────────────
    internal FormboardWorkspaceHeader FormboardWorkspaceHeading;
    internal Border SymbolLibraryToolbar;
    /// <summary>
    /// Holds 22 buttons created up front. The layout pairs each button with a symbol name by the
    /// number of items already in SymbolLibraryList: after "Power" is added the count is 1, so
    /// button 0 gets it. The strip and the symbol names must therefore stay the same length.
    /// </summary>
    internal StackPanel SymbolToolbarPanel;
    internal StackPanel SchematicTemplateToolbarContainer;
    internal Border SchematicCanvasContainer;
    internal SchematicCanvas SchematicCanvas;
    internal Border FormboardCanvasContainer;
    internal FormboardCanvas FormboardCanvas;

    // ── Dashboard home ──────────────────────────────────────────────
    internal Border DashboardHomePanel;
    internal TextBox DashboardProjectSearchBox;
    internal Button HomeQuickStartButton;
    /// <summary>
    /// The rail column is added first, then a star column is inserted before it during layout,
    /// which leaves the rail in column 1 with Auto width.
    /// </summary>
    internal Grid DashboardBody;
    internal ColumnDefinition DashboardRailColumn;
    internal StackPanel DashboardSections;
    internal StackPanel DashPinnedSection;
    internal ItemsControl DashPinnedCards;
    internal StackPanel WelcomeRecentSection;
    internal Button DashboardClearRecentsButton;
    internal ItemsControl WelcomeRecentList;
    internal Border DashboardEmptyProjects;
    internal TextBlock DashboardEmptyProjectsTitle;
    internal TextBlock DashboardEmptyProjectsHint;
    internal StackPanel DashboardRail;
    internal TextBlock DashLibraryConnectorCount;
    internal TextBlock DashLibraryConnectorLabel;
    internal TextBlock DashLibraryFavoriteCount;
    internal TextBlock DashLibraryFavoriteLabel;
    internal Border WelcomePanel;
    internal TextBlock EditorEmptyIcon;
    internal TextBlock EditorEmptyTitle;
    internal TextBlock WelcomeSubtitleText;
    internal Button EditorCreateSheetButton;
    internal TextBlock EditorCreateSheetLabel;

    // ── Inspector ───────────────────────────────────────────────────
    internal GridSplitter RightSplitter;
    internal Border RightSidebarBorder;
    /// <summary>
    /// Stacks the no-selection panel and the eight property panels one under another inside the
    /// inspector's scroll viewer.
    /// </summary>
    internal StackPanel PropertiesPanel;
    internal StackPanel NoSelectionPanel;
    internal StackPanel InspectorCardsHost;
    internal StackPanel PlacementPropertiesPanel;
    internal TextBlock PlacementTitle;
    internal TextBlock PlacementTypeText;
    internal TextBlock PlacementPinCountText;
    internal TextBox PlacementDesignatorBox;
    internal TextBlock PlacementDesignatorHint;
    internal TextBox PlacementValueBox;
    internal ComboBox PlacementRotationCombo;
    /// <summary>
    /// Ranges from 0.25 to 3 and starts at 1. Its ValueChanged handler is attached at creation, so
    /// setting Value during layout already raises it while the window is still being built.
    /// </summary>
    internal Slider PlacementSizeSlider;
    internal TextBlock PlacementSizeText;
    internal StackPanel PlacementShapePanel;
    internal TextBlock PlacementShapeLabel;
    internal ComboBox PlacementShapeCombo;
    internal StackPanel PlacementManufacturerPanel;
    internal TextBox PlacementManufacturerBox;
    internal CheckBox PlacementShowManufacturerCheck;
    internal StackPanel PlacementFunctionPanel;
    internal TextBox PlacementFunctionBox;
    internal StackPanel PlacementPinStylePanel;
    internal ComboBox PlacementPinStyleCombo;
    internal Expander PlacementPinsExpander;
    internal ItemsControl PlacementPinsList;
    internal FormboardConnectorInspector SchematicConnectorSummary;
    internal StackPanel SymbolPropertiesPanel;
    internal TextBox SymbolDesignatorBox;
    internal TextBox SymbolValueBox;
    internal StackPanel SymbolManufacturerPanel;
    internal TextBox SymbolManufacturerBox;
    internal CheckBox ShowManufacturerCheck;
    internal ComboBox SymbolTypeCombo;
    internal ComboBox SymbolTemplateCombo;
    internal Button OpenSymbolTemplateLibraryBtn;
    internal StackPanel SpliceFunctionPanel;
    internal TextBox SymbolFunctionBox;
    internal TextBox SymbolXBox;
    internal TextBox SymbolYBox;
    internal Slider SymbolRotationSlider;
    internal Slider SymbolScaleSlider;
    internal Button SetDefaultSymbolSizeBtn;
    internal StackPanel WirePropertiesPanel;
    internal StackPanel WireRoutePanel;
    internal TextBlock WireFromText;
    internal TextBlock WireToText;
    internal TextBox WireIdBox;
    internal StackPanel WireLengthRow;
    internal TextBlock WireLengthValueText;
    internal TextBlock WireLengthHintText;
    internal ComboBox WireColorCombo;
    internal ComboBox WireGaugeCombo;
    internal CheckBox WireStripeCheck;
    internal ComboBox WireStripeColorCombo;
    internal TextBox WireFunctionBox;
    internal ComboBox WireTypeCombo;
    internal CheckBox WireSplineCheck;
    internal CheckBox WireFilletCheck;
    internal TextBox WireNotesBox;
    internal StackPanel TwistedPairSection;
    internal TextBox TwistedPairDesignatorBox;
    internal ComboBox TwistDensityCombo;
    /// <summary>
    /// Collapsed at layout. Holds Save and Cancel for unsaved wire edits.
    /// </summary>
    internal Border WirePendingPanel;
    internal Button WireSaveBtn;
    internal Button WireCancelBtn;
    internal StackPanel ConnectorPropertiesPanel;
    internal FormboardConnectorInspector FormboardConnectorSummary;
    internal TextBox ConnectorDesignatorBox;
    internal TextBox ConnectorPartNumberBox;
    internal TextBox ConnectorManufacturerBox;
    internal TextBox ConnectorDescriptionBox;
    internal TextBox ConnectorXBox;
    internal TextBox ConnectorYBox;
    internal TextBox ConnectorFunctionBox;
    internal TextBox ConnectorLocationBox;
    internal TextBox ConnectorGenderBox;
    internal TextBlock ConnectorPinCountText;
    internal ComboBox ConnectorImageViewCombo;
    internal TextBox ConnectorImageScaleBox;
    internal TextBox ConnectorRotationBox;
    internal CheckBox ConnectorAutoRotateCheck;
    internal CheckBox ConnectorFlipCheck;
    internal CheckBox ConnectorUnconnectedCheck;
    internal Button ApplyConnectorPropsButton;
    internal CheckBox ShowConnectionTableCheck;
    internal CheckBox ShowDesignatorCheck;
    internal CheckBox ShowPartNumberCheck;
    internal CheckBox ShowManufacturerConnCheck;
    internal ComboBox ConnectorTemplateCombo;
    internal ListBox ConnectorPinsList;
    internal StackPanel SplicePropertiesPanel;
    internal TextBox SpliceDesignatorBox;
    internal ComboBox SpliceTypeCombo;
    internal Button SetDefaultSpliceTypeBtn;
    internal TextBox SpliceFunctionBox;
    internal ListBox SpliceWiresList;
    internal StackPanel TablePropertiesPanel;
    internal TextBlock TableOwnerChipText;
    internal TextBlock TablePartNumberText;
    internal TextBlock TableManufacturerText;
    internal TextBlock TableFunctionText;
    internal TextBlock TableCavityText;
    internal TextBlock TableWireCountText;
    internal CheckBox TColPinCheck;
    internal CheckBox TColPinNameCheck;
    internal CheckBox TColWireCheck;
    internal CheckBox TColColorCheck;
    internal CheckBox TColUnconnectedCheck;
    internal CheckBox TColGaugeCheck;
    internal CheckBox TColDestCheck;
    internal CheckBox TColFunctionCheck;
    internal CheckBox TColLengthCheck;
    internal StackPanel SegmentPropertiesPanel;
    internal TextBox SegmentLengthBox;
    internal ListBox SegmentWiresList;
    internal ComboBox SegmentCoveringCombo;
    internal CheckBox ShowDimensionCheck;

    // ── Library designer, status bar and overlays ───────────────────
    internal Border LibraryDesignerContainer;
    internal LibraryDesignerView LibraryDesigner;
    internal Border EditorStatusBar;
    internal TextBlock ViewModeText;
    internal Border LicenseConnectionBanner;
    internal TextBlock LicenseConnectionText;
    internal Border TrialBanner;
    internal TextBlock TrialBannerText;
    internal Button TrialSubscribeButton;
    /// <summary>
    /// Spans all six body rows and is added last, so when shown it covers the editor header,
    /// toolbar, workspace and banners. Its visibility follows IsOpeningProject and is collapsed
    /// when that is false. The background alpha of 0xB0 is 176 of 255, about 69 percent opaque.
    /// </summary>
    internal Grid ProjectOpeningOverlay;
    internal TextBlock ProjectOpeningFileText;
    internal TextBlock ProjectOpeningStepText;

    /// <summary>
    /// Runs in two passes: it creates controls with handlers, then lays them out. The second pass
    /// finds items by index in AppearanceMenu, shapeMenu, SchEditToolsPanel, ElementsSectionsHost,
    /// SymbolToolbarPanel, HeaderWindowButtons, helpMenu and the flat menu, so reordering creation
    /// shifts them. The flat menu is copied with ToList and ShellMenu is cleared before regrouping,
    /// since an item can have only one logical parent. flatHeaders needs one header per item, 39
    /// here, with helpMenu last. The Print and Help bindings route those commands' default Ctrl+P
    /// and F1 gestures to their handlers.
    /// </summary>
    private void InitializeComponent()
    {
        var printBinding = new CommandBinding(ApplicationCommands.Print);
        printBinding.Executed += Print_Click;
        CommandBindings.Add(printBinding);

        var userManualBinding = new CommandBinding(ApplicationCommands.Help);
        userManualBinding.Executed += UserManual_Executed;
        CommandBindings.Add(userManualBinding);

        // Shell
        RootShell = new Grid();
        NavigationColumn = new ColumnDefinition();
        RootShell.ColumnDefinitions.Add(NavigationColumn);

        ShellHeader = new Border();
        ShellHeader.SizeChanged += ShellHeader_SizeChanged;
        HeaderBrand = new StackPanel();
        HeaderEngineering = new TextBlock();
        ShellMenu = new Menu();

        AppearanceMenu = new MenuItem();
        for (int i = 0; i < 4; i++)
            AppearanceMenu.Items.Add(CreateMenuItem(Appearance_Click));

        MenuSchematicView = CreateMenuItem(SwitchToSchematic_Click);
        MenuFormboardView = CreateMenuItem(SwitchToFormboard_Click);
        MenuShowReleaseMarks = CreateMenuItem(ShowReleaseMarks_Click);
        MenuDetachCanvas = CreateMenuItem(DetachCanvas_Click);
        ZukenImportReportMenu = CreateMenuItem(ZukenImportReport_Click);
        ZukenSourceDrawingMenu = CreateMenuItem(ToggleZukenDrawing_Click);

        MenuSignedInAs = new MenuItem();
        MenuQuickStart = CreateMenuItem(QuickStart_Click);
        var helpMenu = new MenuItem();
        helpMenu.SubmenuOpened += HelpMenu_SubmenuOpened;
        helpMenu.Items.Add(MenuSignedInAs);
        helpMenu.Items.Add(CreateMenuItem(SignOut_Click));
        helpMenu.Items.Add(MenuQuickStart);
        helpMenu.Items.Add(CreateMenuItem(CheckForUpdates_Click));
        helpMenu.Items.Add(CreateMenuItem(Acknowledgements_Click));
        helpMenu.Items.Add(CreateMenuItem(AboutMenu_Click));

        foreach (var item in new[]
                 {
                     CreateMenuItem(ProjectInformation_Click),
                     CreateMenuItem(ImportSheetsFromProject_Click),
                     CreateMenuItem(SetUpPrintPages_Click),
                     CreateMenuItem(ExportAR_Click),
                     CreateMenuItem(SendAR_Click),
                     CreateMenuItem(ExportSettings_Click),
                     CreateMenuItem(ExportImage_Click),
                     CreateMenuItem(ExportHarnessPng_Click),
                     CreateMenuItem(AppSettings_Click),
                     CreateMenuItem(Exit_Click),
                     CreateMenuItem(SelectAll_Click),
                     AppearanceMenu,
                     MenuSchematicView,
                     MenuFormboardView,
                     MenuShowReleaseMarks,
                     MenuDetachCanvas,
                     CreateMenuItem(FloatSchematic_Click),
                     CreateMenuItem(FloatFormboard_Click),
                     CreateMenuItem(FloatWorkstation_Click),
                     CreateMenuItem(InsertConnector_Click),
                     CreateMenuItem(InsertTable_Click),
                     CreateMenuItem(InsertBomTable_Click),
                     CreateMenuItem(OpenWorkbench_Click),
                     CreateMenuItem(OpenConnectorDatabase_Click),
                     CreateMenuItem(SyncLibraryNow_Click),
                     CreateMenuItem(OpenWireTypeLibrary_Click),
                     CreateMenuItem(OpenLabelDesigner_Click),
                     CreateMenuItem(OpenLabelCatalog_Click),
                     CreateMenuItem(OpenImageLibrary_Click),
                     CreateMenuItem(OpenRevisionManager_Click),
                     CreateMenuItem(OpenPinoutManager_Click),
                     ZukenImportReportMenu,
                     ZukenSourceDrawingMenu,
                     CreateMenuItem(ImportKiCad_Click),
                     CreateMenuItem(RenumberWires_Click),
                     CreateMenuItem(RunDRC_Click),
                     CreateMenuItem(ReviewMultiWirePins_Click),
                     CreateMenuItem(OpenCavityManagement_Click),
                     helpMenu,
                 })
        {
            ShellMenu.Items.Add(item);
        }

        HeaderProjectTitle = new TextBlock();
        HeaderMotto = new StackPanel();
        HeaderWindowButtons = new StackPanel();
        HeaderMaximizeGlyph = new TextBlock();
        HeaderMaximize = CreateButton(HeaderMaximize_Click);
        HeaderMaximize.Content = HeaderMaximizeGlyph;
        HeaderWindowButtons.Children.Add(CreateButton(HeaderMinimize_Click));
        HeaderWindowButtons.Children.Add(HeaderMaximize);
        HeaderWindowButtons.Children.Add(CreateButton(HeaderClose_Click));

        // Navigation sidebar
        NavigationSidebar = new Border();
        NavBrandBlock = new StackPanel();
        ThemeToggleBtn = CreateButton(ThemeToggle_Click);
        ThemeToggleIcon = new TextBlock();
        NavThemeLabel = new TextBlock();
        NavCollapseButton = CreateButton(ToggleNavigation_Click);
        NavCollapseIcon = new TextBlock();
        NavCollapseLabel = new TextBlock();
        NavSignOutButton = CreateButton(SignOut_Click);
        NavSignOutButton.ToolTipOpening += NavSignOut_ToolTipOpening;
        NavSignOutLabel = new TextBlock();
        NavHomeGroupLabel = new TextBlock();
        NavDashboard = CreateRadioButton(NavItem_Click);
        NavDashboardLabel = new TextBlock();
        NavWorkspaceGroupLabel = new TextBlock();
        NavFormboard = CreateRadioButton(NavItem_Click);
        NavFormboardLabel = new TextBlock();
        NavSchematic = CreateRadioButton(NavItem_Click);
        NavSchematicLabel = new TextBlock();
        NavDataGroupLabel = new TextBlock();
        NavDatabase = CreateRadioButton(NavItem_Click);
        NavLibraryLabel = new TextBlock();
        NavLibraryCategories = new ContentControl();
        NavPinoutGroupLabel = new TextBlock();
        NavPinoutList = new ItemsControl();
        NavPinoutAddButton = CreateButton(NavPinoutAdd_Click);
        NavPinoutAddLabel = new TextBlock();

        // Editor header
        EditorHeaderBar = new Border();
        HeaderViewTitle = new TextBlock();
        HeaderProjectName = CreateTextBox(HeaderProjectName_TextChanged);
        SheetPropertiesHeaderButton = CreateButton(SheetSettings_Click);
        SheetTabsList = CreateListBox(SheetTabsList_SelectionChanged);
        SheetTabsList.PreviewMouseRightButtonDown += SheetTabsList_PreviewMouseRightButtonDown;
        AddSheetTabButton = CreateButton(AddSheetTab_Click);
        HeaderStatsText = new TextBlock();
        HeaderViewBadge = new Border();
        HeaderBadgeText = new TextBlock();
        HeaderSheetSelector = CreateComboBox(HeaderSheetSelector_Changed);

        // Editor toolbar
        EditorToolbar = new Border();
        ToggleBrowserButton = CreateButton(ToggleBrowser_Click);
        ToggleInspectorButton = CreateButton(ToggleInspector_Click);
        SettingsGearBtn = CreateButton(SettingsGear_Click);
        SchEditToolsPanel = new StackPanel();
        for (int i = 0; i < 3; i++)
            SchEditToolsPanel.Children.Add(CreateButton(SchematicEditTool_Click));

        SelectToolBtn = new ToggleButton();
        WireToolBtn = new ToggleButton();
        SpliceToolBtn = new ToggleButton();
        ConnectorToolBtn = CreateToggleButton(ConnectorToolBtn_Click);
        BranchToolBtn = new ToggleButton();
        CoveringToolBtn = CreateToggleButton(CoveringToolBtn_Click);
        DimensionToolBtn = new ToggleButton();
        ArrowToolBtn = new ToggleButton();
        TextToolBtn = new ToggleButton();
        NoteToolBtn = new ToggleButton();
        LabelToolBtn = new ToggleButton();
        ImageToolBtn = new ToggleButton();
        ShapeToolBtn = CreateToggleButton(ShapeToolBtn_Click);

        ShapeCloudItem = CreateMenuItem(ShapeKind_Click);
        ShapePrintPageSeparator = new Separator();
        ShapePrintPageItem = CreateMenuItem(ShapeKind_Click);
        ShapeShowPrintPagesItem = CreateMenuItem(ShowPrintPages_Click);
        ShapeFixtureSeparator = new Separator();
        ShapeFixtureHeader = new MenuItem();
        ShapeNailItem = CreateMenuItem(ShapeKind_Click);
        ShapeForkItem = CreateMenuItem(ShapeKind_Click);
        ShapeHolderItem = CreateMenuItem(ShapeKind_Click);
        var shapeMenu = new ContextMenu();
        for (int i = 0; i < 3; i++)
            shapeMenu.Items.Add(CreateMenuItem(ShapeKind_Click));
        shapeMenu.Items.Add(ShapeCloudItem);
        shapeMenu.Items.Add(ShapePrintPageSeparator);
        shapeMenu.Items.Add(ShapePrintPageItem);
        shapeMenu.Items.Add(ShapeShowPrintPagesItem);
        shapeMenu.Items.Add(ShapeFixtureSeparator);
        shapeMenu.Items.Add(ShapeFixtureHeader);
        shapeMenu.Items.Add(ShapeNailItem);
        shapeMenu.Items.Add(ShapeForkItem);
        shapeMenu.Items.Add(ShapeHolderItem);
        ShapeToolBtn.ContextMenu = shapeMenu;

        PaintAttrToolBtn = CreateToggleButton(PaintAttrToolBtn_Click);
        var paintAttrMenu = new ContextMenu();
        paintAttrMenu.Items.Add(CreateMenuItem(PaintAttrEditTemplates_Click));
        PaintAttrToolBtn.ContextMenu = paintAttrMenu;
        PaintAttrCombo = CreateComboBox(PaintAttrCombo_Changed);
        var toolbarDrcButton = CreateButton(RunDRC_Click);

        // Workspace grid
        WorkspaceGrid = new Grid();
        BrowserColumn = new ColumnDefinition();
        BrowserSplitterColumn = new ColumnDefinition();
        CanvasColumn = new ColumnDefinition();
        InspectorSplitterColumn = new ColumnDefinition();
        InspectorColumn = new ColumnDefinition();
        WorkspaceGrid.ColumnDefinitions.Add(BrowserColumn);
        WorkspaceGrid.ColumnDefinitions.Add(BrowserSplitterColumn);
        WorkspaceGrid.ColumnDefinitions.Add(CanvasColumn);
        WorkspaceGrid.ColumnDefinitions.Add(InspectorSplitterColumn);
        WorkspaceGrid.ColumnDefinitions.Add(InspectorColumn);

        // Dashboard sidebar
        DashboardSidebar = new Border();
        var dashAddFolderButton = CreateButton(DashAddFolder_Click);
        DashFoldersEmpty = new Border();
        DashFolderRootsList = new ItemsControl();
        DashPinnedEmpty = new Border();
        DashPinnedList = new ItemsControl();

        // Left sidebar tabs
        LeftSidebarBorder = new Border();
        SidebarTabBar = new Border();
        TabSheets = CreateRadioButton(SidebarTab_Click);
        TabElements = CreateRadioButton(SidebarTab_Click);
        TabSettings = CreateRadioButton(SidebarTab_Click);
        TabSymbols = new RadioButton();
        SidebarSubTabBar = new WrapPanel();
        SchematicSidebarTabBar = new Border();
        SchTabSheets = CreateRadioButton(SchematicSidebarTab_Click);
        SchTabComponents = CreateRadioButton(SchematicSidebarTab_Click);
        SchTabSymbols = CreateRadioButton(SchematicSidebarTab_Click);
        SchTabWires = CreateRadioButton(SchematicSidebarTab_Click);
        SchTabSettings = CreateRadioButton(SchematicSidebarTab_Click);

        // Schematic components
        SchComponentsPanel = new Grid();
        SchComponentsList = CreateListBox(SchComponentsList_SelectionChanged);
        var schComponentsMenu = new ContextMenu();
        schComponentsMenu.Items.Add(CreateMenuItem(RenameSchematicComponent_Click));
        SchComponentsList.ContextMenu = schComponentsMenu;

        // Schematic symbols
        SchSymbolsPanel = new Grid();
        var addSchematicSymbolButton = CreateButton(AddSchematicSymbol_Click);
        SchSymbolsEmptyHint = new TextBlock();
        SchematicTemplateSidebarList = new StackPanel();

        // Schematic wires
        SchWiresPanel = new Grid();
        SchWireSearchBox = CreateTextBox(SchWireSearch_TextChanged);
        SchWireFilterAll = CreateRadioButton(SchWireFilter_Click);
        SchWireFilterWithFunc = CreateRadioButton(SchWireFilter_Click);
        SchWireFilterNoFunc = CreateRadioButton(SchWireFilter_Click);
        SchWiresList = CreateListBox(SchWiresList_SelectionChanged);
        SchWiresList.MouseDoubleClick += SchWiresList_MouseDoubleClick;
        SchWiresList.ContextMenuOpening += SchWiresList_ContextMenuOpening;
        SchWireCountText = new TextBlock();

        // Schematic settings
        SchSettingsPanel = new Grid();
        SchStatsSymbolCount = new TextBlock();
        SchStatsWireCount = new TextBlock();
        SchStatsSpliceCount = new TextBlock();
        SchShowGridCheck = CreateCheckBox(SchVisibilityOption_Changed);
        SchDotGridCheck = CreateCheckBox(SchDotGrid_Changed);
        SchShowPinNumbersCheck = CreateCheckBox(SchVisibilityOption_Changed);
        SchShowComponentValuesCheck = CreateCheckBox(SchVisibilityOption_Changed);
        SchShowWireLabelsCheck = CreateCheckBox(SchVisibilityOption_Changed);
        SchShowDrawingZonesCheck = CreateCheckBox(SchVisibilityOption_Changed);
        SchColorCodeStandardCombo = CreateComboBox(SchColorCodeStandard_Changed);
        SchSnapToGridCheck = CreateCheckBox(SchGridSetting_Changed);
        SchGridSpacingBox = CreateTextBox(SchGridSpacing_Changed);
        SchDefaultPinStyleCombo = CreateComboBox(SchDefaultStyle_Changed);
        SchPinStyleDesc = new TextBlock();
        SchDefaultBlockStyleCombo = CreateComboBox(SchDefaultStyle_Changed);
        SchBlockStyleDesc = new TextBlock();
        SchDefaultConnectorStyleCombo = CreateComboBox(SchDefaultStyle_Changed);
        SchConnectorStyleDesc = new TextBlock();
        SchDefaultRingTermStyleCombo = CreateComboBox(SchDefaultStyle_Changed);
        SchRingTermStyleDesc = new TextBlock();
        SchDefaultShowMfrCheck = CreateCheckBox(SchDefaultShowMfr_Changed);
        SchApplyDefaultStylesButton = CreateButton(SchApplyDefaultStyles_Click);
        var manageWireAttributeLibraryButton = CreateButton(ManageWireAttributeLibrary_Click);

        // Sheets
        SheetsPanel = new Grid();
        AddSchematicSheetButton = CreateButton(AddSchematicSheet_Click);
        AddFormboardSheetButton = CreateButton(AddFormboardSheet_Click);
        SheetsList = CreateListBox(SheetsList_SelectionChanged);
        SheetsList.KeyDown += SheetsList_KeyDown;
        SheetsList.PreviewMouseRightButtonDown += SheetsList_PreviewMouseRightButtonDown;

        // Formboard components
        FormboardComponentsPanel = new DockPanel();
        var connectorLibraryButton = CreateButton(ConnectorLibraryBtn_Click);
        FormboardComponentCards = CreateListBox(FormboardComponentCards_SelectionChanged);

        // Connector library
        ConnectorsPanel = new Grid();
        ConnectorSearchBox = CreateTextBox(ConnectorSearchBox_TextChanged);
        ConnectorFilterCombo = CreateComboBox(ConnectorFilterCombo_SelectionChanged);
        ConnectorSortCombo = CreateComboBox(ConnectorSortCombo_SelectionChanged);
        ManufacturerFilterCombo = CreateComboBox(ManufacturerFilterCombo_SelectionChanged);
        TypeFilterCombo = CreateComboBox(TypeFilterCombo_SelectionChanged);
        ConnectorLibraryList = CreateListBox(ConnectorLibraryList_SelectionChanged);
        ConnectorLibraryList.MouseDoubleClick += ConnectorLibraryList_DoubleClick;
        var newConnectorButton = CreateButton(NewConnector_Click);
        var openConnectorDatabaseButton = CreateButton(OpenConnectorDatabase_Click);

        // Symbol library
        SymbolsPanel = new Grid();
        SymbolLibraryList = CreateListBox(SymbolLibraryList_SelectionChanged);
        SymbolLibraryList.PreviewMouseLeftButtonUp += SymbolLibraryList_PreviewMouseLeftButtonUp;
        SymbolLibraryList.MouseDoubleClick += SymbolLibraryList_DoubleClick;

        // Formboard wires
        WiresPanel = new Grid();
        WireSearchBox = CreateTextBox(WireSearchBox_TextChanged);
        FormboardWiresList = CreateListBox(FormboardWiresList_SelectionChanged);
        FormboardWiresList.MouseDoubleClick += FormboardWiresList_DoubleClick;
        WiresTotalCount = new TextBlock();
        WiresTotalLength = new TextBlock();

        FormboardConnectorsPanel = new Grid();
        FormboardConnectorsList = new StackPanel();
        SplicesPanel = new Grid();
        SplicesList = new StackPanel();
        CoveringsPanel = new Grid();
        CoveringsList = new StackPanel();
        BranchNodesPanel = new Grid();

        // Elements browser
        ElementsPanel = new Grid();
        ElementsCategoryPicker = new UniformGrid();
        for (int i = 0; i < 6; i++)
            ElementsCategoryPicker.Children.Add(CreateRadioButton(ElementsCategory_Click));
        ElementsSearchBox = CreateTextBox(ElementsSearchBox_TextChanged);
        ElementsSearchClear = new TextBlock();
        ElementsSearchClear.MouseLeftButtonDown += ElementsSearchClear_Click;
        ElementsSectionsHost = new StackPanel();

        ElementsChevronConnectors = new TextBlock();
        ElementsCountConnectors = new TextBlock();
        ElementsConnectorsList = new StackPanel();
        AddElementsSection(ElementsChevronConnectors, ElementsCountConnectors, ElementsConnectorsList,
            CreateMenuItem(RenumberConnectors_Click));

        ElementsChevronWires = new TextBlock();
        ElementsCountWires = new TextBlock();
        ElementsWiresList = new StackPanel();
        AddElementsSection(ElementsChevronWires, ElementsCountWires, ElementsWiresList,
            CreateMenuItem(RenumberWires_Click));

        ElementsChevronFunctions = new TextBlock();
        ElementsCountFunctions = new TextBlock();
        ElementsFunctionsList = new StackPanel();
        AddElementsSection(ElementsChevronFunctions, ElementsCountFunctions, ElementsFunctionsList, null);

        ElementsChevronSplices = new TextBlock();
        ElementsCountSplices = new TextBlock();
        ElementsSplicesList = new StackPanel();
        AddElementsSection(ElementsChevronSplices, ElementsCountSplices, ElementsSplicesList,
            CreateMenuItem(RenumberSplices_Click));

        ElementsChevronBranches = new TextBlock();
        ElementsCountBranches = new TextBlock();
        ElementsBranchNodesList = new StackPanel();
        AddElementsSection(ElementsChevronBranches, ElementsCountBranches, ElementsBranchNodesList, null);

        ElementsChevronLabels = new TextBlock();
        ElementsCountLabels = new TextBlock();
        ElementsLabelsList = new StackPanel();
        AddElementsSection(ElementsChevronLabels, ElementsCountLabels, ElementsLabelsList, null);

        ElementsChevronCoverings = new TextBlock();
        ElementsCountCoverings = new TextBlock();
        ElementsCoveringsList = new StackPanel();
        AddElementsSection(ElementsChevronCoverings, ElementsCountCoverings, ElementsCoveringsList, null);

        ElementsChevronNotes = new TextBlock();
        ElementsCountNotes = new TextBlock();
        ElementsNotesList = new StackPanel();
        AddElementsSection(ElementsChevronNotes, ElementsCountNotes, ElementsNotesList, null);

        // Formboard settings
        SettingsPanel = new Grid();
        FbColorCodeStandardCombo = CreateComboBox(FbColorCodeStandard_Changed);
        StatsConnectorCount = new TextBlock();
        StatsWireCount = new TextBlock();
        StatsSpliceCount = new TextBlock();
        StatsTotalLength = new TextBlock();
        ShowGridCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowDimensionsCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowWiresCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowCoveringsCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowWireLabelsCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowTitleBlockCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowDiameterLabelsCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowWireCountLabelsCheck = CreateCheckBox(VisibilityOption_Changed);
        ShowWaypointsCheck = CreateCheckBox(OverlayOption_Changed);
        ShowRulersCheck = CreateCheckBox(OverlayOption_Changed);
        ShowAltGridCheck = CreateCheckBox(OverlayOption_Changed);
        ShowDrawingZonesCheck = CreateCheckBox(OverlayOption_Changed);
        SnapToGridCheck = CreateCheckBox(GridSetting_Changed);
        GridSpacingBox = CreateTextBox(GridSpacing_Changed);
        DefaultConnectorSizeCombo = CreateComboBox(DefaultConnectorSize_Changed);
        var applyDefaultConnectorSizeButton = CreateButton(ApplyDefaultConnectorSize_Click);
        CurrentSheetSizeText = new TextBlock();
        var sheetSettingsButton = CreateButton(SheetSettings_Click);
        var formboardDefaultsButton = CreateButton(FormboardDefaults_Click);
        var sheetPropertiesButton = CreateButton(SheetProperties_Click);
        var settingsDrcButton = CreateButton(RunDRC_Click);
        LeftSplitter = new GridSplitter();

        // Canvas area
        FormboardWorkspaceHeading = new FormboardWorkspaceHeader();
        SymbolLibraryToolbar = new Border();
        SymbolToolbarPanel = new StackPanel();
        for (int i = 0; i < 22; i++)
            SymbolToolbarPanel.Children.Add(CreateButton(SymbolToolbarButton_Click));
        SchematicTemplateToolbarContainer = new StackPanel();
        SchematicCanvasContainer = new Border();
        SchematicCanvas = new IxdeLor.Views.SchematicCanvas();
        FormboardCanvasContainer = new Border();
        FormboardCanvas = new IxdeLor.Views.FormboardCanvas();

        // Dashboard home
        DashboardHomePanel = new Border();
        DashboardHomePanel.SizeChanged += DashboardHomePanel_SizeChanged;
        DashboardProjectSearchBox = CreateTextBox(DashboardProjectSearch_TextChanged);
        var dashboardNewProjectButton = CreateButton(DashboardNewProject_Click);
        var dashboardImportSheetsButton = CreateButton(ImportSheetsFromProject_Click);
        HomeQuickStartButton = CreateButton(QuickStart_Click);
        DashboardBody = new Grid();
        DashboardRailColumn = new ColumnDefinition();
        DashboardBody.ColumnDefinitions.Add(DashboardRailColumn);
        DashboardSections = new StackPanel();
        DashPinnedSection = new StackPanel();
        DashPinnedCards = new ItemsControl();
        WelcomeRecentSection = new StackPanel();
        DashboardClearRecentsButton = CreateButton(DashboardClearRecents_Click);
        WelcomeRecentList = new ItemsControl();
        DashboardEmptyProjects = new Border();
        DashboardEmptyProjectsTitle = new TextBlock();
        DashboardEmptyProjectsHint = new TextBlock();
        DashboardRail = new StackPanel();
        DashLibraryConnectorCount = new TextBlock();
        DashLibraryConnectorLabel = new TextBlock();
        DashLibraryFavoriteCount = new TextBlock();
        DashLibraryFavoriteLabel = new TextBlock();
        var switchToLibraryButton = CreateButton(SwitchToLibrary_Click);
        var dashboardUserManualButton = CreateButton(DashboardUserManual_Click);

        // Empty editor
        WelcomePanel = new Border();
        EditorEmptyIcon = new TextBlock();
        EditorEmptyTitle = new TextBlock();
        WelcomeSubtitleText = new TextBlock();
        EditorCreateSheetButton = CreateButton(EditorCreateSheet_Click);
        EditorCreateSheetLabel = new TextBlock();

        // Inspector
        RightSplitter = new GridSplitter();
        RightSidebarBorder = new Border();
        var closeInspectorButton = CreateButton(ToggleInspector_Click);
        PropertiesPanel = new StackPanel();
        NoSelectionPanel = new StackPanel();
        InspectorCardsHost = new StackPanel();

        // Placement properties
        PlacementPropertiesPanel = new StackPanel();
        PlacementTitle = new TextBlock();
        PlacementTypeText = new TextBlock();
        PlacementPinCountText = new TextBlock();
        PlacementDesignatorBox = CreateTextBox(PlacementDesignatorBox_TextChanged);
        PlacementDesignatorHint = new TextBlock();
        PlacementValueBox = CreateTextBox(PlacementValueBox_TextChanged);
        PlacementRotationCombo = CreateComboBox(PlacementRotationCombo_SelectionChanged);
        PlacementSizeSlider = new Slider();
        PlacementSizeSlider.ValueChanged += PlacementSizeSlider_ValueChanged;
        PlacementSizeText = new TextBlock();
        PlacementShapePanel = new StackPanel();
        PlacementShapeLabel = new TextBlock();
        PlacementShapeCombo = CreateComboBox(PlacementShapeCombo_SelectionChanged);
        PlacementManufacturerPanel = new StackPanel();
        PlacementManufacturerBox = CreateTextBox(PlacementManufacturerBox_TextChanged);
        PlacementShowManufacturerCheck = CreateCheckBox(PlacementShowManufacturerCheck_Changed);
        PlacementFunctionPanel = new StackPanel();
        PlacementFunctionBox = CreateTextBox(PlacementFunctionBox_TextChanged);
        PlacementPinStylePanel = new StackPanel();
        PlacementPinStyleCombo = CreateComboBox(PlacementPinStyleCombo_SelectionChanged);
        PlacementPinsExpander = new Expander();
        PlacementPinsList = new ItemsControl();
        PlacementPinsExpander.Content = PlacementPinsList;
        var placementCancelButton = CreateButton(PlacementCancel_Click);
        SchematicConnectorSummary = new FormboardConnectorInspector();

        // Symbol properties
        SymbolPropertiesPanel = new StackPanel();
        SymbolDesignatorBox = CreateTextBox(SymbolDesignatorBox_TextChanged);
        SymbolValueBox = CreateTextBox(SymbolValueBox_TextChanged);
        SymbolManufacturerPanel = new StackPanel();
        SymbolManufacturerBox = CreateTextBox(SymbolManufacturerBox_TextChanged);
        ShowManufacturerCheck = CreateCheckBox(ShowManufacturerCheck_Changed);
        SymbolTypeCombo = CreateComboBox(SymbolTypeCombo_SelectionChanged);
        SymbolTemplateCombo = CreateComboBox(SymbolTemplateCombo_SelectionChanged);
        OpenSymbolTemplateLibraryBtn = CreateButton(OpenSymbolTemplateLibrary_Click);
        SpliceFunctionPanel = new StackPanel();
        SymbolFunctionBox = CreateTextBox(SymbolFunctionBox_TextChanged);
        SymbolXBox = new TextBox();
        SymbolYBox = new TextBox();
        SymbolRotationSlider = new Slider();
        var rotateSymbol90Button = CreateButton(RotateSymbol90_Click);
        var rotateSymbol180Button = CreateButton(RotateSymbol180_Click);
        var flipSymbolButton = CreateButton(FlipSymbol_Click);
        SymbolScaleSlider = new Slider();
        SymbolScaleSlider.ValueChanged += SymbolScaleSlider_ValueChanged;
        SetDefaultSymbolSizeBtn = CreateButton(SetDefaultSymbolSize_Click);

        // Wire properties
        WirePropertiesPanel = new StackPanel();
        WireRoutePanel = new StackPanel();
        WireFromText = new TextBlock();
        WireToText = new TextBlock();
        WireIdBox = new TextBox();
        WireLengthRow = new StackPanel();
        WireLengthValueText = new TextBlock();
        WireLengthHintText = new TextBlock();
        WireColorCombo = CreateComboBox(WireColorCombo_SelectionChanged);
        WireGaugeCombo = CreateComboBox(WireGaugeCombo_SelectionChanged);
        WireStripeCheck = CreateCheckBox(WireStripeCheck_Changed);
        WireStripeColorCombo = CreateComboBox(WireStripeColorCombo_SelectionChanged);
        WireFunctionBox = CreateTextBox(WireFunctionBox_TextChanged);
        WireFunctionBox.KeyDown += WirePropertyBox_KeyDown;
        WireTypeCombo = CreateComboBox(WireTypeCombo_SelectionChanged);
        WireSplineCheck = CreateCheckBox(WireSplineCheck_Changed);
        WireFilletCheck = CreateCheckBox(WireFilletCheck_Changed);
        WireNotesBox = CreateTextBox(WireNotesBox_TextChanged);
        TwistedPairSection = new StackPanel();
        TwistedPairDesignatorBox = CreateTextBox(TwistedPairDesignator_TextChanged);
        TwistDensityCombo = CreateComboBox(TwistDensity_SelectionChanged);
        var removeTwistedPairButton = CreateButton(RemoveTwistedPair_Click);
        WirePendingPanel = new Border();
        WireSaveBtn = CreateButton(SaveWireChanges_Click);
        WireCancelBtn = CreateButton(CancelWireChanges_Click);

        // Connector properties
        ConnectorPropertiesPanel = new StackPanel();
        FormboardConnectorSummary = new FormboardConnectorInspector();
        ConnectorDesignatorBox = new TextBox();
        ConnectorPartNumberBox = new TextBox();
        ConnectorManufacturerBox = new TextBox();
        ConnectorDescriptionBox = new TextBox();
        ConnectorXBox = new TextBox();
        ConnectorYBox = new TextBox();
        ConnectorFunctionBox = new TextBox();
        ConnectorLocationBox = new TextBox();
        ConnectorGenderBox = new TextBox();
        ConnectorPinCountText = new TextBlock();
        ConnectorImageViewCombo = new ComboBox();
        ConnectorImageScaleBox = new TextBox();
        ConnectorRotationBox = new TextBox();
        ConnectorAutoRotateCheck = new CheckBox();
        ConnectorFlipCheck = new CheckBox();
        ConnectorUnconnectedCheck = new CheckBox();
        var fullConnectorPropertiesButton = CreateButton(FullConnectorProperties_Click);
        ApplyConnectorPropsButton = CreateButton(ApplyConnectorProperties_Click);
        ShowConnectionTableCheck = CreateCheckBox(ConnectorCheckbox_Changed);
        ShowDesignatorCheck = CreateCheckBox(ConnectorCheckbox_Changed);
        ShowPartNumberCheck = CreateCheckBox(ConnectorCheckbox_Changed);
        ShowManufacturerConnCheck = CreateCheckBox(ConnectorCheckbox_Changed);
        ConnectorTemplateCombo = CreateComboBox(ConnectorTemplateCombo_SelectionChanged);
        var connectorTemplateLibraryButton = CreateButton(OpenSymbolTemplateLibrary_Click);
        ConnectorPinsList = new ListBox();
        var addConnectorPinButton = CreateButton(AddConnectorPin_Click);
        var removeConnectorPinButton = CreateButton(RemoveConnectorPin_Click);

        // Splice properties
        SplicePropertiesPanel = new StackPanel();
        SpliceDesignatorBox = CreateTextBox(SpliceDesignatorBox_TextChanged);
        SpliceTypeCombo = CreateComboBox(SpliceTypeCombo_SelectionChanged);
        SetDefaultSpliceTypeBtn = CreateButton(SetDefaultSpliceType_Click);
        SpliceFunctionBox = CreateTextBox(SpliceFunctionBox_TextChanged);
        SpliceWiresList = new ListBox();

        // Table properties
        TablePropertiesPanel = new StackPanel();
        TableOwnerChipText = new TextBlock();
        TablePartNumberText = new TextBlock();
        TableManufacturerText = new TextBlock();
        TableFunctionText = new TextBlock();
        TableCavityText = new TextBlock();
        TableWireCountText = new TextBlock();
        TColPinCheck = CreateCheckBox(TableColumn_Changed);
        TColPinNameCheck = CreateCheckBox(TableColumn_Changed);
        TColWireCheck = CreateCheckBox(TableColumn_Changed);
        TColColorCheck = CreateCheckBox(TableColumn_Changed);
        TColUnconnectedCheck = CreateCheckBox(TableColumn_Changed);
        TColGaugeCheck = CreateCheckBox(TableColumn_Changed);
        TColDestCheck = CreateCheckBox(TableColumn_Changed);
        TColFunctionCheck = CreateCheckBox(TableColumn_Changed);
        TColLengthCheck = CreateCheckBox(TableColumn_Changed);
        var tableConfigureColumnsButton = CreateButton(TableConfigureColumns_Click);
        var tableStylingButton = CreateButton(TableStyling_Click);
        var tableOpenOwnerButton = CreateButton(TableOpenOwner_Click);
        var tableHideButton = CreateButton(TableHide_Click);

        // Segment properties
        SegmentPropertiesPanel = new StackPanel();
        SegmentLengthBox = new TextBox();
        SegmentWiresList = new ListBox();
        var addSegmentWireButton = CreateButton(AddSegmentWire_Click);
        var removeSegmentWireButton = CreateButton(RemoveSegmentWire_Click);
        SegmentCoveringCombo = new ComboBox();
        ShowDimensionCheck = new CheckBox();

        // Library designer, status bar and overlays
        LibraryDesignerContainer = new Border();
        LibraryDesigner = new LibraryDesignerView();
        LibraryDesignerContainer.Child = LibraryDesigner;
        EditorStatusBar = new Border();
        ViewModeText = new TextBlock();
        LicenseConnectionBanner = new Border();
        LicenseConnectionText = new TextBlock();
        TrialBanner = new Border();
        TrialBannerText = new TextBlock();
        TrialSubscribeButton = CreateButton(TrialSubscribe_Click);
        ProjectOpeningOverlay = new Grid();
        ProjectOpeningFileText = new TextBlock();
        ProjectOpeningStepText = new TextBlock();

        // ── Layout ──────────────────────────────────────────────────
        // The controls above are placed here: shell header and menu, navigation rail, editor
        // header and toolbar, the five workspace columns, the dashboard, the inspector panels,
        // the status bar and the overlays. Texts, tags and list templates the handlers read are
        // set alongside.
        Title = "IxdeLor";
        SetBinding(TitleProperty, new Binding(nameof(MainViewModel.WindowTitle)));
        Width = 1440;
        Height = 900;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "SurfacePrimary");
        SetResourceReference(ForegroundProperty, "TextPrimary");
        InputBindings.Add(new KeyBinding { Key = Key.N, Modifiers = ModifierKeys.Control, Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => DashboardNewProject_Click(this, new RoutedEventArgs())) });
        foreach (var (key, mods, command) in new[] { (Key.O, ModifierKeys.Control, "OpenCommand"), (Key.S, ModifierKeys.Control, "SaveCommand"),
                     (Key.S, ModifierKeys.Control | ModifierKeys.Shift, "SaveAsCommand"), (Key.Z, ModifierKeys.Control, "UndoCommand"),
                     (Key.Y, ModifierKeys.Control, "RedoCommand") })
        {
            var binding = new KeyBinding { Key = key, Modifiers = mods };
            BindingOperations.SetBinding(binding, InputBinding.CommandProperty, new Binding(command));
            InputBindings.Add(binding);
        }

        // Menu: the items built above are grouped into File, Edit, View, Insert, Tools, Library
        // and Help, in the order they were created.
        var flat = ShellMenu.Items.Cast<MenuItem>().ToList();
        ShellMenu.Items.Clear();
        var flatHeaders = new[]
        {
            "Project _Information…", "_Import Sheets from Project…", "Set Up Print _Pages…", "Export _AR Packet…",
            "Send AR Package to _Quest…", "Export _Settings…", "Export as _Image…", "Export Harness _PNG…", "_Settings…",
            "E_xit", "Select _All", "_Appearance", "_Schematic", "_Formboard", "Show _Release Marks", "_Detach Canvas",
            "Float _Schematic", "Float _Formboard", "Float Wire _Workstation", "_Connector…", "_Table", "_Bill of Materials Table",
            "_Workbench", "_Connector Database", "S_ync Library Now", "_Wire Type Library…", "_Label Designer…",
            "Label _Catalog…", "_Image Library…", "_Revision Manager…", "_Pinout Manager…", "_Zuken Import Report…",
            "Zuken Source _Drawing", "Import _KiCad Schematic…", "Re_number Wires…", "_Design Rules Check",
            "Review _Multi-Wire Pins…", "Ca_vity Management…", "_Help"
        };
        for (int i = 0; i < flat.Count; i++) flat[i].Header = flatHeaders[i];
        flat[9].InputGestureText = "Alt+F4";
        flat[10].InputGestureText = "Ctrl+A";
        flat[15].InputGestureText = "F11";
        flat[22].InputGestureText = "Ctrl+Shift+K";
        MenuShowReleaseMarks.IsCheckable = true;
        MenuDetachCanvas.IsCheckable = true;
        var appearanceThemes = new[] { AppTheme.Light, AppTheme.Dark, AppTheme.FieldManual, AppTheme.NightShift };
        for (int i = 0; i < 4; i++)
        {
            var themeItem = (MenuItem)AppearanceMenu.Items[i];
            themeItem.Header = ThemeService.GetDisplayName(appearanceThemes[i]);
            themeItem.Tag = appearanceThemes[i];
        }
        MenuItem Command(string header, string command, string? gesture = null)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
            item.SetBinding(MenuItem.CommandProperty, new Binding(command));
            return item;
        }
        MenuItem Group(string header, params object[] items)
        {
            var group = new MenuItem { Header = header };
            foreach (var item in items) group.Items.Add(item);
            return group;
        }
        var newProjectItem = CreateMenuItem(DashboardNewProject_Click);
        newProjectItem.Header = "_New Project";
        newProjectItem.InputGestureText = "Ctrl+N";
        var exportArRevisionItem = CreateMenuItem(ExportAr_Click);
        exportArRevisionItem.Header = "Export AR _Revision…";
        var importZukenItem = CreateMenuItem(ImportZukenProject_Click);
        importZukenItem.Header = "Import _Zuken E3 Project…";
        var importRapidHarnessItem = CreateMenuItem(ImportRapidHarness_Click);
        importRapidHarnessItem.Header = "Import _RapidHarness Design…";
        ShellMenu.Items.Add(Group("_File", newProjectItem, Command("_Open…", "OpenCommand", "Ctrl+O"),
            Command("_Save", "SaveCommand", "Ctrl+S"), Command("Save _As…", "SaveAsCommand", "Ctrl+Shift+S"),
            Command("_Close Project", "CloseProjectCommand"), new Separator(), flat[0], flat[1], flat[33], importZukenItem,
            importRapidHarnessItem, new Separator(),
            Group("_Export", Command("_PDF…", "ExportPdfCommand"), Command("_DXF…", "ExportDxfCommand"),
                Command("_Connection List…", "ExportConnectionListCommand"), Command("_Bill of Materials…", "ExportBomCommand"),
                Command("_Label Print Sheets…", "ExportBradyLabelsCommand"), new Separator(), flat[6], flat[7], new Separator(),
                flat[3], exportArRevisionItem, flat[4], new Separator(), flat[5]),
            new MenuItem { Header = "_Print…", Command = ApplicationCommands.Print, InputGestureText = "Ctrl+P" }, flat[2],
            new Separator(), flat[8], new Separator(), flat[9]));
        ShellMenu.Items.Add(Group("_Edit", Command("_Undo", "UndoCommand", "Ctrl+Z"), Command("_Redo", "RedoCommand", "Ctrl+Y"),
            new Separator(), flat[10]));
        ShellMenu.Items.Add(Group("_View", flat[12], flat[13], new Separator(), Command("Zoom _In", "ZoomInCommand"),
            Command("Zoom _Out", "ZoomOutCommand"), Command("_Reset Zoom", "ZoomToFitCommand"), new Separator(), flat[11], flat[14],
            new Separator(), flat[15], flat[16], flat[17], flat[18]));
        ShellMenu.Items.Add(Group("_Insert", flat[19], flat[20], flat[21]));
        ShellMenu.Items.Add(Group("_Tools", flat[22], flat[29], flat[30], new Separator(), flat[34], flat[35], flat[36], flat[37],
            new Separator(), flat[31], flat[32]));
        ShellMenu.Items.Add(Group("_Library", flat[23], flat[24], new Separator(), flat[25], flat[26], flat[27], flat[28]));
        helpMenu.Items.Insert(0, new MenuItem { Header = "_User Manual", Command = ApplicationCommands.Help, InputGestureText = "F1" });
        helpMenu.Items.Insert(1, new Separator());
        ((MenuItem)helpMenu.Items[3]).Header = "Sign _Out";
        MenuQuickStart.Header = "_Quick Start";
        ((MenuItem)helpMenu.Items[5]).Header = "Check for _Updates…";
        ((MenuItem)helpMenu.Items[6]).Header = "_Acknowledgements";
        ((MenuItem)helpMenu.Items[7]).Header = "_About IxdeLor";
        ShellMenu.Items.Add(helpMenu);

        // Shell header: brand, menu, project title and motto, window buttons.
        HeaderBrand.Orientation = Orientation.Horizontal;
        HeaderBrand.Children.Add(Text("IxdeLor", 15, FontWeights.SemiBold));
        HeaderEngineering.Text = "  Harness Engineering";
        HeaderBrand.Children.Add(HeaderEngineering);
        HeaderBrand.Margin = new Thickness(12, 0, 12, 0);
        HeaderBrand.VerticalAlignment = VerticalAlignment.Center;
        ShellMenu.VerticalAlignment = VerticalAlignment.Center;
        ShellMenu.Background = Brushes.Transparent;
        HeaderProjectTitle.SetBinding(TextBlock.TextProperty, new Binding("CurrentProject.Name"));
        HeaderProjectTitle.VerticalAlignment = VerticalAlignment.Center;
        HeaderProjectTitle.Margin = new Thickness(16, 0, 16, 0);
        HeaderMotto.Orientation = Orientation.Horizontal;
        HeaderMotto.VerticalAlignment = VerticalAlignment.Center;
        HeaderMotto.Children.Add(Text("Design · Build · Check", 11));
        HeaderWindowButtons.Orientation = Orientation.Horizontal;
        HeaderMaximizeGlyph.FontFamily = IconFont;
        ((Button)HeaderWindowButtons.Children[0]).Content = Glyph("\uE921");
        ((Button)HeaderWindowButtons.Children[2]).Content = Glyph("\uE8BB");
        foreach (Button windowButton in HeaderWindowButtons.Children)
        {
            windowButton.Width = 40;
            windowButton.Background = Brushes.Transparent;
            windowButton.BorderThickness = new Thickness(0);
            WindowChrome.SetIsHitTestVisibleInChrome(windowButton, true);
        }
        WindowChrome.SetIsHitTestVisibleInChrome(ShellMenu, true);
        var headerDock = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(HeaderWindowButtons, Dock.Right);
        DockPanel.SetDock(HeaderMotto, Dock.Right);
        headerDock.Children.Add(HeaderWindowButtons);
        headerDock.Children.Add(HeaderMotto);
        headerDock.Children.Add(HeaderBrand);
        headerDock.Children.Add(ShellMenu);
        headerDock.Children.Add(HeaderProjectTitle);
        ShellHeader.Child = headerDock;
        ShellHeader.SetResourceReference(Border.BackgroundProperty, "MenuBgBrush");
        ShellHeader.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");

        // Navigation rail.
        NavBrandBlock.Children.Add(new Image { Height = 28, Margin = new Thickness(8, 4, 8, 12), HorizontalAlignment = HorizontalAlignment.Left });
        ((Image)NavBrandBlock.Children[0]).SetResourceReference(Image.SourceProperty, "BrandLogoImage");
        NavHomeGroupLabel.Text = "HOME";
        NavWorkspaceGroupLabel.Text = "WORKSPACE";
        NavDataGroupLabel.Text = "DATA";
        NavPinoutGroupLabel.Text = "PINOUTS";
        foreach (var groupLabel in new[] { NavHomeGroupLabel, NavWorkspaceGroupLabel, NavDataGroupLabel, NavPinoutGroupLabel })
        {
            groupLabel.FontSize = 10;
            groupLabel.Margin = new Thickness(14, 12, 0, 4);
            groupLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiary");
        }
        NavDashboardLabel.Text = "Projects";
        NavFormboardLabel.Text = "Formboard";
        NavSchematicLabel.Text = "Schematic";
        NavLibraryLabel.Text = "Library";
        NavThemeLabel.Text = "Appearance";
        NavCollapseLabel.Text = "Collapse";
        NavSignOutLabel.Text = "Sign Out";
        NavPinoutAddLabel.Text = "Add Pinout…";
        foreach (var (nav, tag, glyph, label) in new[] { (NavDashboard, "Dashboard", "\uE80F", NavDashboardLabel),
                     (NavFormboard, "Formboard", "\uE8A9", NavFormboardLabel), (NavSchematic, "Schematic", "\uE9D9", NavSchematicLabel),
                     (NavDatabase, "Library", "\uE8F1", NavLibraryLabel) })
        {
            nav.Tag = tag;
            nav.GroupName = "Navigation";
            nav.Content = GlyphRow(Glyph(glyph), label);
        }
        NavDashboard.IsChecked = true;
        ThemeToggleIcon.FontFamily = IconFont;
        NavCollapseIcon.FontFamily = IconFont;
        ThemeToggleBtn.Content = GlyphRow(ThemeToggleIcon, NavThemeLabel);
        NavCollapseButton.Content = GlyphRow(NavCollapseIcon, NavCollapseLabel);
        NavSignOutButton.Content = GlyphRow(Glyph("\uF3B1"), NavSignOutLabel);
        NavSignOutButton.ToolTip = "Sign out";
        NavPinoutAddButton.Content = GlyphRow(Glyph("\uE710"), NavPinoutAddLabel);
        foreach (var railButton in new[] { ThemeToggleBtn, NavCollapseButton, NavSignOutButton, NavPinoutAddButton })
        {
            railButton.Background = Brushes.Transparent;
            railButton.BorderThickness = new Thickness(0);
            railButton.Margin = new Thickness(8, 1, 8, 1);
            railButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        }
        var pinoutMenu = new ContextMenu();
        pinoutMenu.Items.Add(MenuItemFor("Open", NavPinoutOpen_Click));
        pinoutMenu.Items.Add(MenuItemFor("Show in Explorer", NavPinoutShowInExplorer_Click));
        pinoutMenu.Items.Add(MenuItemFor("Remove from Project", NavPinoutRemove_Click));
        var pinoutRow = new FrameworkElementFactory(typeof(Button));
        pinoutRow.SetBinding(TagProperty, new Binding("Path"));
        pinoutRow.SetBinding(OpacityProperty, new Binding("Opacity"));
        pinoutRow.SetBinding(ToolTipProperty, new Binding("ToolTip"));
        pinoutRow.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        pinoutRow.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        pinoutRow.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
        pinoutRow.SetValue(MarginProperty, new Thickness(8, 1, 8, 1));
        pinoutRow.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(NavPinoutItem_Click));
        var pinoutName = new FrameworkElementFactory(typeof(TextBlock));
        pinoutName.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        pinoutName.SetBinding(VisibilityProperty, new Binding("LabelVisibility"));
        pinoutRow.AppendChild(pinoutName);
        NavPinoutList.ItemTemplate = new DataTemplate { VisualTree = pinoutRow };
        // The menu finds its pinout through the row it opened on, so each row carries the path.
        var pinoutItemStyle = new Style(typeof(ContentPresenter));
        pinoutItemStyle.Setters.Add(new Setter(ContextMenuProperty, pinoutMenu));
        pinoutItemStyle.Setters.Add(new Setter(TagProperty, new Binding("Path")));
        NavPinoutList.ItemContainerStyle = pinoutItemStyle;
        var navTop = Stack(NavBrandBlock, NavHomeGroupLabel, NavDashboard, NavWorkspaceGroupLabel, NavFormboard, NavSchematic,
            NavDataGroupLabel, NavDatabase, NavLibraryCategories, NavPinoutGroupLabel, NavPinoutList, NavPinoutAddButton);
        var navBottom = Stack(ThemeToggleBtn, NavCollapseButton, NavSignOutButton);
        navBottom.Margin = new Thickness(0, 0, 0, 10);
        var navDock = new DockPanel();
        DockPanel.SetDock(navBottom, Dock.Bottom);
        navDock.Children.Add(navBottom);
        navDock.Children.Add(new ScrollViewer { Content = navTop, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        NavigationSidebar.Child = navDock;
        NavigationSidebar.SetResourceReference(Border.BackgroundProperty, "NavSidebarBrush");

        // Editor header: view title and badge, project name, sheet tabs, stats, sheet settings.
        HeaderViewTitle.FontSize = 15;
        HeaderViewTitle.FontWeight = FontWeights.SemiBold;
        HeaderViewTitle.VerticalAlignment = VerticalAlignment.Center;
        HeaderViewBadge.Child = HeaderBadgeText;
        HeaderViewBadge.CornerRadius = new CornerRadius(8);
        HeaderViewBadge.Padding = new Thickness(8, 2, 8, 2);
        HeaderViewBadge.Margin = new Thickness(8, 0, 8, 0);
        HeaderViewBadge.VerticalAlignment = VerticalAlignment.Center;
        HeaderViewBadge.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
        HeaderBadgeText.FontSize = 11;
        HeaderProjectName.MinWidth = 180;
        HeaderProjectName.ToolTip = "Project name";
        HeaderProjectName.VerticalAlignment = VerticalAlignment.Center;
        var tabStrip = new FrameworkElementFactory(typeof(StackPanel));
        tabStrip.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        SheetTabsList.ItemsPanel = new ItemsPanelTemplate(tabStrip);
        var tabRow = new FrameworkElementFactory(typeof(StackPanel));
        tabRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var tabName = new FrameworkElementFactory(typeof(TextBlock));
        tabName.SetBinding(TextBlock.TextProperty, new Binding(nameof(FormboardSheet.Name)));
        tabName.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        tabRow.AppendChild(tabName);
        var tabClose = new FrameworkElementFactory(typeof(Button));
        tabClose.SetBinding(TagProperty, new Binding());
        tabClose.SetValue(ContentControl.ContentProperty, "×");
        tabClose.SetValue(ToolTipProperty, "Close tab");
        tabClose.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
        tabClose.SetValue(Control.PaddingProperty, new Thickness(4, 0, 4, 0));
        tabClose.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        tabClose.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        tabClose.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(CloseSheetTab_Click));
        tabRow.AppendChild(tabClose);
        SheetTabsList.ItemTemplate = new DataTemplate { VisualTree = tabRow };
        SheetTabsList.BorderThickness = new Thickness(0);
        SheetTabsList.Background = Brushes.Transparent;
        SheetTabsList.ContextMenu = SheetMenu(SheetTabsList, ("Close Tab", CloseSheetTabFromMenu_Click), ("Rename…", RenameSheet_Click),
            ("Duplicate", DuplicateSheet_Click), ("New Revision", NewRevisionFromList_Click), ("Properties…", SheetPropertiesFromList_Click),
            ("Delete", DeleteSheet_Click));
        AddSheetTabButton.Content = "+";
        AddSheetTabButton.ToolTip = "New sheet, or reopen a closed tab";
        AddSheetTabButton.Padding = new Thickness(8, 0, 8, 0);
        HeaderSheetSelector.DisplayMemberPath = nameof(FormboardSheet.Name);
        HeaderSheetSelector.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ItemsControl.ItemsSource)) { Source = SheetsList });
        HeaderSheetSelector.Visibility = Visibility.Collapsed;
        HeaderStatsText.Margin = new Thickness(12, 0, 12, 0);
        HeaderStatsText.VerticalAlignment = VerticalAlignment.Center;
        HeaderStatsText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        SheetPropertiesHeaderButton.Padding = new Thickness(10, 3, 10, 3);
        var editorHeaderDock = new DockPanel { Margin = new Thickness(10, 6, 10, 6), LastChildFill = false };
        DockPanel.SetDock(SheetPropertiesHeaderButton, Dock.Right);
        DockPanel.SetDock(HeaderStatsText, Dock.Right);
        foreach (var part in new UIElement[] { SheetPropertiesHeaderButton, HeaderStatsText, HeaderViewTitle, HeaderViewBadge,
                     HeaderProjectName, SheetTabsList, AddSheetTabButton, HeaderSheetSelector })
            editorHeaderDock.Children.Add(part);
        EditorHeaderBar.Child = editorHeaderDock;
        EditorHeaderBar.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");

        // Editor toolbar: panels, tools, schematic edit actions, checks and inspector.
        ToggleBrowserButton.Content = Glyph("\uE700");
        ToggleBrowserButton.ToolTip = "Show or hide the browser";
        ToggleInspectorButton.Content = Glyph("\uE8A0");
        ToggleInspectorButton.ToolTip = "Show or hide the inspector";
        SettingsGearBtn.Content = Glyph("\uE713");
        SettingsGearBtn.ToolTip = "Sheet and canvas settings";
        foreach (var (toolButton, tool, caption) in new[] { (SelectToolBtn, "Select", "Select"), (WireToolBtn, "Wire", "Wire"),
                     (SpliceToolBtn, "Splice", "Splice"), (ConnectorToolBtn, "Connector", "Connector"), (BranchToolBtn, "Branch", "Branch"),
                     (CoveringToolBtn, "Covering", "Covering"), (DimensionToolBtn, "Dimension", "Dimension"), (ArrowToolBtn, "Arrow", "Arrow"),
                     (TextToolBtn, "Text", "Text"), (NoteToolBtn, "Note", "Note"), (LabelToolBtn, "BranchLabel", "Label"),
                     (ImageToolBtn, "Image", "Image"), (ShapeToolBtn, "Shape", "Shape ▾"), (PaintAttrToolBtn, "PaintAttributes", "Paint") })
        {
            toolButton.Content = caption;
            toolButton.Padding = new Thickness(8, 3, 8, 3);
            toolButton.Margin = new Thickness(1, 0, 1, 0);
            // The four with Click handlers act themselves; the rest pick their tool through the command.
            if (toolButton != ConnectorToolBtn && toolButton != CoveringToolBtn && toolButton != ShapeToolBtn && toolButton != PaintAttrToolBtn)
            {
                toolButton.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(MainViewModel.SetToolCommand)));
                toolButton.CommandParameter = tool;
            }
        }
        var shapeKinds = new[] { ("Rectangle", "ShapeRectangle"), ("Ellipse", "ShapeEllipse"), ("Line", "ShapeLine") };
        for (int i = 0; i < 3; i++)
        {
            ((MenuItem)shapeMenu.Items[i]).Header = shapeKinds[i].Item1;
            ((MenuItem)shapeMenu.Items[i]).Tag = shapeKinds[i].Item2;
        }
        ShapeCloudItem.Header = "Revision Cloud";
        ShapeCloudItem.Tag = "ShapeRevisionCloud";
        ShapePrintPageItem.Header = "Print Page";
        ShapePrintPageItem.Tag = "ShapePrintPage";
        ShapeShowPrintPagesItem.Header = "Show Print Pages";
        ShapeFixtureHeader.Header = "Board Fixtures";
        ShapeFixtureHeader.IsEnabled = false;
        ShapeNailItem.Header = "Nail";
        ShapeNailItem.Tag = "ShapeNail";
        ShapeForkItem.Header = "Wire Fork";
        ShapeForkItem.Tag = "ShapeWireFork";
        ShapeHolderItem.Header = "Connector Holder";
        ShapeHolderItem.Tag = "ShapeConnectorHolder";
        ((MenuItem)paintAttrMenu.Items[0]).Header = "Edit Attribute Templates…";
        PaintAttrCombo.DisplayMemberPath = nameof(WireAttributeTemplate.Name);
        PaintAttrCombo.MinWidth = 130;
        var editTools = new[] { ("Delete", SchematicCanvas.DeleteTool), ("Rotate", SchematicCanvas.RotateTool), ("Duplicate", SchematicCanvas.DuplicateTool) };
        SchEditToolsPanel.Orientation = Orientation.Horizontal;
        for (int i = 0; i < 3; i++)
        {
            var editButton = (Button)SchEditToolsPanel.Children[i];
            editButton.Content = editTools[i].Item1;
            editButton.Tag = editTools[i].Item2;
            editButton.Padding = new Thickness(8, 3, 8, 3);
        }
        toolbarDrcButton.Content = "Check";
        toolbarDrcButton.ToolTip = "Design Rules Check";
        var undoButton = new Button { Content = Glyph("\uE7A7"), ToolTip = "Undo (Ctrl+Z)", Padding = new Thickness(6, 3, 6, 3) };
        undoButton.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(MainViewModel.UndoCommand)));
        var redoButton = new Button { Content = Glyph("\uE7A6"), ToolTip = "Redo (Ctrl+Y)", Padding = new Thickness(6, 3, 6, 3) };
        redoButton.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(MainViewModel.RedoCommand)));
        var fitButton = new Button { Content = "Fit", ToolTip = "Fit the sheet in the view", Padding = new Thickness(8, 3, 8, 3) };
        fitButton.Click += (_, e) =>
        {
            if (_isFormboardView) FormboardCanvas.ZoomToFit();
            else QuickFitView_Click(fitButton, e);
        };
        var toolbarLeft = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var part in new UIElement[] { ToggleBrowserButton, undoButton, redoButton, SelectToolBtn, WireToolBtn, SpliceToolBtn,
                     ConnectorToolBtn, BranchToolBtn, CoveringToolBtn, DimensionToolBtn, ArrowToolBtn, TextToolBtn, NoteToolBtn,
                     LabelToolBtn, ImageToolBtn, ShapeToolBtn, PaintAttrToolBtn, PaintAttrCombo, SchEditToolsPanel, fitButton, toolbarDrcButton })
            toolbarLeft.Children.Add(part);
        var toolbarDock = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
        var toolbarRight = Row(SettingsGearBtn, ToggleInspectorButton);
        DockPanel.SetDock(toolbarRight, Dock.Right);
        toolbarDock.Children.Add(toolbarRight);
        toolbarDock.Children.Add(toolbarLeft);
        EditorToolbar.Child = toolbarDock;
        EditorToolbar.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        EditorToolbar.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");
        EditorToolbar.BorderThickness = new Thickness(0, 1, 0, 1);

        // Dashboard sidebar: pinned projects and folder roots.
        dashAddFolderButton.Content = "Add Folder…";
        DashFoldersEmpty.Child = Text("Add a folder to list the projects in it.", 11);
        DashPinnedEmpty.Child = Text("Pin a project to keep it here.", 11);
        var pinnedRow = new FrameworkElementFactory(typeof(DockPanel));
        var unpin = new FrameworkElementFactory(typeof(Button));
        unpin.SetBinding(TagProperty, new Binding());
        unpin.SetValue(ContentControl.ContentProperty, "×");
        unpin.SetValue(ToolTipProperty, "Unpin");
        unpin.SetValue(DockPanel.DockProperty, Dock.Right);
        unpin.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(DashUnpin_Click));
        pinnedRow.AppendChild(unpin);
        var pinnedName = new FrameworkElementFactory(typeof(TextBlock));
        pinnedName.SetBinding(TextBlock.TextProperty, new Binding { Converter = FileStem });
        pinnedName.SetBinding(TagProperty, new Binding());
        pinnedName.SetBinding(ToolTipProperty, new Binding());
        pinnedName.SetValue(TextBlock.PaddingProperty, new Thickness(4, 3, 4, 3));
        pinnedName.SetValue(CursorProperty, Cursors.Hand);
        pinnedName.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(DashPinnedCard_Click));
        pinnedRow.AppendChild(pinnedName);
        DashPinnedList.ItemTemplate = new DataTemplate { VisualTree = pinnedRow };
        var folderRoot = new FrameworkElementFactory(typeof(StackPanel));
        folderRoot.SetValue(MarginProperty, new Thickness(0, 0, 0, 8));
        var folderHead = new FrameworkElementFactory(typeof(DockPanel));
        var removeFolder = new FrameworkElementFactory(typeof(Button));
        removeFolder.SetBinding(TagProperty, new Binding("Path"));
        removeFolder.SetValue(ContentControl.ContentProperty, "×");
        removeFolder.SetValue(ToolTipProperty, "Remove this folder");
        removeFolder.SetValue(DockPanel.DockProperty, Dock.Right);
        removeFolder.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(DashRemoveFolder_Click));
        folderHead.AppendChild(removeFolder);
        var folderName = new FrameworkElementFactory(typeof(TextBlock));
        folderName.SetBinding(TextBlock.TextProperty, new Binding("Path"));
        folderName.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        folderName.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        folderHead.AppendChild(folderName);
        folderRoot.AppendChild(folderHead);
        var folderFiles = new FrameworkElementFactory(typeof(ItemsControl));
        folderFiles.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Files"));
        var folderFile = new FrameworkElementFactory(typeof(Button));
        folderFile.SetBinding(TagProperty, new Binding());
        folderFile.SetBinding(ContentControl.ContentProperty, new Binding { Converter = FileStem });
        folderFile.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
        folderFile.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        folderFile.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        folderFile.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(DashFolderFile_Click));
        folderFiles.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = folderFile });
        folderRoot.AppendChild(folderFiles);
        DashFolderRootsList.ItemTemplate = new DataTemplate { VisualTree = folderRoot };
        DashboardSidebar.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(Heading("PINNED"), DashPinnedEmpty, DashPinnedList, Heading("FOLDERS"), dashAddFolderButton,
                DashFoldersEmpty, DashFolderRootsList)
        };
        DashboardSidebar.Padding = new Thickness(10);
        DashboardSidebar.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");

        // Left sidebar: the formboard tabs and the schematic tabs over one stack of panels.
        foreach (var (tab, tag, caption) in new[] { (TabSheets, "Sheets", "Sheets"), (TabElements, "Elements", "Elements"),
                     (TabSettings, "Settings", "Settings"), (TabSymbols, "Symbols", "Symbols") })
        {
            tab.Tag = tag;
            tab.Content = caption;
            tab.GroupName = "SidebarTabs";
            tab.Margin = new Thickness(4, 0, 4, 0);
        }
        TabSymbols.Visibility = Visibility.Collapsed;
        SidebarTabBar.Child = Row(TabSheets, TabElements, TabSettings, TabSymbols);
        SidebarTabBar.Padding = new Thickness(6);
        SidebarSubTabBar.Visibility = Visibility.Collapsed;
        foreach (var (tab, caption) in new[] { (SchTabSheets, "Sheets"), (SchTabComponents, "Parts"), (SchTabSymbols, "Symbols"),
                     (SchTabWires, "Wires"), (SchTabSettings, "Settings") })
        {
            tab.Content = caption;
            tab.GroupName = "SchematicSidebarTabs";
            tab.Margin = new Thickness(3, 0, 3, 0);
        }
        SchematicSidebarTabBar.Child = new WrapPanel { Children = { SchTabSheets, SchTabComponents, SchTabSymbols, SchTabWires, SchTabSettings } };
        SchematicSidebarTabBar.Padding = new Thickness(6);

        var componentRow = new FrameworkElementFactory(typeof(StackPanel));
        componentRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var componentIcon = new FrameworkElementFactory(typeof(TextBlock));
        componentIcon.SetBinding(TextBlock.TextProperty, new Binding(nameof(SchComponentItem.TypeIcon)));
        componentIcon.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        componentIcon.SetValue(TextBlock.WidthProperty, 22.0);
        componentRow.AppendChild(componentIcon);
        var componentText = new FrameworkElementFactory(typeof(TextBlock));
        componentText.SetBinding(TextBlock.TextProperty, new Binding(nameof(SchComponentItem.DisplayText)));
        componentRow.AppendChild(componentText);
        SchComponentsList.ItemTemplate = new DataTemplate { VisualTree = componentRow };
        ((MenuItem)schComponentsMenu.Items[0]).Header = "Rename…";
        SchComponentsPanel.Children.Add(SchComponentsList);
        addSchematicSymbolButton.Content = "+ Add template…";
        SchSymbolsEmptyHint.Text = "No symbol templates yet.";
        SchSymbolsPanel.Children.Add(new ScrollViewer { Content = Stack(addSchematicSymbolButton, SchSymbolsEmptyHint, SchematicTemplateSidebarList) });
        SchWireSearchBox.ToolTip = "Search wires";
        SchWireFilterAll.Content = "All";
        SchWireFilterWithFunc.Content = "With function";
        SchWireFilterNoFunc.Content = "No function";
        SchWireFilterAll.IsChecked = true;
        foreach (var filter in new[] { SchWireFilterAll, SchWireFilterWithFunc, SchWireFilterNoFunc })
        {
            filter.GroupName = "SchWireFilter";
            filter.Margin = new Thickness(0, 4, 8, 4);
        }
        var wireRow = new FrameworkElementFactory(typeof(StackPanel));
        foreach (var (path, size) in new[] { (nameof(SchWireItem.DisplayText), 12.0), (nameof(SchWireItem.Signal), 10.0), (nameof(SchWireItem.RouteInfo), 10.0) })
        {
            var line = new FrameworkElementFactory(typeof(TextBlock));
            line.SetBinding(TextBlock.TextProperty, new Binding(path));
            line.SetValue(TextBlock.FontSizeProperty, size);
            wireRow.AppendChild(line);
        }
        SchWiresList.ItemTemplate = new DataTemplate { VisualTree = wireRow };
        SchWiresList.ContextMenu = new ContextMenu();
        SchWiresPanel.Children.Add(Docked(Stack(SchWireSearchBox, Row(SchWireFilterAll, SchWireFilterWithFunc, SchWireFilterNoFunc), SchWireCountText), SchWiresList));
        SchShowGridCheck.Content = "Show grid";
        SchDotGridCheck.Content = "Dot grid";
        SchShowPinNumbersCheck.Content = "Show pin numbers";
        SchShowComponentValuesCheck.Content = "Show component values";
        SchShowWireLabelsCheck.Content = "Show wire labels";
        SchShowDrawingZonesCheck.Content = "Show drawing zones";
        SchSnapToGridCheck.Content = "Snap to grid";
        SchDefaultShowMfrCheck.Content = "Show manufacturer on new symbols";
        SchApplyDefaultStylesButton.Content = "Apply Defaults to All Symbols";
        manageWireAttributeLibraryButton.Content = "Wire Attribute Library…";
        foreach (var (combo, type) in new[] { (SchDefaultPinStyleCombo, typeof(PinStyle)), (SchDefaultBlockStyleCombo, typeof(BlockStyle)),
                     (SchDefaultConnectorStyleCombo, typeof(ConnectorStyle)), (SchDefaultRingTermStyleCombo, typeof(RingTerminalStyle)) })
            combo.ItemsSource = Enum.GetNames(type);
        foreach (var combo in new[] { SchColorCodeStandardCombo, FbColorCodeStandardCombo })
        {
            combo.Items.Add(new ComboBoxItem { Content = "Vision", Tag = "Vision" });
            combo.Items.Add(new ComboBoxItem { Content = "Toyota", Tag = "Toyota" });
        }
        SchSettingsPanel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(Heading("SHEET"), Field("Symbols", SchStatsSymbolCount), Field("Wires", SchStatsWireCount),
                Field("Splices", SchStatsSpliceCount), Heading("DISPLAY"), SchShowGridCheck, SchDotGridCheck, SchShowPinNumbersCheck,
                SchShowComponentValuesCheck, SchShowWireLabelsCheck, SchShowDrawingZonesCheck, Field("Wire color code", SchColorCodeStandardCombo),
                Heading("GRID"), SchSnapToGridCheck, Field("Grid spacing", SchGridSpacingBox), Heading("DEFAULT STYLES"),
                Field("Pin style", SchDefaultPinStyleCombo), SchPinStyleDesc, Field("Block style", SchDefaultBlockStyleCombo), SchBlockStyleDesc,
                Field("Connector style", SchDefaultConnectorStyleCombo), SchConnectorStyleDesc,
                Field("Ring terminal style", SchDefaultRingTermStyleCombo), SchRingTermStyleDesc, SchDefaultShowMfrCheck,
                SchApplyDefaultStylesButton, manageWireAttributeLibraryButton)
        });

        AddSchematicSheetButton.Content = "+ Schematic Sheet";
        AddFormboardSheetButton.Content = "+ Formboard Sheet";
        SheetsList.DisplayMemberPath = nameof(FormboardSheet.Name);
        SheetsList.ContextMenu = SheetMenu(SheetsList, ("Rename…", RenameSheet_Click), ("Duplicate", DuplicateSheet_Click),
            ("New Revision", NewRevisionFromList_Click), ("Properties…", SheetPropertiesFromList_Click), ("Delete", DeleteSheet_Click));
        connectorLibraryButton.Content = "Connector Library…";
        DockPanel.SetDock(connectorLibraryButton, Dock.Top);
        FormboardComponentsPanel.Children.Add(connectorLibraryButton);
        var nodeCard = new FrameworkElementFactory(typeof(StackPanel));
        var nodeCardStyle = new Style(typeof(ListBoxItem));
        nodeCardStyle.Setters.Add(new Setter(ContextMenuProperty, new ContextMenu()));
        nodeCardStyle.Setters.Add(new EventSetter(ContextMenuOpeningEvent, new ContextMenuEventHandler(FormboardComponentCard_ContextMenuOpening)));
        FormboardComponentCards.ItemContainerStyle = nodeCardStyle;
        foreach (var (path, weight) in new[] { (nameof(FormboardNode.Designator), FontWeights.SemiBold), (nameof(FormboardNode.EffectivePartNumber), FontWeights.Normal) })
        {
            var line = new FrameworkElementFactory(typeof(TextBlock));
            line.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
            line.SetValue(TextBlock.FontWeightProperty, weight);
            nodeCard.AppendChild(line);
        }
        FormboardComponentCards.ItemTemplate = new DataTemplate { VisualTree = nodeCard };
        FormboardComponentCards.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("FormboardViewModel.Nodes"));
        FormboardComponentsPanel.Children.Add(FormboardComponentCards);
        SheetsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SheetsPanel.RowDefinitions.Add(new RowDefinition());
        SheetsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var sheetButtons = Row(AddSchematicSheetButton, AddFormboardSheetButton);
        sheetButtons.Margin = new Thickness(0, 0, 0, 6);
        SheetsPanel.Children.Add(sheetButtons);
        Grid.SetRow(SheetsList, 1);
        SheetsPanel.Children.Add(SheetsList);
        Grid.SetRow(FormboardComponentsPanel, 2);
        SheetsPanel.Children.Add(FormboardComponentsPanel);

        ConnectorSearchBox.ToolTip = "Search connectors";
        foreach (var filter in new[] { "All Connectors", "Schematic", "Physical", "Recent", "Favorites" })
            ConnectorFilterCombo.Items.Add(new ComboBoxItem { Content = filter });
        foreach (var sort in new[] { "Part Number", "Manufacturer", "Most Used", "Description" })
            ConnectorSortCombo.Items.Add(new ComboBoxItem { Content = sort });
        var connectorMenu = new ContextMenu();
        connectorMenu.Items.Add(MenuItemFor("Place", ContextPlaceConnector_Click));
        connectorMenu.Items.Add(MenuItemFor("Edit…", ContextEditConnector_Click));
        connectorMenu.Items.Add(MenuItemFor("Favorite / Unfavorite", ContextFavoriteConnector_Click));
        connectorMenu.Items.Add(MenuItemFor("Copy Part Number", ContextCopyPartNumber_Click));
        var connectorItemStyle = new Style(typeof(ListBoxItem));
        connectorItemStyle.Setters.Add(new Setter(ContextMenuProperty, connectorMenu));
        ConnectorLibraryList.ItemContainerStyle = connectorItemStyle;
        var connectorRow = new FrameworkElementFactory(typeof(StackPanel));
        foreach (var (path, size) in new[] { (nameof(Connector.PartNumber), 12.0), (nameof(Connector.Manufacturer), 10.0), (nameof(Connector.Description), 10.0) })
        {
            var line = new FrameworkElementFactory(typeof(TextBlock));
            line.SetBinding(TextBlock.TextProperty, new Binding(path));
            line.SetValue(TextBlock.FontSizeProperty, size);
            line.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            connectorRow.AppendChild(line);
        }
        ConnectorLibraryList.ItemTemplate = new DataTemplate { VisualTree = connectorRow };
        newConnectorButton.Content = "New…";
        openConnectorDatabaseButton.Content = "Database";
        ConnectorsPanel.Children.Add(Docked(Stack(ConnectorSearchBox, ConnectorFilterCombo, ConnectorSortCombo, ManufacturerFilterCombo,
            TypeFilterCombo, Row(ButtonFor("Place", PlaceSelectedConnector_Click), ButtonFor("Edit", EditSelectedConnector_Click),
                ButtonFor("Fav", ToggleFavoriteConnector_Click), newConnectorButton, openConnectorDatabaseButton)), ConnectorLibraryList));

        foreach (var symbol in new[] { "Power", "Ground", "Resistor", "Capacitor", "Inductor", "Diode", "LED", "TransistorNPN",
                     "TransistorPNP", "MOSFET", "Fuse", "Relay", "Switch", "Pushbutton", "Motor", "Solenoid", "Battery", "Connector",
                     "Splice", "TestPoint", "RingTerminal", "CustomBlock" })
        {
            SymbolLibraryList.Items.Add(new ListBoxItem { Tag = symbol, Content = Row(Glyph("\uE9D9"), Text(symbol, 12)) });
            var symbolButton = (Button)SymbolToolbarPanel.Children[SymbolLibraryList.Items.Count - 1];
            symbolButton.Tag = symbol;
            symbolButton.SetResourceReference(StyleProperty, "SymbolToolbarBtnStyle");
            symbolButton.ToolTip = "Place " + symbol;
            var caption = Text(symbol, 9);
            caption.SetResourceReference(StyleProperty, "SymToolbarLabel");
            symbolButton.Content = Stack(Glyph("\uE9D9"), caption);
        }
        SymbolsPanel.Children.Add(SymbolLibraryList);

        WireSearchBox.ToolTip = "Search wires";
        WiresPanel.Children.Add(Docked(Stack(WireSearchBox, Row(Text("Wires: ", 11), WiresTotalCount, Text("   Total: ", 11), WiresTotalLength)),
            FormboardWiresList));
        FormboardConnectorsPanel.Children.Add(new ScrollViewer { Content = FormboardConnectorsList });
        SplicesPanel.Children.Add(new ScrollViewer { Content = SplicesList });
        CoveringsPanel.Children.Add(new ScrollViewer { Content = CoveringsList });

        var elementCategories = new[] { ("connectors", "Connectors"), ("wires", "Wires"), ("functions", "Functions"),
            ("splices", "Splices"), ("branches", "Branches"), ("coverings", "Coverings") };
        ElementsCategoryPicker.Columns = 3;
        for (int i = 0; i < 6; i++)
        {
            var category = (RadioButton)ElementsCategoryPicker.Children[i];
            category.Tag = elementCategories[i].Item1;
            category.Content = elementCategories[i].Item2;
            category.GroupName = "ElementsCategory";
            category.IsChecked = i == 0;
        }
        var sectionTitles = new[] { ("connectors", "Connectors"), ("wires", "Wires"), ("functions", "Functions"), ("splices", "Splices"),
            ("branches", "Branch Nodes"), ("labels", "Labels"), ("coverings", "Coverings"), ("notes", "Notes") };
        for (int i = 0; i < sectionTitles.Length; i++)
        {
            var header = (Border)ElementsSectionsHost.Children[i * 2];
            header.Tag = sectionTitles[i].Item1;
            header.Padding = new Thickness(4, 6, 4, 4);
            header.Background = Brushes.Transparent;
            var headerContent = (StackPanel)header.Child;
            ((TextBlock)headerContent.Children[0]).FontFamily = IconFont;
            ((TextBlock)headerContent.Children[1]).Margin = new Thickness(6, 0, 0, 0);
            headerContent.Children.Insert(1, Text("  " + sectionTitles[i].Item2, 12, FontWeights.SemiBold));
            if (header.ContextMenu?.Items[0] is MenuItem renumber)
                renumber.Header = "Renumber " + sectionTitles[i].Item2 + "…";
        }
        ElementsSearchBox.ToolTip = "Search elements";
        ElementsSearchClear.Text = "\uE711";
        ElementsSearchClear.FontFamily = IconFont;
        ElementsSearchClear.Visibility = Visibility.Collapsed;
        ElementsSearchClear.Cursor = Cursors.Hand;
        ElementsSearchClear.Margin = new Thickness(6, 0, 0, 0);
        var elementsSearch = new DockPanel();
        DockPanel.SetDock(ElementsSearchClear, Dock.Right);
        elementsSearch.Children.Add(ElementsSearchClear);
        elementsSearch.Children.Add(ElementsSearchBox);
        ElementsPanel.Children.Add(Docked(Stack(ElementsCategoryPicker, elementsSearch),
            new ScrollViewer { Content = ElementsSectionsHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

        FbColorCodeStandardCombo.ToolTip = "Wire color code";
        foreach (var (check, caption) in new[] { (ShowGridCheck, "Show grid"), (ShowDimensionsCheck, "Show dimensions"),
                     (ShowWiresCheck, "Show wires"), (ShowCoveringsCheck, "Show coverings"), (ShowWireLabelsCheck, "Show wire labels"),
                     (ShowTitleBlockCheck, "Show title block"), (ShowDiameterLabelsCheck, "Show diameter labels"),
                     (ShowWireCountLabelsCheck, "Show wire count labels"), (ShowWaypointsCheck, "Show waypoints"), (ShowRulersCheck, "Show rulers"),
                     (ShowAltGridCheck, "Show alternate grid"), (ShowDrawingZonesCheck, "Show drawing zones"), (SnapToGridCheck, "Snap to grid") })
            check.Content = caption;
        foreach (var size in new[] { "50%", "75%", "100%", "125%", "150%", "200%" })
            DefaultConnectorSizeCombo.Items.Add(new ComboBoxItem { Content = size });
        applyDefaultConnectorSizeButton.Content = "Resize All Connectors";
        sheetSettingsButton.Content = "Sheet Settings…";
        formboardDefaultsButton.Content = "Formboard Defaults…";
        sheetPropertiesButton.Content = "Sheet Properties…";
        settingsDrcButton.Content = "Design Rules Check";
        SettingsPanel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(Heading("SHEET"), Field("Connectors", StatsConnectorCount), Field("Wires", StatsWireCount),
                Field("Splices", StatsSpliceCount), Field("Total wire length", StatsTotalLength), Field("Sheet size", CurrentSheetSizeText),
                Field("Wire color code", FbColorCodeStandardCombo), Heading("DISPLAY"), ShowGridCheck, ShowDimensionsCheck, ShowWiresCheck,
                ShowCoveringsCheck, ShowWireLabelsCheck, ShowTitleBlockCheck, ShowDiameterLabelsCheck, ShowWireCountLabelsCheck,
                ShowWaypointsCheck, ShowRulersCheck, ShowAltGridCheck, ShowDrawingZonesCheck, Heading("GRID"), SnapToGridCheck,
                Field("Grid spacing", GridSpacingBox), Heading("CONNECTORS"), Field("Default connector size", DefaultConnectorSizeCombo),
                applyDefaultConnectorSizeButton, Heading("MORE"), sheetSettingsButton, formboardDefaultsButton, sheetPropertiesButton,
                settingsDrcButton)
        });
        var sidebarPanels = new Grid { Margin = new Thickness(8) };
        foreach (var panel in new UIElement[] { SheetsPanel, ConnectorsPanel, SymbolsPanel, WiresPanel, FormboardConnectorsPanel, SplicesPanel,
                     CoveringsPanel, BranchNodesPanel, ElementsPanel, SettingsPanel, SchComponentsPanel, SchSymbolsPanel, SchWiresPanel, SchSettingsPanel })
        {
            panel.Visibility = Visibility.Collapsed;
            sidebarPanels.Children.Add(panel);
        }
        SheetsPanel.Visibility = Visibility.Visible;
        LeftSidebarBorder.Child = Docked(Stack(SidebarTabBar, SchematicSidebarTabBar, SidebarSubTabBar), sidebarPanels);
        LeftSidebarBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        var browserHost = new Grid();
        browserHost.Children.Add(DashboardSidebar);
        browserHost.Children.Add(LeftSidebarBorder);
        LeftSplitter.Width = 4;
        LeftSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        LeftSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        LeftSplitter.SetResourceReference(Control.BackgroundProperty, "SeparatorBrush");

        // Canvas area: the formboard heading, the schematic symbol strip, and one cell shared by
        // the two canvas containers, the empty-sheet card, the dashboard and the library.
        FormboardWorkspaceHeading.AttachCanvas(FormboardCanvas);
        FormboardWorkspaceHeading.ActionRequested += FormboardWorkspace_ActionRequested;
        SymbolToolbarPanel.Orientation = Orientation.Horizontal;
        SchematicTemplateToolbarContainer.Orientation = Orientation.Horizontal;
        SymbolLibraryToolbar.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = Row(SymbolToolbarPanel, SchematicTemplateToolbarContainer)
        };
        SymbolLibraryToolbar.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        EditorEmptyIcon.FontFamily = IconFont;
        EditorEmptyIcon.FontSize = 40;
        EditorEmptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        EditorEmptyTitle.FontSize = 18;
        EditorEmptyTitle.FontWeight = FontWeights.SemiBold;
        EditorEmptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        WelcomeSubtitleText.Margin = new Thickness(0, 6, 0, 14);
        WelcomeSubtitleText.HorizontalAlignment = HorizontalAlignment.Center;
        EditorCreateSheetButton.Content = EditorCreateSheetLabel;
        EditorCreateSheetButton.Padding = new Thickness(16, 6, 16, 6);
        EditorCreateSheetButton.HorizontalAlignment = HorizontalAlignment.Center;
        var emptyCard = Stack(EditorEmptyIcon, EditorEmptyTitle, WelcomeSubtitleText, EditorCreateSheetButton);
        emptyCard.HorizontalAlignment = HorizontalAlignment.Center;
        emptyCard.VerticalAlignment = VerticalAlignment.Center;
        WelcomePanel.Child = emptyCard;
        WelcomePanel.Visibility = Visibility.Collapsed;

        // Dashboard home: search and actions, pinned and recent project cards, the library rail.
        var cardMenu = new ContextMenu();
        cardMenu.Items.Add(MenuItemFor("Open", WelcomeRecentFile_Click));
        cardMenu.Items.Add(MenuItemFor("Pin / Unpin", DashboardTogglePin_Click));
        cardMenu.Items.Add(MenuItemFor("Show in Folder", DashboardShowInExplorer_Click));
        cardMenu.Items.Add(MenuItemFor("Remove from Recent", DashboardRemoveRecent_Click));
        // The menu is shared by every card; as it opens each item takes the card's path.
        cardMenu.Opened += (_, _) =>
        {
            foreach (var item in cardMenu.Items.OfType<MenuItem>())
                item.Tag = ((cardMenu.PlacementTarget as FrameworkElement)?.DataContext as RecentProjectCard)?.Path;
        };
        var cardItemStyle = new Style(typeof(ContentPresenter));
        cardItemStyle.Setters.Add(new Setter(ContextMenuProperty, cardMenu));
        var card = new FrameworkElementFactory(typeof(Border));
        card.SetBinding(TagProperty, new Binding(nameof(RecentProjectCard.Path)));
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        card.SetValue(Border.PaddingProperty, new Thickness(10));
        card.SetValue(MarginProperty, new Thickness(0, 0, 12, 12));
        card.SetValue(CursorProperty, Cursors.Hand);
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        card.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(DashboardRecentRow_Click));
        var cardStack = new FrameworkElementFactory(typeof(StackPanel));
        var thumbnail = new FrameworkElementFactory(typeof(Image));
        thumbnail.SetBinding(Image.SourceProperty, new Binding(nameof(RecentProjectCard.Thumbnail)));
        thumbnail.SetValue(HeightProperty, 120.0);
        thumbnail.SetValue(Image.StretchProperty, Stretch.Uniform);
        cardStack.AppendChild(thumbnail);
        var cardHead = new FrameworkElementFactory(typeof(DockPanel));
        var pin = new FrameworkElementFactory(typeof(Button));
        pin.SetBinding(TagProperty, new Binding(nameof(RecentProjectCard.Path)));
        pin.SetBinding(ContentControl.ContentProperty, new Binding(nameof(RecentProjectCard.PinGlyph)));
        pin.SetBinding(ToolTipProperty, new Binding(nameof(RecentProjectCard.PinMenuText)));
        pin.SetValue(Control.FontFamilyProperty, IconFont);
        pin.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        pin.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        pin.SetValue(DockPanel.DockProperty, Dock.Right);
        pin.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(DashboardTogglePin_Click));
        cardHead.AppendChild(pin);
        var cardName = new FrameworkElementFactory(typeof(TextBlock));
        cardName.SetBinding(TextBlock.TextProperty, new Binding(nameof(RecentProjectCard.Name)));
        cardName.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        cardName.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        cardHead.AppendChild(cardName);
        cardStack.AppendChild(cardHead);
        foreach (var path in new[] { nameof(RecentProjectCard.Location), nameof(RecentProjectCard.CountsLine),
                     nameof(RecentProjectCard.RevisionLabel), nameof(RecentProjectCard.ModifiedLabel) })
        {
            var line = new FrameworkElementFactory(typeof(TextBlock));
            line.SetBinding(TextBlock.TextProperty, new Binding(path));
            line.SetValue(TextBlock.FontSizeProperty, 11.0);
            line.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            if (path == nameof(RecentProjectCard.ModifiedLabel)) line.SetBinding(ToolTipProperty, new Binding(nameof(RecentProjectCard.ModifiedTip)));
            cardStack.AppendChild(line);
        }
        card.AppendChild(cardStack);
        var cardGrid = new FrameworkElementFactory(typeof(UniformGrid));
        cardGrid.SetBinding(UniformGrid.ColumnsProperty, new Binding(nameof(DashboardCardColumns)) { Source = this });
        var cardTemplate = new DataTemplate { VisualTree = card };
        var cardPanel = new ItemsPanelTemplate(cardGrid);
        foreach (var cards in new[] { DashPinnedCards, WelcomeRecentList })
        {
            cards.ItemTemplate = cardTemplate;
            cards.ItemsPanel = cardPanel;
            cards.ItemContainerStyle = cardItemStyle;
        }
        DashboardProjectSearchBox.MinWidth = 260;
        DashboardProjectSearchBox.ToolTip = "Search projects by name or folder";
        dashboardNewProjectButton.Content = "New Project";
        var dashboardOpenButton = new Button { Content = "Open…" };
        dashboardOpenButton.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(MainViewModel.OpenCommand)));
        dashboardImportSheetsButton.Content = "Import Sheets…";
        HomeQuickStartButton.Content = "Quick Start";
        DashboardClearRecentsButton.Content = "Clear";
        DashboardEmptyProjectsTitle.FontSize = 15;
        DashboardEmptyProjectsTitle.FontWeight = FontWeights.SemiBold;
        DashboardEmptyProjects.Child = Stack(DashboardEmptyProjectsTitle, DashboardEmptyProjectsHint);
        DashboardEmptyProjects.Padding = new Thickness(0, 20, 0, 20);
        var recentHead = new DockPanel();
        DockPanel.SetDock(DashboardClearRecentsButton, Dock.Right);
        recentHead.Children.Add(DashboardClearRecentsButton);
        recentHead.Children.Add(Heading("RECENT"));
        DashPinnedSection.Children.Add(Heading("PINNED"));
        DashPinnedSection.Children.Add(DashPinnedCards);
        WelcomeRecentSection.Children.Add(recentHead);
        WelcomeRecentSection.Children.Add(WelcomeRecentList);
        DashboardSections.Children.Add(DashPinnedSection);
        DashboardSections.Children.Add(WelcomeRecentSection);
        DashboardSections.Children.Add(DashboardEmptyProjects);
        DashLibraryConnectorCount.FontSize = 22;
        DashLibraryFavoriteCount.FontSize = 22;
        switchToLibraryButton.Content = "Open Library";
        dashboardUserManualButton.Content = "User Manual";
        DashboardRail.Width = 240;
        foreach (var part in new UIElement[] { Heading("LIBRARY"),
                     Row(DashLibraryConnectorCount, Text(" ", 12), DashLibraryConnectorLabel), Row(DashLibraryFavoriteCount, Text(" ", 12), DashLibraryFavoriteLabel),
                     switchToLibraryButton, Heading("HELP"), dashboardUserManualButton, HomeQuickStartButton })
            DashboardRail.Children.Add(part);
        DashboardBody.ColumnDefinitions.Insert(0, new ColumnDefinition());
        DashboardRailColumn.Width = GridLength.Auto;
        DashboardBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DashboardBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DashboardBody.Children.Add(DashboardSections);
        DashboardBody.Children.Add(DashboardRail);
        Grid.SetColumn(DashboardRail, 1);
        var dashboardTop = new DockPanel { Margin = new Thickness(0, 0, 0, 16), LastChildFill = false };
        var dashboardActions = Row(dashboardNewProjectButton, dashboardOpenButton, dashboardImportSheetsButton);
        DockPanel.SetDock(dashboardActions, Dock.Right);
        dashboardTop.Children.Add(dashboardActions);
        dashboardTop.Children.Add(Text("Projects", 22, FontWeights.SemiBold));
        dashboardTop.Children.Add(DashboardProjectSearchBox);
        DashboardProjectSearchBox.Margin = new Thickness(20, 0, 0, 0);
        DashboardProjectSearchBox.VerticalAlignment = VerticalAlignment.Center;
        DashboardHomePanel.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(dashboardTop, DashboardBody)
        };
        DashboardHomePanel.Padding = new Thickness(40, 28, 40, 28);
        DashboardHomePanel.SetResourceReference(Border.BackgroundProperty, "SurfacePrimary");

        var canvasArea = new Grid();
        canvasArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        canvasArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        canvasArea.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(SymbolLibraryToolbar, 1);
        foreach (var cell in new UIElement[] { SchematicCanvasContainer, FormboardCanvasContainer, WelcomePanel })
            Grid.SetRow(cell, 2);
        foreach (var whole in new UIElement[] { DashboardHomePanel, LibraryDesignerContainer })
            Grid.SetRowSpan(whole, 3);
        foreach (var part in new UIElement[] { FormboardWorkspaceHeading, SymbolLibraryToolbar, SchematicCanvasContainer, FormboardCanvasContainer,
                     WelcomePanel, DashboardHomePanel, LibraryDesignerContainer })
            canvasArea.Children.Add(part);

        // Inspector: the selection's panel, or the cards when nothing is selected.
        closeInspectorButton.Content = Glyph("\uE711");
        closeInspectorButton.ToolTip = "Hide the inspector";
        closeInspectorButton.Background = Brushes.Transparent;
        closeInspectorButton.BorderThickness = new Thickness(0);
        NoSelectionPanel.Children.Add(InspectorCardsHost);
        PlacementTitle.FontSize = 14;
        PlacementTitle.FontWeight = FontWeights.SemiBold;
        foreach (var rotation in new[] { "0°", "90°", "180°", "270°" })
            PlacementRotationCombo.Items.Add(new ComboBoxItem { Content = rotation });
        PlacementSizeSlider.Minimum = 0.25;
        PlacementSizeSlider.Maximum = 3;
        PlacementSizeSlider.Value = 1;
        PlacementShowManufacturerCheck.Content = "Show manufacturer";
        PlacementShapePanel.Children.Add(PlacementShapeLabel);
        PlacementShapePanel.Children.Add(PlacementShapeCombo);
        PlacementManufacturerPanel.Children.Add(Field("Manufacturer", PlacementManufacturerBox));
        PlacementManufacturerPanel.Children.Add(PlacementShowManufacturerCheck);
        PlacementFunctionPanel.Children.Add(Field("Function", PlacementFunctionBox));
        PlacementPinStylePanel.Children.Add(Field("Pin style", PlacementPinStyleCombo));
        var placementPin = new FrameworkElementFactory(typeof(DockPanel));
        var placementPinNumber = new FrameworkElementFactory(typeof(TextBlock));
        placementPinNumber.SetBinding(TextBlock.TextProperty, new Binding(nameof(PinInstance.Number)));
        placementPinNumber.SetValue(WidthProperty, 40.0);
        placementPinNumber.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        placementPin.AppendChild(placementPinNumber);
        var placementPinName = new FrameworkElementFactory(typeof(TextBox));
        placementPinName.SetBinding(TextBox.TextProperty, new Binding(nameof(PinInstance.Name)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        placementPinName.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(PlacementPinName_TextChanged));
        placementPin.AppendChild(placementPinName);
        PlacementPinsList.ItemTemplate = new DataTemplate { VisualTree = placementPin };
        PlacementPinsExpander.Header = "Pins";
        placementCancelButton.Content = "Cancel Placement";
        PlacementPropertiesPanel.Children.Add(Stack(PlacementTitle, PlacementTypeText, PlacementPinCountText,
            Field("Designator", PlacementDesignatorBox), PlacementDesignatorHint, Field("Value", PlacementValueBox),
            Field("Rotation", PlacementRotationCombo), Field("Size", Row(PlacementSizeText)), PlacementSizeSlider, PlacementShapePanel,
            PlacementManufacturerPanel, PlacementFunctionPanel, PlacementPinStylePanel, PlacementPinsExpander, placementCancelButton));

        ShowManufacturerCheck.Content = "Show manufacturer";
        OpenSymbolTemplateLibraryBtn.Content = "Template Library…";
        SymbolManufacturerPanel.Children.Add(Field("Manufacturer", SymbolManufacturerBox));
        SymbolManufacturerPanel.Children.Add(ShowManufacturerCheck);
        SpliceFunctionPanel.Children.Add(Field("Function", SymbolFunctionBox));
        SymbolRotationSlider.Maximum = 360;
        SymbolScaleSlider.Minimum = 0.25;
        SymbolScaleSlider.Maximum = 3;
        SymbolScaleSlider.Value = 1;
        rotateSymbol90Button.Content = "Rotate 90°";
        rotateSymbol180Button.Content = "Rotate 180°";
        flipSymbolButton.Content = "Flip";
        SetDefaultSymbolSizeBtn.Content = "Use as Default Size";
        SymbolPropertiesPanel.Children.Add(Stack(Heading("SYMBOL"), Field("Designator", SymbolDesignatorBox), Field("Value", SymbolValueBox),
            SymbolManufacturerPanel, Field("Type", SymbolTypeCombo), Field("Template", SymbolTemplateCombo), OpenSymbolTemplateLibraryBtn,
            SpliceFunctionPanel, Field("X", SymbolXBox), Field("Y", SymbolYBox), Field("Rotation", SymbolRotationSlider),
            Row(rotateSymbol90Button, rotateSymbol180Button, flipSymbolButton), Field("Scale", SymbolScaleSlider), SetDefaultSymbolSizeBtn));

        foreach (var gauge in new[] { "10 AWG", "12 AWG", "14 AWG", "16 AWG", "18 AWG", "20 AWG", "22 AWG", "24 AWG", "26 AWG", "28 AWG" })
            WireGaugeCombo.Items.Add(new ComboBoxItem { Content = gauge });
        foreach (var (density, twistsPerInch) in new[] { ("Loose (0.5 per inch)", "0.5"), ("Standard (1 per inch)", "1"),
                     ("Tight (2 per inch)", "2"), ("Very tight (3 per inch)", "3") })
            TwistDensityCombo.Items.Add(new ComboBoxItem { Content = density, Tag = twistsPerInch });
        WireStripeCheck.Content = "Stripe";
        WireSplineCheck.Content = "Smooth curve";
        WireFilletCheck.Content = "Rounded corners";
        WireNotesBox.AcceptsReturn = true;
        WireNotesBox.MinHeight = 48;
        removeTwistedPairButton.Content = "Remove Twisted Pair";
        WireSaveBtn.Content = "Save";
        WireCancelBtn.Content = "Cancel";
        WireRoutePanel.Children.Add(Row(WireFromText, Text("  →  ", 12), WireToText));
        WireLengthRow.Orientation = Orientation.Horizontal;
        WireLengthRow.Children.Add(Text("Length: ", 11));
        WireLengthRow.Children.Add(WireLengthValueText);
        TwistedPairSection.Children.Add(Heading("TWISTED PAIR"));
        TwistedPairSection.Children.Add(Field("Designator", TwistedPairDesignatorBox));
        TwistedPairSection.Children.Add(Field("Twist density", TwistDensityCombo));
        TwistedPairSection.Children.Add(removeTwistedPairButton);
        TwistedPairSection.Visibility = Visibility.Collapsed;
        WirePendingPanel.Child = Row(Text("Unsaved wire changes  ", 11), WireSaveBtn, WireCancelBtn);
        WirePendingPanel.Visibility = Visibility.Collapsed;
        WirePropertiesPanel.Children.Add(Stack(Heading("WIRE"), WireRoutePanel, Field("Wire ID", WireIdBox), WireLengthRow, WireLengthHintText,
            Field("Color", WireColorCombo), Field("Gauge", WireGaugeCombo), WireStripeCheck, Field("Stripe color", WireStripeColorCombo),
            Field("Function", WireFunctionBox), Field("Wire type", WireTypeCombo), WireSplineCheck, WireFilletCheck, Field("Notes", WireNotesBox),
            TwistedPairSection, WirePendingPanel));

        FormboardConnectorSummary.EditRequested += FormboardConnectorSummary_EditRequested;
        SchematicConnectorSummary.EditRequested += FormboardConnectorSummary_EditRequested;
        ConnectorAutoRotateCheck.Content = "Auto-rotate";
        ConnectorFlipCheck.Content = "Flip";
        ConnectorUnconnectedCheck.Content = "Show unconnected pins";
        ShowConnectionTableCheck.Content = "Show connection table";
        ShowDesignatorCheck.Content = "Show designator";
        ShowPartNumberCheck.Content = "Show part number";
        ShowManufacturerConnCheck.Content = "Show manufacturer";
        fullConnectorPropertiesButton.Content = "All Properties…";
        ApplyConnectorPropsButton.Content = "Apply";
        connectorTemplateLibraryButton.Content = "Template Library…";
        addConnectorPinButton.Content = "Add Pin";
        removeConnectorPinButton.Content = "Remove Pin";
        ConnectorPinsList.MaxHeight = 200;
        ConnectorPropertiesPanel.Children.Add(Stack(FormboardConnectorSummary, Heading("CONNECTOR"), Field("Designator", ConnectorDesignatorBox),
            Field("Part number", ConnectorPartNumberBox), Field("Manufacturer", ConnectorManufacturerBox), Field("Description", ConnectorDescriptionBox),
            Field("X", ConnectorXBox), Field("Y", ConnectorYBox), Field("Function", ConnectorFunctionBox), Field("Location", ConnectorLocationBox),
            Field("Gender", ConnectorGenderBox), Field("Pins", ConnectorPinCountText), Field("Image view", ConnectorImageViewCombo),
            Field("Image scale", ConnectorImageScaleBox), Field("Rotation", ConnectorRotationBox), ConnectorAutoRotateCheck, ConnectorFlipCheck,
            ConnectorUnconnectedCheck, Row(fullConnectorPropertiesButton, ApplyConnectorPropsButton), ShowConnectionTableCheck,
            ShowDesignatorCheck, ShowPartNumberCheck, ShowManufacturerConnCheck, Field("Template", ConnectorTemplateCombo),
            connectorTemplateLibraryButton, ConnectorPinsList, Row(addConnectorPinButton, removeConnectorPinButton)));

        foreach (var spliceType in Enum.GetValues<SpliceType>())
            SpliceTypeCombo.Items.Add(new ComboBoxItem { Content = spliceType.DisplayName(), Tag = spliceType.ToString() });
        SpliceWiresList.MaxHeight = 200;
        SplicePropertiesPanel.Children.Add(Stack(Heading("SPLICE"), Field("Designator", SpliceDesignatorBox), Field("Type", SpliceTypeCombo),
            SetDefaultSpliceTypeBtn, Field("Function", SpliceFunctionBox), Field("Wires", SpliceWiresList)));

        foreach (var (check, caption) in new[] { (TColPinCheck, "Pin"), (TColPinNameCheck, "Pin name"), (TColWireCheck, "Wire"),
                     (TColColorCheck, "Color"), (TColUnconnectedCheck, "Unconnected"), (TColGaugeCheck, "Gauge"),
                     (TColDestCheck, "Destination"), (TColFunctionCheck, "Function"), (TColLengthCheck, "Length") })
            check.Content = caption;
        tableConfigureColumnsButton.Content = "Configure Columns…";
        tableStylingButton.Content = "Styling…";
        tableOpenOwnerButton.Content = "Open Connector";
        tableHideButton.Content = "Hide Table";
        TablePropertiesPanel.Children.Add(Stack(Heading("CONNECTION TABLE"), TableOwnerChipText, Field("Part number", TablePartNumberText),
            Field("Manufacturer", TableManufacturerText), Field("Function", TableFunctionText), Field("Cavities", TableCavityText),
            Field("Wires", TableWireCountText), Heading("COLUMNS"), TColPinCheck, TColPinNameCheck, TColWireCheck, TColColorCheck,
            TColUnconnectedCheck, TColGaugeCheck, TColDestCheck, TColFunctionCheck, TColLengthCheck,
            Row(tableConfigureColumnsButton, tableStylingButton), Row(tableOpenOwnerButton, tableHideButton)));

        addSegmentWireButton.Content = "Add Wire";
        removeSegmentWireButton.Content = "Remove Wire";
        ShowDimensionCheck.Content = "Show dimension";
        SegmentPropertiesPanel.Children.Add(Stack(Heading("SEGMENT"), Field("Length", SegmentLengthBox), Field("Wires", SegmentWiresList),
            Row(addSegmentWireButton, removeSegmentWireButton), Field("Covering", SegmentCoveringCombo), ShowDimensionCheck));

        foreach (var panel in new UIElement[] { NoSelectionPanel, PlacementPropertiesPanel, SchematicConnectorSummary, SymbolPropertiesPanel,
                     WirePropertiesPanel, ConnectorPropertiesPanel, SplicePropertiesPanel, TablePropertiesPanel, SegmentPropertiesPanel })
            PropertiesPanel.Children.Add(panel);
        PropertiesPanel.Margin = new Thickness(10);
        var inspectorHead = new DockPanel { Margin = new Thickness(10, 8, 6, 0) };
        DockPanel.SetDock(closeInspectorButton, Dock.Right);
        inspectorHead.Children.Add(closeInspectorButton);
        inspectorHead.Children.Add(Text("Inspector", 13, FontWeights.SemiBold));
        RightSidebarBorder.Child = Docked(inspectorHead, new ScrollViewer { Content = PropertiesPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        RightSidebarBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        RightSplitter.Width = 4;
        RightSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        RightSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        RightSplitter.SetResourceReference(Control.BackgroundProperty, "SeparatorBrush");

        BrowserSplitterColumn.Width = GridLength.Auto;
        InspectorSplitterColumn.Width = GridLength.Auto;
        BrowserColumn.Width = new GridLength(240);
        InspectorColumn.Width = new GridLength(280);
        foreach (var (part, column) in new (UIElement, int)[] { (browserHost, 0), (LeftSplitter, 1), (canvasArea, 2), (RightSplitter, 3), (RightSidebarBorder, 4) })
        {
            Grid.SetColumn(part, column);
            WorkspaceGrid.Children.Add(part);
        }

        // Library designer, status bar, banners and the opening overlay.
        ViewModeText.FontWeight = FontWeights.SemiBold;
        var statusText = new TextBlock { Margin = new Thickness(16, 0, 0, 0) };
        statusText.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.StatusMessage)));
        EditorStatusBar.Child = Row(ViewModeText, statusText);
        EditorStatusBar.Padding = new Thickness(10, 3, 10, 3);
        EditorStatusBar.SetResourceReference(Border.BackgroundProperty, "SurfaceSecondary");
        LicenseConnectionBanner.Child = LicenseConnectionText;
        LicenseConnectionBanner.Padding = new Thickness(10, 4, 10, 4);
        LicenseConnectionBanner.Visibility = Visibility.Collapsed;
        LicenseConnectionBanner.SetResourceReference(Border.BackgroundProperty, "WarningBrush");
        TrialSubscribeButton.Content = "Subscribe";
        TrialSubscribeButton.Margin = new Thickness(12, 0, 0, 0);
        TrialBanner.Child = Row(TrialBannerText, TrialSubscribeButton);
        TrialBanner.Padding = new Thickness(10, 4, 10, 4);
        TrialBanner.Visibility = Visibility.Collapsed;
        TrialBanner.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
        var openingCard = Stack(Text("Opening project…", 16, FontWeights.SemiBold), ProjectOpeningFileText, ProjectOpeningStepText,
            new ProgressBar { IsIndeterminate = true, Height = 4, Width = 260, Margin = new Thickness(0, 10, 0, 0) });
        openingCard.HorizontalAlignment = HorizontalAlignment.Center;
        openingCard.VerticalAlignment = VerticalAlignment.Center;
        ProjectOpeningFileText.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.OpeningProjectName)));
        ProjectOpeningStepText.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.OpeningProjectStep)));
        ProjectOpeningOverlay.Children.Add(openingCard);
        ProjectOpeningOverlay.Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x10, 0x10, 0x12));
        ProjectOpeningOverlay.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.IsOpeningProject)) { Converter = new BooleanToVisibilityConverter() });

        var body = new Grid();
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            body.RowDefinitions.Add(new RowDefinition { Height = height });
        foreach (var (part, row) in new (UIElement, int)[] { (EditorHeaderBar, 0), (EditorToolbar, 1), (WorkspaceGrid, 2), (EditorStatusBar, 3),
                     (LicenseConnectionBanner, 4), (TrialBanner, 5) })
        {
            Grid.SetRow(part, row);
            body.Children.Add(part);
        }
        Grid.SetRowSpan(ProjectOpeningOverlay, 6);
        body.Children.Add(ProjectOpeningOverlay);
        RootShell.ColumnDefinitions.Add(new ColumnDefinition());
        RootShell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootShell.RowDefinitions.Add(new RowDefinition());
        Grid.SetColumnSpan(ShellHeader, 2);
        Grid.SetRow(NavigationSidebar, 1);
        Grid.SetRow(body, 1);
        Grid.SetColumn(body, 1);
        RootShell.Children.Add(ShellHeader);
        RootShell.Children.Add(NavigationSidebar);
        RootShell.Children.Add(body);


        SchematicCanvasContainer.Child = SchematicCanvas;
        FormboardCanvasContainer.Child = FormboardCanvas;

        Content = RootShell;

        // Small builders for the layout above.
        TextBlock Text(string text, double size, FontWeight? weight = null) =>
            new() { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };
        TextBlock Glyph(string glyph) =>
            new() { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        StackPanel GlyphRow(TextBlock glyph, TextBlock label)
        {
            label.Margin = new Thickness(10, 0, 0, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            return Row(glyph, label);
        }
        StackPanel Stack(params UIElement[] parts)
        {
            var stack = new StackPanel();
            foreach (var part in parts) stack.Children.Add(part);
            return stack;
        }
        StackPanel Row(params UIElement[] parts)
        {
            var row = Stack(parts);
            row.Orientation = Orientation.Horizontal;
            return row;
        }
        UIElement Field(string label, UIElement control)
        {
            var caption = Text(label, 11);
            caption.Margin = new Thickness(0, 6, 0, 2);
            caption.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return Stack(caption, control);
        }
        TextBlock Heading(string text)
        {
            var heading = Text(text, 10, FontWeights.SemiBold);
            heading.Margin = new Thickness(0, 12, 0, 4);
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiary");
            return heading;
        }
        DockPanel Docked(UIElement top, UIElement fill)
        {
            var dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            dock.Children.Add(fill);
            return dock;
        }
        MenuItem MenuItemFor(string header, RoutedEventHandler click)
        {
            var item = CreateMenuItem(click);
            item.Header = header;
            return item;
        }
        Button ButtonFor(string content, RoutedEventHandler click)
        {
            var button = CreateButton(click);
            button.Content = content;
            button.Padding = new Thickness(8, 3, 8, 3);
            button.Margin = new Thickness(0, 2, 4, 2);
            return button;
        }
        // A list's menu acts on the row under the pointer, which the right-click has selected.
        ContextMenu SheetMenu(ListBox list, params (string Header, RoutedEventHandler Click)[] items)
        {
            var menu = new ContextMenu();
            foreach (var (header, click) in items) menu.Items.Add(MenuItemFor(header, click));
            menu.Opened += (_, _) =>
            {
                foreach (var item in menu.Items.OfType<MenuItem>()) item.CommandParameter = list.SelectedItem;
            };
            return menu;
        }
    }

    /// <summary>
    /// Appends a clickable header Border, whose content is the chevron then the count, followed by
    /// the item list, to ElementsSectionsHost. With a non-null menu item, the header gets a
    /// one-item context menu that the layout later retitles "Renumber …". The calling order fixes
    /// each section's index in the host.
    /// </summary>
    private void AddElementsSection(TextBlock chevron, TextBlock count, StackPanel list, MenuItem? headerMenuItem)
    {
        var headerContent = new StackPanel { Orientation = Orientation.Horizontal };
        headerContent.Children.Add(chevron);
        headerContent.Children.Add(count);

        var header = new Border { Child = headerContent };
        header.MouseLeftButtonDown += ElementsSectionHeader_Click;
        if (headerMenuItem != null)
        {
            var menu = new ContextMenu();
            menu.Items.Add(headerMenuItem);
            header.ContextMenu = menu;
        }

        ElementsSectionsHost.Children.Add(header);
        ElementsSectionsHost.Children.Add(list);
    }

    /// <summary>
    /// Each factory below creates a new control and attaches only the handler given. Texts, tags
    /// and placement are set later in InitializeComponent.
    /// </summary>
    private static MenuItem CreateMenuItem(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    private static Button CreateButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    private static ToggleButton CreateToggleButton(RoutedEventHandler click)
    {
        var button = new ToggleButton();
        button.Click += click;
        return button;
    }

    private static RadioButton CreateRadioButton(RoutedEventHandler click)
    {
        var button = new RadioButton();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The same handler runs on both Checked and Unchecked, so it must read IsChecked to tell them
    /// apart. The indeterminate state raises nothing here.
    /// </summary>
    private static CheckBox CreateCheckBox(RoutedEventHandler changed)
    {
        var check = new CheckBox();
        check.Checked += changed;
        check.Unchecked += changed;
        return check;
    }

    /// <summary>
    /// TextChanged fires for every change of Text, whether typed by the user or set from code.
    /// </summary>
    private static TextBox CreateTextBox(TextChangedEventHandler changed)
    {
        var box = new TextBox();
        box.TextChanged += changed;
        return box;
    }

    /// <summary>
    /// SelectionChanged fires for selections set from code as well as those made by the user.
    /// </summary>
    private static ComboBox CreateComboBox(SelectionChangedEventHandler changed)
    {
        var combo = new ComboBox();
        combo.SelectionChanged += changed;
        return combo;
    }

    private static ListBox CreateListBox(SelectionChangedEventHandler changed)
    {
        var list = new ListBox();
        list.SelectionChanged += changed;
        return list;
    }
}
