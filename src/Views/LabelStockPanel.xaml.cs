/*
 * Edits the label catalog parts held in the shared library service. The list can be filtered, and
 * a set of form fields shows the part whose Id is in _editingId. Choosing a list item loads that
 * part into the fields. New, Duplicate, Delete and Save change the library's collection, save the
 * whole library at once, and rebuild the list, reselecting the affected part by Id. Field text
 * reaches the part only on Save, so unsaved edits are lost when another part is selected.
 * Dimensions are inches in invariant culture, and blank or non-positive entries are stored as
 * zero.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Label Stock manager. Edits the shared <see cref="LabelCatalogPart"/> library and saves it.
    /// </summary>
    public partial class LabelStockPanel : UserControl
    {
        /// <summary>
        /// This is the shared Instance, not a copy, so every change edits the collection that any
        /// other user of that Instance sees, and Save writes all of it.
        /// </summary>
        private readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;
        /// <summary>
        /// Id of the part shown in the fields. Duplicate, Delete and Save look the part up by this
        /// Id and return early when it is no longer in the library.
        /// </summary>
        private Guid _editingId;

        public LabelStockPanel()
        {
            InitializeComponent();
            RefreshList();
            // Setting the index raises SelectionChanged, which loads the first part into the
            // fields.
            if (PartsList.Items.Count > 0) PartsList.SelectedIndex = 0;
        }

        private void RefreshList(Guid? selectId = null)
        {
            // The null checks let the list build even without the search box or its text. Trimming
            // stops surrounding spaces from counting as filter text.
            var filter = SearchBox?.Text?.Trim() ?? "";
            // Clearing can raise SelectionChanged with nothing selected. The handler then returns
            // early, so _editingId and the fields still hold the edited part.
            PartsList.Items.Clear();
            // The sort is by family, then sleeve diameter, then part number, so the order never
            // depends on insertion order.
            foreach (var p in _library.LabelCatalogParts
                .OrderBy(p => p.Family).ThenBy(p => p.SleeveDiaIn).ThenBy(p => p.PartNumber))
            {
                // A part is kept when the filter is empty or any of the four fields contains it,
                // ignoring case; a null field counts as no match. For example, "perma" keeps a
                // part of family PermaSleeve even if its number and description lack it.
                if (filter.Length > 0
                    && !(p.PartNumber?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                    && !(p.Series?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                    && !(p.Description?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                    && !(p.Family?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false))
                    continue;

                // Tag holds the part Id, which the selection handler and the reselection below use
                // to find the part. The tooltip shows sizes to at most three decimals, such as
                // 1.5" × 0.5".
                PartsList.Items.Add(new ListBoxItem
                {
                    Content = p.PartNumber + "  ·  " + p.Description,
                    Tag = p.Id,
                    Padding = new Thickness(6, 4, 6, 4),
                    ToolTip = $"{p.Family} ({p.Series})  {p.LabelWidthIn:0.###}\" × {p.LabelHeightIn:0.###}\""
                              + (string.IsNullOrEmpty(p.GaugeRange) ? "" : "  ·  " + p.GaugeRange),
                });
            }

            // If the part to reselect is filtered out, nothing is selected, but the fields and
            // _editingId stay on that part.
            if (selectId != null)
            {
                foreach (ListBoxItem item in PartsList.Items)
                    if ((Guid)item.Tag == selectId.Value) { PartsList.SelectedItem = item; return; }
            }
        }

        /// <summary>
        /// Passing _editingId keeps the edited part selected while it still matches the filter.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshList(_editingId);

        private void PartsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(PartsList.SelectedItem is ListBoxItem item)) return;
            var part = _library.LabelCatalogParts.FirstOrDefault(p => p.Id == (Guid)item.Tag);
            if (part == null) return;
            _editingId = part.Id;
            LoadPart(part);
        }

        private void LoadPart(LabelCatalogPart p)
        {
            PartNumberBox.Text = p.PartNumber;
            SeriesBox.Text = p.Series;
            FamilyCombo.Text = p.Family;
            // Any BaseStyle other than "Flag" shows as the first entry, which ApplyControls writes
            // back as "Sleeve".
            BaseStyleCombo.SelectedIndex = (p.BaseStyle == "Flag") ? 1 : 0;
            PrintersBox.Text = p.Printers;
            DescriptionBox.Text = p.Description;
            EquivalentsBox.Text = p.Equivalents;
            ColorBox.Text = p.Color;
            LabelWBox.Text = FormatIn(p.LabelWidthIn);
            LabelHBox.Text = FormatIn(p.LabelHeightIn);
            // A zero optional measurement shows as blank rather than "0", and ParseIn reads blank
            // back as zero.
            PrintWBox.Text = p.PrintAreaWidthIn > 0 ? FormatIn(p.PrintAreaWidthIn) : "";
            PrintHBox.Text = p.PrintAreaHeightIn > 0 ? FormatIn(p.PrintAreaHeightIn) : "";
            SleeveDiaBox.Text = p.SleeveDiaIn > 0 ? FormatIn(p.SleeveDiaIn) : "";
            MinDiaBox.Text = p.MinWireDiaIn > 0 ? FormatIn(p.MinWireDiaIn) : "";
            MaxDiaBox.Text = p.MaxWireDiaIn > 0 ? FormatIn(p.MaxWireDiaIn) : "";
            GaugeRangeBox.Text = p.GaugeRange;
            BuiltInText.Text = p.IsBuiltIn
                ? "Built-in seed part — dimensions from the Brady catalog. Edits are yours to make and are kept."
                : "";
        }

        /// <summary>
        /// Invariant culture makes the decimal point round-trip with ParseIn whatever the user's
        /// culture: 0.5 gives "0.5" and 1.0 gives "1".
        /// </summary>
        private static string FormatIn(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static double ParseIn(string text)
        {
            // Empty, unparseable, zero and negative text all become 0. Writing the test as !(v >
            // 0) also sends NaN to 0.
            if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !(v > 0)) return 0;
            return v;
        }

        private void ApplyControls(LabelCatalogPart p)
        {
            p.PartNumber = PartNumberBox.Text.Trim();
            p.Series = SeriesBox.Text.Trim();
            // A blank family is stored as PermaSleeve.
            p.Family = string.IsNullOrWhiteSpace(FamilyCombo.Text) ? "PermaSleeve" : FamilyCombo.Text.Trim();
            p.BaseStyle = (BaseStyleCombo.SelectedIndex == 1) ? "Flag" : "Sleeve";
            p.Printers = PrintersBox.Text.Trim();
            p.Description = DescriptionBox.Text.Trim();
            p.Equivalents = EquivalentsBox.Text.Trim();
            p.Color = ColorBox.Text.Trim();
            p.LabelWidthIn = ParseIn(LabelWBox.Text);
            p.LabelHeightIn = ParseIn(LabelHBox.Text);
            p.PrintAreaWidthIn = ParseIn(PrintWBox.Text);
            p.PrintAreaHeightIn = ParseIn(PrintHBox.Text);
            p.SleeveDiaIn = ParseIn(SleeveDiaBox.Text);
            p.MinWireDiaIn = ParseIn(MinDiaBox.Text);
            p.MaxWireDiaIn = ParseIn(MaxDiaBox.Text);
            p.GaugeRange = GaugeRangeBox.Text.Trim();
        }

        private void NewPart_Click(object sender, RoutedEventArgs e)
        {
            // The placeholder part is added and saved at once. It is then reselected so it loads,
            // unless the current filter hides "NEW-PART".
            var p = new LabelCatalogPart
            {
                PartNumber = "NEW-PART",
                Description = "New label part",
                LabelWidthIn = 1.000,
                LabelHeightIn = 0.500,
            };
            _library.LabelCatalogParts.Add(p);
            _library.Save();
            RefreshList(p.Id);
            StatusText.Text = "New part created";
        }

        private void DuplicatePart_Click(object sender, RoutedEventArgs e)
        {
            var src = _library.LabelCatalogParts.FirstOrDefault(p => p.Id == _editingId);
            if (src == null) return;
            // The clone copies the part's saved state, not unsaved field edits. It gets a fresh Id
            // so Id lookups can tell it from the source, and it is marked as not built-in.
            var copy = src.Clone();
            copy.Id = Guid.NewGuid();
            copy.PartNumber = copy.PartNumber + "-COPY";
            copy.IsBuiltIn = false;
            _library.LabelCatalogParts.Add(copy);
            _library.Save();
            RefreshList(copy.Id);
            StatusText.Text = "Part duplicated";
        }

        private void DeletePart_Click(object sender, RoutedEventArgs e)
        {
            var part = _library.LabelCatalogParts.FirstOrDefault(p => p.Id == _editingId);
            if (part == null) return;
            // Only Yes deletes; any other answer leaves the library untouched.
            if (ThemedMessageBox.Show($"Delete part '{part.PartNumber}'?", "Delete Part",
                    MessageBoxButton.YesNo, Window.GetWindow(this)) != MessageBoxResult.Yes) return;
            _library.LabelCatalogParts.Remove(part);
            _library.Save();
            // _editingId still names the removed part. Selecting the first item reloads the
            // fields; with an empty list, the fields keep the deleted part and the handlers find
            // nothing.
            RefreshList();
            if (PartsList.Items.Count > 0) PartsList.SelectedIndex = 0;
            StatusText.Text = "Part deleted";
        }

        private void SavePart_Click(object sender, RoutedEventArgs e)
        {
            var part = _library.LabelCatalogParts.FirstOrDefault(p => p.Id == _editingId);
            if (part == null) return;
            // Only here do the field values reach the part, and bad numbers are quietly stored as
            // 0 by ParseIn.
            ApplyControls(part);
            _library.Save();
            RefreshList(part.Id);
            StatusText.Text = $"Saved '{part.PartNumber}'";
        }

        /// <summary>Refreshes the list from the shared library, keeping the part being edited selected.</summary>
        public void RefreshParts() => RefreshList(_editingId);
    }
}
