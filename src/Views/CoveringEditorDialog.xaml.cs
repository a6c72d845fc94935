/*
 * Runs a modal editor for one wire covering, working on a copy, or on a new default covering,
 * until OK, Cancel or Delete closes it. The constructors fill the type, size and colour lists and
 * load the covering. The owner may then call SetMeasurementContext and SetBundleContext. The first
 * switches the offset sliders from percentages to real lengths and enables the offset presets. The
 * second turns on the size-fit check. Selection handlers write each change straight into Covering,
 * and ApplyToCovering copies all controls back on OK. Two flags, _isLoading and _offsetSyncing,
 * stop handlers from firing while the code itself moves controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

public partial class CoveringEditorDialog : Window
{
    /// <summary>
    /// The working copy the caller reads after DialogResult is true. It is a fresh object, so
    /// changes never reach the original until the caller copies them over.
    /// </summary>
    public WireCovering Covering { get; private set; }
    /// <summary>
    /// Set only by the Delete button. The dialog then still closes with DialogResult true, so
    /// callers must check this before using Covering.
    /// </summary>
    public bool WasDeleted { get; private set; }

    /// <summary>
    /// Zero until SetMeasurementContext accepts a path. While zero, the offset sliders hold
    /// percentages of the wire; once set, they hold lengths in millimetres or inches.
    /// </summary>
    private double _pathLengthPx;
    private bool _isMetric;
    private double _bundleDiameterMm;
    /// <summary>
    /// Null whenever no fit check applies. ConfirmFitOnOk then lets OK through without asking.
    /// </summary>
    private CoveringFitService.FitResult _fit;
    private bool _isNew;
    /// <summary>
    /// Makes sure the saved default offsets are applied to a new covering only once, even if the
    /// context is set again.
    /// </summary>
    private bool _defaultsApplied;
    /// <summary>
    /// Set while code moves a slider or rewrites an offset box, so the paired change handlers don't
    /// echo the update back and loop.
    /// </summary>
    private bool _offsetSyncing;

    /// <summary>Length of the panel path in its current units, so offsets can be
    /// shown and entered in real lengths instead of percentages.</summary>
    public void SetMeasurementContext(double pathLengthPx, string units)
    {
        // Paths shorter than one pixel are ignored, leaving the sliders in percentage mode.
        if (pathLengthPx < 1) return;
        _pathLengthPx = pathLengthPx;
        _isMetric = units == "Millimeters";

        // A brand new covering starts with the saved default offsets.
        if (_isNew && !_defaultsApplied)
        {
            _defaultsApplied = true;
            // This runs before the sliders below read Covering's offsets, so any defaults it
            // writes are the values shown.
            CoveringOffsetPresets.Current.ApplyDefaultsTo(Covering, pathLengthPx);
        }

        // Treats 72 pixels as one inch. For a 720 px path that is 10 in, or 254 mm in metric, so
        // each slider tops out at 5 in or 127 mm.
        double max = PxToUnits(pathLengthPx) / 2.0;   // an offset can't exceed half the wire
        _isLoading = true;
        // Maximum is raised before Value, so the new length isn't coerced down to the slider's old
        // limit.
        StartOffsetSlider.Maximum = max;
        EndOffsetSlider.Maximum = max;
        // Converts the stored fraction to a length. For example, 0.1 of a 10 in wire gives a
        // slider value of 1.
        StartOffsetSlider.Value = Covering.StartOffset * PxToUnits(pathLengthPx);
        EndOffsetSlider.Value = Covering.EndOffset * PxToUnits(pathLengthPx);
        _isLoading = false;

        StartOffsetUnit.Text = _isMetric ? "mm" : "in";
        EndOffsetUnit.Text = StartOffsetUnit.Text;

        RefreshPresets();
        RefreshDefaultRow();
        // Synced explicitly because a slider whose value didn't change raises no ValueChanged.
        // Without this, the box would keep its percentage text.
        SyncBoxFromSlider(StartOffsetBox, StartOffsetSlider.Value);
        SyncBoxFromSlider(EndOffsetBox, EndOffsetSlider.Value);
        RefreshDiameter();
    }

    private double PxToUnits(double px) => _isMetric ? px / 72.0 * 25.4 : px / 72.0;

    /// <summary>The diameter of the wire bundle this covering covers, so the
    /// covering can be checked against it and suggested a size.</summary>
    public void SetBundleContext(double bundleDiameterMm)
    {
        _bundleDiameterMm = bundleDiameterMm;
        RefreshBundleFit();
    }

    /// <summary>
    /// Recomputes the fit message and the recommend button from the current type, size and bundle
    /// diameter. It is called after every type or size change.
    /// </summary>
    private void RefreshBundleFit()
    {
        RefreshDiameter();
        // Guards against running before InitializeComponent has created the row.
        if (BundleFitRow == null) return;

        // Braided and expandable coverings left on Auto just follow the bundle, so there is
        // nothing to check.
        bool applicable = _bundleDiameterMm > 0
            && !(Covering.Type is CoveringType.Braided or CoveringType.Expandable
                 && CoveringFitService.NominalInches(Covering.Size) == null);   // auto just follows the bundle

        if (!applicable || !CoveringFitService.HasInnerDiameter(Covering.Type))
        {
            _fit = null;
            BundleFitRow.Visibility = Visibility.Collapsed;
            return;
        }

        _fit = CoveringFitService.Evaluate(Covering.Type, Covering.Size, _bundleDiameterMm, _isMetric);
        BundleFitRow.Visibility = Visibility.Visible;
        BundleFitText.Text = _fit.Message;
        // A covering that doesn't fit is shown in orange. A fitting or unknown result uses the
        // theme's secondary text brush.
        BundleFitText.Foreground = _fit.Fits == false
            ? new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x2C))
            : (System.Windows.Media.Brush)FindResource("TextSecondary");

        // The button is offered only when the recommendation differs from the current size and
        // either the covering is too small or the size is still Auto.
        UseRecommendedButton.Visibility = _fit.RecommendedSize != null
            && _fit.RecommendedSize != Covering.Size
            && (_fit.Fits == false || Covering.Size == null)
                ? Visibility.Visible : Visibility.Collapsed;
        UseRecommendedButton.Content = $"Use {_fit.RecommendedSize}\"";
    }

    private void RefreshDiameter()
    {
        if (DiameterText == null || Covering == null) return;

        // Physical-diameter types are drawn at a real size, so the thickness multiplier is hidden
        // for them and the diameter text is shown instead.
        bool physical = CoveringDimensions.UsesPhysicalDiameter(Covering.Type);
        ThicknessControls.Visibility = physical ? Visibility.Collapsed : Visibility.Visible;
        DiameterText.Visibility = physical ? Visibility.Visible : Visibility.Collapsed;
        if (!physical) return;

        double points = CoveringDimensions.DiameterPoints(Covering.Type, Covering.Size, _bundleDiameterMm);
        // Points are converted at 72 per inch. For example, 18 points is 0.250 in, or 6.35 mm.
        double inches = points / 72.0;
        string shown = _isMetric ? $"{inches * 25.4:F2} mm" : $"{inches:F3} in";
        // A size with no nominal inch value is treated as Auto, so the text says the diameter is
        // estimated from the wires.
        bool autoSized = CoveringFitService.NominalInches(Covering.Size) == null;
        DiameterText.Text = autoSized
            ? $"Auto diameter ≈ {shown}, based on the estimated insulated wire/bundle size."
            : $"Drawn at {shown} nominal diameter on the formboard and in exports.";
    }

    private void UseRecommendedSize_Click(object sender, RoutedEventArgs e)
    {
        // Also called from ConfirmFitOnOk, which passes itself and a blank event.
        var size = _fit?.RecommendedSize;
        if (size == null) return;

        // Only follow the label if the user hasn't customised it.
        bool wasAutoLabel = LabelTextBox.Text == BuildCoveringLabel(Covering.Type, Covering.Size);

        Covering.Size = size;
        // _isLoading stops SizeCombo_SelectionChanged from firing here, because that handler would
        // overwrite the label even when the user has customised it.
        _isLoading = true;
        try { SelectSize(size); }
        finally { _isLoading = false; }
        if (wasAutoLabel)
        {
            Covering.Label = BuildCoveringLabel(Covering.Type, size);
            LabelTextBox.Text = Covering.Label;
        }
        RefreshBundleFit();
    }

    /// <summary>Lets the user know (gently) when the selected size won't fit the
    /// wires it covers. Returns false to keep the dialog open.</summary>
    private bool ConfirmFitOnOk()
    {
        // Passes when there is no check or the fit is fine or unknown. Only a definite misfit asks
        // the user.
        if (_fit?.Fits != false) return true;

        var choice = ThemedMessageBox.Show(
            _fit.RecommendedSize != null
                ? $"{_fit.Message}.\n\nUse {_fit.RecommendedSize}\" instead?"
                : $"{_fit.Message}.\n\nKeep {Covering.Size}\" anyway?",
            "Covering Size", MessageBoxButton.YesNoCancel, this);

        // Cancel returns false, which keeps the dialog open. With a recommendation, Yes switches
        // size and No keeps the current one. Without one, both Yes and No close with the current
        // size.
        if (choice == MessageBoxResult.Cancel) return false;
        if (choice == MessageBoxResult.Yes && _fit.RecommendedSize != null)
            UseRecommendedSize_Click(this, new RoutedEventArgs());
        return true;
    }

    // ---------------- Standard presets ---------------------------------

    /// <summary>Shows the saved default offsets, if any, in the current units.</summary>
    private void RefreshDefaultRow()
    {
        if (DefaultRow == null) return;
        // Defaults are lengths, so the row only makes sense once there is a path to measure
        // against.
        bool visible = _pathLengthPx > 0;
        DefaultRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        var presets = CoveringOffsetPresets.Current;
        if (presets.HasDefaultOffsets)
        {
            DefaultOffsetText.Text = $"start {FormatInches(presets.DefaultStartInches)}, " +
                                     $"end {FormatInches(presets.DefaultEndInches)} {(_isMetric ? "mm" : "in")}";
            ClearDefaultButton.Visibility = Visibility.Visible;
        }
        else
        {
            DefaultOffsetText.Text = "none";
            ClearDefaultButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Defaults are kept in inches and shown in the current units. In metric they are rounded to
    /// whole millimetres, so 0.25 in shows as 6. A missing value shows as 0.
    /// </summary>
    private string FormatInches(double? inches)
    {
        if (!inches.HasValue) return "0";
        double value = inches.Value;
        return _isMetric ? $"{value * 25.4:F0}" : CoveringOffsetPresets.FormatNumber(value);
    }

    private void SetDefaultOffsets_Click(object sender, RoutedEventArgs e)
    {
        // Make sure what's on the boxes is what's captured, not a half-typed value.
        CommitBox(StartOffsetBox);
        CommitBox(EndOffsetBox);

        var presets = CoveringOffsetPresets.Current;
        // Stored as real inches so the default survives switching units.
        presets.DefaultStartInches = Math.Round(ToInches(StartOffsetSlider.Value), 4);
        presets.DefaultEndInches = Math.Round(ToInches(EndOffsetSlider.Value), 4);
        presets.Save();
        RefreshDefaultRow();

        // Slider values are in millimetres in metric mode, so they are divided by 25.4. Inch
        // values pass through unchanged.
        double ToInches(double v) => _isMetric ? v / 25.4 : v;
    }

    private void ClearDefaultOffsets_Click(object sender, RoutedEventArgs e)
    {
        var presets = CoveringOffsetPresets.Current;
        // Clearing both values removes the defaults. RefreshDefaultRow then shows none and hides
        // the clear button.
        presets.DefaultStartInches = null;
        presets.DefaultEndInches = null;
        presets.Save();
        RefreshDefaultRow();
    }

    /// <summary>
    /// Percentages and millimetres show no decimals. Inches show two, so 1.25 in stays 1.25.
    /// </summary>
    private string FormatOffset(double value)
    {
        if (_pathLengthPx <= 0) return $"{value:F0}";
        return _isMetric ? $"{value:F0}" : $"{value:F2}";
    }

    private void SyncBoxFromSlider(ComboBox box, double value)
    {
        if (box == null || _offsetSyncing) return;
        try
        {
            _offsetSyncing = true;
            // Clearing the selection first keeps the new text from being tied to a preset list
            // item.
            box.SelectedItem = null;
            box.Text = FormatOffset(value);
        }
        finally { _offsetSyncing = false; }
    }

    /// <summary>
    /// Any box other than the start box maps to the end slider.
    /// </summary>
    private Slider SliderFor(ComboBox box) => box == StartOffsetBox ? StartOffsetSlider : EndOffsetSlider;

    /// <summary>Reads what's in the box (a typed number or a picked value) and
    /// applies it to the slider, clamped to a sensible range.</summary>
    private void CommitBox(ComboBox box)
    {
        if (box == null || _offsetSyncing) return;
        var slider = SliderFor(box);
        if (!CoveringOffsetPresets.TryParseNumber(box.Text, out var value))
        {
            // Not a number — put back what we had.
            SyncBoxFromSlider(box, slider.Value);
            return;
        }
        // The value is clamped to the slider's range. For example, with a 5 in maximum, typing 8
        // moves the slider to 5 and the box then reads 5.00.
        double clamped = Math.Clamp(value, slider.Minimum, slider.Maximum);
        try
        {
            // The flag silences the slider's ValueChanged echo. The box is then rewritten
            // explicitly with the clamped value.
            _offsetSyncing = true;
            slider.Value = clamped;
        }
        finally { _offsetSyncing = false; }
        SyncBoxFromSlider(box, clamped);
    }

    private void OffsetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only string items are handled, because RefreshPresets fills the lists with formatted
        // strings.
        if (_offsetSyncing || sender is not ComboBox box || box.SelectedItem is not string picked) return;
        if (!CoveringOffsetPresets.TryParseNumber(picked, out double value)) return;
        var slider = SliderFor(box);
        double clamped = Math.Clamp(value, slider.Minimum, slider.Maximum);
        try
        {
            _offsetSyncing = true;
            slider.Value = clamped;
        }
        finally { _offsetSyncing = false; }
        // Put the standard back on top of the number the selection writes in.
        Dispatcher.BeginInvoke(new Action(() => SyncBoxFromSlider(box, clamped)));
    }

    private void OffsetBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        if (sender is not ComboBox box) return;
        CommitBox(box);
        // Marks Enter as handled so the key goes no further once the value is committed.
        e.Handled = true;
    }

    private void OffsetBox_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // When the drop-down is open, focus has moved into the list while the user picks.
        // Committing then would act on half-finished text.
        if (sender is ComboBox box && !box.IsDropDownOpen) CommitBox(box);
    }

    private void RefreshPresets()
    {
        bool visible = _pathLengthPx > 0;
        PresetRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        // Presets are kept separately for each unit system, so only the list for the current units
        // is shown.
        var sizes = CoveringOffsetPresets.Current.ValuesFor(_isMetric);
        var labels = sizes.Select(CoveringOffsetPresets.FormatNumber).ToList();

        // Reassigning ItemsSource resets the combo, so put what was typed back
        // afterwards or the box appears to empty itself out.
        foreach (var box in new[] { StartOffsetBox, EndOffsetBox })
        {
            string typed = box.Text;
            box.ItemsSource = null;
            // Setting null first makes the ComboBox take the new list even when the same list
            // object comes back.
            box.ItemsSource = labels;
            box.Text = typed;
        }
        PresetListText.Text = labels.Count > 0
            ? $"{CoveringOffsetPresets.FormatList(sizes)}{(_isMetric ? " mm" : " in")}"
            : "none saved";
    }

    private void EditPresets_Click(object sender, RoutedEventArgs e)
    {
        var presets = CoveringOffsetPresets.Current;
        string units = _isMetric ? "mm" : "in";
        var dialog = new InputDialog("Standard Covering Offsets",
            $"Offsets in {units}, comma separated (fractions like 1/4 are fine):",
            CoveringOffsetPresets.FormatList(presets.ValuesFor(_isMetric)))
        { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // Replaces the preset list for the current units with whatever the user typed, then saves
        // it.
        presets.SetFromText(dialog.InputText, _isMetric);
        presets.Save();
        RefreshPresets();
    }

    private void SaveCurrentPresets_Click(object sender, RoutedEventArgs e)
    {
        CommitBox(StartOffsetBox);
        CommitBox(EndOffsetBox);
        var presets = CoveringOffsetPresets.Current;
        bool changed = false;
        foreach (double candidate in new[] { StartOffsetSlider.Value, EndOffsetSlider.Value })
        {
            // Rounded to 0.1 mm or 0.001 in before adding. Zero and negative offsets are skipped,
            // so an unset end isn't saved as a preset.
            double value = Math.Round(candidate, _isMetric ? 1 : 3);
            if (value <= 0) continue;
            // Save runs only if at least one Add reported a change, so duplicates don't trigger a
            // write.
            changed |= presets.Add(value, _isMetric);
        }
        if (changed) presets.Save();
        RefreshPresets();
    }

    /// <summary>
    /// Starts true so selection handlers raised while the XAML loads and the constructor fills
    /// controls don't write into Covering. Each constructor clears it at the end.
    /// </summary>
    private bool _isLoading = true;

    public CoveringEditorDialog(CoveringType type)
    {
        InitializeComponent();
        // Marks the covering as new, so SetMeasurementContext applies the saved default offsets to
        // it.
        _isNew = true;

        Covering = WireCovering.CreateDefault(type);

        HeaderText.Text = "Add Wire Covering";
        PopulateControls();
        LoadFromCovering();
        _isLoading = false;
    }

    public CoveringEditorDialog(WireCovering existing)
    {
        InitializeComponent();

        // Every property is copied into a new instance, so edits and Cancel leave the caller's
        // covering unchanged.
        Covering = new WireCovering
        {
            Id = existing.Id,
            Type = existing.Type,
            Pattern = existing.Pattern,
            Color = existing.Color,
            Size = existing.Size,
            StartOffset = existing.StartOffset,
            EndOffset = existing.EndOffset,
            Thickness = existing.Thickness,
            Opacity = existing.Opacity,
            Label = existing.Label,
            LabelOffset = existing.LabelOffset,
            LabelRotation = existing.LabelRotation,
            LabelFollowWireAngle = existing.LabelFollowWireAngle,
            ShowLabel = existing.ShowLabel,
            PartNumber = existing.PartNumber,
            Material = existing.Material,
            LegIndex = existing.LegIndex
        };

        HeaderText.Text = "Edit Wire Covering";
        DeleteButton.Visibility = Visibility.Visible;

        PopulateControls();
        LoadFromCovering();
        _isLoading = false;
    }

    private void PopulateControls()
    {
        // Type dropdown
        CoveringType[] drawableTypes = {
            CoveringType.SplitLoom, CoveringType.Tape,
            CoveringType.HeatShrink, CoveringType.Braided,
            CoveringType.PvcTubing, CoveringType.Spiral,
            CoveringType.Fabric};
        foreach (var ct in drawableTypes)
        {
            TypeCombo.Items.Add(new ComboBoxItem
            {
                Content = WireCovering.GetDisplayName(ct),
                Tag = ct
            });
        }

        // Size dropdown
        SizeCombo.Items.Clear();
        // Auto comes first with a null tag. Index 0 is the fallback wherever a size can't be
        // matched.
        SizeCombo.Items.Add(new ComboBoxItem { Content = "Auto", Tag = null });
        foreach (var size in WireCovering.StandardSizes)
        {
            SizeCombo.Items.Add(new ComboBoxItem { Content = size, Tag = size });
        }
    }

    private void LoadFromCovering()
    {
        // Select type
        for (int i = 0; i < TypeCombo.Items.Count; i++)
        {
            if (TypeCombo.Items[i] is ComboBoxItem item &&
                item.Tag is CoveringType ct && ct == Covering.Type)
            {
                TypeCombo.SelectedIndex = i;
                break;
            }
        }

        // Select size
        for (int i = 0; i < SizeCombo.Items.Count; i++)
        {
            // A null Covering.Size matches the Auto item, because its tag cast to string is also
            // null.
            if (SizeCombo.Items[i] is ComboBoxItem item && (item.Tag as string) == Covering.Size)
            {
                SizeCombo.SelectedIndex = i;
                break;
            }
        }

        if (SizeCombo.SelectedIndex < 0) SizeCombo.SelectedIndex = 0;

        SelectColorByHex(Covering.Color);

        // Offsets are loaded as percentages. SetMeasurementContext later turns them into lengths
        // if a path is supplied.
        StartOffsetSlider.Value = Covering.StartOffset * 100;
        EndOffsetSlider.Value = Covering.EndOffset * 100;
        ThicknessSlider.Value = Covering.Thickness;
        OpacitySlider.Value = Covering.Opacity * 100;
        LabelTextBox.Text = Covering.Label;
        ShowLabelCheck.IsChecked = Covering.ShowLabel;

        UpdateColorPreview(Covering.Color);
        RefreshDiameter();
    }

    private void SelectColorByHex(string hex)
    {
        // Matches case-insensitively. An unknown colour selects the first entry, but
        // Covering.Color itself is not changed.
        hex = hex.ToUpperInvariant();
        for (int i = 0; i < ColorCombo.Items.Count; i++)
        {
            if (ColorCombo.Items[i] is ComboBoxItem item &&
                item.Tag is string itemHex && itemHex.ToUpperInvariant() == hex)
            {
                ColorCombo.SelectedIndex = i;
                return;
            }
        }
        if (ColorCombo.Items.Count > 0) ColorCombo.SelectedIndex = 0;
    }

    private void UpdateColorPreview(string hex)
    {
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            ColorPreview.Background = new SolidColorBrush(color);
        }
        catch
        {
            // Any string that can't be parsed as a colour shows gray instead of throwing.
            ColorPreview.Background = new SolidColorBrush(Colors.Gray);
        }
    }

    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;
        if (TypeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not CoveringType type) return;

        // Changing type resets pattern, colour, thickness, opacity, size and label to that type's
        // defaults, discarding earlier edits.
        Covering.Type = type;
        Covering.Pattern = WireCovering.GetDefaultPattern(type);
        Covering.Color = WireCovering.GetDefaultColor(type);
        Covering.Thickness = type == CoveringType.Fabric ? 1.1
                           : type == CoveringType.PvcTubing ? 1.2
                           : 1.0;
        Covering.Opacity = WireCovering.GetDefaultOpacity(type);

        // Split loom, tape and spiral start at a 1/4" size; the others size
        // themselves automatically.
        if (type == CoveringType.SplitLoom || type == CoveringType.Tape || type == CoveringType.Spiral)
        {
            Covering.Size = "1/4";
            // SelectSize raises SizeCombo_SelectionChanged here. The label is then set again just
            // below from the final size.
            SelectSize("1/4");
        }
        else
        {
            Covering.Size = null;
            SelectSize(null);
        }

        Covering.Label = BuildCoveringLabel(type, Covering.Size);

        RefreshBundleFit();

        SelectColorByHex(Covering.Color);
        UpdateColorPreview(Covering.Color);
        ThicknessSlider.Value = Covering.Thickness;
        OpacitySlider.Value = Covering.Opacity * 100;
        LabelTextBox.Text = Covering.Label;
    }

    private void SizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;
        if (SizeCombo.SelectedItem is ComboBoxItem item)
        {
            // A null tag means Auto. BuildCoveringLabel then returns just the type name.
            Covering.Size = item.Tag as string; // null = Auto
            // Keep the generated label in step, so the diameter drawn matches
            // what the label claims the covering is.
            Covering.Label = BuildCoveringLabel(Covering.Type, Covering.Size);
            RefreshBundleFit();
            LabelTextBox.Text = Covering.Label;
        }
    }

    private void SelectSize(string size)
    {
        for (int i = 0; i < SizeCombo.Items.Count; i++)
        {
            if (SizeCombo.Items[i] is ComboBoxItem item && (item.Tag as string) == size)
            {
                SizeCombo.SelectedIndex = i;
                return;
            }
        }
        if (SizeCombo.Items.Count > 0) SizeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds the canonical auto-label for a covering of a given type and size.
    /// When size is null (Auto), falls back to just the type name.
    /// </summary>
    private static string BuildCoveringLabel(CoveringType type, string size)
    {
        string typeName = WireCovering.GetDisplayName(type);
        // For example, size 1/4 gives 1/4" followed by the display name. Null or empty gives just
        // the display name.
        return !string.IsNullOrEmpty(size) ? $"{size}\" {typeName}" : typeName;
    }

    private void ColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;
        if (ColorCombo.SelectedItem is ComboBoxItem item && item.Tag is string hex)
        {
            Covering.Color = hex;
            UpdateColorPreview(hex);
        }
    }

    private void StartOffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SyncBoxFromSlider(StartOffsetBox, e.NewValue);
    }

    private void EndOffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SyncBoxFromSlider(EndOffsetBox, e.NewValue);
    }

    private void ThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers events raised while InitializeComponent is still building the
        // window.
        if (ThicknessText != null)
            ThicknessText.Text = $"{e.NewValue:F1}x";
    }

    private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (OpacityText != null)
            OpacityText.Text = $"{e.NewValue:F0}%";
    }

    /// <summary>
    /// Copies every control into Covering. OkButton_Click calls it again after ConfirmFitOnOk, so a
    /// size switched by the fit prompt and its new label are picked up.
    /// </summary>
    private void ApplyToCovering()
    {
        if (TypeCombo.SelectedItem is ComboBoxItem typeItem && typeItem.Tag is CoveringType type)
            Covering.Type = type;
        Covering.Pattern = WireCovering.GetDefaultPattern(Covering.Type);

        if (SizeCombo.SelectedItem is ComboBoxItem sizeItem)
            Covering.Size = sizeItem.Tag as string; // null = Auto

        if (ColorCombo.SelectedItem is ComboBoxItem colorItem && colorItem.Tag is string hex)
            Covering.Color = hex;

        // Sliders hold real values in the path's units when there is a panel,
        // so convert back to the fraction of the wire the covering stores.
        if (_pathLengthPx > 0)
        {
            // Converts lengths back to fractions. For a 10 in wire, a 2.5 in slider value stores
            // 0.25, and anything over half the wire is clamped to 0.5.
            double perWire = PxToUnits(_pathLengthPx);
            Covering.StartOffset = Math.Clamp(StartOffsetSlider.Value / perWire, 0, 0.5);
            Covering.EndOffset = Math.Clamp(EndOffsetSlider.Value / perWire, 0, 0.5);
        }
        else
        {
            // In percentage mode, 25 becomes 0.25. This branch has no clamping.
            Covering.StartOffset = StartOffsetSlider.Value / 100.0;
            Covering.EndOffset = EndOffsetSlider.Value / 100.0;
        }
        Covering.Thickness = ThicknessSlider.Value;
        Covering.Opacity = OpacitySlider.Value / 100.0;
        Covering.Label = LabelTextBox.Text;
        Covering.ShowLabel = ShowLabelCheck.IsChecked == true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The first apply brings Covering in line with the controls before the fit prompt reads
        // its size and compares labels.
        ApplyToCovering();
        if (!ConfirmFitOnOk()) return;
        ApplyToCovering();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        WasDeleted = true;
        // Delete closes with a true result too. WasDeleted tells the caller to remove the covering
        // rather than save it.
        DialogResult = true;
    }
}
