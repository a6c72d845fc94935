/*
 * A modal settings dialog for one ConnectionTable. It covers appearance, typography, column
 * widths, visible columns, custom columns and a template choice. On Loaded it copies the table's
 * values into the controls and draws a small sample table, then sets _isLoaded so that control
 * change handlers start reacting. Edits stay in the controls and in a private list of custom
 * column names until Apply_Click validates the size, writes every setting back to the table and
 * sets DialogResult to true. Cancel_Click only sets DialogResult to false, so the table is left
 * exactly as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class TableColumnConfigDialog : Window
    {
        /// <summary>
        /// The table being edited. It is read when the dialog loads and is written only in
        /// Apply_Click, after the size check has passed.
        /// </summary>
        private readonly ConnectionTable _table;
        /// <summary>
        /// Working copy of the custom column names. Adds and removes change only this list, and
        /// Apply_Click copies it onto the table, so a cancelled dialog leaves the table's own list
        /// untouched.
        /// </summary>
        private readonly List<string> _customColumns = new();
        /// <summary>
        /// Stays false until LoadTableSettings and the first preview have run. The change handlers
        /// return early while it is false, so control values set during loading do not redraw the
        /// preview or reapply a template.
        /// </summary>
        private bool _isLoaded = false;

        public TableColumnConfigDialog(ConnectionTable table)
        {
            _table = table;
            InitializeComponent();

            // Loading runs on Loaded rather than in the constructor, so every named control exists
            // before it is filled. The flag is set last, after both loading and the first preview.
            Loaded += (s, e) =>
            {
                LoadTableSettings();
                UpdatePreview();
                _isLoaded = true;
            };
        }

        /// <summary>
        /// Pushes every stored table setting into its control, then refreshes the text labels. The
        /// handlers are still muted here, so UpdateSliderLabels and UpdateWidthLabels are called
        /// explicitly at the end.
        /// </summary>
        private void LoadTableSettings()
        {
            // Appearance
            ScalePercentBox.Text = (ConnectionTableLayout.Scale(_table) * 100d)
                .ToString("0.##", CultureInfo.CurrentCulture);
            RowHeightSlider.Value = _table.RowHeight;
            ShowAlternatingRows.IsChecked = _table.ShowAlternatingRowColors;
            ShowGridLines.IsChecked = _table.ShowGridLines;
            // The header and border colours are matched against each item's Tag string. If no item
            // matches, the combo keeps whatever selection the XAML gave it.
            SelectComboByTag(HeaderStyleCombo, _table.HeaderBackgroundColor);
            BorderWidthSlider.Value = _table.BorderWidth;
            CornerRadiusSlider.Value = _table.CornerRadius;
            OpacitySlider.Value = _table.TableBackgroundOpacity;
            SelectComboByTag(BorderColorCombo, _table.BorderColor);

            // Typography
            SelectComboByContent(FontFamilyCombo, _table.FontFamily);
            FontSizeSlider.Value = _table.FontSize;

            // Widths
            PinNumberWidthSlider.Value = _table.PinNumberWidth;
            WireNumberWidthSlider.Value = _table.WireNumberWidth;
            WireColorWidthSlider.Value = _table.WireColorWidth;
            WireGaugeWidthSlider.Value = _table.WireGaugeWidth;
            DestinationWidthSlider.Value = _table.DestinationWidth;
            FunctionWidthSlider.Value = _table.FunctionWidth;
            LengthWidthSlider.Value = _table.LengthWidth;

            // Columns
            ShowPinNumber.IsChecked = _table.ShowPinNumber;
            ShowPinName.IsChecked = _table.ShowPinName;
            ShowWireNumber.IsChecked = _table.ShowWireNumber;
            ShowWireColor.IsChecked = _table.ShowWireColor;
            ShowWireGauge.IsChecked = _table.ShowWireGauge;
            ShowDestination.IsChecked = _table.ShowDestination;
            ShowFunction.IsChecked = _table.ShowFunction;
            ShowLength.IsChecked = _table.ShowLength;

            // Clearing first keeps a second load from appending duplicates. A null list on the
            // table simply produces an empty list here.
            _customColumns.Clear();
            if (_table.CustomColumns != null)
                _customColumns.AddRange(_table.CustomColumns);
            RebuildCustomColumnsList();

            // Templates
            switch (_table.SelectedTemplate)
            {
                case "Detailed":
                    TemplateDetailed.IsChecked = true;
                    break;
                case "Manufacturing":
                    TemplateManufacturing.IsChecked = true;
                    break;
                case "Automotive":
                    TemplateAutomotive.IsChecked = true;
                    break;
                case "Aerospace":
                    TemplateAerospace.IsChecked = true;
                    break;
                default:
                    TemplateStandard.IsChecked = true;
                    break;
            }

            UpdateSliderLabels();
            UpdateWidthLabels();
        }

        /// <summary>
        /// Shows the panel whose tab button is checked and collapses the other three. Before
        /// loading finishes the click is ignored and the panels keep their XAML visibility.
        /// </summary>
        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;

            AppearancePanel.Visibility = TabAppearance.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TypographyPanel.Visibility = TabTypography.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            WidthsPanel.Visibility = TabWidths.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TemplatesPanel.Visibility = TabTemplates.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shared handler for the appearance and typography sliders. It refreshes the unit labels
        /// and redraws the preview.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isLoaded) return;
            UpdateSliderLabels();
            UpdatePreview();
        }

        /// <summary>
        /// Formats the current slider values as labels. For example, opacity 0.456 shows as "45%"
        /// because the cast truncates, and border width 1.25 shows as "1.3px" with one decimal. If
        /// any named control is still null, it returns without doing anything.
        /// </summary>
        private void UpdateSliderLabels()
        {
            if (RowHeightText == null || BorderWidthText == null || CornerRadiusText == null || 
                OpacityText == null || FontSizeText == null ||
                RowHeightSlider == null || BorderWidthSlider == null || CornerRadiusSlider == null ||
                OpacitySlider == null || FontSizeSlider == null)
                return;
            
            RowHeightText.Text = $"{(int)RowHeightSlider.Value}px";
            BorderWidthText.Text = $"{BorderWidthSlider.Value:F1}px";
            CornerRadiusText.Text = $"{(int)CornerRadiusSlider.Value}px";
            OpacityText.Text = $"{(int)(OpacitySlider.Value * 100)}%";
            FontSizeText.Text = $"{FontSizeSlider.Value:F1}pt";
        }

        /// <summary>
        /// Width changes only update the number labels. The preview uses fixed 60-unit columns and
        /// ignores these widths.
        /// </summary>
        private void WidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isLoaded) return;
            UpdateWidthLabels();
        }

        private void UpdateWidthLabels()
        {
            if (PinNumberWidthText == null || PinNumberWidthSlider == null || WireNumberWidthSlider == null ||
                WireColorWidthSlider == null || WireGaugeWidthSlider == null || DestinationWidthSlider == null ||
                FunctionWidthSlider == null || LengthWidthSlider == null)
                return;
            
            PinNumberWidthText.Text = $"{(int)PinNumberWidthSlider.Value}";
            WireNumberWidthText.Text = $"{(int)WireNumberWidthSlider.Value}";
            WireColorWidthText.Text = $"{(int)WireColorWidthSlider.Value}";
            WireGaugeWidthText.Text = $"{(int)WireGaugeWidthSlider.Value}";
            DestinationWidthText.Text = $"{(int)DestinationWidthSlider.Value}";
            FunctionWidthText.Text = $"{(int)FunctionWidthSlider.Value}";
            LengthWidthText.Text = $"{(int)LengthWidthSlider.Value}";
        }

        /// <summary>
        /// Restores all seven default widths. Each assignment raises WidthSlider_ValueChanged,
        /// which refreshes the labels once loading is done.
        /// </summary>
        private void ResetWidths_Click(object sender, RoutedEventArgs e)
        {
            PinNumberWidthSlider.Value = 40;
            WireNumberWidthSlider.Value = 60;
            WireColorWidthSlider.Value = 60;
            WireGaugeWidthSlider.Value = 50;
            DestinationWidthSlider.Value = 100;
            FunctionWidthSlider.Value = 80;
            LengthWidthSlider.Value = 60;
        }

        private void ResetPinWidth_Click(object sender, RoutedEventArgs e) => PinNumberWidthSlider.Value = 40;
        private void ResetWireWidth_Click(object sender, RoutedEventArgs e) => WireNumberWidthSlider.Value = 60;
        private void ResetColorWidth_Click(object sender, RoutedEventArgs e) => WireColorWidthSlider.Value = 60;
        private void ResetGaugeWidth_Click(object sender, RoutedEventArgs e) => WireGaugeWidthSlider.Value = 50;
        private void ResetDestWidth_Click(object sender, RoutedEventArgs e) => DestinationWidthSlider.Value = 100;
        private void ResetFuncWidth_Click(object sender, RoutedEventArgs e) => FunctionWidthSlider.Value = 80;
        private void ResetLengthWidth_Click(object sender, RoutedEventArgs e) => LengthWidthSlider.Value = 60;

        /// <summary>
        /// Applies the column set of whichever template radio button is checked, overwriting any
        /// manual checkbox choices. The chain checks the buttons in a fixed order and applies the
        /// first one found checked.
        /// </summary>
        private void Template_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;

            if (TemplateStandard.IsChecked == true) ApplyTemplate("Standard");
            else if (TemplateDetailed.IsChecked == true) ApplyTemplate("Detailed");
            else if (TemplateManufacturing.IsChecked == true) ApplyTemplate("Manufacturing");
            else if (TemplateAutomotive.IsChecked == true) ApplyTemplate("Automotive");
            else if (TemplateAerospace.IsChecked == true) ApplyTemplate("Aerospace");
        }

        /// <summary>
        /// Sets the eight built-in column checkboxes for a template. Detailed, Automotive and
        /// Aerospace turn all eight on, Standard turns off Function and Length, and Manufacturing
        /// turns off only Function. An unknown name changes nothing, and custom columns are never
        /// touched.
        /// </summary>
        private void ApplyTemplate(string template)
        {
            switch (template)
            {
                case "Standard":
                    ShowPinNumber.IsChecked = true;
                    ShowPinName.IsChecked = true;
                    ShowWireNumber.IsChecked = true;
                    ShowWireColor.IsChecked = true;
                    ShowWireGauge.IsChecked = true;
                    ShowDestination.IsChecked = true;
                    ShowFunction.IsChecked = false;
                    ShowLength.IsChecked = false;
                    break;
                case "Detailed":
                    ShowPinNumber.IsChecked = true;
                    ShowPinName.IsChecked = true;
                    ShowWireNumber.IsChecked = true;
                    ShowWireColor.IsChecked = true;
                    ShowWireGauge.IsChecked = true;
                    ShowDestination.IsChecked = true;
                    ShowFunction.IsChecked = true;
                    ShowLength.IsChecked = true;
                    break;
                case "Manufacturing":
                    ShowPinNumber.IsChecked = true;
                    ShowPinName.IsChecked = true;
                    ShowWireNumber.IsChecked = true;
                    ShowWireColor.IsChecked = true;
                    ShowWireGauge.IsChecked = true;
                    ShowDestination.IsChecked = true;
                    ShowFunction.IsChecked = false;
                    ShowLength.IsChecked = true;
                    break;
                case "Automotive":
                case "Aerospace":
                    ShowPinNumber.IsChecked = true;
                    ShowPinName.IsChecked = true;
                    ShowWireNumber.IsChecked = true;
                    ShowWireColor.IsChecked = true;
                    ShowWireGauge.IsChecked = true;
                    ShowDestination.IsChecked = true;
                    ShowFunction.IsChecked = true;
                    ShowLength.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the whole sample table on the canvas from the current control values. All
        /// children are removed first, so repeated calls do not stack drawings. Elements are added
        /// in back-to-front order: background, header cells, alternating band, grid cells, then
        /// text.
        /// </summary>
        private void UpdatePreview()
        {
            if (PreviewCanvas == null || RowHeightSlider == null || FontSizeSlider == null ||
                ShowGridLines == null || ShowAlternatingRows == null || CornerRadiusSlider == null)
                return;

            PreviewCanvas.Children.Clear();

            double rowH = RowHeightSlider.Value;
            double fontSize = FontSizeSlider.Value;
            bool showGrid = ShowGridLines.IsChecked == true;
            bool showAlt = ShowAlternatingRows.IsChecked == true;
            double cornerR = CornerRadiusSlider.Value;
            // BorderWidthSlider and OpacitySlider are not part of the null check above.
            double borderW = BorderWidthSlider.Value;
            double opacity = OpacitySlider.Value;

            var headerBrush = GetHeaderBrush();
            var borderBrush = GetBorderBrush();

            // Sample data
            string[] columns = { "PIN", "TO", "WIRE", "COLOR" };
            string[][] data = { 
                new[] { "1", "J2-3", "W001", "RED" }, 
                new[] { "2", "J3-1", "W002", "BLK" }, 
                new[] { "3", "J4-2", "W003", "BLU" } 
            };

            // The sample grid is fixed at 4 columns of 60, so 240 wide. With a row height of 20 it
            // is 20 × (3 + 1) = 80 tall.
            double colW = 60;
            double totalW = colW * columns.Length;
            double totalH = rowH * (data.Length + 1); // +1 for header

            // Background with border
            var bg = new Rectangle
            {
                Width = totalW,
                Height = totalH,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), 255, 255, 255)),
                RadiusX = cornerR,
                RadiusY = cornerR,
                Stroke = borderBrush,
                StrokeThickness = borderW
            };
            Canvas.SetLeft(bg, 10);
            Canvas.SetTop(bg, 2);
            PreviewCanvas.Children.Add(bg);

            // Header with background
            for (int i = 0; i < columns.Length; i++)
            {
                var headerBg = new Rectangle
                {
                    Width = colW,
                    Height = rowH,
                    Fill = headerBrush
                };
                Canvas.SetLeft(headerBg, 10 + i * colW);
                Canvas.SetTop(headerBg, 2);
                PreviewCanvas.Children.Add(headerBg);

                var txt = new TextBlock
                {
                    Text = columns[i],
                    FontSize = fontSize,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = colW,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(txt, 10 + i * colW);
                // Roughly centres the text vertically inside the row. With rowH 20 and fontSize
                // 10, the offset is (20 − 10 − 2) / 2 = 4, so the header text sits at y = 6.
                Canvas.SetTop(txt, 2 + (rowH - fontSize - 2) / 2);
                PreviewCanvas.Children.Add(txt);
            }

            // Data rows
            for (int r = 0; r < data.Length; r++)
            {
                // The first data row starts one row below the header. With rowH 20, row 0 sits at
                // y = 22 and row 2 at y = 62.
                double y = 2 + rowH * (r + 1);

                // Only odd-indexed rows get the band, so among the three sample rows only the
                // middle one is shaded. Alpha 13 out of 255 gives a very faint black overlay.
                if (showAlt && r % 2 == 1)
                {
                    var altBg = new Rectangle
                    {
                        Width = totalW,
                        Height = rowH,
                        Fill = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0))
                    };
                    Canvas.SetLeft(altBg, 10);
                    Canvas.SetTop(altBg, y);
                    PreviewCanvas.Children.Add(altBg);
                }

                for (int c = 0; c < data[r].Length; c++)
                {
                    // Grid lines are drawn as per-cell outlined rectangles with transparent fill,
                    // so the text added afterwards stays visible on top.
                    if (showGrid)
                    {
                        var gridCell = new Rectangle
                        {
                            Width = colW,
                            Height = rowH,
                            Stroke = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                            StrokeThickness = 0.5,
                            Fill = Brushes.Transparent
                        };
                        Canvas.SetLeft(gridCell, 10 + c * colW);
                        Canvas.SetTop(gridCell, y);
                        PreviewCanvas.Children.Add(gridCell);
                    }

                    var txt = new TextBlock
                    {
                        Text = data[r][c],
                        FontSize = fontSize,
                        Width = colW,
                        TextAlignment = TextAlignment.Center
                    };
                    Canvas.SetLeft(txt, 10 + c * colW);
                    Canvas.SetTop(txt, y + (rowH - fontSize - 2) / 2);
                    PreviewCanvas.Children.Add(txt);
                }
            }
        }

        /// <summary>
        /// Turns the selected header item's Tag into a brush. A missing item, a non-string Tag, or
        /// a string ColorConverter cannot parse (the exception is swallowed) falls back to light
        /// grey 224,224,224.
        /// </summary>
        private Brush GetHeaderBrush()
        {
            if (HeaderStyleCombo.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag)
            {
                try
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(tag));
                }
                catch { }
            }
            return new SolidColorBrush(Color.FromRgb(224, 224, 224));
        }

        /// <summary>
        /// Same lookup for the border colour, falling back to black.
        /// </summary>
        private Brush GetBorderBrush()
        {
            if (BorderColorCombo.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag)
            {
                try
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(tag));
                }
                catch { }
            }
            return Brushes.Black;
        }

        /// <summary>
        /// Read by the caller after the dialog closes. It is set only when Apply passes validation,
        /// so it stays false after Cancel or a rejected size.
        /// </summary>
        public bool ApplySizeToAllTables { get; private set; }

        /// <summary>
        /// Validates the size before touching the table, so a rejected value leaves the table fully
        /// unchanged. The text is parsed with the current culture, the same culture
        /// LoadTableSettings used to format it.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Rejects non-numbers, NaN, infinities and values outside 10–500. For example, "150"
            // passes and becomes a scale of 1.5, while "5" shows the message and keeps the dialog
            // open.
            if (!double.TryParse(ScalePercentBox.Text, out double percent) ||
                !double.IsFinite(percent) || percent < 10 || percent > 500)
            {
                ThemedMessageBox.Show(
                    "Enter a table size between 10 and 500 percent.",
                    "Table size",
                    MessageBoxButton.OK,
                    this);
                return;
            }
            _table.Scale = percent / 100d;
            // Records only the checkbox choice. Applying the size to other tables is left to
            // whoever reads this property.
            ApplySizeToAllTables = ScaleAllTablesCheck.IsChecked == true;

            // Columns
            _table.ShowPinNumber = ShowPinNumber.IsChecked == true;
            _table.ShowPinName = ShowPinName.IsChecked == true;
            _table.ShowWireNumber = ShowWireNumber.IsChecked == true;
            _table.ShowWireColor = ShowWireColor.IsChecked == true;
            _table.ShowWireGauge = ShowWireGauge.IsChecked == true;
            _table.ShowDestination = ShowDestination.IsChecked == true;
            _table.ShowFunction = ShowFunction.IsChecked == true;
            _table.ShowLength = ShowLength.IsChecked == true;
            // Copied into a new list, so the table never shares the dialog's working list.
            _table.CustomColumns = new List<string>(_customColumns);

            // Widths
            _table.PinNumberWidth = (int)PinNumberWidthSlider.Value;
            _table.WireNumberWidth = (int)WireNumberWidthSlider.Value;
            _table.WireColorWidth = (int)WireColorWidthSlider.Value;
            _table.WireGaugeWidth = (int)WireGaugeWidthSlider.Value;
            _table.DestinationWidth = (int)DestinationWidthSlider.Value;
            _table.FunctionWidth = (int)FunctionWidthSlider.Value;
            _table.LengthWidth = (int)LengthWidthSlider.Value;

            // Appearance
            _table.RowHeight = Math.Clamp(RowHeightSlider.Value, 12, 30);
            _table.ShowAlternatingRowColors = ShowAlternatingRows.IsChecked == true;
            _table.ShowGridLines = ShowGridLines.IsChecked == true;
            // The colour strings are written only when the selected item carries a string Tag.
            // Otherwise the table keeps its previous colour.
            if (HeaderStyleCombo.SelectedItem is ComboBoxItem h && h.Tag is string hTag)
                _table.HeaderBackgroundColor = hTag;
            _table.BorderWidth = BorderWidthSlider.Value;
            _table.CornerRadius = CornerRadiusSlider.Value;
            _table.TableBackgroundOpacity = OpacitySlider.Value;
            if (BorderColorCombo.SelectedItem is ComboBoxItem b && b.Tag is string bTag)
                _table.BorderColor = bTag;

            // Typography
            _table.FontSize = Math.Clamp(FontSizeSlider.Value, 7, 14);
            if (FontFamilyCombo.SelectedItem is ComboBoxItem f)
                _table.FontFamily = f.Content?.ToString() ?? "Ubuntu Mono";

            // Template
            if (TemplateStandard.IsChecked == true) _table.SelectedTemplate = "Standard";
            else if (TemplateDetailed.IsChecked == true) _table.SelectedTemplate = "Detailed";
            else if (TemplateManufacturing.IsChecked == true) _table.SelectedTemplate = "Manufacturing";
            else if (TemplateAutomotive.IsChecked == true) _table.SelectedTemplate = "Automotive";
            else if (TemplateAerospace.IsChecked == true) _table.SelectedTemplate = "Aerospace";

            // For a window shown with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void AddCustomColumn_Click(object sender, RoutedEventArgs e) => AddCustomColumn();

        /// <summary>
        /// Enter in the text box adds the column like the Add button does. Marking it handled keeps
        /// the key from also reaching the dialog's default button.
        /// </summary>
        private void NewCustomColumnBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AddCustomColumn();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Adds the trimmed name if it is non-empty and not already present. Duplicates are
        /// compared ignoring case, so "Wire ID" is refused when "wire id" exists. In that case the
        /// text is selected for editing instead of being cleared.
        /// </summary>
        private void AddCustomColumn()
        {
            string name = NewCustomColumnBox.Text?.Trim() ?? "";
            if (name.Length == 0) return;
            if (_customColumns.Exists(c => string.Equals(c, name, System.StringComparison.OrdinalIgnoreCase)))
            {
                NewCustomColumnBox.SelectAll();
                return;
            }
            _customColumns.Add(name);
            NewCustomColumnBox.Text = "";
            RebuildCustomColumnsList();
        }

        /// <summary>
        /// Recreates one row per custom column from _customColumns. Each row has the name in upper
        /// case and a remove button. It is called after every add or remove and on load, so the
        /// panel always mirrors the list.
        /// </summary>
        private void RebuildCustomColumnsList()
        {
            CustomColumnsList.Children.Clear();
            foreach (var name in _customColumns)
            {
                var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                rowGrid.Children.Add(new TextBlock
                {
                    Text = name.ToUpperInvariant(),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                });

                string captured = name;
                var btn = new Button
                {
                    Content = "✕",
                    FontSize = 10,
                    Padding = new Thickness(6, 2, 6, 2),
                    Cursor = Cursors.Hand
                };
                // Removes this row's name and redraws the list. Because adding refuses
                // case-insensitive duplicates, each stored name is unique and Remove drops exactly
                // one entry.
                btn.Click += (s, e) =>
                {
                    _customColumns.Remove(captured);
                    RebuildCustomColumnsList();
                };
                Grid.SetColumn(btn, 1);
                rowGrid.Children.Add(btn);

                CustomColumnsList.Children.Add(rowGrid);
            }
        }

        /// <summary>
        /// Selects the first item whose string Tag equals the value exactly, with case-sensitive
        /// comparison. If nothing matches, including when the value is null, the selection is left
        /// unchanged.
        /// </summary>
        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item &&
                    item.Tag is string t && t == tag)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Selects the first item whose Content text equals the value. If nothing matches, the
        /// current selection stays.
        /// </summary>
        private static void SelectComboByContent(ComboBox combo, string content)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item &&
                    item.Content?.ToString() == content)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
