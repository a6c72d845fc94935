/*
 * Code-behind for the main editor window of a connector pinout tool. It switches between a start
 * screen and a project editor, binds the current project's connectors, pins and documents to lists
 * and a pin grid, and routes menu, toolbar and keyboard commands to ProjectService,
 * LicenseService, FirebaseService and the import and export services. The project lives in
 * ProjectService.Instance.CurrentProject and is read afresh on every action; UpdateUI and
 * UpdatePinGrid rebuild the bindings after any change that replaces it. Most edit handlers call
 * SaveUndoState just before they mutate data, while _isUpdating and _suppressUndoSave keep
 * programmatic control writes and undo/redo replays from recording snapshots. Commands that
 * replace or close the project first pass through ConfirmReplaceProject, and the pin grid gets
 * spreadsheet-style keyboard editing with filtered ComboBox lists and a shared autocomplete popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;
using ThemeService = ECUPinoutManager.Services.ThemeService;

namespace ECUPinoutManager.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True while the window itself writes project values into controls, as in UpdateUI and
        /// UpdateConnectorInfo. ConnectorInfo_Changed, ConnectorDone_Changed, the connector-info
        /// autocomplete and SaveUndoState all return early while it is set, so those programmatic
        /// writes are not mistaken for user edits and do not record undo snapshots.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// One undo history for the whole window. It is cleared whenever another project is loaded,
        /// created, opened from the cloud or closed, so a snapshot taken from one project is never
        /// restored into a different one.
        /// </summary>
        private readonly UndoRedoManager _undoManager = new UndoRedoManager();
        /// <summary>
        /// Raised only for the span of Undo_Click and Redo_Click, so that replacing the current
        /// project and rebuilding the UI from a restored snapshot cannot record a new snapshot of
        /// its own.
        /// </summary>
        private bool _suppressUndoSave = false;

        /// <summary>
        /// Wires the window to the singleton services before anything is shown: event handlers are
        /// attached first so later state changes refresh the UI, then the saved theme, cloud status
        /// and column captions are applied, and UpdateUI runs last to pick the start screen or the
        /// editor from whatever project is already current.
        /// </summary>
        public MainWindow()
        {
            // Must run first: every statement below touches named controls declared in the XAML,
            // and those fields are null until InitializeComponent has built the tree.
            InitializeComponent();

            // Subscribe to project changes
            LoadRecentProjects();
            // Every replacement or load of the current project re-runs UpdateUI through this
            // subscription; load paths such as OpenProjectFile call LoadProject and rely on this
            // event rather than calling UpdateUI themselves.
            ProjectService.Instance.ProjectChanged += (s, e) => UpdateUI();
            // Rebinds the start screen list after ProjectService changes its recent list, for
            // example after RemoveFromRecentProjects or ClearRecentProjects are called from the
            // context menu handlers below.
            ProjectService.Instance.RecentProjectsChanged += (s, e) => LoadRecentProjects();
            // Sign-in and sign-out change the cloud indicator; UpdateCloudStatus marshals onto the
            // dispatcher itself, so this event may be raised from any thread.
            FirebaseService.Instance.AuthStateChanged += (s, e) => UpdateCloudStatus();
            // Status text pushed by the sync service replaces the label directly.
            // Dispatcher.Invoke makes the write happen on the UI thread; the next
            // UpdateCloudStatus call overwrites it again with one of its three fixed labels.
            FirebaseService.Instance.SyncStatusChanged += (s, status) => Dispatcher.Invoke(() => CloudText.Text = status);
            // Only the toggle glyph, its tooltip and the menu caption are refreshed here.
            ThemeService.Instance.ThemeChanged += (s, theme) => UpdateThemeIcon();

            // Handle window resize to show/hide header brand
            this.SizeChanged += (s, e) => UpdateHeaderBrand();

            // Subscribe to undo/redo state changes
            _undoManager.StateChanged += (s, e) => UpdateUndoRedoButtons();

            // A close, from the title bar button or from Close() anywhere, is cancelled when
            // ConfirmReplaceProject returns false, meaning the user chose Cancel or the save
            // failed. When an owner has already run ApproveOwnerClose successfully, the flag skips
            // the prompt so the user is not asked twice.
            Closing += (s, e) => { if (!_ownerCloseApproved && !ConfirmReplaceProject()) e.Cancel = true; };
            // SourceInitialized is the first point at which the window has a native handle, which
            // both the WM_GETMINMAXINFO hook and LicenseService.InitializeAsync need.
            SourceInitialized += MainWindow_SourceInitialized;

            // Load and apply saved theme
            ThemeService.Instance.LoadSavedTheme();
            // The theme is applied before the first UpdateThemeIcon so the glyph and tooltip match
            // the theme that was loaded from settings.
            ThemeService.Instance.ApplyToWindow(this);
            UpdateThemeIcon();

            // Update cloud status on load
            UpdateCloudStatus();

            // Enable keyboard shortcuts
            PreviewKeyDown += MainWindow_PreviewKeyDown;

            // Restore Firebase session on load
            Loaded += async (s, e) =>
            {
                // Session restore is awaited only after the window has loaded, so the window
                // appears without waiting for the network; any sign-in it produces reaches the
                // cloud button through the AuthStateChanged subscription above.
                await FirebaseService.Instance.TryRestoreSessionAsync();
            };

            // Update column headers from settings
            UpdateColumnHeaders();

            // Start in start screen mode
            UpdateUI();
        }

        #region Column Headers

        /// <summary>
        /// Copies the user's header captions from settings onto the five grid columns. Only null
        /// falls back to the built-in caption, so an empty string in settings gives an empty
        /// header. Column logic elsewhere goes through ColumnKey, which compares column objects, so
        /// renamed captions never change which behaviour a column gets.
        /// </summary>
        private void UpdateColumnHeaders()
        {
            var settings = SettingsService.Instance.Settings;
            this.PinNumberColumn.Header = settings.HeaderPinNumber ?? "PIN #";
            this.WireColorColumn.Header = settings.HeaderWireColor ?? "WIRE COLOR";
            this.FunctionColumn.Header = settings.HeaderFunction ?? "FUNCTION";
            // The signal-type column is captioned from HeaderSystem; ColumnKey reports it as
            // "SYSTEM", and the pin's SignalType property holds its value.
            this.SignalTypeColumn.Header = settings.HeaderSystem ?? "SYSTEM";
            this.NotesColumn.Header = settings.HeaderNotes ?? "NOTES";
        }

        /// <summary>
        /// The default header of a pin table column, found by the column itself, so it holds
        /// whatever the user renamed the header to. Other columns give "".
        /// </summary>
        private string ColumnKey(DataGridColumn? column) =>
            column == WireColorColumn ? "WIRE COLOR" : column == FunctionColumn ? "FUNCTION"
            : column == SignalTypeColumn ? "SYSTEM" : column == NotesColumn ? "NOTES" : "";

        #endregion

        #region Keyboard Shortcuts

        /// <summary>
        /// Window-wide shortcuts handled in the tunnelling preview phase, before the focused
        /// control sees the key. Modifiers must equal Control exactly, so Ctrl+Shift+Z and similar
        /// combinations fall through. Undo and redo mark the key handled only when there is
        /// something to undo or redo, letting a focused text box handle Ctrl+Z itself otherwise; N,
        /// O and S are always consumed, even if the command then stops at a licence or confirmation
        /// prompt.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Z = Undo
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (_undoManager.CanUndo)
                {
                    // The click handlers ignore their RoutedEventArgs, so passing null is enough
                    // to reuse them from the keyboard.
                    Undo_Click(this, null);
                    e.Handled = true;
                }
            }
            // Ctrl+Y = Redo
            else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (_undoManager.CanRedo)
                {
                    Redo_Click(this, null);
                    e.Handled = true;
                }
            }
            // Ctrl+N = New
            else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // New goes through the same licence check and unsaved-changes prompt as the menu
                // command.
                NewProject_Click(this, null);
                e.Handled = true;
            }
            // Ctrl+O = Open
            else if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
            {
                OpenProject_Click(this, null);
                e.Handled = true;
            }
            // Ctrl+S = Save
            else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SaveProject_Click(this, null);
                e.Handled = true;
            }
        }

        #endregion

        #region Undo/Redo

        /// <summary>
        /// Mirrors CanUndo and CanRedo onto the menu items. Dispatcher.Invoke lets UndoRedoManager
        /// raise StateChanged from any thread.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            Dispatcher.Invoke(() =>
            {
                UndoMenuItem.IsEnabled = _undoManager.CanUndo;
                RedoMenuItem.IsEnabled = _undoManager.CanRedo;
            });
        }

        /// <summary>
        /// Records a snapshot of the current project; callers run it immediately before they change
        /// data, so one Undo returns to the state before that change. It does nothing while
        /// controls are being filled from the model (_isUpdating), while a snapshot is being
        /// restored (_suppressUndoSave), or when no project is open.
        /// </summary>
        private void SaveUndoState()
        {
            if (_suppressUndoSave || _isUpdating) return;

            var project = ProjectService.Instance.CurrentProject;
            if (project != null)
            {
                _undoManager.SaveState(project);
            }
        }

        /// <summary>
        /// Hands the live project to UndoRedoManager.Undo and installs the returned snapshot as the
        /// current project. Both UpdateUI and UpdatePinGrid run because the connector and pin
        /// objects on screen are replaced by the snapshot's objects. The suppression flag spans the
        /// whole replacement so the refresh cannot push a snapshot.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            // Same guard as the keyboard path, so the menu item does nothing when it is clicked
            // with no history.
            if (project == null || !_undoManager.CanUndo) return;

            _suppressUndoSave = true;
            var previousState = _undoManager.Undo(project);
            if (previousState != null)
            {
                // SetCurrentProject also raises ProjectChanged, which already calls UpdateUI; the
                // explicit calls below make sure the pin grid is rebound to the restored connector
                // too.
                ProjectService.Instance.SetCurrentProject(previousState);
                UpdateUI();
                UpdatePinGrid();
            }
            _suppressUndoSave = false;
        }

        /// <summary>
        /// Mirror of Undo_Click in the other direction: the manager returns the next snapshot,
        /// which replaces the current project while snapshot recording is suppressed.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null || !_undoManager.CanRedo) return;

            _suppressUndoSave = true;
            var nextState = _undoManager.Redo(project);
            if (nextState != null)
            {
                ProjectService.Instance.SetCurrentProject(nextState);
                UpdateUI();
                UpdatePinGrid();
            }
            _suppressUndoSave = false;
        }

        #endregion

        #region Project Information

        /// <summary>
        /// The dialog receives the project object itself; on OK this method only stamps
        /// ModifiedDate and refreshes the window, and nothing happens when no project is open or
        /// the dialog is cancelled.
        /// </summary>
        private void ProjectInfo_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null) return;

            var dialog = new ProjectInfoDialog(project);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                project.ModifiedDate = DateTime.Now;
                UpdateUI();
            }
        }

        #endregion

        #region Window Chrome (Maximize Fix)

        /// <summary>
        /// Installs WindowProc on the window's native handle, then initialises licensing with the
        /// same handle. The LicenseChanged subscription is added only after InitializeAsync
        /// completes, and its handler marshals UpdateUI onto the dispatcher, so later licence
        /// changes refresh the start screen and editor visibility.
        /// </summary>
        private async void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // HwndSource can be null when no source exists for the handle; the null-conditional
            // call then skips the hook and maximizing keeps the default behaviour.
            source?.AddHook(WindowProc);

            var hwnd = new WindowInteropHelper(this).Handle;
            await LicenseService.Instance.InitializeAsync(hwnd);
            LicenseService.Instance.LicenseChanged += (s, args) => Dispatcher.Invoke(UpdateUI);
        }

        /// <summary>
        /// Win32 call that returns the monitor a window lies on; with MONITOR_DEFAULTTONEAREST it
        /// returns the nearest monitor when the window is off every screen.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// Fills a MONITORINFO for a monitor handle; the caller must set cbSize first so the native
        /// side knows which structure version it received.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Win32 flag value that makes MonitorFromWindow fall back to the nearest monitor instead
        /// of returning a zero handle.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// Managed copy of the native MINMAXINFO structure. Sequential layout and this exact field
        /// order must match the native definition, because WindowProc copies the structure in from
        /// lParam and back out again; only ptMaxSize and ptMaxPosition are changed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// Managed copy of the native MONITORINFO. rcMonitor is the whole monitor and rcWork is the
        /// part not covered by the taskbar or docked bars, both in virtual-screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Native POINT with two 32-bit integers, used for the size and position members of
        /// MINMAXINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X, Y;
        }

        /// <summary>
        /// Native RECT given as edges rather than width and height; widths are computed as Right
        /// minus Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Window hook that answers WM_GETMINMAXINFO, which Windows sends before sizing or
        /// maximizing, so a maximized window fills the work area of its monitor instead of covering
        /// the taskbar. Example: a 1920x1080 monitor with a 40-pixel taskbar at the bottom has
        /// rcMonitor 0,0,1920,1080 and rcWork 0,0,1920,1040, giving a maximized position of 0,0 and
        /// size 1920x1040. Other messages pass through unhandled.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0024) // WM_GETMINMAXINFO
            {
                // Copies the native structure into a managed value; edits to mmi reach Windows
                // only when StructureToPtr writes it back below.
                MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                // When no monitor handle is returned the structure is written back unchanged,
                // keeping the default maximize bounds.
                if (monitor != IntPtr.Zero)
                {
                    MONITORINFO monitorInfo = new MONITORINFO();
                    // cbSize must equal the managed structure size before the call, or
                    // GetMonitorInfo does not fill the rectangles.
                    monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                    GetMonitorInfo(monitor, ref monitorInfo);

                    RECT rcWorkArea = monitorInfo.rcWork;
                    RECT rcMonitorArea = monitorInfo.rcMonitor;

                    // The maximized position is the work area's offset from the monitor's own
                    // origin, not a desktop coordinate. Example: a taskbar docked on the left 60
                    // pixels wide gives rcWork.Left 60 and rcMonitor.Left 0, so X is 60; a
                    // secondary monitor at -1920 with no taskbar gives -1920 minus -1920, so X is
                    // 0.
                    mmi.ptMaxPosition.X = Math.Abs(rcWorkArea.Left - rcMonitorArea.Left);
                    mmi.ptMaxPosition.Y = Math.Abs(rcWorkArea.Top - rcMonitorArea.Top);
                    // Maximized size is the width and height of the work area, e.g. 1920 by 1040
                    // for the bottom-taskbar example above.
                    mmi.ptMaxSize.X = Math.Abs(rcWorkArea.Right - rcWorkArea.Left);
                    mmi.ptMaxSize.Y = Math.Abs(rcWorkArea.Bottom - rcWorkArea.Top);
                }

                // Writing the modified structure back into lParam is how the new bounds reach
                // Windows.
                Marshal.StructureToPtr(mmi, lParam, true);
                // Marks the message as processed so WPF does not run its own handling after this
                // hook; zero is returned for it below.
                handled = true;
            }

            return IntPtr.Zero;
        }

        #endregion

        #region Cloud Status

        /// <summary>
        /// Shows one of three cloud states, checked in order: signed in, configured with an API key
        /// but not signed in, and not configured. Colours come from theme brushes looked up by
        /// resource key. The whole update runs through Dispatcher.Invoke because AuthStateChanged
        /// may fire off the UI thread.
        /// </summary>
        private void UpdateCloudStatus()
        {
            Dispatcher.Invoke(() =>
            {
                if (FirebaseService.Instance.IsLoggedIn)
                {
                    // Logged in - green
                    CloudIcon.Foreground = FindResource("SuccessBrush") as System.Windows.Media.Brush;
                    // A fixed label replaces any status text previously pushed through
                    // SyncStatusChanged.
                    CloudText.Text = "Synced";
                    // The e-mail is read through a null-conditional chain; if any link is null the
                    // tooltip reads "Logged in as " with nothing after it.
                    CloudButton.ToolTip = $"Logged in as {FirebaseService.Instance.CurrentUser?.User?.Info?.Email}\nClick to manage cloud sync";
                }
                else if (!string.IsNullOrEmpty(FirebaseService.Instance.Config?.ApiKey))
                {
                    // Configured but not logged in - accent color
                    CloudIcon.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
                    // Only ApiKey decides this state; CloudSync_Click additionally requires
                    // ProjectId before it offers sign-in.
                    CloudText.Text = "Sign In";
                    CloudButton.ToolTip = "Click to sign in to cloud";
                }
                else
                {
                    // Not configured - gray
                    CloudIcon.Foreground = FindResource("TextSecondaryBrush") as System.Windows.Media.Brush;
                    CloudText.Text = "Cloud";
                    CloudButton.ToolTip = "Configure Firebase in Settings to enable cloud sync";
                }
            });
        }

        #endregion

        #region Recent Projects

        /// <summary>
        /// Rebinds the start screen list to a fresh list from ProjectService on each call. The
        /// constructor calls it before subscribing to RecentProjectsChanged, so the list is filled
        /// immediately.
        /// </summary>
        private void LoadRecentProjects()
        {
            var recentProjects = ProjectService.Instance.GetRecentProjects();
            RecentProjectsList.ItemsSource = recentProjects;
        }
        #endregion

        #region UI Updates

        /// <summary>
        /// Chooses between the start screen and the editor from whether a project is open. For an
        /// open project it rebinds the connector list, keeps the current selection when there is
        /// one, and refreshes the wire diagram list; selection changes made here drive the pin grid
        /// through ConnectorList_SelectionChanged.
        /// </summary>
        private void UpdateUI()
        {
            var project = ProjectService.Instance.CurrentProject;
            // The search bar is shown only while a project is open, so it is updated on every pass
            // whichever branch runs.
            UpdateSearchBarVisibility();

            if (project == null)
            {
                StartScreen.Visibility = Visibility.Visible;
                ProjectEditor.Visibility = Visibility.Collapsed;
                // The project information command is hidden on the start screen, since
                // ProjectInfo_Click needs a current project.
                ProjectInfoMenuItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                StartScreen.Visibility = Visibility.Collapsed;
                ProjectEditor.Visibility = Visibility.Visible;
                ProjectInfoMenuItem.Visibility = Visibility.Visible;

                // Raised while the connector list is rebound, so change handlers triggered by the
                // rebinding do not count it as an edit.
                _isUpdating = true;
                ConnectorList.ItemsSource = project.Connectors;
                // The first connector is auto-selected only when nothing is selected, so a refresh
                // after an edit keeps the user on the connector they were working on; the
                // selection change then fills the pin grid.
                if (project.Connectors.Any() && ConnectorList.SelectedItem == null)
                {
                    ConnectorList.SelectedIndex = 0;
                }
                UpdateWireDiagramsList();
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Refreshes everything tied to the selected connector: pin rows, the view image, the
        /// detail boxes, the linked document list and the header text. With no selection each of
        /// them is cleared.
        /// </summary>
        private void UpdatePinGrid()
        {
            var connector = ConnectorList.SelectedItem as Connector;
            PinGrid.ItemsSource = connector?.Pins;
            UpdateConnectorImage();
            UpdateConnectorInfo();
            UpdateDocumentsList();

            if (connector != null)
            {
                // Header example: Name "C1" and Description "Main" give "Connector: C1 - Main"; an
                // empty or null description drops the suffix.
                SelectedConnectorHeader.Text = $"Connector: {connector.Name}";
                if (!string.IsNullOrEmpty(connector.Description))
                {
                    SelectedConnectorHeader.Text += $" - {connector.Description}";
                }
            }
            else
            {
                SelectedConnectorHeader.Text = "Select a connector";
            }
        }

        /// <summary>
        /// Copies the selected connector's detail fields into the text boxes and the done checkbox
        /// with _isUpdating raised, so their change handlers ignore these writes instead of taking
        /// an undo snapshot and writing the same values back. Null fields are shown as empty text.
        /// The flag is reset to false at the end whatever value it had before.
        /// </summary>
        private void UpdateConnectorInfo()
        {
            var connector = ConnectorList.SelectedItem as Connector;

            _isUpdating = true;

            if (connector != null)
            {
                ConnectorLocationBox.Text = connector.Location ?? "";
                ConnectorManufacturerBox.Text = connector.Manufacturer ?? "";
                ConnectorPartNumberBox.Text = connector.PartNumber ?? "";
                ConnectorSeriesBox.Text = connector.Series ?? "";
                ConnectorNotesBox.Text = connector.ConnectorNotes ?? "";
                // The checkbox is null-checked, unlike the text boxes, so this runs even if it has
                // not been created.
                if (ConnectorDoneCheckBox != null)
                    ConnectorDoneCheckBox.IsChecked = connector.IsDone;
            }
            else
            {
                ConnectorLocationBox.Text = "";
                ConnectorManufacturerBox.Text = "";
                ConnectorPartNumberBox.Text = "";
                ConnectorSeriesBox.Text = "";
                ConnectorNotesBox.Text = "";
                if (ConnectorDoneCheckBox != null)
                    ConnectorDoneCheckBox.IsChecked = false;
            }

            _isUpdating = false;
        }

        /// <summary>
        /// Documents are stored once in project.Documents and connectors hold only their Ids. This
        /// lists, in library order, the documents whose Id is in the selected connector's
        /// DocumentIds, and shows the placeholder text when none are linked or no connector is
        /// selected.
        /// </summary>
        private void UpdateDocumentsList()
        {
            var project = ProjectService.Instance.CurrentProject;
            var connector = ConnectorList.SelectedItem as Connector;

            if (project != null && connector != null)
            {
                // Get documents that this connector references
                var connectorDocuments = project.Documents
                    .Where(d => connector.DocumentIds.Contains(d.Id))
                    .ToList();

                DocumentsList.ItemsSource = connectorDocuments;
                NoDocumentsText.Visibility = connectorDocuments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                DocumentsList.ItemsSource = null;
                NoDocumentsText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads which of the three view tabs is checked; Front is also the fallback when none is
        /// checked.
        /// </summary>
        private ImageViewType GetSelectedViewType()
        {
            if (FrontViewTab.IsChecked == true) return ImageViewType.Front;
            if (SideViewTab.IsChecked == true) return ImageViewType.Side;
            if (IsometricViewTab.IsChecked == true) return ImageViewType.Isometric;
            return ImageViewType.Front;
        }

        /// <summary>
        /// Decodes the base64 image stored for the selected view into a frozen BitmapImage. A
        /// missing connector, an empty view or data that fails to decode all leave the image empty
        /// and show the placeholder text instead.
        /// </summary>
        private void UpdateConnectorImage()
        {
            if (NoImageText == null) return; // Not yet initialized

            var connector = ConnectorList.SelectedItem as Connector;
            var viewType = GetSelectedViewType();

            if (connector == null)
            {
                ConnectorImage.Source = null;
                NoImageText.Visibility = Visibility.Visible;
                return;
            }

            // Each connector keeps three separate base64 strings, one per view; the unmatched case
            // yields null and takes the no-image branch.
            string imageData = viewType switch
            {
                ImageViewType.Front => connector.FrontViewImage,
                ImageViewType.Side => connector.SideViewImage,
                ImageViewType.Isometric => connector.IsometricViewImage,
                _ => null
            };

            // The placeholder names the missing view, e.g. "No Side view", using the enum's name.
            if (string.IsNullOrEmpty(imageData))
            {
                ConnectorImage.Source = null;
                NoImageText.Visibility = Visibility.Visible;
                NoImageText.Text = $"No {viewType} view\n\nClick 'Set Image' below";
                return;
            }

            // The placeholder is hidden before decoding; the catch below shows it again if
            // decoding fails.
            NoImageText.Visibility = Visibility.Collapsed;

            try
            {
                var bytes = Convert.FromBase64String(imageData);
                var bitmap = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bitmap.BeginInit();
                    // OnLoad makes EndInit read the whole stream at once, so the bitmap no longer
                    // depends on the MemoryStream that the using block disposes.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze(); // Required: stream is disposed after this method returns
                }
                ConnectorImage.Source = bitmap;
            }
            catch
            {
                // Reached for base64 that does not parse or bytes that are not a decodable image.
                // The placeholder becomes visible again but keeps whatever text it last showed.
                ConnectorImage.Source = null;
                NoImageText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Switching between the Front, Side and Isometric tabs redraws the image for the newly
        /// chosen view.
        /// </summary>
        private void ViewType_Changed(object sender, RoutedEventArgs e)
        {
            UpdateConnectorImage();
        }

        /// <summary>
        /// Reads the chosen file's raw bytes and stores them base64-encoded in the property for the
        /// currently selected view, replacing any earlier image for that view. The bytes are not
        /// decoded here; a file that is not an image shows up later as the placeholder in
        /// UpdateConnectorImage.
        /// </summary>
        private void SetViewImage_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null)
            {
                ThemedMessageBox.Show("Please select a connector first.", "No Connector", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files (*.*)|*.*",
                Title = $"Select {GetSelectedViewType()} View Image"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The snapshot is taken before the property changes, so Undo restores the
                    // previous image for this view.
                    SaveUndoState();
                    var bytes = System.IO.File.ReadAllBytes(openFileDialog.FileName);
                    var base64 = Convert.ToBase64String(bytes);

                    // The view is read again after the dialog; the tabs cannot change while the
                    // modal dialog is open, so it matches the one named in the title.
                    switch (GetSelectedViewType())
                    {
                        case ImageViewType.Front:
                            connector.FrontViewImage = base64;
                            break;
                        case ImageViewType.Side:
                            connector.SideViewImage = base64;
                            break;
                        case ImageViewType.Isometric:
                            connector.IsometricViewImage = base64;
                            break;
                    }

                    var currentProject = ProjectService.Instance.CurrentProject;
                    if (currentProject != null)
                        currentProject.ModifiedDate = DateTime.Now;
                    // Redraws immediately from the new base64 string, which also checks that it
                    // decodes.
                    UpdateConnectorImage();
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error loading image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Clears the image of the selected view after a confirmation; an empty view gets an
        /// information box instead of the question.
        /// </summary>
        private void RemoveViewImage_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null) return;

            var viewType = GetSelectedViewType();
            var currentImage = viewType switch
            {
                ImageViewType.Front => connector.FrontViewImage,
                ImageViewType.Side => connector.SideViewImage,
                ImageViewType.Isometric => connector.IsometricViewImage,
                _ => null
            };

            if (string.IsNullOrEmpty(currentImage))
            {
                ThemedMessageBox.Show($"No {viewType} view image to remove.", "No Image", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (ThemedMessageBox.Show($"Remove the {viewType} view image?", "Remove Image",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Snapshot first, so Undo brings the removed image back.
                SaveUndoState();
                switch (viewType)
                {
                    case ImageViewType.Front:
                        connector.FrontViewImage = null;
                        break;
                    case ImageViewType.Side:
                        connector.SideViewImage = null;
                        break;
                    case ImageViewType.Isometric:
                        connector.IsometricViewImage = null;
                        break;
                }
                var currentProject = ProjectService.Instance.CurrentProject;
                if (currentProject != null)
                    currentProject.ModifiedDate = DateTime.Now;
                UpdateConnectorImage();
            }
        }

        #endregion

        #region Event Handlers

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // These window buttons act on WindowState directly; maximizing goes through the
            // WM_GETMINMAXINFO hook above.
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal; a minimized window also goes to maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close() still raises Closing, so the unsaved-changes prompt applies here too.
            Close();
        }

        /// <summary>
        /// Opens the settings dialog; only column captions are reapplied on OK, since default
        /// folders and the other settings are read from SettingsService at the moment they are
        /// used.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                // Update column headers after settings change
                UpdateColumnHeaders();
            }
        }

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // ThemeService raises ThemeChanged, which updates the icon through the constructor's
            // subscription.
            ThemeService.Instance.ToggleTheme();
        }

        /// <summary>
        /// Adapts the header brand to the window width: below 1180 the tagline is hidden, and below
        /// 1040 the margins collapse and any Image child is hidden. Example: at 1100 the tagline is
        /// hidden but the margin stays 16,0,6,0 and the image stays visible; at 900 all three are
        /// reduced.
        /// </summary>
        private void UpdateHeaderBrand()
        {
            // SizeChanged can run before the named header elements are available; the check skips
            // the update until they exist.
            if (HeaderBrand == null) return;

            double width = ActualWidth;

            // Hide tagline on smaller windows
            HeaderTagline.Visibility = width < 1180 ? Visibility.Collapsed : Visibility.Visible;

            // Adjust margins based on width
            if (width >= 1040)
                HeaderBrand.Margin = new Thickness(16, 0, 6, 0);
            else
                HeaderBrand.Margin = new Thickness(0);

            // Hide the image icon on very small windows
            foreach (UIElement child in HeaderBrand.Children)
            {
                // Only Image children are toggled; text blocks in the brand stay visible at every
                // width.
                if (child is Image)
                    child.Visibility = width >= 1040 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the toggle glyph from whether the host theme counts as dark, and a tooltip naming
        /// the theme the toggle switches to. Dark and Light form one pair and FieldManual and
        /// NightShift the other; any other value gets the generic "Switch theme".
        /// </summary>
        private void UpdateThemeIcon()
        {
            var hostTheme = ThemeService.Instance.HostTheme;
            var isDark = ThemeService.IsDark(hostTheme);

            // Sun glyph in dark themes, moon glyph otherwise (Segoe MDL2)
            ThemeIcon.Text = isDark ? "\uE706" : "\uE708";
            ThemeToggleButton.ToolTip = hostTheme switch
            {
                IxdeLor.Services.AppTheme.Dark => "Switch to Light",
                IxdeLor.Services.AppTheme.Light => "Switch to Dark",
                IxdeLor.Services.AppTheme.FieldManual => "Switch to Night Shift",
                IxdeLor.Services.AppTheme.NightShift => "Switch to Field Manual",
                _ => "Switch theme"
            };
            // The menu entry mirrors the tooltip text, so both always name the same target theme.
            ThemeMenuItem.Header = ThemeToggleButton.ToolTip as string;
        }

        #endregion

        #region Project Management

        /// <summary>
        /// Set by ApproveOwnerClose after the user has already confirmed through
        /// ConfirmReplaceProject; the Closing handler then lets the close through without asking
        /// again. CancelOwnerClose clears it so a later close prompts normally.
        /// </summary>
        private bool _ownerCloseApproved;

        /// <summary>
        /// Runs the unsaved-changes prompt once ahead of a close and remembers the result. Returns
        /// false when the user cancels or the save fails, and the flag then stays false.
        /// </summary>
        public bool ApproveOwnerClose()
        {
            _ownerCloseApproved = ConfirmReplaceProject();
            return _ownerCloseApproved;
        }

        /// <summary>
        /// Resets the approval when the close it was granted for does not go ahead, so the next
        /// attempt prompts again.
        /// </summary>
        public void CancelOwnerClose()
        {
            _ownerCloseApproved = false;
        }

        /// <summary>
        /// Returns true when it is fine to discard the current project: none is open, nothing is
        /// unsaved, the user answers No, or the user answers Yes and the save succeeds. Cancel
        /// returns false. The save runs without the success box; a project with no file path goes
        /// to Save As, and cancelling that dialog also returns false, so the calling command stops.
        /// </summary>
        public bool ConfirmReplaceProject()
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null || !ProjectService.Instance.HasUnsavedChanges)
                return true;

            // Title quoting example: a title of Swap gives Do you want to save changes to "Swap"?;
            // a blank or whitespace title gives "this pinout project".
            var pinout = string.IsNullOrWhiteSpace(project.Title)
                ? "this pinout project"
                : $"\"{project.Title}\"";
            var result = ThemedMessageBox.Show(
                $"Do you want to save changes to {pinout}?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
                return false;

            if (result == MessageBoxResult.No)
                return true;

            return SaveCurrentProject(false);
        }

        /// <summary>
        /// Public entry for loading a project from a path. It shares the unsaved-changes prompt and
        /// error handling with the menu command but, unlike OpenProject_Click, does not check the
        /// MultipleProjects licence feature.
        /// </summary>
        public void OpenProjectFile(string filePath)
        {
            if (!ConfirmReplaceProject())
                return;

            try
            {
                // The history is cleared before loading, so no snapshot of the outgoing project
                // can be restored into the new one.
                _undoManager.Clear();
                ProjectService.Instance.LoadProject(filePath);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error opening project: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates a project from the dialog's fields. The licence check applies only when a
        /// project is already open, so the first project can always be created. The order is
        /// licence, unsaved-changes prompt, dialog, then the history is cleared and the new project
        /// is filled in.
        /// </summary>
        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectService.Instance.CurrentProject != null &&
                !LicenseService.Instance.CanUseFeature(ProFeature.MultipleProjects))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.MultipleProjects);
                return;
            }

            if (!ConfirmReplaceProject())
                return;

            var dialog = new NewProjectDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                _undoManager.Clear();
                var project = ProjectService.Instance.NewProject();
                project.Title = dialog.ProjectTitle;
                project.Application = dialog.Application;
                project.CustomerName = dialog.CustomerName;
                project.OriginalEngine = dialog.OriginalEngine;
                project.OriginalTransmission = dialog.OriginalTransmission;
                project.ConversionEngine = dialog.ConversionEngine;
                project.ConversionTransmission = dialog.ConversionTransmission;
                project.Author = dialog.Author;
                project.Company = dialog.Company;
                project.CompanyPhone = dialog.CompanyPhone;
                // Marks the new project as changed, since nothing has been written to disk yet.
                ProjectService.Instance.MarkDirty();
                UpdateUI();
            }
        }

        /// <summary>
        /// Lets the user pick a .pm or .json project file and loads it. The same MultipleProjects
        /// check as NewProject_Click applies when a project is already open, and the history is
        /// cleared only once a file has been chosen.
        /// </summary>
        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectService.Instance.CurrentProject != null &&
                !LicenseService.Instance.CanUseFeature(ProFeature.MultipleProjects))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.MultipleProjects);
                return;
            }

            if (!ConfirmReplaceProject())
                return;

            var openFileDialog = new OpenFileDialog
            {
                Filter = "Pinout Manager Projects (*.pm)|*.pm|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                Title = "Open Project"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    _undoManager.Clear();
                    ProjectService.Instance.LoadProject(openFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error opening project: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The menu save shows a success box; the internal save from ConfirmReplaceProject passes
        /// false instead.
        /// </summary>
        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentProject(true);
        }

        private void SaveAsProject_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentProjectAs(true);
        }

        /// <summary>
        /// Saves to the project's existing path, falling back to Save As when the project has never
        /// been saved. Returns true only when a file was written, which ConfirmReplaceProject uses
        /// to decide whether the next action may proceed.
        /// </summary>
        private bool SaveCurrentProject(bool notify)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null)
            {
                ThemedMessageBox.Show("Please open or create a project first.", "No Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // A new project has no FilePath yet, so the first save always goes through the Save As
            // dialog.
            if (string.IsNullOrEmpty(project.FilePath))
            {
                return SaveCurrentProjectAs(notify);
            }

            try
            {
                ProjectService.Instance.SaveProject(project.FilePath);
                if (notify)
                {
                    ThemedMessageBox.Show("Project saved successfully.", "Saved",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error saving project: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Asks for a file name and saves there. The dialog starts in the project's own folder when
        /// it has a path, otherwise in the default project folder from settings if that folder
        /// exists, otherwise in My Documents. Returns false when no project is open, the dialog is
        /// cancelled or saving throws.
        /// </summary>
        private bool SaveCurrentProjectAs(bool notify)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null)
            {
                ThemedMessageBox.Show("Please open or create a project first.", "No Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var settings = SettingsService.Instance.Settings;
            var defaultFolder = !string.IsNullOrEmpty(settings.DefaultProjectFolder) && System.IO.Directory.Exists(settings.DefaultProjectFolder)
                ? settings.DefaultProjectFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The suggested name keeps the current file name, or is built from Application:
            // "Truck" gives "Truck Pinout.pm", and a null Application gives " Pinout.pm".
            var fileName = !string.IsNullOrEmpty(project.FilePath)
                ? System.IO.Path.GetFileName(project.FilePath)
                : $"{project.Application} Pinout.pm";

            // RestoreDirectory puts the process current directory back after the dialog closes, so
            // relative paths elsewhere are not affected by where the user browsed.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Pinout Manager Projects (*.pm)|*.pm",
                Title = "Save Project As",
                FileName = fileName,
                InitialDirectory = !string.IsNullOrEmpty(project.FilePath)
                    ? System.IO.Path.GetDirectoryName(project.FilePath)
                    : defaultFolder,
                RestoreDirectory = true
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    ProjectService.Instance.SaveProject(saveFileDialog.FileName);
                    UpdateUI();
                    if (notify)
                    {
                        ThemedMessageBox.Show("Project saved successfully.", "Saved",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error saving project: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            // A cancelled dialog returns false, which makes ConfirmReplaceProject stop the
            // operation that asked for the save.
            return false;
        }

        #endregion

        #region Recent Projects Context Menu

        /// <summary>
        /// The recent entry under the pointer at the last right-click, so the context-menu commands
        /// act on the row that was clicked even though right-clicking does not select it. It is
        /// null when the click was not on a row, and TargetRecent then falls back to the selected
        /// item.
        /// </summary>
        private RecentProject _contextRecent;

        /// <summary>
        /// Walks up the visual tree from the clicked element until it reaches the ListBoxItem
        /// container; that item's DataContext is the RecentProject shown in the row.
        /// </summary>
        private void RecentProjectsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _contextRecent = null;
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not ListBoxItem)
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            _contextRecent = (dep as ListBoxItem)?.DataContext as RecentProject;
        }

        /// <summary>
        /// Context-menu target: the right-clicked row first, otherwise the selected item; null when
        /// neither exists.
        /// </summary>
        private RecentProject TargetRecent() => _contextRecent ?? RecentProjectsList.SelectedItem as RecentProject;

        /// <summary>
        /// Handler for the remove button inside each row; the button inherits the row's
        /// RecentProject as its DataContext.
        /// </summary>
        private void RemoveRecentRow_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is RecentProject recent)
                ProjectService.Instance.RemoveFromRecentProjects(recent.FilePath);
        }

        /// <summary>
        /// A single click on a recent row opens that project. The selection is cleared afterwards,
        /// and also when the user cancels, so clicking the same row again raises SelectionChanged
        /// again. Clearing it re-enters this handler with no selected item, where the type test
        /// fails and nothing happens. On a load error the user may remove the entry from the list.
        /// </summary>
        private void RecentProjectsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RecentProjectsList.SelectedItem is RecentProject selected)
            {
                if (!ConfirmReplaceProject())
                {
                    RecentProjectsList.SelectedItem = null;
                    return;
                }

                try
                {
                    _undoManager.Clear();
                    ProjectService.Instance.LoadProject(selected.FilePath);
                }
                catch (Exception ex)
                {
                    if (ThemedMessageBox.Show($"Error opening project: {ex.Message}\n\nRemove from recent list?",
                        "Error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                        ProjectService.Instance.RemoveFromRecentProjects(selected.FilePath);
                }

                RecentProjectsList.SelectedItem = null;
            }
        }

        /// <summary>
        /// Context-menu Open: same licence check as OpenProject_Click, then the unsaved-changes
        /// prompt and load for the row chosen by TargetRecent.
        /// </summary>
        private void OpenRecentProject_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectService.Instance.CurrentProject != null &&
                !LicenseService.Instance.CanUseFeature(ProFeature.MultipleProjects))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.MultipleProjects);
                return;
            }

            var recent = TargetRecent();
            if (recent != null)
            {
                if (!ConfirmReplaceProject())
                    return;

                try
                {
                    _undoManager.Clear();
                    ProjectService.Instance.LoadProject(recent.FilePath);
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error opening project: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Shows the file in Explorer with it highlighted; /select needs the path quoted so paths
        /// with spaces arrive as a single argument.
        /// </summary>
        private void ShowInExplorer_Click(object sender, RoutedEventArgs e)
        {
            var recent = TargetRecent();
            if (recent != null)
            {
                if (System.IO.File.Exists(recent.FilePath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{recent.FilePath}\"");
                }
                else
                {
                    ThemedMessageBox.Show("File no longer exists at this location.", "File Not Found",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Removes only the list entry; the file on disk is untouched.
        /// </summary>
        private void RemoveFromRecentList_Click(object sender, RoutedEventArgs e)
        {
            var recent = TargetRecent();
            if (recent != null)
            {
                ProjectService.Instance.RemoveFromRecentProjects(recent.FilePath);
            }
        }

        /// <summary>
        /// Clears the whole recent list after confirmation; RecentProjectsChanged then empties the
        /// start screen.
        /// </summary>
        private void ClearRecentProjects_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show("Are you sure you want to clear all recent projects?", "Clear Recent Projects",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ProjectService.Instance.ClearRecentProjects();
            }
        }

        /// <summary>
        /// Permanently deletes the project file after a warning, then drops it from the recent
        /// list. The list entry is removed even when the file was already gone, because the
        /// existence check only skips the delete.
        /// </summary>
        private void DeleteProjectFile_Click(object sender, RoutedEventArgs e)
        {
            var recent = TargetRecent();
            if (recent != null)
            {
                var result = ThemedMessageBox.Show($"Are you sure you want to permanently delete this project file?\n\n{recent.FilePath}\n\nThis action cannot be undone.",
                    "Delete Project File", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (System.IO.File.Exists(recent.FilePath))
                        {
                            System.IO.File.Delete(recent.FilePath);
                        }
                        ProjectService.Instance.RemoveFromRecentProjects(recent.FilePath);
                        ThemedMessageBox.Show("Project file deleted.", "Deleted",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        ThemedMessageBox.Show($"Error deleting file: {ex.Message}", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the current project after the unsaved-changes prompt, clears the history and
        /// returns to the start screen.
        /// </summary>
        private void CloseProject_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectService.Instance.CurrentProject == null)
            {
                ThemedMessageBox.Show("No project is currently open.", "No Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!ConfirmReplaceProject())
                return;

            _undoManager.Clear();
            ProjectService.Instance.CloseProject();
            UpdateUI();
        }

        /// <summary>
        /// Asks its own Yes/No question first; Close() then still passes through the Closing
        /// handler, which runs ConfirmReplaceProject when there are unsaved changes.
        /// </summary>
        private void ExitApp_Click(object sender, RoutedEventArgs e)
        {
            var result = ThemedMessageBox.Show("Close Pinout Manager?\n\nMake sure you have saved any changes.",
                "Close Pinout Manager", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                Close();
        }

        #endregion

        #region Export

        /// <summary>
        /// Imports connectors from a workbook. The flow is: choose a file, parse it with
        /// ExcelImportService, stop if no connectors were found, show a summary and ask to
        /// continue, then either start a new project from the workbook's own details or snapshot
        /// the open one, merge connectors by name, refresh and select the first imported connector,
        /// and finally list any parser warnings.
        /// </summary>
        private void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All Files (*.*)|*.*",
                Title = "Import Pinouts from Excel",
                RestoreDirectory = true,
            };
            if (dialog.ShowDialog() != true)
                return;

            ExcelImportResult imported;
            try
            {
                // Any exception from reading or parsing is shown to the user and ends the import
                // before anything is changed.
                imported = ExcelImportService.Import(dialog.FileName);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Could not read the workbook:\n\n{ex.Message}",
                    "Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Zero connectors means no recognisable pin table; the message describes the layout
            // the parser looks for.
            if (imported.Connectors.Count == 0)
            {
                ThemedMessageBox.Show(
                    "No pin tables were found in this workbook.\n\n" +
                    "Each connector needs a header row with PIN # and WIRE COLOR / FUNCTION columns " +
                    "and the pins listed beneath it. Put the connector name in a 'CONNECTOR: name' " +
                    "row above the table or in a cell beside it.",
                    "Nothing to Import", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Import into the open project, or start one from the workbook's own
            // titles. Connectors that already exist by name are replaced so
            // running the import twice does not leave duplicates.
            var project = ProjectService.Instance.CurrentProject;
            // Names are compared case-insensitively and a null name counts as an empty string.
            // Example: a project holding "C1" and "c2" with a workbook of "C1", "C2" and "C3"
            // gives replaced = 2.
            bool createProject = project == null;
            var existing = createProject
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(project.Connectors.Select(c => c.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            int replaced = imported.Connectors.Count(c => existing.Contains(c.Name));

            var message = new System.Text.StringBuilder();
            message.AppendLine($"Found {imported.Connectors.Count} connector(s) in '{System.IO.Path.GetFileName(dialog.FileName)}':");
            // The preview lists at most 12 connectors with pin and image counts. Example: 15
            // connectors give 12 lines plus "... and 3 more".
            foreach (var ic in imported.Connectors.Take(12))
                message.AppendLine($"    {ic.Name}   ({ic.Pins.Count} pins" +
                    (ic.Images.Count > 0 ? $", {ic.Images.Count} image(s)" : "") + ")");
            if (imported.Connectors.Count > 12)
                message.AppendLine($"    ... and {imported.Connectors.Count - 12} more");
            message.AppendLine();
            if (createProject)
                message.AppendLine("No project is open, so a new project will be created from the workbook.");
            else if (replaced > 0)
                message.AppendLine($"{replaced} connector(s) already exist in this project. Their pins and details will be replaced; images and wire diagrams are kept.");
            else
                message.AppendLine("They will be added to the current project.");
            message.Append("\nContinue?");

            // Nothing has been changed yet; answering No leaves the project exactly as it was.
            if (ThemedMessageBox.Show(message.ToString(), "Import from Excel",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            if (createProject)
            {
                // With no project open this check returns true at once; it is kept on the path
                // that installs a new project.
                if (!ConfirmReplaceProject())
                    return;
                _undoManager.Clear();
                // NewProject makes the fresh project current, so the connectors below are added to
                // it.
                project = ProjectService.Instance.NewProject();

                // Title preference: the workbook title, else "<Application> ECU Pinout", else
                // whatever title NewProject gave.
                if (!string.IsNullOrEmpty(imported.Title))
                    project.Title = imported.Title;
                else if (!string.IsNullOrEmpty(imported.Application))
                    project.Title = $"{imported.Application} ECU Pinout";

                project.Author = imported.Author;
                project.Company = imported.Company;
                project.CompanyPhone = imported.CompanyPhone;
                project.Application = imported.Application;
                project.OriginalEngine = imported.OriginalEngine;
                project.OriginalTransmission = imported.OriginalTransmission;
                project.ConversionEngine = imported.ConversionEngine;
                project.ConversionTransmission = imported.ConversionTransmission;
                project.CustomerName = imported.CustomerName;
                // CreatedDate is overwritten only when the workbook supplies a date.
                if (imported.Date.HasValue)
                    project.CreatedDate = imported.Date.Value;
            }
            else
            {
                // A single snapshot before the merge, so one Undo reverts the whole import.
                SaveUndoState();
            }

            Connector firstImported = null;
            foreach (var ic in imported.Connectors)
            {
                // The match is the first connector with the same name ignoring case; if the
                // project holds several with that name, only the first is updated.
                var existingConnector = project.Connectors
                    .FirstOrDefault(c => string.Equals(c.Name, ic.Name, StringComparison.OrdinalIgnoreCase));

                // Unmatched workbook connectors become new connectors appended at the end of the
                // list.
                var connector = existingConnector ?? new Connector { Name = ic.Name };
                if (existingConnector == null)
                    project.Connectors.Add(connector);

                // Never blank out existing details - only overwrite what the sheet provides.
                if (!string.IsNullOrEmpty(ic.Description)) connector.Description = ic.Description;
                if (!string.IsNullOrEmpty(ic.Location)) connector.Location = ic.Location;
                if (!string.IsNullOrEmpty(ic.Manufacturer)) connector.Manufacturer = ic.Manufacturer;
                if (!string.IsNullOrEmpty(ic.PartNumber)) connector.PartNumber = ic.PartNumber;
                if (!string.IsNullOrEmpty(ic.Series)) connector.Series = ic.Series;
                if (!string.IsNullOrEmpty(ic.Notes)) connector.ConnectorNotes = ic.Notes;

                // Pins are replaced wholesale even for an existing connector: its old pins are
                // cleared and the workbook's pin objects are added in sheet order.
                connector.Pins.Clear();
                foreach (var pin in ic.Pins)
                    connector.Pins.Add(pin);

                // Images fill the front, side and isometric views in order.
                if (ic.Images.Count > 0) connector.FrontViewImage = ic.Images[0];
                // Images fill views by position, so a second image sets the side view and a third
                // the isometric view; views without a corresponding image keep their old value.
                if (ic.Images.Count > 1) connector.SideViewImage = ic.Images[1];
                if (ic.Images.Count > 2) connector.IsometricViewImage = ic.Images[2];

                // Remembers the first connector from the workbook so the grid can show it when the
                // import finishes.
                firstImported ??= connector;
            }

            // Stamped once for the whole import.
            project.ModifiedDate = DateTime.Now;
            UpdateUI();
            // Redraws the list so renamed or updated connectors show their new details even when
            // the collection itself is unchanged.
            ConnectorList.Items.Refresh();
            if (firstImported != null)
                ConnectorList.SelectedItem = firstImported;
            // Called explicitly because selecting a connector that is already selected raises no
            // SelectionChanged, which would leave the grid showing old pins.
            UpdatePinGrid();

            // Warnings are shown after the import has been applied, at most ten plus a count of
            // the rest.
            if (imported.Warnings.Count > 0)
            {
                var warn = new System.Text.StringBuilder();
                warn.AppendLine("Imported with notes:");
                warn.AppendLine();
                foreach (var w in imported.Warnings.Take(10))
                    warn.AppendLine("- " + w);
                if (imported.Warnings.Count > 10)
                    warn.AppendLine($"- ... and {imported.Warnings.Count - 10} more");
                ThemedMessageBox.Show(warn.ToString(), "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Exports the project as a spreadsheet. The checks run in order: trial refusal, licence
        /// feature, open project. The file dialog suggests "&lt;Application&gt; ECU Pinout.xlsx" in
        /// the default export folder, or My Documents when that folder is unset or missing.
        /// </summary>
        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // When TrialLimits.Refuse returns true the export stops here.
            if (TrialLimits.Refuse("Exporting", this))
                return;

            if (!LicenseService.Instance.CanUseFeature(ProFeature.ExportExcel))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.ExportExcel);
                return;
            }
            var project = ProjectService.Instance.CurrentProject;
            if (project == null)
            {
                ThemedMessageBox.Show("Please open or create a project first.", "No Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var settings = SettingsService.Instance.Settings;
            var defaultFolder = !string.IsNullOrEmpty(settings.DefaultExportFolder) && System.IO.Directory.Exists(settings.DefaultExportFolder)
                ? settings.DefaultExportFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                Title = "Export to Excel",
                InitialDirectory = defaultFolder,
                FileName = $"{project.Application} ECU Pinout.xlsx",
                OverwritePrompt = false,
                RestoreDirectory = true
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                var outputPath = saveFileDialog.FileName;

                // Check if file exists and prompt
                if (System.IO.File.Exists(outputPath))
                {
                    var result = ThemedMessageBox.Show(
                        $"'{System.IO.Path.GetFileName(outputPath)}' already exists.\n\nDo you want to replace it?",
                        "Confirm Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                        return;
                }

                try
                {
                    // The export runs on the UI thread; failures from the service are caught below
                    // and reported with their message.
                    ExportService.ExportProjectToExcel(outputPath, project);
                    var result = ThemedMessageBox.Show("Excel file exported successfully.\n\nWould you like to open the file?",
                        "Export Complete", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // UseShellExecute makes the shell open the file with the application
                        // registered for its extension.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputPath) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error exporting: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// PDF export with the same flow as the spreadsheet export: trial refusal, licence, project
        /// check, themed overwrite prompt, then an offer to open the written file.
        /// </summary>
        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (TrialLimits.Refuse("Exporting", this))
                return;

            if (!LicenseService.Instance.CanUseFeature(ProFeature.ExportPdf))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.ExportPdf);
                return;
            }
            var project = ProjectService.Instance.CurrentProject;
            if (project == null)
            {
                ThemedMessageBox.Show("Please open or create a project first.", "No Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var settings = SettingsService.Instance.Settings;
            var defaultFolder = !string.IsNullOrEmpty(settings.DefaultExportFolder) && System.IO.Directory.Exists(settings.DefaultExportFolder)
                ? settings.DefaultExportFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Export to PDF",
                InitialDirectory = defaultFolder,
                FileName = $"{project.Application} ECU Pinout.pdf",
                OverwritePrompt = false,
                RestoreDirectory = true
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                var outputPath = saveFileDialog.FileName;

                // Check if file exists and prompt
                if (System.IO.File.Exists(outputPath))
                {
                    var result = ThemedMessageBox.Show(
                        $"'{System.IO.Path.GetFileName(outputPath)}' already exists.\n\nDo you want to replace it?",
                        "Confirm Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                        return;
                }

                try
                {
                    ExportService.ExportProjectToPdf(outputPath, project);
                    var result = ThemedMessageBox.Show("PDF exported successfully.\n\nWould you like to open the file?",
                        "Export Complete", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputPath) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error exporting: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region Connector Operations

        /// <summary>
        /// Every selection change refreshes all connector-dependent panels through UpdatePinGrid.
        /// </summary>
        private void ConnectorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePinGrid();
        }

        /// <summary>
        /// Adds a connector through the dialog. The licence decides from the current count whether
        /// another connector is allowed, counting a null collection as zero. The new connector is
        /// selected and the Detail tab opened so the user can fill in pins straight away.
        /// </summary>
        private void AddConnector_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null) return;

            int currentCount = project.Connectors?.Count ?? 0;
            if (!LicenseService.Instance.CanAddConnector(currentCount))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.UnlimitedConnectors);
                return;
            }

            var dialog = new ConnectorDialog("", "");
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                // Snapshot after the dialog's OK and before ProjectService adds the connector, so
                // a cancelled dialog records nothing.
                SaveUndoState();
                var connector = ProjectService.Instance.AddConnector(dialog.ConnectorName, dialog.ConnectorDescription);
                ConnectorList.SelectedItem = connector;
                // Switch to Detail tab to see the new connector
                LeftPanelTabs.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Renames the selected connector in place; the list is redrawn so the new name shows, and
        /// the grid header is rebuilt.
        /// </summary>
        private void EditConnector_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null) return;

            var dialog = new ConnectorDialog(connector.Name, connector.Description);
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                SaveUndoState();
                connector.Name = dialog.ConnectorName;
                connector.Description = dialog.ConnectorDescription;
                ConnectorList.Items.Refresh();
                UpdatePinGrid();
            }
        }

        /// <summary>
        /// Deletes the selected connector and, with it, its pins; UpdateUI then selects the first
        /// remaining connector when the list still has any.
        /// </summary>
        private void DeleteConnector_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null) return;

            var result = ThemedMessageBox.Show(
                $"Are you sure you want to delete connector '{connector.Name}'?\nThis will delete all pins in this connector.",
                "Delete Connector", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                SaveUndoState();
                ProjectService.Instance.RemoveConnector(connector);
                UpdateUI();
            }
        }

        #endregion

        #region Pin Operations

        /// <summary>
        /// Adds a single pin to the selected connector through ProjectService; the grid is redrawn
        /// so the new row appears.
        /// </summary>
        private void AddPin_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null)
            {
                ThemedMessageBox.Show("Please select or create a connector first.", "No Connector",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveUndoState();
            ProjectService.Instance.AddPin(connector);
            PinGrid.Items.Refresh();
        }

        /// <summary>
        /// Adds the pins between the start and end the dialog returns; how the range is numbered is
        /// decided by ProjectService.AddPinRange.
        /// </summary>
        private void AddPinRange_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null)
            {
                ThemedMessageBox.Show("Please select or create a connector first.", "No Connector",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new PinRangeDialog();
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                SaveUndoState();
                ProjectService.Instance.AddPinRange(connector, dialog.StartPin, dialog.EndPin);
                PinGrid.Items.Refresh();
            }
        }

        /// <summary>
        /// Deletes one pin after confirmation. The row is taken from the first selected cell,
        /// because the grid selects cells, and falls back to SelectedItem when no cell is selected.
        /// </summary>
        private void DeletePin_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            Pin pin = null;

            // Try to get selected cell first
            if (PinGrid.SelectedCells.Count > 0)
            {
                var cell = PinGrid.SelectedCells[0];
                pin = cell.Item as Pin;
            }

            // If no cell selected, try row selection
            if (pin == null)
            {
                pin = PinGrid.SelectedItem as Pin;
            }

            if (connector == null || pin == null)
            {
                ThemedMessageBox.Show("Please select a row to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = ThemedMessageBox.Show(
                $"Delete pin {pin.PinNumber}?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                SaveUndoState();
                ProjectService.Instance.RemovePin(connector, pin);
                PinGrid.Items.Refresh();
            }
        }

        /// <summary>
        /// Blanks wire colour, function, system and notes for the row of the first selected cell,
        /// keeping its pin number. Unlike DeletePin_Click it has no fallback to SelectedItem.
        /// </summary>
        private void ClearRow_Click(object sender, RoutedEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            Pin pin = null;

            // Try to get selected cell first
            if (PinGrid.SelectedCells.Count > 0)
            {
                var cell = PinGrid.SelectedCells[0];
                pin = cell.Item as Pin;
            }

            if (connector == null || pin == null)
            {
                ThemedMessageBox.Show("Please select a row to clear.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveUndoState();
            pin.WireColor = "";
            pin.Function = "";
            pin.SignalType = "";
            pin.Notes = "";

            PinGrid.Items.Refresh();
        }

        /// <summary>
        /// Opens the editor for the dropdown lists; the grid reads the lists again the next time a
        /// dropdown cell loads.
        /// </summary>
        private void ManageLists_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ManageDropdownsDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        #endregion

        #region DataGrid Editing with AutoComplete

        /// <summary>
        /// Unfiltered list for the dropdown ComboBox loaded most recently. Its text filter always
        /// narrows this full list rather than the current ItemsSource, so deleting characters
        /// widens the results again.
        /// </summary>
        private List<string> _currentFullList;
        /// <summary>
        /// Re-entrancy guard: the filter handler writes the text box itself, which raises
        /// TextChanged again.
        /// </summary>
        private bool _isFiltering;
        /// <summary>
        /// Character typed on a cell that was not yet editing, kept across BeginEdit and consumed
        /// by whichever editor appears (PreparingCellForEdit or ComboBox_Loaded), so the key that
        /// started the edit is not lost.
        /// </summary>
        private string _pendingKeyInput;
        /// <summary>
        /// Set when Up, Down or Enter starts editing a dropdown cell; ComboBox_Loaded opens the
        /// list and clears it.
        /// </summary>
        private bool _pendingOpenDropdown;
        /// <summary>
        /// Set together with the flag above when the starting key was Down, so ComboBox_Loaded also
        /// highlights the first item.
        /// </summary>
        private bool _pendingSelectFirstItem;
        /// <summary>
        /// Raised while arrow keys change the ComboBox's SelectedIndex, so the filter handler
        /// ignores the resulting text change instead of narrowing the list to the highlighted item.
        /// </summary>
        private bool _isNavigatingDropdown;
        /// <summary>
        /// Free-text editor currently wired to the autocomplete popup; handlers are attached in
        /// PinGrid_PreparingCellForEdit and removed in PinGrid_CellEditEnding.
        /// </summary>
        private TextBox _activeEditingTextBox;
        /// <summary>
        /// ColumnKey of the cell being edited; an empty string for the pin number column.
        /// </summary>
        private string _activeColumnName;
        /// <summary>
        /// Raised while a popup choice is written into the editor, so EditingTextBox_TextChanged
        /// does not reopen the popup for that text.
        /// </summary>
        private bool _isSelectingFromList;

        /// <summary>
        /// Runs as a cell edit ends, before the grid commits the new value. It clears pending
        /// keyboard state, takes an undo snapshot, stamps the project, applies the "--" shortcut
        /// and empty-notes default, adds newly typed values to the autocomplete lists, and detaches
        /// the free-text editor.
        /// </summary>
        private void PinGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Pending flags from a keystroke that never reached an editor are dropped so they
            // cannot leak into the next edit.
            _pendingKeyInput = null; // Clear any pending input
            _pendingOpenDropdown = false; // Clear dropdown flag
            _pendingSelectFirstItem = false; // Clear first item flag
            // Because the value has not been committed yet, this snapshot still holds the cell's
            // old value, which is what Undo should return to.
            SaveUndoState(); // Save state before edit for undo
            var currentProject = ProjectService.Instance.CurrentProject;
            if (currentProject != null)
                currentProject.ModifiedDate = DateTime.Now;

            // Save ComboBox values to lists (WIRE COLOR, FUNCTION, SYSTEM)
            var columnHeader = ColumnKey(e.Column);

            // The ComboBox is either the editing element itself or sits inside a ContentPresenter
            var comboBox = e.EditingElement as ComboBox;
            // Template columns put the ComboBox inside a ContentPresenter, so a depth-first search
            // finds it.
            if (comboBox == null && e.EditingElement is ContentPresenter cp)
                comboBox = FindVisualChild<ComboBox>(cp);

            if (comboBox != null)
            {
                // Editable ComboBox may keep typed text in Text, not SelectedItem
                var val = comboBox.Text?.Trim();

                // Auto-fill: WIRE COLOR "--" sets FUNCTION, SYSTEM, NOTES to "--"
                if (columnHeader == "WIRE COLOR" && val == "--")
                {
                    // "--" in WIRE COLOR copies the same marker into the other three fields of
                    // that pin.
                    if (e.Row.Item is Pin editedPin)
                    {
                        editedPin.Function = "--";
                        editedPin.SignalType = "--";
                        editedPin.Notes = "--";

                        // Move to WIRE COLOR column of next row
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Deferred at Background priority so the current edit has finished
                            // committing before a new one starts. Example: "--" in row 3 opens row
                            // 4's WIRE COLOR for editing; in the last row nothing happens.
                            var items = PinGrid.Items;
                            var currentIndex = items.IndexOf(editedPin);
                            if (currentIndex + 1 < items.Count)
                            {
                                var nextItem = items[currentIndex + 1];
                                var wireCol = WireColorColumn;
                                if (wireCol != null)
                                {
                                    PinGrid.CurrentCell = new DataGridCellInfo(nextItem, wireCol);
                                    PinGrid.SelectedCells.Clear();
                                    PinGrid.SelectedCells.Add(PinGrid.CurrentCell);
                                    PinGrid.ScrollIntoView(nextItem);
                                    PinGrid.BeginEdit();
                                }
                            }
                        }), DispatcherPriority.Background);
                    }
                }

                // Only values longer than one character, other than "--", are learned, and only
                // for FUNCTION and SYSTEM; e.g. "A" is ignored while "5V REF" is added.
                if (!string.IsNullOrEmpty(val) && val.Length > 1 && val != "--")
                {
                    if (columnHeader == "FUNCTION")
                    {
                        AutoCompleteData.AddFunction(val);
                    }
                    else if (columnHeader == "SYSTEM")
                    {
                        AutoCompleteData.AddSignalType(val);
                    }
                }
            }

            // The TextBox is either the editing element itself or sits inside a ContentPresenter
            var textBox2 = e.EditingElement as TextBox;
            // Plain text columns give the TextBox directly or inside a ContentPresenter.
            if (textBox2 == null && e.EditingElement is ContentPresenter textPresenter)
                textBox2 = FindVisualChild<TextBox>(textPresenter);

            // An empty or whitespace NOTES cell gets "--" written to the pin.
            if (textBox2 != null &&
                columnHeader == "NOTES" && string.IsNullOrEmpty(textBox2.Text?.Trim()))
            {
                // Fill empty NOTES with "--"
                if (e.Row.Item is Pin editedPin)
                    editedPin.Notes = "--";
            }

            // Stop tracking text changes and save the value
            if (_activeEditingTextBox != null)
            {
                // Detached so this editor stops feeding the autocomplete popup once its edit has
                // ended.
                _activeEditingTextBox.TextChanged -= EditingTextBox_TextChanged;
                _activeEditingTextBox.PreviewKeyDown -= EditingTextBox_PreviewKeyDown;
                _activeEditingTextBox.LostFocus -= EditingTextBox_LostFocus;

                var val = _activeEditingTextBox.Text?.Trim();
                // Free-text values need more than two characters; e.g. "AB" is not learned, "ABS"
                // is.
                if (!string.IsNullOrEmpty(val) && val.Length > 2)
                {
                    // Add custom value to lists
                    if (_activeColumnName == "NOTES")
                    {
                        AutoCompleteData.AddNote(val);
                    }
                    else if (_activeColumnName == "FUNCTION")
                    {
                        AutoCompleteData.AddFunction(val);
                    }
                    else if (_activeColumnName == "SYSTEM")
                    {
                        AutoCompleteData.AddSignalType(val);
                    }
                }
                _activeEditingTextBox = null;
            }

            // The popup belongs to the edit that is ending, so it is closed in every case.
            AutoCompletePopup.IsOpen = false;
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type T, taking
        /// children in index order; the parent itself is not tested, and null is returned when
        /// nothing matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result) return result;
                var childResult = FindVisualChild<T>(child);
                if (childResult != null) return childResult;
            }
            return null;
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, starting from the element's visual parent, or
        /// null when the root is reached first.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T result) return result;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Runs when a dropdown cell's ComboBox loads. It binds the full list for its column by
        /// Tag, turns off built-in text search, uppercases the inner text box, adds a prefix filter
        /// and arrow/Enter handling, opens the list, and finally inserts any key that started the
        /// edit.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                var columnHeader = comboBox.Tag as string;

                // Check Tag to identify column (set in the cell templates)
                if (columnHeader == "WIRE COLOR")
                {
                    // The wire-colour list is used as is, while Functions and SignalTypes are
                    // copied with ToList, so values learned during this edit do not change the
                    // list being filtered.
                    _currentFullList = WireColors.Abbreviations;
                }
                else if (columnHeader == "FUNCTION")
                {
                    _currentFullList = AutoCompleteData.Functions.ToList();
                }
                else if (columnHeader == "SYSTEM")
                {
                    _currentFullList = AutoCompleteData.SignalTypes.ToList();
                }
                else
                {
                    // An unknown Tag gets an empty list, so the dropdown shows nothing and
                    // filtering returns nothing.
                    _currentFullList = new List<string>();
                }

                // Set the ComboBox ItemsSource to the full list
                comboBox.ItemsSource = _currentFullList;
                
                // Disable built-in autocomplete matching completely
                comboBox.IsTextSearchEnabled = false;

                // Force apply template to ensure PART_EditableTextBox exists
                comboBox.ApplyTemplate();

                // Find the editable TextBox inside the ComboBox
                var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
                // PART_EditableTextBox exists only after the template is applied and only for an
                // editable ComboBox.
                if (textBox != null)
                {
                    // Uppercase for all dropdown columns
                    textBox.CharacterCasing = CharacterCasing.Upper;

                    // Track text changes for custom entries
                    textBox.TextChanged += (s, args) =>
                    {
                        // Skips changes caused by this handler's own write-back and by arrow-key
                        // navigation.
                        if (_isFiltering || _isNavigatingDropdown) return;
                        _isFiltering = true;

                        // Filtering is case-insensitive anyway; uppercasing here only makes the
                        // text written back upper case. Example: "b" over BLK, BRN and RED leaves
                        // BLK and BRN.
                        string filterText = textBox.Text.ToUpper();
                        int caretPos = textBox.CaretIndex;

                        // An empty box shows the full list again, so clearing the text undoes the
                        // filter.
                        if (string.IsNullOrEmpty(filterText))
                        {
                            // Reset to full list when empty
                            comboBox.ItemsSource = _currentFullList;
                        }
                        else
                        {
                            // Filter by prefix (starts with) - first letter must match
                            var filtered = _currentFullList
                                .Where(item => item.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            // Set filtered items
                            comboBox.ItemsSource = filtered;
                        }

                        // Text and caret are written back after ItemsSource is replaced, keeping
                        // the caret where the user was typing.
                        textBox.Text = filterText;
                        textBox.CaretIndex = caretPos;

                        // Open dropdown to show filtered results
                        if (!comboBox.IsDropDownOpen)
                        {
                            // The list is opened as soon as the user types, so the filtered
                            // matches are visible.
                            comboBox.IsDropDownOpen = true;
                        }

                        // Reset only at the end, so the writes above did not re-enter the filter.
                        _isFiltering = false;
                    };

                    // Focus the textbox inside ComboBox
                    textBox.Focus();
                    // Selecting all means the first typed character replaces the old value.
                    textBox.SelectAll();
                }

                // Handle Up/Down/Enter in ComboBox
                comboBox.PreviewKeyDown += (s, args) =>
                {
                    // Down moves the highlight one step and stops at the last item; the key is
                    // handled only while the list is open and not empty.
                    if (args.Key == Key.Down)
                    {
                        if (comboBox.IsDropDownOpen && comboBox.Items.Count > 0)
                        {
                            var idx = comboBox.SelectedIndex;
                            if (idx < comboBox.Items.Count - 1)
                            {
                                comboBox.SelectedIndex = idx + 1;
                            }
                            else if (idx == -1)
                            {
                                comboBox.SelectedIndex = 0;
                            }
                            args.Handled = true;
                        }
                    }
                    else if (args.Key == Key.Up)
                    {
                        // Up moves the highlight back and stops at the first item instead of
                        // clearing it.
                        if (comboBox.IsDropDownOpen && comboBox.Items.Count > 0)
                        {
                            var idx = comboBox.SelectedIndex;
                            if (idx > 0)
                            {
                                comboBox.SelectedIndex = idx - 1;
                            }
                            args.Handled = true;
                        }
                    }
                    else if (args.Key == Key.Enter)
                    {
                        // Accept selection and close
                        if (comboBox.IsDropDownOpen && comboBox.SelectedIndex >= 0)
                        {
                            // Enter copies the highlighted item into the editable text and puts
                            // the caret at the end, closing the list but leaving the value
                            // uncommitted until the cell loses its edit.
                            var tb = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
                            if (tb != null)
                            {
                                tb.Text = comboBox.SelectedItem?.ToString() ?? tb.Text;
                                tb.CaretIndex = tb.Text.Length;
                            }
                            comboBox.IsDropDownOpen = false;
                            args.Handled = true;
                        }
                    }
                };

                // Open dropdown if this was triggered by a dropdown key or with pending key input
                if (_pendingOpenDropdown)
                {
                    // When editing was started by Up, Down or Enter the list opens, and Down also
                    // highlights the first item; both flags are cleared so they apply once.
                    comboBox.IsDropDownOpen = true;
                    // If Down was pressed, select first item
                    if (_pendingSelectFirstItem && comboBox.Items.Count > 0)
                    {
                        // Highlighting a first item needs a non-empty list, e.g. an unknown Tag's
                        // empty list leaves nothing highlighted.
                        comboBox.SelectedIndex = 0;
                    }
                    _pendingOpenDropdown = false;
                    _pendingSelectFirstItem = false;
                }
                else
                {
                    // Open dropdown initially to show full list
                    comboBox.IsDropDownOpen = true;
                }

                // If there's pending key input, insert it into the textbox
                if (!string.IsNullOrEmpty(_pendingKeyInput) && textBox != null)
                {
                    // The filter handler above is already attached, so writing the pending
                    // character also narrows the list to items starting with it.
                    textBox.Text = _pendingKeyInput.ToUpper();
                    textBox.CaretIndex = textBox.Text.Length;
                    _pendingKeyInput = null;
                }
            }
        }

        #endregion

        #region Connector Image

        /// <summary>
        /// Opens the image of the selected view in a larger viewer by wrapping it in a temporary
        /// ConnectorImage that is not added to the project, titled for example "C1 - Front View".
        /// Nothing happens when the view has no image.
        /// </summary>
        private void ConnectorImage_Click(object sender, MouseButtonEventArgs e)
        {
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null) return;

            var viewType = GetSelectedViewType();
            string imageData = viewType switch
            {
                ImageViewType.Front => connector.FrontViewImage,
                ImageViewType.Side => connector.SideViewImage,
                ImageViewType.Isometric => connector.IsometricViewImage,
                _ => null
            };

            if (string.IsNullOrEmpty(imageData)) return;

            // Create a pseudo ConnectorImage for the viewer
            var viewImage = new ConnectorImage
            {
                FileName = $"{connector.Name} - {viewType} View",
                ImageData = imageData
            };

            var dialog = new ImageViewerDialog(viewImage);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Writes all five detail boxes back to the selected connector whenever any of them
        /// changes. SaveUndoState runs on every text change, so each typed character becomes its
        /// own undo step.
        /// </summary>
        private void ConnectorInfo_Changed(object sender, TextChangedEventArgs e)
        {
            // Skips writes made by UpdateConnectorInfo while it fills the boxes from the model.
            if (_isUpdating) return;

            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null) return;

            SaveUndoState(); // Save undo state before modification
            connector.Location = ConnectorLocationBox.Text;
            connector.Manufacturer = ConnectorManufacturerBox.Text;
            connector.PartNumber = ConnectorPartNumberBox.Text;
            connector.Series = ConnectorSeriesBox.Text;
            connector.ConnectorNotes = ConnectorNotesBox.Text;

            var currentProject = ProjectService.Instance.CurrentProject;
            if (currentProject != null)
                currentProject.ModifiedDate = DateTime.Now;
        }

        /// <summary>
        /// Stores the done checkbox on the connector and redraws the connector list so the change
        /// shows there.
        /// </summary>
        private void ConnectorDone_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            var connector = ConnectorList.SelectedItem as Connector;
            if (connector == null) return;
            SaveUndoState();
            connector.IsDone = ConnectorDoneCheckBox.IsChecked == true;
            // The index is saved and restored around Items.Refresh so the selection stays on the
            // same connector.
            var selectedIndex = ConnectorList.SelectedIndex;
            ConnectorList.Items.Refresh();
            ConnectorList.SelectedIndex = selectedIndex;
            var currentProject = ProjectService.Instance.CurrentProject;
            if (currentProject != null)
                currentProject.ModifiedDate = DateTime.Now;
        }

        #endregion

        #region Document Management

        /// <summary>
        /// Selection alone does nothing; documents open on double-click or through the Open button.
        /// </summary>
        private void DocumentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection tracking only - launch on double-click or button
        }

        private void DocumentsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DocumentsList.SelectedItem is ProjectDocument document)
            {
                OpenDocument(document);
            }
        }

        /// <summary>
        /// Writes the stored bytes to a file of the document's name in the temp folder and opens it
        /// with the shell. The name is cut to its file-name part, and the method throws unless the
        /// resolved file sits directly in the temp folder; an empty name or ".." is rejected
        /// because its resolved directory differs. A file of the same name already in the temp
        /// folder is overwritten.
        /// </summary>
        private void OpenDocument(ProjectDocument document)
        {
            try
            {
                // Write to temp file and open with default app
                var tempDir = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                var name = System.IO.Path.GetFileName(document.FileName ?? "");
                var tempPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempDir, name));
                if (string.IsNullOrEmpty(name) ||
                    !string.Equals(System.IO.Path.GetDirectoryName(tempPath)?.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        tempDir.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The document has an invalid file name.");
                }
                // Invalid base64 throws a FormatException, which the catch reports like any other
                // failure.
                var bytes = Convert.FromBase64String(document.DocumentData);
                System.IO.File.WriteAllBytes(tempPath, bytes);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error opening document: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Links a file to the selected connector. Requires the DocumentsTab licence feature, an
        /// open project and a selected connector. Content identical to a document already in the
        /// library is linked to the existing record rather than stored twice.
        /// </summary>
        private void AddDocument_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseService.Instance.CanUseFeature(ProFeature.DocumentsTab))
            {
                UpgradeDialog.ShowUpgradePrompt(this, ProFeature.DocumentsTab);
                return;
            }
            var project = ProjectService.Instance.CurrentProject;
            var connector = ConnectorList.SelectedItem as Connector;
            if (project == null)
            {
                ThemedMessageBox.Show("Please open or create a project first.", "No Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (connector == null)
            {
                ThemedMessageBox.Show("Please select a connector first.", "No Connector",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*",
                Title = "Add Wire Diagram"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var bytes = System.IO.File.ReadAllBytes(openFileDialog.FileName);
                    var base64Data = Convert.ToBase64String(bytes);
                    var fileName = System.IO.Path.GetFileName(openFileDialog.FileName);

                    // Check if exact same file already exists in project
                    var existingDoc = project.Documents.FirstOrDefault(d => d.DocumentData == base64Data);

                    // Identical content reuses the library record and its original file name, even
                    // if the chosen file has a different name.
                    if (existingDoc != null)
                    {
                        // Document already exists - just reference it
                        if (connector.DocumentIds.Contains(existingDoc.Id))
                        {
                            // Linking the same document twice is refused, so DocumentIds holds
                            // each Id at most once from this path.
                            ThemedMessageBox.Show($"'{existingDoc.FileName}' is already linked to this connector.",
                                "Already Added", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                        connector.DocumentIds.Add(existingDoc.Id);
                        project.ModifiedDate = DateTime.Now;
                        UpdateDocumentsList();

                        ThemedMessageBox.Show($"'{existingDoc.FileName}' already exists in the project library.\n\nA reference has been added to this connector.",
                            "Document Referenced", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // New document - add to project and reference
                        var document = new ProjectDocument
                        {
                            FileName = fileName,
                            DocumentData = base64Data
                        };

                        // The document is added to the library before its Id is linked, so the
                        // connector never points at a document missing from the project.
                        project.Documents.Add(document);
                        connector.DocumentIds.Add(document.Id);
                        project.ModifiedDate = DateTime.Now;
                        UpdateDocumentsList();

                        ThemedMessageBox.Show($"Added: {document.FileName}", "Document Added",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error adding document: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens the document selected in the connector's document list through the shared
        /// temp-file path.
        /// </summary>
        private void OpenDocument_Click(object sender, RoutedEventArgs e)
        {
            var document = DocumentsList.SelectedItem as ProjectDocument;
            if (document == null)
            {
                ThemedMessageBox.Show("Please select a document to open.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenDocument(document);
        }

        /// <summary>
        /// Removes only the connector's link; the document stays in project.Documents, even if no
        /// connector still references it.
        /// </summary>
        private void RemoveDocument_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            var connector = ConnectorList.SelectedItem as Connector;
            var document = DocumentsList.SelectedItem as ProjectDocument;

            if (project == null || connector == null || document == null)
            {
                ThemedMessageBox.Show("Please select a document to remove.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (ThemedMessageBox.Show($"Remove '{document.FileName}' from this connector?\n\n(The document will remain in the project library for other connectors)",
                "Remove Document Reference", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                connector.DocumentIds.Remove(document.Id);
                project.ModifiedDate = DateTime.Now;
                UpdateDocumentsList();
            }
        }

        #endregion

        #region Wire Diagrams Management

        /// <summary>
        /// Lists every document in the project library, regardless of which connectors link to it.
        /// The null checks let UpdateUI run before the wire-diagram controls exist.
        /// </summary>
        private void UpdateWireDiagramsList()
        {
            if (WireDiagramsList == null || NoWireDiagramsText == null) return;

            var project = ProjectService.Instance.CurrentProject;
            if (project != null && project.Documents.Count > 0)
            {
                // Show all project documents as available wire diagrams
                WireDiagramsList.ItemsSource = project.Documents;
                NoWireDiagramsText.Visibility = Visibility.Collapsed;
            }
            else
            {
                WireDiagramsList.ItemsSource = null;
                NoWireDiagramsText.Visibility = Visibility.Visible;
            }
        }

        private void WireDiagramsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (WireDiagramsList.SelectedItem is ProjectDocument document)
            {
                OpenDocument(document);
            }
        }

        /// <summary>
        /// Adds a file to the project library and links it to the selected connector when there is
        /// one. Unlike AddDocument_Click it works with no connector selected and has no licence
        /// check. Identical content is not stored twice; the existing record is linked to the
        /// connector instead.
        /// </summary>
        private void AddWireDiagram_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null) return;

            // Also get the currently selected connector to add the doc to it
            var connector = ConnectorList.SelectedItem as Connector;

            var dialog = new OpenFileDialog
            {
                Filter = "PDF Files|*.pdf|All Files|*.*",
                Title = "Select Wire Diagram PDF"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var bytes = System.IO.File.ReadAllBytes(dialog.FileName);
                    var base64Data = Convert.ToBase64String(bytes);
                    var fileName = System.IO.Path.GetFileName(dialog.FileName);

                    // Check if exact same file already exists in project
                    var existingDoc = project.Documents.FirstOrDefault(d => d.DocumentData == base64Data);

                    if (existingDoc != null)
                    {
                        // Document already exists - just reference it if connector selected
                        if (connector != null && !connector.DocumentIds.Contains(existingDoc.Id))
                        {
                            connector.DocumentIds.Add(existingDoc.Id);
                            UpdateDocumentsList();
                        }
                        ThemedMessageBox.Show($"'{existingDoc.FileName}' already exists in the project.",
                            "Already Added", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // New document - add to project
                    var document = new ProjectDocument
                    {
                        FileName = fileName,
                        DocumentData = base64Data
                    };

                    // The library is updated first, and the list is refreshed from it below.
                    project.Documents.Add(document);

                    // Also add reference to current connector if one is selected
                    if (connector != null)
                    {
                        connector.DocumentIds.Add(document.Id);
                        UpdateDocumentsList();
                    }

                    project.ModifiedDate = DateTime.Now;
                    UpdateWireDiagramsList();
                    ThemedMessageBox.Show($"Added: {document.FileName}", "Wire Diagram Added",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show($"Error adding wire diagram: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OpenWireDiagram_Click(object sender, RoutedEventArgs e)
        {
            var document = WireDiagramsList.SelectedItem as ProjectDocument;
            if (document == null)
            {
                ThemedMessageBox.Show("Please select a wire diagram to open.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenDocument(document);
        }

        /// <summary>
        /// Removes a document from the whole project after a warning. Its Id is stripped from every
        /// connector first, so no connector is left linked to a document that no longer exists.
        /// </summary>
        private void DeleteWireDiagram_Click(object sender, RoutedEventArgs e)
        {
            var project = ProjectService.Instance.CurrentProject;
            var document = WireDiagramsList.SelectedItem as ProjectDocument;

            if (project == null || document == null) return;

            if (ThemedMessageBox.Show($"Remove '{document.FileName}' from the project?\n\nThis will also remove it from any connectors that reference it.",
                "Remove Wire Diagram", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Remove from all connectors first
                foreach (var conn in project.Connectors)
                {
                    conn.DocumentIds.Remove(document.Id);
                }

                // Remove from project
                project.Documents.Remove(document);
                project.ModifiedDate = DateTime.Now;
                UpdateWireDiagramsList();
                UpdateDocumentsList();
            }
        }

        #endregion

        #region Cloud Sync

        /// <summary>
        /// Cloud button with three states: not configured offers to open Settings, configured but
        /// signed out shows the login dialog and then offers to upload the open project, and signed
        /// in opens the cloud menu. Both ApiKey and ProjectId must be set to count as configured.
        /// </summary>
        private async void CloudSync_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(FirebaseService.Instance.Config?.ApiKey) ||
                string.IsNullOrEmpty(FirebaseService.Instance.Config?.ProjectId))
            {
                if (ThemedMessageBox.Show("Cloud sync is not configured.\n\nWould you like to configure Firebase in Settings?",
                    "Cloud Not Configured", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // Reuses the settings handler directly, so column captions are refreshed if
                    // the dialog returns OK.
                    SettingsButton_Click(sender, e);
                }
                return;
            }

            if (!FirebaseService.Instance.IsLoggedIn)
            {
                // Show login dialog when not logged in
                var loginDialog = new LoginDialog { Owner = this };
                loginDialog.ShowDialog();

                // Only a successful sign-in refreshes the indicator and offers the upload; closing
                // the dialog does neither.
                if (loginDialog.LoggedIn)
                {
                    UpdateCloudStatus();
                    await OfferCloudSync();
                }
                return;
            }

            // When logged in, show menu with cloud options
            ShowCloudMenu();
        }

        /// <summary>
        /// Builds a new context menu on each click with upload, open, settings upload, settings
        /// download and sign-out commands. The menu is opened by setting IsOpen without a placement
        /// target, so it appears at the mouse pointer.
        /// </summary>
        private void ShowCloudMenu()
        {
            var menu = new ContextMenu();

            var syncProjectItem = new MenuItem { Header = "Sync Current Project to Cloud" };
            syncProjectItem.Click += async (s, args) =>
            {
                var project = ProjectService.Instance.CurrentProject;
                if (project == null)
                {
                    ThemedMessageBox.Show("No project is currently open.", "No Project", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Upload results come back as a success flag and message, so failures are shown
                // rather than thrown.
                var (success, message) = await FirebaseService.Instance.SaveProjectToCloudAsync(project);
                if (success)
                {
                    ThemedMessageBox.Show("Project synced to cloud successfully!", "Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ThemedMessageBox.Show($"Sync failed: {message}", "Sync Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            menu.Items.Add(syncProjectItem);

            var openFromCloudItem = new MenuItem { Header = "Open Project from Cloud" };
            openFromCloudItem.Click += async (s, args) =>
            {
                await OpenFromCloud();
            };
            menu.Items.Add(openFromCloudItem);

            menu.Items.Add(new Separator());

            var syncSettingsItem = new MenuItem { Header = "Sync Settings to Cloud" };
            syncSettingsItem.Click += async (s, args) =>
            {
                var (success, message) = await FirebaseService.Instance.SaveSettingsToCloudAsync(SettingsService.Instance.Settings);
                if (success)
                {
                    ThemedMessageBox.Show("Settings synced to cloud!", "Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ThemedMessageBox.Show($"Failed to sync settings: {message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            menu.Items.Add(syncSettingsItem);

            var loadSettingsItem = new MenuItem { Header = "Download Settings from Cloud" };
            loadSettingsItem.Click += async (s, args) =>
            {
                // Download copies only the company and default-author fields into the local
                // settings and saves them; all other local settings stay as they were.
                var cloudSettings = await FirebaseService.Instance.GetCloudSettingsAsync();
                if (cloudSettings != null)
                {
                    SettingsService.Instance.Settings.CompanyName = cloudSettings.CompanyName;
                    SettingsService.Instance.Settings.CompanyPhone = cloudSettings.CompanyPhone;
                    SettingsService.Instance.Settings.CompanyEmail = cloudSettings.CompanyEmail;
                    SettingsService.Instance.Settings.CompanyAddress = cloudSettings.CompanyAddress;
                    SettingsService.Instance.Settings.CompanyWebsite = cloudSettings.CompanyWebsite;
                    SettingsService.Instance.Settings.DefaultAuthor = cloudSettings.DefaultAuthor;
                    SettingsService.Instance.Settings.CompanyLogoBase64 = cloudSettings.CompanyLogoBase64;
                    SettingsService.Instance.SaveSettings();
                    ThemedMessageBox.Show("Settings downloaded from cloud!", "Download Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ThemedMessageBox.Show("No settings found in cloud.", "Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            menu.Items.Add(loadSettingsItem);

            menu.Items.Add(new Separator());

            var logoutItem = new MenuItem { Header = "Sign Out" };
            logoutItem.Click += (s, args) =>
            {
                // Signing out raises AuthStateChanged, which updates the cloud indicator through
                // the constructor's subscription.
                FirebaseService.Instance.Logout();
                ThemedMessageBox.Show("Signed out successfully.", "Signed Out", MessageBoxButton.OK, MessageBoxImage.Information);
            };
            menu.Items.Add(logoutItem);

            menu.IsOpen = true;
        }

        /// <summary>
        /// Offered once right after sign-in; does nothing when no project is open.
        /// </summary>
        private async Task OfferCloudSync()
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null) return;

            if (ThemedMessageBox.Show("Would you like to sync your current project to the cloud?",
                "Sync Project", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var (success, message) = await FirebaseService.Instance.SaveProjectToCloudAsync(project);
                if (success)
                {
                    ThemedMessageBox.Show("Project synced to cloud!", "Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ThemedMessageBox.Show($"Sync failed: {message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Lists the projects stored in the cloud, lets the user pick one and downloads it. The
        /// unsaved-changes prompt comes after the download and before the current project is
        /// replaced, and the history is cleared because the downloaded project is unrelated. Any
        /// exception on the way is reported.
        /// </summary>
        private async Task OpenFromCloud()
        {
            try
            {
                if (!FirebaseService.Instance.IsLoggedIn)
                {
                    ThemedMessageBox.Show("Please log in first to access cloud projects.",
                        "Not Logged In", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var cloudProjects = await FirebaseService.Instance.GetCloudProjectsAsync();
                if (cloudProjects == null || cloudProjects.Count == 0)
                {
                    ThemedMessageBox.Show("No projects found in cloud.", "No Projects", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new CloudProjectsDialog(cloudProjects);
                dialog.Owner = this;
                if (dialog.ShowDialog() == true && dialog.SelectedProject != null)
                {
                    // Both the Id and the JsonData of the listed entry are passed to the download
                    // call.
                    var project = await FirebaseService.Instance.DownloadProjectAsync(dialog.SelectedProject.Id, dialog.SelectedProject.JsonData);
                    if (project != null)
                    {
                        if (!ConfirmReplaceProject())
                            return;
                        _undoManager.Clear();
                        ProjectService.Instance.SetCurrentProject(project);
                        UpdateUI();
                    }
                    else
                    {
                        ThemedMessageBox.Show("Failed to load project from cloud.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error opening from cloud: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Excel-like Grid Navigation

        /// <summary>
        /// Spreadsheet-style keyboard handling for the pin grid, in the tunnelling phase before the
        /// focused editor sees the key. Checks run in order: keys left to an open autocomplete
        /// popup, arrow and Enter handling on dropdown columns, typing into a dropdown cell, Tab to
        /// commit and move, keys left to a focused editor, typing to start an edit, then Enter and
        /// Down to move and edit.
        /// </summary>
        private void PinGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // If autocomplete is open, let it handle Up/Down/Enter/Escape keys
            if (AutoCompletePopup.IsOpen)
            {
                // With the popup open these keys must reach EditingTextBox_PreviewKeyDown, which
                // runs after this handler because it sits on the descendant text box.
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Enter || e.Key == Key.Escape)
                {
                    return; // Let the autocomplete handle these
                }
            }

            var currentCellInfo = PinGrid.CurrentCell;
            // An empty key for the pin number column and any column outside the four named ones.
            var currentColumn = ColumnKey(currentCellInfo.Column);

            // Dropdown columns: handle Up/Down/Enter to open and select, plus any typed letter
            bool isDropdownColumn = currentColumn == "WIRE COLOR" || currentColumn == "FUNCTION" || currentColumn == "SYSTEM";

            // Dropdown columns are WIRE COLOR, FUNCTION and SYSTEM.
            if (isDropdownColumn)
            {
                // Handle Up/Down/Enter specially - open dropdown, select item and close
                if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Enter)
                {
                    // No ComboBox yet means the cell is not editing: the intent is stored and
                    // editing starts, and ComboBox_Loaded opens the list and acts on the flags.
                    var comboBox = FindComboBoxInCurrentCell();
                    if (comboBox == null)
                    {
                        _pendingOpenDropdown = true;
                        _pendingSelectFirstItem = e.Key == Key.Down;
                        PinGrid.BeginEdit();
                        e.Handled = true;
                        return;
                    }

                    if (!comboBox.IsDropDownOpen)
                    {
                        comboBox.IsDropDownOpen = true;
                    }

                    if (e.Key == Key.Down)
                    {
                        if (comboBox.Items.Count > 0)
                        {
                            // Raised while SelectedIndex changes so the filter handler does not
                            // narrow the list to the item now shown. Example: with five items and
                            // index 2, Down moves to 3; at index 4 it stays.
                            _isNavigatingDropdown = true;
                            if (comboBox.SelectedIndex < comboBox.Items.Count - 1)
                            {
                                comboBox.SelectedIndex++;
                            }
                            else if (comboBox.SelectedIndex == -1)
                            {
                                comboBox.SelectedIndex = 0;
                            }
                            _isNavigatingDropdown = false;
                        }
                        e.Handled = true;
                        return;
                    }
                    else if (e.Key == Key.Up)
                    {
                        // Up stops at the first item and does nothing when nothing is highlighted.
                        if (comboBox.Items.Count > 0 && comboBox.SelectedIndex > 0)
                        {
                            _isNavigatingDropdown = true;
                            comboBox.SelectedIndex--;
                            _isNavigatingDropdown = false;
                        }
                        e.Handled = true;
                        return;
                    }
                    else if (e.Key == Key.Enter)
                    {
                        // Close dropdown and set text to selected item
                        if (comboBox.SelectedIndex >= 0)
                        {
                            // Enter copies the highlighted item into the text and closes the list;
                            // the key is handled, so the grid does not commit or move on this
                            // press.
                            var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
                            if (textBox != null)
                            {
                                textBox.Text = comboBox.SelectedItem?.ToString() ?? textBox.Text;
                                textBox.CaretIndex = textBox.Text.Length;
                            }
                        }
                        comboBox.IsDropDownOpen = false;
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Handle text input for dropdown cells (WIRE COLOR, FUNCTION, SYSTEM)
            if (isDropdownColumn && IsTextKey(e.Key))
            {
                // Typing on a dropdown cell that is not editing stores the character and starts an
                // edit; once a ComboBox exists the key falls through to the focused editor below.
                var comboBox = FindComboBoxInCurrentCell();
                if (comboBox == null)
                {
                    _pendingKeyInput = KeyToString(e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                    PinGrid.BeginEdit();
                    e.Handled = true;
                    return;
                }
            }

            // Handle Tab key - move to next cell and start editing
            if (e.Key == Key.Tab && !AutoCompletePopup.IsOpen)
            {
                // Tab is handled here only while the popup is closed; focus inside the grid is
                // required so Tab from elsewhere is left alone.
                var focused = Keyboard.FocusedElement as UIElement;
                if (focused != null && focused.IsKeyboardFocusWithin)
                {
                    // For ComboBox columns, save text and move to next cell
                    if (isDropdownColumn)
                    {
                        // For dropdown columns the highlighted item becomes the text before
                        // committing, so tabbing away keeps the highlighted value.
                        var comboBox = FindComboBoxInCurrentCell();
                        if (comboBox != null && comboBox.SelectedIndex >= 0)
                        {
                            var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
                            if (textBox != null)
                            {
                                textBox.Text = comboBox.SelectedItem?.ToString() ?? textBox.Text;
                            }
                        }
                        // Commit and move to next cell
                        PinGrid.CommitEdit();
                        e.Handled = true;
                        // Move to next cell and start editing
                        var direction = !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : -1;
                        // Shift+Tab moves backwards, plain Tab forwards, wrapping between rows.
                        MoveToCellAndEdit(direction);
                        return;
                    }
                    // For regular cells (PIN #, NOTES)
                    PinGrid.CommitEdit();
                    // Pin number and notes cells commit and move the same way, without the
                    // dropdown step.
                    e.Handled = true;
                    var direction2 = !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : -1;
                    MoveToCellAndEdit(direction2);
                    return;
                }
            }

            // Allow normal keyboard handling for ComboBox navigation
            if (Keyboard.FocusedElement is ComboBox && !isDropdownColumn)
            {
                // A focused ComboBox in a non-dropdown column keeps its own key handling.
                return;
            }

            // If a regular TextBox is focused, allow chars
            if (Keyboard.FocusedElement is TextBox)
            {
                // An editing text box receives keys normally, including Enter, which the grid then
                // handles itself.
                return;
            }

            // Start editing and type character - applies to ANY letter or number key
            if (IsTextKey(e.Key))
            {
                // Typing on a cell that is not editing starts an edit and carries the character
                // into the editor, which replaces the cell's value.
                var cellInfo = PinGrid.CurrentCell;
                if (cellInfo.Column != null && cellInfo.Item != null)
                {
                    _pendingKeyInput = KeyToString(e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                    PinGrid.BeginEdit();
                    e.Handled = true;
                    return;
                }
            }

            // Enter key - move to next cell and start editing
            if (e.Key == Key.Enter)
            {
                // Reached only when no text box has focus: Enter moves to the next cell and starts
                // editing, with Shift+Enter moving back.
                e.Handled = true;
                // Shift+Enter moves back, Enter moves forward
                var direction = !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : -1;
                MoveToCellAndEdit(direction);
                return;
            }

            // Down arrow - same column one row down
            if (e.Key == Key.Down)
            {
                // Down moves to the same column one row down and starts editing; Up is left to the
                // grid's default handling.
                e.Handled = true;
                MoveToRowAndEdit(1);
            }
        }

        /// <summary>
        /// Finds the ComboBox of the cell being edited. The focused element is checked first, since
        /// focus usually sits in the ComboBox's inner text box; otherwise it searches the current
        /// cell's visual tree. Returns null when the cell is not editing or its row container is
        /// not generated.
        /// </summary>
        private ComboBox FindComboBoxInCurrentCell()
        {
            // Try to find the ComboBox from the focused element first
            if (Keyboard.FocusedElement is DependencyObject focused)
            {
                var focusedComboBox = focused as ComboBox;
                if (focusedComboBox != null) return focusedComboBox;

                var parentCombo = FindParent<ComboBox>(focused);
                if (parentCombo != null) return parentCombo;
            }

            // Fall back to visual tree search using the current cell
            var currentCell = PinGrid.CurrentCell;
            if (currentCell.Column == null || currentCell.Item == null)
                return null;

            // ContainerFromItem returns null for rows that are not realised, such as rows scrolled
            // out of view.
            var row = PinGrid.ItemContainerGenerator.ContainerFromItem(currentCell.Item) as DataGridRow;
            if (row == null) return null;

            var cellsPresenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
            if (cellsPresenter == null) return null;

            // The cell container is looked up by the column's position in the Columns collection.
            var columnIndex = PinGrid.Columns.IndexOf(currentCell.Column);
            var cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
            if (cell == null) return null;

            return FindVisualChild<ComboBox>(cell);
        }

        /// <summary>
        /// No work is done on cell selection changes.
        /// </summary>
        private void PinGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
        }

        /// <summary>
        /// Keys that count as typing: they start an edit on a cell that is not editing. Letters,
        /// top-row and keypad digits, space and a set of punctuation keys qualify; anything else,
        /// such as F-keys or arrows, does not.
        /// </summary>
        private bool IsTextKey(Key key)
        {
            // Letters A-Z
            if (key >= Key.A && key <= Key.Z) return true;
            // Top row numbers 0-9
            if (key >= Key.D0 && key <= Key.D9) return true;
            // Numpad numbers
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return true;
            // Space
            if (key == Key.Space) return true;
            // Punctuation
            if (key == Key.OemMinus || key == Key.OemPlus || key == Key.OemPeriod || key == Key.OemComma)
                return true;
            if (key == Key.OemQuestion || key == Key.OemPipe || key == Key.OemSemicolon)
                return true;
            if (key == Key.OemQuotes || key == Key.OemTilde || key == Key.OemOpenBrackets || key == Key.OemCloseBrackets)
                return true;
            return false;
        }

        /// <summary>
        /// Maps a key and the shift state to the character it types, using a fixed mapping rather
        /// than the active keyboard layout. Examples: Shift+D2 gives "@", D7 gives "7", A without
        /// Shift gives "a", which the editors then uppercase. Keys outside the mapping give an
        /// empty string.
        /// </summary>
        private string KeyToString(Key key, bool shift)
        {
            // Convert key to actual character
            if (key >= Key.A && key <= Key.Z)
            {
                // The WPF Key enum has A to Z, D0 to D9 and NumPad0 to NumPad9 as consecutive
                // values, so subtracting the first member gives the offset.
                char baseChar = (char)('A' + (key - Key.A));
                return shift ? baseChar.ToString() : baseChar.ToString().ToLower();
            }
            if (key >= Key.D0 && key <= Key.D9)
            {
                // Number keys with or without shift
                if (shift)
                {
                    // Indexed by digit, so Shift+D0 gives ")" and Shift+D9 gives "(".
                    char[] shiftNumbers = { ')', '!', '@', '#', '$', '%', '^', '&', '*', '(' };
                    return shiftNumbers[key - Key.D0].ToString();
                }
                return ((char)('0' + (key - Key.D0))).ToString();
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                // Keypad digits ignore Shift and always give the digit.
                return ((char)('0' + (key - Key.NumPad0))).ToString();
            }
            if (key == Key.Space) return " ";
            if (key == Key.OemMinus) return shift ? "_" : "-";
            if (key == Key.OemPlus) return shift ? "+" : "=";
            if (key == Key.OemPeriod) return shift ? ">" : ".";
            if (key == Key.OemComma) return shift ? "<" : ",";

            return "";
        }

        /// <summary>
        /// Moves to the next or previous visible column and starts editing, wrapping to the first
        /// column of the next row or the last column of the previous row. Example: with five
        /// visible columns, Tab at column 4 of row 2 goes to column 0 of row 3; Shift+Tab at column
        /// 0 of row 0 would leave the grid, so nothing moves.
        /// </summary>
        private void MoveToCellAndEdit(int direction)
        {
            var currentCell = PinGrid.CurrentCell;
            if (currentCell.Column == null) return;

            var columns = PinGrid.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
            var currentColIndex = columns.IndexOf(currentCell.Column);
            var currentRowIndex = PinGrid.Items.IndexOf(currentCell.Item);

            var newCol = currentColIndex + direction;
            var newRow = currentRowIndex;

            if (newCol >= columns.Count)
            {
                newCol = 0;
                newRow++;
            }
            else if (newCol < 0)
            {
                newCol = columns.Count - 1;
                newRow--;
            }

            // Moving past the first or last row does nothing rather than wrapping around the grid.
            if (newRow < 0 || newRow >= PinGrid.Items.Count)
                return;

            var newItem = PinGrid.Items[newRow];
            var newColumn = columns[newCol];

            // The cell becomes current and the only selected cell, so the grid's selection follows
            // the keyboard.
            PinGrid.CurrentCell = new DataGridCellInfo(newItem, newColumn);
            PinGrid.SelectedCells.Clear();
            PinGrid.SelectedCells.Add(PinGrid.CurrentCell);

            // Start editing once the new cell is current
            Dispatcher.BeginInvoke(new Action(() => PinGrid.BeginEdit()), DispatcherPriority.Input);
        }

        /// <summary>
        /// Moves one row in the same column and starts editing; at the first or last row nothing
        /// happens.
        /// </summary>
        private void MoveToRowAndEdit(int direction)
        {
            var currentCell = PinGrid.CurrentCell;
            if (currentCell.Column == null) return;

            var currentRowIndex = PinGrid.Items.IndexOf(currentCell.Item);
            var newRow = currentRowIndex + direction;

            if (newRow < 0 || newRow >= PinGrid.Items.Count)
                return;

            var newItem = PinGrid.Items[newRow];

            PinGrid.CurrentCell = new DataGridCellInfo(newItem, currentCell.Column);
            PinGrid.SelectedCells.Clear();
            PinGrid.SelectedCells.Add(PinGrid.CurrentCell);

            // Start editing once the new cell is current
            Dispatcher.BeginInvoke(new Action(() => PinGrid.BeginEdit()), DispatcherPriority.Input);
        }

        /// <summary>
        /// Runs once the grid has created the editing element. For text boxes it uppercases input,
        /// inserts a pending typed character and wires the autocomplete popup for FUNCTION, SYSTEM
        /// and NOTES; for a ComboBox it inserts the pending character and focuses the inner text
        /// box afterwards, once the template is ready.
        /// </summary>
        private void PinGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Track which column we're editing
            _activeColumnName = ColumnKey(e.Column);

            // Initialize TextBox for editing - uppercase all input
            if (e.EditingElement is TextBox textBox)
            {
                // Upper-case conversion applies to what the user types into this editor.
                textBox.CharacterCasing = CharacterCasing.Upper;

                if (!string.IsNullOrEmpty(_pendingKeyInput))
                {
                    // The pending character replaces the cell text, as typing over a spreadsheet
                    // cell does: a cell holding "12" becomes "5" after pressing 5.
                    textBox.Text = _pendingKeyInput.ToUpper();
                    textBox.CaretIndex = textBox.Text.Length;
                    _pendingKeyInput = null;
                }

                // Only FUNCTION, SYSTEM and NOTES get autocomplete
                if (_activeColumnName != "FUNCTION" && _activeColumnName != "SYSTEM" && _activeColumnName != "NOTES")
                {
                    // No autocomplete for other columns such as the pin number; clearing the field
                    // also keeps CellEditEnding from learning their values.
                    _activeEditingTextBox = null;
                    return;
                }

                // Track this TextBox for autocomplete
                _activeEditingTextBox = textBox;
                // These three subscriptions are removed again in PinGrid_CellEditEnding.
                _activeEditingTextBox.TextChanged += EditingTextBox_TextChanged;
                _activeEditingTextBox.PreviewKeyDown += EditingTextBox_PreviewKeyDown;
                _activeEditingTextBox.LostFocus += EditingTextBox_LostFocus;
            }
            // Handle ComboBox
            else if (e.EditingElement is ComboBox editCombo)
            {
                if (!string.IsNullOrEmpty(_pendingKeyInput))
                {
                    // The pending character becomes the ComboBox's initial text.
                    editCombo.Text = _pendingKeyInput;
                    _pendingKeyInput = null;
                }
                // Focus the textbox inside the ComboBox
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Deferred at Input priority, after the editing element is in the tree and its
                    // template is applied, so the inner text box can be found and focused.
                    var tb = editCombo.Template.FindName("PART_EditableTextBox", editCombo) as TextBox;
                    if (tb != null)
                    {
                        tb.Focus();
                        tb.SelectAll();
                    }
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Filters the learned list for the active column by prefix, keeps at most 8, and shows
        /// them in the popup under the editor. The popup is hidden when nothing matches or when the
        /// only match equals the typed text. Example: "IGN" with learned "IGN 12V" and "IGNITION"
        /// shows both; typing "IGNITION" in full hides it if that is the only match.
        /// </summary>
        private void EditingTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Text written from a popup choice must not reopen the popup.
            if (_isSelectingFromList || _activeEditingTextBox == null) return;

            var text = _activeEditingTextBox.Text;
            if (string.IsNullOrEmpty(text) || text.Length < 1)
            {
                AutoCompletePopup.IsOpen = false;
                return;
            }

            IEnumerable<string> items;
            if (_activeColumnName == "NOTES")
            {
                items = AutoCompleteData.Notes.Where(n => n.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            }
            else if (_activeColumnName == "FUNCTION")
            {
                items = AutoCompleteData.Functions.Where(f => f.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            }
            else if (_activeColumnName == "SYSTEM")
            {
                items = AutoCompleteData.SignalTypes.Where(s => s.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            }
            else return;

            // Take(8) stops enumerating after eight matches, keeping the popup short.
            var filtered = items.Take(8).ToList();
            if (filtered.Count > 0)
            {
                // Don't show if single item exactly matches what's typed
                if (filtered.Count == 1 && filtered[0].Equals(text, StringComparison.OrdinalIgnoreCase))
                {
                    AutoCompletePopup.IsOpen = false;
                }
                else
                {
                    AutoCompleteList.ItemsSource = filtered;
                    // Nothing is highlighted at first, so Enter or Tab without arrowing keeps the
                    // typed text.
                    AutoCompleteList.SelectedIndex = -1;
                    // Position popup below the editing cell
                    var point = _activeEditingTextBox.TranslatePoint(new Point(0, _activeEditingTextBox.ActualHeight), PinGrid);
                    // The offsets are computed in PinGrid coordinates at the bottom-left corner of
                    // the editing text box.
                    AutoCompletePopup.HorizontalOffset = point.X;
                    AutoCompletePopup.VerticalOffset = point.Y;
                    AutoCompletePopup.IsOpen = true;
                }
            }
            else
            {
                AutoCompletePopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Keys while the free-text popup is open: arrows move the highlight, Enter and Tab accept
        /// a highlighted item, Escape closes. Tab is not marked handled, so the grid still moves to
        /// the next cell after the choice is written.
        /// </summary>
        private void EditingTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!AutoCompletePopup.IsOpen) return;

            if (e.Key == Key.Down)
            {
                if (AutoCompleteList.SelectedIndex < AutoCompleteList.Items.Count - 1)
                    AutoCompleteList.SelectedIndex++;
                // Down stops at the last item; the key is always consumed so the grid does not
                // move rows.
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (AutoCompleteList.SelectedIndex > 0)
                    AutoCompleteList.SelectedIndex--;
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                if (AutoCompleteList.SelectedIndex >= 0)
                {
                    SelectAutoCompleteItem();
                }
                else
                {
                    AutoCompletePopup.IsOpen = false;
                }
                // Don't handle Tab - let it move to next cell
            }
            else if (e.Key == Key.Enter)
            {
                if (AutoCompleteList.SelectedIndex >= 0)
                {
                    SelectAutoCompleteItem();
                    // Enter is consumed only when an item was accepted; with no highlight it
                    // reaches the grid, which commits the edit.
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                AutoCompletePopup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing is deferred at Background priority so a click on a popup item can be processed
        /// first; if the mouse is over the list the popup stays open.
        /// </summary>
        private void EditingTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Delay to allow click on popup item; only close if mouse isn't over the popup
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!AutoCompleteList.IsMouseOver)
                {
                    AutoCompletePopup.IsOpen = false;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Mouse choice from the popup: writes the item into the editor with the selecting guard
        /// raised, closes the popup and gives focus back so the edit continues.
        /// </summary>
        private void AutoCompleteItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem item && item.Content != null && _activeEditingTextBox != null)
            {
                _isSelectingFromList = true;
                _activeEditingTextBox.Text = item.Content.ToString();
                _activeEditingTextBox.CaretIndex = _activeEditingTextBox.Text.Length;
                AutoCompletePopup.IsOpen = false;
                _isSelectingFromList = false;
                _activeEditingTextBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keyboard choice from the popup, the same steps as the click handler but using the
        /// highlighted item.
        /// </summary>
        private void SelectAutoCompleteItem()
        {
            if (AutoCompleteList.SelectedItem != null && _activeEditingTextBox != null)
            {
                _isSelectingFromList = true;
                _activeEditingTextBox.Text = AutoCompleteList.SelectedItem.ToString();
                _activeEditingTextBox.CaretIndex = _activeEditingTextBox.Text.Length;
                AutoCompletePopup.IsOpen = false;
                _isSelectingFromList = false;
                _activeEditingTextBox.Focus();
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// The search bar only makes sense with a project to search, so it is collapsed on the
        /// start screen.
        /// </summary>
        private void UpdateSearchBarVisibility()
        {
            SearchBarContainer.Visibility = ProjectService.Instance.CurrentProject != null
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the placeholder and clear button from the raw text, then searches;
        /// whitespace-only text closes the results without searching.
        /// </summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var text = SearchBox.Text;
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            ClearSearchButton.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

            if (string.IsNullOrWhiteSpace(text) || text.Length < 1)
            {
                SearchResultsPopup.IsOpen = false;
                return;
            }

            PerformSearch(text);
        }

        /// <summary>
        /// Case-insensitive substring search over the open project. Each connector gives at most
        /// one connector result, from the first field that matches in the order name, part number,
        /// manufacturer, location, and each pin at most one pin result, from function, signal type,
        /// wire colour or notes. Results keep project order and are cut to 20. Example: "abs"
        /// matching a connector named "ABS Module" and two pin functions gives three results.
        /// </summary>
        private void PerformSearch(string searchText)
        {
            var project = ProjectService.Instance.CurrentProject;
            if (project == null) return;

            var results = new List<SearchResult>();
            var searchLower = searchText.ToLower();

            foreach (var connector in project.Connectors)
            {
                // Search connector properties
                if (connector.Name?.ToLower().Contains(searchLower) == true)
                {
                    // The subtitle uses the description, else the manufacturer; an empty but
                    // non-null description gives just "Connector - ".
                    results.Add(new SearchResult
                    {
                        Type = SearchResultType.Connector,
                        Icon = "\uE950",
                        Title = connector.Name,
                        Subtitle = "Connector - " + (connector.Description ?? connector.Manufacturer ?? ""),
                        Connector = connector
                    });
                }
                else if (connector.PartNumber?.ToLower().Contains(searchLower) == true)
                {
                    results.Add(new SearchResult
                    {
                        Type = SearchResultType.Connector,
                        Icon = "\uE950",
                        Title = connector.Name + " (P/N: " + connector.PartNumber + ")",
                        Subtitle = "Connector - Part Number match",
                        Connector = connector
                    });
                }
                else if (connector.Manufacturer?.ToLower().Contains(searchLower) == true)
                {
                    results.Add(new SearchResult
                    {
                        Type = SearchResultType.Connector,
                        Icon = "\uE950",
                        Title = connector.Name,
                        Subtitle = "Connector - Manufacturer: " + connector.Manufacturer,
                        Connector = connector
                    });
                }
                else if (connector.Location?.ToLower().Contains(searchLower) == true)
                {
                    results.Add(new SearchResult
                    {
                        Type = SearchResultType.Connector,
                        Icon = "\uE950",
                        Title = connector.Name,
                        Subtitle = "Location: " + connector.Location,
                        Connector = connector
                    });
                }

                // Search pins within connector
                foreach (var pin in connector.Pins)
                {
                    // Pins are searched whether or not their connector matched, so one connector
                    // can yield a connector result and several pin results.
                    if (pin.Function?.ToLower().Contains(searchLower) == true)
                    {
                        results.Add(new SearchResult
                        {
                            Type = SearchResultType.Pin,
                            Icon = "\uE8A1",
                            Title = $"Pin {pin.PinNumber}: {pin.Function}",
                            Subtitle = $"{connector.Name} - Wire: {pin.WireColor ?? "N/A"}{(string.IsNullOrEmpty(pin.SignalType) ? "" : " - " + pin.SignalType)}",
                            Connector = connector,
                            Pin = pin
                        });
                    }
                    else if (pin.SignalType?.ToLower().Contains(searchLower) == true)
                    {
                        results.Add(new SearchResult
                        {
                            Type = SearchResultType.Pin,
                            Icon = "\uE8A1",
                            Title = $"Pin {pin.PinNumber}: {pin.SignalType}",
                            Subtitle = $"{connector.Name} - {pin.Function ?? "N/A"}",
                            Connector = connector,
                            Pin = pin
                        });
                    }
                    else if (pin.WireColor?.ToLower().Contains(searchLower) == true)
                    {
                        results.Add(new SearchResult
                        {
                            Type = SearchResultType.Pin,
                            Icon = "\uE8A1",
                            Title = $"Pin {pin.PinNumber}: {pin.WireColor}",
                            Subtitle = $"{connector.Name} - {pin.Function}",
                            Connector = connector,
                            Pin = pin
                        });
                    }
                    else if (pin.Notes?.ToLower().Contains(searchLower) == true)
                    {
                        results.Add(new SearchResult
                        {
                            Type = SearchResultType.Pin,
                            Icon = "\uE8A1",
                            Title = $"Pin {pin.PinNumber}: {pin.Function ?? "N/A"}",
                            Subtitle = $"{connector.Name} - Note: {pin.Notes}",
                            Connector = connector,
                            Pin = pin
                        });
                    }
                }
            }

            // Show results
            var limitedResults = results.Take(20).ToList();
            // The popup opens in both branches, so an empty search shows the "no results" text
            // instead of closing.
            if (limitedResults.Count > 0)
            {
                SearchResultsList.ItemsSource = limitedResults;
                SearchResultsList.SelectedIndex = -1;
                NoSearchResultsText.Visibility = Visibility.Collapsed;
                SearchResultsPopup.IsOpen = true;
            }
            else
            {
                SearchResultsList.ItemsSource = null;
                NoSearchResultsText.Visibility = Visibility.Visible;
                SearchResultsPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Keys while results are open: arrows move the highlight, Enter opens the highlighted
        /// result, Escape closes the popup and clears the text.
        /// </summary>
        private void SearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!SearchResultsPopup.IsOpen) return;

            if (e.Key == Key.Down)
            {
                if (SearchResultsList.SelectedIndex < SearchResultsList.Items.Count - 1)
                    SearchResultsList.SelectedIndex++;
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (SearchResultsList.SelectedIndex > 0)
                    SearchResultsList.SelectedIndex--;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                if (SearchResultsList.SelectedIndex >= 0)
                {
                    NavigateToSearchResult(SearchResultsList.SelectedItem as SearchResult);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                SearchResultsPopup.IsOpen = false;
                SearchBox.Text = "";
                e.Handled = true;
            }
        }

        /// <summary>
        /// Refocusing the box re-runs the search so results reappear for text that is already
        /// there.
        /// </summary>
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            SearchPlaceholder.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                PerformSearch(SearchBox.Text);
            }
        }

        /// <summary>
        /// The placeholder returns only for truly empty text; closing is deferred so a click on a
        /// result can register first.
        /// </summary>
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchPlaceholder.Visibility = Visibility.Visible;
            }

            // Delay closing to allow click on results
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SearchResultsList.IsMouseOver)
                {
                    SearchResultsPopup.IsOpen = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which closes results; focus goes back to the box
        /// for a new search.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            SearchResultsPopup.IsOpen = false;
            SearchBox.Focus();
        }

        /// <summary>
        /// Mouse selection of a result; the ListBoxItem's DataContext is the SearchResult.
        /// </summary>
        private void SearchResultItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem item && item.DataContext is SearchResult result)
            {
                NavigateToSearchResult(result);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Jumps to a result: selects its connector, switches to the Detail tab and, for a pin
        /// result, selects that pin's row in the grid. The search text is then cleared and the
        /// popup closed.
        /// </summary>
        private void NavigateToSearchResult(SearchResult result)
        {
            if (result == null) return;

            // Select the connector (always switch to Detail tab)
            ConnectorList.SelectedItem = result.Connector;
            LeftPanelTabs.SelectedIndex = 1;

            // If it's a pin result, scroll to and highlight the pin
            if (result.Type == SearchResultType.Pin && result.Pin != null)
            {
                // Called explicitly so the grid holds the target connector's pins even when that
                // connector was already selected and no SelectionChanged fired.
                UpdatePinGrid();

                // Find and select the pin in the grid
                foreach (var item in PinGrid.Items)
                {
                    // Rows are matched by pin number, so when two pins share a number the first is
                    // selected.
                    if (item is Pin p && p.PinNumber == result.Pin.PinNumber)
                    {
                        PinGrid.ScrollIntoView(item);
                        if (PinGrid.Columns.Count > 0)
                        {
                            // The first column of the matching row becomes the current and only
                            // selected cell.
                            PinGrid.CurrentCell = new DataGridCellInfo(item, PinGrid.Columns[0]);
                            PinGrid.SelectedCells.Clear();
                            PinGrid.SelectedCells.Add(PinGrid.CurrentCell);
                        }
                        break;
                    }
                }
            }

            // Close search
            SearchResultsPopup.IsOpen = false;
            SearchBox.Text = "";
        }

        #endregion

        #region Connector Info AutoComplete

        /// <summary>
        /// Separate autocomplete state for the connector detail boxes; one popup serves both the
        /// Location and Manufacturer boxes, and these fields record which box is using it.
        /// </summary>
        private TextBox _activeConnectorInfoTextBox;
        private string _activeConnectorInfoField;
        private bool _isSelectingConnectorInfoFromList;

        /// <summary>
        /// Forwards to ConnectorInfo_Changed first, which stores the value and takes the undo
        /// snapshot, then shows location suggestions unless the text was written programmatically.
        /// </summary>
        private void ConnectorLocationBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectorInfo_Changed(sender, e);
            if (_isSelectingConnectorInfoFromList || _isUpdating) return;

            _activeConnectorInfoTextBox = ConnectorLocationBox;
            _activeConnectorInfoField = "Location";
            ShowConnectorInfoAutoComplete(ConnectorLocationBox.Text, AutoCompleteData.Locations);
        }

        /// <summary>
        /// Same as the location handler, using the learned manufacturer list.
        /// </summary>
        private void ConnectorManufacturerBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectorInfo_Changed(sender, e);
            if (_isSelectingConnectorInfoFromList || _isUpdating) return;

            _activeConnectorInfoTextBox = ConnectorManufacturerBox;
            _activeConnectorInfoField = "Manufacturer";
            ShowConnectorInfoAutoComplete(ConnectorManufacturerBox.Text, AutoCompleteData.Manufacturers);
        }

        /// <summary>
        /// Prefix-filters the given list, keeping at most 8 matches, and opens the popup under the
        /// active box. It hides the popup on empty text, on no matches, or when the single match
        /// equals the typed text.
        /// </summary>
        private void ShowConnectorInfoAutoComplete(string text, IEnumerable<string> sourceList)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 1)
            {
                ConnectorInfoAutoCompletePopup.IsOpen = false;
                return;
            }

            var filtered = sourceList
                .Where(item => item.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                .Take(8)
                .ToList();

            if (filtered.Count > 0)
            {
                if (filtered.Count == 1 && filtered[0].Equals(text, StringComparison.OrdinalIgnoreCase))
                {
                    ConnectorInfoAutoCompletePopup.IsOpen = false;
                }
                else
                {
                    ConnectorInfoAutoCompleteList.ItemsSource = filtered;
                    ConnectorInfoAutoCompleteList.SelectedIndex = -1;
                    _activeConnectorInfoTextBox.TranslatePoint(new Point(0, _activeConnectorInfoTextBox.ActualHeight), (UIElement)_activeConnectorInfoTextBox.Parent);
                    // The popup is anchored to the box being typed in with Bottom placement, so it
                    // appears directly below whichever of the two boxes is active.
                    ConnectorInfoAutoCompletePopup.PlacementTarget = (UIElement)_activeConnectorInfoTextBox;
                    ConnectorInfoAutoCompletePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    ConnectorInfoAutoCompletePopup.IsOpen = true;
                }
            }
            else
            {
                ConnectorInfoAutoCompletePopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Same key scheme as the grid popup: arrows move, Enter and Tab accept a highlighted item,
        /// Escape closes; Tab is not handled, so focus still moves to the next box.
        /// </summary>
        private void ConnectorInfoBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!ConnectorInfoAutoCompletePopup.IsOpen) return;

            if (e.Key == Key.Down)
            {
                if (ConnectorInfoAutoCompleteList.SelectedIndex < ConnectorInfoAutoCompleteList.Items.Count - 1)
                {
                    ConnectorInfoAutoCompleteList.SelectedIndex++;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (ConnectorInfoAutoCompleteList.SelectedIndex > 0)
                {
                    ConnectorInfoAutoCompleteList.SelectedIndex--;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                if (ConnectorInfoAutoCompleteList.SelectedIndex >= 0)
                {
                    SelectConnectorInfoAutoCompleteItem();
                }
                else
                {
                    ConnectorInfoAutoCompletePopup.IsOpen = false;
                }
            }
            else if (e.Key == Key.Enter)
            {
                if (ConnectorInfoAutoCompleteList.SelectedIndex >= 0)
                {
                    SelectConnectorInfoAutoCompleteItem();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                ConnectorInfoAutoCompletePopup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Deferred so a click on a suggestion can finish first. When the mouse is not over the
        /// list the popup closes and the text of the box that last received typing is learned into
        /// Locations or Manufacturers if it has more than two characters.
        /// </summary>
        private void ConnectorInfoBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ConnectorInfoAutoCompleteList.IsMouseOver)
                {
                    ConnectorInfoAutoCompletePopup.IsOpen = false;

                    if (_activeConnectorInfoTextBox != null)
                    {
                        var val = _activeConnectorInfoTextBox.Text?.Trim();
                        if (!string.IsNullOrEmpty(val) && val.Length > 2)
                        {
                            if (_activeConnectorInfoField == "Location")
                            {
                                AutoCompleteData.AddLocation(val);
                            }
                            else if (_activeConnectorInfoField == "Manufacturer")
                            {
                                AutoCompleteData.AddManufacturer(val);
                            }
                        }
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Mouse choice from the connector-info popup; the guard stops suggestions reopening, while
        /// ConnectorInfo_Changed still runs from TextChanged, so the chosen value is stored on the
        /// connector.
        /// </summary>
        private void ConnectorInfoAutoCompleteItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem item && item.Content != null && _activeConnectorInfoTextBox != null)
            {
                _isSelectingConnectorInfoFromList = true;
                _activeConnectorInfoTextBox.Text = item.Content.ToString();
                _activeConnectorInfoTextBox.CaretIndex = _activeConnectorInfoTextBox.Text.Length;
                ConnectorInfoAutoCompletePopup.IsOpen = false;
                _isSelectingConnectorInfoFromList = false;
                _activeConnectorInfoTextBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keyboard choice from the connector-info popup, with the same guard and storing behaviour
        /// as the click handler.
        /// </summary>
        private void SelectConnectorInfoAutoCompleteItem()
        {
            if (ConnectorInfoAutoCompleteList.SelectedItem != null && _activeConnectorInfoTextBox != null)
            {
                _isSelectingConnectorInfoFromList = true;
                _activeConnectorInfoTextBox.Text = ConnectorInfoAutoCompleteList.SelectedItem.ToString();
                _activeConnectorInfoTextBox.CaretIndex = _activeConnectorInfoTextBox.Text.Length;
                ConnectorInfoAutoCompletePopup.IsOpen = false;
                _isSelectingConnectorInfoFromList = false;
                _activeConnectorInfoTextBox.Focus();
            }
        }
        #endregion
    }
}
