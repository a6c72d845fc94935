/*
 * Hosts a dialog that edits how connection tables are styled on a formboard sheet, working on a
 * FormboardData instance passed in by the caller. Controls are filled from that data on open. Each
 * slider or header-colour change redraws a fixed sample table on one or two preview canvases.
 * Nothing is written back until ApplyToData runs, either from the Done button or from a host that
 * embedded the content via DetachForEmbedding. The same WriteTo/LoadValues pair also moves values
 * to and from TableStyleDefaults for saving or restoring a default style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeLor.Models;
using IxdeLor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IxdeLor.Views
{
    public partial class ConnectionTableStylingDialog : Window
    {
        /// <summary>
        /// The caller's data object, which is edited in place. ApplyToData writes into it; the
        /// defaults buttons use separate throwaway instances.
        /// </summary>
        private readonly FormboardData _data;
        private readonly string _fontAtOpen;

        /// <summary>
        /// The order matters. InitializeComponent must create the controls before anything touches
        /// them, and AddInstalledFonts must run before LoadValues so the sheet's current font
        /// already has an item that SelectComboByTag can select.
        /// </summary>
        public ConnectionTableStylingDialog(FormboardData data)
        {
            InitializeComponent();
            _data = data;
            // Remember what the font was on arrival, so a change can be detected.
            _fontAtOpen = data.ConnectionTableFont;
            AddInstalledFonts();
            LoadValues();
        }

        /// <summary>True when this dialog has applied a font choice — so the caller
        /// knows the sheet is worth redrawing.</summary>
        public bool FontChanged { get; private set; }

        /// <summary>
        /// The font combo ends up with the items declared in markup, then possibly the sheet's
        /// current font inserted at the top. After those come a disabled separator and every other
        /// system font, sorted.
        /// </summary>
        private void AddInstalledFonts()
        {
            // The chosen family has to be in the list or the combo box has no way to
            // show it, and applying writes the combo's choice back to the data.
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only items with a string Tag count as already listed; untagged items are ignored.
            foreach (ComboBoxItem existing in FontFamilyCombo.Items)
                if (existing.Tag is string tag) installed.Add(tag);
            // HashSet.Add returns false when the name is already present (case-insensitively), so
            // the current font is inserted only when markup did not list it. A blank font name
            // inserts nothing.
            if (!string.IsNullOrWhiteSpace(_data.ConnectionTableFont)
                && installed.Add(_data.ConnectionTableFont))
            {
                FontFamilyCombo.Items.Insert(0, new ComboBoxItem
                {
                    Content = _data.ConnectionTableFont,
                    Tag = _data.ConnectionTableFont
                });
            }

            // System families already in the combo are skipped, so a family never appears twice.
            var fonts = new List<string>();
            foreach (FontFamily f in Fonts.SystemFontFamilies)
                if (!string.IsNullOrWhiteSpace(f.Source) && !installed.Contains(f.Source))
                    fonts.Add(f.Source);
            fonts.Sort(StringComparer.OrdinalIgnoreCase);
            // With no extra fonts the separator is not added either, so the list never ends in an
            // empty heading.
            if (fonts.Count == 0) return;

            // The separator has no Tag, so GetComboTag would treat it as no choice. It is disabled
            // so the user cannot pick it.
            FontFamilyCombo.Items.Add(new ComboBoxItem
            {
                Content = "──  More fonts  ──",
                IsEnabled = false
            });
            foreach (var family in fonts)
                FontFamilyCombo.Items.Add(new ComboBoxItem { Content = family, Tag = family });
        }

        /// <summary>
        /// Detaches the dialog content so it can be embedded inside a tab page
        /// instead of being shown as its own window.
        /// </summary>
        public FrameworkElement DetachForEmbedding()
        {
            // Hiding the header and footer bars also hides whatever buttons they hold, so an
            // embedding host has to call ApplyToData itself.
            HeaderBar.Visibility = Visibility.Collapsed;
            FooterBar.Visibility = Visibility.Collapsed;
            var content = (FrameworkElement)Content;
            // Clearing Content releases the element from this window, since a WPF element can have
            // only one parent. After this the window has nothing to show.
            Content = null;
            return content;
        }

        private void LoadValues()
        {
            LoadValues(_data);
        }

        /// <summary>
        /// Used both for the sheet's own data and for a freshly filled defaults object. In both
        /// cases it finishes by refreshing the labels and the preview from the new control values.
        /// </summary>
        private void LoadValues(FormboardData d)
        {
            RowHeightSlider.Value = d.ConnectionTableRowHeight;
            HeaderHeightSlider.Value = d.ConnectionTableHeaderHeight;
            FooterHeightSlider.Value = d.ConnectionTableFooterHeight;
            ShowGridLinesCheck.IsChecked = d.ConnectionTableShowGridLines;
            ShowAlternatingRowsCheck.IsChecked = d.ConnectionTableShowAlternatingRows;

            BorderWidthSlider.Value = d.ConnectionTableBorderWidth;
            CornerRadiusSlider.Value = d.ConnectionTableCornerRadius;
            BgOpacitySlider.Value = d.ConnectionTableBackgroundOpacity;
            SelectComboByTag(HeaderBgCombo, d.ConnectionTableHeaderBackground);

            SelectComboByTag(FontFamilyCombo, d.ConnectionTableFont);
            FontSizeSlider.Value = d.ConnectionTableFontSize;

            ShowPinCheck.IsChecked = d.ConnectionTableShowPinColumn;
            ShowDestCheck.IsChecked = d.ConnectionTableShowDestinationColumn;
            ShowWireCheck.IsChecked = d.ConnectionTableShowWireColumn;
            ShowColorCheck.IsChecked = d.ConnectionTableShowColorColumn;
            ShowGaugeCheck.IsChecked = d.ConnectionTableShowGaugeColumn;
            ShowFunctionCheck.IsChecked = d.ConnectionTableShowFunctionColumn;
            ShowLengthCheck.IsChecked = d.ConnectionTableShowLengthColumn;

            // Missing keys fall back to 50 in GetColumnWidth, so a sheet with an empty width
            // dictionary still gets usable sliders.
            PinWidthSlider.Value = GetColumnWidth(d, "pin");
            DestWidthSlider.Value = GetColumnWidth(d, "destination");
            WireWidthSlider.Value = GetColumnWidth(d, "wire");
            ColorWidthSlider.Value = GetColumnWidth(d, "color");
            GaugeWidthSlider.Value = GetColumnWidth(d, "gauge");
            FuncWidthSlider.Value = GetColumnWidth(d, "function");

            // The stored scale is a factor and the box shows a percentage. For example, 1.25
            // becomes "125", and 7.0 is clamped to 5.0 and shown as "500". Invariant culture keeps
            // the text free of locale separators.
            TableSizeBox.Text = Math.Round(Math.Clamp(d.DefaultTableScale, 0.1, 5.0) * 100.0)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);

            UpdateSliderLabels();
            UpdatePreview();
        }

        private static double GetColumnWidth(FormboardData d, string key)
        {
            return d.ConnectionTableColumnWidths.TryGetValue(key, out var w) ? w : 50;
        }

        /// <summary>
        /// Matching is case-insensitive. A null tag matches nothing, and any miss selects the first
        /// item. For the font combo that first item may be the font inserted by AddInstalledFonts.
        /// </summary>
        private void SelectComboByTag(ComboBox combo, string? tag)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                var itemTag = item.Tag as string;
                if (itemTag != null && itemTag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the fallback when nothing is selected or when the selected item has no string
        /// Tag.
        /// </summary>
        private string GetComboTag(ComboBox combo, string fallback)
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
                return tag;
            return fallback;
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Tag text must match exactly. An unknown tag hides all four panels.
            if (sender is RadioButton rb && rb.Tag is string tab)
            {
                AppearancePanel.Visibility = tab == "Appearance" ? Visibility.Visible : Visibility.Collapsed;
                TypographyPanel.Visibility = tab == "Typography" ? Visibility.Visible : Visibility.Collapsed;
                ColumnsPanel.Visibility = tab == "Columns" ? Visibility.Visible : Visibility.Collapsed;
                TemplatesPanel.Visibility = tab == "Templates" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each template only sets column checkboxes. The Length column and all widths and styling
        /// are left as they are. Standard and Manufacturing set the same columns, as do Detailed,
        /// Automotive and Aerospace. An unknown tag changes nothing.
        /// </summary>
        private void Template_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb || rb.Tag is not string template) return;

            switch (template)
            {
                case "Standard":
                    ShowPinCheck.IsChecked = true;
                    ShowDestCheck.IsChecked = true;
                    ShowWireCheck.IsChecked = true;
                    ShowColorCheck.IsChecked = true;
                    ShowGaugeCheck.IsChecked = true;
                    ShowFunctionCheck.IsChecked = false;
                    break;
                case "Detailed":
                    ShowPinCheck.IsChecked = true;
                    ShowDestCheck.IsChecked = true;
                    ShowWireCheck.IsChecked = true;
                    ShowColorCheck.IsChecked = true;
                    ShowGaugeCheck.IsChecked = true;
                    ShowFunctionCheck.IsChecked = true;
                    break;
                case "Manufacturing":
                    ShowPinCheck.IsChecked = true;
                    ShowDestCheck.IsChecked = true;
                    ShowWireCheck.IsChecked = true;
                    ShowColorCheck.IsChecked = true;
                    ShowGaugeCheck.IsChecked = true;
                    ShowFunctionCheck.IsChecked = false;
                    break;
                case "Automotive":
                case "Aerospace":
                    ShowPinCheck.IsChecked = true;
                    ShowDestCheck.IsChecked = true;
                    ShowWireCheck.IsChecked = true;
                    ShowColorCheck.IsChecked = true;
                    ShowGaugeCheck.IsChecked = true;
                    ShowFunctionCheck.IsChecked = true;
                    break;
            }
        }

        private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still setting initial slider
            // values, before IsInitialized is true and before other named controls exist.
            if (!IsInitialized) return;
            UpdateSliderLabels();
            UpdatePreview();
        }

        private void HeaderBgCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Like the sliders, the preview follows the choice at once.
            if (!IsInitialized) return;
            UpdatePreview();
        }

        private void UpdateSliderLabels()
        {
            // The first and last label are checked as a guard that the text blocks have been
            // created.
            if (!IsInitialized || RowHeightText == null || FuncWidthText == null) return;
            RowHeightText.Text = $"{(int)RowHeightSlider.Value}px";
            HeaderHeightText.Text = $"{(int)HeaderHeightSlider.Value}px";
            FooterHeightText.Text = $"{(int)FooterHeightSlider.Value}px";
            BorderWidthText.Text = $"{BorderWidthSlider.Value:F1}px";
            CornerRadiusText.Text = $"{(int)CornerRadiusSlider.Value}px";
            // Opacity is held as a fraction, so 0.35 shows as "35%". The int cast truncates rather
            // than rounds.
            BgOpacityText.Text = $"{(int)(BgOpacitySlider.Value * 100)}%";
            FontSizeText.Text = $"{FontSizeSlider.Value:F1}pt";
            PinWidthText.Text = $"{(int)PinWidthSlider.Value}px";
            DestWidthText.Text = $"{(int)DestWidthSlider.Value}px";
            WireWidthText.Text = $"{(int)WireWidthSlider.Value}px";
            ColorWidthText.Text = $"{(int)ColorWidthSlider.Value}px";
            GaugeWidthText.Text = $"{(int)GaugeWidthSlider.Value}px";
            FuncWidthText.Text = $"{(int)FuncWidthSlider.Value}px";
        }

        /// <summary>
        /// Redraws from the current control values rather than from the data, so the preview shows
        /// unapplied edits. Column visibility, column widths and footer height are not read here.
        /// The sample always has four 60px columns.
        /// </summary>
        private void UpdatePreview()
        {
            if (PreviewCanvas == null) return;

            PreviewCanvas.Children.Clear();
            if (TypographyPreviewCanvas != null)
                TypographyPreviewCanvas.Children.Clear();

            var headerBg = GetComboTag(HeaderBgCombo, "default");
            Color headerColor;
            switch (headerBg)
            {
                // Alpha values carry the tint strength. For example, 76 of 255 is about 30% and 38
                // is about 15%. Any unrecognised tag, including "default", gets the faintest grey.
                case "lightGray": headerColor = Color.FromArgb(76, 128, 128, 128); break;
                case "darkGray": headerColor = Color.FromArgb(128, 128, 128, 128); break;
                case "blue": headerColor = Color.FromArgb(38, 0, 122, 255); break;
                case "green": headerColor = Color.FromArgb(38, 52, 199, 89); break;
                default: headerColor = Color.FromArgb(25, 128, 128, 128); break;
            }

            // Shared between the two previews.
            var fontFamily = GetComboTag(FontFamilyCombo, "Ubuntu Mono");
            var fontSize = FontSizeSlider.Value;
            var rowH = RowHeightSlider.Value;
            var headerH = HeaderHeightSlider.Value;
            var showGrid = ShowGridLinesCheck.IsChecked == true;
            var showAlt = ShowAlternatingRowsCheck.IsChecked == true;
            var bgOpacity = BgOpacitySlider.Value;
            var cornerR = CornerRadiusSlider.Value;
            var borderW = BorderWidthSlider.Value;

            var headers = new[] { "FROM", "TO", "WIRE#", "COLOR" };
            var sampleData = new[] {
                new[] { "1", "J2-1", "W001", "Red" },
                new[] { "2", "J2-2", "W002", "Blue" },
                new[] { "3", "J2-3", "W003", "Green" }
            };
            double colW = 60;
            double tableW = colW * headers.Length;
            // The footer band is drawn with the header height, so the height counts headerH twice.
            // For example, header 24 and row 20 give 24 + 60 + 24 = 108.
            double tableH = headerH + rowH * sampleData.Length + HeaderHeightSlider.Value;
            double startX = 10;

            DrawSampleTable(PreviewCanvas, headers, sampleData, startX, colW, rowH, headerH, borderW,
                cornerR, headerColor, bgOpacity, showGrid, showAlt, fontFamily, fontSize, tableW, tableH,
                "J1 - CONNECTOR-001");

            // The typography tab gets the same table.
            if (TypographyPreviewCanvas != null)
                DrawSampleTable(TypographyPreviewCanvas, headers, sampleData, startX, colW, rowH, headerH,
                    borderW, cornerR, headerColor, bgOpacity, showGrid, showAlt, fontFamily, fontSize,
                    tableW, tableH, "J1 - CONNECTOR-001");
        }

        private static void DrawSampleTable(Canvas canvas, string[] headers, string[][] sampleData,
            double startX, double colW, double rowH, double headerH, double borderW, double cornerR,
            Color headerColor, double bgOpacity, bool showGrid, bool showAlt,
            string fontFamily, double fontSize, double tableW, double tableH, string title)
        {
            // The outer border, so the opacity slider has something visible to show.
            var frame = new Rectangle
            {
                Width = tableW, Height = tableH,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(bgOpacity * 255), 255, 255, 255)),
                RadiusX = cornerR, RadiusY = cornerR,
                Stroke = new SolidColorBrush(Colors.Black),
                StrokeThickness = borderW
            };
            // Everything is offset 5px from the top. Row and footer positions below add the same
            // 5.
            Canvas.SetLeft(frame, startX);
            Canvas.SetTop(frame, 5);
            canvas.Children.Add(frame);

            // Headers
            for (int i = 0; i < headers.Length; i++)
            {
                // The header background spans the whole table, so it is drawn once, on the first
                // column, before any header text is added above it.
                if (i == 0)
                {
                    var headerRect = new Rectangle { Width = tableW, Height = headerH };
                    headerRect.Fill = new SolidColorBrush(headerColor);
                    Canvas.SetLeft(headerRect, startX);
                    Canvas.SetTop(headerRect, 5);
                    canvas.Children.Add(headerRect);
                }

                var tb = new TextBlock
                {
                    Text = headers[i],
                    FontSize = fontSize,
                    FontWeight = FontWeights.Bold,
                    FontFamily = new FontFamily(fontFamily),
                    Width = colW,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(tb, startX + i * colW);
                // Text is centred vertically by an approximate offset that treats the font size as
                // the line height. Header 24 and font 10 place the text 7px below the header top.
                Canvas.SetTop(tb, 5 + (headerH - fontSize) / 2);
                canvas.Children.Add(tb);
            }

            for (int r = 0; r < sampleData.Length; r++)
            {
                // Rows start directly under the header. With header 24 and row 20, row 1 starts at
                // 5 + 24 + 20 = 49.
                double y = 5 + headerH + r * rowH;

                // Only odd rows are shaded. With three sample rows, only the middle one is.
                if (showAlt && r % 2 == 1)
                {
                    var altRow = new Rectangle { Width = tableW, Height = rowH };
                    altRow.Fill = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128));
                    Canvas.SetLeft(altRow, startX);
                    Canvas.SetTop(altRow, y);
                    canvas.Children.Add(altRow);
                }

                for (int c = 0; c < sampleData[r].Length; c++)
                {
                    var cell = new TextBlock
                    {
                        Text = sampleData[r][c],
                        FontSize = fontSize,
                        FontFamily = new FontFamily(fontFamily),
                        Width = colW,
                        TextAlignment = TextAlignment.Center
                    };
                    Canvas.SetLeft(cell, startX + c * colW);
                    Canvas.SetTop(cell, y + (rowH - fontSize) / 2);
                    canvas.Children.Add(cell);
                }

                // Each line is drawn at the top edge of its row. This gives a line under the
                // header and between rows, but none below the last row.
                if (showGrid)
                {
                    var gridLine = new Line
                    {
                        X1 = startX, Y1 = y,
                        X2 = startX + tableW, Y2 = y,
                        Stroke = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128)),
                        StrokeThickness = 0.5
                    };
                    canvas.Children.Add(gridLine);
                }
            }

            // Footer
            double footerY = 5 + headerH + sampleData.Length * rowH;
            var footerRect = new Rectangle { Width = tableW, Height = headerH };
            footerRect.Fill = new SolidColorBrush(Color.FromArgb(25, 128, 128, 128));
            Canvas.SetLeft(footerRect, startX);
            Canvas.SetTop(footerRect, footerY);
            canvas.Children.Add(footerRect);

            var footerText = new TextBlock
            {
                Text = title,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily(fontFamily),
                Width = tableW,
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(footerText, startX);
            Canvas.SetTop(footerText, footerY + (headerH - fontSize) / 2);
            canvas.Children.Add(footerText);
        }

        /// <summary>
        /// WriteTo fills a fresh FormboardData, so only the properties it sets come from the
        /// dialog. A table size that does not parse leaves that property at whatever the new object
        /// starts with.
        /// </summary>
        private void SaveAsDefault_Click(object sender, RoutedEventArgs e)
        {
            var d = new FormboardData();
            WriteTo(d);
            try
            {
                TableStyleDefaults.Save(d);
                DefaultsStatus.Text = "Saved. New formboard sheets will start with this style.";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DefaultsStatus.Text = "Could not save the default: " + ex.Message;
            }
        }

        private void ResetToDefault_Click(object sender, RoutedEventArgs e)
        {
            // Fills the controls with the saved default so it can be applied or
            // adjusted — nothing is written until the dialog is applied.
            var d = new FormboardData();
            TableStyleDefaults.ApplyTo(d);
            LoadValues(d);
            DefaultsStatus.Text = TableStyleDefaults.HasSaved
                ? "Your saved default is filled in. Apply to use it on this sheet."
                : "The standard style is filled in. Apply to use it on this sheet.";
        }

        /// <summary>
        /// Only slider values change here; the stored widths are updated when the dialog is
        /// applied. The preview does not use widths, so only the labels are refreshed.
        /// </summary>
        private void ResetWidths_Click(object sender, RoutedEventArgs e)
        {
            PinWidthSlider.Value = 50;
            DestWidthSlider.Value = 70;
            WireWidthSlider.Value = 60;
            ColorWidthSlider.Value = 60;
            GaugeWidthSlider.Value = 45;
            FuncWidthSlider.Value = 55;
            UpdateSliderLabels();
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            // The data is written before DialogResult is set, since setting it closes a modally
            // shown window.
            ApplyToData();
            DialogResult = true;
        }

        /// <summary>
        /// Public so an embedding host can apply without the Done button.
        /// </summary>
        public void ApplyToData()
        {
            WriteTo(_data);

            // Runs after WriteTo, so ResetEveryTable sees the values just written to _data.
            if (ResetAllTablesCheck.IsChecked == true)
            {
                TableStyleDefaults.ResetEveryTable(_data);
            }
            // The comparison is case-insensitive, so "arial" against "Arial" does not count as a
            // change. A null font on open compared with a chosen font does count.
            FontChanged = !string.Equals(_fontAtOpen, _data.ConnectionTableFont,
                StringComparison.OrdinalIgnoreCase);
        }

        private void WriteTo(FormboardData d)
        {
            // Parsing uses the current culture. Text that does not parse, or parses to infinity or
            // NaN, leaves the scale unchanged. For example, "750" is clamped to 500 and stored as
            // 5.0, and "5" becomes 10 and is stored as 0.1.
            if (double.TryParse(TableSizeBox.Text, out var tableSize) && double.IsFinite(tableSize))
                d.DefaultTableScale = Math.Clamp(tableSize, 10, 500) / 100.0;

            d.ConnectionTableRowHeight = RowHeightSlider.Value;
            d.ConnectionTableHeaderHeight = HeaderHeightSlider.Value;
            d.ConnectionTableFooterHeight = FooterHeightSlider.Value;
            d.ConnectionTableShowGridLines = ShowGridLinesCheck.IsChecked == true;
            d.ConnectionTableShowAlternatingRows = ShowAlternatingRowsCheck.IsChecked == true;

            d.ConnectionTableBorderWidth = BorderWidthSlider.Value;
            d.ConnectionTableCornerRadius = CornerRadiusSlider.Value;
            d.ConnectionTableBackgroundOpacity = BgOpacitySlider.Value;
            d.ConnectionTableHeaderBackground = GetComboTag(HeaderBgCombo, "default");

            // The fallback applies only when no tagged item is selected, so a sheet whose font is
            // in the list keeps it.
            d.ConnectionTableFont = GetComboTag(FontFamilyCombo, "Ubuntu Mono");
            d.ConnectionTableFontSize = FontSizeSlider.Value;

            d.ConnectionTableShowPinColumn = ShowPinCheck.IsChecked == true;
            d.ConnectionTableShowDestinationColumn = ShowDestCheck.IsChecked == true;
            d.ConnectionTableShowWireColumn = ShowWireCheck.IsChecked == true;
            d.ConnectionTableShowColorColumn = ShowColorCheck.IsChecked == true;
            d.ConnectionTableShowGaugeColumn = ShowGaugeCheck.IsChecked == true;
            d.ConnectionTableShowFunctionColumn = ShowFunctionCheck.IsChecked == true;
            d.ConnectionTableShowLengthColumn = ShowLengthCheck.IsChecked == true;

            // Indexer assignment adds missing keys and overwrites existing ones. Other keys in the
            // dictionary, such as a length width, are left alone.
            d.ConnectionTableColumnWidths["pin"] = PinWidthSlider.Value;
            d.ConnectionTableColumnWidths["destination"] = DestWidthSlider.Value;
            d.ConnectionTableColumnWidths["wire"] = WireWidthSlider.Value;
            d.ConnectionTableColumnWidths["color"] = ColorWidthSlider.Value;
            d.ConnectionTableColumnWidths["gauge"] = GaugeWidthSlider.Value;
            d.ConnectionTableColumnWidths["function"] = FuncWidthSlider.Value;
        }
    }
}
