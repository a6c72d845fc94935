/*
 * Edits one FormboardSheet in a settings window: the constructor fills the controls from the
 * sheet, its formboard data and its schematic data, and CommitChanges (called by Apply and OK)
 * writes them back. Nothing on the sheet changes until a commit. The _isLoading flag is true
 * during construction and around programmatic control updates, so change handlers such as
 * CustomSize_Changed and Units_Changed skip their work. Sizes are stored in points, at 72 per
 * inch, and shown in inches or millimeters. Public properties and the Applied event let the caller
 * read one-shot choices, such as which styles to push onto existing elements; the dialog clears
 * these after each commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using MessageBox = IxdeLor.Views.ThemedMessageBox;

namespace IxdeLor.Views
{
    public partial class SheetPropertiesDialog : Window
    {
        /// <summary>
        /// Shown when the sheet has no saved notice text, restored by the reset button, and saved
        /// in place of a blank text box on commit.
        /// </summary>
        private const string DefaultNotice =
            "PROPRIETARY AND CONFIDENTIAL: THE INFORMATION CONTAINED IN THIS DRAWING IS THE SOLE PROPERTY OF THE COMPANY. "
            + "ANY REPRODUCTION IN PART OR AS A WHOLE WITHOUT THE WRITTEN PERMISSION OF THE COMPANY IS PROHIBITED.";

        /// <summary>
        /// Stays null until the title block editor is opened; ApplyFormboardSettings copies it onto
        /// the sheet only when it is non-null.
        /// </summary>
        private TitleBlockData _titleBlockDraft;
        private readonly FormboardSheet _sheet;
        /// <summary>
        /// Null unless the sheet is a formboard with formboard data when the dialog opens, so every
        /// use goes through a null check.
        /// </summary>
        private ConnectionTableStylingDialog _tableStyling;

        /// <summary>
        /// These four switches are read by the caller after a commit; the dialog itself never
        /// stores them on the sheet.
        /// </summary>
        public bool CanvasShowPinNumbers => CanvasShowPinNumbersCheck.IsChecked == true;
        public bool CanvasShowComponentValues => CanvasShowComponentValuesCheck.IsChecked == true;
        public bool CanvasShowWireLabels => CanvasShowWireLabelsCheck.IsChecked == true;
        public bool CanvasDotGrid => CanvasDotGridCheck.IsChecked == true;

        /// <summary>The schematic style defaults that should also be pushed onto existing elements.</summary>
        public SchematicStyleParts StylesToApplyToExisting =>
            (ApplyPinStyleCheck.IsChecked == true ? SchematicStyleParts.PinStyle : 0)
            | (ApplyBlockStyleCheck.IsChecked == true ? SchematicStyleParts.BlockStyle : 0)
            | (ApplyConnectorStyleCheck.IsChecked == true ? SchematicStyleParts.ConnectorStyle : 0)
            | (ApplyRingTerminalStyleCheck.IsChecked == true ? SchematicStyleParts.RingTerminalStyle : 0)
            | (ApplyShowManufacturerCheck.IsChecked == true ? SchematicStyleParts.ShowManufacturer : 0);

        /// <summary>
        /// Indices in each list must follow the order of the matching enum's values, because
        /// ApplyCanvasSettings casts the selected index straight back to the enum.
        /// </summary>
        private void InitializeCanvasSettings()
        {
            // A sheet without schematic data shows the defaults of a fresh SchematicData, which is
            // not attached to the sheet here.
            var data = _sheet.SchematicData ?? new SchematicData();
            FillCombo(CanvasPinStyleCombo, (int)data.DefaultPinStyle,
                "Circle", "Square", "Dash", "Cross", "Diamond");
            FillCombo(CanvasBlockStyleCombo, (int)data.DefaultBlockStyle,
                "Rectangle", "Rounded Rectangle", "Notched IC", "Pentagon", "Hexagon", "Chamfered", "Cloud");
            FillCombo(CanvasConnectorStyleCombo, (int)data.DefaultConnectorStyle,
                "Rectangle", "D-Sub", "Circular", "Military", "Edge Card", "Terminal Block", "Modular");
            FillCombo(CanvasRingTerminalStyleCombo, (int)data.DefaultRingTerminalStyle,
                "Ring", "Half Ring", "Fork", "Hook", "Blade", "Pin", "Bullet", "Butt", "Earth Ground Lug (stamped)");
            CanvasShowManufacturerCheck.IsChecked = data.DefaultShowManufacturer;
            // Starting view: pin numbers, component values and wire labels on, dot grid off. The
            // caller can call LoadCanvasView afterwards to show its own values.
            LoadCanvasView(true, true, true, false);

            static void FillCombo(ComboBox combo, int selected, params string[] names)
            {
                foreach (var name in names)
                    combo.Items.Add(name);
                // A stored value outside the list falls back to the first entry. For example, a
                // pin style of 7 with five names selects index 0, "Circle".
                combo.SelectedIndex = selected >= 0 && selected < names.Length ? selected : 0;
            }
        }

        /// <summary>
        /// Only sets the check boxes; the values go back to the caller through the Canvas*
        /// properties.
        /// </summary>
        public void LoadCanvasView(bool showPinNumbers, bool showComponentValues, bool showWireLabels, bool dotGrid)
        {
            CanvasShowPinNumbersCheck.IsChecked = showPinNumbers;
            CanvasShowComponentValuesCheck.IsChecked = showComponentValues;
            CanvasShowWireLabelsCheck.IsChecked = showWireLabels;
            CanvasDotGridCheck.IsChecked = dotGrid;
        }

        private void ApplyCanvasSettings()
        {
            // Schematic defaults are written only when the sheet is a schematic after ApplyChanges
            // has set the new type.
            if (_sheet.SheetType != SheetType.Schematic) return;

            var data = _sheet.SchematicData ??= new SchematicData();
            // A combo with no selection (index -1) leaves the stored default as it was.
            if (CanvasPinStyleCombo.SelectedIndex >= 0)
                data.DefaultPinStyle = (PinStyle)CanvasPinStyleCombo.SelectedIndex;
            if (CanvasBlockStyleCombo.SelectedIndex >= 0)
                data.DefaultBlockStyle = (BlockStyle)CanvasBlockStyleCombo.SelectedIndex;
            if (CanvasConnectorStyleCombo.SelectedIndex >= 0)
                data.DefaultConnectorStyle = (ConnectorStyle)CanvasConnectorStyleCombo.SelectedIndex;
            if (CanvasRingTerminalStyleCombo.SelectedIndex >= 0)
                data.DefaultRingTerminalStyle = (RingTerminalStyle)CanvasRingTerminalStyleCombo.SelectedIndex;
            data.DefaultShowManufacturer = CanvasShowManufacturerCheck.IsChecked == true;
        }

        /// <summary>
        /// These boxes request a one-time push onto existing elements. They are cleared after each
        /// commit so a second Apply does not push again.
        /// </summary>
        private void ClearApplyToSheetChecks()
        {
            ApplyPinStyleCheck.IsChecked = ApplyBlockStyleCheck.IsChecked = ApplyConnectorStyleCheck.IsChecked =
                ApplyRingTerminalStyleCheck.IsChecked = ApplyShowManufacturerCheck.IsChecked = false;
        }

        private void ManageWireAttributeLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Opens the library editor modally. This dialog reads nothing back from it.
            new WireAttributeLibraryDialog { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Combo index 1 means Toyota; any other index, including no selection, means ANSI_NEMA.
        /// </summary>
        public ColorCodeStandard SelectedColorCodeStandard =>
            ColorCodeStandardCombo.SelectedIndex == 1 ? ColorCodeStandard.Toyota : ColorCodeStandard.ANSI_NEMA;

        public bool ShowWaypoints => ShowWaypointsCheck.IsChecked == true;
        public bool ApplyConnectorScaleToExisting => ApplyConnectorScaleCheck.IsChecked == true;
        public bool ApplyFontToExisting => ApplyFontToElementsCheck.IsChecked == true;
        /// <summary>
        /// Set by ApplyFormboardSettings when a non-blank font differing from the stored default
        /// was saved.
        /// </summary>
        public bool TableFontChanged { get; private set; }

        /// <summary>
        /// Runs after LoadSheetData in the constructor, so on formboard sheets the ruler check set
        /// here replaces the sheet-level value loaded there.
        /// </summary>
        private void InitializeFormboardSettings(ColorCodeStandard standard, bool waypoints)
        {
            // The visibility switches are shown on the Formboard tab.
            ((Panel)VisibilitySection.Parent).Children.Remove(VisibilitySection);
            // A WPF element can have only one logical parent, so the section is detached from its
            // XAML panel before becoming the host's content.
            FormboardVisibilityHost.Content = VisibilitySection;

            // A sheet without formboard data shows the defaults of a new FormboardData, which is
            // not attached to the sheet here.
            var fb = _sheet.FormboardData ?? new FormboardData();
            ColorCodeStandardCombo.SelectedIndex = standard == ColorCodeStandard.Toyota ? 1 : 0;
            ShowCoveringsCheck.IsChecked = fb.ShowCoverings;
            ShowWaypointsCheck.IsChecked = waypoints;
            ShowFineGridCheck.IsChecked = fb.ShowAltGrid;
            if (_sheet.SheetType == SheetType.Formboard)
                ShowRulerCheck.IsChecked = fb.ShowRulers;

            // Each item keeps its scale in Tag, and ApplyFormboardSettings reads the value from
            // there. For example, 1.25 is shown as "125%".
            foreach (var scale in new[] { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 4.0 })
            {
                var item = new ComboBoxItem { Content = $"{scale * 100:0}%", Tag = scale };
                ConnectorScaleCombo.Items.Add(item);
                // A 0.001 tolerance absorbs floating-point drift in the stored scale.
                if (Math.Abs(scale - fb.DefaultConnectorScale) < 0.001)
                    ConnectorScaleCombo.SelectedItem = item;
            }
            // For example, a stored 1.125 matches no preset, so an extra item "112.5%" is added
            // and selected.
            if (ConnectorScaleCombo.SelectedItem == null)
            {
                // Keep a scale that is not one of the presets.
                var custom = new ComboBoxItem
                {
                    Content = $"{fb.DefaultConnectorScale * 100:0.##}%",
                    Tag = fb.DefaultConnectorScale
                };
                ConnectorScaleCombo.Items.Add(custom);
                ConnectorScaleCombo.SelectedItem = custom;
            }

            foreach (var font in new[] { "Ubuntu Mono", "Segoe UI", "Arial", "Helvetica", "Verdana", "Calibri",
                                         "Cambria", "Times New Roman", "Georgia", "Consolas", "Courier New" })
                DefaultFontCombo.Items.Add(font);
            // Set through Text rather than by selecting an item.
            DefaultFontCombo.Text = fb.DefaultFont;
            DefaultFontSizeBox.Text = fb.DefaultFontSize.ToString("0.##");
            foreach (var weight in new[] { "Light", "Regular", "Medium", "SemiBold", "Bold" })
                DefaultFontWeightCombo.Items.Add(weight);
            // A stored weight that is not one of these five names leaves the combo with no
            // selection, and ApplyFormboardSettings then keeps the stored weight.
            DefaultFontWeightCombo.SelectedItem = fb.DefaultFontWeight;
        }

        private void SheetType_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Also raised while the constructor fills the combo; the constructor calls
            // UpdateSettingsSections itself once loading ends.
            if (!_isLoading)
                UpdateSettingsSections();
        }

        /// <summary>
        /// Switches only what is visible. The sheet's type changes only when ApplyChanges runs.
        /// </summary>
        private void UpdateSettingsSections()
        {
            // Index 0 is "Formboard", matching the order in which LoadSheetData fills the combo.
            bool formboard = SheetTypeCombo.SelectedIndex == 0;
            FormboardTab.Visibility = VisibilitySection.Visibility = formboard ? Visibility.Visible : Visibility.Collapsed;
            CanvasTab.Visibility = formboard ? Visibility.Collapsed : Visibility.Visible;

            // The color scheme section moves to whichever tab is showing.
            var host = formboard ? FormboardColorSchemeHost : CanvasColorSchemeHost;
            if (host.Content != ColorSchemeSection)
            {
                // Both hosts are emptied first so the section is released from its current parent
                // before it is assigned to the other host.
                FormboardColorSchemeHost.Content = CanvasColorSchemeHost.Content = null;
                host.Content = ColorSchemeSection;
            }

            Title = SettingsTitle.Text = formboard ? "Sheet & Formboard Settings" : "Sheet & Canvas Settings";
            // For schematic sheets the selection resets to the first tab.
            if (!formboard)
                SettingsTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Skipped for schematic sheets and for formboard sheets without data. Runs after
        /// ApplyChanges has set the sheet's new size and type.
        /// </summary>
        private void ApplyFormboardSettings()
        {
            if (_sheet.SheetType != SheetType.Formboard || _sheet.FormboardData == null) return;

            var fb = _sheet.FormboardData;
            // A square sheet counts as landscape.
            fb.Orientation = _sheet.Width >= _sheet.Height ? SheetOrientation.Landscape : SheetOrientation.Portrait;
            // The custom size is stored in the units chosen in the dialog (inches or millimeters),
            // not in points.
            fb.CustomWidth = PointsToDisplay(_sheet.Width);
            fb.CustomHeight = PointsToDisplay(_sheet.Height);

            // Match a print size preset in either orientation.
            fb.PrintSize = FormboardPrintSize.Custom;
            foreach (var printSize in Enum.GetValues<FormboardPrintSize>())
            {
                if (printSize == FormboardPrintSize.Custom) continue;
                var (pw, ph) = PrintSizeHelper.GetPdfSizePoints(printSize);
                // Compares short side with short side and long side with long side, within 1
                // point. For example, a 792 x 612 sheet matches a preset of 612 x 792.
                if (Math.Abs(Math.Min(pw, ph) - Math.Min(_sheet.Width, _sheet.Height)) < 1
                    && Math.Abs(Math.Max(pw, ph) - Math.Max(_sheet.Width, _sheet.Height)) < 1)
                {
                    // If no preset matches, PrintSize stays Custom.
                    fb.PrintSize = printSize;
                    break;
                }
            }

            fb.ShowCoverings = ShowCoveringsCheck.IsChecked == true;
            fb.ShowAltGrid = ShowFineGridCheck.IsChecked == true;
            fb.ShowRulers = ShowRulerCheck.IsChecked == true;
            if (ConnectorScaleCombo.SelectedItem is ComboBoxItem { Tag: double scale })
                fb.DefaultConnectorScale = scale;

            var font = DefaultFontCombo.Text.Trim();
            // Computed before the assignment below; after it, the stored font would always equal
            // the text and the flag would always be false.
            TableFontChanged = !string.IsNullOrWhiteSpace(font) && fb.DefaultFont != font;
            if (!string.IsNullOrWhiteSpace(font))
                fb.DefaultFont = font;
            // Blank, unparsable, infinite, NaN, zero and negative sizes leave the stored size as
            // it was.
            if (double.TryParse(DefaultFontSizeBox.Text, out var fontSize) && double.IsFinite(fontSize) && fontSize > 0)
                fb.DefaultFontSize = fontSize;
            if (DefaultFontWeightCombo.SelectedItem is string weight)
                fb.DefaultFontWeight = weight;

            // The draft goes through the serializer round trip again, so the sheet gets its own
            // instance rather than the object the editor works on.
            if (_titleBlockDraft != null)
                fb.TitleBlock = ProjectFileService.DeserializeFragment<TitleBlockData>(
                    ProjectFileService.SerializeFragment(_titleBlockDraft));
        }

        private void EditTitleBlock_Click(object sender, RoutedEventArgs e)
        {
            // Edits go to a copy that reaches the sheet only when the settings are applied.
            _titleBlockDraft ??= ProjectFileService.DeserializeFragment<TitleBlockData>(
                ProjectFileService.SerializeFragment(_sheet.FormboardData?.TitleBlock ?? new TitleBlockData()));
            // The editor's show switch writes straight to ShowTitleBlockCheck, which ApplyChanges
            // saves as ShowTitleBlock.
            new TitleBlockPropertiesDialog(_titleBlockDraft, ShowTitleBlockCheck.IsChecked == true,
                show => ShowTitleBlockCheck.IsChecked = show, null, "Formboard") { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Stays true after a later Cancel, because Apply has already changed the sheet.
        /// </summary>
        public bool WasApplied { get; private set; }
        /// <summary>
        /// Starts true so handlers raised while InitializeComponent and the loaders fill controls
        /// do nothing.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// The order matters. Sheet data is loaded before the formboard settings so the ruler check
        /// can be overridden there. The guard is lifted before UpdateSettingsSections so later type
        /// changes are handled.
        /// </summary>
        public SheetPropertiesDialog(FormboardSheet sheet, ColorCodeStandard colorCodeStandard = ColorCodeStandard.ANSI_NEMA, bool showWaypoints = false)
        {
            _sheet = sheet;
            InitializeComponent();
            LoadSheetData();
            InitializeFormboardSettings(colorCodeStandard, showWaypoints);
            InitializeCanvasSettings();
            InitializeTablesTab();
            _isLoading = false;
            UpdateSettingsSections();
        }

        private void LoadSheetData()
        {
            SheetNameBox.Text = _sheet.Name;
            // The sheet-type items are added in code; index 1 is Schematic, and ApplyChanges and
            // UpdateSettingsSections rely on this order.
            SheetTypeCombo.Items.Clear();
            SheetTypeCombo.Items.Add("Formboard");
            SheetTypeCombo.Items.Add("Schematic");
            SheetTypeCombo.SelectedIndex = _sheet.SheetType == SheetType.Schematic ? 1 : 0;

            // Sheet size presets.
            SizeSelector.Items.Clear();
            foreach (var (name, _) in FormboardSheet.StandardSizes)
                SizeSelector.Items.Add(name);
            // "Custom" is always the last item, which is how the code elsewhere selects it by
            // Items.Count - 1.
            SizeSelector.Items.Add("Custom");

            bool isStandard = false;
            for (int i = 0; i < FormboardSheet.StandardSizes.Length; i++)
            {
                var size = FormboardSheet.StandardSizes[i].Item2;
                // A 1-point tolerance absorbs rounding in stored sizes.
                if (Math.Abs(size.Width - _sheet.Width) < 1 && Math.Abs(size.Height - _sheet.Height) < 1)
                {
                    SizeSelector.SelectedIndex = i;
                    isStandard = true;
                    break;
                }
                // Try rotated
                if (Math.Abs(size.Height - _sheet.Width) < 1 && Math.Abs(size.Width - _sheet.Height) < 1)
                {
                    SizeSelector.SelectedIndex = i;
                    isStandard = true;
                    break;
                }
            }

            if (!isStandard)
                SizeSelector.SelectedIndex = SizeSelector.Items.Count - 1;

            // Width/Height in chosen units
            UnitsCombo.Items.Clear();
            UnitsCombo.Items.Add("Inches");
            UnitsCombo.Items.Add("Millimeters");
            // Every unit other than inches is shown as millimeters.
            UnitsCombo.SelectedIndex = SheetMeasurementSettings.UnitOf(_sheet) != LengthUnit.Inches ? 1 : 0;

            // Runs after the units combo is set, because the conversion depends on IsMetric.
            UpdateWidthHeightDisplay();

            // Orientation
            if (_sheet.Width >= _sheet.Height)
                LandscapeRadio.IsChecked = true;
            else
                PortraitRadio.IsChecked = true;

            UpdateSizeInfo();

            // Grid
            ShowGridCheck.IsChecked = _sheet.ShowGrid;
            // Setting the slider raises GridSpacing_Changed, which also sets the label; the
            // explicit line keeps the label right even so.
            GridSpacingSlider.Value = _sheet.GridSpacing;
            GridSpacingLabel.Text = $"{_sheet.GridSpacing:F0}";
            SnapToGridCheck.IsChecked = _sheet.SnapToGrid;
            ShowRulerCheck.IsChecked = _sheet.ShowRuler;

            var fb = _sheet.FormboardData;
            VisibilitySection.Visibility = _sheet.SheetType == SheetType.Formboard
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Without formboard data, these defaults are shown: wires, dimensions, title block and
            // wire counts on; wire labels, diameter labels and zones off.
            ShowWiresCheck.IsChecked = fb?.ShowWires ?? true;
            ShowWireLabelsCheck.IsChecked = fb?.DefaultShowWireLabels ?? false;
            ShowDimensionsCheck.IsChecked = fb?.ShowDimensions ?? true;
            ShowTitleBlockCheck.IsChecked = fb?.ShowTitleBlock ?? true;
            ShowDiameterLabelsCheck.IsChecked = fb?.ShowDiameterLabels ?? false;
            ShowWireCountLabelsCheck.IsChecked = fb?.ShowWireCountLabels ?? true;
            ShowZonesCheck.IsChecked = fb?.ShowDrawingZones ?? false;
            ZoneStyleCombo.Items.Clear();
            ZoneStyleCombo.Items.Add("Alpha-Numeric (A1, B2, etc.)");
            ZoneStyleCombo.Items.Add("Numeric Only");
            ZoneStyleCombo.SelectedIndex = fb?.ZoneStyle == DrawingZoneStyle.NumericOnly ? 1 : 0;

            // Release state and the proprietary drawing notice.
            DrawingStatusCombo.Items.Clear();
            // Items are added in enum value order, so for values 0, 1, 2 and so on, the index cast
            // below and the cast in ChosenStatus map one to one.
            foreach (DrawingStatus status in Enum.GetValues(typeof(DrawingStatus)))
                DrawingStatusCombo.Items.Add(DrawingRelease.DisplayName(status));
            DrawingStatusCombo.SelectedIndex = (int)DrawingRelease.StatusOf(_sheet);
            WatermarkOnCanvasCheck.IsChecked = CanvasReleaseDisplay.Show;
            // An unset value (null) counts as on; only an explicit false turns the print watermark
            // off.
            WatermarkInPrintCheck.IsChecked = _sheet.ShowStatusWatermarkInPrint != false;
            ShowScaleBarCheck.IsChecked = _sheet.ShowScaleBar == true;
            // Falls back to the title block's approver, then to an empty box.
            ReleasedByBox.Text = _sheet.ReleasedBy ?? DrawingRelease.TitleBlockOf(_sheet)?.ApprovedBy ?? "";
            UpdateDrawingStatusInfo();

            ShowNoticeCheck.IsChecked = _sheet.ShowProprietaryNotice;
            NoticeTextBox.Text = string.IsNullOrWhiteSpace(_sheet.ProprietaryNoticeText)
                ? DefaultNotice
                : _sheet.ProprietaryNoticeText;
            // The notice controls are editable only while the notice is switched on;
            // ShowNotice_Changed keeps them in step after loading.
            NoticeTextBox.IsEnabled = _sheet.ShowProprietaryNotice;
            ResetNoticeButton.IsEnabled = _sheet.ShowProprietaryNotice;
            NoticePositionCombo.Items.Clear();
            NoticePositionCombo.Items.Add("Bottom Left");
            NoticePositionCombo.Items.Add("Bottom Right");
            NoticePositionCombo.Items.Add("Top Left");
            NoticePositionCombo.Items.Add("Top Right");
            // Indices 0 to 3 must follow the NoticePosition enum order, because ApplyChanges casts
            // the index back.
            NoticePositionCombo.SelectedIndex = (int)_sheet.ProprietaryNoticePosition;
            NoticePositionCombo.IsEnabled = _sheet.ShowProprietaryNotice;

            // Background
            BackgroundSelector.Items.Clear();
            BackgroundSelector.Items.Add("White");
            BackgroundSelector.Items.Add("Light Gray");
            BackgroundSelector.Items.Add("Dark");
            BackgroundSelector.Items.Add("Blueprint");

            // Colors other than these three select White, and applying then writes "#FFFFFF".
            switch (_sheet.BackgroundColor)
            {
                case "#F5F5F7": BackgroundSelector.SelectedIndex = 1; break;
                case "#1E1E2E": BackgroundSelector.SelectedIndex = 2; break;
                case "#1A237E": BackgroundSelector.SelectedIndex = 3; break;
                default: BackgroundSelector.SelectedIndex = 0; break;
            }
        }

        private void SizeSelector_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The guard also stops this handler when CustomSize_Changed switches the selection to
            // Custom.
            if (_isLoading || SizeSelector.SelectedIndex < 0) return;

            // Standard sheet size selected (other than Custom) — apply dimensions and update other controls
            if (SizeSelector.SelectedIndex < FormboardSheet.StandardSizes.Length)
            {
                var (_, size) = FormboardSheet.StandardSizes[SizeSelector.SelectedIndex];
                bool isLandscape = LandscapeRadio.IsChecked == true;

                // Guarded so the text changes below do not run CustomSize_Changed, which could
                // switch the selection to Custom.
                _isLoading = true;

                // The current orientation radio decides which side is the width. For example, a
                // 612 x 792 size in landscape gives w = 792 and h = 612, shown in inches as 11.00
                // and 8.50.
                var w = isLandscape ? Math.Max(size.Width, size.Height) : Math.Min(size.Width, size.Height);
                var h = isLandscape ? Math.Min(size.Width, size.Height) : Math.Max(size.Width, size.Height);

                WidthBox.Text = PointsToDisplay(w).ToString("F2");
                HeightBox.Text = PointsToDisplay(h).ToString("F2");

                _isLoading = false;
                UpdateSizeInfo();
            }
        }

        /// <summary>
        /// Raised for edits to either box. Programmatic updates set _isLoading first and are
        /// skipped here.
        /// </summary>
        private void CustomSize_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isLoading) return;

            // Check if changed dims still match a standard size
            if (SizeSelector.SelectedIndex < FormboardSheet.StandardSizes.Length
                && double.TryParse(WidthBox.Text, out var wDisplay)
                && double.TryParse(HeightBox.Text, out var hDisplay))
            {
                var w = DisplayToPoints(wDisplay); var h = DisplayToPoints(hDisplay);
                bool stillStandard = false;
                for (int i = 0; i < FormboardSheet.StandardSizes.Length; i++)
                {
                    var size = FormboardSheet.StandardSizes[i].Item2;
                    // Either orientation of a preset counts as still standard.
                    if ((Math.Abs(size.Width - w) < 1 && Math.Abs(size.Height - h) < 1) ||
                        (Math.Abs(size.Height - w) < 1 && Math.Abs(size.Width - h) < 1))
                    {
                        stillStandard = true;
                        break;
                    }
                }
                if (!stillStandard)
                {
                    _isLoading = true;
                    SizeSelector.SelectedIndex = SizeSelector.Items.Count - 1; // "Custom"
                    _isLoading = false;
                }
            }

            // Auto-detect orientation
            if (double.TryParse(WidthBox.Text, out var wChk) && double.TryParse(HeightBox.Text, out var hChk))
            {
                _isLoading = true;
                LandscapeRadio.IsChecked = wChk >= hChk;
                PortraitRadio.IsChecked = wChk < hChk;
                _isLoading = false;
            }

            UpdateSizeInfo();
        }

        /// <summary>
        /// Swaps the two boxes only when the radio disagrees with them, so the event raised by the
        /// other radio of the pair finds nothing to do.
        /// </summary>
        private void Orientation_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            if (double.TryParse(WidthBox.Text, out var w) && double.TryParse(HeightBox.Text, out var h))
            {
                bool isLandscape = LandscapeRadio.IsChecked == true;
                bool currentLandscape = w >= h;

                if (isLandscape != currentLandscape)
                {
                    // Swap width and height
                    _isLoading = true;
                    // The swapped values are written as F2, so more precise typed values are
                    // rounded here.
                    WidthBox.Text = h.ToString("F2");
                    HeightBox.Text = w.ToString("F2");
                    _isLoading = false;
                    UpdateSizeInfo();
                }
            }
        }

        private void GridSpacing_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise this while the XAML is still loading, before the label exists.
            if (GridSpacingLabel != null)
                GridSpacingLabel.Text = $"{e.NewValue:F0}";
        }

        private void UpdateSizeInfo()
        {
            // Called from handlers that can run before all controls exist, hence the null checks.
            if (SizeInfoText == null) return;
            if (double.TryParse(WidthBox?.Text, out var wd) && double.TryParse(HeightBox?.Text, out var hd))
            {
                var w = DisplayToPoints(wd); var h = DisplayToPoints(hd);
                // Converts through points to give both systems. For example, 612 x 792 points
                // gives 8.5" x 11.0" (216mm x 279mm).
                var widthInches = w / 72;
                var heightInches = h / 72;
                var widthMm = widthInches * 25.4;
                var heightMm = heightInches * 25.4;
                SizeInfoText.Text = $"{widthInches:F1}\" x {heightInches:F1}\" ({widthMm:F0}mm x {heightMm:F0}mm)";
            }
        }

        private void Units_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;

            // Convert values when switching units
            var oldMultiplier =
                e.RemovedItems.Count > 0 && (string)e.RemovedItems[0] == "Millimeters" ? 72.0 / 25.4 : 72.0;

            // For example, 8.50 inches becomes 612 points, then 215.9000 mm. If the text does not
            // parse, the sheet's stored size is used.
            double w = double.TryParse(WidthBox.Text, out var wM) ? wM * oldMultiplier : _sheet.Width;
            double h = double.TryParse(HeightBox.Text, out var hM) ? hM * oldMultiplier : _sheet.Height;

            _isLoading = true;
            // Four decimals keep repeated unit switches from piling up rounding error.
            WidthBox.Text = PointsToDisplay(w).ToString("F4");
            HeightBox.Text = PointsToDisplay(h).ToString("F4");
            WidthUnitLabel.Text = HeightUnitLabel.Text = IsMetric ? "mm" : "in";
            _isLoading = false;
            UpdateSizeInfo();
        }

        /// <summary>
        /// UnitsCombo can be null while the XAML is loading; the comparison is then false and
        /// inches are used.
        /// </summary>
        private bool IsMetric => UnitsCombo?.SelectedIndex == 1;

        /// <summary>
        /// 72 points per inch: 72 points shows as 1 in, or as 25.4 mm.
        /// </summary>
        private double PointsToDisplay(double points) => IsMetric ? points / 72.0 * 25.4 : points / 72.0;
        private double DisplayToPoints(double display) => IsMetric ? display / 25.4 * 72.0 : display * 72.0;

        private void UpdateWidthHeightDisplay()
        {
            var unit = IsMetric ? "mm" : "in";
            if (WidthUnitLabel != null) WidthUnitLabel.Text = unit;
            if (HeightUnitLabel != null) HeightUnitLabel.Text = unit;

            // The previous flag is restored rather than cleared, so a call made during
            // construction leaves the guard on.
            var old = _isLoading; _isLoading = true;
            WidthBox.Text = PointsToDisplay(_sheet.Width).ToString("F4");
            HeightBox.Text = PointsToDisplay(_sheet.Height).ToString("F4");
            _isLoading = old;
        }

        /// <summary>
        /// Raised on every commit, from both Apply and OK, after the sheet has been updated and
        /// before the one-shot check boxes are cleared.
        /// </summary>
        public event Action Applied;

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            CommitChanges();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            CommitChanges();
            // Setting DialogResult closes the modal dialog after the changes are saved.
            DialogResult = true;
        }

        /// <summary>
        /// False when the Tables tab was never built.
        /// </summary>
        public bool TableStylingFontChanged => _tableStyling?.FontChanged ?? false;

        /// <summary>Hosts the connection table styling controls in the Tables tab. The tab is
        /// hidden unless the sheet is a formboard with formboard data.</summary>
        private void InitializeTablesTab()
        {
            if (_sheet.SheetType != SheetType.Formboard || _sheet.FormboardData == null)
            {
                TablesTab.Visibility = Visibility.Collapsed;
                return;
            }

            _tableStyling = new ConnectionTableStylingDialog(_sheet.FormboardData);
            // The styling controls are moved out of their own window and shown inside this one.
            TablesHost.Content = _tableStyling.DetachForEmbedding();
            // The donor window is never shown; it is closed together with this dialog.
            var donor = _tableStyling;
            // An InvalidOperationException from closing the donor window is caught and ignored.
            Closed += (_, _) => { try { donor.Close(); } catch (InvalidOperationException) { } };
        }

        /// <summary>Brings the Tables tab forward when it is available.</summary>
        public void ShowTablesTab()
        {
            // Does nothing when the tab is hidden, which happens for schematic sheets and
            // formboard sheets without data.
            if (TablesTab.Visibility == Visibility.Visible)
                SettingsTabs.SelectedItem = TablesTab;
        }

        private void CommitChanges()
        {
            // Pull the Tables tab's style changes into _sheet.FormboardData *before*
            // ApplyFormboardSettings overwrites it with the rest of the sheet's settings.
            if (_sheet.SheetType == SheetType.Formboard)
                _tableStyling?.ApplyToData();

            ApplyChanges();
            // Handlers of Applied read the public properties here, while the one-shot check boxes
            // still hold the user's choices.
            WasApplied = true;
            Applied?.Invoke();
            // Resetting after the event stops the same style, scale or font push from repeating on
            // the next Apply.
            ApplyConnectorScaleCheck.IsChecked = false;
            ApplyFontToElementsCheck.IsChecked = false;
            ClearApplyToSheetChecks();
        }

        private void ApplyChanges()
        {
            // The name is saved exactly as typed, without trimming.
            _sheet.Name = SheetNameBox.Text;

            var newType = SheetTypeCombo.SelectedIndex == 1 ? SheetType.Schematic : SheetType.Formboard;
            // Data for the previous type is kept; only missing data for the new type is created.
            if (newType != _sheet.SheetType)
            {
                _sheet.SheetType = newType;
                if (newType == SheetType.Schematic && _sheet.SchematicData == null)
                    _sheet.SchematicData = new SchematicData();
                else if (newType == SheetType.Formboard && _sheet.FormboardData == null)
                    _sheet.FormboardData = new FormboardData();
            }

            // Size
            if (double.TryParse(WidthBox.Text, out var wDisplay) && double.TryParse(HeightBox.Text, out var hDisplay))
            {
                var w = DisplayToPoints(wDisplay); var h = DisplayToPoints(hDisplay);
                _sheet.Size = new Size2D(w, h);
            }

            SheetMeasurementSettings.Apply(
                _sheet,
                IsMetric ? LengthUnit.Millimeters : LengthUnit.Inches);

            _sheet.ShowGrid = ShowGridCheck.IsChecked == true;
            _sheet.GridSpacing = GridSpacingSlider.Value;
            _sheet.SnapToGrid = SnapToGridCheck.IsChecked == true;
            _sheet.ShowRuler = ShowRulerCheck.IsChecked == true;
            // Runs after the type and size are set, so a sheet just switched to formboard gets
            // these settings and a matching print size.
            ApplyFormboardSettings();
            ApplyCanvasSettings();

            // Zones are written whenever formboard data exists, even on schematic sheets. Turning
            // zones on creates formboard data if none exists.
            if (ShowZonesCheck.IsChecked == true || _sheet.FormboardData != null)
            {
                _sheet.FormboardData ??= new FormboardData();
                _sheet.FormboardData.ShowDrawingZones = ShowZonesCheck.IsChecked == true;
                _sheet.FormboardData.ZoneStyle = ZoneStyleCombo.SelectedIndex == 1
                    ? DrawingZoneStyle.NumericOnly
                    : DrawingZoneStyle.AlphaNumeric;
            }

            // This may ask the user to confirm a release. Declining reverts only the status; the
            // other settings in this commit are still saved.
            ApplyDrawingStatus();

            if (_sheet.SheetType == SheetType.Formboard && _sheet.FormboardData != null)
            {
                var fb = _sheet.FormboardData;
                fb.ShowWires = ShowWiresCheck.IsChecked == true;
                fb.DefaultShowWireLabels = ShowWireLabelsCheck.IsChecked == true;
                fb.ShowDimensions = ShowDimensionsCheck.IsChecked == true;
                fb.ShowTitleBlock = ShowTitleBlockCheck.IsChecked == true;
                fb.ShowDiameterLabels = ShowDiameterLabelsCheck.IsChecked == true;
                fb.ShowWireCountLabels = ShowWireCountLabelsCheck.IsChecked == true;
            }

            _sheet.BackgroundColor = BackgroundSelector.SelectedIndex switch
            {
                0 => "#FFFFFF",
                1 => "#F5F5F7",
                2 => "#1E1E2E",
                3 => "#1A237E",
                _ => _sheet.BackgroundColor
            };

            CanvasReleaseDisplay.Show = WatermarkOnCanvasCheck.IsChecked == true;
            // Saved as null when on and false when off, matching the rule used when loading.
            _sheet.ShowStatusWatermarkInPrint = WatermarkInPrintCheck.IsChecked == true ? null : false;
            // Saved as true when on and null when off.
            _sheet.ShowScaleBar = ShowScaleBarCheck.IsChecked == true ? true : null;
            _sheet.ShowProprietaryNotice = ShowNoticeCheck.IsChecked == true;
            _sheet.ProprietaryNoticeText = string.IsNullOrWhiteSpace(NoticeTextBox.Text)
                ? DefaultNotice
                : NoticeTextBox.Text.Trim();
            // No selection keeps the stored position.
            if (NoticePositionCombo.SelectedIndex >= 0)
                _sheet.ProprietaryNoticePosition = (NoticePosition)NoticePositionCombo.SelectedIndex;

            // Stamped on every commit, even if no value changed.
            _sheet.ModifiedAt = DateTime.Now;
        }

        /// <summary>True when Release as chosen up above and the sheet is now locked.</summary>
        public bool ReleasedNow { get; private set; }

        /// <summary>
        /// No selection (index -1) is read as the first status value.
        /// </summary>
        private DrawingStatus ChosenStatus => (DrawingStatus)Math.Max(0, DrawingStatusCombo.SelectedIndex);

        private void DrawingStatus_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            UpdateDrawingStatusInfo();
        }

        /// <summary>Describes what the chosen state will stamp and enable the approver box for
        /// Released. When the sheet is already released, reads back what it is.</summary>
        private void UpdateDrawingStatusInfo()
        {
            var chosen = ChosenStatus;
            ReleasedByRow.Visibility = chosen == DrawingStatus.Released ? Visibility.Visible : Visibility.Collapsed;

            // The read-back summary applies only when the sheet is already released and Released
            // is still chosen; choosing another status describes that status instead.
            if (DrawingRelease.IsReleased(_sheet) && chosen == DrawingStatus.Released)
            {
                DrawingStatusInfo.Text = DrawingRelease.ReleasedSummary(_sheet)
                    + " The sheet is read-only; choose Draft to reopen it.";
                return;
            }

            DrawingStatusInfo.Text = chosen switch
            {
                DrawingStatus.Preliminary => WatermarkNote("Preliminary", "PRELIMINARY"),
                DrawingStatus.Released =>
                    $"Rev {DrawingRelease.RevisionOf(_sheet)} will be stamped RELEASED and the sheet becomes read-only until it "
                    + $"is reopened as a draft. An older released revision of this drawing in the project is marked SUPERSEDED.",
                _ => WatermarkNote("Draft", "DRAFT"),
            };
        }

        /// <summary>The watermark switches are independent, so the release note has to
        /// describe the combination that is actually on rather than assume all of them are.</summary>
        private string WatermarkNote(string status, string mark)
        {
            // Reads the check boxes as they are now, not the sheet's stored values, so the note
            // describes the pending choice.
            bool canvas = WatermarkOnCanvasCheck.IsChecked == true;
            bool print = WatermarkInPrintCheck.IsChecked == true;

            // Four cases: both marks on, print only, canvas only, or neither.
            if (canvas && print)
                return status + " sheets show a " + mark + " watermark on the canvas and on PDF and printed output.";
            if (print)
                return status + " sheets print with a " + mark + " watermark. It is hidden on the canvas.";
            return canvas
                ? $"The {mark} watermark shows on the canvas only. PDF and printed output will not be marked {mark}."
                : $"The {mark} watermark is off. PDF and printed output will not be marked {mark}.";
        }

        // Both watermark checkboxes report here so the status note follows them.
        private void StatusWatermark_Changed(object sender, RoutedEventArgs e)
        {
            // Guarded like the other handlers, so setting the check boxes during loading does not
            // update the note early.
            if (_isLoading) return;
            UpdateDrawingStatusInfo();
        }

        /// <summary>
        /// Three cases: keeping Released edits only the approver; a new Release asks for
        /// confirmation first; any other change is made through SetStatus.
        /// </summary>
        private void ApplyDrawingStatus()
        {
            var chosen = ChosenStatus;
            var current = DrawingRelease.StatusOf(_sheet);

            if (chosen == DrawingStatus.Released)
            {
                if (current == DrawingStatus.Released)
                {
                    // Already released: only the approver is editable.
                    _sheet.ReleasedBy = string.IsNullOrWhiteSpace(ReleasedByBox.Text)
                        ? null : ReleasedByBox.Text.Trim();
                    return;
                }

                var confirm = MessageBox.Show(
                    $"Release \"{_sheet.Name}\"?\n\nRev {DrawingRelease.RevisionOf(_sheet)} will be stamped RELEASED and the "
                    + "sheet becomes read-only until it is reopened as a draft.",
                    "Release Drawing", MessageBoxButton.YesNo, this);
                // Declining reverts the combo to the current status and leaves the sheet's release
                // state unchanged.
                if (confirm != MessageBoxResult.Yes)
                {
                    // Revert the combo without the release steps re-firing.
                    _isLoading = true;
                    DrawingStatusCombo.SelectedIndex = (int)current;
                    _isLoading = false;
                    UpdateDrawingStatusInfo();
                    return;
                }
                // The approver text is passed as typed.
                DrawingRelease.Release(_sheet, ReleasedByBox.Text);
                // Read by the caller after the dialog closes; it stays true after later commits.
                ReleasedNow = true;
            }
            else if (chosen != current)
                DrawingRelease.SetStatus(_sheet, chosen);

            // Refreshes the note so that after a release it shows the released summary.
            UpdateDrawingStatusInfo();
        }

        private void ShowNotice_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Runs only for user changes; LoadSheetData sets the enabled state itself while
            // loading.
            bool on = ShowNoticeCheck.IsChecked == true;
            NoticeTextBox.IsEnabled = on;
            ResetNoticeButton.IsEnabled = on;
            NoticePositionCombo.IsEnabled = on;
        }

        private void ResetNotice_Click(object sender, RoutedEventArgs e)
        {
            // Only refills the box; the sheet changes on the next commit.
            NoticeTextBox.Text = DefaultNotice;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without applying. Changes made by an earlier Apply click remain on the sheet.
            DialogResult = false;
        }
    }
}
