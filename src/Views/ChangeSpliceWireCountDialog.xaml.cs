/*
 * Lets the user choose a new wire count for a splice, from 2 to 10, and applies it only when
 * Update is pressed. The buttons and the text box all feed _wireCount, and each change reruns
 * UpdateWarning against the count captured at construction. Update writes the count onto the
 * splice and prunes connections; Cancel leaves the splice as it was.
 */
using System;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    /// <summary>
    /// Dialog for changing a splice's wire count.
    /// </summary>
    public partial class ChangeSpliceWireCountDialog : Window
    {
        private readonly FormboardSplice _splice;
        private readonly FormboardViewModel? _viewModel;
        private int _wireCount;
        /// <summary>
        /// Captured once, so a reduction is judged against the count the dialog opened with, not
        /// the last edited value.
        /// </summary>
        private readonly int _originalWireCount;
        
        public int NewWireCount => _wireCount;
        
        public ChangeSpliceWireCountDialog(FormboardSplice splice, FormboardViewModel? viewModel = null)
        {
            InitializeComponent();
            _splice = splice;
            _viewModel = viewModel;
            _originalWireCount = splice.WireCount;
            _wireCount = splice.WireCount;
            
            SpliceDesignatorText.Text = $"Splice: {splice.Designator}";
            WireCountBox.Text = _wireCount.ToString();
            UpdateWarning();
        }
        
        private void Increment_Click(object sender, RoutedEventArgs e)
        {
            // The buttons stop at 10 and 2, the same bounds the text box clamps to.
            if (_wireCount < 10)
            {
                _wireCount++;
                WireCountBox.Text = _wireCount.ToString();
                UpdateWarning();
            }
        }
        
        private void Decrement_Click(object sender, RoutedEventArgs e)
        {
            if (_wireCount > 2)
            {
                _wireCount--;
                WireCountBox.Text = _wireCount.ToString();
                UpdateWarning();
            }
        }
        
        private void WireCount_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (int.TryParse(WireCountBox.Text, out int value))
            {
                // Clamping keeps the field in range, but the box still shows what was typed: "15"
                // stays visible while the count is 10. Unparsable text leaves the last count in
                // place.
                _wireCount = Math.Clamp(value, 2, 10);
                UpdateWarning();
            }
        }
        
        private void UpdateWarning()
        {
            var existingCount = _splice.Connections.Count;
            // Example: opened at 6 with 5 connections and lowered to 3, the warning reports 2
            // connections. Raising the count, or having no more connections than wires, hides it.
            if (_wireCount < _originalWireCount && existingCount > _wireCount)
            {
                var losingCount = existingCount - _wireCount;
                WarningText.Text = $"Warning: Reducing wire count will remove {losingCount} connection(s)";
                WarningBorder.Visibility = Visibility.Visible;
            }
            else
            {
                WarningBorder.Visibility = Visibility.Collapsed;
            }
        }
        
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            _splice.WireCount = _wireCount;
            
            // If reducing wire count, remove connections that are out of range
            if (_wireCount < _originalWireCount)
            {
                // Only labels that parse as integers are compared, so with a new count of 4, pins
                // "5" and "6" are removed while a non-numeric label is kept.
                _splice.Connections.RemoveAll(c => 
                    int.TryParse(c.PinLabel, out int pin) && pin > _wireCount);
            }
            
            DialogResult = true;
        }
        
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
