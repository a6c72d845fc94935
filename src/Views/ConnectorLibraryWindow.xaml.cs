/*
 * Shows a dialog for picking a connector from the library service's list. The list can be narrowed
 * with a search box, dropdowns, an exact-pin box, an image toggle and pin-range chips, and a
 * preview shows the selected item's images, specs and pins. Every input funnels into ApplyFilters,
 * which rebuilds a LINQ query over the sorted master list and rebinds the results; typing in the
 * search box goes through a short debounce first. The _isUpdating flag suppresses filtering while
 * code sets several controls at once. Search, manufacturer, type, gender and pin-chip choices are
 * copied into static fields on accept or cancel and restored when the next window opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class ConnectorLibraryWindow : Window
    {
        private readonly ConnectorLibraryService _library;
        private DispatcherTimer _searchDebounce;
        /// <summary>
        /// Master list, sorted once by part number in the constructor; every filter pass starts
        /// from it and the count label compares against its size.
        /// </summary>
        private List<Connector> _allConnectors;
        /// <summary>
        /// Also set by ApplyFilters itself and by the populate and restore steps; while it is true
        /// ApplyFilters returns at once, so every setter resets it in a finally block.
        /// </summary>
        private bool _isUpdating; // prevents recursive filter calls during ClearAll

        /// <summary>
        /// Null until Accept runs with a connector selected; callers read it after the dialog
        /// returns true.
        /// </summary>
        public Connector SelectedConnector { get; private set; }

        /// <summary>
        /// Holds one of the PinFilterOptions labels; "All" turns the pin-range filter off.
        /// </summary>
        private string _currentPinFilter = "All";

        // Remembered filter state (static — persists for the app session)
        private static string _lastManufacturer = "All";
        private static string _lastType = "All";
        private static string _lastGender = "All";
        private static string _lastSearch = "";
        /// <summary>
        /// Only these five are remembered; rows, pitch, termination, material, sealed, sort,
        /// exact-pin and image filters reopen at their defaults.
        /// </summary>
        private static string _lastPinFilter = "All";

        public ConnectorLibraryWindow(ConnectorLibraryService library)
        {
            // Handlers fired while the XAML loads find _allConnectors still null, so ApplyFilters
            // returns early for them.
            InitializeComponent();
            _library = library;
            _allConnectors = library.Connectors.OrderBy(c => c.PartNumber).ToList();

            // Order matters: the dropdowns must hold their items before RestoreLastFilters checks
            // Items.Contains, the chips must exist before their visuals are painted, and
            // ApplyFilters runs last because the restore step holds _isUpdating and blocks
            // filtering.
            PopulateFilterDropdowns();
            BuildPinFilterButtons();
            RestoreLastFilters();
            ApplyFilters();

            // Focus waits for Loaded so the search box is in the visual tree when it asks for
            // keyboard focus.
            Loaded += (s, e) => SearchBox.Focus();
        }

        #region Filter management

        // Restore filter state from last session
        private void RestoreLastFilters()
        {
            // With the flag raised, any ApplyFilters call caused by setting the box or dropdowns
            // returns at once; the constructor filters once afterwards.
            _isUpdating = true;
            try
            {
                // An empty stored search leaves the box untouched.
                if (!string.IsNullOrEmpty(_lastSearch))
                    SearchBox.Text = _lastSearch;

                // Select stored values if they exist in the dropdown
                if (_lastManufacturer != "All" && FilterManufacturer.Items.Contains(_lastManufacturer))
                    FilterManufacturer.SelectedItem = _lastManufacturer;
                // A stored value no longer among the items keeps the "All" entry that
                // PopulateFilterDropdowns selected.
                if (_lastType != "All" && FilterType.Items.Contains(_lastType))
                    FilterType.SelectedItem = _lastType;
                if (_lastGender != "All" && FilterGender.Items.Contains(_lastGender))
                    FilterGender.SelectedItem = _lastGender;

                // The stored range needs no check, since it only ever comes from
                // _currentPinFilter, which holds "All" or a chip's Tag.
                _currentPinFilter = _lastPinFilter;
                UpdatePinFilterVisuals();
            }
            finally
            {
                _isUpdating = false;
            }
        }

        // Save current filter state for next session
        private void SaveCurrentFilters()
        {
            // Missing controls or selections fall back to "All" or empty; the search is trimmed,
            // so whitespace-only text is stored as empty and is not restored.
            _lastManufacturer = FilterManufacturer?.SelectedItem as string ?? "All";
            _lastType = FilterType?.SelectedItem as string ?? "All";
            _lastGender = FilterGender?.SelectedItem as string ?? "All";
            _lastSearch = SearchBox?.Text?.Trim() ?? "";
            _lastPinFilter = _currentPinFilter;
        }

        #endregion

        #region Dropdowns

        /// <summary>
        /// Each dropdown lists the distinct non-empty values found in the connectors, sorted, with
        /// "All" at index 0, which every filter treats as no restriction.
        /// </summary>
        private void PopulateFilterDropdowns()
        {
            _isUpdating = true;
            try
            {
                FilterManufacturer.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Manufacturer).Where(m => !string.IsNullOrEmpty(m)).Distinct().OrderBy(m => m));
                FilterManufacturer.SelectedIndex = 0;

                FilterType.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Type).Where(t => !string.IsNullOrEmpty(t)).Distinct().OrderBy(t => t));
                FilterType.SelectedIndex = 0;

                FilterGender.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Gender).Where(g => !string.IsNullOrEmpty(g)).Distinct().OrderBy(g => g));
                FilterGender.SelectedIndex = 0;

                // Rows and pitch are numeric, so zero and negative values are dropped and the rest
                // turned into strings that ApplyFilters parses back.
                FilterRows.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Rows).Where(r => r > 0).Distinct().OrderBy(r => r)
                    .Select(r => r.ToString()));
                FilterRows.SelectedIndex = 0;

                // Pitch is shown with at most two decimals and a unit, e.g. 2.54 becomes "2.54mm"
                // and 2.0 becomes "2mm"; the current culture picks the decimal separator, and
                // ApplyFilters parses with the same culture.
                FilterPitch.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Pitch).Where(p => p > 0).Distinct().OrderBy(p => p)
                    .Select(p => $"{p:0.##}mm"));
                FilterPitch.SelectedIndex = 0;

                FilterTermination.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Termination).Where(t => !string.IsNullOrEmpty(t)).Distinct().OrderBy(t => t));
                FilterTermination.SelectedIndex = 0;

                FilterMaterial.ItemsSource = WithAll(_allConnectors
                    .Select(c => c.Material).Where(m => !string.IsNullOrEmpty(m)).Distinct().OrderBy(m => m));
                FilterMaterial.SelectedIndex = 0;

                // Sealed is a yes/no property, so its choices are fixed rather than gathered from
                // the data.
                FilterSealed.ItemsSource = new[] { "All", "Yes", "No" };
                FilterSealed.SelectedIndex = 0;

                // These strings are matched literally by the sort switch in ApplyFilters, so any
                // change must be made in both places; index 0 is the ascending part-number
                // default.
                FilterSort.ItemsSource = new[] {
                    "Part Number (A→Z)", "Part Number (Z→A)", "Manufacturer (A→Z)",
                    "Pin count (low→high)", "Pin count (high→low)" };
                FilterSort.SelectedIndex = 0;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Materialises the values into a new list and inserts "All" in front.
        /// </summary>
        private static List<string> WithAll(IEnumerable<string> items)
        {
            var l = items.ToList(); l.Insert(0, "All"); return l;
        }

        #endregion

        #region Pin Filter

        /// <summary>
        /// ApplyFilters parses these labels as either a "low-high" pair or an open "low+" range, so
        /// any new option must keep that shape.
        /// </summary>
        private static readonly string[] PinFilterOptions = { "All", "1-4", "5-12", "13-24", "25-50", "50+" };

        private void BuildPinFilterButtons()
        {
            // One chip per range; the Tag holds the option that PinFilter_Click makes current.
            foreach (var option in PinFilterOptions)
            {
                var chip = new Border
                {
                    Tag = option,
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock { Text = option, FontSize = 11, Foreground = (Brush)FindResource("TextPrimary") }
                };
                chip.MouseLeftButtonDown += PinFilter_Click;
                PinFilterPanel.Children.Add(chip);
            }
            // Paints the initial state so the current chip is highlighted before any click.
            UpdatePinFilterVisuals();
        }

        private void PinFilter_Click(object sender, MouseButtonEventArgs e)
        {
            // Ignores senders that are not a Border with a string Tag; clicking the current chip
            // just re-applies the same filter.
            if (sender is not Border { Tag: string option }) return;
            _currentPinFilter = option;
            UpdatePinFilterVisuals();
            ApplyFilters();
        }

        private void UpdatePinFilterVisuals()
        {
            // Only recolours the chips; the current one is filled with the accent.
            foreach (var chip in PinFilterPanel.Children.OfType<Border>())
            {
                bool active = (string)chip.Tag == _currentPinFilter;
                chip.Background = active ? (Brush)FindResource("AccentLightBrush") : Brushes.Transparent;
                // The border colour switches between the accent and the normal control border
                // resources.
                chip.BorderBrush = (Brush)FindResource(active ? "AccentBrush" : "ControlBorderBrush");
            }
        }

        #endregion

        #region Search & Filter Events

        /// <summary>
        /// Placeholder and clear-button visibility follow the raw text at once, while the filtering
        /// itself is delayed.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool hasText = !string.IsNullOrEmpty(SearchBox.Text);
            SearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            SearchClear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            DebouncedApplyFilters();
        }

        /// <summary>
        /// Each call restarts one lazily created 220 ms timer, so filtering runs once after typing
        /// pauses. For example, keys typed 100 ms apart keep resetting it, and ApplyFilters runs
        /// 220 ms after the last key.
        /// </summary>
        private void DebouncedApplyFilters()
        {
            if (_searchDebounce == null)
            {
                _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                _searchDebounce.Tick += (s, e) =>
                {
                    // Stopping inside the tick makes the timer one-shot; left running, it would
                    // refilter every 220 ms.
                    _searchDebounce.Stop();
                    ApplyFilters();
                };
            }
            // Stop followed by Start resets the countdown even when the timer is already running.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void SearchClear_Click(object sender, MouseButtonEventArgs e)
        {
            // Clearing the text raises the box's TextChanged event; no filtering is done directly
            // here.
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        /// <summary>
        /// These handlers filter immediately, with no debounce.
        /// </summary>
        private void ExactPinBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();
        private void HasImageToggle_Changed(object sender, RoutedEventArgs e) => ApplyFilters();
        private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilters();

        private void ClearAllFilters_Click(object sender, MouseButtonEventArgs e)
        {
            // Each reset below would otherwise start its own filter pass; with the flag set those
            // calls return early, and one ApplyFilters call at the end does the work.
            _isUpdating = true;
            try
            {
                SearchBox.Text = "";
                FilterManufacturer.SelectedIndex = 0;
                FilterType.SelectedIndex = 0;
                FilterGender.SelectedIndex = 0;
                FilterRows.SelectedIndex = 0;
                FilterPitch.SelectedIndex = 0;
                FilterTermination.SelectedIndex = 0;
                FilterMaterial.SelectedIndex = 0;
                FilterSealed.SelectedIndex = 0;
                FilterSort.SelectedIndex = 0;
                ExactPinBox.Text = "";
                HasImageToggle.IsChecked = false;
                // The pin chip state is a field rather than a control, so its visuals are
                // repainted by hand.
                _currentPinFilter = "All";
                UpdatePinFilterVisuals();
            }
            finally
            {
                _isUpdating = false;
            }
            // Runs after the finally has cleared the flag; inside the try block it would return
            // early.
            ApplyFilters();
        }

        /// <summary>
        /// Chains one Where clause per active control onto the master list, so all conditions
        /// combine with AND; a control left at "All" or empty adds nothing, and the query runs once
        /// at ToList.
        /// </summary>
        private void ApplyFilters()
        {
            // Returns early before the constructor has set the list, while the result list control
            // is null, or while a batch update or another pass is running.
            if (_allConnectors == null || ConnectorList == null || _isUpdating) return;
            // Set for the whole pass so any ApplyFilters call raised from inside it returns at
            // once.
            _isUpdating = true;
            try
            {
                var search = SearchBox?.Text?.Trim() ?? "";
                var mfgFilter = FilterManufacturer?.SelectedItem as string ?? "All";
                var typeFilter = FilterType?.SelectedItem as string ?? "All";
                var genderFilter = FilterGender?.SelectedItem as string ?? "All";

                IEnumerable<Connector> query = _allConnectors;

                // Search: part number, manufacturer, description, type, tags, or exact pin count
                if (!string.IsNullOrEmpty(search))
                {
                    // A numeric search also matches the position count exactly: "24" finds any
                    // text field containing 24 and any connector with 24 positions.
                    bool isExactPinSearch = int.TryParse(search, out int exactPinCount);
                    // Text fields match case-insensitively as substrings; a null Type or Tags
                    // counts as no match.
                    query = query.Where(c =>
                        c.PartNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        c.Manufacturer.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        c.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        (c.Type?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (c.Tags?.Any(t => t.Contains(search, StringComparison.OrdinalIgnoreCase)) ?? false) ||
                        (isExactPinSearch && c.PositionCount == exactPinCount));
                }

                // The manufacturer, type and gender filters compare exactly, including case.
                if (mfgFilter != "All")
                    query = query.Where(c => c.Manufacturer == mfgFilter);

                if (typeFilter != "All")
                    query = query.Where(c => c.Type == typeFilter);

                if (genderFilter != "All")
                    query = query.Where(c => c.Gender == genderFilter);

                string rowsStr = FilterRows?.SelectedItem as string ?? "All";
                // TryParse reads back the number that PopulateFilterDropdowns turned into text.
                if (rowsStr != "All" && int.TryParse(rowsStr, out int rowsWanted))
                    query = query.Where(c => c.Rows == rowsWanted);

                string pitchStr = FilterPitch?.SelectedItem as string ?? "All";
                if (pitchStr != "All")
                {
                    // The "mm" suffix is stripped and the number is parsed in the culture that
                    // formatted it; the 0.001 tolerance absorbs floating-point error, so "2.54mm"
                    // keeps connectors whose pitch is 2.54.
                    if (double.TryParse(pitchStr.Replace("mm", "").Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.CurrentCulture, out double pitchWanted))
                        query = query.Where(c => Math.Abs(c.Pitch - pitchWanted) < 0.001);
                }

                var termFilter = FilterTermination?.SelectedItem as string ?? "All";
                // Termination and material compare ignoring case, unlike the other dropdowns.
                if (termFilter != "All")
                    query = query.Where(c => string.Equals(c.Termination, termFilter, StringComparison.OrdinalIgnoreCase));

                var matFilter = FilterMaterial?.SelectedItem as string ?? "All";
                if (matFilter != "All")
                    query = query.Where(c => string.Equals(c.Material, matFilter, StringComparison.OrdinalIgnoreCase));

                var sealedFilter = FilterSealed?.SelectedItem as string ?? "All";
                // Choosing "All" for sealed adds no condition.
                if (sealedFilter == "Yes") query = query.Where(c => c.IsSealed);
                else if (sealedFilter == "No") query = query.Where(c => !c.IsSealed);

                string exactPinsText = ExactPinBox?.Text?.Trim() ?? "";
                // Only a positive whole number applies; empty, zero or non-numeric text leaves
                // this filter off. It combines with the chips, so an exact count outside the
                // chosen range yields nothing.
                if (int.TryParse(exactPinsText, out int exactPins) && exactPins > 0)
                    query = query.Where(c => c.PositionCount == exactPins);

                // IsChecked is a nullable bool, so only true filters.
                if (HasImageToggle?.IsChecked == true)
                    query = query.Where(c => c.HasAnyImage);

                // Pin range chips: "5-12" keeps 5 to 12 positions, "50+" keeps 50 and more.
                if (_currentPinFilter != "All")
                {
                    // TrimEnd removes the plus, so "50+" splits into one part and the upper bound
                    // becomes int.MaxValue; int.Parse only ever sees the numeric parts of
                    // PinFilterOptions labels.
                    var bounds = _currentPinFilter.TrimEnd('+').Split('-');
                    int minPins = int.Parse(bounds[0]);
                    int maxPins = bounds.Length > 1 ? int.Parse(bounds[1]) : int.MaxValue;
                    query = query.Where(c => c.PositionCount >= minPins && c.PositionCount <= maxPins);
                }

                // Sort
                var sortMode = FilterSort?.SelectedItem as string ?? "";
                // Every sort except plain part number breaks ties by part number, and empty or
                // unknown sort text falls to the ascending part-number default. Each arm is
                // already an IOrderedEnumerable, so the as cast yields the query itself.
                IOrderedEnumerable<Connector> sorted = sortMode switch
                {
                    "Part Number (Z→A)" => query.OrderByDescending(c => c.PartNumber),
                    "Manufacturer (A→Z)" => query.OrderBy(c => c.Manufacturer).ThenBy(c => c.PartNumber),
                    "Pin count (low→high)" => query.OrderBy(c => c.PositionCount).ThenBy(c => c.PartNumber),
                    "Pin count (high→low)" => query.OrderByDescending(c => c.PositionCount).ThenBy(c => c.PartNumber),
                    _ => query.OrderBy(c => c.PartNumber),
                } as IOrderedEnumerable<Connector>;

                // Materialising once lets the bound list and the count come from the same
                // evaluation.
                var results = sorted.ToList();
                ConnectorList.ItemsSource = results;
                UpdateCount(results.Count);
                UpdateActiveFilterLabel();
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Shows the plain total when nothing is filtered out, otherwise "visible of total"; N0
        /// adds group separators, e.g. 56 of 1234 prints as "56 of 1,234" in an English culture.
        /// </summary>
        private void UpdateCount(int visibleCount)
        {
            CountLabel.Text = visibleCount == _allConnectors.Count
                ? $"{_allConnectors.Count:N0} connectors"
                : $"{visibleCount:N0} of {_allConnectors.Count:N0}";
        }

        /// <summary>
        /// Counts each active input for the clear link, without the sort choice; one gives "Clear 1
        /// filter" and three give "Clear 3 filters".
        /// </summary>
        private void UpdateActiveFilterLabel()
        {
            int count = 0;
            if (!string.IsNullOrEmpty(SearchBox?.Text)) count++;
            if ((FilterManufacturer?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterType?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterGender?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterRows?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterPitch?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterTermination?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterMaterial?.SelectedItem as string ?? "All") != "All") count++;
            if ((FilterSealed?.SelectedItem as string ?? "All") != "All") count++;
            if (!string.IsNullOrEmpty(ExactPinBox?.Text)) count++;
            if (HasImageToggle?.IsChecked == true) count++;
            if (_currentPinFilter != "All") count++;

            if (count > 0)
            {
                ActiveFilterLabel.Text = $"Clear {count} filter" + (count > 1 ? "s" : "");
                ActiveFilterLabel.Visibility = Visibility.Visible;
            }
            else
            {
                // With nothing active, the link is hidden rather than left empty.
                ActiveFilterLabel.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Preview

        /// <summary>
        /// Anything that is not a Connector, including no selection, shows the placeholder instead
        /// of the preview.
        /// </summary>
        private void ConnectorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ConnectorList.SelectedItem is Connector c)
                ShowPreview(c);
            else
            {
                PreviewContent.Visibility = Visibility.Collapsed;
                PreviewPlaceholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills the preview from the connector in three sections (images, specs grid, then pins),
        /// and the images and pins sections hide themselves when empty.
        /// </summary>
        private void ShowPreview(Connector c)
        {
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            PreviewContent.Visibility = Visibility.Visible;
            PreviewPartNumber.Text = c.PartNumber;
            PreviewDescription.Text = $"{c.Manufacturer} — {c.Description}";

            // Images
            PreviewImagesPanel.Children.Clear();
            // Byte arrays already displayed, so two views sharing an image, whether by reference
            // or by identical bytes, appear only once.
            var shown = new List<byte[]>();
            void AddImage(string caption, byte[] data)
            {
                // A view with missing or empty data is skipped.
                if (data == null || data.Length == 0) return;
                if (shown.Any(s => s == data || s.AsSpan().SequenceEqual(data))) return;
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new System.IO.MemoryStream(data))
                    {
                        bmp.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the MemoryStream can
                        // be disposed right after; Freeze makes the bitmap read-only.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    var panelImg = new StackPanel { Margin = new Thickness(6) };
                    panelImg.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = bmp,
                        MaxHeight = 150,
                        MaxWidth = 200,
                        Stretch = System.Windows.Media.Stretch.Uniform
                    });
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(panelImg.Children[0], System.Windows.Media.BitmapScalingMode.HighQuality);
                    panelImg.Children.Add(new TextBlock
                    {
                        Text = caption.ToUpperInvariant(),
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 0),
                        Foreground = (Brush)FindResource("TextSecondary")
                    });
                    PreviewImagesPanel.Children.Add(panelImg);
                    // Recorded only after success; any exception while decoding or building the
                    // panel is swallowed by the empty catch, and that view is left out.
                    shown.Add(data);
                }
                catch { }
            }
            var available = c.GetAvailableImageViews();
            // Each available view is captioned with its display name, with " (main)" added for the
            // connector's default view.
            foreach (var vt in available) AddImage(Connector.ViewDisplayName(vt) + (vt == c.GetDefaultViewType() ? " (main)" : ""), c.GetViewImageData(vt));
            // The images border is visible only if at least one image was added.
            PreviewImageBorder.Visibility = PreviewImagesPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Specs grid
            BuildSpecsGrid(c);

            // Pins
            if (c.PinConfiguration != null && c.PinConfiguration.Count > 0)
            {
                // The pins section is shown only when the pin list has entries, and is bound
                // directly to that list.
                PreviewPinsHeader.Visibility = Visibility.Visible;
                PreviewPinsBorder.Visibility = Visibility.Visible;
                PreviewPinsList.ItemsSource = c.PinConfiguration;
            }
            else
            {
                PreviewPinsHeader.Visibility = Visibility.Collapsed;
                PreviewPinsBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds a label/value grid from scratch: Manufacturer and Positions always appear, and
        /// every other spec only when it is set, non-empty or positive.
        /// </summary>
        private void BuildSpecsGrid(Connector c)
        {
            SpecsGrid.Children.Clear();
            SpecsGrid.RowDefinitions.Clear();

            var specs = new List<(string, string)>();
            specs.Add(("Manufacturer", c.Manufacturer));
            specs.Add(("Positions", c.Positions));

            if (!string.IsNullOrEmpty(c.Type)) specs.Add(("Type", c.Type));
            if (!string.IsNullOrEmpty(c.Gender)) specs.Add(("Gender", c.Gender));
            if (c.Rows > 0) specs.Add(("Rows", c.Rows.ToString()));
            // Pitch here uses default number formatting, unlike the dropdown text.
            if (c.Pitch > 0) specs.Add(("Pitch", $"{c.Pitch}mm"));
            if (c.IsSealed) specs.Add(("Sealed", "Yes"));
            if (!string.IsNullOrEmpty(c.Color)) specs.Add(("Color", c.Color));
            if (!string.IsNullOrEmpty(c.Material)) specs.Add(("Material", c.Material));
            if (!string.IsNullOrEmpty(c.MountingType)) specs.Add(("Mounting", c.MountingType));
            if (!string.IsNullOrEmpty(c.Termination)) specs.Add(("Termination", c.Termination));
            if (!string.IsNullOrEmpty(c.Orientation)) specs.Add(("Orientation", c.Orientation));
            // Nullable ratings print their value with a unit suffix, e.g. 250 becomes "250V".
            if (c.VoltageRating.HasValue) specs.Add(("Voltage", $"{c.VoltageRating}V"));
            if (c.CurrentRating.HasValue) specs.Add(("Current", $"{c.CurrentRating}A"));

            for (int i = 0; i < specs.Count; i++)
            {
                // One auto-height row per spec: row i holds the label in column 0 and the wrapping
                // value in column 1.
                SpecsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock
                {
                    Text = specs[i].Item1,
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextSecondary"),
                    Margin = new Thickness(0, 3, 14, 3)
                };
                Grid.SetRow(lbl, i); Grid.SetColumn(lbl, 0);
                SpecsGrid.Children.Add(lbl);

                var val = new TextBlock
                {
                    Text = specs[i].Item2,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("TextPrimary"),
                    Margin = new Thickness(0, 3, 0, 3),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetRow(val, i); Grid.SetColumn(val, 1);
                SpecsGrid.Children.Add(val);
            }
        }

        #endregion

        /// <summary>
        /// Double-click and the Place button share Accept, so both need a selected connector.
        /// </summary>
        private void ConnectorList_DoubleClick(object sender, MouseButtonEventArgs e) => Accept();
        private void Place_Click(object sender, RoutedEventArgs e) => Accept();
        /// <summary>
        /// Cancel also saves the filters, so the next window reopens with them, then sets
        /// DialogResult to false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { SaveCurrentFilters(); DialogResult = false; }

        /// <summary>
        /// Does nothing without a selected connector. Otherwise it saves the filters, exposes the
        /// choice and sets DialogResult to true, which closes a window opened with ShowDialog.
        /// </summary>
        private void Accept()
        {
            if (ConnectorList.SelectedItem is Connector c)
            {
                SaveCurrentFilters();
                SelectedConnector = c;
                DialogResult = true;
            }
        }
    }
}
