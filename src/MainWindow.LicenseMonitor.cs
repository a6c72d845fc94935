/*
 * Keeps the main window's header, formboard workspace, inspector cards and license state in step
 * with the current theme, selection and subscription. Theme checks decide the header chrome, and
 * width thresholds decide which header parts show. Formboard handlers route card and workspace
 * actions to the canvas and apply connector edits through the sheet view model's RecordSheetEdit.
 * Export handlers write AR packets and harness PNGs, and inspector-card refreshes are collapsed
 * into one queued dispatcher call. StartLicenseGuard ties the license monitor and trial limits to
 * the banners, polls for a finished checkout, and unhooks those subscriptions when the window
 * closes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using IxdeLor.Helpers;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using IxdeLor.Views;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field themes get a 48-pixel header with a bottom border and a custom WindowChrome. Its
        /// 48-pixel caption height lets that header strip act as the title bar. Other themes get an
        /// automatic height, no border and the standard system frame.
        /// </summary>
        private void UpdateAppearanceHeader()
        {
            // Nothing is adjusted until the header element exists.
            if (ShellHeader == null)
                return;

            var fieldHeader = UsesFieldHeader;
            ShellHeader.Height = fieldHeader ? 48 : double.NaN;
            ShellHeader.BorderThickness = new Thickness(0, 0, 0, fieldHeader ? 1 : 0);
            // A chrome is created only when none is attached, so switching between the two field
            // themes keeps the existing one.
            if (fieldHeader && WindowChrome.GetWindowChrome(this) == null)
            {
                WindowChrome.SetWindowChrome(this, new WindowChrome
                {
                    CaptionHeight = 48,
                    ResizeBorderThickness = new Thickness(6),
                    GlassFrameThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0),
                    UseAeroCaptionButtons = false
                });
            }
            else if (!fieldHeader)
            {
                // Clearing the chrome returns the window to the standard system frame and caption
                // buttons.
                WindowChrome.SetWindowChrome(this, null);
            }
            // Width-based visibility and navigation state both depend on UsesFieldHeader, so they
            // are refreshed after the chrome changes.
            UpdateHeaderWidth();
            ApplyNavigationState();
        }

        private void ShellHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHeaderWidth();
        }

        /// <summary>
        /// Header parts appear progressively as the header widens, and only under a field theme:
        /// the motto from 1050, the engineering label from 1250 and the project title from 1450
        /// pixels. At 1300 pixels the motto and engineering label show but the title stays
        /// collapsed. The header's own window buttons depend on the theme alone, not on width.
        /// </summary>
        private void UpdateHeaderWidth()
        {
            if (HeaderMotto == null)
                return;

            var width = ShellHeader.ActualWidth;
            HeaderEngineering.Visibility = UsesFieldHeader && width >= 1250
                ? Visibility.Visible
                : Visibility.Collapsed;
            HeaderMotto.Visibility = UsesFieldHeader && width >= 1050
                ? Visibility.Visible
                : Visibility.Collapsed;
            HeaderProjectTitle.Visibility = UsesFieldHeader && width >= 1450
                ? Visibility.Visible
                : Visibility.Collapsed;
            HeaderWindowButtons.Visibility = UsesFieldHeader ? Visibility.Visible : Visibility.Collapsed;
        }

        private void HeaderMinimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
        /// <summary>
        /// Acts like the caption maximize button, toggling between the maximized and restored
        /// states.
        /// </summary>
        private void HeaderMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(this);
            else
                SystemCommands.MaximizeWindow(this);
        }
        private void HeaderClose_Click(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

        /// <summary>
        /// True only for the two field-style themes. The header chrome, the header width rules and
        /// the library category dock all key off this value.
        /// </summary>
        private bool UsesFieldHeader
        {
            get
            {
                var theme = ThemeService.Instance.CurrentTheme;
                return theme == AppTheme.EngineeringField || theme == AppTheme.WorkshopIndustrial;
            }
        }

        /// <summary>
        /// Moves the connector library category buttons to the top of the left
        /// rail while the connector library is showing, so they read as the
        /// library's own side navigation.
        /// </summary>
        public void UpdateLibraryCategoryDock()
        {
            // Both the designer and the category host must exist. Below, the rail panel is passed
            // only when all three conditions hold; otherwise null is passed.
            if (LibraryDesigner == null || NavLibraryCategories == null)
                return;

            // Only while the field header is in use and the rail is expanded.
            LibraryDesigner.DockEquipmentBayCategories(
                _isLibraryView && UsesFieldHeader && !_workspaceLayout.NavigationCollapsed
                    ? NavLibraryCategories
                    : null);
        }

        /// <summary>
        /// The user first chooses a digital twin (Yes) or a formboard-only packet (No), then picks
        /// the target file. A digital twin is built from the saved project file, so an unsaved
        /// project is saved first. The packet itself is written on a worker thread while the view
        /// model shows busy.
        /// </summary>
        private async void ExportAR_Click(object sender, RoutedEventArgs e)
        {
            // When TrialLimits.Refuse returns true, the export ends before any dialog opens.
            if (TrialLimits.Refuse("Exporting", this))
                return;

            var question = "A digital twin has its own packet so revisions can be sent after the board is printed or mounted.\n\n" +
                "Yes - publish digital twin\nNo - publish formboard view only\nCancel - do not create a packet";
            var choice = MessageBox.Show(this, question, "IxdeLor AR",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            if (choice == MessageBoxResult.Cancel)
                return;

            // The suggested name is the project name passed through
            // ARPackageExporter.SafeFileName, with "-ar" appended.
            var save = new SaveFileDialog
            {
                Title = choice == MessageBoxResult.Yes
                    ? "Export IxdeLor AR digital twin"
                    : "Export IxdeLor AR formboard",
                Filter = "IxdeLor AR (*.vhar)|*.vhar", DefaultExt = ".vhar",
                FileName = ARPackageExporter.SafeFileName(_viewModel.ProjectName) + "-ar"
            };
            if (save.ShowDialog(this) != true)
                return;

            _viewModel.IsBusy = true;
            _viewModel.StatusMessage = "Preparing formboard revision...";
            try
            {
                // ExportDigitalTwin reads CurrentFilePath, so the project must be saved first. If
                // save_project leaves IsSaved false, the export stops here, and finally still
                // clears the busy flag.
                if (choice == MessageBoxResult.Yes && !_viewModel.IsSaved)
                {
                    await save_project();
                    if (!_viewModel.IsSaved)
                        return;
                }

                // Task.Run keeps packet writing off the UI thread; the dialog result decides which
                // exporter runs.
                await Task.Run(() => choice == MessageBoxResult.Yes
                    ? ARPackageExporter.ExportDigitalTwin(
                        _viewModel.CurrentProject, _viewModel.CurrentFilePath, save.FileName)
                    : ARPackageExporter.Export(_viewModel.CurrentProject, save.FileName));

                // The size is shown in whole kilobytes by integer division, so a 5000-byte packet
                // reports 4 KB.
                var info = new FileInfo(save.FileName);
                _viewModel.StatusMessage =
                    $"AR formboard exported ({info.Length / 1024} KB). Copy it to headset storage, then open Formboards in the app.";
                MessageBox.Show(this,
                    $"Exported AR data to {save.SafeFileName}.\n\nCopy this one file to /Android/data/com.ixdelor.ixdelor_visionos/files/ on the headset, then open the Formboards area in IxdeLor.",
                    "IxdeLor / AR");
            }
            catch (Exception ex)
            {
                // Errors from saving, exporting or reading the file size end here as a warning
                // instead of escaping the async void handler onto the dispatcher.
                MessageBox.Show(this, $"Could not create the AR packet.\n\n{ex.Message}", "AR export failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _viewModel.IsBusy = false;
            }
        }

        /// <summary>
        /// The success text is shown only if the awaited SendAsync completes without throwing. Any
        /// exception's message becomes the warning body.
        /// </summary>
        private async void SendAR_Click(object sender, RoutedEventArgs e)
        {
            var open = new OpenFileDialog
            {
                Title = "Send a digital formboard revision to Quest",
                Filter = "IxdeLor AR (*.vhar)|*.vhar"
            };
            if (open.ShowDialog(this) != true)
                return;

            try
            {
                await QuestPackageTransfer.SendAsync(open.FileName);
                MessageBox.Show(this,
                    "Transferred and verified. In IxdeLor AR, select Formboards > Refresh, choose the revision, then confirm the matching printed board.\n\nNo app reinstall or new print is needed for this update.",
                    "IxdeLor / AR");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Quest transfer could not finish",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the canvas editor for the selected formboard node. It does nothing when there is
        /// no formboard or no selection.
        /// </summary>
        private void FullConnectorProperties_Click(object sender, RoutedEventArgs e)
        {
            var node = _viewModel.FormboardViewModel?.SelectedNode;
            if (node != null)
                FormboardCanvas.EditElement(node.Id, "node");
        }

        /// <summary>
        /// Overload for edits that need only the node; it forwards to the two-argument form and
        /// ignores the sheet data.
        /// </summary>
        private void EditConnectorNode(Guid id, string description, Action<FormboardNode> edit)
        {
            EditConnectorNode(id, description, (node, _) => edit(node));
        }

        /// <summary>
        /// The edit runs inside RecordSheetEdit under the given description. Nodes with AutoRotate
        /// then get their rotation recomputed from the sheet's wires, falling back to 0 when
        /// ComputeAutoRotateAngle returns null. The project, canvas and property panel are
        /// refreshed only when RecordSheetEdit returns true.
        /// </summary>
        internal void EditConnectorNode(Guid id, string description, Action<FormboardNode, FormboardData> edit)
        {
            var sheetViewModel = _viewModel.FormboardViewModel;
            // The node is found by id in the current formboard; an unknown id or a missing
            // formboard makes the call a no-op.
            var node = sheetViewModel?.Nodes.FirstOrDefault(n => n.Id == id);
            if (sheetViewModel == null || node == null)
                return;

            if (!sheetViewModel.RecordSheetEdit(description, () =>
            {
                edit(node, sheetViewModel.Data);
                // Rotation is recomputed inside the same recorded action, so it belongs to the
                // same edit as the caller's change.
                if (node.AutoRotate)
                    node.Rotation = WireGeometry.ComputeAutoRotateAngle(node, sheetViewModel.Data.Wires) ?? 0.0;
            }))
                return;

            // The project is marked edited, then the canvas is redrawn, then the properties are
            // reloaded for the same node instance.
            _viewModel.NotifySheetEdited();
            FormboardCanvas.RefreshCanvas();
            LoadConnectorProperties(node);
        }

        /// <summary>
        /// In the formboard editor, grid row 1 sizes to its content and row 2 takes the remaining
        /// space, with the sheet list capped at 300 pixels. In any other view the two rows swap
        /// roles and the cap is lifted. The workspace heading is collapsed in every case.
        /// </summary>
        private void UpdateFormboardWorkspace(bool editorView, bool sheetMatchesView)
        {
            const double expandedSheetPane = 300;
            var formboardView = editorView && _isFormboardView;
            SheetsPanel.RowDefinitions[1].Height = formboardView
                ? GridLength.Auto
                : new GridLength(1, GridUnitType.Star);
            SheetsPanel.RowDefinitions[2].Height = formboardView
                ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto;
            FormboardWorkspaceHeading.Visibility = Visibility.Collapsed;
            FormboardComponentsPanel.Visibility = formboardView ? Visibility.Visible : Visibility.Collapsed;
            SheetsList.MaxHeight = formboardView ? expandedSheetPane : double.PositiveInfinity;
        }

        /// <summary>
        /// Maps the workspace's action strings onto the existing click handlers, each given a fresh
        /// RoutedEventArgs. Unrecognized strings do nothing.
        /// </summary>
        private void FormboardWorkspace_ActionRequested(object sender, string action)
        {
            var routedEvent = new RoutedEventArgs();
            switch (action)
            {
                case "Connector":
                    ConnectorLibraryBtn_Click(this, routedEvent);
                    break;
                case "Covering":
                    CoveringToolBtn_Click(this, routedEvent);
                    break;
                case "Export":
                    ExportImage_Click(this, routedEvent);
                    break;
                case "Settings":
                    FormboardProperties_Click(this, routedEvent);
                    break;
                case "SheetSettings":
                    SheetSettings_Click(this, routedEvent);
                    break;
                case "Browser":
                    ToggleBrowser_Click(this, routedEvent);
                    break;
                case "Inspector":
                    ToggleInspector_Click(this, routedEvent);
                    break;
                case "AllTools":
                    EditorToolbar.Visibility = EditorToolbar.Visibility == Visibility.Visible
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    // The header bar copies the toolbar's already-toggled visibility, so both show
                    // or hide together.
                    EditorHeaderBar.Visibility = EditorToolbar.Visibility;
                    break;
            }
        }

        /// <summary>
        /// A card selection selects the same node on the canvas and focuses it. A node that is
        /// already the board's selection is skipped, so SelectElement is not called again for it.
        /// </summary>
        private void FormboardComponentCards_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var board = _viewModel?.FormboardViewModel;
            if (FormboardComponentCards.SelectedItem is FormboardNode node && board != null
                && !ReferenceEquals(board.SelectedNode, node))
            {
                FormboardCanvas.SelectElement(node.Id, "node");
                FormboardCanvas.Focus();
            }
        }

        private void FormboardComponentCard_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is built each time it opens, so it always targets the node bound to that
            // card.
            if (sender is FrameworkElement card && card.DataContext is FormboardNode node)
                card.ContextMenu = CreateElementRowContextMenu(node.Id, "node");
        }

        private void FormboardConnectorSummary_EditRequested(object sender, EventArgs e)
        {
            FullConnectorProperties_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Refused trial users stop here, as in the AR export.
        /// </summary>
        private void ExportHarnessPng_Click(object sender, RoutedEventArgs e)
        {
            if (TrialLimits.Refuse("Exporting", this))
                return;

            // This is the formboard's own export, so it works from the formboard
            // only.
            if (!_isFormboardView)
            {
                ThemedMessageBox.Show("Open a formboard sheet to export its harness image.",
                    "Export Harness Only", MessageBoxButton.OK, this);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Export Harness Only (PNG)",
                // Two presets. The filter index is all the dialog gives back, so
                // the order here is deliberate: 1 transparent, 2 white.
                Filter = "PNG — Transparent background|*.png|PNG — White background|*.png",
                DefaultExt = ".png",
                FileName = $"Harness_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dlg.ShowDialog() != true) return;

            try
            {
                // Up-res the covering pass for the print size, restored below.
                FormboardCanvas.SetCoveringCacheScale(2.0);

                // FilterIndex is 1-based. Index 2 selects white, and any other value, including 1,
                // selects transparent.
                var background = dlg.FilterIndex == 2
                    ? HarnessImageBackground.White
                    : HarnessImageBackground.Transparent;

                // 192.0 is the requested resolution. The dpi actually used comes back through the
                // out parameter and is what the status line reports. A null image means there is
                // nothing to draw.
                var image = FormboardCanvas.RenderHarnessOnly(192.0, out var bounds,
                    out double dpi, background);
                if (image == null)
                {
                    ThemedMessageBox.Show("This formboard has no connectors or wires to export.",
                        "Export Harness Only", MessageBoxButton.OK, this);
                    return;
                }

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                var path = dlg.FileName;
                // The PNG is encoded to a uniquely named temporary file beside the target and then
                // moved over it. If encoding fails partway, an existing file at the target is left
                // as it was.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = File.Create(temp))
                        encoder.Save(stream);

                    File.Move(temp, path, overwrite: true);
                }
                finally
                {
                    // After a successful move the temporary name no longer exists. This check only
                    // removes a partial file left behind by a failure.
                    if (File.Exists(temp))
                        File.Delete(temp);
                }

                // The status reads, for example, "(3000 x 2000 px, 192 dpi, transparent)"; the
                // background enum name is lower-cased.
                _viewModel.StatusMessage =
                    $"Harness image exported to {Path.GetFileName(dlg.FileName)} " +
                    $"({image.PixelWidth} x {image.PixelHeight} px, {dpi:F0} dpi, " +
                    $"{background.ToString().ToLowerInvariant()})";
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error exporting harness image: {ex.Message}",
                    "Export Error", MessageBoxButton.OK, this);
            }
            finally
            {
                // Passing null is the restore mentioned above. Because it sits in finally, it also
                // runs after the empty-board return and after errors, so the 2.0 scale never
                // outlasts the export.
                FormboardCanvas.SetCoveringCacheScale(null);
            }
        }

        // ----- Inspector cards --------------------------------------------

        private void InitializeInspectorCards()
        {
            // InspectorCards.Changed is referenced through its type, so it is a static event. The
            // Closed handler detaches it and the workbench handler so a closed window is not kept
            // reachable through them.
            _inspectorCards = new IxdeLor.Views.InspectorCardsView();
            InspectorCardsHost.Children.Add(_inspectorCards);

            IxdeLor.Services.InspectorCards.Changed += InspectorCards_Changed;
            if (_workbench != null)
                _workbench.Changed += Workbench_Changed;
            // Cards are shown only while the no-selection panel is visible, so every visibility
            // flip queues a refresh.
            NoSelectionPanel.IsVisibleChanged += (_, _) => QueueInspectorCards();
            Closed += (_, _) =>
            {
                IxdeLor.Services.InspectorCards.Changed -= InspectorCards_Changed;
                if (_workbench != null)
                    _workbench.Changed -= Workbench_Changed;
            };

            // Right-clicking the sidebar offers the card configuration dialog.
            var menu = new ContextMenu();
            var configure = new MenuItem { Header = "Configure Cards…" };
            configure.Click += (_, _) => ConfigureInspectorCards();
            menu.Items.Add(configure);
            RightSidebarBorder.ContextMenu = menu;

            QueueInspectorCards();
        }

        /// <summary>
        /// Refresh requests are coalesced into one Background-priority dispatcher call. While a
        /// call is pending, later requests only OR their force flag into _inspectorCardsForce. For
        /// example, three calls with false, true and false produce one Show with force true.
        /// </summary>
        private void QueueInspectorCards(bool force = false)
        {
            _inspectorCardsForce |= force;
            if (_inspectorCardsQueued || _inspectorCards == null)
                return;

            _inspectorCardsQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // Both flags are cleared before Show, so a request raised during Show schedules a
                // new pass.
                _inspectorCardsQueued = false;
                var force = _inspectorCardsForce;
                _inspectorCardsForce = false;
                // If the cards view is gone or the panel is hidden, the pending request is
                // dropped, force flag included. The next visibility change queues a fresh one.
                if (_inspectorCards == null || !NoSelectionPanel.IsVisible)
                    return;

                _inspectorCards.Show(BuildInspectorCardContext(), force);
            });
        }

        /// <summary>
        /// Gives the cards a snapshot of the current state plus callbacks into this window's
        /// handlers. RecentFiles is copied with ToList, so the cards get a list of their own.
        /// </summary>
        private IxdeLor.Views.InspectorCardContext BuildInspectorCardContext()
        {
            return new IxdeLor.Views.InspectorCardContext
            {
                IsFormboard = _isFormboardView,
                Project = _viewModel.CurrentProject,
                Sheet = _viewModel.ActiveSheet,
                Formboard = _viewModel.FormboardViewModel,
                Schematic = _viewModel.SchematicViewModel,
                Workbench = _workbench,
                RecentFiles = _viewModel.RecentFiles.ToList(),
                SheetSettingsLabel = _sheetSettingsLabel,
                SheetSettings = () => SheetSettings_Click(this, new RoutedEventArgs()),
                ExportPdf = () =>
                {
                    // The PDF export and open-recent callbacks go through their commands only when
                    // CanExecute allows it.
                    if (_viewModel.ExportPdfCommand.CanExecute(null))
                        _viewModel.ExportPdfCommand.Execute(null);
                },
                Print = () => ApplicationCommands.Print.Execute(null, this),
                DesignCheck = () => RunDRC_Click(this, new RoutedEventArgs()),
                RevisionManager = () => OpenRevisionManager_Click(this, new RoutedEventArgs()),
                ConfigureCards = ConfigureInspectorCards,
                OpenWorkbench = tab =>
                {
                    // The workbench window is opened first. A tab is shown only when one is named
                    // and _workbenchWindow exists afterwards.
                    OpenWorkbench_Click(this, new RoutedEventArgs());
                    if (tab != null)
                        _workbenchWindow?.ShowTab(tab);
                },
                OpenRecent = path =>
                {
                    if (_viewModel.OpenRecentFileCommand.CanExecute(path))
                        _viewModel.OpenRecentFileCommand.Execute(path);
                },
            };
        }

        private void ConfigureInspectorCards()
        {
            var dialog = new IxdeLor.Views.ConfigureCardsDialog { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The formboard is redrawn right away. Schematic wires holding a copy of the old shade are
        /// then counted, and they are recolored only after the user agrees. short1 holds the hex
        /// values to be replaced and short2 the hex they become.
        /// </summary>
        internal void AfterLibraryWireColorEdited(string name, string oldHex, string newHex)
        {
            if (_viewModel == null) return;

            if (_viewModel.FormboardViewModel != null)
                FormboardCanvas.RefreshCanvas();

            // When both values normalize to the same string, no schematic wire needs recoloring.
            if (WireColorCatalog.Normalize(oldHex) == WireColorCatalog.Normalize(newHex))
                return;

            // By default, the stock hexes for this color name plus the old value are all replaced
            // by newHex.
            var stock = WireColorCatalog.StockHexes(name);
            var short1 = stock.Concat(new[] { oldHex }).ToList();
            var short2 = newHex;

            var standard = FormboardCanvas.StandardWireColorHex(name);
            // Choosing a stock shade returns the color to stock. If the old value was stock too,
            // nothing is asked. Otherwise only wires in the old shade move, and they move to the
            // standard hex rather than to newHex. With stock {A, B}, old C and new B, short1
            // becomes {C} and short2 the standard hex.
            if (standard != null && stock.Contains(newHex, StringComparer.OrdinalIgnoreCase))
            {
                if (stock.Contains(oldHex, StringComparer.OrdinalIgnoreCase))
                    return;
                short2 = standard;
                short1 = new List<string> { oldHex };
            }

            // A dry run with apply set to false counts the affected wires. A count of zero skips
            // the prompt.
            var count = _viewModel.RecolorSchematicWires(short1, short2, apply: false);
            if (count == 0) return;

            var answer = ThemedMessageBox.Show(
                $"{count} schematic wire{(count == 1 ? "" : "s")} in the open project " +
                $"{(count == 1 ? "is" : "are")} drawn in the previous shade of {name}.\n\n" +
                "Update them to the new shade? Schematic wires keep their own copy of the color, so this changes the open project only. Released sheets are not changed, and Undo on each schematic sheet puts its wires back.",
                "Update Schematic Wires", MessageBoxButton.YesNo, this);
            if (answer != MessageBoxResult.Yes) return;

            // The same mapping is applied for real, and its own count goes into the status
            // message.
            var updated = _viewModel.RecolorSchematicWires(short1, short2, apply: true);
            if (_viewModel.SchematicViewModel != null)
                SchematicCanvas.RefreshCanvas();
            _viewModel.StatusMessage =
                $"Updated {updated} schematic wire{(updated == 1 ? "" : "s")} to the new shade of {name}";
        }

        #region Library connector placement

        /// <summary>
        /// The sheet a library connector should be placed on: the active sheet
        /// when it is already the right kind, otherwise the project's first
        /// sheet of that kind.
        /// </summary>
        public FormboardSheet? GetLibraryPlacementTarget(SheetType type)
        {
            // The active sheet wins when it has the requested type. Otherwise the first sheet of
            // that type in project order is used, or null when there is none or no view model.
            if (_viewModel?.ActiveSheet is { } active && active.SheetType == type)
                return active;
            return _viewModel?.Sheets.FirstOrDefault(sheet => sheet.SheetType == type);
        }

        /// <summary>
        /// Switches to the target sheet and arms the placement tool there, so
        /// the next click on the sheet places the library connector.
        /// </summary>
        public void BeginLibraryConnectorPlacement(Connector connector, SheetType type, ConnectorViewType? view = null)
        {
            // Without a target sheet there is nowhere to place the connector, so nothing changes.
            var sheet = GetLibraryPlacementTarget(type);
            if (sheet == null)
                return;

            _viewModel.ActiveSheet = sheet;
            // Both canvases are reset to Select before the new tool is armed, clearing any tool
            // left on either one.
            FormboardCanvas.SetTool("Select");
            SchematicCanvas.SetTool("Select");

            if (type == SheetType.Formboard)
            {
                // When the formboard is floated in its own window, the canvas is given the new
                // sheet's view model and that window is activated, instead of switching the main
                // view.
                if (_floatFormboardWindow != null)
                {
                    FormboardCanvas.SetViewModel(_viewModel.FormboardViewModel);
                    _floatFormboardWindow.Activate();
                }
                else
                {
                    SwitchToFormboard_Click(this, new RoutedEventArgs());
                }
                // The connector and optional view type are set on the canvas before the Connector
                // tool is chosen, so the tool starts with them in place.
                _selectedConnectorForPlacement = connector;
                FormboardCanvas.PlacementConnector = connector;
                FormboardCanvas.PlacementViewType = view;
                FormboardCanvas.SetTool("Connector");
                FormboardCanvas.Focus();
            }
            else
            {
                if (_floatSchematicWindow != null)
                {
                    SchematicCanvas.SetViewModel(_viewModel.SchematicViewModel);
                    _floatSchematicWindow.Activate();
                }
                else
                {
                    SwitchToSchematic_Click(this, new RoutedEventArgs());
                }
                _selectedConnectorForPlacement = connector;
                // The schematic canvas takes the connector through its own placement mode rather
                // than a tool name.
                SchematicCanvas.EnterConnectorPlacementMode(connector);
            }

            _viewModel.StatusMessage = $"Click on {sheet.Name} to place {connector.PartNumber}. Esc to cancel.";
        }

        #endregion

        #region Trial and license monitoring

        /// <summary>
        /// Wires the license banner and trial banner to the running
        /// LicenseMonitor and starts it.
        /// </summary>
        public void StartLicenseGuard()
        {
            // AccessLost is removed before it is added, so a repeated call leaves one subscription
            // to that event.
            var monitor = LicenseMonitor.Instance;
            monitor.AccessLost -= OnLicenseAccessLost;
            monitor.AccessLost += OnLicenseAccessLost;
            monitor.StatusChanged += OnLicenseStatusChanged;
            monitor.Checked += UpdateTrialBanner;

            TrialLimits.SubscribeRequested += ShowTrialSubscribeMenu;
            // Each tick asks the monitor for a check. The poll stops itself once the trial is no
            // longer active or after 60 ticks; a new checkout resets the count to zero.
            _trialPurchasePoll.Tick += (_, _) =>
            {
                if (!TrialLimits.Active || ++_trialPurchaseTicks > 60)
                {
                    _trialPurchasePoll.Stop();
                    return;
                }
                monitor.CheckNow();
            };
            Activated += OnLicenseWindowActivated;

            // On close, the monitor is stopped, these subscriptions are detached and the poll is
            // halted.
            Closed += (_, _) =>
            {
                monitor.Stop();
                monitor.AccessLost -= OnLicenseAccessLost;
                monitor.StatusChanged -= OnLicenseStatusChanged;
                monitor.Checked -= UpdateTrialBanner;
                TrialLimits.SubscribeRequested -= ShowTrialSubscribeMenu;
                _trialPurchasePoll.Stop();
            };

            monitor.Start();
            // The banner is drawn once right away instead of waiting for the monitor's first
            // check.
            UpdateTrialBanner();
        }

        private void UpdateTrialBanner()
        {
            // The banner shows the remaining days while the trial is active and is collapsed
            // otherwise.
            var trialing = TrialLimits.Active;
            TrialBanner.Visibility = trialing ? Visibility.Visible : Visibility.Collapsed;
            if (trialing)
                TrialBannerText.Text = TrialLimits.BannerText(TrialLimits.DaysLeft);

            // A subscription became active while the trial banner was showing:
            // the project is still open, so say that it can be saved now.
            if (_trialShown && !trialing && LicenseService.Instance.CanUseWorkspace)
            {
                _trialPurchasePoll.Stop();
                _viewModel.StatusMessage = "Subscription active. Saving, exporting and printing are turned on.";
                ThemedMessageBox.Show(
                    "Your subscription is active.\n\n" +
                    "Saving, exporting and printing are turned on. Your project is still open: save it now to keep your work.",
                    "Thank You", MessageBoxButton.OK, this);
            }
            // _trialShown keeps the previous state, so the thank-you message appears only on the
            // change from trial to a usable workspace, not on every check.
            _trialShown = trialing;
        }

        private void TrialSubscribe_Click(object sender, RoutedEventArgs e)
        {
            ShowTrialSubscribeMenu();
        }

        private void ShowTrialSubscribeMenu()
        {
            // The menu opens above the subscribe button. Each item starts a checkout with its plan
            // identifier, "monthly" or "annual".
            var menu = new ContextMenu { PlacementTarget = TrialSubscribeButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            var plans = new[] { ("Monthly plan", "monthly"), ("Annual plan", "annual") };
            foreach (var (label, plan) in plans)
            {
                var item = new MenuItem { Header = label };
                item.Click += async (_, _) => await StartTrialCheckoutAsync(plan);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// The button is disabled while checkout is prepared. A null checkout shows the service's
        /// error, or a fallback text when the error is null. On success the link opens in the
        /// shell's default handler and the poll restarts, so CheckNow can pick up the purchase. The
        /// catch takes only the two process-start exception types, and finally re-enables the
        /// button in every case.
        /// </summary>
        private async Task StartTrialCheckoutAsync(string plan)
        {
            TrialSubscribeButton.IsEnabled = false;
            _viewModel.StatusMessage = "Preparing checkout...";
            try
            {
                var (checkout, error) = await LicenseService.Instance.PrepareCheckoutAsync(plan);
                if (checkout == null)
                {
                    ThemedMessageBox.Show(error ?? "Checkout is not available right now.", "Subscribe",
                        MessageBoxButton.OK, this);
                    return;
                }

                Process.Start(new ProcessStartInfo(checkout.Link()) { UseShellExecute = true });
                _viewModel.StatusMessage = "Finish the checkout in your browser. Saving turns on as soon as the subscription is active.";
                _trialPurchaseTicks = 0;
                _trialPurchasePoll.Start();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
            {
                ThemedMessageBox.Show($"Could not open the browser: {ex.Message}", "Subscribe",
                    MessageBoxButton.OK, this);
            }
            finally
            {
                TrialSubscribeButton.IsEnabled = true;
            }
        }

        private void OnLicenseWindowActivated(object sender, EventArgs e)
        {
            LicenseMonitor.Instance.NoteActivation();
        }

        private void OnLicenseStatusChanged(string? message)
        {
            // A non-null message shows the banner and is copied to the status bar. A null message
            // hides the banner and resets the status to "Ready" only while it still shows the
            // reconnecting text, so other status messages are kept.
            LicenseConnectionBanner.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
            LicenseConnectionText.Text = message ?? "";
            if (message != null)
                _viewModel.StatusMessage = message;
            else if (_viewModel.StatusMessage.StartsWith("Reconnecting to your license"))
                _viewModel.StatusMessage = "Ready";
        }

        #endregion
    }
}
