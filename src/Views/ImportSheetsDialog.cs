/*
 * Lists every sheet of a source project as a checkable row, each starting checked, and notes per
 * row whether its name clashes with the target project. Every checkbox click ends in
 * UpdateSummary, which recounts the checked rows, refreshes the summary text, enables Import only
 * when at least one row is checked and sets the All box. Import copies the checked rows' sheets
 * into Selected before closing with DialogResult true, while Cancel leaves Selected empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Which sheets of an Add Sheets... donor to copy into the open
    /// project.
    /// </summary>
    public partial class ImportSheetsDialog : Window
    {
        private readonly List<Row> _rows;

        public List<FormboardSheet> Selected { get; private set; } = new();

        public ImportSheetsDialog(Project source, string sourcePath, Project target)
        {
            InitializeComponent();
            _rows = source.Sheets
                .Select(s => new Row(s, target))
                .ToList();
            RowsList.ItemsSource = _rows;
            // A blank project name falls back to the file name, so a source path ending in
            // "Loom.ixd" shows as "Loom".
            string sourceName = string.IsNullOrWhiteSpace(source.Name)
                ? Path.GetFileNameWithoutExtension(sourcePath) : source.Name;
            HeadlineText.Text = _rows.Count == 1
                ? $"\"{sourceName}\" has 1 sheet"
                : $"\"{sourceName}\" has {_rows.Count} sheets";
            SourceText.Text = sourcePath;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            int selected = _rows.Count(r => r.Import);
            SummaryText.Text = selected == 0
                ? "Nothing selected."
                : $"{selected} of {_rows.Count} will be copied into this project.";
            ImportButton.IsEnabled = selected > 0;
            // With 3 rows and 1 checked, the box gets null, its indeterminate state.
            AllCheck.IsChecked = selected == _rows.Count
                ? true
                : selected == 0 ? false : (bool?)null;
        }

        private void AllCheck_Click(object sender, RoutedEventArgs e)
        {
            // Only a checked All box selects every row; false or null clears them all, and
            // UpdateSummary then resets the box from the real count.
            bool on = AllCheck.IsChecked == true;
            foreach (var r in _rows)
                r.Import = on;
            UpdateSummary();
        }

        private void RowCheck_Click(object sender, RoutedEventArgs e) => UpdateSummary();

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            Selected = _rows.Where(r => r.Import).Select(r => r.Sheet).ToList();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private sealed class Row : INotifyPropertyChanged
        {
            private bool _import = true;

            public Row(FormboardSheet sheet, Project target)
            {
                Sheet = sheet;
                Name = sheet.Name;
                Contents = SheetImportService.Describe(sheet);
                // The note stays empty unless UniqueSheetName returns a different name for this
                // sheet.
                var unique = SheetImportService.UniqueSheetName(target, sheet.Name);
                Note = unique == sheet.Name
                    ? ""
                    : "A sheet with this name exists here; it will arrive as \"" + unique + "\".";
            }

            public FormboardSheet Sheet { get; }
            public string Name { get; }
            public string Contents { get; }
            public string Note { get; }

            public bool Import
            {
                get => _import;
                set
                {
                    // Setting the same value raises no change event. A real change notifies
                    // listeners, so a row changed from AllCheck_Click can update on screen.
                    if (_import == value) return;
                    _import = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Import)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
