/*
 * Switches the main window between four views (the projects dashboard, formboard, schematic and
 * library) and keeps panels, toolbars, header and sidebar in step with the chosen view. The mode
 * lives in three flags, `_isFormboardView`, `_isLibraryView` and `_isDashboardView`; schematic is
 * the case where none of them is set. Each switch handler sets the flags, checks the matching nav
 * radio button, may pick an active sheet of the right type and attach a view model to a canvas,
 * then calls `UpdateViewMode`. `UpdateViewMode` recomputes every visibility from the flags and
 * ends in `ApplyWorkspaceLayout`. Browser, inspector and navigation toggles change the shared
 * `_workspaceLayout` and save it straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor
{
    public partial class MainWindow
    {
        // Welcome screen handlers
        private void WelcomeNewFormboard_Click(object sender, RoutedEventArgs e)
        {
            // The sheet is created before the flags change, so `RefreshSheetLists` and
            // `UpdateViewMode` see the new sheet. `SetViewModel` below runs even when
            // `FormboardViewModel` is null, and only the colour standard copy is guarded.
            _viewModel.NewSheetCommand.Execute("Formboard");
            _isFormboardView = true;
            _isLibraryView = false;
            _isDashboardView = false;
            NavFormboard.IsChecked = true;
            RefreshSheetLists();
            UpdateViewMode();
            // Sync the canvas with the new formboard
            if (_viewModel.FormboardViewModel != null)
            {
                // The colour standard is set before the view model is attached, in the same order
                // as `SwitchToFormboard_Click`.
                FormboardCanvas.ColorCodeStandard = _viewModel.CurrentProject.Settings.ColorCodeStandard;
            }
            FormboardCanvas.SetViewModel(_viewModel.FormboardViewModel);
        }

        /// <summary>
        /// Schematic counterpart of the new-formboard handler. Unlike that handler, it leaves the
        /// schematic canvas's view model as it is.
        /// </summary>
        private void WelcomeNewSchematic_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.NewSheetCommand.Execute("Schematic");
            _isFormboardView = false;
            _isLibraryView = false;
            _isDashboardView = false;
            NavSchematic.IsChecked = true;
            RefreshSheetLists();
            UpdateViewMode();
        }

        /// <summary>
        /// The path comes from the menu item's `CommandParameter`, falling back to its
        /// `DataContext` when the parameter is null or empty. If neither gives a non-empty string,
        /// nothing is pinned.
        /// </summary>
        private void WelcomeRecentPin_Click(object sender, RoutedEventArgs e)
        {
            string? filePath = null;
            if (sender is MenuItem item)
            {
                filePath = item.CommandParameter as string;
                if (string.IsNullOrEmpty(filePath) && item.DataContext is string dcMenu) filePath = dcMenu;
            }
            if (!string.IsNullOrEmpty(filePath))
            {
                _viewModel.PinProject(filePath);
            }
        }

        /// <summary>
        /// The `Tag` path wins. A `Button` is itself a `FrameworkElement`, so its `Content` is used
        /// only when its `Tag` is not a string.
        /// </summary>
        private void WelcomeRecentFile_Click(object sender, RoutedEventArgs e)
        {
            string? filePath = null;
            if (sender is FrameworkElement fe && fe.Tag is string tagPath) filePath = tagPath;
            else if (sender is Button btn && btn.Content is string content) filePath = content;

            if (!string.IsNullOrEmpty(filePath))
            {
                _viewModel.OpenRecentFileCommand.Execute(filePath);
                // The sheet lists are refreshed before navigating, so the switch handlers can
                // select the new project's sheet in `SheetsList`.
                RefreshSheetLists();
                NavigateToProjectView();
            }
        }

        // Library/Designer view
        private void SwitchToLibrary_Click(object sender, RoutedEventArgs e)
        {
            // `_isFormboardView` is left as it was. The library branch of `UpdateViewMode` returns
            // before anything reads it. `CanvasRedrawGate.OutsideChange` is called when entering
            // the library or dashboard, but not when moving between the two sheet views.
            _isLibraryView = true;
            _isDashboardView = false;
            IxdeLor.Services.CanvasRedrawGate.OutsideChange();
            RefreshPinoutNav();
            NavDatabase.IsChecked = true;
            // The designer data is refreshed before `UpdateViewMode` makes its container visible.
            LibraryDesigner.RefreshData();
            UpdateViewMode();
        }

        /// <summary>
        /// Schematic mode is expressed as all three flags false.
        /// </summary>
        private void SwitchToSchematic_Click(object sender, RoutedEventArgs e)
        {
            _isFormboardView = false;
            _isLibraryView = false;
            _isDashboardView = false;
            RefreshPinoutNav();
            NavSchematic.IsChecked = true;
            // Switch active sheet to the first schematic sheet if not already
            if (_viewModel.ActiveSheet?.SheetType != SheetType.Schematic)
            {
                var schSheet = _viewModel.Sheets.FirstOrDefault(s => s.SheetType == SheetType.Schematic);
                if (schSheet != null)
                {
                    _viewModel.ActiveSheet = schSheet;
                    // The sidebar list is selected too, so its highlight agrees with
                    // `ActiveSheet`.
                    SheetsList.SelectedItem = schSheet;
                }
            }
            // Sync the canvas with the schematic
            if (_viewModel.SchematicViewModel != null)
            {
                // The canvas is rebound only when a schematic view model exists; otherwise the
                // canvas keeps whatever it had.
                SchematicCanvas.SetViewModel(_viewModel.SchematicViewModel);
            }
            UpdateViewMode();
        }

        private void SwitchToFormboard_Click(object sender, RoutedEventArgs e)
        {
            _isFormboardView = true;
            _isLibraryView = false;
            _isDashboardView = false;
            RefreshPinoutNav();
            NavFormboard.IsChecked = true;
            // When switching to formboard view, ensure the active sheet is a formboard sheet
            if (_viewModel.ActiveSheet == null || _viewModel.ActiveSheet.SheetType != SheetType.Formboard)
            {
                var fbSheet = _viewModel.Sheets.FirstOrDefault(s => s.SheetType == SheetType.Formboard);
                if (fbSheet != null)
                {
                    _viewModel.ActiveSheet = fbSheet;
                    SheetsList.SelectedItem = fbSheet;
                }
            }
            // Sync the canvas with the formboard
            if (_viewModel.FormboardViewModel != null)
            {
                // The colour standard is assigned before `SetViewModel`, so the canvas already has
                // it when the view model arrives.
                FormboardCanvas.ColorCodeStandard = _viewModel.CurrentProject.Settings.ColorCodeStandard;
                FormboardCanvas.SetViewModel(_viewModel.FormboardViewModel);
            }
            UpdateViewMode();
        }

        /// <summary>
        /// All nav radio buttons share this handler and are dispatched by their string `Tag`; a
        /// sender of any other kind is ignored.
        /// </summary>
        private void NavItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton btn && btn.Tag is string tag)
            {
                // Intercept: if this view is currently floated, bring the float forward
                // instead of swapping the embedded canvas.
                if (tag == "Formboard" && _floatFormboardWindow != null) { _floatFormboardWindow.Activate(); RestoreNavSelection(); return; }
                // Clicking the radio button has already checked it. Because no switch happens
                // here, `RestoreNavSelection` re-checks the button for the view that is really
                // shown.
                if (tag == "Schematic" && _floatSchematicWindow != null) { _floatSchematicWindow.Activate(); RestoreNavSelection(); return; }
                switch (tag)
                {
                    case "Dashboard":
                        SwitchToDashboard();
                        break;
                    case "Formboard":
                        SwitchToFormboard_Click(sender, e);
                        break;
                    case "Schematic":
                        SwitchToSchematic_Click(sender, e);
                        break;
                    case "Library":
                        SwitchToLibrary_Click(sender, e);
                        break;
                    default:
                        // Any other tag leaves the flags and the view unchanged and only posts a
                        // status message.
                        _viewModel.StatusMessage = $"{tag} view coming soon";
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the flags back to a nav button with priority dashboard, then library, then
        /// formboard; schematic is the fallback when no flag is set.
        /// </summary>
        private void RestoreNavSelection()
        {
            if (_isDashboardView) NavDashboard.IsChecked = true;
            else if (_isLibraryView) NavDatabase.IsChecked = true;
            else if (_isFormboardView) NavFormboard.IsChecked = true;
            else NavSchematic.IsChecked = true;
        }

        /// <summary>
        /// Recent files are populated here and again in the dashboard branch of `UpdateViewMode`.
        /// </summary>
        private void SwitchToDashboard()
        {
            _isFormboardView = false;
            _isLibraryView = false;
            _isDashboardView = true;
            IxdeLor.Services.CanvasRedrawGate.OutsideChange();

            RefreshPinoutNav();
            NavDashboard.IsChecked = true;
            PopulateWelcomeRecentFiles();
            RefreshDashboardSidebar();
            UpdateViewMode();
        }

        /// <summary>
        /// The navigation state is flipped, applied and saved immediately, so the collapsed state
        /// persists.
        /// </summary>
        private void ToggleNavigation_Click(object sender, RoutedEventArgs e)
        {
            _workspaceLayout.NavigationCollapsed = !_workspaceLayout.NavigationCollapsed;
            ApplyNavigationState();
            WorkspaceLayoutService.Save(_workspaceLayout);
        }

        private void ApplyNavigationState()
        {
            // WPF named elements are null until `InitializeComponent` has run, so the method does
            // nothing before then.
            if (NavigationColumn == null)
            {
                return;
            }

            bool collapsed = _workspaceLayout.NavigationCollapsed;
            // Widths: collapsed gives 64 with the field header or 56 without it; expanded gives
            // 216 or 176.
            NavigationColumn.Width = new GridLength(collapsed ? (UsesFieldHeader ? 64 : 56) : (UsesFieldHeader ? 216 : 176));
            Visibility labelVisibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            // The brand block and group labels are hidden whenever `UsesFieldHeader` is set,
            // whatever the collapse state. The item labels below follow the collapse state only.
            NavBrandBlock.Visibility = UsesFieldHeader ? Visibility.Collapsed : labelVisibility;
            NavHomeGroupLabel.Visibility = UsesFieldHeader ? Visibility.Collapsed : labelVisibility;
            NavWorkspaceGroupLabel.Visibility = UsesFieldHeader ? Visibility.Collapsed : labelVisibility;
            NavDataGroupLabel.Visibility = UsesFieldHeader ? Visibility.Collapsed : labelVisibility;
            NavDashboardLabel.Visibility = labelVisibility;
            NavFormboardLabel.Visibility = labelVisibility;
            NavSchematicLabel.Visibility = labelVisibility;
            NavLibraryLabel.Visibility = labelVisibility;
            NavThemeLabel.Visibility = labelVisibility;
            NavCollapseLabel.Visibility = labelVisibility;
            NavSignOutLabel.Visibility = labelVisibility;
            // The icon glyph and tooltip change together; the tooltip names the action the next
            // click will take.
            NavCollapseIcon.Text = collapsed ? "\uE76C" : "\uE76B";
            NavCollapseButton.ToolTip = collapsed ? "Expand navigation" : "Collapse navigation";
            NavCollapseButton.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            ThemeToggleBtn.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            NavCollapseButton.Padding = collapsed ? new Thickness(6) : new Thickness(8);
            ThemeToggleBtn.Padding = collapsed ? new Thickness(6) : new Thickness(8);

            // The style is looked up on every apply. `FindResource` throws if the key is missing
            // from the resources.
            foreach (var item in new[] { NavDashboard, NavFormboard, NavSchematic, NavDatabase })
            {
                item.Style = (Style)FindResource(UsesFieldHeader ? "FieldNavItemStyle" : "NavItemStyle");
                item.Margin = collapsed ? new Thickness(6, 2, 6, 2) : new Thickness(8, 2, 8, 2);
                item.Padding = collapsed ? new Thickness(9) : new Thickness(10, 9, 10, 9);
            }
            // Tooltips are set only while collapsed, since the labels are hidden then; null
            // removes them when expanded.
            NavDashboard.ToolTip = collapsed ? "Projects" : null;
            NavFormboard.ToolTip = collapsed ? "Formboard" : null;
            NavSchematic.ToolTip = collapsed ? "Schematic" : null;
            NavDatabase.ToolTip = collapsed ? "Library" : null;
            UpdateLibraryCategoryDock();
            RefreshPinoutNav();
        }

        private void ToggleBrowser_Click(object sender, RoutedEventArgs e)
        {
            // The current width is stored before hiding, so reopening restores it. The width is
            // stored only while the panel is visible and measured above zero.
            if (_workspaceLayout.BrowserVisible && BrowserColumn.ActualWidth > 0)
            {
                _workspaceLayout.BrowserWidth = BrowserColumn.ActualWidth;
            }

            _workspaceLayout.BrowserVisible = !_workspaceLayout.BrowserVisible;
            // The sheet match is passed so the inspector still stays hidden when no matching sheet
            // is open.
            ApplyWorkspaceLayout(SheetMatchesCurrentView());
            WorkspaceLayoutService.Save(_workspaceLayout);
        }

        private void ToggleInspector_Click(object sender, RoutedEventArgs e)
        {
            if (_workspaceLayout.InspectorVisible && InspectorColumn.ActualWidth > 0)
            {
                _workspaceLayout.InspectorWidth = InspectorColumn.ActualWidth;
            }

            _workspaceLayout.InspectorVisible = !_workspaceLayout.InspectorVisible;
            ApplyWorkspaceLayout(SheetMatchesCurrentView());
            WorkspaceLayoutService.Save(_workspaceLayout);
        }

        /// <summary>
        /// Returns false on the dashboard, in the library, or with no active sheet. Otherwise it
        /// compares the sheet type with the view: for example, formboard view with a schematic
        /// sheet active gives false, and the welcome panel is shown.
        /// </summary>
        private bool SheetMatchesCurrentView()
        {
            var activeSheet = _viewModel?.ActiveSheet;
            if (_isDashboardView || _isLibraryView || activeSheet == null)
            {
                return false;
            }

            return _isFormboardView
                ? activeSheet.SheetType == SheetType.Formboard
                : activeSheet.SheetType == SheetType.Schematic;
        }

        private void ApplyWorkspaceLayout(bool sheetMatchesView)
        {
            // Returns while the layout columns are still null, the same guard as in
            // `ApplyNavigationState`.
            if (BrowserColumn == null || InspectorColumn == null)
            {
                return;
            }

            bool showSheetPanels = !_isDashboardView && !_isLibraryView;
            // `&&` binds tighter than `||`. The browser is never shown in the library, always on
            // the dashboard whatever `BrowserVisible` says, and in sheet views only when
            // `BrowserVisible` is true.
            bool showBrowser = !_isLibraryView && (_isDashboardView || showSheetPanels && _workspaceLayout.BrowserVisible);
            // The inspector needs a sheet view, a sheet of the matching type, and the user's
            // toggle.
            bool showInspector = showSheetPanels && sheetMatchesView && _workspaceLayout.InspectorVisible;

            // The stored width is clamped to 210–420: a stored 500 shows as 420, and a stored 100
            // as 210.
            BrowserColumn.Width = showBrowser
                ? new GridLength(Math.Clamp(_workspaceLayout.BrowserWidth, 210, 420))
                : new GridLength(0);
            BrowserSplitterColumn.Width = showBrowser ? GridLength.Auto : new GridLength(0);
            LeftSplitter.Visibility = showBrowser ? Visibility.Visible : Visibility.Collapsed;
            // The same left column holds the dashboard sidebar on the dashboard and the sheet
            // sidebar border in the sheet views.
            DashboardSidebar.Visibility = _isDashboardView && showBrowser ? Visibility.Visible : Visibility.Collapsed;
            LeftSidebarBorder.Visibility = showSheetPanels && showBrowser ? Visibility.Visible : Visibility.Collapsed;

            // The inspector width is clamped to 240–420.
            InspectorColumn.Width = showInspector
                ? new GridLength(Math.Clamp(_workspaceLayout.InspectorWidth, 240, 420))
                : new GridLength(0);
            InspectorSplitterColumn.Width = showInspector ? GridLength.Auto : new GridLength(0);
            RightSplitter.Visibility = showInspector ? Visibility.Visible : Visibility.Collapsed;
            RightSidebarBorder.Visibility = showInspector ? Visibility.Visible : Visibility.Collapsed;

            // The button opacity shows the saved preference, not whether the panel is shown now.
            // On the dashboard the inspector button stays fully opaque while the inspector is
            // hidden.
            ToggleBrowserButton.Opacity = _workspaceLayout.BrowserVisible ? 1 : 0.55;
            ToggleInspectorButton.Opacity = _workspaceLayout.InspectorVisible ? 1 : 0.55;
        }

        private void CaptureWorkspaceLayout()
        {
            // Only columns with a measured width above zero are read, so a hidden panel keeps its
            // last stored width. Captured widths are clamped to the same ranges
            // `ApplyWorkspaceLayout` uses.
            if (BrowserColumn?.ActualWidth > 0)
            {
                _workspaceLayout.BrowserWidth = Math.Clamp(BrowserColumn.ActualWidth, 210, 420);
            }

            if (InspectorColumn?.ActualWidth > 0)
            {
                _workspaceLayout.InspectorWidth = Math.Clamp(InspectorColumn.ActualWidth, 240, 420);
            }
        }

        private void RefreshDashboardSidebar()
        {
            // Returns when the dashboard elements are not yet created.
            if (DashPinnedEmpty == null)
            {
                return;
            }
            // Pinned list
            DashPinnedEmpty.Visibility = _viewModel.PinnedProjects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty message and the pinned list always have opposite visibilities.
            DashPinnedList.Visibility = _viewModel.PinnedProjects.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Folder roots
            var roots = new List<FolderRootView>();
            // Each folder root lists only its top-level `.vhproj` files, ordered with the default
            // string comparer.
            foreach (var path in _viewModel.FolderRoots)
            {
                try
                {
                    var files = Directory.EnumerateFiles(path, "*.vhproj", SearchOption.TopDirectoryOnly)
                        .OrderBy(f => f)
                        .ToList();
                    roots.Add(new FolderRootView { Path = path, Files = files });
                }
                catch
                {
                    // Any enumeration failure, such as a missing or unreadable folder, still adds
                    // the root with no files, so it stays listed and can be removed.
                    roots.Add(new FolderRootView { Path = path, Files = new List<string>() });
                }
            }
            // A new list replaces `ItemsSource` on each call rather than being edited in place.
            DashFolderRootsList.ItemsSource = roots;
            // The empty message depends on the number of roots, not on how many files were found.
            DashFoldersEmpty.Visibility = roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DashPinnedCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The project path is taken from the card's `Tag`; a missing or empty path does
            // nothing.
            if (sender is not FrameworkElement fe) return;
            var filePath = fe.Tag as string;
            if (string.IsNullOrEmpty(filePath)) return;
            OpenProjectFromDashboard(filePath);
        }

        private void DashUnpin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var filePath = fe.Tag as string;
            // Only null is rejected here; an empty string is passed on to `UnpinProject`.
            if (filePath == null) return;
            _viewModel.UnpinProject(filePath);
        }

        private void DashAddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Pick a folder containing .vhproj files"
            };
            // `ShowDialog` returns a nullable bool, so comparing with true excludes both cancel
            // and null.
            if (dialog.ShowDialog(this) == true && !string.IsNullOrEmpty(dialog.FolderName))
            {
                _viewModel.AddFolderRoot(dialog.FolderName);
            }
        }

        private void DashRemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var path = fe.Tag as string;
            if (path == null) return;
            _viewModel.RemoveFolderRoot(path);
        }

        private void DashFolderFile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var filePath = fe.Tag as string;
            // Same rule as pinned cards: the path comes from `Tag`, and an empty path is ignored.
            if (string.IsNullOrEmpty(filePath)) return;
            OpenProjectFromDashboard(filePath);
        }

        /// <summary>
        /// Open a .vhproj by path. Shared by pinned cards and folder file items
        /// in the dashboard sidebar.
        /// </summary>
        private void OpenProjectFromDashboard(string filePath)
        {
            // A path that no longer exists on disk is ignored without a message. Unlike
            // `WelcomeRecentFile_Click`, this method neither refreshes the sheet lists nor
            // navigates after opening.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
            _viewModel.OpenRecentFileCommand.Execute(filePath);
        }

        /// <summary>
        /// Landing view for a just-opened or just-created project: the project's
        /// first sheet (formboard or schematic, by what the project requested)
        /// instead of the dashboard, so the user starts working in their project.
        /// </summary>
        private void NavigateToProjectView()
        {
            // The active sheet is preferred, then the first sheet. With no sheets at all, the view
            // is redrawn with the current flags unchanged.
            var sheet = _viewModel.ActiveSheet
                        ?? _viewModel.Sheets.FirstOrDefault();
            if (sheet == null)
            {
                UpdateViewMode();
                return;
            }
            if (sheet.SheetType == SheetType.Formboard)
            {
                // The handlers do not read their arguments, so `this` and an empty
                // `RoutedEventArgs` are enough.
                SwitchToFormboard_Click(this, new RoutedEventArgs());
            }
            else
            {
                SwitchToSchematic_Click(this, new RoutedEventArgs());
            }
        }

        // Header project name box (discoverable rename)
        private void HeaderProjectName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // `_isUpdatingProjectName` is set while `UpdateViewMode` writes the box, so that
            // programmatic write is not treated as a user rename. Blank text becomes "Untitled
            // Project", and other text is trimmed.
            if (_isUpdatingProjectName || _viewModel == null || HeaderProjectName == null) return;
            var name = string.IsNullOrWhiteSpace(HeaderProjectName.Text) ? "Untitled Project" : HeaderProjectName.Text.Trim();
            // The ordinal comparison marks the project modified only on a real change. For
            // example, typing "  Harness " against a stored "Harness" leaves `IsModified` alone.
            if (!string.Equals(_viewModel.CurrentProject.Name, name, StringComparison.Ordinal))
            {
                _viewModel.CurrentProject.Name = name;
                _viewModel.IsModified = true;
            }
            // Mirror onto the formboard view model's project name
            if (_viewModel.FormboardViewModel != null)
            {
                // The formboard project name is written on every accepted edit, whether or not the
                // name changed.
                _viewModel.FormboardViewModel.ProjectName = name;
            }
        }

        // Header Sheet selector sync
        private void HeaderSheetSelector_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The header selector index is used directly as a `SheetsList` index, so both lists
            // must hold the sheets in the same order. With a null `_viewModel`, the lifted
            // comparison with null is false and nothing happens; an index of -1 is also skipped.
            if (HeaderSheetSelector.SelectedIndex >= 0 && HeaderSheetSelector.SelectedIndex < _viewModel?.Sheets.Count)
            {
                SheetsList.SelectedIndex = HeaderSheetSelector.SelectedIndex;
            }
        }

        /// <summary>
        /// Recomputes the whole window from the three flags and the sheet match. Common containers
        /// are set first, then a branch per mode; the library and dashboard branches return early,
        /// so only sheet views update the header, tabs and tools.
        /// </summary>
        private void UpdateViewMode()
        {
            UpdateLibraryCategoryDock();
            _settingsWindow?.Close();
            // Raise any floated helper windows again once rendering has caught up.
            Dispatcher.BeginInvoke(new Action(ReassertFloatedContainers), System.Windows.Threading.DispatcherPriority.Render);
            bool showSheetContent = !_isDashboardView && !_isLibraryView;
            bool sheetMatchesView = SheetMatchesCurrentView();
            var sheetPropertiesHeaderLabel = _isFormboardView ? "Sheet & Formboard Settings" : "Sheet & Canvas Settings";
            // The label is also kept in `_sheetSettingsLabel` before the inspector cards are
            // queued.
            SheetPropertiesHeaderButton.Content = _sheetSettingsLabel = sheetPropertiesHeaderLabel;
            QueueInspectorCards(false);
            SheetPropertiesHeaderButton.ToolTip = _isFormboardView
                ? "Sheet size, units, grid, wire color scheme and formboard defaults"
                : "Sheet size, units, grid, wire color scheme, pin and symbol styles";

            // Re-apply the sheet list and tab filters for the current view.
            var sheetsView = SheetsList.ItemsSource as System.ComponentModel.ICollectionView;
            // The `as` cast yields null when `ItemsSource` is not an `ICollectionView`, and the
            // refresh is then skipped.
            if (sheetsView != null) sheetsView.Refresh();
            _tabsView?.Refresh();

            // Section containers that live in the editor column so the schematic canvas never displaces them.
            LibraryDesignerContainer.Visibility = _isLibraryView ? Visibility.Visible : Visibility.Collapsed;
            DashboardHomePanel.Visibility = _isDashboardView ? Visibility.Visible : Visibility.Collapsed;

            // In a sheet view without a matching sheet, the welcome panel takes the canvas's
            // place; each canvas shows only for a matching sheet of its own type.
            WelcomePanel.Visibility = showSheetContent && !sheetMatchesView
                ? Visibility.Visible
                : Visibility.Collapsed;
            SchematicCanvasContainer.Visibility = showSheetContent && sheetMatchesView && !_isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            FormboardCanvasContainer.Visibility = showSheetContent && sheetMatchesView && _isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            // Schematic symbol tools live with their toolbar, so they follow that toolbar.
            SymbolLibraryToolbar.Visibility = showSheetContent && sheetMatchesView && !_isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            // While the canvas is detached into `_canvasWindow`, the detached panel is set up
            // again on each mode change.
            if (_canvasWindow != null)
            {
                SetupDetachedCenterPanel();
            }
            EditorHeaderBar.Visibility = showSheetContent ? Visibility.Visible : Visibility.Collapsed;
            EditorToolbar.Visibility = showSheetContent && sheetMatchesView ? Visibility.Visible : Visibility.Collapsed;
            EditorStatusBar.Visibility = showSheetContent && sheetMatchesView ? Visibility.Visible : Visibility.Collapsed;

            // The formboard workspace gets the same two flags that drive the canvas visibility
            // above.
            UpdateFormboardWorkspace(showSheetContent, sheetMatchesView);

            // Library: both sidebar tab bars are hidden and the layout is applied with no sheet
            // match, so the inspector stays closed.
            if (_isLibraryView)
            {
                SidebarTabBar.Visibility = Visibility.Collapsed;
                SchematicSidebarTabBar.Visibility = Visibility.Collapsed;
                ViewModeText.Text = "Library";
                ApplyWorkspaceLayout(false);
                return;
            }

            // The dashboard also hides the schematic sub-panels, which the schematic branch may
            // have left visible.
            if (_isDashboardView)
            {
                SidebarTabBar.Visibility = Visibility.Collapsed;
                SchematicSidebarTabBar.Visibility = Visibility.Collapsed;
                SchComponentsPanel.Visibility = Visibility.Collapsed;
                SchSymbolsPanel.Visibility = Visibility.Collapsed;
                SchWiresPanel.Visibility = Visibility.Collapsed;
                SchSettingsPanel.Visibility = Visibility.Collapsed;
                ViewModeText.Text = "Projects";
                // Refresh recent files each time the dashboard is shown
                PopulateWelcomeRecentFiles();
                UpdateWelcomeCards();
                ApplyWorkspaceLayout(false);
                UpdatePropertiesPanel();
                return;
            }

            // Each call resets the formboard sidebar to the Sheets tab, whatever tab was open
            // before.
            if (_isFormboardView)
            {
                SidebarTabBar.Visibility = Visibility.Visible;
                SchematicSidebarTabBar.Visibility = Visibility.Collapsed;
                SchComponentsPanel.Visibility = Visibility.Collapsed;
                SchSymbolsPanel.Visibility = Visibility.Collapsed;
                SchWiresPanel.Visibility = Visibility.Collapsed;
                SchSettingsPanel.Visibility = Visibility.Collapsed;
                TabSheets.IsChecked = true;
                _sidebarMainTab = "Sheets";
                ShowSidebarPanel("Sheets");
            }
            else
            {
                // Show the schematic sub-tab bar instead of the full formboard tabs.
                // The "Components" tab shows the master Component Library.
                SidebarTabBar.Visibility = Visibility.Collapsed;
                // Each call resets the schematic sidebar to the Components tab and hides every
                // formboard panel, so the two panel sets never show together.
                SchematicSidebarTabBar.Visibility = Visibility.Visible;
                ConnectorsPanel.Visibility = Visibility.Collapsed;
                SymbolsPanel.Visibility = Visibility.Collapsed;
                WiresPanel.Visibility = Visibility.Collapsed;
                FormboardConnectorsPanel.Visibility = Visibility.Collapsed;
                SplicesPanel.Visibility = Visibility.Collapsed;
                CoveringsPanel.Visibility = Visibility.Collapsed;
                BranchNodesPanel.Visibility = Visibility.Collapsed;
                ElementsPanel.Visibility = Visibility.Collapsed;
                SettingsPanel.Visibility = Visibility.Collapsed;
                SchTabComponents.IsChecked = true;
                SheetsPanel.Visibility = Visibility.Collapsed;
                SchComponentsPanel.Visibility = Visibility.Visible;
                RefreshSchematicComponentsList();
                SchSymbolsPanel.Visibility = Visibility.Collapsed;
                SchWiresPanel.Visibility = Visibility.Collapsed;
                SchSettingsPanel.Visibility = Visibility.Collapsed;
            }

            ViewModeText.Text = _isFormboardView ? "Formboard" : "Schematic";
            HeaderViewTitle.Text = _isFormboardView ? "Formboard" : "Schematic";
            HeaderBadgeText.Text = _isFormboardView ? "Formboard" : "Schematic";
            // A blank stored name is shown as "Untitled Project". The box is written only when its
            // text differs, and the guard flag around the write makes
            // `HeaderProjectName_TextChanged` ignore it.
            var projectName = string.IsNullOrWhiteSpace(_viewModel.CurrentProject.Name)
                ? "Untitled Project"
                : _viewModel.CurrentProject.Name;
            if (!string.Equals(HeaderProjectName.Text, projectName, StringComparison.Ordinal))
            {
                _isUpdatingProjectName = true;
                HeaderProjectName.Text = projectName;
                _isUpdatingProjectName = false;
            }

            // A matching sheet is opened as a tab and selected in both the tab strip and the
            // sidebar list; otherwise the welcome cards are refreshed instead.
            if (sheetMatchesView)
            {
                EnsureTabOpen(_viewModel.ActiveSheet);
                SheetTabsList.SelectedItem = _viewModel.ActiveSheet;
                SheetsList.SelectedItem = _viewModel.ActiveSheet;
            }
            else
            {
                UpdateWelcomeCards();
            }
            UpdateHeaderStats();
            // The wire tool shows in schematic view even without a matching sheet. The branch,
            // covering and note tools need formboard view with a matching sheet.
            WireToolBtn.Visibility = _isFormboardView ? Visibility.Collapsed : Visibility.Visible;
            BranchToolBtn.Visibility = sheetMatchesView && _isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            CoveringToolBtn.Visibility = sheetMatchesView && _isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            NoteToolBtn.Visibility = sheetMatchesView && _isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            SchEditToolsPanel.Visibility = sheetMatchesView && !_isFormboardView ? Visibility.Visible : Visibility.Collapsed;
            // The current tool is pushed only to the canvas that is visible; with no matching
            // sheet, neither canvas receives it.
            if (sheetMatchesView && _isFormboardView)
                FormboardCanvas.SetTool(_viewModel.CurrentTool);
            else if (sheetMatchesView)
                SchematicCanvas.SetTool(_viewModel.CurrentTool);

            // Add Sheet buttons are per-sheet-type — each tab's button only shows on its own sheet.
            if (AddSchematicSheetButton != null)
                AddSchematicSheetButton.Visibility = _isFormboardView ? Visibility.Collapsed : Visibility.Visible;
            // Only the Add Sheet button for the current view's sheet type is shown; each button is
            // skipped while its element is null.
            if (AddFormboardSheetButton != null)
                AddFormboardSheetButton.Visibility = _isFormboardView ? Visibility.Visible : Visibility.Collapsed;

            // Layout and properties run last, after every flag-driven visibility above has been
            // set.
            ApplyWorkspaceLayout(sheetMatchesView);
            UpdatePropertiesPanel();
        }
    }
}
