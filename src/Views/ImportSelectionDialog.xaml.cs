/*
 * Shows extracted connectors as a checklist, all checked by default, and returns the ones the user
 * keeps. Each Connector is wrapped in a SelectableConnector that holds the check state. Editing
 * opens ExtractedConnectorEditorDialog on the original Connector object. Import Selected copies
 * the checked connectors into SelectedConnectors and closes with a true result. The count texts
 * are refreshed by hand after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class ImportSelectionDialog : Window
    {
        /// <summary>
        /// Wrappers keep the input order and reference the caller's Connector objects, so edits
        /// change those same objects.
        /// </summary>
        private readonly List<SelectableConnector> _items;

        /// <summary>
        /// Stays empty unless Import Selected is clicked, so cancelling returns no connectors.
        /// </summary>
        public List<Connector> SelectedConnectors { get; private set; } = new();

        public ImportSelectionDialog(List<Connector> connectors)
        {
            InitializeComponent();
            _items = connectors.Select(c => new SelectableConnector { Connector = c }).ToList();
            ItemsList.ItemsSource = _items;
            SubtitleText.Text = $"{connectors.Count} connectors found";
            UpdateSelectionCount();
        }

        private void UpdateSelectionCount()
        {
            // For example, 3 checked out of 5 gives "3 of 5 selected".
            var selected = _items.Count(i => i.IsSelected);
            SelectionCountText.Text = $"{selected} of {_items.Count} selected";
            SummaryText.Text = $"{selected} connector(s) will be imported";
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // The IsSelected setter raises PropertyChanged so the checkboxes update; the count
            // text still needs its own refresh.
            foreach (var item in _items) item.IsSelected = true;
            UpdateSelectionCount();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsSelected = false;
            UpdateSelectionCount();
        }

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectionCount();
        }

        private void ImportSelected_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the original list order of the checked connectors.
            SelectedConnectors = _items.Where(i => i.IsSelected).Select(i => i.Connector).ToList();
            DialogResult = true;
        }

        private void EditConnector_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries its SelectableConnector in Tag.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is SelectableConnector sc)
            {
                var editor = new ExtractedConnectorEditorDialog(sc.Connector) { Owner = this };
                if (editor.ShowDialog() == true)
                {
                    // Refresh the display to show updated values
                    ItemsList.Items.Refresh();
                }
            }
        }

        private void ItemsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click to edit the selected connector
            if (ItemsList.SelectedItem is SelectableConnector sc)
            {
                var editor = new ExtractedConnectorEditorDialog(sc.Connector) { Owner = this };
                if (editor.ShowDialog() == true)
                {
                    // Refresh redraws the rows because the wrapper's display properties are
                    // computed and raise no change events.
                    ItemsList.Items.Refresh();
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public class SelectableConnector : INotifyPropertyChanged
        {
            /// <summary>
            /// Assigned in the object initializer used in the constructor, so it is never null in
            /// use.
            /// </summary>
            public Connector Connector { get; set; } = null!;
            public string PartNumber => Connector.PartNumber;
            public string Manufacturer => Connector.Manufacturer;
            public string Description => Connector.Description;
            /// <summary>
            /// For example, a PositionCount of 12 displays as "12 pins".
            /// </summary>
            public string PinCount => $"{Connector.PositionCount} pins";

            /// <summary>
            /// Starts true, so every connector is selected until the user clears it.
            /// </summary>
            private bool _isSelected = true;
            public bool IsSelected
            {
                get => _isSelected;
                // Raises the change on every assignment, even when the value is unchanged.
                set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
