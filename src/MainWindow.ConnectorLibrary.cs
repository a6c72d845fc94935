/*
 * Drives the connector library panel and nearby commands of the main window: it keeps the two
 * sheet lists and the active sheet in step, searches, filters and sorts the connector list, and
 * places library connectors on the formboard or schematic canvas. The connector chosen by list
 * selection, double-click or context menu is kept in _selectedConnectorForPlacement, and the
 * place, edit and favourite buttons act on it. _isFormboardView decides which canvas receives a
 * placement. The file also handles table insertion, opening the user manual, the cloud library
 * sync and sign-out. Every status update goes through _viewModel.StatusMessage.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.Services.Licensing;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies a tab-strip selection into the view model's ActiveSheet and into SheetsList. Setting
    /// SheetsList.SelectedItem raises that list's own SelectionChanged, and the
    /// _syncingSheetSelection flag makes that nested call return at once, so the two handlers do
    /// not bounce selections between each other.
    /// </summary>
    private void SheetTabsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag check comes before anything else, so any selection change caused by the block
        // below is ignored here.
        if (_syncingSheetSelection || _viewModel == null) return;
        
        if (SheetTabsList.SelectedItem is FormboardSheet sheet)
        {
            _syncingSheetSelection = true;
            try
            {
                // ActiveSheet is assigned only when a different instance is chosen, so picking the
                // already active sheet leaves the view model's property alone.
                if (!ReferenceEquals(_viewModel.ActiveSheet, sheet))
                {
                    _viewModel.ActiveSheet = sheet;
                }
                SheetsList.SelectedItem = sheet;
            }
            finally
            {
                // Clearing the flag in finally matters: if it stayed set after an exception, both
                // sheet handlers would ignore every later selection.
                _syncingSheetSelection = false;
            }
            
            // View switching runs after the flag is cleared, so selection changes made while
            // switching views are handled normally again.
            NavigateToSelectedSheetType(sheet, sender, e);
        }
    }
    
    /// <summary>
    /// Mirror of the tab handler for the sheet list. It also calls EnsureTabOpen for the sheet
    /// before selecting it in the tab strip, and the shared flag again keeps the tab handler from
    /// reacting to that assignment.
    /// </summary>
    private void SheetsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSheetSelection || _viewModel == null) return;
        
        if (SheetsList.SelectedItem is FormboardSheet sheet)
        {
            _syncingSheetSelection = true;
            try
            {
                if (!ReferenceEquals(_viewModel.ActiveSheet, sheet))
                {
                    _viewModel.ActiveSheet = sheet;
                }
                EnsureTabOpen(sheet);
                SheetTabsList.SelectedItem = sheet;
            }
            finally
            {
                _syncingSheetSelection = false;
            }
            
            NavigateToSelectedSheetType(sheet, sender, e);
        }
    }
    
    /// <summary>
    /// Switches the main view only when it does not already match the sheet. A formboard sheet
    /// needs the formboard view with neither the dashboard nor the library showing. A schematic
    /// sheet needs all three flags to be false. Any other sheet type leaves the view as it is.
    /// </summary>
    private void NavigateToSelectedSheetType(FormboardSheet sheet, object sender, RoutedEventArgs e)
    {
        if (sheet.SheetType == SheetType.Formboard)
        {
             if (!_isFormboardView || _isDashboardView || _isLibraryView)
             {
                SwitchToFormboard_Click(sender, e);
             }
        }
        else if (sheet.SheetType == SheetType.Schematic)
        {
             if (_isFormboardView || _isDashboardView || _isLibraryView)
             {
                 SwitchToSchematic_Click(sender, e);
             }
        }
    }
    
    /// <summary>
    /// Search does not run on each keystroke. The timer is stopped and started again, so its
    /// interval is counted from the latest text change.
    /// </summary>
    private void ConnectorSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_viewModel == null || ConnectorLibraryList == null)
            return;

        _connectorSearchTimer.Stop();
        _connectorSearchTimer.Start();
    }
    
    /// <summary>
    /// Builds the result list for a search: the service's matches are narrowed by the manufacturer
    /// and type combos, sorted, and cut to 100 items. A blank search falls back to
    /// RefreshConnectorList.
    /// </summary>
    private void ExecuteConnectorSearch()
    {
        if (_viewModel == null || ConnectorLibraryList == null)
            return;

        var searchText = ConnectorSearchBox.Text;
        // The placeholder text shown in the empty box counts as no search at all.
        if (searchText == "Search connectors..." || string.IsNullOrWhiteSpace(searchText))
        {
            RefreshConnectorList();
            return;
        }
        
        var results = ConnectorLibraryService.Instance.SearchConnectors(searchText);
        
        // Apply manufacturer filter
        var mfrFilter = (ManufacturerFilterCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // "All Manufacturers" or no selection means no filter. Otherwise a manufacturer must equal
        // the combo text exactly, including case.
        if (!string.IsNullOrEmpty(mfrFilter) && mfrFilter != "All Manufacturers")
        {
            results = results.Where(c => c.Manufacturer == mfrFilter);
        }
        
        // Apply type filter
        var typeFilter = (TypeFilterCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString();
        if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "All Types")
        {
            // The combo text is matched against the eight listed enum values. A connector whose
            // Type is any other value falls to the default arm and passes every type filter.
            results = results.Where(c => c.Type switch
            {
                ConnectorType.Header => typeFilter == "Header",
                ConnectorType.Socket => typeFilter == "Socket",
                ConnectorType.Terminal => typeFilter == "Terminal",
                ConnectorType.Test => typeFilter == "Test",
                ConnectorType.RF => typeFilter == "RF",
                ConnectorType.USB => typeFilter == "USB",
                ConnectorType.Ethernet => typeFilter == "Ethernet",
                ConnectorType.Power => typeFilter == "Power",
                _ => true
            });
        }
        
        // Sort choices by index: 1 is popularity, highest first; 2 is manufacturer; 3 is the type
        // name; 0, -1, any other index or a missing combo sorts by part number. All text sorts
        // ignore case.
        var sortIndex = ConnectorSortCombo?.SelectedIndex ?? 0;
        results = sortIndex switch
        {
            1 => results.OrderByDescending(c => c.Popularity),
            2 => results.OrderBy(c => c.Manufacturer, StringComparer.OrdinalIgnoreCase),
            3 => results.OrderBy(c => c.Type.ToString(), StringComparer.OrdinalIgnoreCase),
            _ => results.OrderBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase),
        };
        
        // The 100-item cut comes after sorting, so the first 100 in the chosen order are kept. The
        // count shown is of the kept list, so 250 matches report "Found 100".
        var resultsList = results.Take(100).ToList();
        ConnectorLibraryList.ItemsSource = resultsList;
        _viewModel.StatusMessage = $"Found {resultsList.Count} connectors matching '{searchText}'";
    }
    
    /// <summary>
    /// All four combo handlers guard on the view model and the list because SelectionChanged can
    /// fire while the window's XAML is still being loaded. They then rebuild the list through
    /// RefreshConnectorList, not through the search path above.
    /// </summary>
    private void ConnectorFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || ConnectorLibraryList == null)
            return;
        
        RefreshConnectorList();
    }
    
    private void ConnectorSortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || ConnectorLibraryList == null)
            return;
        
        RefreshConnectorList();
    }
    
    private void ManufacturerFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || ConnectorLibraryList == null)
            return;
        
        RefreshConnectorList();
    }
    
    private void TypeFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || ConnectorLibraryList == null)
            return;
        
        RefreshConnectorList();
    }
    
    /// <summary>
    /// Records the selected connector for the place, edit and favourite buttons, and adds it to the
    /// library's recent list. When the selection is empty or not a Connector, the stored connector
    /// is cleared, so those buttons do nothing.
    /// </summary>
    private void ConnectorLibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ConnectorLibraryList.SelectedItem is Connector connector)
        {
            _viewModel.StatusMessage = $"Selected: {connector.PartNumber} - {connector.Description}";
            _selectedConnectorForPlacement = connector;
            ConnectorLibraryService.Instance.AddToRecent(connector);
        }
        else
        {
            _selectedConnectorForPlacement = null;
        }
    }

    /// <summary>
    /// Arms placement of the stored connector without placing it. On the formboard, the canvas gets
    /// the connector and switches to its Connector tool. On the schematic, the canvas enters its
    /// own placement mode, where arrow keys rotate the part and Esc cancels.
    /// </summary>
    private void PlaceSelectedConnector_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConnectorForPlacement != null)
        {
            if (_isFormboardView)
            {
                FormboardCanvas.PlacementConnector = _selectedConnectorForPlacement;
                FormboardCanvas.PlacementViewType = null;
                FormboardCanvas.SetTool("Connector");
                _viewModel.StatusMessage = $"Click on the formboard to place {_selectedConnectorForPlacement.PartNumber}";
            }
            else
            {
                SchematicCanvas.EnterConnectorPlacementMode(_selectedConnectorForPlacement);
                _viewModel.StatusMessage = $"Click on the schematic to place {_selectedConnectorForPlacement.PartNumber}. Arrow keys to rotate. Esc to cancel.";
            }
        }
    }

    /// <summary>
    /// Opens the editor modally on the stored connector. The list is refreshed only when the editor
    /// reports a save, and in that case its Connector is taken to be set.
    /// </summary>
    private void EditSelectedConnector_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConnectorForPlacement != null)
        {
            var editor = new ConnectorEditorWindow(_selectedConnectorForPlacement) { Owner = this };
            editor.ShowDialog();
            if (editor.WasSaved)
            {
                RefreshConnectorList();
                _viewModel.StatusMessage = $"Connector {editor.Connector!.PartNumber} updated";
            }
        }
    }

    /// <summary>
    /// After toggling, the favourite state is read back from the service's FavoriteConnectors by
    /// Id, not assumed from the toggle. The button caption and tooltip change only when the sender
    /// is a Button.
    /// </summary>
    private void ToggleFavoriteConnector_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConnectorForPlacement != null)
        {
            var library = ConnectorLibraryService.Instance;
            library.ToggleFavorite(_selectedConnectorForPlacement);

            bool isFav = library.FavoriteConnectors.Any(c => c.Id == _selectedConnectorForPlacement.Id);
            if (sender is Button btn)
            {
                btn.Content = isFav ? "Unfav" : "Fav";
                btn.ToolTip = isFav ? "Remove from Favorites" : "Add to Favorites";
            }

            _viewModel.StatusMessage = isFav
                ? $"Added {_selectedConnectorForPlacement.PartNumber} to favorites"
                : $"Removed {_selectedConnectorForPlacement.PartNumber} from favorites";
        }
    }

    /// <summary>
    /// A double-click places the part on the formboard right away at (400, 300).
    /// PlaceConnectorOnFormboard moves a part at that point beside the existing nodes. On the
    /// schematic, a double-click only enters placement mode.
    /// </summary>
    private void ConnectorLibraryList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ConnectorLibraryList.SelectedItem is Connector connector)
        {
            _selectedConnectorForPlacement = connector;

            if (_isFormboardView)
            {
                PlaceConnectorOnFormboard(connector, new Point2D(400, 300));
            }
            else
            {
                SchematicCanvas.EnterConnectorPlacementMode(connector);
                _viewModel.StatusMessage = $"Click on the schematic to place {connector.PartNumber}. Arrow keys to rotate. Esc to cancel.";
            }
        }
    }

    /// <summary>
    /// Creates a formboard node for the connector and adds it to both the observable Nodes
    /// collection and the Data.Nodes model list, which are kept in step. It then registers an undo
    /// action, draws only the new node, and returns the canvas to the Select tool. It does nothing
    /// without a formboard view model.
    /// </summary>
    private void PlaceConnectorOnFormboard(Connector connector, Point2D position)
    {
        if (_viewModel.FormboardViewModel == null) return;
        
        var nodes = _viewModel.FormboardViewModel.Nodes;
        
        // Prevent overlapping placement when using double-click
        if (nodes.Count > 0 && Math.Abs(position.X - 400) < 1.0 && Math.Abs(position.Y - 300) < 1.0)
        {
            // Only a position within 1 unit of (400, 300) on a non-empty board is moved. It goes
            // 200 units right of the rightmost node, at the last node's height. With nodes at x
            // 100 and 500 and the last at y 250, the new node lands at (700, 250).
            var lastNode = nodes[nodes.Count - 1];
            double maxX = nodes.Max(n => n.Position.X);
            position = new Point2D(maxX + 200, lastNode.Position.Y);
        }
        
        // The designator is numbered from the node count before the add, so three existing nodes
        // give J4. AutoRotate is on only when the canvas placement rotation is within 0.001 of
        // zero.
        var node = new FormboardNode
        {
            Id = Guid.NewGuid(),
            Connector = connector,
            Position = position,
            Designator = $"J{nodes.Count + 1}",
            ShowConnectionTable = true,
            ShowDesignator = true,
            ShowPartNumber = true,
            SelectedViewType = FormboardCanvas.ResolvedPlacementView(connector),
            Rotation = FormboardCanvas.PlacementRotation,
            AutoRotate = Math.Abs(FormboardCanvas.PlacementRotation) < 0.001
        };
        
        // Labels are prepared before the node is added, serialized and drawn, so the undo snapshot
        // and the first drawing both include them.
        FormboardCanvas.PrepareNewNodeLabels(node);
        
        // Add to observable collection
        nodes.Add(node);
        
        // Also add to the underlying data model for persistence
        _viewModel.FormboardViewModel.Data.Nodes.Add(node);
        
        // Register with undo manager
        var undoAction = new UndoAction
        {
            Type = UndoActionType.AddNode,
            Description = $"Add {node.Designator}",
            Snapshot = new UndoSnapshot
            {
                ElementId = node.Id,
                OldState = System.Text.Json.JsonSerializer.Serialize(node)
            }
        };
        // The snapshot stores the whole new node as JSON in OldState, keyed by its Id, for the
        // AddNode undo action.
        _viewModel.FormboardViewModel.UndoManager.RegisterAction(undoAction);
        
        // Redraw the canvas
        FormboardCanvas.DrawSingleNode(node);
        
        // Set tool back to select
        FormboardCanvas.SetTool("Select");
        
        // Mark as modified
        _viewModel.IsModified = true;
        // IsModified is set after the add, undo registration and redraw, so the project is marked
        // changed once the node exists.
        _viewModel.StatusMessage = $"Placed connector {connector.PartNumber} as {node.Designator}";
    }

    /// <summary>
    /// Builds a connector symbol at the given point with a designator from the schematic view
    /// model. A pin-diagram layout is tried first. If it does not apply, pins are built from the
    /// connector's pin list, or from its position count when that list is empty. Does nothing when
    /// no schematic view model exists.
    /// </summary>
    public void PlaceConnectorOnSchematic(Connector connector, Point2D position)
    {
        if (_viewModel.SchematicViewModel == null) return;
        
        var schematicVM = _viewModel.SchematicViewModel;
        var designator = schematicVM.GenerateDesignator(SymbolType.Connector);
        var symbol = new SymbolInstance
        {
            Id = Guid.NewGuid(),
            Type = SymbolType.Connector,
            Position = position,
            Designator = designator,
            Value = connector.PartNumber,
            Manufacturer = connector.Manufacturer,
            ShowManufacturer = schematicVM.Data.DefaultShowManufacturer,
            ConnectorId = connector.Id,
            ConnectorImageViewType = connector.GetDefaultViewType(),
            Rotation = SchematicCanvas.ConnectorPlacementRotation,
            ValueOffset = new Point2D(0, 18)
        };

        // When the pin-diagram layout applies, the symbol is added as that layout left it, and the
        // pin generation below is skipped.
        if (SchematicCanvas.TryApplyPinDiagramLayout(symbol, connector))
        {
            schematicVM.AddSymbolDirect(symbol);
            SchematicCanvas.RefreshCanvas();
            _viewModel.IsModified = true;
            _viewModel.StatusMessage = $"Placed connector {connector.PartNumber} as {designator} (pin diagram)";
            return;
        }

        var pins = connector.PinConfiguration;
        double pinLength = 30;

        if (pins != null && pins.Count > 0)
        {
            const double pinSpacing = 20.0;
            const double bodyMinHeight = 40.0;
            int pinCount = pins.Count;
            // Pins form one column 30 units left of the origin, centred on y = 0. For 3 pins the
            // height is max(40, 4 × 20) = 80 and the spacing is 80 / 4 = 20, so the pins sit at y
            // = -20, 0 and 20. A single pin sits at y = 0.
            double bodyHeight = Math.Max(bodyMinHeight, (pinCount + 1) * pinSpacing);

            var pinInstances = new System.Collections.Generic.List<PinInstance>();
            for (int i = 0; i < pinCount; i++)
            {
                double spacing = bodyHeight / (pinCount + 1);
                double y = -bodyHeight / 2 + spacing * (i + 1);
                // The display name falls back from the pin's Name to its Number, and then to its
                // 1-based index.
                string pinName = !string.IsNullOrEmpty(pins[i].Name)
                    ? pins[i].Name!
                    : (!string.IsNullOrEmpty(pins[i].Number) ? pins[i].Number : (i + 1).ToString());

                var pin = new PinInstance
                {
                    Name = pinName,
                    Number = !string.IsNullOrEmpty(pins[i].Number)
                        ? pins[i].Number
                        : (i + 1).ToString(),
                    Position = new Point2D(-pinLength, y),
                    Orientation = PinOrientation.Left,
                    ElectricalType = MapConnectorPinType(pins[i].Type)
                };
                pinInstances.Add(pin);
            }

            symbol.Pins = pinInstances;
        }
        else
        {
            // With no pin list, the part's PositionCount gives the pin count, and 4 is used when
            // that is zero or negative. These pins are named and numbered by 1-based index and
            // keep the default electrical type.
            int pinCount = connector.PositionCount > 0 ? connector.PositionCount : 4;
            const double pinSpacing = 20.0;
            const double bodyMinHeight = 40.0;
            double bodyHeight = Math.Max(bodyMinHeight, (pinCount + 1) * pinSpacing);

            var pinInstances = new System.Collections.Generic.List<PinInstance>();
            for (int i = 0; i < pinCount; i++)
            {
                double spacing = bodyHeight / (pinCount + 1);
                double y = -bodyHeight / 2 + spacing * (i + 1);
                pinInstances.Add(new PinInstance
                {
                    Name = (i + 1).ToString(),
                    Number = (i + 1).ToString(),
                    Position = new Point2D(-pinLength, y),
                    Orientation = PinOrientation.Left
                });
            }
            symbol.Pins = pinInstances;
        }

        schematicVM.AddSymbolDirect(symbol);
        SchematicCanvas.RefreshCanvas();
        _viewModel.IsModified = true;
        _viewModel.StatusMessage = $"Placed connector {connector.PartNumber} as {designator}";
    }

    /// <summary>
    /// Signal pins become bidirectional. NotConnected pins and any type not listed map to passive.
    /// </summary>
    private static PinElectricalType MapConnectorPinType(ConnectorPinType pinType) => pinType switch
    {
        ConnectorPinType.Power => PinElectricalType.Power,
        ConnectorPinType.Ground => PinElectricalType.Ground,
        ConnectorPinType.Signal => PinElectricalType.Bidirectional,
        ConnectorPinType.NotConnected => PinElectricalType.Passive,
        _ => PinElectricalType.Passive
    };

    /// <summary>
    /// Passing null opens the editor for a new connector. The list refreshes only after a save.
    /// </summary>
    private void NewConnector_Click(object sender, RoutedEventArgs e)
    {
        var editor = new ConnectorEditorWindow(null) { Owner = this };
        editor.ShowDialog();
        if (editor.WasSaved)
        {
            RefreshConnectorList();
            _viewModel.StatusMessage = $"Created new connector: {editor.Connector!.PartNumber}";
        }
    }

    /// <summary>
    /// Finds the connector for a context-menu command through the menu's PlacementTarget and that
    /// element's DataContext. It returns null when the sender is not a MenuItem inside a
    /// ContextMenu or the target is not bound to a Connector, and callers then do nothing.
    /// </summary>
    private Connector? GetConnectorFromContextMenu(object sender)
    {
        if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu contextMenu)
        {
            if (contextMenu.PlacementTarget is FrameworkElement element && element.DataContext is Connector conn)
            {
                return conn;
            }
        }
        return null;
    }

    /// <summary>
    /// Same behaviour as a double-click, but for the connector the context menu was opened on. It
    /// also becomes the stored connector for the panel buttons.
    /// </summary>
    private void ContextPlaceConnector_Click(object sender, RoutedEventArgs e)
    {
        var connector = GetConnectorFromContextMenu(sender);
        if (connector != null)
        {
            _selectedConnectorForPlacement = connector;
            if (_isFormboardView)
            {
                PlaceConnectorOnFormboard(connector, new Point2D(400, 300));
            }
            else
            {
                SchematicCanvas.EnterConnectorPlacementMode(connector);
                _viewModel.StatusMessage = $"Click on the schematic to place {connector.PartNumber}. Arrow keys to rotate. Esc to cancel.";
            }
        }
    }

    /// <summary>
    /// Unlike the panel's edit button, this path refreshes the list after a save but sets no status
    /// message.
    /// </summary>
    private void ContextEditConnector_Click(object sender, RoutedEventArgs e)
    {
        var connector = GetConnectorFromContextMenu(sender);
        if (connector != null)
        {
            var editor = new ConnectorEditorWindow(connector) { Owner = this };
            editor.ShowDialog();
            if (editor.WasSaved)
            {
                RefreshConnectorList();
            }
        }
    }

    /// <summary>
    /// The favourite state is read back from the service after toggling. No button label changes
    /// here, because the sender is a menu item.
    /// </summary>
    private void ContextFavoriteConnector_Click(object sender, RoutedEventArgs e)
    {
        var connector = GetConnectorFromContextMenu(sender);
        if (connector != null)
        {
            var library = ConnectorLibraryService.Instance;
            library.ToggleFavorite(connector);
            bool isFav = library.FavoriteConnectors.Any(c => c.Id == connector.Id);
            _viewModel.StatusMessage = isFav
                ? $"Added {connector.PartNumber} to favorites"
                : $"Removed {connector.PartNumber} from favorites";
        }
    }

    private void ContextCopyPartNumber_Click(object sender, RoutedEventArgs e)
    {
        var connector = GetConnectorFromContextMenu(sender);
        if (connector != null)
        {
            Clipboard.SetText(connector.PartNumber);
            _viewModel.StatusMessage = $"Copied '{connector.PartNumber}' to clipboard";
        }
    }

    /// <summary>
    /// Insert &gt; Connector reaches this handler too, so both commands end in the library view.
    /// </summary>
    private void OpenConnectorDatabase_Click(object sender, RoutedEventArgs e)
    {
        // Switch to library view and focus search
        SwitchToLibrary_Click(sender, e);
    }

    private void InsertConnector_Click(object sender, RoutedEventArgs e)
    {
        // Insert connector opens the library panel for placement
        OpenConnectorDatabase_Click(sender, e);
    }

    /// <summary>
    /// A table is started only when the active sheet's type matches the view on screen: a formboard
    /// sheet needs the formboard view, and a schematic sheet needs any view other than formboard.
    /// Any other combination, including no active sheet, shows the message instead.
    /// </summary>
    private void InsertBomTable_Click(object sender, RoutedEventArgs e)
    {
        var sheetType = _viewModel.ActiveSheet?.SheetType;

        if (sheetType == SheetType.Formboard && _isFormboardView)
        {
            FormboardCanvas.BeginInsertBomTable();
            return;
        }

        if (sheetType == SheetType.Schematic && !_isFormboardView)
        {
            SchematicCanvas.BeginInsertBomTable();
            return;
        }

        ThemedMessageBox.Show("Open a formboard or schematic sheet first, then choose Insert > Bill of Materials Table.",
            "Bill of Materials Table", MessageBoxButton.OK, this);
    }

    /// <summary>
    /// Uses the same sheet-type and view test as the bill-of-materials command, but starts a
    /// general table.
    /// </summary>
    private void InsertTable_Click(object sender, RoutedEventArgs e)
    {
        var sheetType = _viewModel.ActiveSheet?.SheetType;

        if (sheetType == SheetType.Formboard && _isFormboardView)
        {
            FormboardCanvas.BeginInsertTable();
            return;
        }

        if (sheetType == SheetType.Schematic && !_isFormboardView)
        {
            SchematicCanvas.BeginInsertTable();
            return;
        }

        ThemedMessageBox.Show("Open a formboard or schematic sheet first, then choose Insert > Table.",
            "Insert Table", MessageBoxButton.OK, this);
    }

    private void OpenWireTypeLibrary_Click(object sender, RoutedEventArgs e)
    {
        var viewer = new WireManagerView { Owner = this };
        viewer.ShowDialog();
    }

    /// <summary>
    /// The manual is looked for only in a Docs folder under the application's base directory. A
    /// missing file or a failed launch gives a warning with the path or the error.
    /// </summary>
    private void UserManual_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        string manualPath = Path.Combine(AppContext.BaseDirectory, "Docs", "IxdeLor-User-Manual.pdf");

        if (!File.Exists(manualPath))
        {
            MessageBox.Show(this,
                "The user manual could not be found next to the application.\n\n" + manualPath,
                "User Manual", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute opens the PDF with whatever program the system has set for that file
            // type, not as an executable.
            Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Could not open the user manual: " + ex.Message,
                "User Manual", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SyncLibraryNow_Click(object sender, RoutedEventArgs e)
    {
        SyncLibraryNow();
    }

    /// <summary>
    /// Runs the cloud sync against the connector library and reports the result. The wait cursor is
    /// cleared in finally, so it is reset even when the sync throws.
    /// </summary>
    public async void SyncLibraryNow()
    {
        _viewModel.StatusMessage = "Syncing the component library...";
        Mouse.OverrideCursor = Cursors.Wait;
        (bool ran, string message, int added, int removed, System.Collections.Generic.IReadOnlyList<string> failed) result;
        try
        {
            result = await FirestoreSyncService.Instance
                .SyncNowAsync(ConnectorLibraryService.Instance);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // When the service reports the sync did not run, its own message is shown and nothing is
        // reloaded.
        if (!result.ran)
        {
            _viewModel.StatusMessage = "Library sync did not run.";
            ThemedMessageBox.Show(result.message, "Sync Library", MessageBoxButton.OK, this);
            return;
        }

        // The designer also holds a copy of the library. Reload it so it
        // shows the new parts without reopening the app.
        LibraryDesigner.RefreshData();
        // After a sync that ran, the filter combos are rebuilt first and then the connector list,
        // after the designer's reload.
        PopulateFilterCombos();
        RefreshConnectorList();

        // Empty when nothing failed. Otherwise it names at most 12 failed components, adding ",
        // ..." when there are more, so 15 failures list 12 names and then ", ...". The + chain
        // belongs wholly to the non-empty branch of the conditional.
        string skippedNote = result.failed.Count == 0
            ? ""
            : (result.failed.Count == 1
                ? "1 component could not be read from the cloud and was left as it is on this computer:\n"
                : $"{result.failed.Count} components could not be read from the cloud and were left as they are on this computer:\n")
              + string.Join(", ", result.failed.Take(12))
              + (result.failed.Count > 12 ? ", ..." : "")
              + "\n\nThe reason is recorded in firestore_sync.log.";

        // Nothing was added or removed: a dialog appears only when some components could not be
        // read; otherwise only the status line changes.
        if (result.added == 0 && result.removed == 0)
        {
            if (result.failed.Count > 0)
            {
                _viewModel.StatusMessage =
                    $"Library sync: {result.failed.Count} component{(result.failed.Count == 1 ? "" : "s")} could not be read.";
                ThemedMessageBox.Show(skippedNote, "Sync Library", MessageBoxButton.OK, this);
            }
            else
            {
                _viewModel.StatusMessage = "Component library is up to date.";
            }
            return;
        }

        var changed = new System.Collections.Generic.List<string>();
        // Parts are joined with commas, so 1 added and 3 removed reads "1 component added or
        // updated, 3 removed".
        if (result.added > 0) changed.Add($"{result.added} component{(result.added == 1 ? "" : "s")} added or updated");
        if (result.removed > 0) changed.Add($"{result.removed} removed");

        _viewModel.StatusMessage = "Library synced: " + string.Join(", ", changed) + ".";
        ThemedMessageBox.Show(
            "Library synced: " + string.Join(", ", changed) + ".\n\n" +
            "Connectors already placed in a project keep their own copy. To bring a change into the project, " +
            "right-click the connector and choose Update in Project." +
            (skippedNote.Length == 0 ? "" : "\n\n" + skippedNote),
            "Sync Library", MessageBoxButton.OK, this);
    }

    // Stamps the account this copy is signed in to at the top of the Help menu,
    // so the user can see whose licence is in use.
    private void HelpMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        string email = LicenseService.Instance.Email;
        // Underscores are doubled because a WPF menu header treats a single underscore as an
        // access-key marker and would hide it.
        MenuSignedInAs.Header = string.IsNullOrEmpty(email)
            ? "Signed in"
            : "Signed in as " + email.Replace("_", "__");
    }

    // Tooltip for the nav-rail account button. Reads the account at hover time.
    private void NavSignOut_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
    {
        string email = LicenseService.Instance.Email;
        NavSignOutButton.ToolTip = string.IsNullOrEmpty(email)
            ? "Sign out"
            : "Sign out of " + email;
    }

    // Signs out of this copy. Refused while a licence gate is already open.
    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Sign-out is refused while a licence gate is open.
        if (_licenseGateOpen) return;

        string email = LicenseService.Instance.Email;
        var answer = ThemedMessageBox.Show(
            (string.IsNullOrEmpty(email)
                ? "Sign out of your account?"
                : "Sign out of " + email + "?")
            + "\n\nVision Harness will restart and ask you to sign in. You will be asked about unsaved changes first.",
            "Sign Out", MessageBoxButton.YesNo, this);
        // Any answer other than Yes leaves the session as it is.
        if (answer != MessageBoxResult.Yes) return;

        // The flag is set before Close so that the close sequence runs with it already set.
        // Clearing it afterwards is covered by the check below.
        _signOutOnClose = true;
        Close();
        // If the close was cancelled the window is still shown; clear the flag
        // so a later, unrelated close does not sign out.
        if (IsLoaded && IsVisible)
            _signOutOnClose = false;
    }
}
