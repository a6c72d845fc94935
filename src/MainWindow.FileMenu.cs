/*
 * Handles the main window's File and appearance menu actions, closing, and the Zuken E3.series
 * import. Image export renders the formboard canvas at double resolution inside temporary render
 * settings, then restores the covering cache scale in a finally block. The appearance button
 * builds a fresh popup menu on each click, and UpdateThemeToggleIcon keeps the main appearance
 * menu's ticks in step with ThemeService. Exit_Click and OnClosing both ask about pinout windows
 * first and the project second, and undo the pinout close if the project refuses. A Zuken import
 * adds every returned sheet to the project, activates the first, and opens its import report.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        private void ExportImage_Click(object sender, RoutedEventArgs e)
        {
            // The trial check runs before the save dialog, so a refused export never asks for a
            // file name.
            if (Services.Licensing.TrialLimits.Refuse("Exporting", this)) return;
            var dialog = new SaveFileDialog
            {
                Title = "Export as Image",
                Filter = "PNG Image|*.png|JPEG Image|*.jpg|BMP Image|*.bmp",
                DefaultExt = ".png",
                FileName = $"Formboard_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                var canvas = FormboardCanvas.RenderCanvas;
                // This early return still passes through the finally block, which resets a cache
                // scale that was never set.
                if (canvas == null) return;

                // Hi-res onto white so on-screen dark colours print too; visuals render on demand and
                // pages report unscrolled coordinates through RenderOffsetX/Y.
                using (CanvasAppearance.UseDocumentPaper())
                {
                    // Both the document-paper setting and the hidden print pages stay in force
                    // through rendering and encoding, and are restored when the using blocks end.
                    using var _printPages = FormboardCanvas.HidePrintPagesForRender();
                    FormboardCanvas.SetCoveringCacheScale(2.0);        // crisp covering images at hi-res
                    var size = new Size(canvas.ActualWidth, canvas.ActualHeight);
                    // Measure and Arrange force a layout pass at the canvas's current on-screen
                    // size so that Render draws the present layout.
                    canvas.Measure(size);
                    canvas.Arrange(new Rect(size));
                    double dpi = 192; // 2x for high res
                    // Pixel size is the layout size scaled by 192/96, so an 800 x 600 canvas gives
                    // a 1600 x 1200 bitmap; the int casts drop any fractional pixel.
                    var renderBitmap = new RenderTargetBitmap(
                        (int)(size.Width * dpi / 96), (int)(size.Height * dpi / 96),
                        dpi, dpi, PixelFormats.Pbgra32);
                    renderBitmap.Render(canvas);

                BitmapEncoder encoder;
                // The encoder is chosen from the extension typed or chosen in the dialog, not from
                // the filter index: "plan.jpeg" gets JPEG, and any unrecognised extension is
                // written as PNG.
                string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg")
                {
                    encoder = new JpegBitmapEncoder { QualityLevel = 95 };
                }
                else if (ext == ".bmp")
                {
                    encoder = new BmpBitmapEncoder();
                }
                else
                {
                    encoder = new PngBitmapEncoder();
                }

                // The encoder holds a single frame, so each export writes exactly one image.
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                using (var fs = File.Create(dialog.FileName))
                {
                    encoder.Save(fs);
                }

                // Only the file name, not the full path, goes into the status bar.
                _viewModel.StatusMessage = $"Image exported to {Path.GetFileName(dialog.FileName)}";
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error exporting image: {ex.Message}", "Export Error",
                    MessageBoxButton.OK, this);
            }
            finally
            {
                // Runs on success, on an early return and after an error alike, so the higher
                // covering-image scale never outlasts the export.
                FormboardCanvas.SetCoveringCacheScale(null);
            }
        }

        #region Theme Toggle

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // Open the appearance menu from the button, same as the main menu.
            var menu = new ContextMenu
            {
                PlacementTarget = ThemeToggleBtn,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top
            };
            // The four themes appear in this fixed order, and the separator added before
            // FieldManual splits Light and Dark from FieldManual and NightShift.
            foreach (AppTheme theme in new[] { AppTheme.Light, AppTheme.Dark,
                                               AppTheme.FieldManual, AppTheme.NightShift })
            {
                if (theme == AppTheme.FieldManual)
                {
                    menu.Items.Add(new Separator());
                }
                var item = new MenuItem
                {
                    Header = ThemeService.GetDisplayName(theme),
                    Tag = theme,
                    IsCheckable = true,
                    IsChecked = ThemeService.Instance.CurrentTheme == theme
                };
                // Each item carries its theme in Tag, which Appearance_Click reads back to apply
                // it.
                item.Click += Appearance_Click;
                menu.Items.Add(item);
            }
            // The menu is rebuilt on every click, so its ticks always reflect the theme current at
            // that moment.
            menu.IsOpen = true;
        }

        private void ShowReleaseMarks_Click(object sender, RoutedEventArgs e)
        {
            // Only the shared display setting is changed here; OnCanvasReleaseDisplayChanged
            // refreshes the menu tick and repaints the canvases.
            CanvasReleaseDisplay.Show = MenuShowReleaseMarks.IsChecked;
        }

        /// <summary>
        /// Keep the menu tick aligned with CanvasReleaseDisplay.Show and repaint the canvases
        /// that read it.
        /// </summary>
        private void OnCanvasReleaseDisplayChanged()
        {
            MenuShowReleaseMarks.IsChecked = CanvasReleaseDisplay.Show;
            // The null-conditional calls skip whichever canvas does not exist yet.
            FormboardCanvas?.RefreshCanvas();
            SchematicCanvas?.RefreshCanvas();
        }

        private void Appearance_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from items without an AppTheme tag are ignored.
            if (sender is MenuItem item && item.Tag is AppTheme theme)
            {
                ThemeService.Instance.SetTheme(theme);
            }
        }

        private void UpdateThemeToggleIcon()
        {
            UpdateAppearanceHeader();   // keep the appearance menu heading in step with the theme
            if (ThemeToggleIcon != null)
            {
                ThemeToggleIcon.Text = "\uE790"; // Palette icon - lets the user see which appearance is active.
                ThemeToggleBtn.ToolTip = $"Appearance: {ThemeService.GetDisplayName(ThemeService.Instance.CurrentTheme)}";
                // Among items tagged with an AppTheme, only the one matching the current theme
                // stays ticked; untagged MenuItems are unticked as well.
                foreach (var item in AppearanceMenu.Items.OfType<MenuItem>())
                {
                    item.IsChecked = item.Tag is AppTheme theme
                        && theme == ThemeService.Instance.CurrentTheme;
                }
            }
        }

        #endregion

        #region File Menu

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // The pinout windows are confirmed before the project's unsaved-changes check; if that
            // check then refuses, the pinout close is cancelled so both stay open together.
            if (!PinoutProjectsService.ConfirmPinoutWindowClose()) return;
            if (_viewModel.CanClose())
            {
                Application.Current.Shutdown();
            }
            else
            {
                PinoutProjectsService.CancelPinoutWindowClose();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Startup license gate is showing and the startup close path hasn't
            // yet approved exit. Suppress the pinout check, dirty-prompt, and
            // Cancel — the gate prompt already covers exit confirmation.
            if (_licenseGateOpen && !_licenseExitApproved)
            {
                // The close is cancelled without any prompt, so the window stays open under the
                // gate.
                e.Cancel = true;
                base.OnClosing(e);
                return;
            }
            // License-gate startup close path now owns the pinout-confirm and
            // dirty-prompt flow. Don't double-fire it.
            if (_licenseExitApproved)
            {
                // The close already went through the gate's confirmation, so only the search timer
                // is stopped before the base handler runs.
                _connectorSearchTimer.Stop();
                base.OnClosing(e);
                return;
            }
            // Same order as Exit_Click: pinout confirmation first, then the project's CanClose,
            // undoing the pinout close when the project says no.
            if (!PinoutProjectsService.ConfirmPinoutWindowClose())
            {
                e.Cancel = true;
            }
            else if (!_viewModel.CanClose())
            {
                e.Cancel = true;
                PinoutProjectsService.CancelPinoutWindowClose();
            }
            else
            {
                // The connector search timer is stopped only when the close is actually going
                // ahead.
                _connectorSearchTimer.Stop();
            }
            base.OnClosing(e);
        }

        #endregion

        #region Zuken import review

        private async void ImportZukenProject_Click(object sender, RoutedEventArgs e)
        {
            // The project is read through E3.series over COM, so nothing is asked before it is
            // known to be installed.
            if (!ZukenProjectImportService.IsAvailable())
            {
                ThemedMessageBox.Show("Zuken E3.series is not installed on this computer. The project import reads the .e3s project through E3.series.",
                    "Import Zuken Project", MessageBoxButton.OK, this);
                return;
            }
            var dialog = new OpenFileDialog
            {
                Title = "Import Zuken E3 Project",
                Filter = "Zuken E3.series project (*.e3s)|*.e3s|All Files (*.*)|*.*",
                DefaultExt = ".e3s"
            };
            if (dialog.ShowDialog() != true) return;

            // Progress messages go straight to the status bar while the import runs.
            var result = await new ZukenProjectImportService().ImportAsync(dialog.FileName,
                new Progress<string>(m => _viewModel.StatusMessage = m));
            if (!result.Success)
            {
                ThemedMessageBox.Show(result.Message, "Zuken Import Failed", MessageBoxButton.OK, this);
                _viewModel.StatusMessage = "Zuken import failed";
                return;
            }

            // Each source sheet arrives as a finished sheet carrying the shared import report.
            foreach (var sheet in result.Sheets)
            {
                // Each sheet goes into both the project model and the view model's sheet
                // collection so that the two stay in step.
                _viewModel.CurrentProject.Sheets.Add(sheet);
                _viewModel.Sheets.Add(sheet);
            }
            // The first returned sheet becomes active in both the project and the view.
            var first = result.Sheets[0];
            _viewModel.CurrentProject.ActiveSheetId = first.Id;
            _viewModel.ActiveSheet = first;
            _viewModel.IsModified = true;
            RefreshSheetLists();
            NavigateToSelectedSheetType(first, sender, e);
            UpdateViewMode();
            _viewModel.StatusMessage = result.Message;
            // The import report for the newly active sheet opens straight away.
            ZukenImportReport_Click(sender, e);
        }

        private void ToggleZukenDrawing_Click(object sender, RoutedEventArgs e)
        {
            // Formboard data takes priority; the schematic drawing is used only when the sheet has
            // no formboard drawing.
            var drawing = _viewModel.ActiveSheet?.FormboardData?.ZukenDrawing
                          ?? _viewModel.ActiveSheet?.SchematicData?.ZukenDrawing;
            if (drawing == null) return;
            if (!drawing.ShowOriginal)
            {
                // The source drawing is read only when switching to the original view; if the read
                // throws, the flag and the modified state stay as they were.
                try { ZukenSvgDrawing.Read(drawing); }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show(ex.Message,
                        "Source drawing could not be displayed", MessageBoxButton.OK, this);
                    return;
                }
            }
            drawing.ShowOriginal = !drawing.ShowOriginal;
            _viewModel.IsModified = true;
            // This switches route drawing only. The imported harness, devices and reconstructed pins
            // live in the project model and are deliberately untouched, so both views re-render the
            // same data rather than one copy drawing over the other.
            _viewModel.StatusMessage = drawing.ShowOriginal
                ? "Zuken original drawing: reference view. Imported electrical records remain available in the report."
                : "Zuken editable imported data: unresolved routes are hidden. Review Tools > Zuken import report.";
            if (_isFormboardView) FormboardCanvas.RefreshCanvas();
            else SchematicCanvas.RefreshCanvas();
        }

        private void ZukenImportReport_Click(object sender, RoutedEventArgs e)
        {
            // The report is looked up the same way as the drawing, formboard first and then
            // schematic.
            var sheetData = _viewModel.ActiveSheet?.FormboardData?.ZukenImport
                ?? _viewModel.ActiveSheet?.SchematicData?.ZukenImport;
            if (sheetData == null)
            {
                ThemedMessageBox.Show("The selected sheet has no Zuken source import report.",
                    "Zuken import review", MessageBoxButton.OK, this);
                return;
            }
            var drawing = _viewModel.ActiveSheet?.FormboardData?.ZukenDrawing
                          ?? _viewModel.ActiveSheet?.SchematicData?.ZukenDrawing;
            // The drawing can be null here; the report dialog receives it as it is.
            new Views.ZukenImportReportDialog(sheetData, drawing)
            {
                Owner = this
            }.ShowDialog();
        }

        #endregion

    }
}
