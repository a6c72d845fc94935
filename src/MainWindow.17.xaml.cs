using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using IxdeLor.Views;

namespace IxdeLor;

public partial class MainWindow : Window
{
    // ── Shell ───────────────────────────────────────────────────────
    internal Grid RootShell;
    /// <summary>
    /// The only column of RootShell.
    /// </summary>
    internal ColumnDefinition NavigationColumn;
    internal Border ShellHeader;
    internal StackPanel HeaderBrand;
    internal TextBlock HeaderEngineering;
    internal Menu ShellMenu;
    /// <summary>
    /// Holds four unnamed items that all use Appearance_Click, so the handler tells them apart by
    /// sender.
    /// </summary>
    internal MenuItem AppearanceMenu;
    internal MenuItem MenuSchematicView;
    internal MenuItem MenuFormboardView;
    internal MenuItem MenuShowReleaseMarks;
    internal MenuItem MenuDetachCanvas;
    internal MenuItem ZukenImportReportMenu;
    internal MenuItem ZukenSourceDrawingMenu;
    internal MenuItem MenuSignedInAs;
    internal MenuItem MenuQuickStart;
    internal TextBlock HeaderProjectTitle;
    internal StackPanel HeaderMotto;
    internal StackPanel HeaderWindowButtons;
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
    /// <summary>
    /// Shares SignOut_Click with the help menu item. ToolTipOpening is also hooked.
    /// </summary>
    internal Button NavSignOutButton;
    internal TextBlock NavSignOutLabel;
    internal TextBlock NavHomeGroupLabel;
    /// <summary>
    /// The four navigation radio buttons share NavItem_Click, which fires on click, not on Checked.
    /// </summary>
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
    internal ItemsControl NavPinoutList;
    internal Button NavPinoutAddButton;
    internal TextBlock NavPinoutAddLabel;

    // ── Editor header and toolbar ───────────────────────────────────
    internal Border EditorHeaderBar;
    internal TextBlock HeaderViewTitle;
    internal TextBox HeaderProjectName;
    internal Button SheetPropertiesHeaderButton;
    /// <summary>
    /// PreviewMouseRightButtonDown tunnels, so its handler runs before the list and its items react
    /// to the press.
    /// </summary>
    internal ListBox SheetTabsList;
    internal Button AddSheetTabButton;
    internal TextBlock HeaderStatsText;
    internal Border HeaderViewBadge;
    internal TextBlock HeaderBadgeText;
    internal ComboBox HeaderSheetSelector;
    internal Border EditorToolbar;
    internal Button ToggleBrowserButton;
    internal Button ToggleInspectorButton;
    internal Button SettingsGearBtn;
    internal StackPanel SchEditToolsPanel;
    /// <summary>
    /// Only the Connector, Covering, Shape and PaintAttr tool buttons get Click handlers here; the
    /// rest are plain toggle buttons.
    /// </summary>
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
    internal ToggleButton LabelToolBtn;
    internal ToggleButton ImageToolBtn;
    internal ToggleButton ShapeToolBtn;
    /// <summary>
    /// Shape menu order is: three unnamed kind items, cloud, separator, print page, show print
    /// pages, separator, fixture header, nail, fork, holder. All kind items use ShapeKind_Click.
    /// Only ShapeShowPrintPagesItem uses ShowPrintPages_Click, and the fixture header has no
    /// handler.
    /// </summary>
    internal MenuItem ShapeCloudItem;
    internal Separator ShapePrintPageSeparator;
    internal MenuItem ShapePrintPageItem;
    internal MenuItem ShapeShowPrintPagesItem;
    internal Separator ShapeFixtureSeparator;
    internal MenuItem ShapeFixtureHeader;
    internal MenuItem ShapeNailItem;
    internal MenuItem ShapeForkItem;
    internal MenuItem ShapeHolderItem;
    internal ToggleButton PaintAttrToolBtn;
    internal ComboBox PaintAttrCombo;

    // ── Workspace grid ──────────────────────────────────────────────
    internal Grid WorkspaceGrid;
    /// <summary>
    /// The five columns are added in declaration order, giving browser 0, browser splitter 1,
    /// canvas 2, inspector splitter 3, inspector 4. Changing the order of the Add calls shifts
    /// every Grid.Column index.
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
    /// <summary>
    /// TabSymbols has no Click handler, unlike the other three tabs.
    /// </summary>
    internal RadioButton TabSheets;
    internal RadioButton TabElements;
    internal RadioButton TabSettings;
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
    /// <summary>
    /// The handler receives every intermediate text while the user types, for example an empty box
    /// or a partly typed number.
    /// </summary>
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
    /// Filled with six unnamed radio buttons that share ElementsCategory_Click.
    /// </summary>
    internal UniformGrid ElementsCategoryPicker;
    internal TextBox ElementsSearchBox;
    /// <summary>
    /// A TextBlock has no Click event. MouseLeftButtonDown acts on press rather than release.
    /// </summary>
    internal TextBlock ElementsSearchClear;
    /// <summary>
    /// Children alternate between a header Border and a list StackPanel, one pair per section, in
    /// the order AddElementsSection is called.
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
    /// <summary>
    /// ShowWaypoints, ShowRulers, ShowAltGrid and ShowDrawingZones go to OverlayOption_Changed. The
    /// other Show checks use VisibilityOption_Changed.
    /// </summary>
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
    /// <summary>
    /// Follows the same rule as the schematic spacing box: every intermediate text reaches
    /// GridSpacing_Changed.
    /// </summary>
    internal TextBox GridSpacingBox;
    internal ComboBox DefaultConnectorSizeCombo;
    internal TextBlock CurrentSheetSizeText;
    internal GridSplitter LeftSplitter;

    // ── Canvas area ─────────────────────────────────────────────────
    internal FormboardWorkspaceHeader FormboardWorkspaceHeading;
    internal Border SymbolLibraryToolbar;
    /// <summary>
    /// Filled with 22 unnamed buttons that share SymbolToolbarButton_Click.
    /// </summary>
    internal StackPanel SymbolToolbarPanel;
    internal StackPanel SchematicTemplateToolbarContainer;
    internal Border SchematicCanvasContainer;
    /// <summary>
    /// The field has the same name as its type, so construction refers to the type by its
    /// namespace-qualified name.
    /// </summary>
    internal SchematicCanvas SchematicCanvas;
    internal Border FormboardCanvasContainer;
    internal FormboardCanvas FormboardCanvas;

    // ── Dashboard home ──────────────────────────────────────────────
    internal Border DashboardHomePanel;
    internal TextBox DashboardProjectSearchBox;
    internal Button HomeQuickStartButton;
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
    /// ValueChanged also fires when Value is set in code.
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
    /// <summary>
    /// This is a separate instance from FormboardConnectorSummary. An element can have only one
    /// visual parent, so each inspector panel needs its own.
    /// </summary>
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
    /// <summary>
    /// All nine column checks share TableColumn_Changed.
    /// </summary>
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
    internal Grid ProjectOpeningOverlay;
    internal TextBlock ProjectOpeningFileText;
    internal TextBlock ProjectOpeningStepText;

    /// <summary>
    /// Builds the control tree in code. Print and Help are bound at window level, so their standard
    /// gestures (Ctrl+P, F1) and any source raising them inside the window reach Print_Click and
    /// UserManual_Executed. The canvases are placed in their containers near the end, and RootShell
    /// becomes the window content last.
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

        SchematicCanvasContainer.Child = SchematicCanvas;
        FormboardCanvasContainer.Child = FormboardCanvas;

        Content = RootShell;
    }

    /// <summary>
    /// Appends the header and then its list, so ElementsSectionsHost holds header/list pairs in
    /// call order: connectors, wires, functions, splices, branches, labels, coverings, notes. That
    /// is 16 children. Every header shares ElementsSectionHeader_Click, with the header Border as
    /// sender. Passing null for the menu item leaves the header without a context menu.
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
    /// Each call returns a new item because a MenuItem can have only one logical parent. A handler
    /// that appears in two menus, such as RenumberWires_Click, needs two separate items.
    /// </summary>
    private static MenuItem CreateMenuItem(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Some handlers are wired to both buttons and menu items (SignOut_Click, QuickStart_Click,
    /// OpenConnectorDatabase_Click, ImportSheetsFromProject_Click). In those handlers the sender
    /// can be either type.
    /// </summary>
    private static Button CreateButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// ToggleButton flips IsChecked before it raises Click, so the handler sees the new state.
    /// </summary>
    private static ToggleButton CreateToggleButton(RoutedEventHandler click)
    {
        var button = new ToggleButton();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The handler is hooked to Click, not Checked. It runs only when the user activates the
    /// button, including a click on a button that is already checked, and never when IsChecked is
    /// set in code.
    /// </summary>
    private static RadioButton CreateRadioButton(RoutedEventHandler click)
    {
        var button = new RadioButton();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Checked and Unchecked both go to the same handler, so it runs on every change of IsChecked.
    /// That includes changes made in code while state is loading. Indeterminate is not hooked.
    /// </summary>
    private static CheckBox CreateCheckBox(RoutedEventHandler changed)
    {
        var check = new CheckBox();
        check.Checked += changed;
        check.Unchecked += changed;
        return check;
    }

    /// <summary>
    /// TextChanged fires on every keystroke and on every Text change made in code. Handlers
    /// therefore receive partial input, including an empty string.
    /// </summary>
    private static TextBox CreateTextBox(TextChangedEventHandler changed)
    {
        var box = new TextBox();
        box.TextChanged += changed;
        return box;
    }

    /// <summary>
    /// SelectionChanged also fires when the selection is changed in code or the selected item is
    /// removed, so SelectedItem can be null in the handler.
    /// </summary>
    private static ComboBox CreateComboBox(SelectionChangedEventHandler changed)
    {
        var combo = new ComboBox();
        combo.SelectionChanged += changed;
        return combo;
    }

    /// <summary>
    /// SelectionChanged here follows the same rule as the combo boxes, so the handler must allow a
    /// null SelectedItem.
    /// </summary>
    private static ListBox CreateListBox(SelectionChangedEventHandler changed)
    {
        var list = new ListBox();
        list.SelectionChanged += changed;
        return list;
    }
}
