/*
 * Handles several main-window concerns that share its fields. When license access is lost, it
 * locks the shell, closes or hides every other window, tries to save unsaved work, and then loops
 * a sign-in prompt until the workspace is restored or the app shuts down. It also fills the nav
 * rail's list of linked pinout files and builds the Home page's project cards, search, layout and
 * library counts. After a save it captures a sheet snapshot for that project's card, and it keeps
 * both canvases' release locks in step with the active sheet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using IxdeLor.Views;
namespace IxdeLor
{
    /// <summary>
    /// Main application window
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the license-loss gate: disables the window, suspends other windows, then loops on a
        /// modal sign-in prompt. It ends only by restoring the workspace or by an approved
        /// shutdown; the finally block undoes the gate in either case.
        /// </summary>
        private void OnLicenseAccessLost(string reason, string? userId)
        {
            // Only one recovery prompt at a time; later loss notifications are ignored.
            if (_licenseGateOpen)
            {
                return;
            }
            // Set before any other step; the finally block clears it, so a later loss can prompt
            // again even if this pass throws.
            _licenseGateOpen = true;
            // Re-enabled only in the finally block and only when sign-in succeeds; on the shutdown
            // path the shell stays disabled.
            RootShell.IsEnabled = false;
            // Decides in the finally block whether the shell, the monitor and the trial banner
            // come back.
            bool workspaceRestored = false;
            // Inputs into child windows are blocked too, but their own scroll
            // viewers still scroll on hover — hiding closes that last path.
            var suspendedWindows = new List<(Window window, bool wasEnabled)>();
            try
            {
                // Acknowledge immediately: no child window or drag can still be in
                // flight while the student decides whether to sign in or save.
                Mouse.Capture(null);
                // Both canvases are put back on the Select tool so no drawing tool is left
                // half-active behind the dialog.
                FormboardCanvas.SetTool("Select");
                SchematicCanvas.SetTool("Select");
                // These windows are closed, not hidden, so they are not in the suspended list and
                // will not be shown again after sign-in.
                _canvasWindow?.CloseProgrammatically();
                _floatSchematicWindow?.CloseProgrammatically();
                _floatFormboardWindow?.CloseProgrammatically();
                _floatWorkstationWindow?.CloseProgrammatically();
                _workbenchWindow?.Close();
                // Works over a copied array of the window collection, so closing or hiding windows
                // inside the loop cannot disturb the enumeration.
                foreach (var window in Application.Current.Windows.Cast<Window>().ToArray())
                {
                    // The main window, windows that are already hidden and the splash screen are
                    // skipped, so none of them is reshown on restore.
                    if (ReferenceEquals(window, this) || !window.IsVisible || window is IxdeLor.Views.SplashScreen)
                    {
                        continue;
                    }
                    // Keeps each window's earlier enabled state, so a window that was already
                    // disabled stays disabled when it is shown again.
                    suspendedWindows.Add((window, window.IsEnabled));
                    window.IsEnabled = false;
                    window.Hide();
                }
                // Read once here; the same value picks the extra wording, whether a recovery copy
                // is attempted, and whether the dialog gets a save action.
                bool locked = TrialLimits.Active;
                // A locked workspace can sign out, but it cannot save the open
                // file. Make that cost explicit; projects already on disk stay
                // editable in the free app.
                if (locked && _viewModel.IsModified)
                {
                    reason += "\n\nYour project is still open. Subscribe and it can be saved.";
                }
                // Outside the trial, unsaved work is copied aside automatically so a
                // lapsed sign-in never costs the student their edits.
                if (_viewModel.IsModified && !locked)
                {
                    try
                    {
                        // Per-user folder; a null user id files the copy under "signed-out" (see
                        // RecoveryPath).
                        var recoveryPath = RecoveryPath(userId);
                        new IxdeLor.Services.ProjectFileService().SaveRecoveryCopy(
                            _viewModel.CurrentProject, recoveryPath);
                        reason += "\n\nYour unsaved work was copied to:\n" + recoveryPath;
                    }
                    catch (Exception ex)
                    {
                        // Never swallow the failure silently — the prompt below is
                        // the last chance to save explicitly.
                        reason += "\n\nThe automatic recovery copy could not be written: "
                            + ex.Message + "\nYour work is still open. Use Save Unsaved Project before exiting.";
                    }
                }
                // Each pass builds a fresh dialog with the current reason text. Every continue
                // shows the prompt again; the loop leaves only through a successful restore or
                // after Shutdown.
                while (true)
                {
                    // In the trial the save callback is null, so the dialog gets no save action;
                    // otherwise it can call SaveLockedProjectCopy.
                    var dialog = new SignInWindow(reason, locked ? null : SaveLockedProjectCopy, userId)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    // Both must hold: a dialog that returns true while the license still does not
                    // allow the workspace falls through to the exit path below.
                    if (dialog.ShowDialog() == true && LicenseService.Instance.CanUseWorkspace)
                    {
                        foreach (var hidden in suspendedWindows)
                        {
                            // A suspended window that has closed in the meantime is no longer in
                            // the application's window list and is skipped.
                            if (Application.Current.Windows.Cast<Window>().Contains(hidden.window))
                            {
                                hidden.window.IsEnabled = hidden.wasEnabled;
                                hidden.window.Show();
                            }
                        }
                        workspaceRestored = true;
                        break;
                    }
                    // Students must never lose unsaved work merely because their
                    // subscription is no longer signed in. Offer a save path when
                    // permitted; otherwise the trial's conservative shutdown runs.
                    if (_viewModel.IsModified && TrialLimits.Active)
                    {
                        // Trial with unsaved changes: only Yes goes on to exit. No or closing the
                        // box returns to the sign-in prompt.
                        var discard = ThemedMessageBox.Show(
                            "Your project has changes that cannot be saved during the free trial.\n\nExit and lose them?",
                            "Free Trial", MessageBoxButton.YesNo, this);
                        if (discard != MessageBoxResult.Yes)
                        {
                            continue;
                        }
                    }
                    else if (_viewModel.IsModified)
                    {
                        // Outside the trial, No exits without saving, Cancel returns to the
                        // prompt, and Yes opens a Save dialog.
                        var discard = ThemedMessageBox.Show(
                            "Save a copy of your unsaved project before exiting?",
                            "Unsaved Changes", MessageBoxButton.YesNoCancel, this);
                        if (discard == MessageBoxResult.Cancel)
                        {
                            continue;
                        }
                        if (discard == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // A cancelled Save dialog returns false, which goes back to the
                                // prompt rather than exiting unsaved.
                                if (!SaveLockedProjectCopy())
                                {
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Replaces the reason instead of adding to it, so the next prompt
                                // shows only the save failure.
                                reason = "Saving failed: " + ex.Message + "\nYour project remains open.";
                                continue;
                            }
                        }
                    }
                    // Before shutdown, allow the user to save/discard a pinout floating
                    // window — otherwise closing those parent Windows could abandon edits.
                    if (!PinoutProjectsService.ConfirmPinoutWindowClose())
                    {
                        continue;
                    }
                    // The flag is set before Shutdown is requested, so it already holds when the
                    // shutdown starts.
                    _licenseExitApproved = true;
                    Application.Current.Shutdown();
                    break;
                }
            }
            finally
            {
                // Runs on every exit path, including exceptions and shutdown.
                _licenseGateOpen = false;
                if (workspaceRestored)
                {
                    RootShell.IsEnabled = true;
                    // The license monitor is restarted only after a successful restore.
                    LicenseMonitor.Instance.Start();
                    UpdateTrialBanner();
                }
            }
        }
        /// <summary>
        /// Builds AppStorage.Root/Recovery/&lt;user&gt;/Recovery-&lt;project id, "N"
        /// format&gt;-&lt;_recoveryWindowId&gt;.vhproj. The user part goes through SafeComponent,
        /// and a null user becomes "signed-out". Because of the id parts, each project and window
        /// id pair gets its own file name instead of sharing one.
        /// </summary>
        private string RecoveryPath(string? userId)
        {
            var folder = Path.Combine(AppStorage.Root, "Recovery", SafeComponent(userId ?? "signed-out"));
            return Path.Combine(folder,
                $"Recovery-{_viewModel.CurrentProject.Id:N}-{_recoveryWindowId}.vhproj");
        }
        /// <summary>
        /// Returns false when the user cancels the dialog and true after the copy is written. A
        /// failed write throws to the caller; the prompt loop catches it and shows the message.
        /// </summary>
        private bool SaveLockedProjectCopy()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Unsaved Project Copy",
                Filter = ProjectFileService.ProjectFileFilter,
                DefaultExt = ".vhproj",
                FileName = SafeComponent(_viewModel.CurrentProject.Name) + "-recovery.vhproj"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }
            new IxdeLor.Services.ProjectFileService().SaveRecoveryCopy(
                _viewModel.CurrentProject, dialog.FileName);
            return true;
        }
        /// <summary>
        /// Makes text usable as one file-name component. Invalid characters become '_', then
        /// whitespace is trimmed, then leading and trailing dots. For example, "My:Proj." becomes
        /// "My_Proj", and "..." trims to empty and returns "_".
        /// </summary>
        private static string SafeComponent(string text)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var value = new string(text.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().Trim('.');
            return value.Length == 0 ? "_" : value;
        }
        /// <summary>
        /// Connects the formboard's table-styling request and its sheet-name lookup, and hides both
        /// quick-start entry points.
        /// </summary>
        private void InitializeMacPort()
        {
            FormboardCanvas.TableStylingRequested += (_, _) => OpenTableStyling();
            FormboardCanvas.LabelSheetName = () => _viewModel.ActiveSheet?.Name;
            MenuQuickStart.Visibility = HomeQuickStartButton.Visibility = Visibility.Collapsed;
        }
        private void OpenUserManual() => UserManual_Executed(this, null);
        /// <summary>
        /// The manual opener is passed along so the quick-start window can open the user manual
        /// itself.
        /// </summary>
        private void QuickStart_Click(object sender, RoutedEventArgs e)
            => QuickStartWindow.ShowOrActivate(this, OpenUserManual);
        private void Acknowledgements_Click(object sender, RoutedEventArgs e)
            => new AcknowledgementsWindow { Owner = this }.ShowDialog();
        // ----- Pinout Manager links (nav rail) -----
        private void RefreshPinoutNav()
        {
            // The named elements may not exist yet during early initialization, so the method does
            // nothing until they do.
            if (NavPinoutGroupLabel == null || NavPinoutList == null || NavPinoutAddButton == null) return;
            var project = _viewModel?.CurrentProject;
            // On the dashboard the rows are hidden even if a project is open.
            bool hasProject = project != null && !_isDashboardView;
            // With the nav rail collapsed, the text labels hide and only the icons remain, so the
            // Add button's tooltip becomes the short label below.
            bool collapsed = _workspaceLayout.NavigationCollapsed;
            var labelVisibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            var rowsVisibility = hasProject ? Visibility.Visible : Visibility.Collapsed;
            // On the Software field board the page itself carries the pinout cues
            // (the field banner and Switch buttons), so this nav group is suppressed —
            // otherwise every field board would show the same list twice.
            NavPinoutGroupLabel.Visibility = hasProject && !UsesFieldHeader
                ? labelVisibility : Visibility.Collapsed;
            NavPinoutList.Visibility = rowsVisibility;
            NavPinoutAddButton.Visibility = rowsVisibility;
            NavPinoutAddLabel.Visibility = labelVisibility;
            NavPinoutAddButton.ToolTip = collapsed
                ? "Add Pinout..." : "Attach a Pinout Manager file (.pm) to this project";
            // Clearing ItemsSource keeps stale links from a closed project out of the list.
            if (!hasProject)
            {
                NavPinoutList.ItemsSource = null;
                return;
            }
            // Each link becomes a row. A missing file stays listed at half opacity, and its
            // tooltip says so, so it can still be removed.
            NavPinoutList.ItemsSource = PinoutProjectsService.GetLinks(project)
                .Select(l => new PinoutNavItem
                {
                    Name = l.Name, // file stem, exactly as Pinout Manager titles its windows
                    Path = l.Path,
                    ToolTip = l.Exists ? l.Path : "Missing file: " + l.Path,
                    LabelVisibility = labelVisibility,
                    Opacity = l.Exists ? 1 : 0.5
                })
                .ToList();
        }
        private void NavPinoutItem_Click(object sender, RoutedEventArgs e)
        {
            // Each row's Tag carries the pinout file path.
            if (sender is FrameworkElement fe && fe.Tag is string path) OpenPinout(path);
        }
        // The context menu's PlacementTarget is the item.
        private static string? PinoutPathFromMenu(object sender)
            => (((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as FrameworkElement)?.Tag as string;
        private void NavPinoutOpen_Click(object sender, RoutedEventArgs e)
        {
            if (PinoutPathFromMenu(sender) is string path) OpenPinout(path);
        }
        private void NavPinoutShowInExplorer_Click(object sender, RoutedEventArgs e)
        {
            // Paths whose file is gone are ignored, since Explorer's /select needs an existing
            // file.
            if (PinoutPathFromMenu(sender) is not string path || !File.Exists(path)) return;
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
            catch { /* Explorer is a nicety; swallowing keeps the menu action quiet */ }
        }
        private void NavPinoutRemove_Click(object sender, RoutedEventArgs e)
        {
            if (PinoutPathFromMenu(sender) is not string path || _viewModel?.CurrentProject is not { } project) return;
            // Remove reports whether the link list actually changed; only then is the project
            // marked modified and the list rebuilt.
            if (PinoutProjectsService.Remove(project, path))
            {
                _viewModel.MarkDocumentChanged();
                RefreshPinoutNav();
            }
        }
        private void NavPinoutAdd_Click(object sender, RoutedEventArgs e)
        {
            // Needs an open project to attach links to.
            if (_viewModel?.CurrentProject is not { } project) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add Pinout Manager Project",
                Filter = PinoutProjectsService.FileFilter,
                Multiselect = true,
                InitialDirectory = PinoutProjectsService.ProjectDirectory(project)
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog(this) != true) return;
            bool changed = false;
            // The non-short-circuit |= makes sure every selected file is passed to Add, even after
            // one has already changed the list.
            foreach (var f in dlg.FileNames) changed |= PinoutProjectsService.Add(project, f);
            if (changed)
            {
                _viewModel.MarkDocumentChanged();
                RefreshPinoutNav();
            }
        }
        private void OpenPinout(string path)
        {
            // A missing file gets its own message before the open is tried; any exception from
            // Open is shown in a message box, not thrown.
            if (!File.Exists(path))
            {
                ThemedMessageBox.Show($"The pinout file could not be found:\n\n{path}",
                    "Pinout Manager", MessageBoxButton.OK, this);
                return;
            }
            try
            {
                PinoutProjectsService.Open(this, path);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Could not open the pinout:\n\n{ex.Message}",
                    "Pinout Manager", MessageBoxButton.OK, this);
            }
        }
        // ----- Home index page -----
        // How many project cards fit across, recomputed on resize.
        public int DashboardCardColumns
        {
            // Backed by a dependency property, so bindings follow the column count that
            // SizeChanged computes.
            get => (int)GetValue(DashboardCardColumnsProperty);
            set => SetValue(DashboardCardColumnsProperty, value);
        }
        /// <summary>
        /// Rebuilds the Home index from the view model's pinned and recent paths. It is safe to
        /// call before the view exists, because it returns until the needed elements and the view
        /// model are present.
        /// </summary>
        private void PopulateWelcomeRecentFiles()
        {
            if (WelcomeRecentList == null || WelcomeRecentSection == null || DashboardEmptyProjects == null || _viewModel == null)
            {
                return;
            }
            // The store and library subscriptions are added only on the first call that gets past
            // the guard.
            if (!_projectCardsSubscribed)
            {
                _projectCardsSubscribed = true;
                // Card content may arrive off the UI thread; the index rebuilds
                // only while Home is showing.
                IxdeLor.Services.ProjectCardStore.Shared.Changed += () => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (DashboardHomePanel.Visibility == Visibility.Visible)
                    {
                        PopulateWelcomeRecentFiles();
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
                // The Library counts sit on Home only, but ConnectorLibraryService
                // already notifies its collections — one subscription pair keeps
                // them live without a polling timer or a service-wide event.
                var library = IxdeLor.Services.ConnectorLibraryService.Instance;
                library.Connectors.CollectionChanged += (_, _) => QueueLibraryCounts();
                library.FavoriteConnectors.CollectionChanged += (_, _) => QueueLibraryCounts();
            }
            // Search filters whatever the lists hold.
            var query = DashboardProjectSearchBox?.Text?.Trim() ?? "";
            // Pinned paths come first, then recents. Blank entries are dropped, and a path that is
            // both pinned and recent (in any letter case) appears once.
            IEnumerable<string> source = _viewModel.PinnedProjects
                .Concat(_viewModel.RecentFiles)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Case-insensitive match on the file name or the full path, so "jobs" matches
                // C:\Jobs\a.vhproj through its folder.
                source = source.Where(path =>
                    Path.GetFileNameWithoutExtension(path).Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    path.Contains(query, StringComparison.OrdinalIgnoreCase));
            }
            // The 24-item limit is applied before any card is built, so at most 24 paths hit the
            // file system. With 30 pinned projects, no recents would show.
            var displayed = source
                .Take(24)
                .Select(BuildProjectCard)
                .ToList();
            // Pinned projects get their own band above the recents. Both bands
            // draw from the same displayed set, so search and the limit apply to
            // each of them.
            var pinned = displayed.Where(card => card.IsPinned).ToList();
            var recent = displayed.Where(card => !card.IsPinned).ToList();
            // An empty pinned list collapses its band entirely.
            DashPinnedCards.ItemsSource = pinned;
            DashPinnedSection.Visibility = pinned.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            WelcomeRecentSection.Visibility = Visibility.Visible;
            WelcomeRecentList.ItemsSource = recent;
            WelcomeRecentList.Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DashboardEmptyProjects.Visibility = displayed.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Follows the unfiltered recent list, so a search with no matches does not disable
            // clearing.
            DashboardClearRecentsButton.IsEnabled = _viewModel.RecentFiles.Count > 0;
            // A query that matches nothing says so and offers a way out.
            DashboardEmptyProjectsTitle.Text = string.IsNullOrWhiteSpace(query)
                ? "No recent projects"
                : $"No projects match “{query}”";
            DashboardEmptyProjectsHint.Text = string.IsNullOrWhiteSpace(query)
                ? "Create or open a project to get started."
                : "Try a different project name or folder.";
            // Counts are refreshed on every rebuild, as well as through the queued library
            // updates.
            UpdateLibraryCounts();
        }
        /// <summary>
        /// Chooses each card field from whether the file exists. A missing file reads "Moved or
        /// deleted" and "File unavailable" and has no revision, tooltip date or thumbnail. An
        /// existing file with no stored summary reads "Open once to show its contents".
        /// </summary>
        private RecentProjectCard BuildProjectCard(string path)
        {
            var exists = File.Exists(path);
            var modified = exists ? File.GetLastWriteTime(path) : DateTime.MinValue;
            var folder = Path.GetDirectoryName(path) ?? "";
            var summary = IxdeLor.Services.ProjectCardStore.Shared.Summary(path);
            var card = new RecentProjectCard
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Folder = folder,
                Location = IxdeLor.Services.ProjectCardText.Location(folder, null),
                Path = path,
                IsPinned = _viewModel.IsPinned(path),
                CountsLine = exists
                    ? summary?.Counts ?? "Open once to show its contents"
                    : "Moved or deleted",
                RevisionLabel = exists ? summary?.RevisionLabel : null,
                ModifiedLabel = exists
                    ? IxdeLor.Services.ProjectCardText.RelativeDate(modified)
                    : "File unavailable",
                ModifiedTip = exists ? $"Modified {modified:MMM d, yyyy h:mm tt}" : null,
                Thumbnail = exists ? LoadCardThumbnail(path) : null,
                NoPreviewText = exists ? "Preview appears after the project is opened" : "File not found"
            };
            return card;
        }
        /// <summary>
        /// The stored thumbnail for a project, or null when none has been
        /// captured yet.
        /// </summary>
        private static ImageSource? LoadCardThumbnail(string path)
        {
            try
            {
                var thumb = IxdeLor.Services.ProjectCardStore.Shared.ThumbnailPath(path);
                if (!File.Exists(thumb)) return null;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the thumbnail file is not held
                // open afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Skips WPF's image cache, so a rewritten thumbnail at the same path is read again
                // instead of showing the old image.
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(thumb);
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that built it.
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; } // a bad thumbnail file shows as no preview, never an error
        }
        // Repainting on every batch froze the window for the length of each
        // catalog write-back. One queued pass covers any number of batches.
        private void QueueLibraryCounts()
        {
            // Coalesces bursts of collection changes into a single Background pass.
            if (_libraryCountsQueued)
            {
                return;
            }
            _libraryCountsQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before counting, so a change that arrives during the update
                // queues another pass.
                _libraryCountsQueued = false;
                UpdateLibraryCounts();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        private void UpdateLibraryCounts()
        {
            // Returns until the Home elements have been created.
            if (DashLibraryConnectorCount == null) return;
            var lib = IxdeLor.Services.ConnectorLibraryService.Instance;
            int connectors = lib.Connectors.Count;
            int favorites = lib.FavoriteConnectors.Count;
            // "N0" adds group separators, e.g. 1234 shows as "1,234" in an English culture.
            DashLibraryConnectorCount.Text = connectors.ToString("N0");
            DashLibraryConnectorLabel.Text = connectors == 1 ? "connector" : "connectors";
            DashLibraryFavoriteCount.Text = favorites.ToString("N0");
            DashLibraryFavoriteLabel.Text = favorites == 1 ? "favorite" : "favorites";
        }
        private void DashboardHomePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DashboardRail == null || DashboardSections == null) return;
            // Usable width is the panel width minus 80, clamped to 0–1560; for example, 1200 gives
            // 1120.
            double pageWidth = Math.Min(Math.Max(0, e.NewSize.Width - 80), 1560);
            // Stack the strip under the cards once the window leaves no
            // side-by-side room.
            bool side = e.NewSize.Width >= DashboardWideWidth;
            // Wide: the rail sits in column 1 beside the cards. Narrow: it drops to row 1 under
            // them, aligned left.
            Grid.SetColumn(DashboardRail, side ? 1 : 0);
            Grid.SetRow(DashboardRail, side ? 0 : 1);
            DashboardRail.Margin = side ? new Thickness(28, 0, 0, 0) : new Thickness(0, 8, 0, 0);
            DashboardRail.HorizontalAlignment = side ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left;
            // Side by side, the cards get the page width minus the rail and its 28 margin;
            // stacked, they get the full page width.
            double columnWidth = side ? pageWidth - DashboardRail.Width - 28 : pageWidth;
            // Adds 16 before dividing by the minimum card width and floors the result, never below
            // one column. For example, with 904 available and a 230 minimum, (904+16)/230 gives 4
            // columns.
            DashboardCardColumns = Math.Max(1,
                (int)((columnWidth + 16) / DashboardCardMinWidth));
        }
        private void DashboardShowInExplorer_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before any early return, so the click stops here in every case.
            e.Handled = true;
            if (sender is not FrameworkElement control || control.Tag is not string path
                || !File.Exists(path))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to start Explorer is reported in the status bar instead of a dialog.
                _viewModel.StatusMessage = $"File Explorer could not be opened: {ex.Message}";
            }
        }
        private void DashboardUserManual_Click(object sender, RoutedEventArgs e) => OpenUserManual();
        // ----- Project card thumbnails -----
        // Stores the card's facts and, after a short delay, a snapshot of the open
        // sheet; a file that cannot be written is skipped silently.
        private void RecordProjectCard(string path)
        {
            // Writes the card summary right away, then at most one delayed snapshot. Without a
            // project or a path it does nothing.
            var project = _viewModel?.CurrentProject;
            if (project == null || string.IsNullOrEmpty(path))
            {
                return;
            }
            var store = IxdeLor.Services.ProjectCardStore.Shared;
            try
            {
                store.Store(IxdeLor.Services.ProjectCardSummary.From(project), path);
            }
            catch
            {
                // If the summary cannot be stored, no snapshot is attempted either.
                return;
            }
            // The store decides whether this path still needs a rendered thumbnail.
            if (!store.ShouldRender(path))
            {
                return;
            }
            // The 400 ms delay at Background priority lets the window finish laying out before the
            // canvas is captured.
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            timer.Tick += (_, _) =>
            {
                // Stopped first so each recorded save renders at most once.
                timer.Stop();
                // Everything below reads the ACTIVE canvas, so a save that lands
                // after the user has switched projects would freeze the new
                // project's artwork onto the old path.
                if (!string.Equals(_viewModel.CurrentProject?.FilePath, path,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // A drag still in flight would be captured mid-gesture; skip it.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    return;
                }
                try
                {
                    var bytes = CaptureSheetThumbnail();
                    // Null means no sheet canvas was on screen; nothing is stored, and the card
                    // keeps its placeholder.
                    if (bytes == null)
                    {
                        return;
                    }
                    store.MarkRendered(path);
                    store.StoreThumbnail(bytes, path);
                }
                catch
                {
                    // A snapshot is an optimization; the card keeps its
                    // placeholder until a later save succeeds.
                }
            };
            timer.Start();
        }
        /// <summary>
        /// A bounded PNG of the current sheet, or null when no sheet canvas is
        /// on screen. Reads the LIVE canvas size.
        /// </summary>
        private byte[]? CaptureSheetThumbnail(double maxPixels = 720)
        {
            // Dashboard and library views, or a sheet that does not match the current view, give
            // no snapshot.
            if (_isDashboardView || _isLibraryView || !SheetMatchesCurrentView())
            {
                return null;
            }
            // Picks the formboard or schematic render surface according to the view that is
            // showing.
            var canvas = _isFormboardView ? FormboardCanvas.RenderCanvas : SchematicCanvas.RenderCanvas;
            if (canvas == null || !canvas.IsVisible)
            {
                return null;
            }
            // An explicit Width or Height is used when one is set; otherwise the laid-out size.
            double width = double.IsNaN(canvas.Width) ? canvas.ActualWidth : canvas.Width;
            double height = double.IsNaN(canvas.Height) ? canvas.ActualHeight : canvas.Height;
            // Written as a negation so that NaN sizes are rejected as well as tiny ones.
            if (!(width > 1) || !(height > 1))
            {
                return null;
            }
            // The longer side is scaled to maxPixels. For example, a 2000×1000 canvas at 720 gives
            // scale 0.36 and a 720×360 bitmap.
            double scale = maxPixels / Math.Max(width, height);
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
            // For the formboard, print-page marks are hidden until this scope ends, after
            // rendering; for the schematic the using gets null and does nothing.
            using var suppressPages = _isFormboardView ? FormboardCanvas.HidePrintPagesForRender() : null;
            // The absolute viewbox covers the whole canvas extent, including parts scrolled out of
            // view. Both axes use the same scale, so Fill keeps the proportions.
            var brush = new VisualBrush(canvas)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, height),
                Stretch = Stretch.Fill
            };
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(brush, null, new Rect(0, 0, pixelWidth, pixelHeight));
            }
            // Pbgra is the format the GPU renders natively; Bgra32 forces a
            // per-pixel swizzle.
            var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96,
                PixelFormats.Pbgra32);
            rtb.Render(drawing);
            rtb.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        private void InitializeReleaseHandling()
        {
            // Both canvases send reopen requests to the same handler, which acts on the active
            // sheet.
            SchematicCanvas.ReopenAsDraftRequested += (_, _) => ReopenActiveSheetAsDraft();
            FormboardCanvas.ReopenAsDraftRequested += (_, _) => ReopenActiveSheetAsDraft();
            SchematicCanvas.ReleaseLockRefused += (_, _) => _viewModel.StatusMessage = ReleaseLockMessage;
            FormboardCanvas.ReleaseLockRefused += (_, _) => _viewModel.StatusMessage = ReleaseLockMessage;
        }
        private void UpdateReleaseLock()
        {
            // Recomputes the read-only state for the active sheet and pushes the same lock and
            // banner text to both canvases.
            var sheet = GetActiveSheet();
            bool locked = DrawingRelease.IsLocked(sheet);
            string? reason = null;
            if (locked)
            {
                // A superseded sheet names its replacing revision; any other locked sheet names
                // its own released revision.
                reason = DrawingRelease.IsSuperseded(sheet)
                    ? $"Superseded by Rev {sheet!.SupersededByRevision} — read only, use the newer revision"
                    : $"Released Rev {DrawingRelease.RevisionOf(sheet)} — read only";
            }
            SchematicCanvas?.SetReleaseLock(locked, reason);
            FormboardCanvas?.SetReleaseLock(locked, reason);
            // Device-assembly sheets get an extra formboard mark refresh.
            if (sheet?.SheetType == FormboardSheetType.DeviceAssembly)
            {
                FormboardCanvas?.RefreshReleaseMarks();
            }
        }
        private void ReopenActiveSheetAsDraft()
        {
            var sheet = GetActiveSheet();
            // Only a released sheet can be reopened; anything else, including no sheet, is
            // ignored.
            if (sheet == null || !DrawingRelease.IsReleased(sheet))
            {
                return;
            }
            DrawingRelease.ReopenAsDraft(sheet);
            // Marks the project modified so the change of release state gets saved.
            _viewModel.IsModified = true;
            _viewModel.StatusMessage = $"{sheet.Name} reopened as a draft";
            AfterReleaseStateChanged();
        }
        private void AfterSheetReleased(FormboardSheet sheet)
        {
            // Older releases superseded by this one are returned, and their names are added to the
            // status text, e.g. "Main released as Rev B; superseded Main-old".
            var superseded = DrawingRelease.SupersedeOlderReleases(_viewModel.CurrentProject, sheet);
            string message = $"{sheet.Name} released as Rev {DrawingRelease.RevisionOf(sheet)}";
            if (superseded.Count > 0)
            {
                message += $"; superseded {string.Join(", ", superseded.Select(s => s.Name))}";
            }
            _viewModel.StatusMessage = message;
        }
        private void AfterReleaseStateChanged()
        {
            // The lock is updated before the canvases repaint, so the redraw shows the new release
            // state; the sheet lists are refreshed last.
            UpdateReleaseLock();
            SchematicCanvas?.RefreshCanvas();
            FormboardCanvas?.RefreshReleaseMarks();
            RefreshSheetLists();
        }
    }
}
