/*
 * Shows a connector catalog as selectable cards, filtered by a sidebar of categories, and reports
 * selection and card actions to its host through events. SetConnectors builds the categories (all,
 * sealed, unsealed, and one per distinct trimmed type) and keeps the chosen one. ApplyCategory
 * then filters into _categoryConnectors and resolves the selection, and ShowCards rebuilds the
 * card items with duplicate badges. The _updating flag is raised around programmatic list changes
 * so the selection handlers ignore them. SetPlacementTargets reads SelectedConnector, so the
 * inspector matches the selection only when it is called after the selection changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class EquipmentBayView : UserControl
{
    /// <summary>
    /// Full list from the last SetConnectors call; category filtering reads it but never changes
    /// it.
    /// </summary>
    private IReadOnlyList<Connector> _connectors = [];
    /// <summary>
    /// Subset of _connectors matching _category, rebuilt by ApplyCategory; the cards are built from
    /// this list.
    /// </summary>
    private List<Connector> _categoryConnectors = [];
    /// <summary>
    /// Set while this code changes the Categories or Cards selection itself, so
    /// Category_SelectionChanged and Card_SelectionChanged return early instead of treating the
    /// change as a user pick.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Category key: "all", "sealed", "unsealed", or "type:" followed by a trimmed type name.
    /// </summary>
    private string _category = "all";

    public event EventHandler? SelectionChanged;
    public event EventHandler? ConnectorActivated;
    public event EventHandler? DeleteRequested;
    public event EventHandler? DuplicateRequested;
    public event EventHandler<SheetType>? PlacementRequested;
    /// <summary>
    /// Follows Cards.SelectedItem; with several cards selected this is only the one the list box
    /// reports, while SelectedConnectors holds them all.
    /// </summary>
    public Connector? SelectedConnector { get; private set; }
    public IReadOnlyList<Connector> SelectedConnectors =>
        Cards.SelectedItems.Cast<Card>().Select(c => c.Connector).ToList();

    /// <summary>
    /// Selects each card whose connector id is in ids; ids outside the current category are
    /// skipped. The flag suppresses a SelectionChanged per added card, and the event is raised once
    /// at the end.
    /// </summary>
    public void SelectConnectors(IEnumerable<Guid> ids)
    {
        var wanted = ids.ToHashSet();
        _updating = true;
        Cards.SelectedItems.Clear();
        foreach (var card in Cards.Items.OfType<Card>())
            if (wanted.Contains(card.Connector.Id)) Cards.SelectedItems.Add(card);
        _updating = false;
        SelectedConnector = (Cards.SelectedItem as Card)?.Connector;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public object? InspectorContent { get => InspectorHost.Content; set => InspectorHost.Content = value; }
    public object? FilterContent { get => FilterHost.Content; set => FilterHost.Content = value; }
    /// <summary>Un-filtered list of the category the user is looking at — for
    /// scoping a duplicate scan to exactly what's on screen.</summary>
    public IReadOnlyList<Connector> DisplayedConnectors => _categoryConnectors;

    /// <summary>
    /// Connector id → total entries sharing its catalog identity.
    /// Cards whose count exceeds 1 show an "N ENTRIES" badge.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> DuplicateCounts { get; set; } =
        new Dictionary<Guid, int>();

    public EquipmentBayView()
    {
        InitializeComponent();
        ApplyInspectorTheme();
        // The handler is removed before it is added, so a repeated Loaded never subscribes twice.
        // Unloaded removes it so the singleton's event stops referencing a detached view.
        Loaded += (_, _) =>
        {
            ThemeService.Instance.ThemeChanged -= OnThemeChanged;
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
            ApplyInspectorTheme();
        };
        Unloaded += (_, _) => ThemeService.Instance.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object? sender, AppTheme theme)
    {
        ApplyInspectorTheme();
    }

    private void ApplyInspectorTheme()
    {
        // With the merged dictionaries cleared, InspectorPanel resolves its resources from its own
        // dictionary and its ancestors.
        InspectorPanel.Resources.MergedDictionaries.Clear();
    }

    /// <summary>
    /// Moves the category sidebar between its own column in BayLayout (host null) and an outside
    /// ContentControl. It returns early when the sidebar is already there, and otherwise detaches
    /// it from its current parent first, because a WPF element can have only one logical parent.
    /// </summary>
    public void SetCategoryHost(ContentControl? host)
    {
        if (host != null && Equals(CategoriesSidebar.Parent, host)) return;
        if (host == null && Equals(CategoriesSidebar.Parent, BayLayout)) return;
        if (CategoriesSidebar.Parent is Panel parentPanel)
            parentPanel.Children.Remove(CategoriesSidebar);
        else if (CategoriesSidebar.Parent is ContentControl parentControl)
            parentControl.Content = null;

        if (host == null)
            BayLayout.Children.Add(CategoriesSidebar);
        else
            host.Content = CategoriesSidebar;

        // Inline, the column is 184 wide with a right divider; when hosted, the column collapses
        // to 0 and the divider moves to the top.
        CategoryColumn.Width = new GridLength(host == null ? 184 : 0);
        CategoriesSidebar.BorderThickness = host == null
            ? new Thickness(0, 0, 1, 0)
            : new Thickness(0, 1, 0, 0);
        CategoriesSidebar.Padding = host == null
            ? new Thickness(12, 18, 12, 18)
            : new Thickness(0, 20, 0, 0);
    }

    /// <summary>
    /// Each Place button needs both a selected connector and a sheet of its kind.
    /// </summary>
    public void SetPlacementTargets(FormboardSheet? formboard, FormboardSheet? schematic)
    {
        InspectorHeading.Text = SelectedConnector == null
            ? "CONNECTOR DETAILS"
            : "CONNECTOR / " + SelectedConnector.PartNumber;
        InspectorHeading.ToolTip = InspectorHeading.Text;
        PlaceFormboard.IsEnabled = SelectedConnector != null && formboard != null;
        PlaceSchematic.IsEnabled = SelectedConnector != null && schematic != null;
        PlaceFormboard.ToolTip = formboard != null
            ? "Place on " + formboard.Name
            : "Create a formboard sheet to enable placement.";
        PlaceSchematic.ToolTip = schematic != null
            ? "Place on " + schematic.Name
            : "Create a schematic sheet to enable placement.";
        // Example: a connector is selected, the formboard is null and a schematic exists, so Place
        // Formboard is disabled and the hint reads "Choose a workspace…".
        PlacementHint.Text = SelectedConnector == null
            ? "Select a connector to place."
            : formboard == null && schematic == null
                ? "Open or create a project sheet to place this connector."
                : "Choose a workspace, then click on the sheet to place.";
    }

    private void PlaceFormboard_Click(object sender, RoutedEventArgs e) =>
        RequestPlacement(SheetType.Formboard);

    private void PlaceSchematic_Click(object sender, RoutedEventArgs e) =>
        RequestPlacement(SheetType.Schematic);

    /// <summary>
    /// Button states are checked again, so a disabled target raises nothing; any type other than
    /// Formboard is checked against the schematic button.
    /// </summary>
    private void RequestPlacement(SheetType type)
    {
        if (SelectedConnector == null) return;
        if (type == SheetType.Formboard && !PlaceFormboard.IsEnabled) return;
        if (type != SheetType.Formboard && !PlaceSchematic.IsEnabled) return;
        PlacementRequested?.Invoke(this, type);
    }

    /// <summary>
    /// Sealed and unsealed split the "all" count. Types are grouped case-insensitively after
    /// trimming, and the key is taken from the group's first member; blank types count only in the
    /// first three categories. Example: "Plug", "plug " and "Receptacle" give "type:Plug" (2) and
    /// "type:Receptacle" (1).
    /// </summary>
    public void SetConnectors(IReadOnlyList<Connector> connectors, Connector? selected)
    {
        _connectors = connectors;
        _updating = true;
        var categories = new List<Category>
        {
            new("all", "All connectors", connectors.Count),
            new("sealed", "Sealed", connectors.Count(c => c.IsSealed)),
            new("unsealed", "Unsealed", connectors.Count(c => !c.IsSealed)),
        };
        categories.AddRange(connectors
            .Where(c => !string.IsNullOrWhiteSpace(c.Type))
            .GroupBy(c => c.Type.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key)
            .Select(g => new Category("type:" + g.Key, g.Key, g.Count())));
        // Keep the chosen category across refreshes; fall back to
        // "All connectors" only when it no longer exists in the new list.
        var chosenCategory = categories.FirstOrDefault(c => c.Key == _category) ?? categories[0];
        Categories.ItemsSource = categories;
        // Setting SelectedItem raises Category_SelectionChanged while _updating is set, so it is
        // ignored; ApplyCategory runs once below and keeps the given selection.
        Categories.SelectedItem = chosenCategory;
        _category = chosenCategory.Key;
        _updating = false;
        ApplyCategory(selected);
    }

    private void ApplyCategory(Connector? selected = null)
    {
        // The type branch drops the five-character "type:" prefix built in SetConnectors; null
        // types never match.
        _categoryConnectors = _connectors.Where(c => _category switch
        {
            "all" => true,
            "sealed" => c.IsSealed,
            "unsealed" => !c.IsSealed,
            _ => string.Equals(c.Type?.Trim(), _category[5..], StringComparison.OrdinalIgnoreCase),
        }).ToList();
        // The selection survives only if its id is in the filtered list, and SelectionChanged
        // fires either way.
        var match = selected == null ? -1 : _categoryConnectors.FindIndex(c => c.Id == selected.Id);
        SelectedConnector = match >= 0 ? _categoryConnectors[match] : null;
        ShowCards();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Connectors missing from DuplicateCounts get 0 and no badge. A new DuplicateCounts takes
    /// effect only on the next rebuild here.
    /// </summary>
    private void ShowCards()
    {
        _updating = true;
        var cards = _categoryConnectors.Select(c => new Card(
            c, DuplicateCounts.TryGetValue(c.Id, out var d) ? d : 0)).ToList();
        Cards.ItemsSource = cards;
        // With no SelectedConnector nothing matches, so no card is selected.
        Cards.SelectedItem = cards.FirstOrDefault(c => c.Connector.Id == SelectedConnector?.Id);
        _updating = false;
        var count = _categoryConnectors.Count;
        CountLabel.Text = $"{count} connectors";
        EmptyMessage.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Scrolls to the selected card, or else to the first card.
        if (cards.Count > 0) Cards.ScrollIntoView(Cards.SelectedItem ?? cards[0]);
    }

    /// <summary>
    /// A category picked by the user clears the connector selection, because ApplyCategory gets no
    /// connector to keep.
    /// </summary>
    private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || Categories.SelectedItem is not Category category) return;
        _category = category.Key;
        ApplyCategory();
    }

    private void Card_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        SelectedConnector = (Cards.SelectedItem as Card)?.Connector;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Right-clicking an unselected card makes it the only selection before the menu opens, while
    /// right-clicking a selected card keeps the multi-selection. The clear runs under _updating to
    /// skip an empty intermediate selection; the SelectedItem assignment then raises
    /// Card_SelectionChanged normally.
    /// </summary>
    private void Cards_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(Cards, e.OriginalSource as DependencyObject) is not ListBoxItem lbi
            || lbi.DataContext is not Card card) return;
        if (lbi.IsSelected)
        {
            e.Handled = true;   // keep the multi-selection, focus it
            Cards.Focus();
            return;
        }
        _updating = true;
        Cards.SelectedItems.Clear();
        _updating = false;
        Cards.SelectedItem = card;
        Cards.Focus();
        // Marking the event handled stops the list box's own mouse selection from running.
        e.Handled = true;
    }

    /// <summary>Labels the context menu for the selection size: Edit and Delete
    /// act on the whole selection, Duplicate stays single-only.</summary>
    private void Cards_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A right-click outside a card row cancels the menu.
        if (ItemsControl.ContainerFromElement(Cards, e.OriginalSource as DependencyObject) is not ListBoxItem lbi
            || lbi.ContextMenu is not { } menu) { e.Handled = true; return; }
        int n = Cards.SelectedItems.Count;
        foreach (var item in menu.Items.OfType<MenuItem>())
            switch (item.Name)
            {
                // Example: with three cards selected, the menu shows "Delete 3 Selected…" and
                // "Edit 3 Selected…" and Duplicate is disabled.
                case "CardDeleteItem": item.Header = n > 1 ? $"Delete {n} Selected…" : "Delete…"; break;
                case "CardEditItem": item.Header = n > 1 ? $"Edit {n} Selected…" : "Edit…"; break;
                case "CardDuplicateItem": item.IsEnabled = n == 1; break;
            }
    }

    /// <summary>
    /// Each menu handler only raises its event; the subscriber reads SelectedConnector or
    /// SelectedConnectors.
    /// </summary>
    private void CardEdit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnector != null) ConnectorActivated?.Invoke(this, EventArgs.Empty);
    }

    private void CardDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnector != null) DuplicateRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CardDelete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnector != null) DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Single-key connector delete. Only plain Delete — any modifier belongs
    /// to another shortcut.
    /// </summary>
    private void Cards_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Any held modifier lets the key pass through unhandled.
        if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None
            || SelectedConnector == null) return;
        e.Handled = true;
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Double-click opens the editor — but only on an actual card row. A list
    /// box's mouse hit-testing covers its empty area too, so a double-click
    /// below the last card or beside a narrow card is ignored.
    /// </summary>
    private void Cards_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement returns null for the empty area, so only a double-click on a row
        // activates the connector.
        if (SelectedConnector != null
            && ItemsControl.ContainerFromElement(Cards, e.OriginalSource as DependencyObject) is ListBoxItem)
            ConnectorActivated?.Invoke(this, EventArgs.Empty);
    }

    public sealed record Category(string Key, string Label, int Count);

    /// <summary>
    /// Items bound by the card list, each holding a connector, its duplicate badge text and a
    /// lazily decoded preview image.
    /// </summary>
    public sealed class Card
    {
        /// <summary>
        /// The weak reference lets the decoded bitmap be collected; the getter decodes it again
        /// when it is gone.
        /// </summary>
        private System.WeakReference<BitmapImage>? _image;
        /// <summary>
        /// Set once no view gives a decodable image, so later reads return null without trying
        /// again.
        /// </summary>
        private bool _missingImage;

        public Card(Connector connector, int duplicateCount = 0)
        {
            Connector = connector;
            DuplicateLabel = duplicateCount > 1 ? $"{duplicateCount} ENTRIES" : string.Empty;
        }

        public Connector Connector { get; }

        public ImageSource? Image
        {
            get
            {
                if (_image != null && _image.TryGetTarget(out var source))
                    return source;
                return _missingImage ? null : LoadImage();
            }
        }

        private ImageSource? LoadImage()
        {
            var connector = Connector;
            // Views are tried in order and the first that decodes wins; empty data and decode
            // errors move on to the next view.
            foreach (var data in connector.GetAvailableImageViews().Select(connector.GetViewImageData))
            {
                if (data == null || data.Length == 0) continue;
                try
                {
                    using var stream = new MemoryStream(data);
                    var source = new BitmapImage();
                    source.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                    // disposed when the using scope ends.
                    source.CacheOption = BitmapCacheOption.OnLoad;
                    source.DecodePixelWidth = 480;  // decode at reduced width for the card preview
                    source.StreamSource = stream;
                    source.EndInit();
                    // Freezing makes the bitmap read-only, so other threads can use it.
                    source.Freeze();
                    _image = new System.WeakReference<BitmapImage>(source);
                    return source;
                }
                catch
                {
                }
            }
            _missingImage = true;
            return null;
        }

        /// <summary>
        /// Uses the Type when the description is blank.
        /// </summary>
        public string Subtitle => string.IsNullOrWhiteSpace(Connector.Description) ? Connector.Type : Connector.Description;
        /// <summary>
        /// Uses PositionCount when it is positive, else the pin count: with 0 positions and 12
        /// pins, this gives "12 POS".
        /// </summary>
        public string PositionsLabel => (Connector.PositionCount > 0 ? Connector.PositionCount : Connector.Pins.Count) + " POS";
        /// <summary>"3 ENTRIES" when the catalog has several entries sharing
        /// this connector's identity, else empty.</summary>
        public string DuplicateLabel { get; }
    }
}
