/*
 * Handles the main window's library side panels and tool buttons: it filters, sorts and caps the
 * connector library list, turns symbol list items, toolbar buttons and saved symbol templates into
 * schematic placement mode, and rebuilds the template toolbar strip and sidebar list. It also
 * drives the wire-attribute paint tool, the covering tool, the connector library dialog and the
 * sidebar tabs. All of these read or write the shared ConnectorLibraryService.Instance, the
 * window's _viewModel and the two canvases. Entering placement mode follows one order: set the
 * symbol type and template id on the schematic view model, then switch the tool, then focus the
 * canvas so keyboard input reaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using Microsoft.Win32;
using IxdeLor.ViewModels;
using IxdeLor.Views;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one lazy LINQ query from the filter, manufacturer, type and sort combos and runs
        /// it once at the end. A combo that does not exist yet counts as index 0 or no filter.
        /// </summary>
        private void RefreshConnectorList()
        {
            if (_viewModel == null || ConnectorLibraryList == null) return;

            var service = ConnectorLibraryService.Instance;
            var filterIndex = ConnectorFilterCombo?.SelectedIndex ?? 0;

            // Filter index 1 keeps schematic connectors, 2 physical, 3 recent and 4 favorites; any
            // other index shows the whole library. A connector with a null LocationType fails the
            // "== true" test, so it is dropped by filters 1 and 2.
            IEnumerable<Connector> connectors = filterIndex switch
            {
                1 => service.Connectors.Where(c => c.LocationType?.Contains("Schematic") == true),
                2 => service.Connectors.Where(c => c.LocationType?.Contains("Physical") == true),
                3 => service.RecentConnectors,
                4 => service.FavoriteConnectors,
                _ => service.Connectors
            };

            // Apply manufacturer filter
            var manufacturerFilter = (ManufacturerFilterCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // The "All Manufacturers" entry is a label, not a real manufacturer, so it has to be
            // excluded by its text.
            if (!string.IsNullOrEmpty(manufacturerFilter) && manufacturerFilter != "All Manufacturers")
            {
                // Uses string equality, so the match is exact and case-sensitive, unlike the
                // case-insensitive sorts below.
                connectors = connectors.Where(c => c.Manufacturer == manufacturerFilter);
            }

            // Apply type filter
            var typeFilter = (TypeFilterCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "All Types")
            {
                // Only the labels "Headers" and "Connectors" narrow the list; any other label
                // leaves it unfiltered.
                connectors = typeFilter switch
                {
                    "Headers" => connectors.Where(c => c.IsHeader),
                    "Connectors" => connectors.Where(c => !c.IsHeader),
                    _ => connectors
                };
            }

            // Apply sort
            var sortIndex = ConnectorSortCombo?.SelectedIndex ?? 0;
            // Sort 1 orders by manufacturer, 2 by descending SortScore, 3 by description and the
            // default by part number. Each ordering breaks ties by part number, ignoring case.
            connectors = sortIndex switch
            {
                1 => connectors.OrderBy(c => c.Manufacturer, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase),
                2 => connectors.OrderByDescending(c => c.SortScore)
                               .ThenBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase),
                3 => connectors.OrderBy(c => c.Description, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase),
                _ => connectors.OrderBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase)
            };

            // Limit to 200 to avoid performance issues with large datasets
            var displayed = connectors.Take(200).ToList();
            // The list is made concrete first so the binding does not run the query again, and so
            // Count below matches what is shown.
            ConnectorLibraryList.ItemsSource = displayed;
            // The second figure is the size of the whole library, not the filtered count. For
            // example, with 5000 connectors and a filter that leaves 350, the cap gives "Showing
            // 200 of 5,000 connectors".
            _viewModel.StatusMessage = $"Showing {displayed.Count} of {service.Connectors.Count:N0} connectors";
        }

        // Symbol Library List - Click to select symbol type (keeps palette open)
        private void SymbolLibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only ListBoxItem entries count; an item with no name is ignored. This path sets the
            // symbol type but leaves SelectedSymbolTemplateId as it is.
            if (SymbolLibraryList.SelectedItem is ListBoxItem item)
            {
                var symbolName = GetSymbolNameFromItem(item);
                if (!string.IsNullOrEmpty(symbolName))
                {
                    var symbolType = GetSymbolTypeFromName(symbolName);
                    // With no schematic view model the tool still switches to Symbol, but no
                    // symbol type is recorded.
                    if (_viewModel.SchematicViewModel != null)
                    {
                        _viewModel.SchematicViewModel.SelectedSymbolType = symbolType;
                    }
                    _viewModel.SetToolCommand.Execute("Symbol");
                    _viewModel.StatusMessage = $"Click on canvas to place {symbolName}";
                }
            }
        }

        /// <summary>
        /// Acts only while another tool is active, and changes only the tool and the status text.
        /// It never sets SelectedSymbolType, so the symbol type comes from the selection handler.
        /// </summary>
        private void SymbolLibraryList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Just switch to symbol tool, don't place - user needs to pick position
            if (_viewModel.CurrentTool != "Symbol")
            {
                if (SymbolLibraryList.SelectedItem is ListBoxItem item)
                {
                    var symbolName = GetSymbolNameFromItem(item);
                    if (!string.IsNullOrEmpty(symbolName))
                    {
                        _viewModel.SetToolCommand.Execute("Symbol");
                        _viewModel.StatusMessage = $"Click on canvas to place {symbolName}";
                    }
                }
            }
        }

        // Double-click: Place symbol immediately at a fixed default position
        private void SymbolLibraryList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel.SchematicViewModel != null)
            {
                if (SymbolLibraryList.SelectedItem is ListBoxItem)
                {
                    // Fixed canvas coordinates (792, 612). The selected item's name is not read
                    // here; only this position is passed to AddSymbolCommand.
                    var centerPos = new Models.Point2D(792, 612); // Default center for standard size

                    // Automatically add the selected symbol at default position
                    _viewModel.SchematicViewModel.AddSymbolCommand.Execute(centerPos);

                    // Refresh canvas immediately
                    SchematicCanvas.RefreshCanvas();
                    // Marks the document as modified because a symbol was added directly, without
                    // going through the canvas click path.
                    _viewModel.IsModified = true;
                }
            }
        }

        /// <summary>
        /// The Tag wins when it is a non-empty string. Otherwise the label must be a TextBlock in
        /// the second slot of a StackPanel. Any other layout returns an empty string, and callers
        /// treat that as nothing selected.
        /// </summary>
        private string GetSymbolNameFromItem(ListBoxItem item)
        {
            // Tag carries the canonical symbol name; otherwise fall back to the label text
            var tag = item.Tag as string;
            if (!string.IsNullOrEmpty(tag)) return tag;

            if (item.Content is StackPanel panel && panel.Children.Count >= 2 && panel.Children[1] is TextBlock label)
            {
                return label.Text;
            }
            return string.Empty;
        }

        /// <summary>
        /// The match is exact and case-sensitive, and any name not listed falls back to Resistor.
        /// For example, "resistor" or "Cap" gives Resistor. Both spellings of the custom block name
        /// are accepted.
        /// </summary>
        private SymbolType GetSymbolTypeFromName(string name)
        {
            // Match symbol names to SymbolType enum values
            return name switch
            {
                "Power" => SymbolType.Power,
                "Ground" => SymbolType.Ground,
                "Resistor" => SymbolType.Resistor,
                "Capacitor" => SymbolType.Capacitor,
                "Inductor" => SymbolType.Inductor,
                "Diode" => SymbolType.Diode,
                "LED" => SymbolType.LED,
                "TransistorNPN" => SymbolType.TransistorNPN,
                "TransistorPNP" => SymbolType.TransistorPNP,
                "MOSFET" => SymbolType.MOSFET,
                "Fuse" => SymbolType.Fuse,
                "Relay" => SymbolType.Relay,
                "Switch" => SymbolType.Switch,
                "Pushbutton" => SymbolType.Pushbutton,
                "Motor" => SymbolType.Motor,
                "Solenoid" => SymbolType.Solenoid,
                "Battery" => SymbolType.Battery,
                "Connector" => SymbolType.Connector,
                "Splice" => SymbolType.Splice,
                "TestPoint" => SymbolType.TestPoint,
                "RingTerminal" => SymbolType.RingTerminal,
                "Custom Block" or "CustomBlock" => SymbolType.CustomBlock,
                _ => SymbolType.Resistor
            };
        }

        // Toolbar button with Tag directly on Button (no ListBoxItem wrapper)
        private void SymbolToolbarButton_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a string start placement; any other sender is ignored.
            if (sender is Button btn && btn.Tag is string symbolName)
            {
                StartSchematicSymbolPlacement(symbolName);
            }
        }

        // Common method to start symbol placement mode
        public void StartSchematicSymbolPlacement(string symbolName)
        {
            // Map symbol name to SymbolType enum
            var symbolType = GetSymbolTypeFromName(symbolName);

            // Clearing the template id makes placement use the plain symbol type instead of a
            // template chosen earlier.
            if (_viewModel.SchematicViewModel != null)
            {
                _viewModel.SchematicViewModel.SelectedSymbolType = symbolType;
                _viewModel.SchematicViewModel.SelectedSymbolTemplateId = null;
            }

            // Sets the tool on both the view model and the canvas directly, without going through
            // SetToolCommand.
            _viewModel.CurrentTool = "Symbol";
            SchematicCanvas.SetTool("Symbol");
            _viewModel.StatusMessage = $"Click on canvas to place {symbolName} (arrows to rotate, Esc to cancel)";

            // Set focus to schematic canvas so arrow keys work immediately for rotation
            SchematicCanvas.Focus();
        }

        // Schematic symbol template clicked (either from toolbar or sidebar). Both surfaces share
        // one Button style; the Tag carries the Guid id.
        private void SchematicTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag has to hold a boxed Guid; a string form of an id does not match, and the
            // click does nothing.
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not Guid id) return;
            EnterTemplatePlacementMode(id);
        }

        private void EnterTemplatePlacementMode(Guid templateId)
        {
            // If the template is not found or there is no schematic view model, nothing changes
            // and the current tool stays active.
            var tpl = IxdeLor.Services.ConnectorLibraryService.Instance.GetSymbolTemplate(templateId);
            if (tpl is null || _viewModel.SchematicViewModel == null) return;

            // The template's Category is used as the symbol type, and the id is stored next to it
            // so the template is placed rather than the bare type.
            _viewModel.SchematicViewModel.SelectedSymbolType = tpl.Category;
            _viewModel.SchematicViewModel.SelectedSymbolTemplateId = templateId;

            _viewModel.CurrentTool = "Symbol";
            SchematicCanvas.SetTool("Symbol");
            // A blank template name is shown as "template" in the status text.
            var displayName = string.IsNullOrWhiteSpace(tpl.Name) ? "template" : tpl.Name;
            _viewModel.StatusMessage = $"Click on canvas to place {displayName} (Esc to cancel)";
            SchematicCanvas.Focus();
        }

        // "+ Add template..." button (in toolbar strip): opens the picker, adds chosen
        // template to the schematic-only toolbar set, refreshes the strip.
        private void AddSchematicSymbol_Click(object sender, RoutedEventArgs e)
        {
            var svc = IxdeLor.Services.ConnectorLibraryService.Instance;
            // The picker is given the ids already on the toolbar, and it is owned by this window
            // so it opens modal over it.
            var picker = new IxdeLor.Views.SymbolTemplatePickerDialog(svc.SchematicToolbarTemplateIds)
            {
                Owner = this
            };
            // Cancelling, or confirming with nothing chosen, leaves the toolbar set and the strip
            // unchanged.
            if (picker.ShowDialog() == true && picker.Selected is not null)
            {
                svc.AddSchematicToolbarTemplate(picker.Selected.Id);
                RefreshSchematicTemplateButtons();
            }
        }

        // Rebuild the template button strip + sidebar list from the current set.
        // Ids whose template no longer exists are dropped from the set.
        private void RefreshSchematicTemplateButtons()
        {
            // Does nothing until both containers exist, so a call made before the layout loads is
            // harmless.
            if (SchematicTemplateToolbarContainer is null || SchematicTemplateSidebarList is null) return;

            SchematicTemplateToolbarContainer.Children.Clear();
            SchematicTemplateSidebarList.Children.Clear();

            var svc = IxdeLor.Services.ConnectorLibraryService.Instance;
            bool wroteSeparator = false;
            int visibleCount = 0;

            // The loop works over a ToList copy because it may remove ids from the service's set
            // while it runs; enumerating the live set during those removals could fail.
            foreach (var id in svc.SchematicToolbarTemplateIds.ToList())
            {
                var tpl = svc.GetSymbolTemplate(id);
                // Ids whose template cannot be found are removed from the service here, so every
                // rebuild also clears stale entries.
                if (tpl is null) { svc.RemoveSchematicToolbarTemplate(id); continue; }

                // One separator goes in front of the first valid template only, so an empty set
                // adds no separator.
                if (!wroteSeparator)
                {
                    SchematicTemplateToolbarContainer.Children.Add(new Rectangle
                    {
                        Width = 1,
                        Height = 28,
                        Fill = (System.Windows.Media.Brush)FindResource("SeparatorBrush"),
                        Margin = new Thickness(4, 0, 4, 0)
                    });
                    wroteSeparator = true;
                }

                SchematicTemplateToolbarContainer.Children.Add(BuildToolbarTemplateButton(tpl));
                SchematicTemplateSidebarList.Children.Add(BuildSidebarTemplateRow(tpl));
                visibleCount++;
            }

            // The empty hint shows only when no valid template was added, including when every id
            // was stale.
            if (SchSymbolsEmptyHint is not null)
                SchSymbolsEmptyHint.Visibility = visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // A toolbar-strip template button: thumbnail (if rasterized) + truncated name.
        // Click = enter placement mode for the template.
        private Button BuildToolbarTemplateButton(SymbolTemplate tpl)
        {
            // The Guid Tag is what SchematicTemplateButton_Click reads. The tooltip puts the part
            // number on a second line only when one is set.
            var btn = new Button
            {
                Style = (Style)FindResource("SymbolToolbarBtnStyle"),
                Tag = tpl.Id,
                ToolTip = string.IsNullOrWhiteSpace(tpl.PartNumber) ? tpl.Name : $"{tpl.Name}\n{tpl.PartNumber}",
            };
            btn.Click += SchematicTemplateButton_Click;

            var content = new StackPanel();
            // When there is no image, a bold letter stands in for it: "K" for templates with a
            // relay recipe, "S" for all others.
            var bmpImage = IxdeLor.Views.SchematicCanvas.GetTemplateImage(tpl.Id, tpl.ImageData);
            System.Windows.UIElement thumbnail;
            if (bmpImage is not null)
            {
                thumbnail = new System.Windows.Controls.Image
                {
                    Source = bmpImage,
                    Width = 22,
                    Height = 22,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
            }
            else
            {
                thumbnail = new TextBlock
                {
                    Text = tpl.RelayRecipe is not null ? "K" : "S",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
            }
            content.Children.Add(thumbnail);
            // The caption is cut by ShortLabel to fit the small button, while the tooltip keeps
            // the full name.
            content.Children.Add(new TextBlock
            {
                Text = ShortLabel(tpl.Name),
                Style = (Style)FindResource("SymToolbarLabel"),
            });

            btn.Content = content;
            return btn;
        }

        // A sidebar list row: 28x28 thumbnail + name + "Remove from toolbar" context menu.
        // Click = enter placement mode; right-click = manage.
        private System.Windows.Controls.Border BuildSidebarTemplateRow(SymbolTemplate tpl)
        {
            // A Transparent background, unlike a null one, makes the whole padded row respond to
            // clicks, not only the thumbnail and text.
            var border = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = tpl.Id,
            };

            border.MouseLeftButtonUp += (_, _) =>
            {
                // The id is read from the Tag when the click happens, so it follows whatever id
                // the row holds at that moment.
                if (border.Tag is Guid id) EnterTemplatePlacementMode(id);
            };

            // Context menu: Remove from toolbar (non-destructive)
            border.ContextMenu = BuildTemplateRowContextMenu(tpl.Id);

            // Column 0 sizes to the fixed 28x28 thumbnail, and column 1 takes the rest of the
            // width so long names are trimmed with an ellipsis.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            UIElement thumb;
            var bmpImage = IxdeLor.Views.SchematicCanvas.GetTemplateImage(tpl.Id, tpl.ImageData);
            if (bmpImage is null)
            {
                var textPlaceholder = new TextBlock
                {
                    Text = tpl.RelayRecipe is not null ? "K" : "S",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                thumb = textPlaceholder;
            }
            else
            {
                thumb = new System.Windows.Controls.Image
                {
                    Source = bmpImage,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(2),
                };
            }

            // A dark rounded 28x28 box behind the thumbnail, so image and letter placeholders line
            // up the same way.
            var thumbBorder = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A)),
                CornerRadius = new CornerRadius(4),
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 10, 0),
                Child = thumb,
            };
            Grid.SetColumn(thumbBorder, 0);
            grid.Children.Add(thumbBorder);

            // A blank name is shown as "(unnamed)" in the list, while the toolbar caption uses
            // "Tpl".
            var text = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(tpl.Name) ? "(unnamed)" : tpl.Name,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            border.Child = grid;
            return border;
        }

        private ContextMenu BuildTemplateRowContextMenu(Guid templateId)
        {
            var menu = new ContextMenu();
            var removeItem = new MenuItem { Header = "Remove from toolbar" };
            // Removes the id only from the toolbar set, not from the template library, and then
            // rebuilds both the strip and the sidebar list.
            removeItem.Click += (_, _) =>
            {
                IxdeLor.Services.ConnectorLibraryService.Instance.RemoveSchematicToolbarTemplate(templateId);
                RefreshSchematicTemplateButtons();
            };
            menu.Items.Add(removeItem);
            return menu;
        }

        // Truncate a name so it fits inside a 40x40 toolbar button.
        private static string ShortLabel(string s)
        {
            // Blank names become "Tpl", and longer names are cut to their first 8 characters. For
            // example, "RelayCoil12V" (12 characters) becomes "RelayCoi", while "Fuse" stays as it
            // is.
            if (string.IsNullOrWhiteSpace(s)) return "Tpl";
            return s.Length <= 8 ? s : s.Substring(0, 8);
        }

        /// <summary>
        /// The checked state of the toggle decides whether to arm the paint tool or go back to
        /// Select, on whichever canvas is active.
        /// </summary>
        private void PaintAttrToolBtn_Click(object sender, RoutedEventArgs e)
        {
            // Active view: formboard vs schematic
            if (_isFormboardView)
            {
                if (PaintAttrToolBtn.IsChecked == true)
                {
                    // On the formboard the combo value is assigned even when it is not a template,
                    // so PaintTemplate can become null.
                    FormboardCanvas.PaintTemplate = PaintAttrCombo.SelectedItem as WireAttributeTemplate;
                    FormboardCanvas.ArmPaintTool();
                }
                else
                {
                    FormboardCanvas.SetTool("Select");
                }
                FormboardCanvas.Focus();
                return;
            }

            // On the schematic the current PaintTemplate is kept when the combo holds no template,
            // and the tool is armed anyway.
            if (PaintAttrToolBtn.IsChecked == true)
            {
                if (PaintAttrCombo.SelectedItem is WireAttributeTemplate tpl)
                    SchematicCanvas.PaintTemplate = tpl;
                SchematicCanvas.ArmPaintTool();
            }
            else
            {
                SchematicCanvas.SetTool("Select");
            }
            SchematicCanvas.Focus();
        }

        /// <summary>
        /// A new template is pushed to both canvases so they stay in step. Only the active canvas
        /// is re-armed, and only while the toggle is checked.
        /// </summary>
        private void PaintAttrCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (PaintAttrCombo.SelectedItem is not WireAttributeTemplate tpl) return;
            SchematicCanvas.PaintTemplate = tpl;
            FormboardCanvas.PaintTemplate = tpl;
            if (PaintAttrToolBtn.IsChecked == true)
            {
                if (_isFormboardView)
                    FormboardCanvas.ArmPaintTool();
                else
                    SchematicCanvas.ArmPaintTool();
            }
        }

        /// <summary>
        /// Opens paint mode on the active canvas, then copies the canvas's template back into the
        /// combo so the combo shows what the canvas will paint.
        /// </summary>
        private void PaintAttrEditTemplates_Click(object sender, RoutedEventArgs e)
        {
            if (_isFormboardView)
            {
                FormboardCanvas.ActivatePaintMode();
                if (FormboardCanvas.PaintTemplate != null)
                    PaintAttrCombo.SelectedItem = FormboardCanvas.PaintTemplate;
                FormboardCanvas.Focus();
                return;
            }
            SchematicCanvas.ActivatePaintMode();
            if (SchematicCanvas.PaintTemplate != null)
                PaintAttrCombo.SelectedItem = SchematicCanvas.PaintTemplate;
            SchematicCanvas.Focus();
        }

        private void CoveringToolBtn_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is unchecked right away, so the button acts as a launcher rather than a
            // latched tool. The dialog opens with SplitLoom as its covering type.
            CoveringToolBtn.IsChecked = false;
            var dlg = new CoveringEditorDialog(CoveringType.SplitLoom)
            {
                Owner = this
            };
            // Covering mode starts only when the dialog is confirmed; cancelling leaves the
            // formboard tool unchanged.
            if (dlg.ShowDialog() == true)
            {
                FormboardCanvas.EnterCoveringMode(dlg.Covering);
                if (_viewModel != null)
                    _viewModel.StatusMessage = "Click on a wire segment to apply the covering";
            }
        }

        private void ConnectorLibraryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the library as a modal window over the main window. A result counts only if
            // the dialog was confirmed and a connector was chosen.
            var dlg = new ConnectorLibraryWindow(ConnectorLibraryService.Instance);
            dlg.Owner = this;
            var result = dlg.ShowDialog();
            if (result == true && dlg.SelectedConnector != null)
            {
                // The chosen connector is kept in the window's field as well as being passed on to
                // the canvas below.
                _selectedConnectorForPlacement = dlg.SelectedConnector;

                // Active view dictates where the connector gets placed.
                if (_isFormboardView)
                {
                    FormboardCanvas.PlacementConnector = _selectedConnectorForPlacement;
                    // The view type is cleared, so the formboard is not limited to one view when
                    // placing this connector.
                    FormboardCanvas.PlacementViewType = null;
                    FormboardCanvas.SetTool("Connector");
                    _viewModel.StatusMessage = $"Click on the formboard to place {dlg.SelectedConnector.PartNumber}";
                }
                else if (SchematicCanvas != null)
                {
                    // If the schematic canvas does not exist, the connector is stored but no
                    // placement mode starts.
                    SchematicCanvas.EnterConnectorPlacementMode(dlg.SelectedConnector);
                    _viewModel.StatusMessage = $"Placing: {dlg.SelectedConnector.PartNumber} — click on canvas to place";
                }
            }
        }

        /// <summary>
        /// Main tabs and other sidebar tabs share one handler.
        /// </summary>
        private void SidebarMainTab_Click(object sender, RoutedEventArgs e)
        {
            SidebarTab_Click(sender, e);
        }

        private void SidebarTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb) return;
            // A tab with no string Tag falls back to "Sheets", and that name is recorded as the
            // current main tab before its panel is shown.
            var name = rb.Tag as string ?? "Sheets";
            _sidebarMainTab = name;

            // Main tabs have no sub-tab row.
            SidebarSubTabBar.Visibility = Visibility.Collapsed;

            // Show the main panel.
            ShowSidebarPanel(name);
        }
    }
}
