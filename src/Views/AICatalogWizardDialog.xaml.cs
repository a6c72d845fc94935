/*
 * Drives a four-panel import wizard. The user picks a PDF, and ProcessPdfAsync extracts connector
 * records with the AI service or with offline pattern matching; if the AI call throws, it falls
 * back to pattern matching. Each record is then marked against the library's existing part numbers
 * and the review list is filled. _currentStep (0–3) is the one piece of state UpdateStep reads to
 * show a panel and set the buttons, so every transition assigns it first and then calls
 * UpdateStep. ImportSelected writes the chosen records to the library and keeps formatted lists
 * that PopulateCompleteStep shows; any failure or empty result returns the wizard to step 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// 4-step wizard for AI-powered connector catalog import.
    /// Step 1: Upload PDF (+ select extraction mode)
    /// Step 2: Processing (runs extraction)
    /// Step 3: Review & select/overwrite
    /// Step 4: Import complete
    /// </summary>
    public partial class AICatalogWizardDialog : Window
    {
        /// <summary>
        /// One extractor serves both modes; its AnthropicEndpoint is reassigned from settings
        /// before each AI run.
        /// </summary>
        private readonly AIConnectorExtractorService _extractor = new AIConnectorExtractorService();
        /// <summary>
        /// Bound to ConnectorList in the constructor. ObservableCollection reports only adds,
        /// removes and resets, so handlers that change item flags call Items.Refresh afterwards.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ExtractedConnector> _connectors = new();
        private string? _pdfPath;
        /// <summary>
        /// Index 0–3 maps to Upload, Processing, Review and Complete; the label shown to the user
        /// is index + 1.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Filled by ImportSelected and read by PopulateCompleteStep; the three lists are replaced,
        /// not appended, on each import.
        /// </summary>
        private List<string> _addedPartNumbers = new();
        private List<string> _overwrittenPartNumbers = new();
        private List<string> _skippedPartNumbers = new();

        public AICatalogWizardDialog()
        {
            // ItemsSource can only be set after InitializeComponent has created the named
            // controls.
            InitializeComponent();
            ConnectorList.ItemsSource = _connectors;
            // Starts at step 0 with no PDF chosen, so Next begins disabled.
            UpdateStep();
        }

        // Step visibility

        private void UpdateStep()
        {
            // Exactly one panel is visible for each index from 0 to 3.
            UploadStep.Visibility = _currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;
            ProcessingStep.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            ReviewStep.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            CompleteStep.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;
            // StepProgress gets the raw index, so the last step shows as value 3.
            StepProgress.Value = _currentStep;
            StepLabelText.Text = _currentStep switch
            {
                0 => "Step 1 of 4 — Choose PDF",
                1 => "Step 2 of 4 — Processing",
                2 => "Step 3 of 4 — Review",
                3 => "Step 4 of 4 — Done",
                _ => ""
            };

            // Back is offered only on the review step, matching Back_Click, which acts only when
            // _currentStep is 2.
            BackButton.Visibility = _currentStep == 0 || _currentStep == 1 || _currentStep == 3
                ? Visibility.Collapsed : Visibility.Visible;

            CancelButton.Content = _currentStep == 3 ? "Close" : "Cancel";

            switch (_currentStep)
            {
                case 0: // step 1 — need PDF selected
                    NextButton.Content = "Next";
                    // Re-evaluated on every return to step 0, so a path kept from an earlier
                    // failed run leaves Next enabled.
                    NextButton.IsEnabled = !string.IsNullOrEmpty(_pdfPath);
                    break;
                case 1:
                    // The processing step advances on its own when ProcessPdfAsync finishes, so
                    // Next stays disabled here.
                    NextButton.IsEnabled = false;
                    break;
                case 2: // step 3 — review
                    NextButton.Content = "Import Selected";
                    // Requires at least one checked item; the bulk-select handlers recompute this
                    // the same way.
                    NextButton.IsEnabled = _connectors.Any(c => c.IsSelected);
                    break;
                case 3: // step 4 — done, only Close
                    NextButton.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        // Step 1: Upload

        private void ChoosePdf_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                Title = "Choose connector catalog PDF"
            };
            // ShowDialog returns bool?, so comparing with true treats both false and null as no
            // choice and leaves any earlier path in place.
            if (dlg.ShowDialog() == true)
            {
                _pdfPath = dlg.FileName;
                PdfFileNameText.Text = System.IO.Path.GetFileName(_pdfPath);
                PdfChosenBadge.Visibility = Visibility.Visible;
                // Sets the button directly instead of calling UpdateStep, since at step 0 only
                // Next depends on the path.
                NextButton.IsEnabled = true;
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Modal; whatever is saved there is read from ApiKeyStore when ProcessPdfAsync next
            // runs, not cached by this window.
            var dlg = new AISettingsDialog { Owner = this };
            dlg.ShowDialog();
        }

        // Step 3: Review

        private void ConnectorList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = ConnectorList.SelectedItem as ExtractedConnector;
            // SelectedItem is null when nothing is selected, for example after
            // _connectors.Clear().
            if (selected == null)
            {
                DetailContent.Visibility = Visibility.Collapsed;
                DetailEmptyText.Visibility = Visibility.Visible;
                return;
            }

            DetailEmptyText.Visibility = Visibility.Collapsed;
            DetailContent.Visibility = Visibility.Visible;

            DetailPartNumber.Text = selected.PartNumber;
            // Empty fields get display fallbacks; the same cat value feeds both this header line
            // and the Type spec row.
            var mfr = string.IsNullOrEmpty(selected.Manufacturer) ? "Unknown manufacturer" : selected.Manufacturer;
            var cat = string.IsNullOrEmpty(selected.Type) ? "Connector" : selected.Type;
            DetailManufacturer.Text = mfr + " · " + cat;
            DetailDescription.Text = string.IsNullOrEmpty(selected.Description)
                ? "(no description extracted)" : selected.Description;

            if (selected.IsDuplicate)
            {
                DetailDupBadge.Visibility = Visibility.Visible;
                // The text is computed from Overwrite at the moment this handler runs on a
                // selection change.
                DetailDupText.Text = selected.Overwrite
                    ? "DUPLICATE — will OVERWRITE existing entry"
                    : "DUPLICATE — will be skipped (check Overwrite to import)";
            }
            else
            {
                DetailDupBadge.Visibility = Visibility.Collapsed;
            }

            // Missing values show as "—". PitchMm 2.54 gives "2.54 mm" and 3.0 gives "3 mm". Temp
            // range needs both bounds: -40 and 125 give "-40°C to 125°C", and either missing gives
            // "—". Rows and Gender are shown as they are.
            var specs = new List<SpecRow>
            {
                new("Type", cat),
                new("Positions", string.IsNullOrEmpty(selected.Positions) ? "—" : selected.Positions),
                new("Rows", selected.Rows.ToString()),
                new("Gender", selected.Gender),
                new("Pitch", selected.PitchMm.HasValue ? $"{selected.PitchMm.Value:0.##} mm" : "—"),
                new("Sealed", selected.IsSealed.HasValue ? (selected.IsSealed.Value ? "Yes" : "No") : "—"),
                new("Mounting", string.IsNullOrEmpty(selected.MountingType) ? "—" : selected.MountingType),
                new("Voltage", selected.VoltageRating.HasValue ? $"{selected.VoltageRating.Value} V" : "—"),
                new("Current", selected.CurrentRating.HasValue ? $"{selected.CurrentRating.Value:0.##} A" : "—"),
                new("Temp range", selected.TempMinC.HasValue && selected.TempMaxC.HasValue
                    ? $"{selected.TempMinC.Value:0}°C to {selected.TempMaxC.Value:0}°C" : "—"),
            };
            DetailSpecs.ItemsSource = specs;
            // With ?. a null PinConfiguration makes the comparison false, so both null and empty
            // lists show the placeholder row.
            DetailPins.ItemsSource = selected.PinConfiguration?.Count > 0
                ? selected.PinConfiguration
                : new List<string> { "(no pins extracted)" };
        }

        private void SelectNew_Click(object sender, RoutedEventArgs e)
        {
            // Checks every non-duplicate and unchecks every duplicate, matching the default set by
            // ProcessPdfAsync; Overwrite flags are left unchanged.
            foreach (var c in _connectors) c.IsSelected = !c.IsDuplicate;
            // Redraws the rows so the changed IsSelected values appear.
            ConnectorList.Items.Refresh();
            NextButton.IsEnabled = _connectors.Any(c => c.IsSelected);
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Selects duplicates too; those without Overwrite are still not written by
            // ImportSelected and are only reported as skipped.
            foreach (var c in _connectors) c.IsSelected = true;
            ConnectorList.Items.Refresh();
            NextButton.IsEnabled = _connectors.Any(c => c.IsSelected);
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in _connectors) c.IsSelected = false;
            ConnectorList.Items.Refresh();
            // Every item was just unchecked, so there is nothing to scan.
            NextButton.IsEnabled = false;
        }

        private void OverwriteAllDuplicates_Click(object sender, RoutedEventArgs e)
        {
            // Only duplicates are touched; the selection state of non-duplicates is kept.
            foreach (var c in _connectors.Where(c => c.IsDuplicate))
            {
                c.Overwrite = true;
                c.IsSelected = true;
            }
            ConnectorList.Items.Refresh();
            NextButton.IsEnabled = _connectors.Any(c => c.IsSelected);
        }

        // Next / Back / Cancel

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            // Steps 1 and 3 have no Next action, since Next is disabled during processing and
            // hidden on the last step.
            switch (_currentStep)
            {
                case 0:
                    // The step is set and shown before awaiting, so the processing panel is
                    // visible while extraction runs. ProcessPdfAsync itself moves on to step 2 or
                    // back to 0.
                    _currentStep = 1;
                    UpdateStep();
                    await ProcessPdfAsync();
                    break;
                case 2:
                    // Must run before PopulateCompleteStep, which reads the lists this call fills.
                    ImportSelected();
                    _currentStep = 3;
                    PopulateCompleteStep();
                    UpdateStep();
                    break;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 2)
            {
                _currentStep = 0;
                // Dropping the results means going forward again re-runs extraction on the chosen
                // PDF.
                _connectors.Clear();
                UpdateStep();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The caller sees true only when the wizard is closed from the done step; Cancel at
            // any earlier step reports false.
            DialogResult = _currentStep == 3;
            Close();
        }

        // Processing

        private async System.Threading.Tasks.Task ProcessPdfAsync()
        {
            // Next at step 0 is enabled only when a path exists; this guard covers any other call.
            if (string.IsNullOrEmpty(_pdfPath)) return;

            try
            {
                List<ExtractedConnector> results;

                // IsChecked is bool?, so only an explicit true picks AI mode and anything else
                // runs offline.
                if (ModeAi.IsChecked == true)
                {
                    // AI mode
                    var apiKey = ApiKeyStore.Instance.AnthropicKey;
                    // A missing key returns to step 0 with a warning and does not fall back to
                    // offline mode.
                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        ThemedMessageBox.Show(this, "AI extraction requires an Anthropic API key. Open AI Settings to add one, or switch to Offline pattern matching.",
                            "API key required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        _currentStep = 0;
                        UpdateStep();
                        return;
                    }

                    // Progress<T> captures the UI synchronization context when it is created here,
                    // so its callbacks can update controls.
                    var progress = new Progress<AIConnectorExtractorService.ProgressUpdate>(p =>
                    {
                        ProcessingProgress.Value = p.Progress;
                        ProcessingStatus.Text = p.Message;
                    });

                    // The AI settings point at this machine by default, where the provider stand-in serves.
                    _extractor.AnthropicEndpoint = ApiKeyStore.Instance.AnthropicEndpoint;
                    IxdeLor.Stubs.AIProviderStandIn.StartFor(_extractor.AnthropicEndpoint);
                    try
                    {
                        // Any exception from this call, of whatever kind, leads into the offline
                        // fallback below.
                        results = await _extractor.ExtractWithClaudeAsync(_pdfPath, apiKey, progress);
                    }
                    catch (Exception aiEx)
                    {
                        // Fallback — offline pattern matching
                        ProcessingTitle.Text = "Falling back to offline mode…";
                        ProcessingStatus.Text = "AI failed: " + aiEx.Message + ". Running pattern matching.";
                        ProcessingProgress.Value = 0.5;
                        // PDF reading and pattern matching run through Task.Run so the UI thread
                        // stays responsive; each await resumes where controls can be updated.
                        var fallbackText = await System.Threading.Tasks.Task.Run(() => _extractor.ExtractTextFromPdf(_pdfPath));
                        // The fallback needs a text layer. Without one, the AI error is shown and
                        // the wizard returns to step 0.
                        if (string.IsNullOrWhiteSpace(fallbackText))
                        {
                            ThemedMessageBox.Show(this, "AI extraction failed and the PDF has no text layer for offline fallback.\n\nError: " + aiEx.Message,
                                "Extraction failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            _currentStep = 0;
                            UpdateStep();
                            return;
                        }
                        results = await System.Threading.Tasks.Task.Run(() => _extractor.ExtractWithPatterns(fallbackText));
                    }
                }
                else
                {
                    // Pattern / offline mode
                    ProcessingStatus.Text = "Reading PDF text…";
                    ProcessingProgress.Value = 0.3;

                    var text = await System.Threading.Tasks.Task.Run(() => _extractor.ExtractTextFromPdf(_pdfPath));

                    if (string.IsNullOrWhiteSpace(text))
                    {
                        ThemedMessageBox.Show(this, "No text could be extracted from this PDF. It may be image-based (scanned). Try AI mode, which can read scanned pages directly.",
                            "No text found", MessageBoxButton.OK, MessageBoxImage.Warning);
                        _currentStep = 0;
                        UpdateStep();
                        return;
                    }

                    ProcessingStatus.Text = "Pattern matching…";
                    ProcessingProgress.Value = 0.7;

                    results = await System.Threading.Tasks.Task.Run(() => _extractor.ExtractWithPatterns(text));
                }

                // Both branches reach here with results assigned. Duplicate detection compares
                // part numbers case-insensitively and skips empty library entries, so "abc-123"
                // matches "ABC-123".
                ProcessingProgress.Value = 1;

                // Detect duplicates
                var existing = ConnectorLibraryService.Instance.Connectors
                    .Select(c => c.PartNumber)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Clearing first discards records from any earlier run.
                _connectors.Clear();
                foreach (var c in results)
                {
                    // Empty values were filtered out of the set, so a record with an empty part
                    // number never matches and counts as new.
                    c.IsDuplicate = existing.Contains(c.PartNumber);
                    c.IsSelected = !c.IsDuplicate; // new ones selected, duplicates unchecked
                    // Overwrite is reset so every run starts with duplicates set to be skipped.
                    c.Overwrite = false;
                    _connectors.Add(c);
                }

                // An empty result is treated like a failure and returns to step 0, with a hint
                // that depends on the mode.
                if (_connectors.Count == 0)
                {
                    ThemedMessageBox.Show(this, "No connectors were detected. " +
                        (ModeAi.IsChecked == true
                            ? "The PDF may not contain recognizable connector specs."
                            : "Try AI mode for better recall on free-form catalogs."),
                        "No connectors found", MessageBoxButton.OK, MessageBoxImage.Information);
                    _currentStep = 0;
                    UpdateStep();
                    return;
                }

                // For example, 5 results with 2 duplicates give "Found 3 new + 2 duplicate(s) —
                // duplicates skipped by default".
                var dupCount = _connectors.Count(c => c.IsDuplicate);
                var newCount = _connectors.Count - dupCount;
                FoundCountText.Text = dupCount == 0
                    ? $"Found {newCount} new connector(s)"
                    : $"Found {newCount} new + {dupCount} duplicate(s) — duplicates skipped by default";

                _currentStep = 2;
                UpdateStep();
            }
            catch (Exception ex)
            {
                // Catches errors outside the AI call, such as fallback failures or errors from the
                // library lookup, and returns to step 0.
                ThemedMessageBox.Show(this, "Extraction failed: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _currentStep = 0;
                UpdateStep();
            }
        }

        // Import

        private void ImportSelected()
        {
            var lib = ConnectorLibraryService.Instance;
            // Only checked items count; unchecked ones, duplicates included, appear in none of the
            // three groups below.
            var selected = _connectors.Where(c => c.IsSelected).ToList();

            // New connectors — add regardless of overwrite flag
            var newOnes = selected.Where(c => !c.IsDuplicate).ToList();
            // Duplicates being overwritten
            var overwrites = selected.Where(c => c.IsDuplicate && c.Overwrite).ToList();
            // Duplicates being skipped
            var skipped = selected.Where(c => c.IsDuplicate && !c.Overwrite).ToList();

            // New records and overwrites go to AddConnectors in separate calls, differing only in
            // the boolean argument (false, then true); an empty group skips its call.
            if (newOnes.Count > 0)
                lib.AddConnectors(newOnes.Select(BuildConnector).ToList(), false);
            if (overwrites.Count > 0)
                lib.AddConnectors(overwrites.Select(BuildConnector).ToList(), true);

            // These replace the previous lists, so the done step shows only this import.
            _addedPartNumbers = newOnes.Select(FormatPart).ToList();
            _overwrittenPartNumbers = overwrites.Select(FormatPart).ToList();
            _skippedPartNumbers = skipped.Select(FormatPart).ToList();
        }

        /// <summary>
        /// Part number "ABC-123" with manufacturer "Maker" gives "ABC-123  ·  Maker"; with no
        /// manufacturer, the part number is returned alone.
        /// </summary>
        private static string FormatPart(ExtractedConnector c)
        {
            return string.IsNullOrEmpty(c.Manufacturer)
                ? c.PartNumber
                : c.PartNumber + "  ·  " + c.Manufacturer;
        }

        private void PopulateCompleteStep()
        {
            var parts = new List<string>();
            // For example, 3 added, 0 overwritten and 1 skipped give "3 added · 1 duplicate(s)
            // skipped"; if all three are zero, the text reads "Nothing was imported.".
            if (_addedPartNumbers.Count > 0) parts.Add($"{_addedPartNumbers.Count} added");
            if (_overwrittenPartNumbers.Count > 0) parts.Add($"{_overwrittenPartNumbers.Count} overwritten");
            if (_skippedPartNumbers.Count > 0) parts.Add($"{_skippedPartNumbers.Count} duplicate(s) skipped");
            CompleteMessageText.Text = parts.Count > 0 ? string.Join(" · ", parts) : "Nothing was imported.";

            // Headers always show their count, including 0.
            AddedHeader.Text = $"Added ({_addedPartNumbers.Count})";
            OverwrittenHeader.Text = $"Overwritten ({_overwrittenPartNumbers.Count})";
            SkippedHeader.Text = $"Skipped — duplicates ({_skippedPartNumbers.Count})";

            // An empty group gets a single "(none)" entry so its list is never blank.
            AddedList.ItemsSource = _addedPartNumbers.Count > 0 ? _addedPartNumbers : new[] { "(none)" };
            OverwrittenList.ItemsSource = _overwrittenPartNumbers.Count > 0 ? _overwrittenPartNumbers : new[] { "(none)" };
            SkippedList.ItemsSource = _skippedPartNumbers.Count > 0 ? _skippedPartNumbers : new[] { "(none)" };
        }

        // Map ExtractedConnector to the full Connector model using the universal mapper.
        private static Connector BuildConnector(ExtractedConnector ec) => ExtractedConnectorMapper.ToConnector(ec);

        /// <summary>
        /// Label/value pair for one line of the detail spec list built in
        /// ConnectorList_SelectionChanged.
        /// </summary>
        private record SpecRow(string Label, string Value);
    }
}
