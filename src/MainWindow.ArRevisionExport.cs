/*
 * Exports the active formboard sheet as a digital AR board revision. The user either continues
 * from a previous .vhar revision or starts a baseline from the saved project and the marker grid
 * used for the existing print. The sheet is then snapshotted into a one-sheet project, which gets
 * display sizes and route points before the package is built off the UI thread and saved. Two item
 * classes carry display fields for schematic components and wires.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IxdeLor.ARExchange;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor
{
    public class SchComponentItem
    {
        public Guid Id { get; set; }
        public string TypeIcon { get; set; } = "";
        public string DisplayText { get; set; } = "";
    }

    public class SchWireItem
    {
        public Guid Id { get; set; }
        public string DisplayText { get; set; } = "";
        public string Signal { get; set; } = "";
        public string RouteInfo { get; set; } = "";
        public System.Windows.Media.Color WireColor { get; set; } = System.Windows.Media.Colors.Black;
        public bool IsSpliceWire { get; set; } = false;
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void click handler. Inside the try, any exception ends the export with a warning
        /// box, and cancelling any dialog returns without writing a file. The trial and sheet
        /// checks run before the try.
        /// </summary>
        private async void ExportAr_Click(object sender, RoutedEventArgs e)
        {
            if (IxdeLor.Services.Licensing.TrialLimits.Refuse("Exporting", this)) return;
            var sheet = GetActiveSheet();
            // Only a formboard sheet can be exported; a null sheet means none is active.
            if (sheet == null || sheet.SheetType != SheetType.Formboard)
            {
                System.Windows.MessageBox.Show(this, "Open a formboard sheet first.", "Export for AR");
                return;
            }
            var update = System.Windows.MessageBox.Show(this,
                "Update an existing AR board?\n\nYes: keep its printed baseline and export a new digital revision.\nNo: establish a baseline from the saved project used for your existing print.\n\nImages, pin details and tables can change. Physical outline changes require a new print.",
                "IxdeLor / AR", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Any answer other than Yes, here only No, takes the baseline branch.
            if (update == MessageBoxResult.Cancel) return;
            try
            {
                ArBoardPackage previous = null;
                // On the Yes path these strings stay empty and previous carries the baseline; on
                // the No path previous stays null.
                string baselineJson = "", markerJson = "", printName = "";
                if (update == MessageBoxResult.Yes)
                {
                    var open0 = new Microsoft.Win32.OpenFileDialog { Title = "Choose the previous AR revision for this printed board", Filter = "IxdeLor AR (*.vhar)|*.vhar" };
                    if (open0.ShowDialog(this) != true) return;
                    previous = ArBoardPackage.Read(open0.FileName);
                }
                else
                {
                    var open1 = new Microsoft.Win32.OpenFileDialog { Title = "Choose the saved project used to produce the existing print", Filter = ProjectFileService.ProjectFileFilter };
                    if (open1.ShowDialog(this) != true) return;
                    baselineJson = System.IO.File.ReadAllText(open1.FileName);
                    // The result is unused. If the call throws, the catch reports it before the
                    // marker grid is requested.
                    ArBoardPackage.FindSheet(baselineJson, sheet.Id.ToString(), false);
                    var open2 = new Microsoft.Win32.OpenFileDialog { Title = "Choose the .armarkers.json saved beside that printed PDF", Filter = "Printed AR marker grid (*.armarkers.json)|*.armarkers.json" };
                    if (open2.ShowDialog(this) != true) return;
                    markerJson = System.IO.File.ReadAllText(open2.FileName);
                    // For example, "board7.armarkers.json" becomes "board7.armarkers", then
                    // "board7".
                    printName = System.IO.Path.GetFileNameWithoutExtension(open2.FileName).Replace(".armarkers", "");
                }
                // Sizes and route points are computed on this snapshot, and the exported project
                // holds only it.
                var copy = IxdeLor.Services.HarnessSnapshot.Copy(sheet);
                var project = new Project { Id = _viewModel.CurrentProject.Id, Name = _viewModel.CurrentProject.Name, Sheets = new List<FormboardSheet> { copy } };
                // Display sizes are captured and route points computed before serialization, so
                // both are part of the serialized text.
                ProjectFileService.CaptureDisplaySizes(project, ConnectorLibraryService.Instance.GetSymbolTemplate);
                ProjectFileService.ComputeWireRoutePoints(project);
                // Package creation runs on a worker thread; after the await, dialogs continue on
                // the UI thread.
                var package = await System.Threading.Tasks.Task.Run(() => ArBoardPackage.Create(ProjectFileService.Serialize(project), baselineJson, copy.Id.ToString(), markerJson, printName, previous));
                // The default name follows board and revision, e.g. board "B1", revision 3 gives
                // "B1-r3.vhar".
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save digital formboard revision",
                    Filter = "IxdeLor AR (*.vhar)|*.vhar",
                    FileName = $"{package.BoardId}-r{package.Revision}.vhar",
                    DefaultExt = ".vhar"
                };
                if (save.ShowDialog(this) != true) return;
                // The package text is written as UTF-8 without a byte order mark.
                await IxdeLor.Services.AtomicFile.WriteAllTextAsync(save.FileName, package.Encode(), new System.Text.UTF8Encoding(false));
                System.Windows.MessageBox.Show(this,
                    $"AR revision {package.Revision} saved.\n\nHarness outline matches the selected print baseline. Use the AR tables for current connection details; printed labels and tables may be outdated.\n\nFile > Export > Send AR package to Quest transfers it without reinstalling the headset app.",
                    "IxdeLor / AR", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown.
                System.Windows.MessageBox.Show(this, ex.Message, "AR export could not finish", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

}
