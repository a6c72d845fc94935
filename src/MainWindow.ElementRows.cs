/*
 * Runs the main window's menu commands for renumbering wires, connectors and splices; importing
 * KiCad schematics and RapidHarness designs as new sheets; opening Pinout Manager; and filling the
 * library filter combos. It also builds the sidebar rows and their context menus. Each editing
 * handler follows the same order: check the view model state, confirm with a dialog, change the
 * data through the formboard or schematic view model, set IsModified, refresh the canvas and
 * lists, then post a status message. CreateElementRowContextMenu stores its (id, type) target in
 * the menu's Tag, and CreateElementRow reads that Tag to rebuild a fresh menu each time the row's
 * menu opens.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.Views;
using IxdeLor.ViewModels;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        // ─── Renumber wires (menu handler) ───────────────────────────

        private void RenumberWires_Click(object sender, RoutedEventArgs e)
        {
            // Every later step reads the view model, so nothing happens before it exists.
            if (_viewModel == null) return;

            // A null ActiveSheet counts as not schematic, so the handler falls through to the
            // formboard view model.
            var isSchematic = _viewModel.ActiveSheet?.SheetType == SheetType.Schematic;
            var fbVm = _viewModel.FormboardViewModel;
            var schVm = _viewModel.SchematicViewModel;
            // If the view model for the chosen sheet type is null, entries is null and the
            // empty-sheet message below is shown.
            var entries = isSchematic ? schVm?.WireRenumberEntries : fbVm?.WireRenumberEntries;
            if (entries == null || entries.Count == 0)
            {
                _viewModel.StatusMessage = "This sheet has no wires to renumber";
                return;
            }
            // The lock check comes after the empty check, so a released sheet with no wires
            // reports "no wires" rather than the lock.
            if (DrawingRelease.IsLocked(_viewModel.ActiveSheet))
            {
                ThemedMessageBox.Show("This sheet is released and cannot be changed. Reopen it or start a new revision to renumber its wires.",
                    "Renumber Wires", MessageBoxButton.OK, this);
                return;
            }

            var dialog = new WireRenumberDialog(entries, isSchematic ? "schematic" : "formboard") { Owner = this };
            // The pattern match needs both a confirmed dialog and a non-null Start; cancelling or
            // leaving the start empty changes nothing.
            if (dialog.ShowDialog() != true || dialog.Start is not int start) return;

            int changed = isSchematic
                ? schVm!.RenumberWires(start, dialog.Order, dialog.Prefix)
                : fbVm!.RenumberWires(start, dialog.Order, dialog.Prefix);
            // A negative result ends the handler with no refresh and no status message. Zero still
            // refreshes the views but leaves IsModified unchanged.
            if (changed < 0) return;
            if (changed > 0) _viewModel.IsModified = true;

            // Only the canvas and list that belong to the sheet type just renumbered are
            // refreshed.
            if (isSchematic)
            {
                SchematicCanvas?.RefreshCanvas();
                RefreshSchematicWiresList();
            }
            else
            {
                FormboardCanvas?.RefreshCanvas();
                RefreshElementsPanel();
            }
            // The range comes from the entry count read before renumbering. For example, prefix
            // "W", start 10 and 5 entries give "Renumbered wires W10–W14".
            _viewModel.StatusMessage = $"Renumbered wires {dialog.Prefix}{start}–{dialog.Prefix}{start + entries.Count - 1} ({changed} changed)";
        }

        // ─── Renumber connectors / splices (menu-only handlers) ──────

        private void RenumberConnectors_Click(object sender, RoutedEventArgs e)
        {
            var vm = _viewModel?.FormboardViewModel;
            if (vm == null || vm.Nodes.Count == 0) return;
            if (ThemedMessageBox.Show(
                    $"Renumber all {vm.Nodes.Count} connectors sequentially starting at 1?\n\n" +
                    "Prefixes are kept (e.g. -C7 becomes -C3) and current order is preserved — numbering gaps close up. " +
                    "A name with a suffix (C48-1) takes the next number after the one it follows.",
                    "Renumber Connectors", MessageBoxButton.YesNo, this) != MessageBoxResult.Yes)
                return;
            // The getter and setter lambdas let the same prefix-renumbering routine serve both
            // connectors and splices. IsModified is set even when the returned count is zero.
            int changed = RenumberByPrefix(vm.Nodes, n => n.Designator, (n, name) => n.Designator = name);
            _viewModel.IsModified = true;
            FormboardCanvas?.RefreshCanvas();
            RefreshElementsPanel();
            _viewModel.StatusMessage = $"Renumbered {vm.Nodes.Count} connectors ({changed} changed)";
        }

        private void RenumberSplices_Click(object sender, RoutedEventArgs e)
        {
            var vm = _viewModel?.FormboardViewModel;
            if (vm == null || vm.Splices.Count == 0) return;
            if (ThemedMessageBox.Show(
                    $"Renumber all {vm.Splices.Count} splices sequentially starting at 1?\n\n" +
                    "Prefixes are kept (e.g. -SP5 becomes -SP2) and current order is preserved — numbering gaps close up.",
                    "Renumber Splices", MessageBoxButton.YesNo, this) != MessageBoxResult.Yes)
                return;
            // Same flow as connectors, applied to the Splices collection, with its own
            // confirmation text.
            int changed = RenumberByPrefix(vm.Splices, s => s.Designator, (s, name) => s.Designator = name);
            _viewModel.IsModified = true;
            FormboardCanvas?.RefreshCanvas();
            RefreshElementsPanel();
            _viewModel.StatusMessage = $"Renumbered {vm.Splices.Count} splices ({changed} changed)";
        }

        /// <summary>
        /// Context menu for a connector/splice row: the canvas's schedule/properties/delete menu,
        /// with a "Rename..." item prepended that opens the same rename dialog as double-click.
        /// </summary>
        private ContextMenu CreateElementRowContextMenu(Guid id, string type)
        {
            // Starts from the canvas's own menu for this element, so the row and the canvas offer
            // the same schedule, properties and delete items.
            var menu = FormboardCanvas.CreateElementContextMenu(id, type);

            var vm = _viewModel?.FormboardViewModel;
            // A Rename action is built only for "node" or "splice" ids that still exist in the
            // formboard view model. Any other type, or a missing element, gives null and no Rename
            // item.
            var rename = type switch {
                "node" when vm != null => vm.Nodes.FirstOrDefault(n => n.Id == id) is { } node
                    ? new Action(() => OpenSelectedElementInspector(node.Id, "node")) : null,
                "splice" when vm != null => vm.Splices.FirstOrDefault(s => s.Id == id) is { } splice
                    ? new Action(() => OpenSelectedElementInspector(splice.Id, "splice")) : null,
                _ => null
            };
            if (rename != null)
            {
                var item = new MenuItem { Header = "Rename..." };
                item.Click += (s, ev) => rename();
                // Inserting at index 0 puts Rename above the canvas items.
                menu.Items.Insert(0, item);
            }
            // CreateElementRow matches this (Guid, string) Tag to hook its rebuild-on-open
            // handler. A menu without this Tag stays fixed.
            menu.Tag = (id, type);
            return menu;
        }

        // ─── Sidebar row factory ────────────────────────────────────

        private Border CreateElementRow(string title, string subtitle, string? badge, Action? onClick, ContextMenu? contextMenu = null)
        {
            // The star column holds the text and takes the spare width. The auto column is added
            // only when a badge exists, and column 1 is used only in that case.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (badge != null)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Text stack
            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("TextPrimary")
            });
            // Empty or null subtitles add no second line, so single-line rows stay compact.
            if (!string.IsNullOrEmpty(subtitle))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 10,
                    Foreground = (Brush)FindResource("TextSecondary")
                });
            }
            Grid.SetColumn(textStack, 0);
            grid.Children.Add(textStack);

            // Badge
            if (badge != null)
            {
                var badgeBorder = new Border
                {
                    Background = (Brush)FindResource("AccentBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = badge,
                        FontSize = 10,
                        Foreground = Brushes.White
                    }
                };
                Grid.SetColumn(badgeBorder, 1);
                grid.Children.Add(badgeBorder);
            }

            // The hand cursor appears only when the row has a click action.
            var border = new Border
            {
                Child = grid,
                Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(6),
                Cursor = onClick != null ? Cursors.Hand : Cursors.Arrow,
                ContextMenu = contextMenu
            };
            // Row-specific context menu (rename/schedule/delete), built and targeted at open time.
            if (contextMenu?.Tag is ValueTuple<Guid, string> rowTarget)
                border.ContextMenuOpening += (_, _) =>
                    border.ContextMenu = CreateElementRowContextMenu(rowTarget.Item1, rowTarget.Item2);

            // Each clickable row gets its own brush, so animating one row's colour leaves other
            // rows alone. The brush starts at alpha 0, animates to alpha 20 over 120 ms on enter,
            // and back to 0 over 180 ms on leave.
            if (onClick != null)
            {
                var accentColor = Color.FromArgb(0, 0, 122, 255); // transparent accent
                var hoverBrush = new SolidColorBrush(accentColor);
                border.Background = hoverBrush;

                // The action fires on mouse-button press, not on release.
                border.MouseLeftButtonDown += (s, ev) => { onClick(); };
                border.MouseEnter += (s, ev) =>
                {
                    hoverBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                        new System.Windows.Media.Animation.ColorAnimation(
                            Color.FromArgb(20, 0, 122, 255), TimeSpan.FromMilliseconds(120)));
                };
                border.MouseLeave += (s, ev) =>
                {
                    hoverBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                        new System.Windows.Media.Animation.ColorAnimation(
                            Color.FromArgb(0, 0, 122, 255), TimeSpan.FromMilliseconds(180)));
                };
            }
            else
            {
                // A Transparent brush, unlike a null background, keeps the row hit-testable across
                // its empty areas, so hover and right-click still reach the border.
                border.Background = Brushes.Transparent;
            }

            return border;
        }

        /// <summary>
        /// Builds the centred placeholder (a faint icon over wrapped text) shown when a sidebar
        /// list has no items.
        /// </summary>
        private FrameworkElement CreateEmptyLabel(string text)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(4, 10, 4, 12),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The font family string is a fallback list: Segoe Fluent Icons first, then Segoe MDL2
            // Assets.
            panel.Children.Add(new TextBlock
            {
                Text = "\uE7C3",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 18,
                Opacity = 0.3,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)FindResource("TextSecondary")
            });
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextSecondary")
            });
            return panel;
        }

        // ─── KiCad schematic import ─────────────────────────────────

        private async void ImportKiCad_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import KiCad Schematic",
                Filter = "KiCad schematic or project (*.kicad_sch;*.kicad_pro)|*.kicad_sch;*.kicad_pro|All Files (*.*)|*.*",
                DefaultExt = ".kicad_sch"
            };
            // Cancelling the file dialog leaves the project and status untouched.
            if (dialog.ShowDialog() != true) return;

            _viewModel.StatusMessage = "Reading KiCad schematic...";
            // Declared outside the try block so the result stays usable after the catch returns.
            KiCadSchematicImporter.ProjectResult project;
            try
            {
                string path = dialog.FileName;
                // ReadProject runs on the thread pool so the window stays responsive. The await
                // resumes on the UI thread, and any read or parse exception is caught below before
                // any sheet is added.
                project = await Task.Run(() => KiCadSchematicImporter.ReadProject(path));
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(ex.Message, "KiCad Import Failed", MessageBoxButton.OK, this);
                _viewModel.StatusMessage = "KiCad import failed";
                return;
            }

            string summary = $"{project.Sheets.Count} new schematic sheet(s) with {project.SymbolCount} symbols and {project.WireCount} wires will be added to this project.";
            var warnings = project.Warnings;
            // Importer warnings are listed as bullets inside the confirmation prompt, so the user
            // sees them before agreeing to import.
            if (warnings.Count > 0)
                summary += "\n\nImport notes:\n" + string.Join("\n", warnings.Select(w => "• " + w));
            if (ThemedMessageBox.Show(summary + "\n\nImport the sheets?",
                    "Import " + project.Name + "?", MessageBoxButton.YesNo, this) != MessageBoxResult.Yes)
            {
                _viewModel.StatusMessage = "KiCad import cancelled";
                return;
            }

            // This second try covers only adding the sheets to the project. Its message says that
            // reading the file already succeeded.
            try
            {
                var project_vm = _viewModel.CurrentProject;
                FormboardSheet? firstSheet = null;
                foreach (var r in project.Sheets)
                {
                    var sheet = project_vm.CreateSheet(SheetType.Schematic, r.Name);
                    sheet.SchematicData = r.Data;
                    // Pick the smallest standard sheet that contains the drawing, drawn landscape.
                    var size = KiCadSchematicImporter.CanvasSize(r.Data);
                    // The sheet size is the first candidate that fits the drawing's canvas size.
                    // The orientation is always set to landscape, whatever the drawing's aspect
                    // ratio.
                    r.Data.SheetSize = SmallestSheetContaining(size.Width, size.Height);
                    r.Data.SheetOrientation = SheetOrientation.Landscape;
                    // The sheet's Size is the drawing's own canvas size, not the dimensions of the
                    // chosen standard sheet.
                    sheet.Size = new Size2D(size.Width, size.Height);
                    _viewModel.Sheets.Add(sheet);
                    // Keeps the first imported sheet so it can become the active one afterwards.
                    firstSheet ??= sheet;
                }
                _viewModel.IsModified = true;
                if (firstSheet != null)
                {
                    // Both the project's stored ActiveSheetId and the view model's ActiveSheet are
                    // set, so they agree.
                    project_vm.ActiveSheetId = firstSheet.Id;
                    _viewModel.ActiveSheet = firstSheet;
                }
                // The sheet lists are refreshed before navigation so the new sheets are already
                // listed when the view switches.
                RefreshSheetLists();
                if (firstSheet != null)
                    NavigateToSelectedSheetType(firstSheet, sender, e);
                UpdateViewMode();
                _viewModel.StatusMessage = $"Imported {project.Name}: {project.Sheets.Count} sheet(s), {project.SymbolCount} symbols, {project.WireCount} wires";
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Import succeeded but adding the sheets to the project failed:\n\n" + ex.Message,
                    "KiCad Import Failed", MessageBoxButton.OK, this);
                _viewModel.StatusMessage = "KiCad import failed";
            }
        }

        /// <summary>Smallest standard ANSI/A sheet (portrait or landscape) containing the given size, else A0.</summary>
        private static SheetSize SmallestSheetContaining(double width, double height)
        {
            // Comparing long side with long side and short side with short side makes the check
            // independent of orientation.
            double long_ = Math.Max(width, height), short_ = Math.Min(width, height);
            var candidates = new (SheetSize Size, double Long, double Short)[]
            {
                (SheetSize.A4, 842, 595), (SheetSize.Letter, 792, 612), (SheetSize.A3, 1191, 842),
                (SheetSize.Tabloid, 1224, 792), (SheetSize.AnsiC, 1584, 1224), (SheetSize.A2, 1684, 1191),
                (SheetSize.A1, 2384, 1684), (SheetSize.AnsiD, 2448, 1584), (SheetSize.AnsiE, 3168, 2448),
                (SheetSize.A0, 3370, 2384)
            };
            // Candidates are tested in listed order and the first fit wins, so A4 comes before
            // Letter. For example, 780×600 fails A4 (595 < 600) and fits Letter (792 ≥ 780, 612 ≥
            // 600), while 1000×700 skips A4 and Letter and returns A3.
            foreach (var c in candidates)
                if (c.Long >= long_ && c.Short >= short_) return c.Size;
            // A drawing larger than every candidate still gets A0.
            return SheetSize.A0;
        }

        // ─── RapidHarness import ────────────────────────────────────

        private async void ImportRapidHarness_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import RapidHarness Design",
                Filter = "RapidHarness design (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json"
            };
            if (dialog.ShowDialog() != true) return;

            // The Progress is created on the UI thread, so status messages reported during the
            // import are posted back to that thread.
            var result = await new RapidHarnessImportService().ImportAsync(dialog.FileName,
                new Progress<string>(m => _viewModel.StatusMessage = m));
            // A failed import shows the service's message and adds no sheet.
            if (!result.Success)
            {
                ThemedMessageBox.Show(result.Message, "RapidHarness Import Failed", MessageBoxButton.OK, this);
                _viewModel.StatusMessage = "RapidHarness import failed";
                return;
            }

            // The design becomes one new formboard sheet, sized to its page when the file gives one.
            var sheet = _viewModel.CurrentProject.CreateSheet(SheetType.Formboard,
                System.IO.Path.GetFileNameWithoutExtension(dialog.FileName));
            sheet.FormboardData = result.Formboard;
            // The sheet is resized only when the file gives both width and height. Otherwise it
            // keeps the size CreateSheet gave it.
            if (result.FormboardSheetWidthPts is double width && result.FormboardSheetHeightPts is double height)
                sheet.Size = new Size2D(width, height);
            _viewModel.Sheets.Add(sheet);
            _viewModel.ActiveSheet = sheet;
            _viewModel.IsModified = true;
            RefreshSheetLists();
            NavigateToSelectedSheetType(sheet, sender, e);
            UpdateViewMode();
            _viewModel.StatusMessage = $"Imported {sheet.Name}: {result.Message}";
            // Warnings are shown after the sheet is already added and active. They inform the user
            // but never undo the import.
            if (result.Warnings.Count > 0)
                ThemedMessageBox.Show("Import notes:\n" + string.Join("\n", result.Warnings.Select(w => "• " + w)),
                    "RapidHarness Import", MessageBoxButton.OK, this);
        }

        // ─── Pinout Manager integration ─────────────────────────────

        private void OpenPinoutManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception raised while opening the manager is reported in a message box
                // instead of escaping the click handler.
                Services.PinoutProjectsService.Open(this, null);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Could not open Pinout Manager:\n\n" + ex.Message,
                    "Pinout Manager", MessageBoxButton.OK, this);
            }
        }

        // ─── Populate filter combos from library ────────────────────

        /// <summary>
        /// All connectors live in the searchable library; the sheets only hold the
        /// placed copies. Filters therefore draw from there, not the canvas.
        /// </summary>
        private void PopulateFilterCombos()
        {
            // Returns early when either combo has not been created yet, leaving both untouched.
            if (ManufacturerFilterCombo == null || TypeFilterCombo == null) return;

            var library = ConnectorLibraryService.Instance.Connectors;

            // Case-insensitive Distinct keeps the first-seen spelling, so "TE" and "te" produce
            // one entry in whichever casing came first. Blank and whitespace-only values are
            // dropped.
            var manufacturers = library
                .Select(c => c.Manufacturer)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m)
                .ToList();

            ManufacturerFilterCombo.Items.Clear();
            // Clearing first discards the old items and selection. The selected "All" item at
            // index 0 means no filter is applied until the user picks a value.
            ManufacturerFilterCombo.Items.Add(new ComboBoxItem { Content = "All Manufacturers", IsSelected = true });
            foreach (var m in manufacturers)
                ManufacturerFilterCombo.Items.Add(new ComboBoxItem { Content = m });

            var types = library
                .Select(c => c.Type)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t)
                .ToList();

            // Types are built the same way as manufacturers: distinct ignoring case, blanks
            // dropped, sorted, with a selected "All Types" entry first.
            TypeFilterCombo.Items.Clear();
            TypeFilterCombo.Items.Add(new ComboBoxItem { Content = "All Types", IsSelected = true });
            foreach (var t in types)
                TypeFilterCombo.Items.Add(new ComboBoxItem { Content = t });
        }
    }
}
