/*
 * Backs a WPF window that keeps a master list of connectors and shows a filtered copy of it in a
 * list view. Every change to the search box, either filter combo or the master list goes through
 * ApplyFilters, which rebuilds the filtered collection and the count text. Selecting a row stores
 * the connector, and UpdateDetailsPanel copies its fields into the detail controls and loads its
 * image for the current view type. The add, edit, duplicate and delete handlers change the master
 * list or the selected connector and then refilter, since the list view only sees the filtered
 * collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class ConnectorDatabaseView : Window
    {
        /// <summary>
        /// Master list that every filter pass reads from. It isn't readonly because the second
        /// constructor replaces it, and Connectors exposes whichever instance it currently holds.
        /// </summary>
        private ObservableCollection<Connector> _connectors = new ObservableCollection<Connector>();
        /// <summary>
        /// Bound once as the list view's ItemsSource, so it is cleared and refilled in place rather
        /// than replaced.
        /// </summary>
        private readonly ObservableCollection<Connector> _filteredConnectors = new ObservableCollection<Connector>();
        /// <summary>
        /// Connector shown in the details panel. When it is null, the edit, duplicate and delete
        /// handlers return without doing anything.
        /// </summary>
        private Connector _selectedConnector;
        /// <summary>
        /// Chooses which image the details panel loads. It starts at the enum's default value and
        /// is kept when the selection changes.
        /// </summary>
        private ConnectorViewType _currentViewType;

        public IEnumerable<Connector> Connectors => _connectors;

        public ConnectorDatabaseView()
        {
            // Must run first so that the named controls used below exist.
            InitializeComponent();
            ConnectorListView.ItemsSource = _filteredConnectors;
            // The samples also fill the manufacturer combo, so they have to be added before the
            // first filter pass.
            AddSampleConnectors();
            // Fills the list and status text with the samples before the window is shown.
            ApplyFilters();
        }

        public ConnectorDatabaseView(IEnumerable<Connector> connectors) : this()
        {
            // The chained constructor has already bound the list view to _filteredConnectors and
            // filled the manufacturer box from the sample entries. Replacing _connectors therefore
            // needs the sample manufacturers swapped for the new ones and a refilter, not a new
            // ItemsSource.
            foreach (var item in ManufacturerFilterCombo.Items.OfType<ComboBoxItem>()
                .Where(i => _connectors.Any(c => c.Manufacturer == i.Content as string)).ToList())
            {
                ManufacturerFilterCombo.Items.Remove(item);
            }
            // The new collection is a copy of the passed sequence, so later adds and removes here
            // don't change the caller's collection object.
            _connectors = new ObservableCollection<Connector>(connectors);
            // Distinct before OrderBy gives one entry per manufacturer in sorted order, placed
            // after any entries still in the combo.
            foreach (var manufacturer in _connectors.Select(c => c.Manufacturer).Distinct().OrderBy(m => m))
            {
                ManufacturerFilterCombo.Items.Add(new ComboBoxItem { Content = manufacturer });
            }
            ApplyFilters();
        }

        /// <summary>
        /// Seeds four example connectors, and only the first has a pin list. It then adds one
        /// sorted combo entry per distinct manufacturer.
        /// </summary>
        private void AddSampleConnectors()
        {
            _connectors.Add(new Connector
            {
                PartNumber = "34729-0040",
                Manufacturer = "Molex",
                Type = "Connector",
                Positions = "4",
                Description = "Mini-Fit Jr. 4-position plug housing",
                Gender = "Male",
                Pitch = 4.2,
                Rows = 1,
                IsSealed = false,
                VoltageRating = 600,
                CurrentRating = 13,
                OperatingTemp = new TemperatureRange { Min = -40, Max = 105 },
                PinConfiguration = new List<ConnectorPin>
                {
                    new ConnectorPin { Number = "1", Name = "VCC", Type = ConnectorPinType.Power },
                    new ConnectorPin { Number = "2", Name = "SIG", Type = ConnectorPinType.Signal },
                    new ConnectorPin { Number = "3", Name = "SIG", Type = ConnectorPinType.Signal },
                    new ConnectorPin { Number = "4", Name = "GND", Type = ConnectorPinType.Ground }
                }
            });

            _connectors.Add(new Connector
            {
                PartNumber = "1-968857-1",
                Manufacturer = "TE Connectivity",
                Type = "Connector",
                Positions = "6",
                Description = "AMP Superseal 1.0 6-way connector",
                Gender = "Female",
                Pitch = 6.0,
                Rows = 1,
                IsSealed = true,
                VoltageRating = 450,
                CurrentRating = 7.5,
                OperatingTemp = new TemperatureRange { Min = -40, Max = 125 }
            });

            _connectors.Add(new Connector
            {
                PartNumber = "MX150L",
                Manufacturer = "Delphi",
                Type = "Connector",
                Positions = "12",
                Description = "12-way sealed automotive connector",
                Gender = "Male",
                Pitch = 4.5,
                Rows = 2,
                IsSealed = true,
                VoltageRating = 250,
                CurrentRating = 20,
                OperatingTemp = new TemperatureRange { Min = -40, Max = 120 }
            });

            _connectors.Add(new Connector
            {
                PartNumber = "DT04-4P",
                Manufacturer = "Deutsch",
                Type = "Connector",
                Positions = "4",
                Description = "DT Series 4-pin plug",
                Gender = "Male",
                Pitch = 7.5,
                Rows = 1,
                IsSealed = true,
                VoltageRating = 400,
                CurrentRating = 13,
                OperatingTemp = new TemperatureRange { Min = -55, Max = 125 }
            });

            // Items already in the combo stay ahead of these generated entries.
            foreach (var manufacturer in _connectors.Select(c => c.Manufacturer).Distinct().OrderBy(m => m))
            {
                ManufacturerFilterCombo.Items.Add(new ComboBoxItem { Content = manufacturer });
            }
        }

        private void ApplyFilters()
        {
            // The search text is lowercased once here, and each field is lowercased per connector
            // below, so matching ignores case. A null Text becomes empty, which turns the search
            // off.
            string searchText = SearchTextBox.Text?.ToLowerInvariant() ?? "";
            string typeFilter = (TypeFilterCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
            string mfrFilter = (ManufacturerFilterCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();

            var filtered = _connectors.Where(c =>
            {
                if (!string.IsNullOrEmpty(searchText))
                {
                    // A whole-number search also matches PositionCount. Typing 4 lists 4-position
                    // connectors plus any whose part number, manufacturer or description contains
                    // "4". Input like 4.2 fails TryParse and only does substring matching.
                    bool isNumber = int.TryParse(searchText, out int positions);
                    bool matches = c.PartNumber.ToLowerInvariant().Contains(searchText)
                        || c.Manufacturer.ToLowerInvariant().Contains(searchText)
                        || c.Description.ToLowerInvariant().Contains(searchText)
                        || (isNumber && c.PositionCount == positions);
                    if (!matches)
                        return false;
                }

                // A null or empty selection, or the All Types entry, lets every connector through.
                // Otherwise Type must equal the entry text exactly, case included.
                if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "All Types" && c.Type != typeFilter)
                    return false;

                // Same rule as the type filter. The manufacturer entries come from the distinct
                // Manufacturer values of the set the window was opened with.
                if (!string.IsNullOrEmpty(mfrFilter) && mfrFilter != "All Manufacturers" && c.Manufacturer != mfrFilter)
                    return false;

                return true;
            });

            // Clear and re-add keep the same bound collection. The lazy Where above is evaluated
            // during this loop. Removing the selected row can raise SelectionChanged, which resets
            // _selectedConnector.
            _filteredConnectors.Clear();
            foreach (var connector in filtered)
            {
                _filteredConnectors.Add(connector);
            }

            // Counts only the connectors that passed the filters, e.g. "2 connector(s)" when 2 of
            // the 4 samples match.
            StatusText.Text = $"{_filteredConnectors.Count} connector(s)";
        }

        private void UpdateDetailsPanel()
        {
            // With no selection the placeholder shows, and the detail fields keep their old values
            // while hidden.
            if (_selectedConnector == null)
            {
                NoSelectionText.Visibility = Visibility.Visible;
                DetailsContent.Visibility = Visibility.Collapsed;
                return;
            }

            NoSelectionText.Visibility = Visibility.Collapsed;
            DetailsContent.Visibility = Visibility.Visible;

            var connector = _selectedConnector;
            PartNumberText.Text = connector.PartNumber;
            ManufacturerText.Text = connector.Manufacturer;
            DescriptionText.Text = connector.Description;
            TypeText.Text = connector.Type;
            PositionsText.Text = connector.Positions;
            GenderText.Text = connector.Gender;
            // Pitch always shows two decimals, so 4.2 is shown as "4.20 mm".
            PitchText.Text = $"{connector.Pitch:F2} mm";
            RowsText.Text = connector.Rows.ToString();
            // The ratings are nullable and show N/A when absent. Current uses one decimal, e.g.
            // "7.5 A".
            VoltageText.Text = connector.VoltageRating.HasValue ? $"{connector.VoltageRating} V" : "N/A";
            CurrentText.Text = connector.CurrentRating.HasValue ? $"{connector.CurrentRating:F1} A" : "N/A";
            TempText.Text = connector.OperatingTemp?.DisplayString ?? "N/A";
            // The pin list is bound directly, so a connector without one leaves the pin list
            // empty.
            PinListView.ItemsSource = connector.PinConfiguration;

            // The image follows _currentViewType, which the three view buttons set.
            var image = connector.GetImage(_currentViewType);
            ConnectorImage.Source = image;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void TypeFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ManufacturerFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ConnectorListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-Connector selection clears _selectedConnector, so the placeholder is
            // shown.
            _selectedConnector = ConnectorListView.SelectedItem as Connector;
            UpdateDetailsPanel();
        }

        private void ViewFront_Click(object sender, RoutedEventArgs e)
        {
            // The view type is stored even with nothing selected, so the next selection opens in
            // this view.
            _currentViewType = ConnectorViewType.Front;
            if (_selectedConnector != null)
                ConnectorImage.Source = _selectedConnector.GetImage(_currentViewType);
        }

        private void ViewSide_Click(object sender, RoutedEventArgs e)
        {
            _currentViewType = ConnectorViewType.Side;
            if (_selectedConnector != null)
                ConnectorImage.Source = _selectedConnector.GetImage(_currentViewType);
        }

        private void ViewIsometric_Click(object sender, RoutedEventArgs e)
        {
            _currentViewType = ConnectorViewType.Isometric;
            if (_selectedConnector != null)
                ConnectorImage.Source = _selectedConnector.GetImage(_currentViewType);
        }

        private void AddConnector_Click(object sender, RoutedEventArgs e)
        {
            // A row is added only when the dialog returns true with a non-null Connector. The new
            // connector is not selected afterwards.
            var dialog = new ConnectorEditorWindow();
            if (dialog.ShowDialog() == true && dialog.Connector != null)
            {
                _connectors.Add(dialog.Connector);
                ApplyFilters();
            }
        }

        private void EditConnector_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null)
                return;

            // The editor receives the selected connector object itself, and both the details and
            // the list are refreshed from that same object after a true result.
            var dialog = new ConnectorEditorWindow(_selectedConnector);
            if (dialog.ShowDialog() == true)
            {
                UpdateDetailsPanel();
                ApplyFilters();
            }
        }

        private void DuplicateConnector_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null)
                return;

            // The part number gets a suffix, e.g. "DT04-4P (Copy)". The pin list is a new list, so
            // adding or removing pins on the copy leaves the original's list alone.
            var copy = new Connector
            {
                PartNumber = _selectedConnector.PartNumber + " (Copy)",
                Manufacturer = _selectedConnector.Manufacturer,
                Type = _selectedConnector.Type,
                Positions = _selectedConnector.Positions,
                Description = _selectedConnector.Description,
                Gender = _selectedConnector.Gender,
                Pitch = _selectedConnector.Pitch,
                Rows = _selectedConnector.Rows,
                IsSealed = _selectedConnector.IsSealed,
                VoltageRating = _selectedConnector.VoltageRating,
                CurrentRating = _selectedConnector.CurrentRating,
                OperatingTemp = _selectedConnector.OperatingTemp,
                PinConfiguration = _selectedConnector.PinConfiguration?.ToList()
            };

            _connectors.Add(copy);
            ApplyFilters();
            // This runs after ApplyFilters, so the copy can only be selected if it passed the
            // current filters.
            ConnectorListView.SelectedItem = copy;
        }

        private void DeleteConnector_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedConnector == null)
                return;

            // Asks for confirmation, and only a Yes answer removes the entry.
            var result = ThemedMessageBox.Show(
                "Are you sure you want to delete '" + _selectedConnector.PartNumber + "'?",
                "Delete Connector",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                _connectors.Remove(_selectedConnector);
                // The selection is cleared before refiltering so that the details panel ends on
                // the placeholder.
                _selectedConnector = null;
                ApplyFilters();
                UpdateDetailsPanel();
            }
        }

        private void ImportConnectors_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json|CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title = "Import Connectors"
            };

            if (dialog.ShowDialog() == true)
            {
                ThemedMessageBox.Show("Import functionality not yet implemented.", "Not Implemented",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ExportConnectors_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "JSON Files (*.json)|*.json|CSV Files (*.csv)|*.csv",
                Title = "Export Connectors",
                FileName = "connectors_export"
            };

            if (dialog.ShowDialog() == true)
            {
                ThemedMessageBox.Show("Export functionality not yet implemented.", "Not Implemented",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
