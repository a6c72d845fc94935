/*
 * Edits a sheet table in a dialog: the constructor fills the pickers and template list, and
 * ShowTable pushes the model into the controls and rebuilds the cell grid. Control handlers write
 * edits back into _table and call UpdatePreview, which rebuilds the rendered table. The _loading
 * flag stops those handlers from firing while code sets control values itself. Each method that
 * sets it saves and restores the earlier value, so nested calls keep the outer state. _focusRow
 * and _focusColumn follow the last focused cell and decide where rows and columns are inserted or
 * removed and which alignment AlignBox shows. Choosing a preset or saved template replaces _table
 * completely.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class SheetTableEditorDialog : Window
    {
        /// <summary>
        /// The model being edited; it is replaced outright when a template is picked, and Table
        /// hands it to the caller after the dialog closes.
        /// </summary>
        private SheetTable _table;
        /// <summary>
        /// Passed to SheetTableVisual for preview and column fitting; FieldBox inserts its ids into
        /// text as {id} tokens.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _fields;
        /// <summary>
        /// Zero-based indices into the model; in CellGrid the matching cell sits one row and one
        /// column further on, because grid row 0 and column 0 hold the headings.
        /// </summary>
        private int _focusRow;
        private int _focusColumn;
        /// <summary>
        /// Target for project-field insertion: TitleBox or the cell box that last had keyboard
        /// focus; width boxes never become the target.
        /// </summary>
        private TextBox? _lastTextBox;
        public SheetTable Table => _table;

        /// <summary>
        /// Starts true so events raised while the constructor fills controls are ignored; the
        /// constructor clears it only after ShowTable.
        /// </summary>
        private bool _loading = true;

        public SheetTableEditorDialog(SheetTable? existing, IReadOnlyDictionary<string, string> fields)
        {
            InitializeComponent();
            _fields = fields;
            // With no existing table, the first preset is the starting layout.
            _table = (existing?.Clone() ?? SheetTable.Presets()[0]).Normalize();
            TitleText.Text = existing == null ? "Insert Table" : "Edit Table";
            OkButton.Content = existing == null ? "Place Table" : "Save";
            // Sizes are stored as strings so SelectOrAdd and Option_Changed can match and parse
            // the invariant-formatted text.
            foreach (int size in new[] { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24 })
                FontSizeBox.Items.Add(size.ToString());
            foreach (string font in new[] { "Ubuntu Mono", "Arial", "Segoe UI", "Bahnschrift", "Consolas", "Times New Roman" })
                FontBox.Items.Add(font);
            foreach (string alignment in new[] { "Left", "Center", "Right" })
                AlignBox.Items.Add(alignment);
            foreach (string width in new[] { "0", "0.5", "1", "1.5", "2", "3" })
                BorderWidthBox.Items.Add(width);
            // The placeholder at index 0 has no Tag, so selecting it inserts nothing; the box is
            // reset to it after every insertion.
            FieldBox.Items.Add(new ComboBoxItem { Content = "Insert project field..." });
            foreach (var (id, label) in SheetTableFields.All)
                FieldBox.Items.Add(new ComboBoxItem { Content = label + "   {" + id + "}", Tag = id });
            FieldBox.SelectedIndex = 0;
            // Remembering TitleBox lets project fields be inserted into the title as well as into
            // cells.
            TitleBox.GotKeyboardFocus += (_, _) => _lastTextBox = TitleBox;
            LoadTemplateList();
            ShowTable();
            _loading = false;
        }

        private void ShowTable()
        {
            // Restoring the previous value instead of clearing it keeps the flag set when this
            // runs from the constructor; the preview is built after restoring.
            bool wasLoading = _loading;
            _loading = true;
            TitleBox.Text = _table.Title;
            HeaderRowCheck.IsChecked = _table.HeaderRow;
            LabelColumnCheck.IsChecked = _table.LabelColumn;
            GridLinesCheck.IsChecked = _table.ShowGridLines;
            AlternateRowsCheck.IsChecked = _table.AlternateRows;
            AllCapsCheck.IsChecked = _table.AllCaps;
            // Values missing from the fixed lists are added, so a font size of 13 appears as "13";
            // "0.##" turns 10.5 into "10.5" and 12 into "12".
            SelectOrAdd(FontSizeBox, _table.FontSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            SelectOrAdd(FontBox, _table.FontFamily);
            SelectOrAdd(BorderWidthBox, _table.BorderWidth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            RowHeightBox.Text = _table.RowHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // Relies on at least one row and one column, since Math.Clamp throws when the maximum
            // is below the minimum; clamping pulls focus back after rows or columns are removed.
            _focusRow = Math.Clamp(_focusRow, 0, _table.Rows.Count - 1);
            _focusColumn = Math.Clamp(_focusColumn, 0, _table.ColumnCount - 1);
            AlignBox.SelectedItem = _table.Alignment(_focusColumn);
            UpdateColorButtons();
            BuildCellGrid();
            _loading = wasLoading;
            UpdatePreview();
        }

        /// <summary>
        /// Items.Contains compares with Equals, so an equal string already in the list is reused
        /// rather than added twice.
        /// </summary>
        private static void SelectOrAdd(ComboBox box, string value)
        {
            if (!box.Items.Contains(value))
                box.Items.Add(value);
            box.SelectedItem = value;
        }

        /// <summary>
        /// Spreadsheet-style letters: 0 gives A, 25 gives Z, 26 gives AA. For 27: 27 % 26 = 1 gives
        /// B, n becomes 27/26 - 1 = 0, which gives A, so the result is "AB"; then n is -1 and the
        /// loop stops.
        /// </summary>
        private static string ColumnLetter(int column)
        {
            string letter = string.Empty;
            for (int n = column; n >= 0; n = n / 26 - 1)
                letter = (char)('A' + n % 26) + letter;
            return letter;
        }

        /// <summary>
        /// Clears and recreates every control, so boxes created earlier are detached. Grid column 0
        /// (26 px) holds row numbers, grid row 0 holds each column's letter and width box, and
        /// model cell (r, c) goes at grid (r+1, c+1).
        /// </summary>
        private void BuildCellGrid()
        {
            CellGrid.Children.Clear();
            CellGrid.ColumnDefinitions.Clear();
            CellGrid.RowDefinitions.Clear();
            var muted = (Brush)(TryFindResource("TextSecondary") ?? Brushes.Gray);
            CellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            for (int c = 0; c < _table.ColumnCount; c++)
                CellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int r = 0; r <= _table.Rows.Count; r++)
                CellGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int c = 0; c < _table.ColumnCount; c++)
            {
                // The for-loop variable is shared across iterations, so the lambdas need this
                // per-iteration copy or they would all see the final column.
                int column = c;
                var widthRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 4, 4) };
                widthRow.Children.Add(new TextBlock
                {
                    Text = ColumnLetter(c), FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0)
                });
                var widthBox = new TextBox
                {
                    Text = _table.ColumnWidths[c].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                    Width = 52, FontSize = 11, Padding = new Thickness(4, 2, 4, 2), ToolTip = "Column width in points (72 points = 1 inch)"
                };
                // Moves focus to this column but keeps the row; passing null leaves _lastTextBox
                // alone so fields never land in a width box.
                widthBox.GotKeyboardFocus += (_, _) => Focused(_focusRow, column, null);
                widthBox.TextChanged += (_, _) =>
                {
                    if (_loading) return;
                    // Only widths from 12 to 2000 points change the model; other text stays in the
                    // box without effect.
                    if (double.TryParse(widthBox.Text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double width) && width is >= 12 and <= 2000)
                    {
                        _table.ColumnWidths[column] = width;
                        // Resizes that column's cell boxes in place, because a full rebuild would
                        // discard the width box being typed in. A width of 100 gives 115 px; 50
                        // gives 57.5, raised to the 84 px minimum.
                        foreach (var box in CellGrid.Children.OfType<TextBox>())
                            if (Grid.GetColumn(box) == column + 1 && Grid.GetRow(box) > 0)
                                box.Width = Math.Clamp(width * 1.15, 84, 900);
                        UpdatePreview();
                    }
                };
                widthRow.Children.Add(widthBox);
                Grid.SetRow(widthRow, 0);
                Grid.SetColumn(widthRow, c + 1);
                CellGrid.Children.Add(widthRow);
            }

            for (int r = 0; r < _table.Rows.Count; r++)
            {
                var rowNumber = new TextBlock
                {
                    Text = (r + 1).ToString(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = muted,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(rowNumber, r + 1);
                Grid.SetColumn(rowNumber, 0);
                CellGrid.Children.Add(rowNumber);
                for (int c = 0; c < _table.ColumnCount; c++)
                {
                    int row = r, column = c;
                    var box = new TextBox
                    {
                        Text = _table.Rows[r][c],
                        Width = Math.Clamp(_table.ColumnWidths[c] * 1.15, 84, 900), MinHeight = 26,
                        FontSize = 12, Padding = new Thickness(5, 3, 5, 3), Margin = new Thickness(0, 0, 4, 4),
                        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Center,
                        FontWeight = (_table.HeaderRow && r == 0) || (_table.LabelColumn && c == 0) ? FontWeights.SemiBold : FontWeights.Normal
                    };
                    box.GotKeyboardFocus += (_, _) => Focused(row, column, box);
                    box.TextChanged += (_, _) =>
                    {
                        if (_loading) return;
                        // AcceptsReturn inserts CRLF line breaks; the model stores plain \n.
                        _table.Rows[row][column] = box.Text.Replace("\r\n", "\n");
                        UpdatePreview();
                    };
                    Grid.SetRow(box, r + 1);
                    Grid.SetColumn(box, c + 1);
                    CellGrid.Children.Add(box);
                }
            }
        }

        /// <summary>
        /// Records the focused cell and shows its column's alignment and position in the status
        /// bar.
        /// </summary>
        private void Focused(int row, int column, TextBox? box)
        {
            _focusRow = Math.Clamp(row, 0, _table.Rows.Count - 1);
            _focusColumn = Math.Clamp(column, 0, _table.ColumnCount - 1);
            if (box != null) _lastTextBox = box;
            bool wasLoading = _loading;
            // The flag keeps Align_Changed from writing the value back and rebuilding the preview
            // just because focus moved.
            _loading = true;
            AlignBox.SelectedItem = _table.Alignment(_focusColumn);
            _loading = wasLoading;
            StatusText.Text = $"Row {_focusRow + 1}, column {ColumnLetter(_focusColumn)}";
        }

        /// <summary>
        /// Out-of-range indices are clamped, so a row index equal to Rows.Count after a removal
        /// focuses the new last row.
        /// </summary>
        private void FocusCell(int row, int column)
        {
            row = Math.Clamp(row, 0, _table.Rows.Count - 1);
            column = Math.Clamp(column, 0, _table.ColumnCount - 1);
            var box = CellGrid.Children.OfType<TextBox>().FirstOrDefault(b => Grid.GetRow(b) == row + 1 && Grid.GetColumn(b) == column + 1);
            if (box == null) return;
            // Focus is queued at Input priority, which runs after pending layout and render work,
            // so the newly built box can take focus; the caret goes to the end.
            Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.CaretIndex = box.Text.Length; }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// A failed build is logged rather than thrown, so a bad value leaves the previous preview
        /// in place instead of breaking the dialog.
        /// </summary>
        private void UpdatePreview()
        {
            try { PreviewHost.Child = SheetTableVisual.Build(_table, _fields); }
            catch (Exception ex) { LogService.Error("SheetTableEditorDialog", "Preview failed", ex); }
        }

        private void AddRow_Click(object sender, RoutedEventArgs e)
        {
            // Inserts below the focused row: with focus on row 2 of 5, the new empty row goes at
            // index 3 and takes focus.
            int insertAt = Math.Min(_focusRow + 1, _table.Rows.Count);
            _table.Rows.Insert(insertAt, Enumerable.Repeat(string.Empty, _table.ColumnCount).ToList());
            _focusRow = insertAt;
            ShowTable();
            FocusCell(insertAt, _focusColumn);
        }

        private void RemoveRow_Click(object sender, RoutedEventArgs e)
        {
            // At least one row is kept, which the clamps in ShowTable and Focused rely on.
            if (_table.Rows.Count <= 1) { StatusText.Text = "A table needs at least one row."; return; }
            // _focusRow is left as is; ShowTable clamps it, so removing the last of 4 rows with
            // focus 3 moves focus to 2.
            _table.Rows.RemoveAt(Math.Clamp(_focusRow, 0, _table.Rows.Count - 1));
            ShowTable();
            FocusCell(_focusRow, _focusColumn);
        }

        /// <summary>
        /// The alignment list can be shorter than the column count; padding with "Left" keeps
        /// index-based inserts and removals aligned with ColumnWidths.
        /// </summary>
        private void PadAlignments()
        {
            while (_table.ColumnAlignments.Count < _table.ColumnCount)
                _table.ColumnAlignments.Add("Left");
        }

        private void AddColumn_Click(object sender, RoutedEventArgs e)
        {
            PadAlignments();
            // The new column goes right of the focused one and copies its width.
            int insertAt = Math.Min(_focusColumn + 1, _table.ColumnCount);
            _table.ColumnWidths.Insert(insertAt, _table.ColumnWidths[Math.Clamp(_focusColumn, 0, _table.ColumnCount - 1)]);
            _table.ColumnAlignments.Insert(insertAt, "Left");
            // Math.Min lets rows shorter than insertAt get the new cell appended instead of
            // throwing.
            foreach (var row in _table.Rows)
                row.Insert(Math.Min(insertAt, row.Count), string.Empty);
            _focusColumn = insertAt;
            ShowTable();
            FocusCell(_focusRow, insertAt);
        }

        private void RemoveColumn_Click(object sender, RoutedEventArgs e)
        {
            // At least one column is kept, for the same clamping reason as rows.
            if (_table.ColumnCount <= 1) { StatusText.Text = "A table needs at least one column."; return; }
            PadAlignments();
            int column = Math.Clamp(_focusColumn, 0, _table.ColumnCount - 1);
            _table.ColumnWidths.RemoveAt(column);
            _table.ColumnAlignments.RemoveAt(column);
            foreach (var row in _table.Rows)
                if (column < row.Count) row.RemoveAt(column);
            ShowTable();
            FocusCell(_focusRow, _focusColumn);
        }

        private void AutoFit_Click(object sender, RoutedEventArgs e)
        {
            SheetTableVisual.AutoFitColumns(_table, _fields);
            // ShowTable recreates the cell boxes, so a reference to an old cell would point at a
            // discarded control; TitleBox survives and is kept.
            if (_lastTextBox != TitleBox) _lastTextBox = null;
            ShowTable();
        }

        /// <summary>
        /// One handler reads every option control back into the table, so any option change
        /// refreshes them all.
        /// </summary>
        private void Option_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            _table.Title = TitleBox.Text;
            // Compared before assigning, so only a change in HeaderRow or LabelColumn triggers the
            // font-weight pass over the cells.
            bool headerChanged = _table.HeaderRow != HeaderRowCheck.IsChecked.GetValueOrDefault()
                || _table.LabelColumn != LabelColumnCheck.IsChecked.GetValueOrDefault();
            _table.HeaderRow = HeaderRowCheck.IsChecked.GetValueOrDefault();
            _table.LabelColumn = LabelColumnCheck.IsChecked.GetValueOrDefault();
            _table.ShowGridLines = GridLinesCheck.IsChecked.GetValueOrDefault();
            _table.AlternateRows = AlternateRowsCheck.IsChecked.GetValueOrDefault();
            _table.AllCaps = AllCapsCheck.IsChecked.GetValueOrDefault();
            if (FontSizeBox.SelectedItem is string fontSize && double.TryParse(fontSize,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size))
                _table.FontSize = size;
            if (FontBox.SelectedItem is string font)
                _table.FontFamily = font;
            if (BorderWidthBox.SelectedItem is string borderWidth && double.TryParse(borderWidth,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width))
                _table.BorderWidth = width;
            // Row heights outside 6 to 400 are ignored and the previous value kept.
            if (double.TryParse(RowHeightBox.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double rowHeight) && rowHeight is >= 6 and <= 400)
                _table.RowHeight = rowHeight;
            // Grid row 1 and grid column 1 hold model row 0 and column 0, so this restyles the
            // cells in place without a rebuild.
            if (headerChanged)
                foreach (var box in CellGrid.Children.OfType<TextBox>().Where(b => Grid.GetRow(b) > 0))
                    box.FontWeight = (_table.HeaderRow && Grid.GetRow(box) == 1) || (_table.LabelColumn && Grid.GetColumn(box) == 1) ? FontWeights.SemiBold : FontWeights.Normal;
            UpdatePreview();
        }

        private void Align_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Non-string selections and events raised while loading are ignored.
            if (_loading || AlignBox.SelectedItem is not string alignment) return;
            PadAlignments();
            _table.ColumnAlignments[Math.Clamp(_focusColumn, 0, _table.ColumnCount - 1)] = alignment;
            UpdatePreview();
        }

        /// <summary>
        /// Refreshes the five swatch buttons from the model's current hex colors.
        /// </summary>
        private void UpdateColorButtons()
        {
            SetColorButton(HeaderFillButton, "Heading fill", _table.HeaderBackgroundColor);
            SetColorButton(HeaderTextButton, "Heading text", _table.HeaderTextColor);
            SetColorButton(BackgroundButton, "Background", _table.BackgroundColor);
            SetColorButton(TextColorButton, "Text", _table.TextColor);
            SetColorButton(BorderColorButton, "Lines", _table.BorderColor);
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag names the color to edit; any unknown tag falls through to the
            // border color in both switches.
            if (sender is not Button button || button.Tag is not string which) return;
            string current = which switch
            {
                "HeaderFill" => _table.HeaderBackgroundColor,
                "HeaderText" => _table.HeaderTextColor,
                "Background" => _table.BackgroundColor,
                "Text" => _table.TextColor,
                _ => _table.BorderColor
            };
            var dialog = new ColorPickerDialog(current) { Owner = this };
            // Cancelling, or a null result, leaves the color unchanged.
            if (dialog.ShowDialog() != true || dialog.SelectedHex == null) return;
            switch (which)
            {
                case "HeaderFill": _table.HeaderBackgroundColor = dialog.SelectedHex; break;
                case "HeaderText": _table.HeaderTextColor = dialog.SelectedHex; break;
                case "Background": _table.BackgroundColor = dialog.SelectedHex; break;
                case "Text": _table.TextColor = dialog.SelectedHex; break;
                default: _table.BorderColor = dialog.SelectedHex; break;
            }
            UpdateColorButtons();
            UpdatePreview();
        }

        private void FieldBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only items carrying a field id in Tag act; the placeholder and events raised during
            // the reset below are skipped.
            if (_loading || FieldBox.SelectedItem is not ComboBoxItem { Tag: string field }) return;
            // Falls back to the focused cell's box when no text box has been recorded; with
            // neither, only the reset happens.
            var box = _lastTextBox
                      ?? CellGrid.Children.OfType<TextBox>().FirstOrDefault(b => Grid.GetRow(b) == _focusRow + 1 && Grid.GetColumn(b) == _focusColumn + 1);
            if (box != null)
            {
                int start = Math.Clamp(box.SelectionStart, 0, box.Text.Length);
                // The token replaces the current selection; the caret goes after it. A start of 4
                // with field "date" puts the caret at 4 + 4 + 2 = 10.
                box.Text = box.Text.Remove(start, box.SelectionLength).Insert(start, "{" + field + "}");
                box.CaretIndex = start + field.Length + 2;
                box.Focus();
            }
            // The reset runs under the flag so it does not re-enter this handler.
            _loading = true;
            FieldBox.SelectedIndex = 0;
            _loading = false;
        }

        /// <summary>
        /// Order is placeholder, built-in presets, then saved templates sorted by name ignoring
        /// case. DataContext "saved" marks the deletable ones, and selectSaved re-selects a
        /// template by name, for example right after it is saved.
        /// </summary>
        private void LoadTemplateList(string? selectSaved = null)
        {
            bool wasLoading = _loading;
            // Selection changes during the rebuild must not apply a template to the table.
            _loading = true;
            TemplateBox.Items.Clear();
            TemplateBox.Items.Add(new ComboBoxItem { Content = "Choose a layout..." });
            foreach (var preset in SheetTable.Presets())
                TemplateBox.Items.Add(new ComboBoxItem { Content = preset.Name, Tag = preset });
            foreach (var saved in SheetTableTemplateStore.Load().OrderBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase))
            {
                var item = new ComboBoxItem { Content = "My template: " + saved.Name, Tag = saved, DataContext = "saved" };
                TemplateBox.Items.Add(item);
                if (selectSaved != null && string.Equals(saved.Name, selectSaved, System.StringComparison.OrdinalIgnoreCase))
                    TemplateBox.SelectedItem = item;
            }
            if (TemplateBox.SelectedItem == null) TemplateBox.SelectedIndex = 0;
            DeleteTemplateButton.IsEnabled = TemplateBox.SelectedItem is ComboBoxItem { DataContext: "saved" };
            _loading = wasLoading;
        }

        private void TemplateBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Applying a template discards the current edits and resets focus to the first cell.
            if (_loading) return;
            DeleteTemplateButton.IsEnabled = TemplateBox.SelectedItem is ComboBoxItem { DataContext: "saved" };
            if (TemplateBox.SelectedItem is not ComboBoxItem { Tag: SheetTable template }) return;
            // Edits go to the result of Clone().Normalize(), not to the object held by the list
            // item.
            _table = template.Clone().Normalize();
            _focusRow = _focusColumn = 0;
            // The cell boxes are about to be recreated, so the old target is dropped.
            _lastTextBox = null;
            ShowTable();
            StatusText.Text = $"Started from \"{template.Name}\".";
        }

        private void SaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new InputDialog("Save as Template", "Template name:", _table.Name) { Owner = this };
            // Cancelling or entering only whitespace saves nothing.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;
            // The trimmed name is assigned before saving, so the table keeps it even when the save
            // fails.
            _table.Name = dialog.InputText.Trim();
            try
            {
                SheetTableTemplateStore.Save(_table);
                LoadTemplateList(_table.Name);
                StatusText.Text = $"Saved template \"{_table.Name}\".";
            }
            catch (Exception ex)
            {
                LogService.Error("SheetTableEditorDialog", "Could not save table template", ex);
                StatusText.Text = "The template could not be saved: " + ex.Message;
            }
        }

        private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Only items marked as saved templates can be deleted; presets are never passed to the
            // store.
            if (TemplateBox.SelectedItem is not ComboBoxItem { DataContext: "saved", Tag: SheetTable saved }) return;
            try
            {
                SheetTableTemplateStore.Delete(saved.Name);
                // The list is rebuilt without a selection, so the placeholder becomes selected.
                LoadTemplateList();
                StatusText.Text = $"Deleted template \"{saved.Name}\". Tables already placed are not affected.";
            }
            catch (Exception ex)
            {
                LogService.Error("SheetTableEditorDialog", "Could not delete table template", ex);
                StatusText.Text = "The template could not be deleted: " + ex.Message;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Tidies the table and widens columns to fit their text before the result is handed
            // back; setting DialogResult closes the dialog.
            _table.Normalize();
            SheetTableVisual.GrowColumnsToText(_table, _fields);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still down.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// A hex value that fails to parse shows a gray swatch instead of throwing; the model value
        /// itself is not changed.
        /// </summary>
        internal static void SetColorButton(Button button, string label, string hex)
        {
            Color color;
            try { color = (Color)ColorConverter.ConvertFromString(hex); }
            catch { color = Colors.Gray; }
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new Rectangle
            {
                Width = 12, Height = 12, Fill = new SolidColorBrush(color), Stroke = Brushes.Gray, StrokeThickness = 1,
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            button.Content = panel;
        }
    }
}
