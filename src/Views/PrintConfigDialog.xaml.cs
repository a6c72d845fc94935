/*
 * Lets the user configure a formboard print job, then hands the caller a PdfExportOptions built
 * from the dialog's controls. The constructor seeds the status-watermark box from DrawingRelease.
 * For a sheet without schematic data, it also copies the sheet's current view settings and reveals
 * the tiling and page-box options. Preset radio buttons overwrite the checkboxes in bulk once the
 * window has loaded. On Print, BuildOptions reads every control into a fresh options object before
 * DialogResult closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class PrintConfigDialog : Window
    {
        /// <summary>
        /// Stays unset until Print is clicked, so callers should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public PdfExportOptions ExportOptions { get; private set; }
        /// <summary>
        /// Read live from the checkbox, so it is still available after the dialog closes, whichever
        /// button closed it.
        /// </summary>
        public bool IncludeStatusWatermark => PrintStatusWatermark.IsChecked == true;

        // Wire-table mode, copied from the sheet's own view at open time.
        private readonly bool _wireTableMode;

        public PrintConfigDialog(FormboardData? formboardData = null, FormboardSheet? sheet = null)
        {
            InitializeComponent();

            // The watermark helper decides the label, whether the box can be used, its default
            // state and its tooltip from the sheet, which may be null.
            DrawingRelease.InitializePrintWatermarkBox(sheet, out string label, out bool enabled, out bool isChecked, out string tooltip);
            // Strips the "Include " prefix from the helper's label.
            PrintStatusWatermark.Content = label.Replace("Include ", "");
            PrintStatusWatermark.IsEnabled = enabled;
            PrintStatusWatermark.IsChecked = isChecked;
            PrintStatusWatermark.ToolTip = tooltip;

            if (formboardData != null)
            {
                // Schematic sheets take only the project's default wire-label setting; the other
                // boxes keep their markup defaults and wire-table mode stays false.
                if (sheet?.SchematicData != null)
                {
                    PrintWireLabels.IsChecked = formboardData.DefaultShowWireLabels;
                }
                else
                {
                    // Mirror the sheet's live view so the printout keeps it;
                    // tiling stays opt-in since it changes the page geometry.
                    var sheetView = new PdfExportOptions().FollowSheetView(formboardData);
                    PrintWireLabels.IsChecked = sheetView.ShowWireLabels;
                    PrintCoverings.IsChecked = sheetView.ShowCoverings;
                    PrintDimensions.IsChecked = sheetView.ShowDimensions;
                    PrintTitleBlock.IsChecked = sheetView.IncludeTitleBlock;
                    _wireTableMode = sheetView.WireTableMode;
                    PrintTilesCheck.Visibility = Visibility.Visible;
                    // The page-box option is shown only when at least one page box exists, so
                    // BuildOptions can never request page-box printing for a board without any.
                    int pageCount = PrintPages.Count(formboardData.Shapes);
                    if (pageCount > 0)
                    {
                        PrintPagesCheck.Visibility = Visibility.Visible;
                        PrintPagesCheck.Content = pageCount == 1
                            ? "Print the 1 page box drawn on the board"
                            : $"Print the {pageCount} page boxes drawn on the board (one page each)";
                    }
                }
            }
        }

        private void Preset_Changed(object sender, RoutedEventArgs e)
        {
            // Radio-button Checked events can fire while the markup is still being built, so
            // presets are applied only after the window has loaded.
            if (!IsLoaded)
                return;

            if (PresetProfessional.IsChecked == true)
                ApplyProfessionalPreset();
            else if (PresetDraft.IsChecked == true)
                ApplyDraftPreset();
            else if (PresetDetailed.IsChecked == true)
                ApplyDetailedPreset();
            else if (PresetCompact.IsChecked == true)
                ApplyCompactPreset();
        }

        private void ApplyProfessionalPreset()
        {
            PrintWireLabels.IsChecked = true;
            PrintConnectorLabels.IsChecked = true;
            PrintPinNumbers.IsChecked = true;
            PrintPartNumbers.IsChecked = true;
            PrintDimensions.IsChecked = true;
            PrintConnectionTables.IsChecked = true;
            PrintCoverings.IsChecked = true;
            PrintGrid.IsChecked = true;
            PrintColorMode.IsChecked = true;
            PrintTitleBlock.IsChecked = true;
            PrintPageNumbers.IsChecked = true;
            PrintTimestamp.IsChecked = true;
            ScaleFitToPage.IsChecked = true;
        }

        private void ApplyDraftPreset()
        {
            PrintWireLabels.IsChecked = true;
            PrintConnectorLabels.IsChecked = true;
            PrintPinNumbers.IsChecked = false;
            PrintPartNumbers.IsChecked = false;
            PrintDimensions.IsChecked = false;
            PrintConnectionTables.IsChecked = false;
            PrintCoverings.IsChecked = false;
            PrintGrid.IsChecked = false;
            PrintColorMode.IsChecked = false;
            PrintTitleBlock.IsChecked = true;
            PrintPageNumbers.IsChecked = false;
            PrintTimestamp.IsChecked = false;
            ScaleFitToPage.IsChecked = true;
        }

        private void ApplyDetailedPreset()
        {
            PrintWireLabels.IsChecked = true;
            PrintConnectorLabels.IsChecked = true;
            PrintPinNumbers.IsChecked = true;
            PrintPartNumbers.IsChecked = true;
            PrintDimensions.IsChecked = true;
            PrintConnectionTables.IsChecked = true;
            PrintCoverings.IsChecked = true;
            PrintGrid.IsChecked = true;
            PrintColorMode.IsChecked = true;
            PrintTitleBlock.IsChecked = true;
            PrintPageNumbers.IsChecked = true;
            PrintTimestamp.IsChecked = true;
            ScaleFitToPage.IsChecked = true;
        }

        /// <summary>
        /// Keeps connector labels, connection tables, colour and page numbers, and turns the rest
        /// off except fit-to-page.
        /// </summary>
        private void ApplyCompactPreset()
        {
            PrintWireLabels.IsChecked = false;
            PrintConnectorLabels.IsChecked = true;
            PrintPinNumbers.IsChecked = false;
            PrintPartNumbers.IsChecked = false;
            PrintDimensions.IsChecked = false;
            PrintConnectionTables.IsChecked = true;
            PrintCoverings.IsChecked = false;
            PrintGrid.IsChecked = false;
            PrintColorMode.IsChecked = true;
            PrintTitleBlock.IsChecked = false;
            PrintPageNumbers.IsChecked = true;
            PrintTimestamp.IsChecked = false;
            ScaleFitToPage.IsChecked = true;
        }

        /// <summary>
        /// Folds each US and ISO tag onto one of the ANSI enum values, so A4 and Letter both give
        /// AnsiA. A missing selection, a non-string tag or an unknown tag falls back to AnsiD.
        /// </summary>
        private FormboardPrintSize GetSelectedPageSize()
        {
            if (PageSizeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
                return FormboardPrintSize.AnsiD;

            return tag switch
            {
                "Letter" => FormboardPrintSize.AnsiA,
                "Legal" => FormboardPrintSize.AnsiA,
                "Tabloid" => FormboardPrintSize.AnsiB,
                "C" => FormboardPrintSize.AnsiC,
                "D" => FormboardPrintSize.AnsiD,
                "E" => FormboardPrintSize.AnsiE,
                "A4" => FormboardPrintSize.AnsiA,
                "A3" => FormboardPrintSize.AnsiB,
                "A2" => FormboardPrintSize.AnsiC,
                "A1" => FormboardPrintSize.AnsiD,
                "A0" => FormboardPrintSize.AnsiE,
                _ => FormboardPrintSize.AnsiD
            };
        }

        private SheetOrientation GetSelectedOrientation()
        {
            // Index 0 is landscape; any other index, including -1 for no selection, gives
            // portrait.
            return OrientationCombo.SelectedIndex != 0
                ? SheetOrientation.Portrait
                : SheetOrientation.Landscape;
        }

        private double GetScaleFactor()
        {
            // A custom percentage becomes a factor, e.g. "150" gives 1.5. Text that does not parse
            // falls through to the actual-size check and then to 0.
            if (ScaleCustom.IsChecked == true && double.TryParse(CustomScaleBox.Text, out var custom))
                return custom / 100.0;
            if (ScaleActualSize.IsChecked == true)
                return 1.0;
            // 0 means fit to page.
            return 0.0; // fit to page
        }

        /// <summary>
        /// Returns the paper size in PostScript points (72 per inch), portrait-first. For example,
        /// ISO A4 is 210 mm × 72 / 25.4 ≈ 595.28 points wide. "Letter" has no explicit arm, so it
        /// reaches the 612 × 792 default, which is 8.5 × 11 inches.
        /// </summary>
        private (double Width, double Height) GetSelectedPaperPoints()
        {
            if (PageSizeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
                return (612, 792);

            return tag switch
            {
                "Legal" => (612, 1008),
                "Tabloid" => (792, 1224),
                "C" => (1224, 1584),
                "D" => (1584, 2448),
                "E" => (2448, 3168),
                "A4" => (595.2755905511812, 841.8897637795277),
                "A3" => (841.8897637795277, 1190.5511811023623),
                "A2" => (1190.5511811023623, 1683.7795275590554),
                "A1" => (1683.7795275590554, 2383.937007874016),
                "A0" => (2383.937007874016, 3370.393700787402),
                _ => (612, 792)
            };
        }

        private PdfExportOptions BuildOptions()
        {
            // Tiling counts only when its checkbox is visible, which the constructor allows only
            // for non-schematic sheets, so a stale check on a hidden box is ignored.
            var tileAtFullSize = PrintTilesCheck.Visibility == Visibility.Visible && PrintTilesCheck.IsChecked == true;
            var (paperWidth, paperHeight) = GetSelectedPaperPoints();

            return new PdfExportOptions
            {
                Title = "Print Output",
                TileAtFullSize = tileAtFullSize,
                CustomPageWidthPoints = tileAtFullSize ? paperWidth : 0,
                CustomPageHeightPoints = tileAtFullSize ? paperHeight : 0,
                PageSize = tileAtFullSize ? FormboardPrintSize.Custom : GetSelectedPageSize(),
                Orientation = GetSelectedOrientation(),
                IncludeGrid = PrintGrid.IsChecked == true,
                IncludeBorder = PrintTitleBlock.IsChecked == true,
                IncludeTitleBlock = PrintTitleBlock.IsChecked == true,
                IncludeConnectionTable = PrintConnectionTables.IsChecked == true,
                UsePrintPages = PrintPagesCheck.Visibility == Visibility.Visible && PrintPagesCheck.IsChecked == true,
                PrintPagesActualSize = ScaleActualSize.IsChecked == true,
                PrintPagesKeepTableSize = PrintPagesKeepTableSizeCheck.IsChecked == true,
                WireTableMode = _wireTableMode,
                ShowWireLabels = PrintWireLabels.IsChecked == true,
                ShowWireColors = PrintColorMode.IsChecked == true,
                ShowCoverings = PrintCoverings.IsChecked == true,
                ShowDimensions = PrintDimensions.IsChecked == true,
                ShowConnectorTables = PrintConnectorLabels.IsChecked == true
            };
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Options must be captured before DialogResult is set, because setting it closes the
            // window.
            ExportOptions = BuildOptions();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
