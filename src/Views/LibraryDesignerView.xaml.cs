/*
 * Code-behind for a user control that edits the shared connector library: connectors, wire types,
 * wire colors, covering profiles and symbol templates, all held by the ConnectorLibraryService
 * singleton. Category radio buttons choose the visible panel, and LoadActivePanel reloads that
 * category's list. For connectors, ApplyConnectorFilters builds the filtered list and duplicate
 * counts, and RefreshEquipmentBay passes them to the EquipmentBay control. The bay's
 * SelectionChanged event then drives UpdateConnectorDetail, which fills the inspector, the images,
 * the duplicate note and a two-pass "where used" scan. Most edits write into the library
 * collections, call Save and reload the list, with _suppressEvents keeping fields filled by code
 * from triggering edit handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Helpers;

namespace IxdeLor.Views
{
    public partial class LibraryDesignerView : UserControl
    {
        /// <summary>
        /// Shared library instance. Every list in this view reads its collections, and each change
        /// here is followed by a call to its Save method.
        /// </summary>
        private readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;

        /// <summary>
        /// Connectors that pass the current search and filters, sorted by part number and then
        /// manufacturer. This is the exact list handed to the equipment bay for display.
        /// </summary>
        private List<Connector> _filteredConnectors = new List<Connector>();
        /// <summary>
        /// Maps a connector Id to the count produced by ConnectorLibraryDuplicates.CountsById. It
        /// is rebuilt on every filter pass and used by the duplicates filter, the checkbox caption,
        /// the bay and the inspector's merge note.
        /// </summary>
        private Dictionary<Guid, int> _duplicateCounts = new Dictionary<Guid, int>();
        /// <summary>
        /// Wire types that match the wire-type search box, sorted by name; this is the wire-type
        /// list box's ItemsSource.
        /// </summary>
        private List<WireTypeDefinition> _filteredWireTypes = new List<WireTypeDefinition>();
        /// <summary>
        /// Primary selection, used by the single-item commands (edit, duplicate, delete, merge) and
        /// by the detail view.
        /// </summary>
        private Connector? _selectedConnector;
        /// <summary>
        /// Copy of the bay's multi-selection. When it holds more than one entry, the inspector
        /// switches to the bulk panel and activate/delete act on the whole set.
        /// </summary>
        private List<Connector> _selectedConnectors = new List<Connector>();
        /// <summary>
        /// Selected wire type whose fields the detail boxes edit. Field edits write straight into
        /// this object.
        /// </summary>
        private WireTypeDefinition? _selectedWireType;
        /// <summary>
        /// Selected covering profile that the detail controls edit in memory. Only the Save button
        /// persists those edits to the library.
        /// </summary>
        private CoveringProfile? _selectedCoveringProfile;
        /// <summary>
        /// Ids of wire colors whose card checkbox is ticked. Keeping Ids rather than cards lets the
        /// selection survive LoadWireColors, which rebuilds every card.
        /// </summary>
        private readonly HashSet<Guid> _selectedColorIds = new HashSet<Guid>();
        /// <summary>
        /// Position in _orderedColors of the last card checkbox clicked; it anchors shift-click
        /// range selection. A value of -1 means there is no anchor yet.
        /// </summary>
        private int _lastClickedColorIndex = -1;
        /// <summary>
        /// Wire colors in DisplayOrder, matching the card order on screen. Card indices and
        /// shift-range selection refer to positions in this list.
        /// </summary>
        private List<WireColorEntry> _orderedColors = new List<WireColorEntry>();
        /// <summary>
        /// Current symbol-template search text. It is matched case-insensitively against name, part
        /// number and manufacturer.
        /// </summary>
        private string _symbolTemplateSearch = string.Empty;
        /// <summary>
        /// Category restriction for symbol templates; null means all categories are shown.
        /// </summary>
        private SymbolType? _symbolTemplateCategoryFilter;
        /// <summary>
        /// Becomes true the first time LoadSymbolTemplates fills the category combo, so the combo
        /// is built only once.
        /// </summary>
        private bool _symbolTemplateFilterInitialized;
        /// <summary>
        /// Debounce timer for the connector search box, created on the first keystroke and reused
        /// afterwards.
        /// </summary>
        private DispatcherTimer? _connSearchDebounce;
        /// <summary>
        /// Incremented on every usage lookup. An asynchronous scan applies its result only if the
        /// value it captured still equals this field, so a slow scan for an earlier selection
        /// cannot overwrite the newer one.
        /// </summary>
        private int _usageRequest;

        // Set once the equipment bay hosts the connector filters and inspector.
        private bool _appearanceInitialized;
        /// <summary>
        /// True while RefreshEquipmentBay pushes a new list into the bay. The SelectionChanged
        /// event raised by that push is then ignored rather than re-entering UpdateConnectorDetail.
        /// </summary>
        private bool _refreshingEquipmentBay;

        /// <summary>
        /// True when the Connectors radio is checked, and also when no radio is checked, because
        /// GetActiveCategory falls back to "Connectors".
        /// </summary>
        private bool EquipmentBayActive =>
            GetActiveCategory() == "Connectors";

        /// <summary>
        /// Moves the connector filter panel and the inspector from the XAML staging container into
        /// the equipment bay, wires the bay's events to this view's handlers, and applies the
        /// collapsed library layout. It is called once from the constructor, right after
        /// InitializeComponent.
        /// </summary>
        private void InitializeLibraryAppearance()
        {
            // Both elements are detached from the staging panel before being assigned to the bay,
            // because a WPF element can have only one logical parent.
            ConnectorInspectorStaging.Children.Remove(ConnectorFilters);
            ConnectorInspectorStaging.Children.Remove(ConnectorDetailScroll);
            EquipmentBay.FilterContent = ConnectorFilters;
            EquipmentBay.InspectorContent = ConnectorDetailScroll;
            // Set before ApplyLibraryLayout runs at the end of this method, since that method and
            // RefreshEquipmentBay return early while the flag is false.
            _appearanceInitialized = true;

            // Copies the bay's selection into this view's fields and redraws the inspector, unless
            // RefreshEquipmentBay caused the change, in which case it has already read the
            // selection back itself.
            EquipmentBay.SelectionChanged += (_, _) =>
            {
                if (_refreshingEquipmentBay) return;
                _selectedConnector = EquipmentBay.SelectedConnector;
                _selectedConnectors = EquipmentBay.SelectedConnectors.ToList();
                UpdateConnectorDetail();
            };
            // An activated row opens the bulk editor when several connectors are selected, and
            // otherwise the single-connector editor for _selectedConnector.
            EquipmentBay.ConnectorActivated += (_, _) =>
            {
                if (_selectedConnectors.Count > 1) BulkEditConnectors_Click(this, new RoutedEventArgs());
                else EditConnector_Click(this, new RoutedEventArgs());
            };
            // Delete requests from the bay go through DeleteSelectionFromKeyboard, which picks
            // bulk or single delete from the selection size.
            EquipmentBay.DeleteRequested += (_, _) => DeleteSelectionFromKeyboard();
            // Duplicate requests go through the same handler as the duplicate button, so only the
            // primary selection is copied.
            EquipmentBay.DuplicateRequested += (_, _) => DuplicateConnector_Click(this, new RoutedEventArgs());
            // Hands the bay's selected connector, the event's type argument and the view type
            // currently shown in the technical preview to the main window to begin placement.
            // Nothing happens when no connector is selected.
            EquipmentBay.PlacementRequested += (_, type) =>
            {
                var connector = EquipmentBay.SelectedConnector;
                if (connector != null)
                    LibraryWindow?.BeginLibraryConnectorPlacement(connector, type, ConnTechnicalPreview.SelectedViewType);
            };
            // Applied here once, and again on every LoadActivePanel, so the library's own category
            // column stays collapsed from the start.
            ApplyLibraryLayout();
        }

        /// <summary>
        /// The library panel shows no category rail of its own: the sidebar columns and
        /// the section picker are collapsed, and the main window docks the categories.
        /// </summary>
        private void ApplyLibraryLayout()
        {
            // Before the panels are moved into the bay there is nothing to lay out, and the detail
            // update would run too early.
            if (!_appearanceInitialized) return;
            // Zero-width columns, together with the collapsed sidebar and section picker, leave no
            // category rail inside this control.
            LibraryCategoryColumn.Width = new GridLength(0);
            LibraryCategorySeparatorColumn.Width = new GridLength(0);
            LibraryCategorySidebar.Visibility = Visibility.Collapsed;
            LibrarySectionChoice.Visibility = Visibility.Collapsed;
            // The detail refresh also updates the bay's placement targets and the visibility of
            // the preview for the current category.
            UpdateConnectorDetail();
            // Lets the main window re-dock the category list, which calls back into
            // DockEquipmentBayCategories.
            LibraryWindow?.UpdateLibraryCategoryDock();
        }

        /// <summary>
        /// The bay gets the host for its category list only while the connector category is active;
        /// with any other category it receives null.
        /// </summary>
        public void DockEquipmentBayCategories(ContentControl host)
        {
            EquipmentBay.SetCategoryHost(EquipmentBayActive ? host : null);
        }

        /// <summary>
        /// Prefers the window that contains this control and falls back to the application's main
        /// window. The result is null when neither is a MainWindow.
        /// </summary>
        private MainWindow? LibraryWindow =>
            Window.GetWindow(this) as MainWindow ?? System.Windows.Application.Current?.MainWindow as MainWindow;

        /// <summary>
        /// Updates the technical preview, the pin summary and the bay's placement targets. When a
        /// category other than connectors is active, the preview and pins are collapsed and given
        /// no connector.
        /// </summary>
        private void UpdateEquipmentBayDetail()
        {
            var active = EquipmentBayActive;
            ConnTechnicalPreview.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            ConnPinSummary.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            ConnTechnicalPreview.SetConnector(active ? _selectedConnector : null);

            var pins = active ? _selectedConnector?.Pins : null;
            // Each pin row shows its number and the first non-blank of Name or Description,
            // otherwise a dash. For example, a pin with a blank name and the description "GND" is
            // shown as "GND".
            ConnPinRows.ItemsSource = pins?.Select(p => new
            {
                p.Number,
                Name = !string.IsNullOrWhiteSpace(p.Name)
                    ? p.Name : !string.IsNullOrWhiteSpace(p.Description) ? p.Description : "—"
            }).ToList();
            // The "no pins" note appears when there are no pins, no selection, or another category
            // is active.
            ConnPinsEmpty.Visibility = pins is { Count: > 0 } ? Visibility.Collapsed : Visibility.Visible;

            // Placement targets are fetched from the main window on every detail update, once for
            // formboard sheets and once for schematic sheets; both are null when there is no
            // MainWindow.
            EquipmentBay.SetPlacementTargets(
                LibraryWindow?.GetLibraryPlacementTarget(SheetType.Formboard),
                LibraryWindow?.GetLibraryPlacementTarget(SheetType.Schematic));
        }

        /// <summary>
        /// Pushes the duplicate counts and the filtered list into the bay, passing the current
        /// selection so the bay can reselect it. It then reads back what the bay actually selected,
        /// which is null if the old selection was filtered out.
        /// </summary>
        private void RefreshEquipmentBay()
        {
            if (!_appearanceInitialized) return;
            // Set inside try/finally so an exception from SetConnectors cannot leave bay selection
            // events ignored for good.
            _refreshingEquipmentBay = true;
            try
            {
                // Counts are assigned before SetConnectors, so the bay has them when it builds its
                // rows.
                EquipmentBay.DuplicateCounts = _duplicateCounts;
                EquipmentBay.SetConnectors(_filteredConnectors, _selectedConnector);
                _selectedConnector = EquipmentBay.SelectedConnector;
                _selectedConnectors = EquipmentBay.SelectedConnectors.ToList();
            }
            finally
            {
                _refreshingEquipmentBay = false;
            }
        }

        /// <summary>Section picker: checks the category radio matching the chosen section.</summary>
        private void LibrarySection_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Returns during XAML initialization, after the choice is cleared (SelectedIndex -1
            // leaves SelectedItem null), and for items without a string tag.
            if (!_appearanceInitialized ||
                LibrarySectionChoice.SelectedItem is not ComboBoxItem item ||
                item.Tag is not string category)
                return;

            // First throws if no radio has a matching tag, so every section item's Tag must equal
            // one of the five category tag strings.
            var radio = new[] { CatConnectors, CatWireTypes, CatWireColors, CatCoveringProfiles, CatSymbolTemplates }
                .First(b => Equals(b.Tag, category));
            radio.IsChecked = true;
            // Setting IsChecked in code does not raise Click, so Category_Click is called directly
            // to switch the panel and load its data.
            Category_Click(radio, new RoutedEventArgs());

            // The choice is cleared for every section except connectors. That re-enters this
            // handler, which then stops at the guard because SelectedItem is null.
            if (category != "Connectors")
                LibrarySectionChoice.SelectedIndex = -1;
        }

        /// <summary>
        /// Set while filter combos or detail fields are filled by code. The change and LostFocus
        /// handlers check it so they do not treat those updates as user edits.
        /// </summary>
        private bool _suppressEvents = false;

        /// <summary>
        /// Builds the XAML tree and moves the panels into the bay. Data loading waits for Loaded,
        /// so handlers guarded by IsLoaded do nothing until then.
        /// </summary>
        public LibraryDesignerView()
        {
            InitializeComponent();
            InitializeLibraryAppearance();
            Loaded += LibraryDesignerView_Loaded;
        }

        private void LibraryDesignerView_Loaded(object sender, RoutedEventArgs e)
        {
            // Every Loaded event reloads, so showing the control again after it has been unloaded
            // also refreshes the counts and the visible list.
            RefreshData();
        }

        /// <summary>
        /// Public entry point that recounts the library and reloads the list of whichever category
        /// is visible.
        /// </summary>
        public void RefreshData()
        {
            UpdateLibraryStats();
            LoadActivePanel();
        }

        /// <summary>
        /// Surfaces the Symbol Templates category.
        /// </summary>
        public void ShowSymbolTemplatesTab()
        {
            // Checking the radio in code raises no Click, hence the direct Category_Click call.
            // The counts are then refreshed as well.
            CatSymbolTemplates.IsChecked = true;
            Category_Click(CatSymbolTemplates, new RoutedEventArgs());
            UpdateLibraryStats();
        }

        /// <summary>
        /// The five counters read the full library collections, not the filtered lists, so search
        /// and filters never change them.
        /// </summary>
        private void UpdateLibraryStats()
        {
            StatConnectors.Text = _library.Connectors.Count.ToString();
            StatWireTypes.Text = _library.WireTypes.Count.ToString();
            StatWireColors.Text = _library.WireColors.Count.ToString();
            StatCoverings.Text = _library.CoveringProfiles.Count.ToString();
            StatSymbols.Text = _library.SymbolTemplates.Count.ToString();
        }

        /// <summary>
        /// Returns the tag of the first checked radio, or "Connectors" when none is checked, which
        /// matches the default panel.
        /// </summary>
        private string GetActiveCategory()
        {
            if (CatConnectors.IsChecked == true) return "Connectors";
            if (CatWireTypes.IsChecked == true) return "WireTypes";
            if (CatWireColors.IsChecked == true) return "WireColors";
            if (CatCoveringProfiles.IsChecked == true) return "CoveringProfiles";
            if (CatSymbolTemplates.IsChecked == true) return "SymbolTemplates";
            return "Connectors";
        }

        /// <summary>
        /// Shows the panel matching the clicked radio's Tag, hides the other four, and reloads. A
        /// sender without a string Tag changes nothing.
        /// </summary>
        private void Category_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio && radio.Tag is string category)
            {
                ConnectorsPanel.Visibility = category == "Connectors" ? Visibility.Visible : Visibility.Collapsed;
                WireTypesPanel.Visibility = category == "WireTypes" ? Visibility.Visible : Visibility.Collapsed;
                WireColorsPanel.Visibility = category == "WireColors" ? Visibility.Visible : Visibility.Collapsed;
                CoveringProfilesPanel.Visibility = category == "CoveringProfiles" ? Visibility.Visible : Visibility.Collapsed;
                SymbolTemplatesPanel.Visibility = category == "SymbolTemplates" ? Visibility.Visible : Visibility.Collapsed;
                LoadActivePanel();
            }
        }

        /// <summary>
        /// The layout is applied first so the bay's dock and detail follow the new category before
        /// its list reloads.
        /// </summary>
        private void LoadActivePanel()
        {
            ApplyLibraryLayout();
            var category = GetActiveCategory();
            switch (category)
            {
                // Each branch rebuilds its list from the library, so switching categories always
                // shows current data.
                case "Connectors": LoadConnectors(); break;
                case "WireTypes": LoadWireTypes(); break;
                case "WireColors": LoadWireColors(); break;
                case "CoveringProfiles": LoadCoveringProfiles(); break;
                case "SymbolTemplates": LoadSymbolTemplates(); break;
            }
        }

        // ==================== CONNECTORS ====================

        private void LoadConnectors()
        {
            // The combos are rebuilt before filtering, which also resets each filter to its "All"
            // item, so a reload always starts unfiltered by type, manufacturer and gender.
            PopulateConnectorFilters();
            ApplyConnectorFilters();
        }

        private void PopulateConnectorFilters()
        {
            // Each list holds distinct, non-blank values, sorted with the default string comparer.
            // Distinct is case-sensitive here, so "Male" and "male" would become two separate
            // items.
            var types = _library.Connectors.Select(c => c.Type).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().OrderBy(t => t).ToList();
            var mfrs = _library.Connectors.Select(c => c.Manufacturer).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().OrderBy(m => m).ToList();
            var genders = _library.Connectors.Select(c => c.Gender).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().OrderBy(g => g).ToList();


            // Clearing and adding items raises SelectionChanged; the flag stops
            // ConnectorFilter_Changed from refiltering once per item.
            _suppressEvents = true;

            ConnFilterType.Items.Clear();
            // The "All …" item is always first and selected. ApplyConnectorFilters treats this
            // exact caption as "no filter", so the caption text and that check must stay in step.
            ConnFilterType.Items.Add(new ComboBoxItem { Content = "All Types", IsSelected = true });
            foreach (var t in types) ConnFilterType.Items.Add(new ComboBoxItem { Content = t });

            ConnFilterMfr.Items.Clear();
            ConnFilterMfr.Items.Add(new ComboBoxItem { Content = "All Manufacturers", IsSelected = true });
            foreach (var m in mfrs) ConnFilterMfr.Items.Add(new ComboBoxItem { Content = m });

            ConnFilterGender.Items.Clear();
            ConnFilterGender.Items.Add(new ComboBoxItem { Content = "All Genders", IsSelected = true });
            foreach (var d in genders) ConnFilterGender.Items.Add(new ComboBoxItem { Content = d });

            _suppressEvents = false;
        }

        /// <summary>
        /// Reads every filter control and recomputes duplicate counts over the whole library. It
        /// then filters and sorts, keeps the previous selection if it survives, and finally
        /// refreshes the status text, the bay and the inspector.
        /// </summary>
        private void ApplyConnectorFilters()
        {
            var search = (ConnectorSearchBox.Text ?? "").Trim();
            var typeFilter = ((ConnFilterType.SelectedItem as ComboBoxItem)?.Content?.ToString());
            var mfrFilter = ((ConnFilterMfr.SelectedItem as ComboBoxItem)?.Content?.ToString());
            var genderFilter = ((ConnFilterGender.SelectedItem as ComboBoxItem)?.Content?.ToString());
            // Blank or non-numeric text leaves pinsWanted at 0, and 0 turns the pin-count filter
            // off.
            int.TryParse((ConnFilterPins.Text ?? "").Trim(), out var pinsWanted);
            var requireImage = ConnFilterHasImage.IsChecked == true;
            var onlyDuplicates = ConnFilterDuplicates.IsChecked == true;

            // Counts cover the whole library, not just the filtered list, so a duplicate is still
            // flagged when its partner is filtered out.
            _duplicateCounts = ConnectorLibraryDuplicates.CountsById(_library.Connectors);
            // The caption shows how many Ids the duplicate map holds, or the bare caption when the
            // map is empty.
            ConnFilterDuplicates.Content = _duplicateCounts.Count > 0
                ? $"Possible duplicates ({_duplicateCounts.Count})"
                : "Possible duplicates";

            _filteredConnectors = _library.Connectors.Where(c =>
            {
                // The search is case-insensitive across manufacturer, description, type and every
                // tag. Part-number matching is delegated to
                // ConnectorLibraryDuplicates.PartNumberContains, and null fields simply do not
                // match.
                if (!string.IsNullOrEmpty(search))
                {
                    bool match = ConnectorLibraryDuplicates.PartNumberContains(c.PartNumber, search) ||
                                 (c.Manufacturer?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (c.Description?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (c.Type?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (c.Tags?.Any(t => t.Contains(search, StringComparison.OrdinalIgnoreCase)) ?? false);
                    if (!match) return false;
                }

                // A null filter (nothing selected) or the "All" caption passes everything;
                // otherwise the connector's field must equal the chosen item's text, ignoring
                // case.
                if (typeFilter != null && typeFilter != "All Types" && !string.Equals(c.Type, typeFilter, StringComparison.OrdinalIgnoreCase)) return false;
                if (mfrFilter != null && mfrFilter != "All Manufacturers" && !string.Equals(c.Manufacturer, mfrFilter, StringComparison.OrdinalIgnoreCase)) return false;
                if (genderFilter != null && genderFilter != "All Genders" && !string.Equals(c.Gender, genderFilter, StringComparison.OrdinalIgnoreCase)) return false;
                // Uses PositionCount when it is positive and the PinConfiguration count otherwise.
                // For example, PositionCount 0 with 6 configured pins matches a request for 6
                // pins.
                if (pinsWanted > 0 && (c.PositionCount > 0 ? c.PositionCount : c.PinConfiguration?.Count ?? 0) != pinsWanted) return false;
                if (requireImage && !c.HasAnyImage) return false;
                // The duplicates filter keeps only connectors whose Id appears in the freshly
                // built duplicate map.
                if (onlyDuplicates && !_duplicateCounts.ContainsKey(c.Id)) return false;
                return true;
            }).OrderBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase)
              .ThenBy(c => c.Manufacturer, StringComparer.OrdinalIgnoreCase)
              .ToList();

            // The old selection is looked up by Id in the new list. It becomes null when the
            // filters exclude it.
            var previousSelection = _selectedConnector;
            _selectedConnector = previousSelection != null
                ? _filteredConnectors.FirstOrDefault(c => c.Id == previousSelection.Id)
                : null;

            // The singular or plural form follows the count, for example "1 connector" and "3
            // connectors". The duplicates view adds a hint pointing to the merge button.
            ConnectorStatusText.Text = onlyDuplicates
                ? $"{_filteredConnectors.Count} possible duplicate{(_filteredConnectors.Count == 1 ? "" : "s")} — select one and use Review & Merge"
                : $"{_filteredConnectors.Count} connector{(_filteredConnectors.Count == 1 ? "" : "s")}";

            // The bay is refreshed first so _selectedConnectors matches the new list before
            // UpdateConnectorDetail reads it.
            RefreshEquipmentBay();
            UpdateConnectorDetail();
        }

        private void ConnectorSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes made during XAML initialization come before Loaded and are ignored.
            if (!IsLoaded) return;

            if (_connSearchDebounce == null)
            {
                _connSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                // The tick stops the timer before filtering, so each burst of typing produces one
                // filter pass.
                _connSearchDebounce.Tick += (s, ev) =>
                {
                    _connSearchDebounce.Stop();
                    ApplyConnectorFilters();
                };
            }
            // Stop followed by Start restarts the 220 ms interval, so filtering waits until typing
            // pauses.
            _connSearchDebounce.Stop();
            _connSearchDebounce.Start();
        }

        private void ConnectorFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skips the SelectionChanged events raised while PopulateConnectorFilters rebuilds the
            // combos, as well as any before Loaded.
            if (!_suppressEvents && IsLoaded)
                ApplyConnectorFilters();
        }

        private void ConnectorFilter_CheckChanged(object sender, RoutedEventArgs e)
        {
            // The image and duplicate checkboxes refilter at once; unlike the search box, they are
            // not debounced.
            if (!_suppressEvents && IsLoaded)
                ApplyConnectorFilters();
        }

        private void OpenImageLibrary_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.ShowImageLibrary();
        }

        private void ManageValues_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the filter combos are rebuilt and the list refiltered only
            // after it closes, picking up the library's current values.
            var dialog = new LibraryValueManagerDialog { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            PopulateConnectorFilters();
            ApplyConnectorFilters();
        }

        /// <summary>
        /// Redraws the inspector for the current selection: the preview and pins first, then either
        /// the bulk summary, the empty state or the full detail with duplicates, images and usage.
        /// </summary>
        private void UpdateConnectorDetail()
        {
            UpdateEquipmentBayDetail();

            // Several entries selected: the inspector becomes a bulk panel instead of a detail view.
            bool multi = _selectedConnectors.Count > 1;
            ConnDetailBulk.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
            if (multi)
            {
                // The bulk summary lists up to 20 part numbers. With 25 selected it shows 20 of
                // them followed by " … and 5 more"; entries with a blank part number appear as
                // "(no part number)".
                int n = _selectedConnectors.Count;
                ConnBulkTitle.Text = $"{n} connectors selected";
                ConnBulkEditBtn.Content = $"Edit {n} Connectors…";
                var parts = _selectedConnectors.Select(c => string.IsNullOrWhiteSpace(c.PartNumber) ? "(no part number)" : c.PartNumber).ToList();
                const int previewMax = 20;
                ConnBulkParts.Text = string.Join(", ", parts.Take(previewMax)) + (parts.Count > previewMax ? $" … and {parts.Count - previewMax} more" : "");
                ConnDetailEmpty.Visibility = Visibility.Collapsed;
                ConnDetailContent.Visibility = Visibility.Collapsed;
                return;
            }

            // With nothing selected only the empty-state panel shows; the merge panel and image
            // list keep their previous contents but stay inside the hidden content panel.
            if (_selectedConnector == null)
            {
                ConnDetailEmpty.Visibility = Visibility.Visible;
                ConnDetailContent.Visibility = Visibility.Collapsed;
                return;
            }

            ConnDetailEmpty.Visibility = Visibility.Collapsed;
            ConnDetailContent.Visibility = Visibility.Visible;
            var c = _selectedConnector;
            ConnDetailPartNumber.Text = c.PartNumber;
            // Manufacturer and type are joined with a middle dot, so a blank manufacturer leaves
            // the line starting with the separator.
            ConnDetailMfr.Text = $"{c.Manufacturer} · {c.Type}";
            ConnDetailType.Text = c.Type;
            ConnDetailPositions.Text = c.Positions;
            ConnDetailGender.Text = c.Gender;
            // Pitch and row count show a dash when they are zero or negative, rather than a
            // meaningless value.
            ConnDetailPitch.Text = c.Pitch > 0 ? $"{c.Pitch}mm" : "—";
            ConnDetailSealed.Text = c.IsSealed ? "Yes" : "No";
            ConnDetailRows.Text = c.Rows > 0 ? c.Rows.ToString() : "—";
            ConnDetailDesc.Text = c.Description;

            // Where this connector is placed: the open project first, then recent projects.
            UpdateConnectorUsage(c);

            // Possible duplicates: other library entries that share this part number.
            if (_duplicateCounts.TryGetValue(c.Id, out var dupCount) && dupCount > 1)
            {
                // Collects the manufacturers of every library entry that SamePart groups with this
                // one, including this entry itself. The note names them only when there is more
                // than one.
                var others = ConnectorLibraryDuplicates.Manufacturers(
                    _library.Connectors.Where(other => ConnectorLibraryDuplicates.SamePart(other, c)));
                // For example, a count of 3 with two manufacturers A and B reads "3 library
                // entries share this part number under different manufacturers (A / B)."
                ConnDetailMergeNote.Text = others.Count > 1
                    ? $"{dupCount} library entries share this part number under different manufacturers ({string.Join(" / ", others)})."
                    : $"{dupCount} library entries share this part number.";
                // The merge button carries the same count, and MergeDuplicates_Click rebuilds the
                // group itself when clicked.
                ConnDetailMergeBtn.Content = $"Review & Merge {dupCount} Duplicates…";
                ConnDetailMergePanel.Visibility = Visibility.Visible;
            }
            else
            {
                ConnDetailMergePanel.Visibility = Visibility.Collapsed;
            }

            // Show each distinct view image once; views can repeat the same picture.
            ConnDetailImagesPanel.Children.Clear();
            // Images shown so far, compared by reference or by byte content, so the same picture
            // stored under several views appears once.
            var shown = new List<byte[]>();
            // One distinct image gets the larger box and no caption; two or more get smaller boxes
            // with a view caption under each.
            bool single = CountDistinctImages(c) <= 1;
            void AddImage(string caption, byte[]? data)
            {
                // Null, empty or already-shown data is skipped before any decoding.
                if (data == null || data.Length == 0 || shown.Any(s => s == data || s.AsSpan().SequenceEqual(data))) return;
                try
                {
                    var src = new BitmapImage();
                    // With OnLoad the whole stream is decoded during EndInit, so the MemoryStream
                    // can be disposed straight away. Freeze then makes the bitmap read-only.
                    using (var ms = new MemoryStream(data))
                    {
                        src.BeginInit();
                        src.CacheOption = BitmapCacheOption.OnLoad;
                        src.StreamSource = ms;
                        src.EndInit();
                        src.Freeze();
                    }
                    var row = new StackPanel { Margin = new Thickness(4) };
                    var image = new System.Windows.Controls.Image
                    {
                        Source = src,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        // A single image is the whole detail - give it the room it can use.
                        MaxHeight = single ? 124 : 96,
                        MaxWidth = single ? 260 : 128
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    row.Children.Add(image);
                    // Captions appear only when several images are shown, since a lone image needs
                    // no label.
                    if (!single)
                    {
                        row.Children.Add(new TextBlock
                        {
                            Text = caption.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0),
                            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 107, 107))
                        });
                    }
                    ConnDetailImagesPanel.Children.Add(row);
                    // Data is recorded as shown only after decoding succeeds.
                    shown.Add(data);
                }
                catch { /* skip unreadable images */ }
            }
            // Each caption is the view's display name, with " (main)" added for the connector's
            // default view.
            foreach (var view in c.GetAvailableImageViews())
                AddImage(Connector.ViewDisplayName(view) + (view == c.GetDefaultViewType() ? " (main)" : ""), c.GetViewImageData(view));
            // The single-image border is always collapsed; all pictures go into the images panel
            // instead.
            ConnDetailImageBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>How many visually distinct images a connector presents across its views.</summary>
        private static int CountDistinctImages(Connector c)
        {
            // Same comparison as in AddImage: reference equality or equal bytes.
            var distinct = new List<byte[]>();
            // The front slot falls back to ImageData, and ImageData is checked again at the end;
            // equal content collapses into one. For example, a connector with only ImageData set
            // counts as 1.
            foreach (var data in new[] { c.FrontImageData ?? c.ImageData, c.SideImageData, c.IsometricImageData, c.ImageData })
            {
                if (data == null || data.Length == 0) continue;
                if (!distinct.Any(s => s == data || s.AsSpan().SequenceEqual(data))) distinct.Add(data);
            }
            return distinct.Count;
        }

        private void AddConnector_Click(object sender, RoutedEventArgs e)
        {
            // A new connector with placeholder values goes to the editor; the list reloads only if
            // the editor reports a save.
            var editor = new ConnectorEditorWindow(new Connector
            {
                PartNumber = "NEW-CONNECTOR",
                Manufacturer = "Unknown",
                Type = "Unknown",
                Positions = "1"
            })
            { Owner = Window.GetWindow(this) };
            editor.ShowDialog();
            if (editor.WasSaved)
            {
                LoadConnectors();
                UpdateLibraryStats();
            }
        }

        private void EditConnector_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null) return;
            // The editor gets the library entry itself, not a copy.
            var editor = new ConnectorEditorWindow(_selectedConnector) { Owner = Window.GetWindow(this) };
            editor.ShowDialog();
            if (editor.WasSaved)
            {
                // A deletion made inside the editor also reports WasSaved. It reloads without
                // keeping a selection, while a normal save keeps the edited entry selected and
                // pushes it to the open project.
                if (editor.WasDeleted)
                    LoadConnectors();
                else
                    RefreshAfterConnectorEdit(editor.Connector);
            }
        }

        /// <summary>Opens the bulk editor for every entry multi-selected in the connector list.</summary>
        private void BulkEditConnectors_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot, so selection changes while the dialog is open do not alter the set being
            // edited.
            var selected = _selectedConnectors.ToList();
            if (selected.Count < 2) return;

            var dialog = new ConnectorBulkEditDialog(selected) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            if (!dialog.Applied) return;

            // Ids are captured before the reload so the same entries can be reselected in the bay
            // afterwards.
            var keep = selected.Select(c => c.Id).ToHashSet();
            LoadConnectors();
            EquipmentBay.SelectConnectors(keep);
            // Each changed part number is pushed to the open project separately; unchanged parts
            // are left alone.
            foreach (var part in dialog.ChangedPartNumbers)
                PropagateLibraryEditToOpenProject(part);
            ConnectorStatusText.Text = $"Updated {dialog.ChangedCount} connector{(dialog.ChangedCount != 1 ? "s" : "")}.";
        }

        /// <summary>Deletes every entry multi-selected in the connector list.</summary>
        private void BulkDeleteConnectors_Click(object sender, RoutedEventArgs e)
        {
            var selected = _selectedConnectors.ToList();
            // Fewer than two selected falls through to the single-delete path with its own
            // confirmation.
            if (selected.Count < 2) { DeleteConnector_Click(sender, e); return; }

            // The confirmation lists at most 8 entries. With 11 selected it shows 8 followed by "…
            // and 3 more".
            var names = selected.Take(8).Select(c => $"  • {c.PartNumber}  ({c.Manufacturer})");
            string more = selected.Count > 8 ? $"\n  … and {selected.Count - 8} more" : string.Empty;
            if (ThemedMessageBox.Show($"Delete {selected.Count} connectors from the library?\n\n{string.Join("\n", names)}{more}\n\nThis cannot be undone. Parts already placed in projects keep their own copies.",
                    "Delete Connectors", MessageBoxButton.YesNo, Window.GetWindow(this)) != MessageBoxResult.Yes)
                return;

            // A hash set of Ids makes the membership checks in the removal loops and in
            // NeighbourAfterRemoval cheap.
            var ids = selected.Select(c => c.Id).ToHashSet();
            // After removal, keep the connector that was right after the last selected row
            // selected, so the inspector never points at a deleted entry.
            var replacement = NeighbourAfterRemoval(ids);
            // A remote delete is requested for each Id; the returned tasks are not awaited.
            foreach (var id in ids)
                FirestoreSyncService.Instance.DeleteConnectorAsync(id);
            // ToList takes a snapshot of the matches first, because removing items from a
            // collection while enumerating it throws.
            foreach (var c in _library.Connectors.Where(c => ids.Contains(c.Id)).ToList())
                _library.Connectors.Remove(c);
            // The deleted entries are also pruned from the recent and favorite lists, so neither
            // keeps pointing at them.
            foreach (var c in _library.RecentConnectors.Where(c => ids.Contains(c.Id)).ToList())
                _library.RecentConnectors.Remove(c);
            foreach (var c in _library.FavoriteConnectors.Where(c => ids.Contains(c.Id)).ToList())
                _library.FavoriteConnectors.Remove(c);
            // Everything is saved once, after all removals are done.
            _library.Save();
            // The selection is set before LoadConnectors, so ApplyConnectorFilters finds the
            // replacement by Id and the bay reselects it.
            _selectedConnector = replacement;
            _selectedConnectors = replacement != null ? new List<Connector> { replacement } : new List<Connector>();
            LoadConnectors();
            UpdateConnectorDetail();
            UpdateLibraryStats();
            ConnectorStatusText.Text = $"Deleted {selected.Count} connectors.";
        }

        /// <summary>
        /// The displayed row that takes over once `removed` rows are deleted: the first
        /// surviving row after the last removed row, else the first surviving row before the first removed row.
        /// </summary>
        private Connector? NeighbourAfterRemoval(HashSet<Guid> removed)
        {
            // Works on the bay's displayed order. For example, with rows A B C D E and B, D
            // removed, the last removed index is 3 and E is returned. With D and E removed,
            // nothing follows, so the search goes backwards from C.
            var rows = EquipmentBay.DisplayedConnectors;
            int firstRemoved = -1, lastRemoved = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!removed.Contains(rows[i].Id)) continue;
                if (firstRemoved < 0) firstRemoved = i;
                lastRemoved = i;
            }
            // None of the removed Ids is displayed, so there is no neighbour to pick.
            if (firstRemoved < 0) return null;
            // The first pass looks for a surviving row after the last removed one.
            for (int i = lastRemoved + 1; i < rows.Count; i++)
                if (!removed.Contains(rows[i].Id)) return rows[i];
            // The fallback looks backwards from just before the first removed row, so a row
            // between removed ones is never chosen in this pass.
            for (int i = firstRemoved - 1; i >= 0; i--)
                if (!removed.Contains(rows[i].Id)) return rows[i];
            return null;
        }

        /// <summary>Delete request from the connector list: bulk-deletes a multi-selection, else one.</summary>
        private void DeleteSelectionFromKeyboard()
        {
            // A multi-selection goes to bulk delete; a single selection to the single-delete
            // confirmation; with nothing selected the request is ignored.
            if (_selectedConnectors.Count > 1) BulkDeleteConnectors_Click(this, new RoutedEventArgs());
            else if (_selectedConnector != null) DeleteConnector_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Reloads the library after a connector edit, keeping the edited entry selected,
        /// and carries the same part's copies in the open project into step with it.
        /// </summary>
        private void RefreshAfterConnectorEdit(Connector editedConnector)
        {
            // The edited entry is selected before the reload so ApplyConnectorFilters keeps it by
            // Id.
            _selectedConnector = editedConnector;
            LoadConnectors();
            PropagateLibraryEditToOpenProject(editedConnector.PartNumber);
        }

        /// <summary>
        /// A library edit redefines the part's library entry, so placed copies of the
        /// part in the open project take it on too.
        /// </summary>
        private static void PropagateLibraryEditToOpenProject(string? partNumber)
        {
            // Blank part numbers cannot identify placed copies, so nothing is synchronized for
            // them.
            if (string.IsNullOrWhiteSpace(partNumber)) return;
            var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
            var formboard = mainWindow?.FormboardCanvas;
            // Without a main window or its formboard canvas there is no open project to update.
            if (formboard == null) return;
            // The canvas is redrawn only when the sync reports at least one copy changed.
            if (formboard.SyncConnectorPartAcrossProject(partNumber, true) > 0)
                formboard.RefreshCanvas();
        }

        private void DuplicateConnector_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null) return;
            // The copy takes only the listed fields, and " (Copy)" is appended to its part number,
            // so ABC-1 becomes "ABC-1 (Copy)".
            var dup = new Connector
            {
                PartNumber = _selectedConnector.PartNumber + " (Copy)",
                Manufacturer = _selectedConnector.Manufacturer,
                Type = _selectedConnector.Type,
                Positions = _selectedConnector.Positions,
                Description = _selectedConnector.Description,
                Gender = _selectedConnector.Gender,
                Pitch = _selectedConnector.Pitch,
                Rows = _selectedConnector.Rows,
                IsSealed = _selectedConnector.IsSealed,
                ImageData = _selectedConnector.ImageData
            };
            // The copy is added through AddConnectors rather than straight into the collection.
            _library.AddConnectors(new[] { dup }, false);
            LoadConnectors();
            UpdateLibraryStats();
            // After the reload the bay selects the copy by Id, which raises SelectionChanged and
            // shows it in the inspector.
            EquipmentBay.SelectConnectors(new[] { dup.Id });
        }

        /// <summary>
        /// The inspector's "Where Used" list: copies of this connector in the open project,
        /// then a scan over recent and pinned projects. The first pass shows immediately,
        /// the second fills in when it finishes (with a request counter against races).
        /// </summary>
        private void UpdateConnectorUsage(Connector c)
        {
            // This lookup's number; the continuation compares it against _usageRequest.
            int request = ++_usageRequest;
            var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
            var viewModel = (mainWindow?.DataContext as ViewModels.MainViewModel);
            var project = viewModel?.CurrentProject;

            var inProject = new List<ConnectorUsage>();
            // Open-project usages are collected synchronously and shown at once, before any file
            // scan.
            if (project != null)
                inProject.AddRange(ConnectorUsageService.InProject(project, c, isOpenProject: true));
            // The scanning flag switches the status text to "Checking recent projects…" while the
            // files are being read.
            ShowConnectorUsage(inProject, scanning: true);

            var paths = new List<string>();
            // A failure to read the recent-files list is ignored; the scan then covers only pinned
            // projects.
            try { paths.AddRange(new RecentFilesService().GetRecentFiles()); } catch { /* recent list is optional */ }
            if (viewModel != null) paths.AddRange(viewModel.PinnedProjects);
            // Null when the open project has no saved path. It is passed to the file scan together
            // with the list of paths.
            var openedPath = string.IsNullOrWhiteSpace(project?.FilePath) ? null : project.FilePath;

            // ContinueWith may run off the UI thread, so BeginInvoke moves the update back to the
            // dispatcher. If the scan faults or is cancelled, only the open-project rows remain.
            _ = ConnectorUsageService.InFilesAsync(paths, c, openedPath).ContinueWith(task => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (request != _usageRequest) return; // selection changed while the scan ran
                // Task.Result is read only on RanToCompletion, so a faulted scan never rethrows
                // here.
                if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                    inProject.AddRange(task.Result);
                ShowConnectorUsage(inProject, scanning: false);
            })));
        }

        private void ShowConnectorUsage(IReadOnlyList<ConnectorUsage> rows, bool scanning)
        {
            // Each row marks the open project with " (open)" and joins its designators with
            // commas.
            ConnDetailUsageRows.ItemsSource = rows.Select(u => new
            {
                Project = u.IsOpenProject ? u.ProjectName + " (open)" : u.ProjectName,
                u.SheetName,
                Designators = string.Join(", ", u.Designators),
                u.FilePath
            }).ToList();
            // While scanning, the text depends on whether the open project already had rows. After
            // the scan it is empty when rows exist and a "not placed" message otherwise.
            ConnDetailUsageStatus.Text = scanning
                ? (rows.Count == 0 ? "Not in the open project. Checking recent projects…" : "Checking recent projects…")
                : (rows.Count == 0 ? "Not placed in the open project or any recent project." : string.Empty);
            // An empty status text hides the line, which happens after a finished scan that found
            // rows.
            ConnDetailUsageStatus.Visibility = ConnDetailUsageStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MergeDuplicates_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null) return;
            var selected = _selectedConnector;

            // The group is built with ConnectorMergePlan.SamePart and includes the selected entry
            // itself.
            var group = _library.Connectors.Where(c => ConnectorMergePlan.SamePart(c, selected)).ToList();
            // When CanMerge refuses, the message is chosen purely by group size: more than 100
            // gets the "groups of up to 100" text, and any other size gets "no other entries".
            if (!ConnectorMergePlan.CanMerge(group))
            {
                ThemedMessageBox.Show(
                    group.Count > 100
                        ? $"This part has {group.Count} entries. Review and merge them in groups of up to {100} (narrow the list with the filters first)."
                        : "No other library entries share this part number.",
                    "Merge Duplicates", MessageBoxButton.OK, Window.GetWindow(this));
                return;
            }

            var dialog = new ConnectorMergeDialog(group) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            // A null MergedKeeperId means the dialog closed without merging, so nothing is
            // refreshed.
            if (dialog.MergedKeeperId is not Guid keeperId) return;

            UpdateLibraryStats();
            PopulateConnectorFilters();
            ApplyConnectorFilters();
            // The kept entry is looked up by Id after refiltering; if it is missing from the
            // library, the selection is cleared.
            _selectedConnector = _library.Connectors.FirstOrDefault(c => c.Id == keeperId);
            // An empty Id array clears the bay's selection when no kept entry was found.
            EquipmentBay.SelectConnectors(_selectedConnector != null ? new[] { _selectedConnector.Id } : Array.Empty<Guid>());
            UpdateConnectorDetail();
            // The kept entry's part number is pushed to the open project; a null selection skips
            // this step.
            PropagateLibraryEditToOpenProject(_selectedConnector?.PartNumber);
        }

        private void DeleteConnector_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null) return;
            if (ThemedMessageBox.Show("Delete connector \"" + _selectedConnector.PartNumber + "\"?\n\nThis cannot be undone.", "Delete Connector", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The replacement is computed while the row is still displayed, since
                // NeighbourAfterRemoval needs its position.
                var replacement = NeighbourAfterRemoval(new HashSet<Guid> { _selectedConnector.Id });
                var deletedId = _selectedConnector.Id;
                // A remote delete is requested for the Id; the returned task is not awaited.
                FirestoreSyncService.Instance.DeleteConnectorAsync(_selectedConnector.Id);
                _library.Connectors.Remove(_selectedConnector);
                // The entry is also pruned by Id from the recent and favorite lists, with
                // snapshots taken before removal.
                foreach (var c in _library.RecentConnectors.Where(c => c.Id == deletedId).ToList())
                    _library.RecentConnectors.Remove(c);
                foreach (var c in _library.FavoriteConnectors.Where(c => c.Id == deletedId).ToList())
                    _library.FavoriteConnectors.Remove(c);
                _library.Save();
                // The neighbour becomes the selection before the reload, so the inspector never
                // shows the deleted entry.
                _selectedConnector = replacement;
                LoadConnectors();
                UpdateConnectorDetail();
                UpdateLibraryStats();
            }
        }

        private void SyncNow_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.SyncLibraryNow();
        }

        private async void ImportComponentLibrary_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var dialog = new OpenFileDialog
            {
                Title = "Import Component Library",
                Filter = "IxdeLor Component Library (*.vhlibrary)|*.vhlibrary|All files (*.*)|*.*"
            };
            // Cancelling the file dialog leaves the library untouched.
            if (dialog.ShowDialog(owner) != true) return;

            var path = dialog.FileName;
            var name = Path.GetFileName(path);
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The Ids already in the library are passed to ReadNew so it can tell which
                // archive entries are new.
                var known = _library.Connectors.Select(c => c.Id).ToList();
                // Inspect off the UI thread.
                (List<Connector> fresh, ComponentLibraryArchive.Inspection library) =
                    await Task.Run(() => ComponentLibraryArchive.ReadNew(path, known));
                // The cursor is reset before the message boxes, because the wait cursor would
                // otherwise stay over them.
                Mouse.OverrideCursor = null;

                // With nothing new and no favorites, the user is only told that the archive brings
                // nothing.
                if (fresh.Count == 0 && !library.Favorites.Any())
                {
                    ThemedMessageBox.Show($"All {library.Count} components in {name} are already in this library.", "Import Component Library", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The question states both the archive's total and how many entries are new.
                var confirm = ThemedMessageBox.Show(
                    $"{name} holds {library.Count} components; {fresh.Count} are new.\n\n" +
                    "Components already in this library stay unchanged. The import includes component details, pin configurations, images and favorites.\n\n" +
                    "Import them?",
                    "Import Component Library", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                Mouse.OverrideCursor = Cursors.Wait;
                // ImportInto reads the archive again on the UI thread and returns the number of
                // entries it added, which the final message reports.
                int added = ComponentLibraryArchive.ImportInto(_library, path);
                LoadConnectors();
                UpdateLibraryStats();
                Mouse.OverrideCursor = null;
                ThemedMessageBox.Show($"Imported {added} new components. They are now available in this library.",
                    "Import Component Library", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is ComponentLibraryArchive.ArchiveException or IOException or UnauthorizedAccessException)
            {
                // Only archive, IO and access errors are shown as warnings; any other exception
                // escapes this async void handler.
                Mouse.OverrideCursor = null;
                ThemedMessageBox.Show(ex.Message, "Import Component Library", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The finally block also clears the cursor on the early returns after the first
                // message box.
                Mouse.OverrideCursor = null;
            }
        }

        private void AIImportConnectors_Click(object sender, RoutedEventArgs e)
        {
            var wizard = new AICatalogWizardDialog { Owner = Window.GetWindow(this) };
            if (wizard.ShowDialog() == true)
            {
                LoadConnectors();
                UpdateLibraryStats();
            }
        }

        private async void ZukenImportConnectors_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var dialog = new OpenFileDialog
            {
                Title = "Import Connectors from Zuken Database",
                Filter = "Zuken database (*.mdb)|*.mdb|All files (*.*)|*.*"
            };
            // Cancelling the file dialog or the ownership confirmation ends the import before
            // anything is read.
            if (dialog.ShowDialog(owner) != true) return;
            // Nothing is read from the database until the user confirms the data is theirs.
            if (!ImportOwnershipDialog.Confirm(owner, Path.GetFileName(dialog.FileName))) return;

            // The import service is given the database file path before the connection test and
            // the read.
            var zuken = new ZukenImportService { DatabasePath = dialog.FileName };
            var failure = new ImportFailure();
            List<Connector> found;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The connection is tested first; on failure its message is shown and the method
                // returns, and the finally block clears the cursor.
                var (ok, message) = await zuken.TestConnectionAsync();
                if (!ok)
                {
                    Mouse.OverrideCursor = null;
                    ThemedMessageBox.Show(message, "Zuken Import", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The failure reporter catches a read error reported through IProgress, while the
                // connectors converted before it are still returned.
                found = await zuken.ImportConnectorsAsync(failure);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // A failed read keeps the connectors converted before it, so the error is shown first.
            if (failure.Status != null)
                ThemedMessageBox.Show(failure.Status, "Zuken Import", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (found.Count == 0)
                ThemedMessageBox.Show("No connectors were found in this database.", "Zuken Import", MessageBoxButton.OK, MessageBoxImage.Information);
            // Partial results after a failure still go to the picker once the error has been
            // shown.
            if (found.Count == 0) return;

            var picker = new ImportSelectionDialog(found) { Owner = owner };
            // A cancelled picker or an empty selection adds nothing to the library.
            if (picker.ShowDialog() != true || picker.SelectedConnectors.Count == 0) return;
            // Part numbers already in the library are kept as they are.
            _library.AddConnectors(picker.SelectedConnectors);
            LoadConnectors();
            UpdateLibraryStats();
        }

        /// <summary>
        /// Keeps the error an import reports (a total of 0) at once: Progress&lt;T&gt; would post it to
        /// run after the import's result is already read.
        /// </summary>
        private sealed class ImportFailure : IProgress<(int current, int total, string status)>
        {
            /// <summary>
            /// Holds the status of the last report whose total was 0; it stays null when no such
            /// report arrives.
            /// </summary>
            public string? Status { get; private set; }
            /// <summary>
            /// Report runs synchronously on the caller's thread. For example, (0, 0, "msg") stores
            /// "msg", while (5, 10, "…") is ignored.
            /// </summary>
            public void Report((int current, int total, string status) value)
            {
                if (value.total == 0) Status = value.status;
            }
        }

        private void ExportConnectors_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded; the export method shows its own expected errors.
            _ = ExportComponentLibraryAsync();
        }

        private void ExportSelectedConnectors_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the export of selected connectors does nothing.
            if (_selectedConnectors.Count == 0) return;
            _ = ExportComponentLibraryAsync(_selectedConnectors.ToList());
        }

        private async Task ExportComponentLibraryAsync(List<Connector>? only = null)
        {
            var owner = Window.GetWindow(this);
            // The trial check runs before the file dialog; a refusal ends the export.
            if (IxdeLor.Services.Licensing.TrialLimits.Refuse("Exporting", owner)) return;
            var dialog = new SaveFileDialog
            {
                Title = "Export Component Library",
                FileName = "IxdeLor Components.vhlibrary",
                DefaultExt = ComponentLibraryArchive.Extension,
                Filter = "IxdeLor Component Library (*.vhlibrary)|*.vhlibrary"
            };
            if (dialog.ShowDialog(owner) != true) return;

            // A null argument exports a snapshot of the whole library.
            var records = only ?? _library.Connectors.ToList();
            // A set of the exported Ids, used to filter the favorites.
            var library = records.Select(c => c.Id).ToHashSet();
            // Only favorites that are part of this export are written, so an archive of selected
            // connectors carries just their favorite flags.
            var favorites = _library.FavoriteConnectors.Select(c => c.Id).Where(library.Contains).ToList();
            var path = dialog.FileName;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Serializing every picture can take a while on a large library; do it off
                // the UI thread so the wait cursor actually animates.
                await Task.Run(() => ComponentLibraryArchive.Write(records, favorites, path));
                Mouse.OverrideCursor = null;
                ThemedMessageBox.Show(
                    $"Exported {records.Count} components to {Path.GetFileName(path)}.\n\n" +
                    $"On the other installation, open the Library and choose Import.",
                    "Export Component Library", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is ComponentLibraryArchive.ArchiveException or IOException or UnauthorizedAccessException)
            {
                Mouse.OverrideCursor = null;
                ThemedMessageBox.Show("The library could not be exported: " + ex.Message,
                    "Export Component Library", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // ==================== WIRE TYPES ====================

        private void LoadWireTypes()
        {
            // The search is lower-cased here and compared against lower-cased names and
            // descriptions, which makes the match case-insensitive.
            var search = (WireTypeSearchBox.Text ?? "").Trim().ToLower();
            _filteredWireTypes = _library.WireTypes.Where(w =>
            {
                if (!string.IsNullOrEmpty(search))
                    return (w.Name?.ToLower().Contains(search) ?? false) || (w.Description?.ToLower().Contains(search) ?? false);
                return true;
            }).OrderBy(w => w.Name).ToList();

            // A new ItemsSource clears the list box's selection, so it is restored below when the
            // item is still listed.
            WireTypeListBox.ItemsSource = _filteredWireTypes;
            // The check is by reference, because the filtered list holds the same library objects.
            if (_selectedWireType != null && _filteredWireTypes.Contains(_selectedWireType))
                WireTypeListBox.SelectedItem = _selectedWireType;
        }

        private void WireTypeSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Wire types refilter on every keystroke; this search is not debounced.
            if (IsLoaded) LoadWireTypes();
        }

        private void WireType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Becomes null when the list is cleared or rebuilt, which shows the empty detail
            // panel.
            _selectedWireType = WireTypeListBox.SelectedItem as WireTypeDefinition;
            UpdateWireTypeDetail();
        }

        private void UpdateWireTypeDetail()
        {
            // The delete button is enabled only while a wire type is selected.
            DeleteWireTypeButton.IsEnabled = _selectedWireType != null;
            if (_selectedWireType == null)
            {
                WireTypeDetailEmpty.Visibility = Visibility.Visible;
                WireTypeDetailContent.Visibility = Visibility.Collapsed;
                return;
            }

            WireTypeDetailEmpty.Visibility = Visibility.Collapsed;
            WireTypeDetailContent.Visibility = Visibility.Visible;
            // Suppressed while the boxes are filled, so WireTypeField_LostFocus does not treat
            // this as an edit.
            _suppressEvents = true;
            var w = _selectedWireType;
            WireTypeNameBox.Text = w.Name;
            WireTypeDescBox.Text = w.Description;
            WireTypeVoltageBox.Text = w.VoltageRating;
            WireTypeTempBox.Text = w.TemperatureRating;
            WireTypeConductorBox.Text = w.ConductorMaterial;
            WireTypeGaugeBox.Text = w.DefaultGauge;
            _suppressEvents = false;
        }

        private void WireTypeField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedWireType == null) return;
            // On any field losing focus, all six fields are written back from their boxes, trimmed
            // of surrounding whitespace.
            _selectedWireType.Name = (WireTypeNameBox.Text ?? "").Trim();
            _selectedWireType.Description = (WireTypeDescBox.Text ?? "").Trim();
            _selectedWireType.VoltageRating = (WireTypeVoltageBox.Text ?? "").Trim();
            _selectedWireType.TemperatureRating = (WireTypeTempBox.Text ?? "").Trim();
            _selectedWireType.ConductorMaterial = (WireTypeConductorBox.Text ?? "").Trim();
            _selectedWireType.DefaultGauge = (WireTypeGaugeBox.Text ?? "").Trim();
            _library.Save();
            // Selection is restored by item, since a rename can move it in the re-sorted list.
            var selected = _selectedWireType;
            LoadWireTypes();
            // The selection is set by item after the reload, since a rename can move the entry in
            // the re-sorted list.
            WireTypeListBox.SelectedItem = selected;
        }

        private void AddWireType_Click(object sender, RoutedEventArgs e)
        {
            // The new entry is added with placeholder values and saved at once.
            var w = new WireTypeDefinition { Name = "NEW-WIRE", Description = "New wire type" };
            _library.WireTypes.Add(w);
            _library.Save();
            LoadWireTypes();
            UpdateLibraryStats();
            // Selecting the new entry raises WireType_SelectionChanged, which shows it in the
            // detail panel.
            WireTypeListBox.SelectedItem = w;
        }

        private void DeleteWireType_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedWireType == null) return;
            if (ThemedMessageBox.Show("Delete wire type \"" + _selectedWireType.Name + "\"?", "Delete Wire Type", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Removed by reference from the library collection, then saved.
                _library.WireTypes.Remove(_selectedWireType);
                _library.Save();
                // Clearing the field before the reload stops LoadWireTypes from trying to reselect
                // the removed entry.
                _selectedWireType = null;
                LoadWireTypes();
                UpdateWireTypeDetail();
                UpdateLibraryStats();
            }
        }

        // ==================== WIRE COLORS ====================

        private void UpdateDeleteSelectedButton()
        {
            // The delete button appears once any color is ticked, and shows the count when more
            // than one is ticked.
            DeleteSelectedColorsBtn.Visibility = _selectedColorIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DeleteSelectedColorsBtn.Content = _selectedColorIds.Count > 1
                ? $"Delete Selected ({_selectedColorIds.Count})"
                : "Delete Selected";
            // Edit is offered only when exactly one color is ticked.
            EditSelectedColorBtn.Visibility = _selectedColorIds.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void EditSelectedColor_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedColorIds.Count != 1) return;
            // The single ticked Id is looked up in the library; nothing opens if that color no
            // longer exists.
            var color = _library.WireColors.FirstOrDefault(c => _selectedColorIds.Contains(c.Id));
            if (color != null)
                OpenWireColorEditor(color);
        }

        private void LoadWireColors()
        {
            // Every card is rebuilt from scratch, and each checkbox takes its state from
            // _selectedColorIds.
            WireColorCards.Items.Clear();
            // OrderBy is stable, so colors with equal DisplayOrder keep their library order.
            _orderedColors = _library.WireColors.OrderBy(c => c.DisplayOrder).ToList();

            for (int i = 0; i < _orderedColors.Count; i++)
            {
                var color = _orderedColors[i];
                // The card's position is passed in for shift-click range selection.
                var card = CreateColorCard(color, i);
                WireColorCards.Items.Add(card);
            }
        }

        private Border CreateColorCard(WireColorEntry color, int index)
        {
            // The Tag carries the color entry itself.
            var card = new Border
            {
                Width = 150,
                Height = 80,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4),
                Background = (Brush)FindResource("SurfacePrimary"),
                BorderBrush = (Brush)FindResource("SeparatorBrush"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = color
            };

            var grid = new Grid { Margin = new Thickness(8) };

            var stackPanel = new StackPanel();

            // Selection checkbox - added to the grid after the content so it sits over the color swatch.
            var checkbox = new CheckBox
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -4, -4, 0),
                IsChecked = _selectedColorIds.Contains(color.Id)
            };
            // Copied into a local so each checkbox's click handler keeps its own position.
            int capturedIndex = index;
            checkbox.Click += (s, ev) =>
            {
                var cb = (CheckBox)s;

                // Range-select with shift-click against the last-clicked checkbox.
                if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    && _lastClickedColorIndex >= 0 && _lastClickedColorIndex != capturedIndex)
                {
                    // The range is inclusive and only adds. For example, anchor 2 and a click on 5
                    // tick colors 2 to 5, whatever their previous state.
                    int from = Math.Min(_lastClickedColorIndex, capturedIndex);
                    int to = Math.Max(_lastClickedColorIndex, capturedIndex);
                    for (int i = from; i <= to; i++)
                    {
                        // Indices past the end of the current list are skipped.
                        if (i < _orderedColors.Count)
                            _selectedColorIds.Add(_orderedColors[i].Id);
                    }
                    cb.IsChecked = true;
                    // The cards are rebuilt so every card in the range shows as ticked.
                    LoadWireColors();
                    UpdateDeleteSelectedButton();
                    // The clicked card becomes the anchor for the next shift-click.
                    _lastClickedColorIndex = capturedIndex;
                    return;
                }

                // A plain click adds or removes just this color, following the checkbox's new
                // state.
                if (cb.IsChecked == true)
                    _selectedColorIds.Add(color.Id);
                else
                    _selectedColorIds.Remove(color.Id);

                _lastClickedColorIndex = capturedIndex;
                UpdateDeleteSelectedButton();
            };

            // Color swatch
            var swatch = new Border { Height = 32, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 6) };
            try
            {
                // A missing "#" is added before parsing, so "808080" is parsed as "#808080".
                var hex = color.HexColor.StartsWith("#") ? color.HexColor : "#" + color.HexColor;
                var mainColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                // A striped color is drawn as a diagonal gradient with hard stops: main color from
                // 0 to 40 %, stripe from 40 to 60 %, and main again from 60 to 100 %.
                if (color.IsStriped && !string.IsNullOrEmpty(color.StripeHexColor))
                {
                    var stripeHex = color.StripeHexColor.StartsWith("#") ? color.StripeHexColor : "#" + color.StripeHexColor;
                    var stripeColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(stripeHex);
                    swatch.Background = new LinearGradientBrush(
                        new GradientStopCollection {
                            new GradientStop(mainColor, 0), new GradientStop(mainColor, 0.4),
                            new GradientStop(stripeColor, 0.4), new GradientStop(stripeColor, 0.6),
                            new GradientStop(mainColor, 0.6), new GradientStop(mainColor, 1.0)
                        }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                }
                else
                {
                    // A solid color fills the swatch with one brush.
                    swatch.Background = new SolidColorBrush(mainColor);
                }
            }
            catch { swatch.Background = System.Windows.Media.Brushes.Gray; }
            // If either hex value cannot be parsed, the swatch falls back to gray.
            stackPanel.Children.Add(swatch);

            var nameText = new TextBlock { Text = color.Name, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis };
            stackPanel.Children.Add(nameText);

            var codeText = new TextBlock { Text = color.Abbreviation, FontSize = 9, Foreground = (Brush)FindResource("TextSecondary") };
            stackPanel.Children.Add(codeText);

            // The checkbox is added after the content so it draws on top of the swatch.
            grid.Children.Add(stackPanel);
            grid.Children.Add(checkbox);
            card.Child = grid;

            card.MouseLeftButtonDown += (s, ev) =>
            {
                // A double-click opens the editor and marks the event handled; a single click on
                // the card body does nothing.
                if (ev.ClickCount == 2)
                {
                    OpenWireColorEditor(color);
                    ev.Handled = true;
                }
            };

            // Context menu
            var contextMenu = new ContextMenu();
            var editItem = new MenuItem { Header = "Edit Color..." };
            editItem.Click += (s, ev) => OpenWireColorEditor(color);
            contextMenu.Items.Add(editItem);
            contextMenu.Items.Add(new Separator());
            var deleteItem = new MenuItem { Header = "Delete Color" };
            // Delete from the context menu removes this color without asking, saves, and rebuilds
            // the cards.
            deleteItem.Click += (s, ev) =>
            {
                _library.WireColors.Remove(color);
                _library.Save();
                LoadWireColors();
                UpdateLibraryStats();
            };
            contextMenu.Items.Add(deleteItem);
            card.ContextMenu = contextMenu;

            return card;
        }

        private void OpenWireColorEditor(WireColorEntry color)
        {
            // Name and hex are captured before the dialog edits the entry it is given, so the old
            // values are still known afterwards.
            var oldName = color.Name;
            var oldHex = color.HexColor;
            var dialog = new WireColorEditDialog(color) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                // Saved only on confirmation, and the catalog's Invalidate is called before the
                // cards are rebuilt.
                _library.Save();
                WireColorCatalog.Invalidate();
                LoadWireColors();
                // Carry a solid color's edit over to the wires placed with its old name and value.
                if (!color.IsStriped)
                    LibraryWindow?.AfterLibraryWireColorEdited(oldName, oldHex, color.HexColor);
            }
        }

        private void AddWireColorEntry_Click(object sender, RoutedEventArgs e)
        {
            // DisplayOrder is set to the current count, which puts the new color after the
            // existing ones.
            var newColor = new WireColorEntry { Name = "New Color", HexColor = "808080", Abbreviation = "??", DisplayOrder = _library.WireColors.Count };
            var dialog = new WireColorEditDialog(newColor);
            dialog.HeaderText.Text = "Add Wire Color";
            dialog.Owner = Window.GetWindow(this);
            // The entry is added to the library only if the dialog is confirmed.
            if (dialog.ShowDialog() == true)
            {
                _library.WireColors.Add(newColor);
                _library.Save();
                LoadWireColors();
                UpdateLibraryStats();
            }
        }

        private void DeleteSelectedColors_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedColorIds.Count == 0) return;
            if (ThemedMessageBox.Show($"Delete {_selectedColorIds.Count} selected wire color(s)?", "Delete Wire Colors", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Matches are snapshotted with ToList before removal.
                var toRemove = _library.WireColors.Where(c => _selectedColorIds.Contains(c.Id)).ToList();
                foreach (var c in toRemove) _library.WireColors.Remove(c);
                // The selection is cleared because the removed Ids no longer exist.
                _selectedColorIds.Clear();
                _library.Save();
                LoadWireColors();
                UpdateLibraryStats();
                UpdateDeleteSelectedButton();
            }
        }

        private void SelectAllColors_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: when everything is ticked it clears the selection, otherwise it
            // ticks every color.
            if (_selectedColorIds.Count == _library.WireColors.Count)
                _selectedColorIds.Clear();
            else
                foreach (var c in _library.WireColors) _selectedColorIds.Add(c.Id);
            LoadWireColors();
            UpdateDeleteSelectedButton();
        }

        private void ResetWireColors_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show("Reset wire colors to the standard ANSI/NEMA color set?\n\nThis will replace all current wire colors.", "Reset Wire Colors", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The current colors are replaced with the standard set, numbered 0, 1, 2 and so
                // on in the order AllStandardColors returns them.
                _library.WireColors.Clear();
                var standard = Models.WireColorCode.AllStandardColors();
                int order = 0;
                foreach (var c in standard)
                    _library.WireColors.Add(new WireColorEntry { Name = c.Name, HexColor = c.HexValue, Abbreviation = c.Letter, DisplayOrder = order++ });
                _library.Save();
                LoadWireColors();
                UpdateLibraryStats();
            }
        }

        private void ResetWireColorsToyota_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show("Reset wire colors to the Japanese OEM color set?\n\nThis will replace all current wire colors.", "Reset Wire Colors", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Same replacement with the ToyotaPalette tuples; this path also clears the ticked
                // selection and refreshes the buttons.
                _library.WireColors.Clear();
                int order = 0;
                foreach (var (name, hex, code) in Helpers.WireColorAbbreviations.ToyotaPalette)
                    _library.WireColors.Add(new WireColorEntry { Name = name, HexColor = hex, Abbreviation = code, DisplayOrder = order++ });
                _library.Save();
                _selectedColorIds.Clear();
                LoadWireColors();
                UpdateLibraryStats();
                UpdateDeleteSelectedButton();
            }
        }

        // ==================== COVERING PROFILES ====================

        private void LoadCoveringProfiles()
        {
            // The list is sorted by name and rebuilt on every load.
            CoveringProfileListBox.ItemsSource = _library.CoveringProfiles.OrderBy(p => p.Name).ToList();

            // The type combo is filled only once and skips CoveringType.None, so a profile cannot
            // be given no type from here.
            if (CoveringTypeCombo.Items.Count == 0)
            {
                foreach (CoveringType t in Enum.GetValues(typeof(CoveringType)))
                {
                    if (t == CoveringType.None) continue;
                    CoveringTypeCombo.Items.Add(new ComboBoxItem { Content = WireCovering.GetDisplayName(t), Tag = t });
                }
            }
            if (CoveringSizeCombo.Items.Count == 0)
            {
                foreach (var s in WireCovering.StandardSizes)
                    CoveringSizeCombo.Items.Add(new ComboBoxItem { Content = s + "\"", Tag = s });
            }
        }

        private void CoveringProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Becomes null when the list is rebuilt, which shows the empty detail panel.
            _selectedCoveringProfile = CoveringProfileListBox.SelectedItem as CoveringProfile;
            UpdateCoveringDetail();
        }

        private void UpdateCoveringDetail()
        {
            if (_selectedCoveringProfile == null)
            {
                CoveringDetailEmpty.Visibility = Visibility.Visible;
                CoveringDetailContent.Visibility = Visibility.Collapsed;
                return;
            }

            CoveringDetailEmpty.Visibility = Visibility.Collapsed;
            CoveringDetailContent.Visibility = Visibility.Visible;
            // Suppressed while the controls are filled, so the slider and combo change handlers do
            // not write back half-loaded values.
            _suppressEvents = true;
            var p = _selectedCoveringProfile;
            CoveringNameBox.Text = p.Name;
            CoveringColorBox.Text = p.Color;
            CoveringThicknessSlider.Value = p.Thickness;
            CoveringOpacitySlider.Value = p.Opacity;
            CoveringNotesBox.Text = p.Notes;

            // Combo items are matched by Tag; when nothing matches, the combo keeps its previous
            // selection.
            for (int i = 0; i < CoveringTypeCombo.Items.Count; i++)
            {
                if ((CoveringTypeCombo.Items[i] as ComboBoxItem)?.Tag is CoveringType t && t == p.Type)
                { CoveringTypeCombo.SelectedIndex = i; break; }
            }
            for (int i = 0; i < CoveringSizeCombo.Items.Count; i++)
            {
                if ((CoveringSizeCombo.Items[i] as ComboBoxItem)?.Tag is string s && s == p.Size)
                { CoveringSizeCombo.SelectedIndex = i; break; }
            }
            _suppressEvents = false;
            // The preview is drawn after the flag is cleared, from the profile's stored values.
            UpdateCoveringPreview();
        }

        private void UpdateCoveringPreview()
        {
            CoveringPreviewCanvas.Children.Clear();
            if (_selectedCoveringProfile == null) return;
            var covering = _selectedCoveringProfile.ToWireCovering();
            // Falls back to 300 px before the canvas has been laid out.
            double w = CoveringPreviewCanvas.ActualWidth > 0 ? CoveringPreviewCanvas.ActualWidth : 300;
            double h = 40;
            try
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(covering.Color);
                // The band is Thickness × 12 px tall and centered in the 40 px strip. A thickness
                // of 1.0 gives 12 px at top (40 − 12) / 2 = 14.
                var band = new System.Windows.Shapes.Rectangle
                {
                    Width = w - 20, Height = covering.Thickness * 12,
                    Fill = new SolidColorBrush(color),
                    Opacity = covering.Opacity,
                    RadiusX = 3, RadiusY = 3,
                    Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 1
                };
                System.Windows.Controls.Canvas.SetLeft(band, 10);
                System.Windows.Controls.Canvas.SetTop(band, (h - covering.Thickness * 12) / 2);
                CoveringPreviewCanvas.Children.Add(band);

                var label = new TextBlock { Text = covering.Label, FontSize = 9, Foreground = System.Windows.Media.Brushes.Black, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                // The label is placed 30 px left of center and 14 px above the strip's bottom.
                System.Windows.Controls.Canvas.SetLeft(label, w / 2 - 30);
                System.Windows.Controls.Canvas.SetTop(label, h - 14);
                CoveringPreviewCanvas.Children.Add(label);
            }
            catch { }
        }

        private void AddCoveringProfile_Click(object sender, RoutedEventArgs e)
        {
            // The new profile gets default values, is saved, and is selected after the reload.
            var p = new CoveringProfile { Name = "New Profile", Type = CoveringType.SplitLoom, Size = "1/2", Color = "#000000", Thickness = 1.0, Opacity = 0.9 };
            _library.CoveringProfiles.Add(p);
            _library.Save();
            LoadCoveringProfiles();
            UpdateLibraryStats();
            // Selecting the new profile raises CoveringProfile_SelectionChanged, which fills the
            // detail panel.
            CoveringProfileListBox.SelectedItem = p;
        }

        private void DeleteCoveringProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCoveringProfile == null) return;
            if (ThemedMessageBox.Show("Delete profile \"" + _selectedCoveringProfile.Name + "\"?", "Delete Profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Removed by reference from the library collection, then saved.
                _library.CoveringProfiles.Remove(_selectedCoveringProfile);
                _library.Save();
                // Cleared before the reload so the detail panel shows the empty state.
                _selectedCoveringProfile = null;
                LoadCoveringProfiles();
                UpdateCoveringDetail();
                UpdateLibraryStats();
            }
        }

        /// <summary>
        /// The change handlers update the profile only in memory; this button is what calls the
        /// library's Save.
        /// </summary>
        private void SaveCoveringProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCoveringProfile == null) return;
            SaveCurrentCoveringProfile();
            _library.Save();
            LoadCoveringProfiles();
        }

        private void SaveCurrentCoveringProfile()
        {
            if (_selectedCoveringProfile == null) return;
            _selectedCoveringProfile.Name = (CoveringNameBox.Text ?? "").Trim();
            // A null color box falls back to "#000000" before trimming.
            _selectedCoveringProfile.Color = (CoveringColorBox.Text ?? "#000000").Trim();
            _selectedCoveringProfile.Thickness = CoveringThicknessSlider.Value;
            _selectedCoveringProfile.Opacity = CoveringOpacitySlider.Value;
            _selectedCoveringProfile.Notes = (CoveringNotesBox.Text ?? "").Trim();
            // Type and size change only when the combo has an item selected.
            if ((CoveringTypeCombo.SelectedItem as ComboBoxItem)?.Tag is CoveringType t)
                _selectedCoveringProfile.Type = t;
            if ((CoveringSizeCombo.SelectedItem as ComboBoxItem)?.Tag is string s)
                _selectedCoveringProfile.Size = s;
        }

        private void CoveringType_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Writes the edit into the selected profile and redraws the preview unless the change
            // came from code.
            if (!_suppressEvents && IsLoaded && _selectedCoveringProfile != null)
            { SaveCurrentCoveringProfile(); UpdateCoveringPreview(); }
        }

        private void CoveringField_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppressEvents && IsLoaded && _selectedCoveringProfile != null)
            { SaveCurrentCoveringProfile(); UpdateCoveringPreview(); }
        }

        private void CoveringField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Runs on focus loss, so typed name, color and notes reach the profile before the
            // preview is redrawn.
            if (!_suppressEvents && _selectedCoveringProfile != null)
            { SaveCurrentCoveringProfile(); UpdateCoveringPreview(); }
        }

        private void CoveringSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider moves made while UpdateCoveringDetail fills the controls are ignored through
            // _suppressEvents.
            if (!_suppressEvents && _selectedCoveringProfile != null)
            { SaveCurrentCoveringProfile(); UpdateCoveringPreview(); }
        }

        // ==================== SYMBOL TEMPLATES ====================

        private void LoadSymbolTemplates()
        {
            if (!_symbolTemplateFilterInitialized)
            {
                // The flag is set before the combo is filled. Setting SelectedIndex raises the
                // filter handler, which calls back into this method, and the flag stops that call
                // from building the combo again.
                _symbolTemplateFilterInitialized = true;
                SymbolTemplateCategoryFilter.Items.Clear();
                SymbolTemplateCategoryFilter.Items.Add(new ComboBoxItem
                {
                    Content = "All categories",
                    Tag = null
                });
                // Only these six symbol types are offered as category filters.
                foreach (var type in new[]
                {
                    SymbolType.RingTerminal, SymbolType.Connector, SymbolType.Splice,
                    SymbolType.Junction, SymbolType.TestPoint, SymbolType.CustomBlock
                })
                {
                    SymbolTemplateCategoryFilter.Items.Add(new ComboBoxItem
                    {
                        Content = type.ToString(),
                        Tag = type
                    });
                }
                SymbolTemplateCategoryFilter.SelectedIndex = 0;
            }

            // The filters are composed lazily and run only when the rows are built below.
            IEnumerable<SymbolTemplate> filtered = _library.SymbolTemplates;
            if (_symbolTemplateCategoryFilter.HasValue)
                filtered = filtered.Where(t => t.Category == _symbolTemplateCategoryFilter.Value);
            if (!string.IsNullOrWhiteSpace(_symbolTemplateSearch))
            {
                var q = _symbolTemplateSearch;
                filtered = filtered.Where(t =>
                    (t.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (t.PartNumber ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (t.Manufacturer ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            // Each template is wrapped in a display row; the rows are rebuilt on every search or
            // filter change.
            var rows = filtered.Select(t => new SymbolTemplateRow(t)).ToList();
            SymbolTemplateList.ItemsSource = rows;
        }

        private void SymbolTemplateSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // Every keystroke refilters at once.
            _symbolTemplateSearch = SymbolTemplateSearchBox.Text ?? string.Empty;
            LoadSymbolTemplates();
        }

        private void SymbolTemplateCategoryFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The "All categories" item has a null Tag, which becomes a null filter and shows
            // every template.
            _symbolTemplateCategoryFilter = (SymbolTemplateCategoryFilter.SelectedItem as ComboBoxItem)?.Tag as SymbolType?;
            LoadSymbolTemplates();
        }

        private void NewSymbolTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SymbolTemplateEditorDialog(null) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                // The dialog's result is passed to UpsertSymbolTemplate, then the list and counts
                // refresh.
                _library.UpsertSymbolTemplate(dialog.Result);
                LoadSymbolTemplates();
                UpdateLibraryStats();
            }
        }

        private void NewRelayTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RelayBuilderDialog(null) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                _library.UpsertSymbolTemplate(dialog.Result);
                LoadSymbolTemplates();
                UpdateLibraryStats();
            }
        }

        private void EditSymbolTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the template of its row.
            if (sender is FrameworkElement fe && fe.Tag is SymbolTemplate template)
            {
                // Templates with a RelayRecipe reopen in the relay builder; all others go to the
                // general template editor.
                if (template.RelayRecipe != null)
                {
                    var builder = new RelayBuilderDialog(template) { Owner = Window.GetWindow(this) };
                    if (builder.ShowDialog() == true)
                    {
                        _library.UpsertSymbolTemplate(builder.Result);
                        LoadSymbolTemplates();
                    }
                    return;
                }
                var dialog = new SymbolTemplateEditorDialog(template) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    _library.UpsertSymbolTemplate(dialog.Result);
                    LoadSymbolTemplates();
                }
            }
        }

        private void DeleteSymbolTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is SymbolTemplate template)
            {
                // Deletion needs OK in the confirmation; any other answer leaves the template in
                // place.
                if (ThemedMessageBox.Show(Window.GetWindow(this), "Delete symbol template \"" + template.Name + "\"? Placed symbols referencing it will fall back to the built-in shape.", "Delete Symbol Template", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    _library.RemoveSymbolTemplate(template);
                    LoadSymbolTemplates();
                }
            }
        }

        /// <summary>Display-only wrapper for a symbol template row (name, metadata, thumbnail).</summary>
        private class SymbolTemplateRow
        {
            public SymbolTemplate Template { get; }

            /// <summary>
            /// A blank name is shown as "(unnamed)".
            /// </summary>
            public string Name => !string.IsNullOrWhiteSpace(Template.Name) ? Template.Name : "(unnamed)";

            public string Subtitle
            {
                get
                {
                    // With both parts present this gives "manufacturer • part"; otherwise just the
                    // non-blank one, or an empty string.
                    var part = string.IsNullOrWhiteSpace(Template.PartNumber) ? "" : Template.PartNumber;
                    var mfr = string.IsNullOrWhiteSpace(Template.Manufacturer) ? "" : Template.Manufacturer;
                    if (!string.IsNullOrEmpty(part) && !string.IsNullOrEmpty(mfr)) return mfr + " • " + part;
                    return part + mfr;
                }
            }

            /// <summary>
            /// Origin and size are formatted with no decimals, so 12.6 is shown as 13.
            /// </summary>
            public string Meta =>
                $"{Template.Category} • origin ({Template.OriginX:0}, {Template.OriginY:0}) px • {Template.DisplayWidth:0}×{Template.DisplayHeight:0} units";

            /// <summary>
            /// Decodes the image on every read and returns null for missing or undecodable data.
            /// </summary>
            public ImageSource? Thumb
            {
                get
                {
                    if (Template.ImageData == null || Template.ImageData.Length == 0) return null;
                    try
                    {
                        // The using declaration disposes the stream at the end of the try block,
                        // after EndInit with OnLoad has decoded it.
                        using var ms = new MemoryStream(Template.ImageData);
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                        bi.Freeze();
                        return bi;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public SymbolTemplateRow(SymbolTemplate t) { Template = t; }
        }
    }
}
