/*
 * Handles the main window's input, lifecycle and notification events and routes each one to view,
 * canvas and dashboard helpers. Keyboard shortcuts and menu toggles call the same click handlers
 * as the menus. Closing saves the workspace layout and closes the floating windows, and closing
 * with sign-out set also restarts the app. Sheet filters, project open and close, and view-model
 * property changes keep the tabs, lists, panels and canvases matched to the active project and
 * view. Small formatting helpers and data classes feed the dashboard, the pinout navigation and
 * the wire snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using QRCoder;
using IxdeLor.Views;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Integer dependency property owned by MainWindow, so it can be bound and styled; a fresh
        /// window starts at 3 columns through the PropertyMetadata default.
        /// </summary>
        public static readonly DependencyProperty DashboardCardColumnsProperty =
            DependencyProperty.Register(nameof(DashboardCardColumns), typeof(int), typeof(MainWindow),
                new PropertyMetadata(3));

        // Which count keys each Elements block sums — branches groups the
        // branch + label + note counts.
        private static readonly Dictionary<string, string[]> ElementsCategorySections = new()
        {
            ["connectors"] = new[] { "connectors" },
            ["wires"] = new[] { "wires" },
            ["functions"] = new[] { "functions" },
            ["splices"] = new[] { "splices" },
            ["branches"] = new[] { "branches", "labels", "notes" },
            ["coverings"] = new[] { "coverings" }
        };

        #region ExtendedProperties

        /// <summary>
        /// Both wrappers go through QueueInspectorCards; passing true marks a refresh and false,
        /// below, a plain update.
        /// </summary>
        private void QueueInspectorCardsRefresh() => QueueInspectorCards(true);

        private void QueueInspectorCardsUpdate() => QueueInspectorCards(false);

        #endregion

        #region Utility and Event Handlers


        /// <summary>
        /// Null becomes empty, then whitespace and every leading '#' are removed and letters are
        /// upper-cased, so " #ff00aa " and "FF00AA" give the same key.
        /// </summary>
        internal static string NormalizeHex(string hex) => (hex ?? "").Trim().TrimStart('#').ToUpperInvariant();

        /// <summary>
        /// Both sides are normalized before comparing, so "#ff0000" matches a stock entry "FF0000";
        /// an empty stock list gives false.
        /// </summary>
        private static bool IsStockColor(string hex, IEnumerable<string> stock) => stock.Any(h => NormalizeHex(h) == NormalizeHex(hex));

        /// <summary>
        /// Deferred to ApplicationIdle so it runs after loading settles; the quick start is shown
        /// only if the window is still visible with the dashboard home panel open, and
        /// OpenUserManual is passed on as its callback.
        /// </summary>
        private void ShowQuickStartOnLoaded(object a, RoutedEventArgs b) => Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    if (IsVisible && DashboardHomePanel.Visibility == Visibility.Visible)
                        QuickStartWindow.ShowAtStartupIfNeeded(this, OpenUserManual);
                }));

        #endregion

        #region Event Handlers

        /// <summary>
        /// Stopping the timer first makes each scheduled search run once per start of the timer.
        /// </summary>
        private void ConnectorSearchTimer_Tick(object s, EventArgs e) { _connectorSearchTimer.Stop(); ExecuteConnectorSearch(); }

        private void SelectAllKeyDown(object s, KeyEventArgs e)
        {
            // Ctrl+A → Select All (when canvas is visible).
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control && Keyboard.FocusedElement is not TextBoxBase
                && !_isDashboardView && !_isLibraryView)
            {
                // Reuses the Select All click handler with a synthetic event, so the shortcut and
                // the command behave the same.
                SelectAll_Click(this, new RoutedEventArgs());
                // Marks the key as handled so Ctrl+A is not routed on to other handlers once the
                // canvas selection has run.
                e.Handled = true;
            }
        }

        private void DetachCanvasKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                // The menu check state is flipped before its click handler is called with the menu
                // item as sender, so F11 acts exactly like clicking the menu.
                MenuDetachCanvas.IsChecked = !MenuDetachCanvas.IsChecked;
                DetachCanvas_Click(MenuDetachCanvas, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void MainWindow_Closing(object s, CancelEventArgs e)
        {
            // The layout is captured and saved first, while the floating windows are still open;
            // each window is then closed, and the null-conditional calls skip windows that were
            // never created.
            CaptureWorkspaceLayout();
            WorkspaceLayoutService.Save(_workspaceLayout);
            _canvasWindow?.CloseProgrammatically();
            _floatSchematicWindow?.CloseProgrammatically();
            _floatFormboardWindow?.CloseProgrammatically();
            _floatWorkstationWindow?.CloseProgrammatically();
        }

        private void MainWindow_Closed(object a, EventArgs b)
        {
            // Only a close that asked for sign-out goes on to sign out, schedule a restart and
            // shut the application down.
            if (!_signOutOnClose) return;
            LicenseService.Instance.SignOut();
            App.RestartAfterExit();
            Application.Current.Shutdown();
        }


        #endregion

        #region Canvas Bindings

        private void DetachCanvasReleaseDisplay(object a, EventArgs b)
        {
            // Unsubscribes the release-display change handler so it is no longer called.
            CanvasReleaseDisplay.Changed -= OnCanvasReleaseDisplayChanged;
        }

        private bool SheetListFilter(object obj)
        {
            // Used as a view filter: items that are not FormboardSheet are hidden, the formboard
            // view shows only Formboard sheets, and every other view shows only Schematic sheets.
            if (obj is not FormboardSheet sheet) return false;
            return _isFormboardView
                ? sheet.SheetType == SheetType.Formboard
                : sheet.SheetType == SheetType.Schematic;
        }

        private bool SheetTabFilter(object obj)
        {
            // Same rule as SheetListFilter, except that sheets whose Id is in _closedTabSheetIds
            // are also dropped, so a closed tab stays visible in the sheet list.
            if (obj is not FormboardSheet sheet || _closedTabSheetIds.Contains(sheet.Id))
                return false;
            return _isFormboardView
                ? sheet.SheetType == SheetType.Formboard
                : sheet.SheetType == SheetType.Schematic;
        }

        #endregion

        #region Theme and Maximize

        private void OnThemeChanged(object s, AppTheme theme)
        {
            UpdateThemeToggleIcon();
            // The formboard canvas is redrawn only while the formboard view is showing.
            if (_isFormboardView)
                FormboardCanvas.RefreshCanvas();
        }

        /// <summary>
        /// Chooses one of two header glyphs depending on whether the window is maximized.
        /// </summary>
        private void OnWindowStateChanged(object a, EventArgs b)
            => HeaderMaximizeGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        #endregion

        #region View Navigation

        private void OnProjectOpened()
        {
            _multiWireReview?.Close();
            // Closed-tab ids belong to the previous project, so they are cleared before the sheet
            // lists are rebuilt.
            _closedTabSheetIds.Clear();
            RefreshSheetLists();
            NavigateToProjectView();
            // The multi-wire pin review waits until the UI is idle and runs only if the active
            // sheet carries formboard data.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
            {
                var sheet = GetActiveSheet();
                if (sheet?.FormboardData != null)
                    ReviewMultiWirePins(sheet, false, true);
            }));
        }

        private void OnProjectClosed()
        {
            // Mirrors project opening: the review window and closed-tab state are reset before the
            // lists refresh and the dashboard returns.
            _multiWireReview?.Close();
            _closedTabSheetIds.Clear();
            RefreshSheetLists();
            SwitchToDashboard();
        }

        #endregion

        #region Tool and Viewport

        private void OnToolSelected(object s, string tool)
        {
            // Assigns the tool only when it differs from the current one, so selecting the same
            // tool again does not set the property.
            if (_viewModel.CurrentTool != tool)
            {
                _viewModel.CurrentTool = tool;
            }
        }

        private void OnFormboardImageLibraryRequested(object a, EventArgs b) => ShowImageLibrary();

        private void OnSchematicImageLibraryRequested(object a, EventArgs b) => ShowImageLibrary();

        /// <summary>
        /// Opens the library in replace mode; the chosen entry is applied to this particular image
        /// on the formboard canvas.
        /// </summary>
        private void ReplaceFormboardImage(FormboardImage image) => ShowImageLibraryToReplace((entry) => FormboardCanvas.ChangeImage(image, entry));

        private void ReplaceSchematicImage(SchematicImage image) => ShowImageLibraryToReplace((entry) => SchematicCanvas.ChangeImage(image, entry));

        #endregion

        #region ViewModel Property Changed

        private void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            // The tool and the zoom are handled by the constructor's own PropertyChanged handler.
            if (e.PropertyName == nameof(MainViewModel.SchematicViewModel))
            {
                ConnectSchematicCanvas();
                UpdatePropertiesPanel();
            }
            if (e.PropertyName == nameof(MainViewModel.FormboardViewModel))
            {
                ConnectFormboardCanvas();
                UpdatePropertiesPanel();
                AttachWireWorkstation();
            }
            if (e.PropertyName == nameof(MainViewModel.CurrentProject))
            {
                RefreshPinoutNav();
            }
            if (e.PropertyName == nameof(MainViewModel.ActiveSheet))
            {
                UpdateViewMode();
                UpdateReleaseLock();
            }
            // A null property name fails the prefix check and is skipped; any name starting with
            // "ElementsSelected" is passed on whole to select the matching panel item.
            if (e.PropertyName?.StartsWith("ElementsSelected", StringComparison.Ordinal) == true)
                SelectElementsPanelItem(e.PropertyName);
        }

        #endregion

        #region Observable Collection Change Handlers

        private void RecentFiles_CollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => PopulateWelcomeRecentFiles();

        private void RecentProjects_CollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Recent projects feed both the sidebar and the welcome list, so both are rebuilt.
            RefreshDashboardSidebar();
            PopulateWelcomeRecentFiles();
        }

        private void DashboardSidebar_CollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshDashboardSidebar();
        }

        #endregion

        #region Dashboard and Window Loading

        private void OpenStartupFile()
        {
            // Open the file passed on the command line.
            _viewModel.OpenRecentFileCommand.Execute(App.StartupFilePath);
            // Sheet lists and view mode are refreshed after the open command so the tabs match the
            // loaded project.
            RefreshSheetLists();
            UpdateViewMode();
        }

        /// <summary>
        /// An async void handler cannot surface exceptions to a caller, so the catch logs any
        /// failure as a warning instead of letting it escape.
        /// </summary>
        private async void CheckForUpdatesOnLoaded(object s, RoutedEventArgs e)
        {
            try
            {
                // Waits 8 seconds after loading before checking for updates.
                await Task.Delay(TimeSpan.FromSeconds(8));
                await RunStartupUpdateCheckAsync();
            }
            catch (Exception ex)
            {
                LogService.Warn("Update", $"Startup check failed: {ex.Message}");
            }
        }

        #endregion

        #region Section Helpers and Styling

        private void UpdateElementsSectionHeader(string key, TextBlock chevron, TextBlock countLabel, Panel list, bool searching)
        {
            // A key with no recorded count is treated as 0.
            int count = _elementsSectionCounts.TryGetValue(key, out int c) ? c : 0;
            // While searching, a section opens only if it has matches; otherwise it follows its
            // saved expanded state, which must hold the key. For example, a search with count 0
            // collapses even an expanded section.
            bool show = ElementsSectionShown(key) && (searching ? count > 0 : _elementsSectionExpanded[key]);
            chevron.Text = show ? "\uE70D" : "\uE76C";
            countLabel.Text = count.ToString();
            bool wasClosed = list.Visibility != Visibility.Visible;
            list.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // The open animation plays only when the list goes from hidden to shown, not on every
            // refresh.
            if (show && wasClosed) AnimateSectionOpen(list);
        }

        #endregion

        #region Element Detail Helpers

        internal static string FormatWireEnd(FormboardWire w, bool start)
        {
            // A splice designator takes precedence over a node designator at the chosen end.
            string desig = start ? w.StartSplice?.Designator ?? w.StartNode?.Designator : w.EndSplice?.Designator ?? w.EndNode?.Designator;
            // An end with no designator is shown as "?".
            if (string.IsNullOrEmpty(desig)) return "?";
            string pin = start ? w.StartPin?.Number ?? w.StartSplicePin : w.EndPin?.Number ?? w.EndSplicePin;
            // The pin number is preferred over the splice pin; designator "X1" with pin "3" gives
            // "X1.3", and with no pin just "X1".
            return string.IsNullOrEmpty(pin) ? desig : $"{desig}.{pin}";
        }

        #endregion

        #region Library Placement Handlers

        private void TemplateCard_MouseLeftButtonUp(object s, MouseButtonEventArgs a)
        {
            // Only a Guid in the Tag starts placement; any other sender or tag is ignored.
            if ((s as FrameworkElement)?.Tag is Guid templateId)
                EnterTemplatePlacementMode(templateId);
        }

        #endregion

        #region Private Helper Records

        /// <summary>
        /// A "Regular" request keeps an existing "Bold" or "SemiBold", so existing "Bold" with
        /// "Regular" stays "Bold"; any other requested weight replaces the existing one.
        /// </summary>
        private static string ResolveFontWeight(string existing, string weight)
            => weight == "Regular" && (existing == "Bold" || existing == "SemiBold") ? existing : weight;

        /// <summary>
        /// Canonical identity key for a set of multi-wire pins — which canvas
        /// object each pin belongs to, and the exact wire set attached there.
        /// </summary>
        internal static string MultiWirePinSetKey(IEnumerable<MultiWirePin> pins) =>
            string.Join("|", pins.Select(p =>
                $"{p.Node.Id}:{p.PinNumber}:{string.Join(",", p.Wires.Select(w => w.Id))}"));

        /// <summary>
        /// Binding item for one pinout navigation entry; Opacity starts fully opaque and the text
        /// properties start empty.
        /// </summary>
        private sealed class PinoutNavItem
        {
            public double Opacity { get; set; } = 1.0;
            public Visibility LabelVisibility { get; set; }
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public string ToolTip { get; set; } = "";
        }

        private class RecentProjectCard
        {
            public string RevisionLabel { get; set; }
            public string ModifiedTip { get; set; }
            public bool IsPinned { get; set; }
            /// <summary>
            /// The glyph and menu text are computed from IsPinned, so they always agree with the
            /// pinned state.
            /// </summary>
            public string PinGlyph => IsPinned ? "\uE77A" : "\uE718";
            public string PinMenuText => IsPinned ? "Unpin" : "Pin to top";
            public ImageSource Thumbnail { get; set; }
            public string Name { get; set; } = "";
            public string Folder { get; set; } = "";
            public string Location { get; set; } = "";
            public string Path { get; set; } = "";
            public string CountsLine { get; set; } = "";
            public string ModifiedLabel { get; set; } = "";
            public string NoPreviewText { get; set; } = "";
        }

        /// <summary>
        /// Positional record capturing a wire's schematic properties by wire id, with value
        /// equality over all fields.
        /// </summary>
        private record WireSchSnapshot(string WireId, string Color, string StripeColor, string Gauge, string Function, string Notes, bool IsSpline, Guid? WireTypeId);

        private partial record WireFbSnapshot(string WireId, string Color, string StripeColor, string Gauge, string WireFunction, bool IsSpline, Guid? WireTypeId);

        #endregion
    }
}
