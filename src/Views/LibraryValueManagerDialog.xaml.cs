/*
 * Lets the user rename or merge the distinct values of one connector field (Manufacturer, Type or
 * Series) across the shared connector library. RefreshList groups the library's connectors by the
 * chosen field and lists each value with its count. Selecting entries pre-fills the new value.
 * Apply rewrites matching connectors in the main, recent and favorite lists, then saves and
 * rebuilds the list. The field is read from the combo box on each call, so every step works on
 * whichever field is selected at that moment.
 */
using Microsoft.Win32;
using IxdeLor.Models;
using IxdeLor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxdeLor.Views
{
    public partial class LibraryValueManagerDialog : Window
    {
        private readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;

        public LibraryValueManagerDialog()
        {
            InitializeComponent();
            RefreshList();
        }

        /// <summary>
        /// Falls back to "Manufacturer" when nothing is selected; GetValue and SetValue also treat
        /// any name other than Type or Series as Manufacturer.
        /// </summary>
        private string Field => (FieldCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Manufacturer";

        private static string GetValue(Connector c, string field) => field switch
        {
            "Type" => c.Type,
            "Series" => c.Series,
            _ => c.Manufacturer,
        };

        private static void SetValue(Connector c, string field, string value)
        {
            switch (field)
            {
                case "Type": c.Type = value; break;
                case "Series": c.Series = value; break;
                default: c.Manufacturer = value; break;
            }
        }

        private void RefreshList()
        {
            string field = Field;
            // Blank values are dropped. The case-insensitive sort followed by an ordinal tiebreak
            // keeps "abb" and "ABB" as separate groups but places them side by side, so
            // near-duplicates are easy to spot and merge.
            var groups = _library.Connectors
                .Select(c => GetValue(c, field))
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .GroupBy(v => v!)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .ToList();

            ValuesList.Items.Clear();
            foreach (var group in groups)
            {
                // Tag carries the raw value so SelectedValues can recover it without parsing the
                // display text.
                ValuesList.Items.Add(new ListBoxItem
                {
                    Content = $"{group.Key}   ·   {group.Count()} connector{(group.Count() != 1 ? "s" : "")}",
                    Tag = group.Key,
                    Padding = new Thickness(6, 4, 6, 4),
                });
            }
            CountText.Text = $"{groups.Count} distinct value{(groups.Count != 1 ? "s" : "")}";
            // Rebuilding the list clears the selection, so Apply stays disabled and the box empty
            // until the user picks again.
            ApplyButton.IsEnabled = false;
            NewValueBox.Text = "";
        }

        private void FieldCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event arriving before ValuesList is assigned, as can happen while
            // InitializeComponent is still running.
            if (ValuesList == null) return;
            RefreshList();
        }

        private void ValuesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var chosen = SelectedValues();
            ApplyButton.IsEnabled = chosen.Count > 0;
            ApplyButton.Content = chosen.Count > 1 ? "Merge Selected" : "Apply Changes";

            if (chosen.Count == 0) return;
            string field = Field;
            // Pre-fill with the most common value so renaming a typo is one
            // click and a keystroke.
            NewValueBox.Text = chosen
                .OrderByDescending(v => _library.Connectors.Count(c => GetValue(c, field) == v))
                .First();
        }

        private List<string> SelectedValues() => ValuesList.SelectedItems
            .Cast<ListBoxItem>()
            .Select(i => (string)i.Tag)
            .ToList();

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var chosen = SelectedValues();
            string newValue = NewValueBox.Text.Trim();
            if (chosen.Count == 0) return;
            if (newValue.Length == 0)
            {
                StatusText.Text = "Enter the new value first.";
                return;
            }

            string field = Field;
            // The ordinal comparison means selecting "ABB" does not also catch "abb".
            var targets = new HashSet<string>(chosen, StringComparer.Ordinal);
            int changed = 0;

            void ApplyTo(IEnumerable<Connector> connectors)
            {
                foreach (var c in connectors)
                {
                    string cur = GetValue(c, field);
                    // Only real edits are counted: merging "ABB" and "Abb" into "ABB" counts just
                    // the "Abb" connectors. If one object sits in two lists, it counts once,
                    // because it already matches after the first pass.
                    if (cur != null && targets.Contains(cur) && cur != newValue)
                    {
                        SetValue(c, field, newValue);
                        changed++;
                    }
                }
            }

            // Every reference in the library must follow the rename, or the
            // three lists would drift out of sync.
            ApplyTo(_library.Connectors);
            ApplyTo(_library.RecentConnectors);
            ApplyTo(_library.FavoriteConnectors);

            _library.Save();
            // RefreshList resets the controls, so the status text is written after it.
            RefreshList();
            StatusText.Text = chosen.Count == 1
                ? $"Renamed '{chosen[0]}' → '{newValue}' on {changed} connector{(changed != 1 ? "s" : "")}."
                : $"Merged {chosen.Count} values → '{newValue}' on {changed} connector{(changed != 1 ? "s" : "")}.";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
