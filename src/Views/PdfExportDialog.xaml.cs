/*
 * Collects PDF export settings in a modal window. The constructor fills the controls from the
 * formboard data and sheet passed in, then event handlers keep enabled states, the custom size
 * boxes and the size summary text in step as choices change. _isInitializing makes several
 * handlers return early while code, not the user, sets control values, so both initializers must
 * run before it is cleared. The choice between whole sheet, print pages and full-size tiles is
 * tracked in _exportWhat, with a remembered paper index for each choice. Export_Click validates
 * any custom size, packs every control value into ExportOptions and closes with DialogResult true;
 * Cancel closes with false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class PdfExportDialog : Window
    {
        /// <summary>
        /// Limits for custom paper, checked in TryGetCustomPageSize in whatever unit _customUnit
        /// holds. The millimeter maximum equals 200 in times 25.4, while the 100 mm minimum is a
        /// little under 4 in (101.6 mm).
        /// </summary>
        private const double MinCustomInches = 4;
        private const double MaxCustomInches = 200;
        private const double MinCustomMillimeters = 100;
        private const double MaxCustomMillimeters = 5080;

        /// <summary>
        /// Either may be null. Board settings come from _formboardData, while _sheet supplies the
        /// size used for tiling and, when it carries one, the board whose page boxes are counted.
        /// </summary>
        private readonly FormboardData? _formboardData;
        private readonly FormboardSheet? _sheet;
        /// <summary>
        /// True when the sheet carries schematic data. Such sheets skip the covering, dimension,
        /// title block and wire table presets and never show the print-page panel.
        /// </summary>
        private readonly bool _forSchematic;
        /// <summary>
        /// Set until the constructor finishes, and set again briefly while CustomUnit_Changed
        /// rewrites the size boxes. While it is set, ExportWhat_Changed, CustomSize_Changed and
        /// CustomUnit_Changed return early.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Unit of the text in CustomWidthBox and CustomHeightBox. Only Inches or Millimeters is
        /// ever stored, even when the board uses centimeters or feet.
        /// </summary>
        private LengthUnit _customUnit = LengthUnit.Inches;

        // The page boxes on the board (the user can add more than one).
        private int _printPageCount;

        /// <summary>
        /// Output kind that the current PageSizeCombo index belongs to, also used as the index into
        /// _paperIndex. It starts as Sheet, the enum default, and only ApplyExportWhat changes it.
        /// </summary>
        private ExportWhat _exportWhat;

        /// <summary>
        /// Null until Export_Click succeeds; callers read it after the dialog closes with a true
        /// result.
        /// </summary>
        public PdfExportOptions? ExportOptions { get; private set; }

        /// <summary>Whether the check to print a release watermark (th/for approval/etc.) should be on.</summary>
        public bool IncludeStatusWatermark => IncludeStatusWatermarkCheck.IsChecked == true;

        // What the output is made of.
        private enum ExportWhat
        {
            /// <summary>
            /// The values 0, 1 and 2 index _paperIndex, so the member order must match that array.
            /// </summary>
            Sheet,
            Pages,
            Tiles
        }

        // The paper size each way of exporting last used, so switching between them doesn't
        // roll the size back to where it started.
        private readonly int[] _paperIndex = { 3, 1, 0 };

        // The wire options in effect before "wire table mode" forced them off, restored when
        // it's switched back off. Null while wire table mode is off.
        private (bool Labels, bool Coverings, bool Dimensions, bool Nodes)? _withWires;

        /// <summary>
        /// Order matters here. InitializeComponent must create the controls before they are filled,
        /// and InitializeFromFormboard sets the page size combo before InitializePrintPages records
        /// it as the sheet choice's paper. The refresh calls after _isInitializing is cleared then
        /// show the final state once.
        /// </summary>
        public PdfExportDialog(FormboardData? formboardData = null, FormboardSheet? sheet = null)
        {
            _formboardData = formboardData;
            _sheet = sheet;
            // A sheet with schematic data switches off the board-only presets below and the
            // print-page panel.
            _forSchematic = sheet?.SchematicData is not null;
            InitializeComponent();

            // Offer to include whatever status watermark (th/for approval/etc.) the current
            // state specifies - off for a drawing that's approved for manufacturing.
            DrawingRelease.InitializePrintWatermarkBox(
                sheet,
                out var label,
                out var canInclude,
                out var isChecked,
                out var tooltip);
            // Label, enabled state, check state and tooltip all come from DrawingRelease;
            // IncludeStatusWatermark reads the check state back when the dialog closes.
            IncludeStatusWatermarkCheck.Content = label;
            IncludeStatusWatermarkCheck.IsEnabled = canInclude;
            IncludeStatusWatermarkCheck.IsChecked = isChecked;
            IncludeStatusWatermarkCheck.ToolTip = tooltip;

            InitializeFromFormboard();
            InitializePrintPages();
            // Cleared only after both initializers have run, so the radio and combo changes they
            // make do not run ExportWhat_Changed or CustomSize_Changed half way through setup.
            _isInitializing = false;

            UpdateCustomSizeVisibility();
            UpdateSizeEstimate();
        }
        /// <summary>
        /// Copies the board's title, author, page size, orientation and display flags into the
        /// controls. With no board, only the subject, combo slot 3 and landscape are set.
        /// InitializeCustomDimensions then runs in both cases, so the custom boxes always start
        /// with a size.
        /// </summary>
        private void InitializeFromFormboard()
        {
            if (_formboardData != null)
            {
                // An empty template title falls back to the project name.
                TitleBox.Text = !string.IsNullOrEmpty(_formboardData.Template.Title)
                    ? _formboardData.Template.Title
                    : _formboardData.ProjectName;
                AuthorBox.Text = _formboardData.Template.DrawnBy;
                SubjectBox.Text = "Formboard Export";

                // This index order must match the order of items in PageSizeCombo, which
                // GetSelectedPageSize reads back through each item's tag. Unknown sizes fall back
                // to slot 3, the AnsiD slot.
                PageSizeCombo.SelectedIndex = _formboardData.PrintSize switch
                {
                    FormboardPrintSize.AnsiA => 0,
                    FormboardPrintSize.AnsiB => 1,
                    FormboardPrintSize.AnsiC => 2,
                    FormboardPrintSize.AnsiD => 3,
                    FormboardPrintSize.AnsiE => 4,
                    FormboardPrintSize.Custom => 5,
                    _ => 3
                };

                // Index 0 is landscape and 1 is portrait, the same convention that
                // UpdateSizeEstimate and Export_Click use.
                OrientationCombo.SelectedIndex = _formboardData.Orientation == SheetOrientation.Landscape ? 0 : 1;

                ShowWireLabelsCheck.IsChecked = _formboardData.DefaultShowWireLabels;
                // Schematic sheets leave these checks in the state InitializeComponent gave them.
                if (!_forSchematic)
                {
                    ShowCoveringsCheck.IsChecked = _formboardData.ShowCoverings;
                    ShowDimensionsCheck.IsChecked = _formboardData.ShowDimensions;
                    IncludeTitleBlockCheck.IsChecked = _formboardData.ShowTitleBlock;
                    // Pre-check the wire-table checkbox when the harness wires are hidden, so
                    // the one-click "just the table" export is the default for those boards.
                    WireTableModeCheck.IsChecked = !_formboardData.ShowWires;
                }

                // This only turns zones on; when the board hides them, the check keeps its initial
                // state.
                if (_formboardData.ShowDrawingZones)
                {
                    IncludeDrawingZonesCheck.IsChecked = true;
                }
            }
            else
            {
                SubjectBox.Text = "Formboard Export";
                PageSizeCombo.SelectedIndex = 3;
                OrientationCombo.SelectedIndex = 0;
            }

            InitializeCustomDimensions();
        }

        // Whether this goes out as print pages - the "print page" boxes being pages at all,
        // and the one that's the output checked.
        private bool ExportsPrintPages => _printPageCount > 0 && ExportPagesRadio.IsChecked == true;

        // Whether the output is the print pages laid out across full-size paper. Only
        // possible when there are boxes to tile - otherwise it'd just be the sheet.
        private bool ExportsTiles => PrintPagesPanel.Visibility == Visibility.Visible && ExportTilesRadio.IsChecked == true;

        /// <summary>
        /// Shows the print-page panel only for a non-schematic board and counts the page boxes on
        /// it. It then picks the starting export choice: print pages when there is at least one
        /// box, the whole sheet otherwise.
        /// </summary>
        private void InitializePrintPages()
        {
            // The first page size lands on the page-size combo; remember it as such.
            _paperIndex[0] = PageSizeCombo.SelectedIndex;

            // Schematics, or the lack of a board from either source, leave _printPageCount at 0,
            // so ExportsPrintPages stays false.
            if (_forSchematic || (_sheet?.FormboardData is null && _formboardData is null))
            {
                return;
            }

            PrintPagesPanel.Visibility = Visibility.Visible;
            // The dialog's own board takes priority over the sheet's board.
            _printPageCount = PrintPages.Count((_formboardData ?? _sheet?.FormboardData)?.Shapes);

            // No page boxes on the board - nothing to cut, so the export goes onto the
            // whole sheet and the print-page choices have no meaning.
            if (_printPageCount == 0)
            {
                // The chained assignment hides all three controls at once.
                PagesActualSizeCheck.Visibility =
                    PagesSpacingPanel.Visibility = ExportPagesRadio.Visibility = Visibility.Collapsed;
                ExportWholeSheetRadio.IsChecked = true;
                return;
            }

            ExportPagesRadio.Content = _printPageCount == 1
                ? "Print page (the 1 page box drawn on the board)"
                : $"Print pages (the {_printPageCount} page boxes drawn on the board)";
            // Any ExportWhat_Changed raised here returns early because _isInitializing is still
            // set, so ApplyExportWhat is called directly. That moves the combo from the board's
            // size to the Pages slot, _paperIndex[1].
            ExportPagesRadio.IsChecked = true;
            ApplyExportWhat();
        }

        // How the full-size page tiling would work out at the page size picked, or null
        // if that can't be known yet (custom paper size isn't filled in).
        private PrintTiles.Grid? TileGrid()
        {
            // Without a sheet there are no sheet dimensions to tile.
            if (_sheet is null)
            {
                return null;
            }

            FormboardPrintSize pageSize = GetSelectedPageSize();
            double widthPoints;
            double heightPoints;

            // A custom size that fails the range check yields null, and UpdateSizeEstimate then
            // shows the generic tiled text.
            if (pageSize == FormboardPrintSize.Custom)
            {
                if (!TryGetCustomPageSize(out widthPoints, out heightPoints, out _))
                {
                    return null;
                }
            }
            else
            {
                (widthPoints, heightPoints) = PrintSizeHelper.GetPdfSizePoints(pageSize);
            }

            // Takes the sheet's width and height together with the paper size in points. The
            // result carries the Count, Rows, Columns, PaperWidth and PaperHeight values that
            // UpdateSizeEstimate reads.
            return PrintTiles.Layout(
                _sheet.Size.Width,
                _sheet.Size.Height,
                widthPoints,
                heightPoints);
        }

        // Re-applies the chosen way of exporting and refreshes the page size display.
        private void ExportWhat_Changed(object sender, RoutedEventArgs e)
        {
            // Radio changes made during construction are covered by the constructor's own refresh
            // calls.
            if (_isInitializing)
            {
                return;
            }

            ApplyExportWhat();
            UpdateCustomSizeVisibility();
            UpdateSizeEstimate();
        }

        // Enables the page options and paper choices that fit the chosen way of exporting.
        private void ApplyExportWhat()
        {
            bool exportsPrintPages = ExportsPrintPages;
            bool tiled = ExportsTiles;
            // With actual-size pages, the page boxes set the paper themselves, so the size combo
            // is locked further down.
            bool slideSheet = exportsPrintPages && PagesActualSizeCheck.IsChecked == true;
            PagesActualSizeCheck.IsEnabled = exportsPrintPages;
            PagesSpacingPanel.IsEnabled = exportsPrintPages;

            // Each way of exporting remembers its own paper size, so changing the output
            // doesn't bounce the size back to where it started. The combo also drives the
            // custom entry, so stash what's there before moving on.
            var what = tiled ? ExportWhat.Tiles : exportsPrintPages ? ExportWhat.Pages : ExportWhat.Sheet;
            // Worked example: on Pages at slot 1, picking Tiles saves the current combo index into
            // _paperIndex[1], sets _exportWhat to Tiles and moves the combo to _paperIndex[2],
            // which starts at 0. Switching back to Pages restores the saved index.
            if (what != _exportWhat)
            {
                _paperIndex[(int)_exportWhat] = PageSizeCombo.SelectedIndex;
                _exportWhat = what;
                PageSizeCombo.SelectedIndex = _paperIndex[(int)what];
            }

            // Actual-size pages set the paper size themselves; print pages and tiles set
            // the orientation themselves.
            PageSizeCombo.IsEnabled = !slideSheet;
            // Orientation stays editable only for the whole-sheet export, yet Export_Click reads
            // the combo's value in every mode.
            OrientationCombo.IsEnabled = !exportsPrintPages && !tiled;
        }

        /// <summary>
        /// Chooses millimeters for boards in millimeters or centimeters and inches otherwise,
        /// including feet and no board at all. It then fills the boxes from the board's custom size
        /// or from the standard size's millimeter dimensions.
        /// </summary>
        private void InitializeCustomDimensions()
        {
            var formboardUnit = _formboardData?.LengthUnit;
            _customUnit = formboardUnit is LengthUnit.Millimeters or LengthUnit.Centimeters
                ? LengthUnit.Millimeters
                : LengthUnit.Inches;
            CustomUnitCombo.SelectedIndex = _customUnit == LengthUnit.Inches ? 0 : 1;

            double width;
            double height;
            // A board's custom size is stored in the board's unit. Centimeters become millimeters
            // (times 10) and feet become inches (times 12) to match _customUnit; for example, 3 by
            // 2 ft becomes 36 by 24 in.
            if (_formboardData?.PrintSize == FormboardPrintSize.Custom)
            {
                width = _formboardData.CustomWidth;
                height = _formboardData.CustomHeight;
                if (_formboardData.LengthUnit == LengthUnit.Centimeters)
                {
                    width *= 10;
                    height *= 10;
                }
                else if (_formboardData.LengthUnit == LengthUnit.Feet)
                {
                    width *= 12;
                    height *= 12;
                }
            }
            else
            {
                (width, height) = PrintSizeHelper.GetDimensionsMm(_formboardData?.PrintSize ?? FormboardPrintSize.AnsiD);
                // Standard sizes arrive in millimeters and are divided by 25.4 for inches; for
                // example, 431.8 mm becomes 17 in.
                if (_customUnit == LengthUnit.Inches)
                {
                    width /= 25.4;
                    height /= 25.4;
                }
            }

            // FormatDimension keeps up to three decimals in the current culture, so the text
            // parses back through TryParseDimension.
            CustomWidthBox.Text = FormatDimension(width);
            CustomHeightBox.Text = FormatDimension(height);
        }

        /// <summary>
        /// The null check covers calls made before the panel exists.
        /// </summary>
        private void UpdateCustomSizeVisibility()
        {
            if (CustomSizePanel == null)
            {
                return;
            }

            CustomSizePanel.Visibility = GetSelectedPageSize() == FormboardPrintSize.Custom
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the one-line size summary. Tiles are checked first, then print pages, and only
        /// then the plain sheet size with its orientation.
        /// </summary>
        private void UpdateSizeEstimate()
        {
            if (SizeEstimate == null || OrientationCombo == null)
            {
                return;
            }

            FormboardPrintSize pageSize = GetSelectedPageSize();

            if (PrintPagesPanel != null && ExportsTiles)
            {
                // Example: a grid with Count 6, Rows 2, Columns 3 and paper wider than tall reads
                // "6 pages (2 x 3), full size, landscape".
                SizeEstimate.Text = TileGrid() is { } grid
                    ? $"{(grid.Count == 1 ? "1 page" : $"{grid.Count} pages")} ({grid.Rows} x {grid.Columns}), full size, {(grid.PaperWidth > grid.PaperHeight ? "landscape" : "portrait")}"
                    : "Full size, tiled";
                return;
            }

            if (PrintPagesPanel != null && ExportsPrintPages)
            {
                string pages = _printPageCount == 1 ? "1 page" : $"{_printPageCount} pages";
                // Actual size wins over the paper name, and custom paper dimensions are not
                // spelled out for pages.
                SizeEstimate.Text = PagesActualSizeCheck.IsChecked == true
                    ? $"{pages}, actual size"
                    : pageSize == FormboardPrintSize.Custom
                        ? $"{pages}, custom paper"
                        : $"{pages} on {PrintSizeHelper.GetDisplayName(pageSize)}";
                return;
            }

            string orientation = OrientationCombo.SelectedIndex == 0 ? "Landscape" : "Portrait";
            if (pageSize != FormboardPrintSize.Custom)
            {
                SizeEstimate.Text = PrintSizeHelper.GetDisplayName(pageSize) + " " + orientation;
                return;
            }

            // Entries that fail to parse or are not positive fall back to a text without numbers;
            // the range limits are only enforced at export.
            if (!TryGetRawCustomDimensions(out var width, out var height))
            {
                SizeEstimate.Text = "Custom " + orientation;
                return;
            }

            // The entered numbers are reordered to match the orientation, with landscape putting
            // the longer edge first. Example: 11 x 17 in shows as 17 x 11 in landscape and as 11 x
            // 17 in portrait.
            if (OrientationCombo.SelectedIndex == 0)
            {
                var longEdge = Math.Max(width, height);
                height = Math.Min(width, height);
                width = longEdge;
            }
            else
            {
                var shortEdge = Math.Min(width, height);
                height = Math.Max(width, height);
                width = shortEdge;
            }

            string unit = _customUnit == LengthUnit.Inches ? "in" : "mm";
            SizeEstimate.Text = $"Custom {FormatDimension(width)} x {FormatDimension(height)} {unit} {orientation}";
        }

        /// <summary>
        /// Maps the selected item's string tag to the enum. No selection, a null combo or an
        /// unknown tag all give AnsiD.
        /// </summary>
        private FormboardPrintSize GetSelectedPageSize()
        {
            var item = PageSizeCombo?.SelectedItem as ComboBoxItem;
            return (item?.Tag as string) switch
            {
                "AnsiA" => FormboardPrintSize.AnsiA,
                "AnsiB" => FormboardPrintSize.AnsiB,
                "AnsiC" => FormboardPrintSize.AnsiC,
                "AnsiD" => FormboardPrintSize.AnsiD,
                "AnsiE" => FormboardPrintSize.AnsiE,
                "Custom" => FormboardPrintSize.Custom,
                _ => FormboardPrintSize.AnsiD
            };
        }

        /// <summary>
        /// Indexes 0, 1 and 2 give 150, 300 and 600. Anything else, including -1 for no selection,
        /// gives 300.
        /// </summary>
        private int GetSelectedResolution()
        {
            return ResolutionCombo.SelectedIndex switch
            {
                0 => 150,
                1 => 300,
                2 => 600,
                _ => 300
            };
        }

        /// <summary>
        /// Example: 17.0 formats as "17" and 1.0/3 as "0.333".
        /// </summary>
        private static string FormatDimension(double value)
        {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Tries the current culture first and then the invariant one, so "12.5" is still accepted
        /// where the culture uses a decimal comma. NaN and infinities are rejected.
        /// </summary>
        private static bool TryParseDimension(string? text, out double value)
        {
            const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
            return (double.TryParse(text, styles, CultureInfo.CurrentCulture, out value)
                    || double.TryParse(text, styles, CultureInfo.InvariantCulture, out value))
                && double.IsFinite(value);
        }

        /// <summary>
        /// The outputs are zeroed so they have a value when the box null checks short-circuit. The
        /// method returns true only when both boxes exist and hold positive finite numbers.
        /// </summary>
        private bool TryGetRawCustomDimensions(out double width, out double height)
        {
            width = 0;
            height = 0;
            return CustomWidthBox != null
                && CustomHeightBox != null
                && TryParseDimension(CustomWidthBox.Text, out width)
                && TryParseDimension(CustomHeightBox.Text, out height)
                && width > 0
                && height > 0;
        }

        /// <summary>
        /// Range-checks the raw entries in _customUnit and converts them to PDF points at 72 per
        /// inch. Examples: 24 x 36 in gives 1728 x 2592 points, and 600 mm gives 600 x 72/25.4,
        /// about 1700.8 points.
        /// </summary>
        private bool TryGetCustomPageSize(out double widthPoints, out double heightPoints, out string error)
        {
            widthPoints = 0;
            heightPoints = 0;
            error = string.Empty;

            bool inches = _customUnit == LengthUnit.Inches;
            double minimum = inches ? MinCustomInches : MinCustomMillimeters;
            double maximum = inches ? MaxCustomInches : MaxCustomMillimeters;
            string unit = inches ? "inches" : "millimeters";

            // One message covers every failure, whether the text is unparsable, not positive or
            // out of range.
            if (!TryGetRawCustomDimensions(out double width, out double height)
                || width < minimum || height < minimum
                || width > maximum || height > maximum)
            {
                error = $"Enter width and height between {FormatDimension(minimum)} and {FormatDimension(maximum)} {unit}.";
                return false;
            }

            double pointsPerUnit = inches ? 72d : 72 / 25.4;
            widthPoints = width * pointsPerUnit;
            heightPoints = height * pointsPerUnit;
            return true;
        }

        /// <summary>
        /// Unlike the other handlers, this one has no _isInitializing check; both methods it calls
        /// return early while their controls are still null.
        /// </summary>
        private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateCustomSizeVisibility();
            UpdateSizeEstimate();
        }

        private void CustomSize_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            UpdateSizeEstimate();
        }

        /// <summary>
        /// Converts the numbers already in the boxes when the unit changes, so the physical size
        /// stays the same.
        /// </summary>
        private void CustomUnit_Changed(object sender, SelectionChangedEventArgs e)
        {
            if ((CustomUnitCombo?.SelectedItem as ComboBoxItem)?.Tag is not string unitName)
            {
                return;
            }

            var newUnit = unitName == nameof(LengthUnit.Millimeters)
                ? LengthUnit.Millimeters
                : LengthUnit.Inches;
            // During construction, only the field follows the combo, because
            // InitializeCustomDimensions already filled the boxes in the matching unit.
            if (_isInitializing)
            {
                _customUnit = newUnit;
                return;
            }

            if (newUnit == _customUnit)
            {
                return;
            }

            // Example: 24 in becomes 609.6 mm, and 609.6 mm converts back to 24 in. If the boxes
            // do not parse, they are left as typed and only the unit changes.
            if (TryGetRawCustomDimensions(out double width, out double height))
            {
                double factor = newUnit == LengthUnit.Millimeters ? 25.4 : 1 / 25.4;
                // Raising the flag makes the two CustomSize_Changed events return early. The
                // finally block restores it even if a setter throws, and a single estimate refresh
                // follows.
                _isInitializing = true;
                try
                {
                    CustomWidthBox.Text = FormatDimension(width * factor);
                    CustomHeightBox.Text = FormatDimension(height * factor);
                }
                finally
                {
                    _isInitializing = false;
                }
            }

            _customUnit = newUnit;
            UpdateSizeEstimate();
        }

        /// <summary>
        /// For a table-only export, saves the four wire checks once into _withWires, clears them
        /// and disables them. Unchecking restores the saved values, re-enables the checks and
        /// discards the snapshot.
        /// </summary>
        private void WireTableMode_Changed(object sender, RoutedEventArgs e)
        {
            // The handler does nothing until all four checks exist.
            if (ShowWireLabelsCheck == null || ShowCoveringsCheck == null || ShowDimensionsCheck == null || ShowBranchNodesCheck == null)
            {
                return;
            }

            bool tableOnly = WireTableModeCheck.IsChecked == true;
            // Dimensions may stay on in table mode when there is no board, the sheet is a
            // schematic, or the board has at least one dimension. Otherwise they are cleared and
            // locked as well.
            bool serviceable = _formboardData == null || _forSchematic || _formboardData.Dimensions.Count > 0;
            if (tableOnly)
            {
                // The ??= keeps the first snapshot if the handler fires again while checked, so
                // the saved values are not replaced by the already cleared ones.
                _withWires ??= (
                    ShowWireLabelsCheck.IsChecked == true,
                    ShowCoveringsCheck.IsChecked == true,
                    ShowDimensionsCheck.IsChecked == true,
                    ShowBranchNodesCheck.IsChecked == true);

                ShowWireLabelsCheck.IsChecked = false;
                ShowCoveringsCheck.IsChecked = false;
                ShowBranchNodesCheck.IsChecked = false;
                if (!serviceable)
                {
                    ShowDimensionsCheck.IsChecked = false;
                }
            }
            else if (_withWires != null)
            {
                var (labels, coverings, dimensions, nodes) = _withWires.Value;
                ShowWireLabelsCheck.IsChecked = labels;
                ShowCoveringsCheck.IsChecked = coverings;
                ShowDimensionsCheck.IsChecked = dimensions;
                ShowBranchNodesCheck.IsChecked = nodes;
                _withWires = null;
            }

            ShowWireLabelsCheck.IsEnabled = ShowCoveringsCheck.IsEnabled = ShowBranchNodesCheck.IsEnabled = !tableOnly;
            ShowDimensionsCheck.IsEnabled = !tableOnly || serviceable;
        }

        /// <summary>
        /// Notes text is editable only while the notes check is on, yet Export_Click passes the
        /// text into ExportOptions either way.
        /// </summary>
        private void IncludeNotes_Changed(object sender, RoutedEventArgs e)
        {
            if (NotesBox != null)
            {
                NotesBox.IsEnabled = IncludeNotesCheck.IsChecked == true;
            }
        }

        /// <summary>
        /// A custom size is validated first. On failure, the error is shown, focus moves to the
        /// width box with its text selected, and the dialog stays open with ExportOptions
        /// unchanged.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            FormboardPrintSize pageSize = GetSelectedPageSize();
            double customWidthPoints = 0;
            double customHeightPoints = 0;
            if (pageSize == FormboardPrintSize.Custom
                && !TryGetCustomPageSize(out customWidthPoints, out customHeightPoints, out string error))
            {
                ThemedMessageBox.Show(
                    error,
                    "Custom Page Size",
                    MessageBoxButton.OK,
                    this);
                CustomWidthBox.Focus();
                CustomWidthBox.SelectAll();
                return;
            }

            // The print-page flags are gated on ExportsPrintPages, so checks left set in a hidden
            // or disabled panel do not leak through. The custom point sizes stay 0 unless the page
            // size is Custom.
            ExportOptions = new PdfExportOptions
            {
                Title = TitleBox.Text,
                Author = AuthorBox.Text,
                Subject = SubjectBox.Text,
                PageSize = pageSize,
                Orientation = OrientationCombo.SelectedIndex == 0
                    ? SheetOrientation.Landscape
                    : SheetOrientation.Portrait,
                CustomPageWidthPoints = customWidthPoints,
                CustomPageHeightPoints = customHeightPoints,
                IncludeTitleBlock = IncludeTitleBlockCheck.IsChecked == true,
                IncludeBorder = IncludeBorderCheck.IsChecked == true,
                IncludeDrawingZones = IncludeDrawingZonesCheck.IsChecked == true,
                IncludeGrid = IncludeGridCheck.IsChecked == true,
                IncludeConnectionTable = IncludeConnectionTableCheck.IsChecked == true,
                IncludeRevisionBlock = IncludeRevisionBlockCheck.IsChecked == true,
                IncludeConnectionList = AppendConnectionListCheck.IsChecked == true,
                IncludeBOM = AppendBomCheck.IsChecked == true,
                IncludeProjectInfo = AppendProjectInfoCheck.IsChecked == true,
                UsePrintPages = ExportsPrintPages,
                TileAtFullSize = ExportsTiles,
                PrintPagesActualSize = ExportsPrintPages && PagesActualSizeCheck.IsChecked == true,
                PrintPagesKeepTableSize = ExportsPrintPages && PagesKeepTableSizeRadio.IsChecked == true,
                WireTableMode = WireTableModeCheck.IsChecked == true,
                ShowWireLabels = ShowWireLabelsCheck.IsChecked == true,
                ShowWireColors = ShowWireColorsCheck.IsChecked == true,
                ShowCoverings = ShowCoveringsCheck.IsChecked == true,
                ShowDimensions = ShowDimensionsCheck.IsChecked == true,
                ShowConnectorTables = ShowConnectorTablesCheck.IsChecked == true,
                ShowSplices = ShowSplicesCheck.IsChecked == true,
                ShowBranchNodes = ShowBranchNodesCheck.IsChecked == true,
                IncludeColorLegend = ShowColorLegendCheck.IsChecked == true,
                IncludeNotes = IncludeNotesCheck.IsChecked == true,
                CustomNotes = NotesBox.Text,
                Resolution = GetSelectedResolution(),
                EmbedFonts = EmbedFontsCheck.IsChecked == true,
                IncludeARMarkerGrid = IncludeARMarkerGridCheck.IsChecked == true,
                IncludeARQRCodes = IncludeARQRCodesCheck.IsChecked == true,
                IncludeARCalibrationTargets = IncludeARCalibrationTargetsCheck.IsChecked == true,
                IncludeARBranchMarkers = IncludeARBranchMarkersCheck.IsChecked == true,
                IncludeNailMarks = IncludeNailMarksCheck.IsChecked == true
            };

            // Setting DialogResult closes the modal window, and ShowDialog then returns true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // ExportOptions is left as it is, which is null for a dialog that never exported.
            DialogResult = false;
        }
    }
}
