using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Services;
using IxdeLor.Views;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;

namespace IxdeLor
{
    /// <summary>
    /// MainWindow with integrated formboard editor support
    /// </summary>
    public partial class MainWindow : Window
    {
        private void UpdateWelcomeCards()
        {
            // Only this element is checked. The other empty-state elements are assumed to exist
            // whenever it does, which covers calls made before the XAML elements are created.
            if (EditorEmptyTitle == null) return;
            var wantedType = _isFormboardView ? SheetType.Formboard : SheetType.Schematic;
            // True only when a sheet of the current view's type exists but its tab is closed. The
            // wording then points the user to the + button to reopen it rather than only to create
            // one.
            bool anyExist = _viewModel != null &&
                _viewModel.Sheets.Any(s => s.SheetType == wantedType && _closedTabSheetIds.Contains(s.Id));
            if (_isFormboardView)
            {
                EditorEmptyIcon.Text = "\uE160";
                EditorEmptyTitle.Text = anyExist ? "No open formboard sheets" : "No formboard sheets";
                EditorCreateSheetLabel.Text = "New formboard";
                WelcomeSubtitleText.Text = anyExist
                    ? "Use + beside the tabs to reopen a sheet, or create a new one."
                    : "Create a formboard sheet to begin laying out the harness.";
            }
            else
            {
                EditorEmptyIcon.Text = "\uE8A1";
                EditorEmptyTitle.Text = anyExist ? "No open schematic sheets" : "No schematic sheets";
                EditorCreateSheetLabel.Text = "New schematic";
                WelcomeSubtitleText.Text = anyExist
                    ? "Use + beside the tabs to reopen a sheet, or create a new one."
                    : "Create a schematic sheet to begin defining the circuit.";
            }
        }

        private void UpdateHeaderStats()
        {
            var sheet = _viewModel?.ActiveSheet;
            // The report item shows when either the formboard or the schematic data carries an
            // import. Only whether the result is null matters, so the order of the ?? chain does
            // not change the outcome.
            if (ZukenImportReportMenu != null)
                ZukenImportReportMenu.Visibility = (sheet?.FormboardData?.ZukenImport ?? sheet?.SchematicData?.ZukenImport) != null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            if (ZukenSourceDrawingMenu != null)
                ZukenSourceDrawingMenu.Visibility = (sheet?.FormboardData?.ZukenDrawing ?? sheet?.SchematicData?.ZukenDrawing) != null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            // The stats line is blanked, not left stale, when the active sheet belongs to the
            // other editor.
            if (HeaderStatsText == null || !SheetMatchesCurrentView())
            {
                if (HeaderStatsText != null) HeaderStatsText.Text = "";
                return;
            }
            if (_isFormboardView)
            {
                var data = _viewModel.FormboardViewModel?.Data;
                // A null collection counts as 0, so a partly built data object still gives a line
                // such as "0 connectors, 3 wires, 0 splices".
                HeaderStatsText.Text = data != null
                    ? $"{data.Nodes?.Count ?? 0} connectors, {data.Wires?.Count ?? 0} wires, {data.Splices?.Count ?? 0} splices"
                    : "";
            }
            else
            {
                var data = _viewModel.SchematicViewModel?.Data;
                HeaderStatsText.Text = data != null
                    ? $"{data.Symbols?.Count ?? 0} symbols, {data.Wires?.Count ?? 0} wires, {data.Splices?.Count ?? 0} splices"
                    : "";
            }
        }

        // ==================== Dashboard / Welcome screen ====================

        /// <summary>Filter the dashboard project list when the user types.</summary>
        private void DashboardProjectSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_viewModel == null) return;
            PopulateWelcomeRecentFiles();
        }

        /// <summary>Click on a dashboard row → open the project.</summary>
        private void DashboardRecentRow_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string path) return;
            OpenProjectFromDashboard(path);
        }

        /// <summary>Toggle the pin state on a single recent project. Refreshes the
        /// dashboard list so the pinned group moves to the top.</summary>
        private void DashboardTogglePin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string path) return;
            if (_viewModel.IsPinned(path))
                _viewModel.UnpinProject(path);
            else
                _viewModel.PinProject(path);
            PopulateWelcomeRecentFiles();
            // Marks the Click handled so it stops bubbling up from the pin button to its
            // ancestors.
            e.Handled = true;
        }

        /// <summary>Remove a single recent project from the MRU list (the file
        /// on disk is untouched).</summary>
        private void DashboardRemoveRecent_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before the sender check, so the event is consumed even when the Tag
            // is not a path.
            e.Handled = true;
            if (sender is not FrameworkElement fe || fe.Tag is not string path) return;
            _viewModel.RemoveRecentProject(path);
        }

        private void DashboardClearRecents_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _viewModel.ClearRecentProjects();
        }

        /// <summary>Dashboard's New Project tile — also switches to Formboard
        /// mode and navigates straight into the editor, so the user lands on a
        /// blank drawing they can start working on without an extra click.</summary>
        private void DashboardNewProject_Click(object sender, RoutedEventArgs e)
        {
            var beforeProject = _viewModel.CurrentProject;
            _viewModel.NewProjectCommand.Execute(null);

            // Only navigate to the editor when a project was actually created
            // — the user may have cancelled the unsaved-changes prompt or
            // dismissed the new-project dialog.
            if (!ReferenceEquals(beforeProject, _viewModel.CurrentProject))
                SwitchToFormboard_Click(sender, e);
        }

        /// <summary>Editor's empty-state card — calls New Sheet directly.</summary>
        private void EditorCreateSheet_Click(object sender, RoutedEventArgs e)
        {
            AddCurrentSheet_Click(sender, e);
        }

        /// <summary>Single plus button (sidebar SHEETS header + tabbar trailing)
        /// — creates a new sheet matching the current view: Formboard sheet
        /// while the Formboard editor is on screen, Schematic sheet while the
        /// Schematic editor is on screen. Routed to whichever editor the user
        /// is currently looking at so a Schematic-driven project's add-button
        /// doesn't silently insert a Formboard sheet the user can't see.</summary>
        private void AddCurrentSheet_Click(object sender, RoutedEventArgs e)
        {
            if (_isFormboardView)
                WelcomeNewFormboard_Click(sender, e);
            else
                WelcomeNewSchematic_Click(sender, e);
        }

        /// <summary>The trailing plus on the tab strip. With closed sheets of the
        /// current type it behaves like a launcher — pick a sheet to reopen, or
        /// create a new one; otherwise it creates a new sheet directly.</summary>
        private void AddSheetTab_Click(object sender, RoutedEventArgs e)
        {
            var wantedType = _isFormboardView ? SheetType.Formboard : SheetType.Schematic;
            // With no view model this falls back to an empty list, so the click goes straight to
            // creating a sheet.
            var hidden = _viewModel?.Sheets
                .Where(s => s.SheetType == wantedType && _closedTabSheetIds.Contains(s.Id))
                .ToList() ?? new List<FormboardSheet>();
            if (hidden.Count == 0)
            {
                AddCurrentSheet_Click(sender, e);
                return;
            }

            var menu = new ContextMenu
            {
                PlacementTarget = AddSheetTabButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            var createItem = new MenuItem
            {
                Header = _isFormboardView ? "New Formboard Sheet" : "New Schematic Sheet"
            };
            // Reuses the original sender and args, so the menu item creates the same sheet type
            // the button would.
            createItem.Click += (_, _) => AddCurrentSheet_Click(sender, e);
            menu.Items.Add(createItem);
            menu.Items.Add(new Separator());
            foreach (var sheet in hidden)
            {
                var openItem = new MenuItem
                {
                    // Escape underscores so the menu shows them literally.
                    Header = "Open " + sheet.Name.Replace("_", "__")
                };
                // foreach gives each iteration its own sheet variable, so every item reopens its
                // own sheet.
                openItem.Click += (_, _) => OpenSheetTab(sheet);
                menu.Items.Add(openItem);
            }
            // The menu is not attached to the button's ContextMenu property. Setting IsOpen shows
            // it below AddSheetTabButton.
            menu.IsOpen = true;
        }

        /// <summary>Reopen a closed sheet's tab and switch to it.</summary>
        private void OpenSheetTab(FormboardSheet sheet)
        {
            // The sheet may have been deleted while the menu was open, so a stale item does
            // nothing.
            if (_viewModel == null || !_viewModel.Sheets.Contains(sheet))
                return;
            _closedTabSheetIds.Remove(sheet.Id);
            // Both the project's stored ActiveSheetId and the view model's ActiveSheet are
            // updated, so the choice is kept with the project as well as shown.
            _viewModel.CurrentProject.ActiveSheetId = sheet.Id;
            _viewModel.ActiveSheet = sheet;
            RefreshSheetLists();
            UpdateViewMode();
        }

        /// <summary>Tab context-menu "Close Tab".</summary>
        private void CloseSheetTabFromMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi &&
                mi.CommandParameter is FormboardSheet sheet)
                CloseSheetTab(sheet);
        }

        /// <summary>Select on right-click so the tab context menu acts on the
        /// tab under the cursor.</summary>
        private void SheetTabsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            if (dep == null) return;
            // ContainerFromElement walks up from the clicked element to its ListBoxItem. It
            // returns null when the click falls outside any item, and then the selection is left
            // alone.
            var listBoxItem = ItemsControl.ContainerFromElement(SheetTabsList, dep) as ListBoxItem;
            if (listBoxItem != null && !listBoxItem.IsSelected)
            {
                listBoxItem.IsSelected = true;
            }
        }

        /// <summary>Returns the currently active sheet (or null if there are
        /// no sheets at all). Drives the Tools-menu single-sheet commands:
        /// Print Schematic, Schematic Preview, Export Schematic.</summary>
        public FormboardSheet? GetActiveSheet()
        {
            return _viewModel?.ActiveSheet;
        }

        private void RefreshSheetLists()
        {
            if (_viewModel == null || SheetsList == null || SheetTabsList == null)
                return;

            var activeSheet = _viewModel.ActiveSheet;

            // The active sheet always shows a tab, even if it was closed.
            if (activeSheet != null)
                _closedTabSheetIds.Remove(activeSheet.Id);

            // Drop closed markers for sheets that no longer exist (deleted while
            // hidden) so a recreated project can't inherit stale hidden tabs.
            _closedTabSheetIds.RemoveWhere(id => !_viewModel.Sheets.Any(s => s.Id == id));

            // Refreshing re-evaluates each list after the closed-tab set changed. This runs before
            // reselecting so the active sheet is present in the refreshed items.
            SheetsList.Items.Refresh();
            SheetTabsList.Items.Refresh();
            HeaderSheetSelector.Items.Refresh();

            // The flag is true only while these three assignments run. The finally block clears it
            // even if a setter throws.
            _syncingSheetSelection = true;
            try
            {
                SheetsList.SelectedItem = activeSheet;
                SheetTabsList.SelectedItem = activeSheet;
                HeaderSheetSelector.SelectedItem = activeSheet;
            }
            finally
            {
                _syncingSheetSelection = false;
            }
        }

        /// <summary>
        /// Opens the shared sheet settings dialog, with settings applied live
        /// to the canvas while the dialog is open.
        /// </summary>
        private void SheetSettings_Click(object sender, RoutedEventArgs e)
        {
            var sheet = GetActiveSheet();
            if (sheet == null)
            {
                ThemedMessageBox.Show("No active sheet.", "Sheet Settings", MessageBoxButton.OK, this);
                return;
            }

            // This is updated inside the Applied handler after each live swap. The check after the
            // dialog closes therefore swaps editors only for a type change not already handled by
            // a live apply.
            var previousType = sheet.SheetType;
            var dialog = new SheetPropertiesDialog(
                sheet,
                _viewModel.CurrentProject.Settings.ColorCodeStandard,
                FormboardCanvas.ShowWaypoints)
            {
                Owner = this
            };

            if (_sheetSettingsOnTablesTab)
                dialog.ShowTablesTab();
            // This is a one-shot request: it is cleared on every open, so the next open starts on
            // the default tab.
            _sheetSettingsOnTablesTab = false;

            // Show the canvas's actual display state rather than assuming defaults.
            dialog.LoadCanvasView(
                SchematicCanvas.ShowsPinNumbers,
                SchematicCanvas.ShowsComponentValues,
                SchematicCanvas.ShowsWireLabels,
                SchematicCanvas.UsesDotGrid);

            // Live preview: apply everything to the canvas while the dialog stays open.
            dialog.Applied += () =>
            {
                // A sheet type change swaps the editor to match the new type.
                if (sheet.SheetType != previousType)
                {
                    // Setting null first makes ActiveSheet actually change, so the same sheet is
                    // rebound to the editor for its new type.
                    _viewModel.ActiveSheet = null;
                    _viewModel.ActiveSheet = sheet;
                    previousType = sheet.SheetType;
                    if (previousType == SheetType.Schematic)
                        SwitchToSchematic_Click(sender, e);
                    else
                        SwitchToFormboard_Click(sender, e);
                }

                if (sheet.SheetType == SheetType.Schematic)
                {
                    ApplySchematicCanvasSettings(dialog, sheet);
                    SchematicCanvas.RefreshCanvas();
                }
                else
                {
                    var formboardVm = _viewModel.FormboardViewModel;
                    var data = formboardVm.Data;
                    formboardVm.DefaultConnectorScale = data.DefaultConnectorScale;

                    if (dialog.ApplyConnectorScaleToExisting)
                    {
                        foreach (var connector in formboardVm.Nodes)
                            connector.ImageScale = data.DefaultConnectorScale;
                    }
                    if (dialog.TableFontChanged || dialog.ApplyFontToExisting)
                        FormboardCanvas.ApplyBoardTableFont(data.DefaultFont);
                    if (dialog.ApplyFontToExisting)
                        ApplyDefaultFontToElements(formboardVm);
                    if (dialog.TableStylingFontChanged)
                        FormboardCanvas.ApplyBoardTableFont(data.ConnectionTableFont);

                    // The color code standard is re-applied only when it differs from the
                    // project's current one. The schematic path does the same.
                    if (_viewModel.CurrentProject.Settings.ColorCodeStandard != dialog.SelectedColorCodeStandard)
                        ApplyColorCodeStandard(dialog.SelectedColorCodeStandard);

                    FormboardCanvas.SetSnapToGrid(sheet.SnapToGrid);
                    FormboardCanvas.SetGridSpacing(sheet.GridSpacing);
                    FormboardCanvas.SetVisibilityOptions(
                        sheet.ShowGrid,
                        data.ShowDimensions,
                        data.DefaultShowWireLabels,
                        data.ShowTitleBlock,
                        data.ShowDiameterLabels,
                        showWireCountLabels: data.ShowWireCountLabels,
                        showCoverings: data.ShowCoverings);
                    FormboardCanvas.SetOverlayOptions(dialog.ShowWaypoints, data.ShowRulers, data.ShowAltGrid, data.ShowDrawingZones);
                    FormboardCanvas.UpdateTitleBlock(data.TitleBlock);
                    FormboardCanvas.RefreshMeasurementSettings();
                    FormboardCanvas.ReloadVisibilityFromData();
                    FormboardCanvas.RefreshReleaseMarks();
                    UpdateSettingsStats();
                }

                UpdateReleaseLock();
                UpdateHeaderStats();
                RefreshSheetLists();
                // Every live apply marks the project modified, whether or not any value changed.
                _viewModel.IsModified = true;
            };

            dialog.ShowDialog();

            // Post-close work runs only when the dialog reports at least one apply. Closing
            // without applying leaves canvas and project untouched.
            if (dialog.WasApplied)
            {
                // Release follow-up runs only when the release happened in this dialog session and
                // the sheet is now released.
                if (dialog.ReleasedNow && DrawingRelease.IsReleased(sheet))
                    AfterSheetReleased(sheet);

                // Sheet type changes need a full editor swap.
                if (sheet.SheetType != previousType)
                {
                    _viewModel.ActiveSheet = null;
                    _viewModel.ActiveSheet = sheet;
                    if (sheet.SheetType == SheetType.Schematic)
                        SwitchToSchematic_Click(sender, e);
                    else
                        SwitchToFormboard_Click(sender, e);
                }
                else if (sheet.SheetType == SheetType.Schematic)
                {
                    SchematicCanvas.RefreshCanvas();
                }
                else
                {
                    FormboardCanvas.RefreshMeasurementSettings();
                    FormboardCanvas.RefreshCanvas();
                }

                UpdateHeaderStats();
                RefreshSheetLists();
                AfterReleaseStateChanged();
                _viewModel.IsModified = true;
            }
        }

        /// <summary>
        /// Pushes the dialog's chosen canvas display settings onto the schematic
        /// canvas and restyles existing symbols when requested.
        /// </summary>
        private void ApplySchematicCanvasSettings(SheetPropertiesDialog dialog, FormboardSheet sheet)
        {
            SchematicCanvas.SetGridDots(dialog.CanvasDotGrid);

            SchematicCanvas.SetTextVisibility(
                dialog.CanvasShowPinNumbers,
                dialog.CanvasShowComponentValues,
                dialog.CanvasShowWireLabels);

            if (_viewModel.CurrentProject.Settings.ColorCodeStandard != dialog.SelectedColorCodeStandard)
                ApplyColorCodeStandard(dialog.SelectedColorCodeStandard);

            var stylesToApply = dialog.StylesToApplyToExisting;
            var schematicVm = _viewModel.SchematicViewModel;
            var schematicData = sheet.SchematicData;
            // Restyling needs a requested style set plus both the schematic view model and the
            // sheet's schematic data. Otherwise the canvas settings are applied and nothing else.
            if (stylesToApply != SchematicStyleParts.None && schematicVm != null && schematicData != null)
            {
                // Released sheets are never restyled; only a status message is set.
                if (DrawingRelease.IsLocked(sheet))
                {
                    _viewModel.StatusMessage = "This sheet is released, so its symbols were not restyled";
                }
                else if (SchematicDefaultStyles.CountDiffering(schematicData, schematicVm.Symbols, stylesToApply) == 0)
                {
                    _viewModel.StatusMessage = "Every symbol on this sheet already has those styles";
                }
                else
                {
                    // The undo state is saved before Apply so that one undo reverts the whole
                    // restyle.
                    schematicVm.SaveUndoState();
                    int restyled = SchematicDefaultStyles.Apply(schematicData, schematicVm.Symbols, stylesToApply);
                    _viewModel.StatusMessage = restyled == 1
                        ? "Restyled 1 symbol on this sheet"
                        : $"Restyled {restyled} symbols on this sheet";
                }
            }
        }

        private void AddSchematicSheet_Click(object sender, RoutedEventArgs e)
        {
            // The sheet type is passed to the command as a string argument.
            _viewModel.NewSheetCommand.Execute("Schematic");
        }

        private void AddFormboardSheet_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.NewSheetCommand.Execute("Formboard");
        }

        /// <summary>
        /// Context-menu Delete — runs the same path the header Delete Sheet button does.
        /// </summary>
        private void DeleteSheet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi &&
                mi.CommandParameter is FormboardSheet sheet)
            {
                DeleteSheetFromUi(sheet);
            }
        }

        /// <summary>
        /// Ensures a right-click selects the row under the pointer first so
        /// the context menu's IsEnabled bindings (single-selection actions)
        /// resolve against the row the user actually clicked.
        /// </summary>
        private void SheetsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject dep) return;
            // Walk up to find the containing ListBoxItem.
            var item = ItemsControl.ContainerFromElement(SheetsList, dep) as ListBoxItem;
            if (item != null && !item.IsSelected)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Context-menu Sheet properties — selects the sheet first, then opens the dialog.
        /// </summary>
        private void SheetPropertiesFromList_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.CommandParameter is not FormboardSheet sheet) return;
            if (_viewModel == null) return;
            if (!ReferenceEquals(_viewModel.ActiveSheet, sheet))
            {
                _viewModel.CurrentProject.ActiveSheetId = sheet.Id;
                _viewModel.ActiveSheet = sheet;
                RefreshSheetLists();
            }
            SheetSettings_Click(sender, e);
        }

        /// <summary>
        /// Delete key on a sheet in the list — same as clicking Delete Sheet.
        /// </summary>
        private void SheetsList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            if (SheetsList.SelectedItem is not FormboardSheet sheet) return;

            // Handled is set before deleting so the list does not also act on the Delete key.
            e.Handled = true;
            DeleteSheetFromUi(sheet);
        }

        // Close (×) button on a sheet tab.
        private void CloseSheetTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is FormboardSheet sheet)
            {
                CloseSheetTab(sheet);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hides a sheet's tab. The sheet and everything on it stay in the project;
        /// a hidden tab is reopened from the trailing + button.
        /// </summary>
        private void CloseSheetTab(FormboardSheet sheet)
        {
            if (_viewModel == null)
                return;

            FormboardSheet? nextActive = null;
            bool wasActive = ReferenceEquals(_viewModel.ActiveSheet, sheet);

            if (wasActive)
            {
                // The neighbor is chosen only among open tabs of the same type. The next tab is
                // preferred, then the previous one. Example: with tabs A, B, C, closing B
                // activates C and closing C activates B. With a single tab nothing is activated
                // and the empty state shows.
                var remaining = _viewModel.Sheets
                    .Where(s => s.SheetType == sheet.SheetType && !_closedTabSheetIds.Contains(s.Id))
                    .ToList();
                int index = remaining.IndexOf(sheet);
                if (remaining.Count > 1 && index >= 0)
                    nextActive = index + 1 < remaining.Count ? remaining[index + 1] : remaining[index - 1];
            }

            // Added only after the neighbor is chosen. If it were added first, the sheet would
            // drop out of the remaining list and IndexOf would return -1.
            _closedTabSheetIds.Add(sheet.Id);

            if (wasActive)
            {
                // A null id records that the project has no active sheet.
                _viewModel.CurrentProject.ActiveSheetId = nextActive?.Id;
                _viewModel.ActiveSheet = nextActive;
            }

            RefreshSheetLists();
            UpdateViewMode();
        }

        /// <summary>
        /// Reveals a hidden tab and refreshes the tab view when it was hidden.
        /// </summary>
        private void EnsureTabOpen(FormboardSheet? sheet)
        {
            // HashSet.Remove returns true only when the id was hidden, so the tab view refreshes
            // only on a real change.
            if (sheet != null && _closedTabSheetIds.Remove(sheet.Id))
                _tabsView?.Refresh();
        }

        /// <summary>
        /// Shared delete path for toolbar + context-menu. Picks a neighbor before
        /// deletion, then drives through the view model.
        /// </summary>
        private void DeleteSheetFromUi(FormboardSheet sheet)
        {
            if (_viewModel == null || sheet == null) return;

            bool wasActiveSheet = ReferenceEquals(_viewModel.ActiveSheet, sheet);
            FormboardSheet? nextActiveSheet = null;
            if (wasActiveSheet)
            {
                // Unlike closing a tab, this picks from all sheets of the same type, including
                // ones with closed tabs. RefreshSheetLists then reopens the chosen sheet's tab
                // because the active sheet always shows one.
                var sameType = _viewModel.Sheets.Where(s => s.SheetType == sheet.SheetType).ToList();
                int index = sameType.IndexOf(sheet);
                if (sameType.Count > 1)
                {
                    nextActiveSheet = index + 1 < sameType.Count
                        ? sameType[index + 1]
                        : sameType[index - 1];
                }
            }

            int before = _viewModel.Sheets.Count;
            // MainViewModel.DeleteSheetCommand already asks for confirmation.
            _viewModel.DeleteSheetCommand.Execute(sheet);

            // An unchanged count means the confirmation was declined or nothing was removed, so no
            // selection or view change follows.
            if (_viewModel.Sheets.Count == before)
                return;

            // The chosen neighbor is applied only when the view model has not already made it
            // active.
            if (nextActiveSheet != null && !ReferenceEquals(_viewModel.ActiveSheet, nextActiveSheet))
            {
                _viewModel.CurrentProject.ActiveSheetId = nextActiveSheet.Id;
                _viewModel.ActiveSheet = nextActiveSheet;
            }

            RefreshSheetLists();
            UpdateViewMode();
        }

        private void RenameSheet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi &&
                mi.CommandParameter is FormboardSheet sheet)
            {
                var dialog = new InputDialog("Rename Sheet", "Sheet name:", sheet.Name)
                {
                    Owner = this
                };
                // Cancel, an empty name or a whitespace-only name leaves the sheet unchanged. An
                // accepted name is stored trimmed.
                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
                {
                    sheet.Name = dialog.InputText.Trim();
                    sheet.ModifiedAt = DateTime.Now;
                    RefreshSheetLists();
                    _viewModel.IsModified = true;
                }
            }
        }

        /// <summary>
        /// Appends the sheets of another IxdeLor project file into the
        /// current project, then runs the multi-wire pin review on each imported
        /// formboard.
        /// </summary>
        private async void ImportSheetsFromProject_Click(object sender, RoutedEventArgs e)
        {
            var project = _viewModel.CurrentProject;
            if (project == null)
            {
                ThemedMessageBox.Show("Open or create a project first.", "Import Sheets",
                    MessageBoxButton.OK, this);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Sheets from IxdeLor Project",
                Filter = ProjectFileService.ProjectFileFilter,
                DefaultExt = ".vhproj"
            };
            if (dialog.ShowDialog() != true)
                return;

            Project? source;
            try
            {
                _viewModel.StatusMessage = "Reading project...";
                source = await new ProjectFileService().LoadProjectAsync(dialog.FileName);
            }
            catch (Exception ex)
            {
                // The status is reset on both the failure and the success path, so "Reading
                // project..." never stays on screen.
                _viewModel.StatusMessage = "Ready";
                ThemedMessageBox.Show($"The project could not be read:\n\n{ex.Message}",
                    "Import Sheets", MessageBoxButton.OK, this);
                return;
            }
            _viewModel.StatusMessage = "Ready";

            // A null result and a project with zero sheets get the same message.
            if (source == null || source.Sheets.Count == 0)
            {
                ThemedMessageBox.Show("That project has no sheets to import.", "Import Sheets",
                    MessageBoxButton.OK, this);
                return;
            }

            var picker = new ImportSheetsDialog(source, dialog.FileName, project)
            {
                Owner = this
            };
            // A cancelled picker and a confirmed empty selection both end the import with no
            // change.
            if (picker.ShowDialog() != true || picker.Selected.Count == 0)
                return;

            int connectorsAdded = 0, templatesAdded = 0, wireTypesAdded = 0;
            var imported = new List<FormboardSheet>();
            foreach (var chosen in picker.Selected)
            {
                var result = SheetImportService.ImportSheet(project, source, chosen);
                _viewModel.Sheets.Add(result.Sheet);
                imported.Add(result.Sheet);
                connectorsAdded += result.ConnectorsAdded;
                templatesAdded += result.TemplatesAdded;
                wireTypesAdded += result.WireTypesAdded;
            }

            _viewModel.IsModified = true;
            RefreshSheetLists();
            if (imported.Count > 0)
            {
                // Jump to the first imported sheet so the import reads as an
                // event the user sees, not just a count announced in the status bar.
                _viewModel.ActiveSheet = imported[0];
                SheetsList.SelectedItem = imported[0];
            }

            // Only nonzero counts are listed, with singular or plural wording. Example: "Imported
            // 2 sheets from Pump.vhproj (+ 3 connector records, 1 wire type)". With no extras the
            // parenthesis is left out.
            var bits = new List<string>();
            if (connectorsAdded > 0) bits.Add($"{connectorsAdded} connector record{(connectorsAdded == 1 ? "" : "s")}");
            if (templatesAdded > 0) bits.Add($"{templatesAdded} symbol template{(templatesAdded == 1 ? "" : "s")}");
            if (wireTypesAdded > 0) bits.Add($"{wireTypesAdded} wire type{(wireTypesAdded == 1 ? "" : "s")}");
            _viewModel.StatusMessage = $"Imported {picker.Selected.Count} sheet{(picker.Selected.Count == 1 ? "" : "s")} " +
                                       $"from {Path.GetFileName(dialog.FileName)}" +
                                       (bits.Count > 0 ? " (+ " + string.Join(", ", bits) + ")" : "");

            // Imported formboards get the multi-wire pin review.
            foreach (var importedSheet in imported)
            {
                // Only sheets with formboard data get the review. It runs after the lists,
                // selection and status message are updated.
                if (importedSheet.FormboardData != null)
                    ReviewMultiWirePins(importedSheet, afterImport: true);
            }
        }

        private void DuplicateSheet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi &&
                mi.CommandParameter is FormboardSheet sheet)
            {
                // The copy's name is "<name> (Copy)" passed through UniqueSheetName for the
                // current project.
                var duplicate = SheetImportService.CloneSheet(sheet,
                    SheetImportService.UniqueSheetName(_viewModel.CurrentProject, sheet.Name + " (Copy)"));
                // The copy is added to both the project's sheet list and the view model's
                // collection, and the project's ModifiedAt is set.
                _viewModel.CurrentProject.Sheets.Add(duplicate);
                _viewModel.CurrentProject.ModifiedAt = DateTime.Now;
                _viewModel.Sheets.Add(duplicate);
                _viewModel.ActiveSheet = duplicate;
                SheetsList.SelectedItem = duplicate;
                // RefreshSheetLists reselects the active sheet in all three lists, which includes
                // the duplicate just selected above.
                RefreshSheetLists();
                _viewModel.IsModified = true;
            }
        }
    }
}
