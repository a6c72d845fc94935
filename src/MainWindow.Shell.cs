/*
 * Handles the main window's shell commands: the help, settings and library windows, moving the
 * schematic and formboard canvas containers between the workspace, floating windows and a detached
 * canvas window, and the update check and install. A moved container's grid and child index are
 * kept in fields so DockContainer can put it back. The Closed handlers of the floating canvas
 * windows and the detached window call it and then UpdateViewMode. The image library, each
 * floating window and the detached window are each kept to one instance by a field that is set to
 * null when the window closes; a click while the field is set only activates the window. An update
 * found by either check goes through OfferUpdateAsync, which downloads the package and asks the
 * view model whether the project may close before starting the installer and shutting the
 * application down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Services.Updates;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor
{
    /// <summary>
    /// The shell's own menu items: help and settings windows, the libraries, floating and
    /// detached canvases, and the update check.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>The icon font the rail, toolbar and headers draw their glyphs in.</summary>
        private static readonly System.Windows.Media.FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>Shows a project path by its file name without the extension.</summary>
        private static readonly System.Windows.Data.IValueConverter FileStem = new FileStemConverter();

        /// <summary>
        /// One-way converter: a value that is not a string, or is null, gives an empty string;
        /// "Harness A.proj" gives "Harness A".
        /// </summary>
        private sealed class FileStemConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => System.IO.Path.GetFileNameWithoutExtension(value as string ?? "");

            /// <summary>
            /// Binding.DoNothing leaves the bound source path untouched if the target is ever
            /// edited.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => System.Windows.Data.Binding.DoNothing;
        }

        // ----- Help and settings -----

        private void AboutMenu_Click(object sender, RoutedEventArgs e)
            => new AboutDialog { Owner = this }.ShowDialog();

        /// <summary>
        /// The settings dialogs are modal and owned by this window; nothing here reads their
        /// result.
        /// </summary>
        private void AppSettings_Click(object sender, RoutedEventArgs e)
            => new AppSettingsDialog { Owner = this }.ShowDialog();

        private void ExportSettings_Click(object sender, RoutedEventArgs e)
            => new ExportSettingsDialog { Owner = this }.ShowDialog();

        /// <summary>
        /// Project information is edited in a modal dialog over the open project.
        /// </summary>
        private void ProjectInformation_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true only on Save, so only then is the document flagged as
            // changed; Cancel leaves the dirty flag as it was.
            var dialog = new ProjectInformationDialog(_viewModel.CurrentProject) { Owner = this };
            // The dialog writes into the open project only on Save.
            if (dialog.ShowDialog() == true)
                _viewModel.MarkDocumentChanged();
        }

        /// <summary>Saves the open project and finishes when the file is written (or the save was refused).</summary>
        private Task save_project() => _viewModel.SaveCommand.ExecuteAsync(null);

        // ----- Libraries -----

        private void OpenLabelDesigner_Click(object sender, RoutedEventArgs e)
            => new LabelsWindow("Styles") { Owner = this }.Show();

        /// <summary>
        /// Unlike the image library, label windows are not tracked in a field, so each click opens
        /// another modeless window.
        /// </summary>
        private void OpenLabelCatalog_Click(object sender, RoutedEventArgs e)
            => new LabelsWindow("Stock") { Owner = this }.Show();

        private void OpenImageLibrary_Click(object sender, RoutedEventArgs e) => ShowImageLibrary();

        /// <summary>
        /// Cavity management works on the formboard view model and cannot open without one.
        /// </summary>
        private void OpenCavityManagement_Click(object sender, RoutedEventArgs e)
        {
            var fb = _viewModel.FormboardViewModel;
            if (fb == null)
            {
                // No formboard view model is loaded, so the user is told to open a formboard sheet
                // first.
                ThemedMessageBox.Show("Open a formboard sheet first, then choose Cavity Management.",
                    "Cavity Management", MessageBoxButton.OK, this);
                return;
            }
            // The canvas is redrawn after the modal dialog closes, however it was closed, so
            // changes made in the dialog show at once.
            new ConnectorCavityDialog(fb) { Owner = this }.ShowDialog();
            FormboardCanvas.RefreshCanvas();
        }

        /// <summary>
        /// One image library window at a time; a placement lands on the canvas of the view in
        /// front.
        /// </summary>
        internal void ShowImageLibrary()
        {
            // An open window is reused: EndReplace is called on it before it is activated, and
            // ShowImageLibraryToReplace calls BeginReplace only after this method returns.
            if (_imageLibraryWindow != null)
            {
                _imageLibraryWindow.EndReplace();
                _imageLibraryWindow.Activate();
                return;
            }
            _imageLibraryWindow = new ImageLibraryWindow { Owner = this };
            // The handler reads _isFormboardView when a placement is requested, not when the
            // window opened, so switching views changes which canvas receives the image.
            _imageLibraryWindow.PlaceRequested += entry =>
            {
                if (_isFormboardView) FormboardCanvas.PlaceLibraryImage(entry);
                else SchematicCanvas.PlaceLibraryImage(entry);
            };
            // Clearing the field on close lets the next call build a new window instead of
            // activating a closed one.
            _imageLibraryWindow.Closed += (_, _) => _imageLibraryWindow = null;
            _imageLibraryWindow.Show();
        }

        /// <summary>Opens the image library to pick the picture a placed image should show instead.</summary>
        private void ShowImageLibraryToReplace(Action<ImageLibraryEntry> use)
        {
            // ShowImageLibrary always leaves _imageLibraryWindow set, reused or new, which is what
            // the null-forgiving access on the next line relies on.
            ShowImageLibrary();
            _imageLibraryWindow!.BeginReplace(use);
        }

        // ----- Lists and inspector -----

        private void WireSearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshFormboardWiresList();

        /// <summary>The formboard wire search, trimmed and lower-cased.</summary>
        private string GetWireSearchFilter() => (WireSearchBox?.Text ?? "").Trim().ToLowerInvariant();

        /// <summary>Selects the element on the formboard and opens its editor, as a double-click does.</summary>
        private void OpenSelectedElementInspector(Guid id, string type)
        {
            // Selection comes before the editor opens, as with a double-click on the canvas, and
            // the Elements panel is refreshed afterwards.
            FormboardCanvas.SelectElement(id, type);
            FormboardCanvas.EditElement(id, type);
            RefreshElementsPanel();
        }

        /// <summary>Brings the element clicked in the Elements panel into view on the formboard.</summary>
        private void SelectElementsPanelItem(string? property)
        {
            // The argument is the name of the view-model property that changed; any other name
            // gives a null id, and nothing is selected.
            var (id, type) = property switch
            {
                nameof(MainViewModel.ElementsSelectedNodeId) => (_viewModel.ElementsSelectedNodeId, "node"),
                nameof(MainViewModel.ElementsSelectedWireId) => (_viewModel.ElementsSelectedWireId, "wire"),
                nameof(MainViewModel.ElementsSelectedSpliceId) => (_viewModel.ElementsSelectedSpliceId, "splice"),
                nameof(MainViewModel.ElementsSelectedBranchId) => (_viewModel.ElementsSelectedBranchId, "branch"),
                nameof(MainViewModel.ElementsSelectedBranchLabelId) => (_viewModel.ElementsSelectedBranchLabelId, "label"),
                nameof(MainViewModel.ElementsSelectedNoteId) => (_viewModel.ElementsSelectedNoteId, "note"),
                // A covering is selected through its wire: the key is "wireId:segment".
                nameof(MainViewModel.ElementsSelectedCoveringSegmentKey) =>
                    (Guid.TryParse(_viewModel.ElementsSelectedCoveringSegmentKey?.Split(':')[0], out var w) ? w : (Guid?)null, "wire"),
                _ => ((Guid?)null, "")
            };
            // For a covering key such as "<guid>:2", only the part before the first ':' is parsed;
            // a null or unparseable key gives null and no selection.
            if (id is Guid target) FormboardCanvas.SelectElement(target, type);
        }

        private void InspectorCards_Changed() => QueueInspectorCardsRefresh();

        private void Workbench_Changed() => QueueInspectorCardsUpdate();

        // ----- Floating and detached canvases -----

        private void FloatSchematic_Click(object sender, RoutedEventArgs e)
        {
            // A second click activates the open window; when FloatContainer returns null the field
            // stays null, so a later click tries again.
            if (_floatSchematicWindow != null) { _floatSchematicWindow.Activate(); return; }
            // The closed callback clears the field first, then docks the container at its saved
            // grid index.
            _floatSchematicWindow = FloatContainer(SchematicCanvasContainer, "IxdeLor — Schematic",
                () => SchematicCanvas.FitToView(), out _floatSchOriginalParent, out _floatSchOriginalIndex,
                () => { _floatSchematicWindow = null; DockContainer(SchematicCanvasContainer, _floatSchOriginalParent, _floatSchOriginalIndex); });
            UpdateViewMode();
        }

        /// <summary>
        /// Same flow as the schematic, with ZoomToFit as the fit action.
        /// </summary>
        private void FloatFormboard_Click(object sender, RoutedEventArgs e)
        {
            if (_floatFormboardWindow != null) { _floatFormboardWindow.Activate(); return; }
            _floatFormboardWindow = FloatContainer(FormboardCanvasContainer, "IxdeLor — Formboard",
                () => FormboardCanvas.ZoomToFit(), out _floatFbOriginalParent, out _floatFbOriginalIndex,
                () => { _floatFormboardWindow = null; DockContainer(FormboardCanvasContainer, _floatFbOriginalParent, _floatFbOriginalIndex); });
            UpdateViewMode();
        }

        /// <summary>
        /// Moves a canvas container out of its grid into a floating window. Whenever that window
        /// closes, <paramref name="closed"/> puts the container back.
        /// </summary>
        private FloatingViewWindow? FloatContainer(Border container, string title, Action fit,
            out Grid? originalParent, out int originalIndex, Action closed)
        {
            // A container not in a Grid gets index -1; the null parent then stops the float below.
            originalParent = container.Parent as Grid;
            originalIndex = originalParent?.Children.IndexOf(container) ?? -1;
            // A container held by the detached canvas window cannot float as well.
            if (originalParent == null || originalParent == _canvasWindow?.CanvasHost) return null;

            // A WPF element can have only one logical parent, so the container leaves its grid
            // before it is added to the window host.
            originalParent.Children.Remove(container);
            var window = new FloatingViewWindow(title, true) { Owner = this };
            window.Host.Children.Add(container);
            // Forced visible because UpdateViewMode may have hidden the container of the view not
            // in front; ReassertFloatedContainers keeps it shown afterwards.
            container.Visibility = Visibility.Visible;
            window.FitViewRequested += fit;
            // The container is removed from the host first, because DockContainer does nothing
            // while the container still has a parent.
            window.Closed += (_, _) =>
            {
                window.Host.Children.Remove(container);
                closed();
                UpdateViewMode();
            };
            window.Show();
            return window;
        }

        /// <summary>
        /// Does nothing when no grid was recorded or the container already has a parent; the index
        /// is clamped, so a saved 3 in a grid now holding 2 children inserts at 2, and -1 inserts
        /// at 0.
        /// </summary>
        private static void DockContainer(Border container, Grid? parent, int index)
        {
            if (parent == null || container.Parent != null) return;
            parent.Children.Insert(Math.Clamp(index, 0, parent.Children.Count), container);
        }

        /// <summary>UpdateViewMode hides the containers of the other view; a floated one stays shown in its window.</summary>
        private void ReassertFloatedContainers()
        {
            // Only floated containers are forced visible; docked ones keep whatever UpdateViewMode
            // set.
            if (_floatSchematicWindow != null) SchematicCanvasContainer.Visibility = Visibility.Visible;
            if (_floatFormboardWindow != null) FormboardCanvasContainer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The workstation panel is built anew for each float and needs an open formboard.
        /// </summary>
        private void FloatWorkstation_Click(object sender, RoutedEventArgs e)
        {
            if (_floatWorkstationWindow != null) { _floatWorkstationWindow.Activate(); return; }
            if (_viewModel.FormboardViewModel == null)
            {
                ThemedMessageBox.Show("Open a formboard sheet first, then float the Wire Workstation.",
                    "Wire Workstation", MessageBoxButton.OK, this);
                return;
            }
            // CardContext and PlaceConnector hand the panel this window's inspector-card builder
            // and formboard placement of library connectors.
            _wireWorkstation = new WireWorkstationPanel
            {
                CardContext = BuildInspectorCardContext,
                PlaceConnector = connector => BeginLibraryConnectorPlacement(connector, SheetType.Formboard)
            };
            // The panel's review request goes to the same handler as the menu item, with a fresh
            // RoutedEventArgs.
            _wireWorkstation.ReviewMultiWirePinsRequested += () => ReviewMultiWirePins_Click(this, new RoutedEventArgs());
            // Attached before it is shown, so the panel already points at the current formboard.
            AttachWireWorkstation();
            _floatWorkstationWindow = new FloatingViewWindow("IxdeLor — Wire Workstation", false) { Owner = this };
            _floatWorkstationWindow.Host.Children.Add(_wireWorkstation);
            // Both fields are cleared on close, so AttachWireWorkstation stops updating a closed
            // panel and the next float builds a new one.
            _floatWorkstationWindow.Closed += (_, _) =>
            {
                _floatWorkstationWindow = null;
                _wireWorkstation = null;
            };
            _floatWorkstationWindow.Show();
        }

        /// <summary>Points the floating workstation at the formboard now in the editor.</summary>
        private void AttachWireWorkstation()
        {
            // Does nothing without a panel or a formboard; it passes the palette names, a
            // wire-at-connector selector, an after-edit callback that notifies the view model and
            // redraws, and the canvas.
            var fb = _viewModel.FormboardViewModel;
            if (_wireWorkstation == null || fb == null) return;
            _wireWorkstation.Attach(fb, Helpers.WireColorAbbreviations.Palette.Select(c => c.Name),
                (wire, connector) => FormboardCanvas.SelectWireAtConnector(wire.Id, connector),
                () => { _viewModel.NotifySheetEdited(); FormboardCanvas.RefreshCanvas(); },
                FormboardCanvas);
        }

        /// <summary>Checked: the canvas of the view in front moves to its own window. Unchecked: it comes back.</summary>
        private void DetachCanvas_Click(object sender, RoutedEventArgs e)
        {
            // Checked with no window opens one; unchecked closes it; checked while a window is
            // already open does nothing.
            if (MenuDetachCanvas.IsChecked && _canvasWindow == null)
            {
                // Opens on a second screen when there is one, else beside this window.
                bool secondScreen = SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth;
                _canvasWindow = new CanvasWindow
                {
                    Left = secondScreen ? SystemParameters.PrimaryScreenWidth : Left + 60,
                    Top = secondScreen ? 0 : Top + 60,
                    Width = 1200,
                    Height = 800
                };
                _canvasWindow.FitViewRequested += () =>
                {
                    if (_isFormboardView) FormboardCanvas.ZoomToFit();
                    else SchematicCanvas.FitToView();
                };
                // The field is cleared and the menu unchecked before docking, so the toggle
                // matches the closed window.
                _canvasWindow.Closed += (_, _) =>
                {
                    var window = _canvasWindow;
                    _canvasWindow = null;
                    MenuDetachCanvas.IsChecked = false;
                    // Clearing the host frees both containers so DockContainer can re-add them;
                    // one that was never moved still has its parent and is skipped.
                    window?.CanvasHost.Children.Clear();
                    DockContainer(SchematicCanvasContainer, _canvasOriginalParent, _canvasOriginalIndexSch);
                    DockContainer(FormboardCanvasContainer, _canvasOriginalParent, _canvasOriginalIndexFb);
                    UpdateViewMode();
                };
                _canvasWindow.Show();
                if (secondScreen) _canvasWindow.WindowState = WindowState.Maximized;
                // Runs after Show, moving the container of the view in front into the new window.
                SetupDetachedCenterPanel();
            }
            else if (!MenuDetachCanvas.IsChecked)
            {
                _canvasWindow?.CloseProgrammatically();
            }
        }

        /// <summary>
        /// The detached window holds the canvas container of the view in front; the other one goes
        /// back to its place in the workspace.
        /// </summary>
        private void SetupDetachedCenterPanel()
        {
            // Without a detached window there is nothing to arrange.
            if (_canvasWindow == null) return;
            // wanted is null on the dashboard and library views, so both containers go back to the
            // workspace.
            bool sheetView = !_isDashboardView && !_isLibraryView;
            var wanted = !sheetView ? null : _isFormboardView ? FormboardCanvasContainer : SchematicCanvasContainer;
            foreach (var container in new[] { SchematicCanvasContainer, FormboardCanvasContainer })
            {
                // The grid and index are recorded each time a container sits in a workspace grid,
                // so docking uses its latest position; both containers share one saved parent.
                if (container.Parent is Grid grid && grid != _canvasWindow.CanvasHost)
                {
                    // Floating windows keep their own container.
                    if (grid == _floatSchematicWindow?.Host || grid == _floatFormboardWindow?.Host) continue;
                    _canvasOriginalParent = grid;
                    if (container == SchematicCanvasContainer) _canvasOriginalIndexSch = grid.Children.IndexOf(container);
                    else _canvasOriginalIndexFb = grid.Children.IndexOf(container);
                }
                bool inWindow = container.Parent == _canvasWindow.CanvasHost;
                if (container == wanted && !inWindow && container.Parent is Grid from)
                {
                    from.Children.Remove(container);
                    _canvasWindow.CanvasHost.Children.Add(container);
                }
                else if (container != wanted && inWindow)
                {
                    _canvasWindow.CanvasHost.Children.Remove(container);
                    DockContainer(container, _canvasOriginalParent,
                        container == SchematicCanvasContainer ? _canvasOriginalIndexSch : _canvasOriginalIndexFb);
                }
            }
        }

        // ----- Updates -----

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The status text is reset after the await whatever the outcome.
            _viewModel.StatusMessage = "Checking for updates…";
            var result = await UpdateService.Instance.CheckAsync();
            _viewModel.StatusMessage = "Ready";
            // Any status not listed, including a missing configuration, falls to the default
            // message.
            switch (result.Status)
            {
                case UpdateStatus.UpdateAvailable:
                    await OfferUpdateAsync(result.Available!, atStartup: false);
                    break;
                case UpdateStatus.UpToDate:
                    ThemedMessageBox.Show($"IxdeLor {UpdateService.CurrentVersionDisplay} is the latest version.",
                        "Check for Updates", MessageBoxButton.OK, this);
                    break;
                // The renewal offer appears only when a renewal URL exists; with an OK-only box
                // the answer cannot be Yes, so the URL is never opened.
                case UpdateStatus.BlockedByEntitlement:
                    var renew = ThemedMessageBox.Show(
                        $"IxdeLor {result.BeyondEntitlement!.Version} is available, but it was released after your update period ended." +
                        (UpdateConfig.HasRenewUrl ? "\n\nOpen the renewal page?" : ""),
                        "Check for Updates", UpdateConfig.HasRenewUrl ? MessageBoxButton.YesNo : MessageBoxButton.OK, this);
                    if (renew == MessageBoxResult.Yes)
                        Process.Start(new ProcessStartInfo(UpdateConfig.RenewUrl) { UseShellExecute = true });
                    break;
                case UpdateStatus.CheckFailed:
                    ThemedMessageBox.Show("The update server could not be reached.\n\n" + result.Error,
                        "Check for Updates", MessageBoxButton.OK, this);
                    break;
                default:
                    ThemedMessageBox.Show("Update checks are not set up in this installation.",
                        "Check for Updates", MessageBoxButton.OK, this);
                    break;
            }
        }

        /// <summary>The quiet check after start: it speaks only when an update the user has not skipped is out.</summary>
        private async Task RunStartupUpdateCheckAsync()
        {
            // The start-up check is silent when it is off, when the check fails, and when the
            // update found was skipped.
            var updates = UpdateService.Instance;
            if (!updates.ShouldCheckAtStartup()) return;
            var result = await updates.CheckAsync();
            if (result.Status == UpdateStatus.UpdateAvailable && !updates.IsSkipped(result.Available!.Version))
                await OfferUpdateAsync(result.Available, atStartup: true);
        }

        /// <summary>
        /// Yes downloads the release and runs its installer once the project is safe to leave; at
        /// start-up No skips this version for good.
        /// </summary>
        private async Task OfferUpdateAsync(ReleaseInfo release, bool atStartup)
        {
            // At start-up three buttons are offered; No skips the version only then, and from the
            // menu No just returns.
            var answer = ThemedMessageBox.Show(
                $"IxdeLor {release.Version} is available (you have {UpdateService.CurrentVersionDisplay}).\n\n" +
                (release.Notes is { } notes ? notes + "\n\n" : "") +
                "Download and install it now?" + (atStartup ? "\n\nNo skips this version; Cancel asks again next time." : ""),
                "Update Available", atStartup ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, this);
            if (answer == MessageBoxResult.No && atStartup) UpdateService.Instance.SkipVersion(release.Version);
            if (answer != MessageBoxResult.Yes) return;

            // Progress<T> reports on the thread that created it, here the UI thread; 0.42 shows as
            // about "42 %" depending on culture.
            var progress = new Progress<double>(p => _viewModel.StatusMessage = $"Downloading IxdeLor {release.Version}… {p:P0}");
            var package = await UpdateService.Instance.DownloadAsync(release, progress);
            // A null package means the download failed.
            if (package == null)
            {
                _viewModel.StatusMessage = "Update download failed";
                ThemedMessageBox.Show("The update could not be downloaded. Please try again later.",
                    "Update Available", MessageBoxButton.OK, this);
                return;
            }
            _viewModel.StatusMessage = "Update downloaded";
            // The installer replaces the running program, so the project is settled first.
            if (!_viewModel.CanClose()) return;
            // The installer arguments come from UpdateService for this package; the application
            // then shuts down so the installer can replace it.
            Process.Start(new ProcessStartInfo(package, UpdateService.InstallerArguments(package)) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
    }
}
