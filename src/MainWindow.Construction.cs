/*
 * Wires the main window together at construction time and afterwards: the constructor sets default
 * field state, builds the view model, and calls the workbench, undo safety net and release setup
 * routines. It also connects the schematic and formboard canvases, sheet list filters and project
 * lifecycle events. Revision handlers insert copied sheets into the view model's list at their
 * project position and flag the project as modified. The undo safety net coalesces mouse-up and
 * key-up events into one idle-time check that asks the view model to record stray edits. Canvas
 * wiring methods are safe to call repeatedly because each handler is detached before it is
 * attached again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles the per-revision context menu item; it needs a FormboardSheet as the item's
        /// CommandParameter and an open project, and otherwise does nothing.
        /// </summary>
        private void NewRevisionFromList_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the top-of-stack "New Revision" badge, made
            // reachable from any revision in the stack.
            if (sender is not MenuItem { CommandParameter: FormboardSheet stacked } ||
                _viewModel?.CurrentProject == null) return;
            // The returned copy is looked up in the project's sheet list, so its project position
            // decides where it lands in the view model's list.
            var copy = DrawingRelease.NewRevision(_viewModel.CurrentProject, stacked);
            // If the copy is not in the project list, IndexOf gives -1, which AddRevisionSheet
            // clamps to 0 and so inserts at the front.
            AddRevisionSheet(copy, _viewModel.CurrentProject.Sheets.IndexOf(copy));
            _viewModel.CurrentProject.ActiveSheetId = copy.Id;
            _viewModel.ActiveSheet = copy;
            _viewModel.StatusMessage = $"Created {copy.Name} as a draft";
            // Runs after the new sheet is made active, so release-state consumers see the draft as
            // the active sheet.
            AfterReleaseStateChanged();
        }

        /// <summary>
        /// Slots a revision copy into the sheet list without selecting it,
        /// at its position in the project, and marks the project modified.
        /// </summary>
        private void AddRevisionSheet(FormboardSheet copy, int index)
        {
            // The Contains check keeps a sheet from being added twice when more than one path
            // reports the same copy.
            if (_viewModel.Sheets.Contains(copy)) return;
            // The project index can be larger than the view model list; with 5 project sheets and
            // 3 listed, index 4 clamps to 3 and the copy is appended.
            _viewModel.Sheets.Insert(Math.Clamp(index, 0, _viewModel.Sheets.Count), copy);
            _viewModel.CurrentProject.ModifiedAt = DateTime.Now;
            _viewModel.IsModified = true;
        }

        /// <summary>
        /// Opens the revision manager as a modal dialog over this window; its events feed back into
        /// the sheet list, the modified flag and the active sheet while it is open.
        /// </summary>
        private void OpenRevisionManager_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel?.CurrentProject == null) return;

            var window = new RevisionManagerWindow(_viewModel.CurrentProject) { Owner = this };
            // Uses the same method as the context menu path, so the duplicate check and index
            // clamping apply here too.
            window.SheetAdded += AddRevisionSheet;
            window.ProjectChanged += () =>
            {
                _viewModel.IsModified = true;
                AfterReleaseStateChanged();
            };
            // Switching sheets from the dialog sets both the project's stored active id and the
            // view model's active sheet, then refreshes the lists so the selection shows.
            window.OpenSheetRequested += sheet =>
            {
                _viewModel.CurrentProject.ActiveSheetId = sheet.Id;
                _viewModel.ActiveSheet = sheet;
                RefreshSheetLists();
            };
            window.ShowDialog();
        }

        // ==================== Undo safety net ====================

        /// <summary>
        /// Catches edits that bypassed the normal undo recording: after every
        /// mouse-up and key-up (deferred to idle) the view model is asked to
        /// record any unrecorded change. The input hook stays installed for
        /// the lifetime of the window.
        /// </summary>
        private void InitializeUndoSafetyNet()
        {
            // InputManager.Current is shared by the whole thread, so the handler is removed again
            // when the window closes.
            InputManager.Current.PostProcessInput += UndoNet_PostProcessInput;
            Closed += (_, _) => InputManager.Current.PostProcessInput -=
                UndoNet_PostProcessInput;

            // Reactivating the window and changing sheet or project also trigger a check, since
            // edits can happen without any mouse-up or key-up in this window.
            Activated += (_, _) => QueueUndoNetCheck(keyboard: false);

            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(MainViewModel.ActiveSheet)
                    or nameof(MainViewModel.CurrentProject))
                    QueueUndoNetCheck(keyboard: false);
            };
            // An initial check is queued so the starting state is seen before any input arrives.
            QueueUndoNetCheck(keyboard: false);
        }

        /// <summary>
        /// Runs for every input event the thread processes and only queues a check for mouse-up and
        /// key-up.
        /// </summary>
        private void UndoNet_PostProcessInput(
            object sender, ProcessInputEventArgs e)
        {
            // Compare the routed event by identity only.
            var routed = ((RoutedEventArgs)e.StagingItem.Input).RoutedEvent;
            if (routed == Mouse.MouseUpEvent)
                QueueUndoNetCheck(keyboard: false);
            else if (routed == Keyboard.KeyUpEvent)
                QueueUndoNetCheck(keyboard: true);
        }

        /// <summary>
        /// Coalesces bursts of input into one idle-time check; while one is queued, further calls
        /// only update the keyboard-only flag.
        /// </summary>
        private void QueueUndoNetCheck(bool keyboard)
        {
            if (_undoNetQueued)
            {
                // The flag stays true only if every queued event was a key-up; a key-up followed
                // by a mouse-up gives true AND false = false.
                _undoNetKeyboardOnly &= keyboard;
                return;
            }
            _undoNetQueued = true;
            _undoNetKeyboardOnly = keyboard;
            // ApplicationIdle priority lets the input's own handlers and bindings finish before
            // the check runs.
            Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle, RunUndoNetCheck);
        }

        private void RunUndoNetCheck()
        {
            // Cleared before the checks below, so input arriving during or after this run can
            // queue a new check even when this one exits early.
            _undoNetQueued = false;
            // Skip while any mouse button is held or a modal loop is running.
            if (Mouse.LeftButton == MouseButtonState.Pressed ||
                Mouse.RightButton == MouseButtonState.Pressed ||
                Mouse.MiddleButton == MouseButtonState.Pressed ||
                ComponentDispatcher.IsThreadModal) return;
            // Any exception from recording is swallowed so that a failure here cannot escape into
            // the dispatcher's input processing.
            try
            {
                _viewModel.RecordUnrecordedEdit(_undoNetKeyboardOnly);
            }
            catch (Exception)
            {
                // The safety net must never break input handling.
            }
        }

        // ==================== Workbench ====================

        /// <summary>
        /// Wire the workbench VM to the open canvases (selection providers,
        /// navigation focus) and keep the canvases in step with its data.
        /// </summary>
        private void InitializeWorkbench()
        {
            // Touch the diagnostics singleton so it is created up front.
            _ = HarnessDiagnostics.Shared;

            // The selection callback returns an empty set when no sheet is active and otherwise
            // asks the canvas that matches the active sheet's type.
            _workbench = new HarnessWorkbench(_viewModel, null);
            _workbench.CanvasSelection = () => _viewModel.ActiveSheet == null
                ? new HashSet<HarnessItemKey>()
                : _viewModel.ActiveSheet.SheetType == SheetType.Schematic
                    ? SchematicCanvas.WorkbenchSelection(_viewModel.ActiveSheet.Id)
                    : FormboardCanvas.WorkbenchSelection(_viewModel.ActiveSheet.Id);
            // A focus request can switch sheets, then shows the trace on both canvases limited to
            // items on the active sheet.
            _workbench.FocusRequested += (key, trace) =>
            {
                // An empty sheet id means the key names no sheet, so the current sheet is kept; an
                // id not in the list is ignored the same way.
                if (key.Sheet != Guid.Empty)
                {
                    var targetSheet = _viewModel.Sheets.FirstOrDefault(s => s.Id == key.Sheet);
                    if (targetSheet != null)
                    {
                        _viewModel.ActiveSheet = targetSheet;
                        NavigateToProjectView();
                    }
                }

                SchematicCanvas.SetWorkbenchTrace(trace
                    .Where(k => k.Sheet == _viewModel.ActiveSheet?.Id).Select(k => k.Item));
                FormboardCanvas.SetWorkbenchTrace(trace
                    .Where(k => k.Sheet == _viewModel.ActiveSheet?.Id).Select(k => k.Item));

                // A key with an empty item id only updates the trace highlight and focuses
                // nothing.
                if (key.Item == Guid.Empty) return;
                // Focusing is deferred so the sheet switch and view navigation above are processed
                // first; if the active sheet changed meanwhile, or the key had no sheet, nothing
                // is focused.
                Dispatcher.BeginInvoke(() =>
                {
                    if (_viewModel.ActiveSheet?.Id != key.Sheet) return;
                    if (_viewModel.ActiveSheet.SheetType == SheetType.Schematic)
                        SchematicCanvas.FocusWorkbenchItem(key);
                    else FormboardCanvas.SelectElement(key.Item,
                        key.Kind == "component" ? "node" : key.Kind);
                });
            };

            // When workbench data changes, both canvases are reconnected, and a canvas with no
            // view model is refreshed directly since it has no bound data to trigger a redraw.
            _viewModel.WorkbenchDataChanged += () =>
            {
                ConnectSchematicCanvas();
                ConnectFormboardCanvas();

                if (_viewModel.SchematicViewModel == null) SchematicCanvas.RefreshCanvas();
                if (_viewModel.FormboardViewModel == null) FormboardCanvas.RefreshCanvas();
                UpdatePropertiesPanel();
            };
            // Losing window focus is reported to the redraw gate as a possible change made outside
            // this window.
            Deactivated += (_, _) => CanvasRedrawGate.OutsideChange();
            PreviewKeyDown += (_, e) =>
            {
                // Ctrl+Shift+K opens the workbench; PreviewKeyDown sees it before focused controls
                // can consume the keys.
                if (e.Key == Key.K && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                {
                    OpenWorkbench_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            };

            // Closes the workbench window and disposes the workbench and the shared diagnostics
            // object when the main window closes.
            Closed += (_, _) =>
            {
                _workbenchWindow?.Close();
                _workbench?.Dispose();
                HarnessDiagnostics.Shared.Dispose();
            };
        }

        /// <summary>
        /// Keeps at most one workbench window; the Closed handler clears the field so the next call
        /// creates a fresh window.
        /// </summary>
        private void OpenWorkbench_Click(object sender, RoutedEventArgs e)
        {
            if (_workbench == null) return;
            if (_workbenchWindow == null)
            {
                _workbenchWindow = new HarnessWorkbenchWindow(_workbench);
                _workbenchWindow.Closed += (_, _) => _workbenchWindow = null;
                _workbenchWindow.Show();
            }
            // A minimized window is restored before Activate so that the call brings it into view.
            if (_workbenchWindow.WindowState == WindowState.Minimized)
                _workbenchWindow.WindowState = WindowState.Normal;
            _workbenchWindow.Activate();
        }

        // ==================== Construction ====================

        public MainWindow()
        {
            // Field defaults are set before InitializeComponent, so they are in place before any
            // XAML-created control can read them.
            _sheetSettingsLabel = "Sheet Settings";
            _recoveryWindowId = Guid.NewGuid().ToString("N");
            _trialPurchasePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _workspaceLayout = WorkspaceLayoutService.Load();
            _closedTabSheetIds = new HashSet<Guid>();
            _schWireSearch = string.Empty;
            _isDashboardView = true;
            // The four original-index fields start at -1, a value no list position can take.
            _canvasOriginalIndexSch = -1;
            _canvasOriginalIndexFb = -1;
            _floatSchOriginalIndex = -1;
            _floatFbOriginalIndex = -1;
            _elementsSectionExpanded = new Dictionary<string, bool>
            {
                ["connectors"] = true,
                ["wires"] = true,
                ["functions"] = true,
                ["splices"] = true,
                ["branches"] = true,
                ["labels"] = true,
                ["coverings"] = true,
                ["notes"] = true
            };
            _elementsCategory = "connectors";
            // Function cycle keys are compared case-insensitively, so keys differing only in case
            // share one counter.
            _functionCycleIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _elementsSectionCounts = new Dictionary<string, int>();
            _sidebarMainTab = "Sheets";
            _sidebarSubTab = "";
            // A 300 ms timer that is stopped in its own Tick, so the connector search runs once
            // per restart of the timer.
            _connectorSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

            _connectorSearchTimer.Tick += (s, e) =>
            {
                _connectorSearchTimer.Stop();
                ExecuteConnectorSearch();
            };
            KeyDown += (s, e) =>
            {
                // Ctrl+A selects canvas elements only when no text box has focus and neither the
                // dashboard nor the library view is showing, so text selection keeps working.
                if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control &&
                    Keyboard.FocusedElement is not TextBoxBase &&
                    !_isDashboardView && !_isLibraryView)
                {
                    SelectAll_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            };
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.F11)
                {
                    // Setting IsChecked in code raises no Click, so the handler is called directly
                    // after the toggle so that F11 behaves like the menu item.
                    MenuDetachCanvas.IsChecked = !MenuDetachCanvas.IsChecked;
                    DetachCanvas_Click(MenuDetachCanvas, new RoutedEventArgs());
                    e.Handled = true;
                }
            };
            Closing += (s, e) =>
            {
                // The layout is captured and saved before the floating windows are closed, so
                // their positions are still available to capture.
                CaptureWorkspaceLayout();
                WorkspaceLayoutService.Save(_workspaceLayout);
                _canvasWindow?.CloseProgrammatically();
                _floatSchematicWindow?.CloseProgrammatically();
                _floatFormboardWindow?.CloseProgrammatically();
                _floatWorkstationWindow?.CloseProgrammatically();
            };

            // Theme loading happens before InitializeComponent, so it precedes the creation of the
            // named controls.
            ThemeService.Instance.LoadSavedTheme();
            ThemeService.Instance.EnableAutoTitleBarTheming();
            InitializeComponent();

            // Signs out, asks the app to restart and shuts the application down only when the
            // sign-out flag was set before closing.
            Closed += (_, _) =>
            {
                if (!_signOutOnClose) return;
                LicenseService.Instance.SignOut();
                App.RestartAfterExit();
                Application.Current.Shutdown();
            };

            MenuShowReleaseMarks.IsChecked = CanvasReleaseDisplay.Show;
            // The subscription is removed on Closed so this window's handler does not remain
            // attached after the window is gone.
            CanvasReleaseDisplay.Changed += OnCanvasReleaseDisplayChanged;
            Closed += (_, _) => CanvasReleaseDisplay.Changed -= OnCanvasReleaseDisplayChanged;

            // The view model must exist before the Initialize calls below, which subscribe to its
            // events and read its properties.
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            InitializeWorkbench();
            InitializeUndoSafetyNet();
            InitializeInspectorCards();
            InitializeMacPort();

            var library = ConnectorLibraryService.Instance;
            PaintAttrCombo.ItemsSource = library.WireAttributeTemplates;
            WireAttributeTemplate defaultTemplate = null;
            // The library's default template is used when its id matches; otherwise the first
            // template is used, or nothing when the list is empty.
            if (library.DefaultWireAttributeTemplateId is Guid defId)
                defaultTemplate = library.WireAttributeTemplates.FirstOrDefault(t => t.Id == defId);
            PaintAttrCombo.SelectedItem = defaultTemplate ?? library.WireAttributeTemplates.FirstOrDefault();

            // The sheet list uses the collection's default view, while the tabs below get their
            // own view, so the closed-tab filter hides tabs without removing those sheets from the
            // list.
            ICollectionView sheetsView = CollectionViewSource.GetDefaultView(_viewModel.Sheets);
            // The filter reads _isFormboardView when it is evaluated, so a change of view mode
            // only shows after the view is refreshed.
            sheetsView.Filter = obj =>
            {
                if (obj is not FormboardSheet sheet) return false;
                return _isFormboardView
                    ? sheet.SheetType == SheetType.Formboard
                    : sheet.SheetType == SheetType.Schematic;
            };
            SheetsList.ItemsSource = sheetsView;

            _tabsView = new CollectionViewSource { Source = _viewModel.Sheets }.View;
            _tabsView.Filter = obj =>
            {
                if (obj is not FormboardSheet sheet) return false;
                // Closed tabs are hidden by id; that set is cleared whenever a project is opened
                // or closed.
                if (_closedTabSheetIds.Contains(sheet.Id)) return false;
                return _isFormboardView
                    ? sheet.SheetType == SheetType.Formboard
                    : sheet.SheetType == SheetType.Schematic;
            };
            SheetTabsList.ItemsSource = _tabsView;

            PopulateWireColorCombos();
            UpdateThemeToggleIcon();
            ThemeService.Instance.ThemeChanged += (s, theme) =>
            {
                UpdateThemeToggleIcon();
                if (_isFormboardView) FormboardCanvas.RefreshCanvas();
            };

            // The glyph is set in the handler and once here so the initial window state is
            // reflected before any state change.
            StateChanged += (_, _) =>
                HeaderMaximizeGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            HeaderMaximizeGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

            ApplyNavigationState();

            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            _viewModel.ProjectFileRecorded += RecordProjectCard;
            _viewModel.ProjectOpened += () =>
            {
                _multiWireReview?.Close();
                _closedTabSheetIds.Clear();
                RefreshSheetLists();
                NavigateToProjectView();
                // The multi-wire pin review is deferred to idle so the project view and active
                // sheet are settled first; it runs only if that sheet has formboard data.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var sheet = GetActiveSheet();
                    if (sheet?.FormboardData != null)
                        ReviewMultiWirePins(sheet, false, true);
                }), DispatcherPriority.ApplicationIdle);
            };
            _viewModel.ProjectClosed += () =>
            {
                _multiWireReview?.Close();
                _closedTabSheetIds.Clear();
                RefreshSheetLists();
                SwitchToDashboard();
            };

            ConnectSchematicCanvas();
            ConnectFormboardCanvas();

            FormboardCanvas.ToolReverted += (s, tool) =>
            {
                // The tool is written back only when it differs, which avoids a redundant property
                // change and the handler below.
                if (_viewModel.CurrentTool != tool) _viewModel.CurrentTool = tool;
            };
            FormboardCanvas.ImageLibraryRequested += (_, _) => ShowImageLibrary();
            SchematicCanvas.ImageLibraryRequested += (_, _) => ShowImageLibrary();
            FormboardCanvas.ChangeImageRequested += image =>
                ShowImageLibraryToReplace(entry => FormboardCanvas.ChangeImage(image, entry));
            SchematicCanvas.ChangeImageRequested += image =>
                ShowImageLibraryToReplace(entry => SchematicCanvas.ChangeImage(image, entry));

            InitializeReleaseHandling();

            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.CurrentTool))
                {
                    var tool = _viewModel.CurrentTool;
                    if (_isFormboardView)
                    {
                        FormboardCanvas.SetTool(tool);
                    }
                    else
                    {
                        // On the schematic, Connector and Text start placement modes instead of
                        // staying as tools; the tool is reset to Select first, which re-enters
                        // this handler with Select and syncs the toolbar.
                        if (tool == "Connector")
                        {
                            _viewModel.CurrentTool = "Select";
                            // With a connector already chosen, placement starts at once; otherwise
                            // the connector library opens so one can be picked.
                            if (_selectedConnectorForPlacement != null)
                            {
                                SchematicCanvas.EnterConnectorPlacementMode(_selectedConnectorForPlacement);
                                _viewModel.StatusMessage = $"Click to place {_selectedConnectorForPlacement.PartNumber}. Arrow keys to rotate. Esc to cancel.";
                                return;
                            }
                            ConnectorLibraryBtn_Click(this, new RoutedEventArgs());
                            return;
                        }
                        if (tool == "Text")
                        {
                            _viewModel.CurrentTool = "Select";
                            SchematicCanvas.EnterTextPlacementMode();
                            return;
                        }
                        SchematicCanvas.SetTool(tool);
                    }
                    // Reached only for tools that were passed to a canvas; the Connector and Text
                    // paths return early.
                    SyncToolbarButtons(tool);
                }
                // Zoom is sent only to the canvas of the current view.
                if (e.PropertyName == nameof(MainViewModel.ZoomLevel))
                {
                    if (_isFormboardView) FormboardCanvas.SetZoom(_viewModel.ZoomLevel);
                    else SchematicCanvas.SetZoom(_viewModel.ZoomLevel);
                }
                if (e.PropertyName == nameof(MainViewModel.SchematicViewModel))
                    ConnectSchematicCanvas();
                if (e.PropertyName == nameof(MainViewModel.FormboardViewModel))
                    ConnectFormboardCanvas();
            };

            DashPinnedList.ItemsSource = _viewModel.PinnedProjects;
            _viewModel.RecentFiles.CollectionChanged += (s, e) => PopulateWelcomeRecentFiles();
            _viewModel.PinnedProjects.CollectionChanged += (s, e) =>
            {
                RefreshDashboardSidebar();
                PopulateWelcomeRecentFiles();
            };
            _viewModel.FolderRoots.CollectionChanged += (s, e) => RefreshDashboardSidebar();

            RefreshDashboardSidebar();
            RefreshSchematicTemplateButtons();
            UpdateViewMode();
            RefreshConnectorList();
            PopulateFilterCombos();

            // Opening the startup file is queued on the dispatcher, so it runs after the
            // constructor has returned.
            if (!string.IsNullOrEmpty(App.StartupFilePath))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _viewModel.OpenRecentFileCommand.Execute(App.StartupFilePath);
                    RefreshSheetLists();
                    UpdateViewMode();
                }));
            }

            // The update check waits 8 seconds after load; any exception is logged as a warning,
            // since nothing else would observe this async lambda's errors.
            Loaded += async (s, e) =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(8));
                    await RunStartupUpdateCheckAsync();
                }
                catch (Exception ex)
                {
                    LogService.Warn("Update", "Startup check failed: " + ex.Message);
                }
            };
        }

        /// <summary>
        /// Opens a project right away and refreshes the sheet lists and view mode in the same order
        /// as the startup file path.
        /// </summary>
        public void OpenProjectFromCommandLine(string path)
        {
            _viewModel.OpenRecentFileCommand.Execute(path);
            RefreshSheetLists();
            UpdateViewMode();
        }

        // ==================== Canvas wiring ====================

        private void ConnectSchematicCanvas()
        {
            // Does nothing until a schematic view model exists; later calls come from property
            // changes and workbench data changes.
            if (_viewModel.SchematicViewModel == null) return;

            SchematicCanvas.SetViewModel(_viewModel.SchematicViewModel);
            SchematicCanvas.ColorCodeStandard = _viewModel.CurrentProject.Settings.ColorCodeStandard;
            if (FormboardCanvas != null)
                FormboardCanvas.ColorCodeStandard = _viewModel.CurrentProject.Settings.ColorCodeStandard;
            // Units come from the active sheet, falling back to "Inches" when no sheet is active.
            _viewModel.SchematicViewModel.DefaultUnits = _viewModel.ActiveSheet?.DefaultUnits ?? "Inches";

            // Each handler is removed before it is added, so repeated calls leave exactly one
            // subscription per event.
            _viewModel.SchematicViewModel.PropertyChanged -= SchematicViewModel_PropertyChanged;
            _viewModel.SchematicViewModel.PropertyChanged += SchematicViewModel_PropertyChanged;
            SchematicCanvas.SheetPropertiesRequested -= SchematicCanvas_SheetPropertiesRequested;
            SchematicCanvas.SheetPropertiesRequested += SchematicCanvas_SheetPropertiesRequested;
            SchematicCanvas.PlacementDraftChanged -= SchematicCanvas_PlacementDraftChanged;
            SchematicCanvas.PlacementDraftChanged += SchematicCanvas_PlacementDraftChanged;
            // Image selection and symbol size changes reuse the placement draft handler.
            SchematicCanvas.ConnectorImageSelectionChanged -= SchematicCanvas_PlacementDraftChanged;
            SchematicCanvas.ConnectorImageSelectionChanged += SchematicCanvas_PlacementDraftChanged;
            SchematicCanvas.SymbolSizeChanged -= SchematicCanvas_PlacementDraftChanged;
            SchematicCanvas.SymbolSizeChanged += SchematicCanvas_PlacementDraftChanged;
            SchematicCanvas.OnToolChanged -= SchematicCanvas_ToolChanged;
            SchematicCanvas.OnToolChanged += SchematicCanvas_ToolChanged;
        }

        private void SchematicCanvas_ToolChanged(string tool)
        {
            _viewModel.CurrentTool = tool;
            SyncToolbarButtons(tool);
        }

        private void SchematicCanvas_SheetPropertiesRequested(object sender, EventArgs e)
        {
            SheetSettings_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Canvas event handlers are attached even when no formboard view model exists; only the
        /// view model binding and wires list depend on it.
        /// </summary>
        private void ConnectFormboardCanvas()
        {
            if (_viewModel.FormboardViewModel != null)
            {
                FormboardCanvas.ColorCodeStandard = _viewModel.CurrentProject.Settings.ColorCodeStandard;
                FormboardCanvas.SetViewModel(_viewModel.FormboardViewModel);
                _viewModel.FormboardViewModel.PropertyChanged -= FormboardViewModel_PropertyChanged;
                _viewModel.FormboardViewModel.PropertyChanged += FormboardViewModel_PropertyChanged;
                RefreshFormboardWiresList();
            }

            FormboardCanvas.ConnectorPlacementRequested -= FormboardCanvas_ConnectorPlacementRequested;
            FormboardCanvas.ConnectorPlacementRequested += FormboardCanvas_ConnectorPlacementRequested;
            FormboardCanvas.TitleBlockDoubleClicked -= FormboardCanvas_TitleBlockDoubleClicked;
            FormboardCanvas.TitleBlockDoubleClicked += FormboardCanvas_TitleBlockDoubleClicked;
            FormboardCanvas.SheetPropertiesRequested -= FormboardCanvas_SheetPropertiesRequested;
            FormboardCanvas.SheetPropertiesRequested += FormboardCanvas_SheetPropertiesRequested;
            FormboardCanvas.CanvasRefreshed -= FormboardCanvas_CanvasRefreshed;
            FormboardCanvas.CanvasRefreshed += FormboardCanvas_CanvasRefreshed;
        }

        private void FormboardCanvas_CanvasRefreshed(object sender, EventArgs e)
        {
            // Only the list for the visible sidebar sub-tab is refreshed on each canvas refresh.
            if (_sidebarSubTab == "Connectors") RefreshFormboardConnectorsList();
            else if (_sidebarSubTab == "Splices") RefreshSplicesList();
            else if (_sidebarSubTab == "Coverings") RefreshCoveringsList();

            // Skips the elements panel while it is hidden; it is not refreshed later by this
            // handler.
            if (ElementsPanel.Visibility != Visibility.Visible) return;

            // Debounce the elements panel so bursts of refreshes sync once.
            if (_elementsPanelSyncTimer == null)
            {
                // Created lazily on the first refresh with the panel visible and then reused.
                _elementsPanelSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                _elementsPanelSyncTimer.Tick += (s2, args) =>
                {
                    _elementsPanelSyncTimer.Stop();
                    if (ElementsPanel.Visibility == Visibility.Visible) RefreshElementsPanel();
                };
            }
            // Restarting pushes the deadline back, so refreshes at 0, 100 and 300 ms lead to one
            // panel refresh at about 700 ms.
            _elementsPanelSyncTimer.Stop();
            _elementsPanelSyncTimer.Start();
        }

        /// <summary>
        /// Places the chosen connector at the clicked point, or explains that one must be chosen
        /// and opens the connector library.
        /// </summary>
        private void FormboardCanvas_ConnectorPlacementRequested(object sender, Point2D position)
        {
            if (_selectedConnectorForPlacement != null)
            {
                PlaceConnectorOnFormboard(_selectedConnectorForPlacement, position);
                return;
            }

            ThemedMessageBox.Show(
                "Please select a connector using the Connectors button in the toolbar, then click on the canvas to place it.",
                "Select Connector", MessageBoxButton.OK, this);
            ConnectorLibraryBtn_Click(this, new RoutedEventArgs());
        }
    }
}
