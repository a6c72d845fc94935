/*
 * Collects DXF export settings from the dialog's controls into Configuration when Export is
 * clicked, then closes with DialogResult true. Cancel closes with false and leaves Configuration
 * as it was. Values that fail validation are skipped, so the matching property keeps its prior
 * value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Dialog for configuring DXF export options.
    /// </summary>
    public partial class DXFExportDialog : Window
    {
        /// <summary>
        /// The export configuration resulting from the dialog.
        /// </summary>
        public DXFExportConfiguration Configuration { get; private set; } = new();

        public DXFExportDialog()
        {
            InitializeComponent();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Read values from controls
            if (VersionCombo.SelectedItem is ComboBoxItem versionItem &&
                versionItem.Tag is string version)
            {
                // Reached only when the selected item carries a string Tag; otherwise DxfVersion
                // keeps its prior value.
                Configuration.DxfVersion = version;
            }

            // Parsing is culture-invariant: "2.5" is accepted and "2,5" is rejected; zero,
            // negative or unparsable input leaves the scale unchanged.
            if (double.TryParse(ScaleBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double scale) && scale > 0)
                Configuration.ScaleFactor = scale;

            if (double.TryParse(TextHeightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double height) && height > 0)
                Configuration.TextHeight = height;

            Configuration.ExportWires = ExportWires.IsChecked == true;
            Configuration.ExportConnectors = ExportConnectors.IsChecked == true;
            Configuration.ExportSplices = ExportSplices.IsChecked == true;
            Configuration.ExportLabels = ExportLabels.IsChecked == true;
            Configuration.ExportAnnotations = ExportAnnotations.IsChecked == true;
            Configuration.ExportDimensions = ExportDimensions.IsChecked == true;
            Configuration.ExportTables = ExportTables.IsChecked == true;
            Configuration.ExportTitleBlock = ExportTitleBlock.IsChecked == true;
            Configuration.ExportCoverings = ExportCoverings.IsChecked == true;

            // Layer names are only trimmed, so an empty box yields an empty layer name.
            Configuration.WiresLayer = WiresLayerBox.Text.Trim();
            Configuration.ConnectorsLayer = ConnectorsLayerBox.Text.Trim();
            Configuration.TextLayer = TextLayerBox.Text.Trim();
            Configuration.SplicesLayer = SplicesLayerBox.Text.Trim();
            Configuration.AnnotationsLayer = AnnotationsLayerBox.Text.Trim();
            Configuration.TitleBlockLayer = TitleBlockLayerBox.Text.Trim();

            // Setting DialogResult closes the window, and it requires the window to have been
            // opened with ShowDialog.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
