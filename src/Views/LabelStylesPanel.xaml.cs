/*
 * Edits the branch label styles held by the shared connector library service. The panel shows a
 * list of saved styles, controls for editing one of them, a catalog part picker and a live
 * preview. Picking a style clones it into _editing, so control changes alter only that copy until
 * Save writes a fresh clone back over the library entry with the same id. The _isLoading flag
 * makes change handlers return early while code fills the controls. Field_Changed is where edits
 * converge: it copies the controls into the working copy, refills the catalog list when the base
 * style changes, relabels the size boxes and redraws the preview. New, duplicate, delete and
 * set-default change the library directly and save it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class LabelStylesPanel : UserControl
    {
        /// <summary>
        /// Raised when the open-catalog button is clicked; the panel does not handle the request
        /// itself.
        /// </summary>
        public event Action? StockTabRequested;

        private readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;
        /// <summary>
        /// Working copy of the selected style. It is null before the first selection and after a
        /// delete, and most handlers return early while it is null.
        /// </summary>
        private BranchLabelStyle? _editing;
        /// <summary>
        /// Id of the library entry the working copy came from; Save, Delete and SetDefault look the
        /// entry up by this id.
        /// </summary>
        private Guid _editingSourceId;
        /// <summary>
        /// Starts true so change handlers fired while InitializeComponent builds the controls
        /// return early.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Base style the catalog combo was last filled for; Field_Changed compares against it to
        /// detect a switch between Sleeve and Flag.
        /// </summary>
        private string? _lastPopulatedBaseStyle;

        public LabelStylesPanel()
        {
            InitializeComponent();
            RefreshStylesList();
            // Setting the index raises StylesList_SelectionChanged, which clones the first style
            // into _editing and loads the controls.
            if (StylesList.Items.Count > 0) StylesList.SelectedIndex = 0;
            _isLoading = false;
            // On the first call the canvas may have no layout size yet, so UpdatePreview falls
            // back to its default dimensions.
            UpdatePreview();
        }

        private void RefreshStylesList(Guid? selectId = null)
        {
            // Saves and restores the flag rather than clearing it, so a call made during a load
            // does not re-enable the change handlers too early.
            bool wasLoading = _isLoading; _isLoading = true;
            StylesList.Items.Clear();
            foreach (var s in _library.BranchLabelStyles)
            {
                bool isDefault = s.Id == _library.DefaultBranchLabelStyleId;
                // The Tag holds the style id that the selection and refresh code match on; the
                // default style gets a trailing dot marker.
                var item = new ListBoxItem { Content = isDefault ? $"{s.Name}  ●" : s.Name, Tag = s.Id, Padding = new Thickness(6, 4, 6, 4) };
                StylesList.Items.Add(item);
            }
            // If selectId matches no item, the list is left with nothing selected, because
            // clearing the items dropped the old selection.
            if (selectId != null)
                foreach (ListBoxItem it in StylesList.Items)
                    if ((Guid)it.Tag == selectId) { StylesList.SelectedItem = it; break; }
            _isLoading = wasLoading;
        }

        private void StylesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StylesList.SelectedItem is not ListBoxItem item) return;
            // A Tag with no matching library entry leaves the current working copy and controls
            // untouched.
            var src = _library.BranchLabelStyles.FirstOrDefault(s => s.Id == (Guid)item.Tag);
            if (src == null) return;
            _editingSourceId = src.Id;
            // The clone's id is reset to the source id so the working copy keeps the entry's
            // identity.
            _editing = src.Clone();
            _editing.Id = src.Id;
            // LoadControlsFromStyle sets _isLoading to false when it finishes, whatever it was
            // before.
            LoadControlsFromStyle(_editing);
            UpdatePreview();
        }

        // ---------------------------------------------------------- catalog parts

        private void PopulateCatalogParts()
        {
            bool wasLoading = _isLoading; _isLoading = true;
            // With no working copy the list is built for Sleeve parts.
            var baseStyle = _editing?.BaseStyle ?? "Sleeve";
            _lastPopulatedBaseStyle = baseStyle;
            CatalogPartCombo.Items.Clear();
            // An empty tag stands for no catalog part; the "AUTO" entry is offered only for
            // sleeves.
            CatalogPartCombo.Items.Add(new ComboBoxItem { Content = "None (custom size)", Tag = "" });
            if (baseStyle == "Sleeve")
                CatalogPartCombo.Items.Add(new ComboBoxItem
                {
                    Content = "Auto-suggest from bundle",
                    Tag = "AUTO",
                    ToolTip = "The painter estimates the bundle diameter from its wires and picks the smallest catalog sleeve that fits",
                });
            // Only parts of the current base style are listed, ordered by sleeve diameter and then
            // by part number.
            foreach (var part in _library.LabelCatalogParts
                .Where(p => p.BaseStyle == baseStyle)
                .OrderBy(p => p.SleeveDiaIn).ThenBy(p => p.PartNumber))
            {
                CatalogPartCombo.Items.Add(new ComboBoxItem
                {
                    Content = part.DisplayName,
                    Tag = part.PartNumber,
                    ToolTip = $"{part.Family} ({part.Series})  {part.LabelWidthIn:0.###}\" × {part.LabelHeightIn:0.###}\"" +
                              (string.IsNullOrEmpty(part.GaugeRange) ? "" : "  ·  " + part.GaugeRange),
                });
            }
            // Select from the model directly, so a saved part is shown even
            // without a SelectionChanged round trip.
            var wanted = _editing?.AutoSuggestBradySize == true
                ? "AUTO"
                : _editing?.BradyPartNumber ?? "";
            // Index 0 is selected first, so a saved part number that is no longer in the catalog
            // shows as None while the model still holds it.
            CatalogPartCombo.SelectedIndex = 0;
            foreach (ComboBoxItem item in CatalogPartCombo.Items)
                if (item.Tag as string == wanted) { CatalogPartCombo.SelectedItem = item; break; }
            _isLoading = wasLoading;
        }

        /// <summary>
        /// Sizing a sleeve from the catalog fills the W×H boxes with the part's
        /// length × thickness. "Auto-suggest" sets the engine flag instead and
        /// leaves the sizes to be worked out per bundle.
        /// </summary>
        private void CatalogPart_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic refills of the combo return here, so they never overwrite the model.
            if (_isLoading || _editing == null) return;
            var tag = (CatalogPartCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

            if (tag == "AUTO")
            {
                // The part number is cleared because auto-sizing picks a part per bundle.
                _editing.AutoSuggestBradySize = true;
                _editing.BradyPartNumber = "";
                StatusText.Text = "Painter will size each sleeve from its bundle's wires";
            }
            else if (tag.Length > 0)
            {
                _editing.AutoSuggestBradySize = false;
                _editing.BradyPartNumber = tag;
                var part = _library.LabelCatalogParts.FirstOrDefault(p => p.PartNumber == tag);
                if (part != null)
                {
                    // Catalog sizes are in points and the boxes take inches, so 144 points shows
                    // as "2"; ApplyControlsToStyle multiplies back by 72.
                    WidthInBox.Text  = (part.EffectiveWidthPts / 72.0).ToString("0.###");
                    HeightInBox.Text = (part.EffectiveHeightPts / 72.0).ToString("0.###");
                    StatusText.Text = $"Sized to {part.PartNumber} ({part.LabelWidthIn:0.###}\" × {part.LabelHeightIn:0.###}\")";
                }
            }
            else
            {
                // None clears both catalog settings but leaves the size boxes as they are, so the
                // last size becomes a custom size.
                _editing.AutoSuggestBradySize = false;
                _editing.BradyPartNumber = "";
            }
            // ApplyControlsToStyle does not touch the catalog fields, so the values set above
            // survive this call.
            Field_Changed(sender, e);
        }

        private void OpenCatalog_Click(object sender, RoutedEventArgs e) => StockTabRequested?.Invoke();

        /// <summary>The catalog editor saved — re-populate flag sizes and heat shrink entries the painter can pick from.</summary>
        public void RefreshCatalogParts() => PopulateCatalogParts();

        // ---------------------------------------------------------- controls

        private void LoadControlsFromStyle(BranchLabelStyle s)
        {
            // Set before any control changes so the handlers each assignment triggers return
            // early.
            _isLoading = true;
            NameBox.Text = s.Name;
            // Any base style other than "Flag" selects the first entry, Sleeve.
            BaseStyleCombo.SelectedIndex = s.BaseStyle == "Flag" ? 1 : 0;
            TemplateBox.Text = s.TextTemplate;
            SelectComboItem(FontFamilyCombo, s.FontFamily);
            // The size is truncated for matching, so 10.5 selects the "10" entry.
            SelectComboItem(FontSizeCombo, ((int)s.FontSize).ToString());
            SelectComboItem(FontWeightCombo, s.FontWeight);
            BgColorBox.Text = s.BackgroundColor;
            BorderColorBox.Text = s.BorderColor;
            TextColorBox.Text = s.TextColor;
            BorderWidthSlider.Value = s.BorderWidth;
            SelectComboItem(BorderStyleCombo, s.BorderStyle);
            CornerRadiusSlider.Value = s.CornerRadius;
            TextOffsetSlider.Value = s.TextOffsetY;
            FitTextCheck.IsChecked = s.FitText;
            SelectComboItem(LabelSizeCombo, s.LabelSize);
            LeaderLineCheck.IsChecked = s.ShowLeaderLine;
            // Stored points become inches, so 36 shows as "0.5"; zero or less shows blank, meaning
            // auto size.
            WidthInBox.Text = s.CustomWidth > 0 ? (s.CustomWidth / 72).ToString("0.###") : "";
            HeightInBox.Text = s.CustomHeight > 0 ? (s.CustomHeight / 72).ToString("0.###") : "";
            // PopulateCatalogParts restores _isLoading to true here, so selecting the saved part
            // does not fire CatalogPart_Changed into the model.
            PopulateCatalogParts();
            _isLoading = false;
        }

        private static void SelectComboItem(ComboBox combo, string value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Items match by their displayed text, ignoring case.
                if (combo.Items[i] is ComboBoxItem ci && string.Equals(ci.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i; return;
                }
            }
            // With no match the previous selection stays; the first item is chosen only when
            // nothing is selected.
            if (combo.Items.Count > 0 && combo.SelectedIndex < 0) combo.SelectedIndex = 0;
        }

        private void ApplyControlsToStyle(BranchLabelStyle s)
        {
            // A blank name is stored as "Unnamed Style"; other names are trimmed.
            s.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Unnamed Style" : NameBox.Text.Trim();
            s.BaseStyle = BaseStyleCombo.SelectedIndex == 1 ? "Flag" : "Sleeve";
            s.TextTemplate = TemplateBox.Text;
            s.FontFamily = (FontFamilyCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Ubuntu Mono";
            // If the selected size does not parse, the style keeps its previous font size.
            if (double.TryParse((FontSizeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString(), out double fs)) s.FontSize = fs;
            s.FontWeight = (FontWeightCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Regular";
            s.BackgroundColor = BgColorBox.Text.Trim();
            s.BorderColor = BorderColorBox.Text.Trim();
            s.TextColor = TextColorBox.Text.Trim();
            s.BorderWidth = BorderWidthSlider.Value;
            s.BorderStyle = (BorderStyleCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Solid";
            s.CornerRadius = CornerRadiusSlider.Value;
            s.TextOffsetY = TextOffsetSlider.Value;
            s.FitText = FitTextCheck.IsChecked == true;
            s.LabelSize = (LabelSizeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1/4";
            s.ShowLeaderLine = LeaderLineCheck.IsChecked == true;
            // Inches become points, so 0.5 in is stored as 36; blank, unparsable or non-positive
            // input stores 0 for auto size.
            s.CustomWidth = double.TryParse(WidthInBox.Text, out double w) && w > 0 ? w * 72.0 : 0;
            s.CustomHeight = double.TryParse(HeightInBox.Text, out double h) && h > 0 ? h * 72.0 : 0;
        }

        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while controls are filled by code or no style is selected.
            if (_isLoading || _editing == null) return;
            ApplyControlsToStyle(_editing);

            // A different base style invalidates a sized catalog pick: width +
            // height swap roles, and a heat shrink's oversize table no longer
            // applies to a flag tag.
            if (_editing.BaseStyle != _lastPopulatedBaseStyle)
            {
                // Clearing the part number also clears the match PopulateCatalogParts looks for,
                // so the combo falls back to None or Auto.
                _editing.BradyPartNumber = "";
                // Auto-suggest is kept only when the new base style is Sleeve, the only style
                // whose list offers it.
                if (_editing.BaseStyle != "Sleeve") _editing.AutoSuggestBradySize = false;
                // Refilling also records the new base style in _lastPopulatedBaseStyle, so this
                // branch runs once per switch.
                PopulateCatalogParts();
            }

            FlagOptionsPanel.Visibility = _editing.BaseStyle == "Flag" ? Visibility.Visible : Visibility.Collapsed;

            // A band's length runs along its text, so the width box holds its length.
            bool sleeve = _editing.BaseStyle == "Sleeve";
            WidthFieldLabel.Text = sleeve ? "Length (in)" : "Width (in)";
            HeightFieldLabel.Text = sleeve ? "Thickness (in)" : "Height (in)";
            DimsHintText.Text = sleeve
                ? "Length runs ALONG the band (the text direction); thickness is across it. Blank = auto size; when set, the box is fixed and oversize print shrinks to fit."
                : "Width and height of the hanging tag. Blank = auto size; when set, the box is fixed and oversize print shrinks to fit.";
            UpdatePreview();
        }

        private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The text blocks are checked for null because slider values set in XAML can raise
            // this event before later elements are created.
            if (BorderWidthText != null) BorderWidthText.Text = $"{BorderWidthSlider.Value:F1}";
            if (CornerRadiusText != null) CornerRadiusText.Text = $"{CornerRadiusSlider.Value:F0}";
            if (TextOffsetText != null) TextOffsetText.Text = $"{TextOffsetSlider.Value:F0}";
            Field_Changed(sender, e);
        }

        // ---------------------------------------------------------- preview

        private static Color ParseColorSafe(string? hex, Color fallback)
        {
            // Any unparsable color string falls back to the given color instead of throwing.
            try { if (!string.IsNullOrWhiteSpace(hex)) return (Color)ColorConverter.ConvertFromString(hex); } catch { }
            return fallback;
        }

        /// <summary>Template with {DEST}/{WIRE} swapped for sample values for a realistic preview.</summary>
        private string SampleText() =>
            (string.IsNullOrWhiteSpace(_editing?.TextTemplate) ? "TO {DEST}" : _editing!.TextTemplate)
            .Replace("{DEST}", "J3").Replace("{WIRE}", "W001").Replace("|", "\n");

        private void UpdatePreview()
        {
            // The canvas is null while InitializeComponent is still running.
            if (_editing == null || PreviewCanvas == null) return;
            PreviewCanvas.Children.Clear();

            BgSwatch.Background = new SolidColorBrush(ParseColorSafe(_editing.BackgroundColor, Colors.White));
            BorderSwatch.Background = new SolidColorBrush(ParseColorSafe(_editing.BorderColor, Colors.Black));
            TextSwatch.Background = new SolidColorBrush(ParseColorSafe(_editing.TextColor, Colors.Black));

            // Before layout the canvas reports zero size, so a 500 by 148 area is assumed.
            double cw = PreviewCanvas.ActualWidth > 0 ? PreviewCanvas.ActualWidth : 500;
            double ch = PreviewCanvas.ActualHeight > 0 ? PreviewCanvas.ActualHeight : 148;
            double cx = cw / 2, cy = ch / 2;

            // The bundle it would paint onto.
            var sample = new Line
            {
                X1 = 8, Y1 = cy, X2 = cw - 8, Y2 = cy,
                Stroke = new SolidColorBrush(Color.FromRgb(30, 30, 30)), StrokeThickness = 7,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            };
            PreviewCanvas.Children.Add(sample);

            // Build a same-style label and let BranchLabelVisualFactory render
            // it, so this preview cannot drift from the real label.
            var label = new BranchLabel { Name = SampleText() };
            // The sample label takes its look from the working copy, so unsaved edits appear in
            // the preview.
            _editing.ApplyTo(label);

            // LabelStyle is set by ApplyTo from the style, so this branch follows the chosen base
            // style.
            if (label.LabelStyle == "Sleeve")
            {
                // A heat shrink is a tube: its length runs ALONG the band, so
                // it lies along the bundle, centred on it.
                label.Rotation = 0;
                // The built element's Width and Height place it centred on the bundle line.
                var tag = BranchLabelVisualFactory.Build(label);
                double tw = tag.Width, th = tag.Height;
                Canvas.SetLeft(tag, cx - tw / 2);
                Canvas.SetTop(tag, cy - th / 2);
                PreviewCanvas.Children.Add(tag);
            }
            else
            {
                label.Rotation = 0;
                var flag = BranchLabelVisualFactory.Build(label);
                double fw = flag.Width, fh = flag.Height;

                // A flag taller than the preview is scaled down to fit it.
                // The scale never exceeds 1. A flag 296 high in a 148-high canvas gives (148 − 12)
                // / 296 ≈ 0.46.
                double k = Math.Min(1, (ch - 12) / fh);
                // The unscaled flag is shown when it already fits.
                FrameworkElement shown = flag;
                if (k < 1)
                {
                    // The Viewbox shrinks the flag to k times its size, and the placement below
                    // uses that scaled size.
                    shown = new Viewbox { Width = fw * k, Height = fh * k, Child = flag };
                }
                Canvas.SetLeft(shown, cx - fw * k / 2);
                Canvas.SetTop(shown, cy - fh * k / 2);
                PreviewCanvas.Children.Add(shown);
            }
        }

        // --------------------------------------------------- library actions

        private void NewStyle_Click(object sender, RoutedEventArgs e)
        {
            // The new style is added and saved at once, then selected, which loads it into the
            // controls.
            var s = new BranchLabelStyle { Name = "New Style" };
            _library.BranchLabelStyles.Add(s);
            _library.Save();
            RefreshStylesList(s.Id);
            StatusText.Text = "New style created";
        }

        private void DuplicateStyle_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null) return;
            // The clone is taken from the working copy, so unsaved edits go into the duplicate
            // while the original entry keeps its stored values.
            var copy = _editing.Clone();
            copy.Name = copy.Name + " (Copy)";
            _library.BranchLabelStyles.Add(copy);
            _library.Save();
            RefreshStylesList(copy.Id);
            StatusText.Text = "Style duplicated";
        }

        private void DeleteStyle_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null) return;
            // The entry is found by the source id, since the working copy is a separate object.
            var source = _library.BranchLabelStyles.FirstOrDefault(s => s.Id == _editingSourceId);
            if (source == null) return;
            if (ThemedMessageBox.Show($"Delete style '{source.Name}'?", "Delete Style",
                    MessageBoxButton.YesNo, Window.GetWindow(this)) != MessageBoxResult.Yes) return;
            _library.BranchLabelStyles.Remove(source);
            // Deleting the default makes the first remaining style the default, or none if the
            // list is now empty.
            if (_library.DefaultBranchLabelStyleId == source.Id)
                _library.DefaultBranchLabelStyleId = _library.BranchLabelStyles.FirstOrDefault()?.Id;
            _library.Save();
            // The working copy is dropped first so the handlers do nothing if no style is left to
            // select.
            _editing = null;
            RefreshStylesList();
            if (StylesList.Items.Count > 0) StylesList.SelectedIndex = 0;
            StatusText.Text = "Style deleted";
        }

        private void SetDefault_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null) return;
            // Only the default id is saved; unsaved control edits are not written to the library.
            _library.DefaultBranchLabelStyleId = _editingSourceId;
            _library.Save();
            // Reselecting the entry raises SelectionChanged, which clones the stored style again
            // and replaces any unsaved edits in the controls.
            RefreshStylesList(_editingSourceId);
            StatusText.Text = $"'{_editing.Name}' is now the painter default";
        }

        private void SaveStyle_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null) return;
            ApplyControlsToStyle(_editing);
            var existing = _library.BranchLabelStyles.FirstOrDefault(s => s.Id == _editingSourceId);
            // If the source entry is gone from the library, nothing is stored, although the
            // library is still saved.
            if (existing != null)
            {
                int idx = _library.BranchLabelStyles.IndexOf(existing);
                // A fresh clone goes into the library so the stored entry and the working copy are
                // separate objects and later edits do not leak into the library unsaved.
                var copy = _editing.Clone(); copy.Id = _editingSourceId;
                _library.BranchLabelStyles[idx] = copy;
            }
            _library.Save();
            RefreshStylesList(_editingSourceId);
            StatusText.Text = $"Saved '{_editing.Name}'";
        }
    }
}
