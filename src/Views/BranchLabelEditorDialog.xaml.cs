using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Branch label editor.
///
/// * Preview fills its column and shows the label at the zoom it fits.
/// * Picking a catalog part moves the Band Width/Height sliders to that part's printed size;
///   the label type (Sleeve vs Flag) filters which parts are listed.
/// * Plain Text / Wire Fields: one text that prints as typed, or rows filled in from the
///   wire (text, barcode, QR code).
/// </summary>
public partial class BranchLabelEditorDialog : Window
{
    /// <summary>
    /// Preference key for whether "More options" starts expanded; it is kept across dialogs, not
    /// per label.
    /// </summary>
    private const string MoreOptionsKey = "branchLabelEditor.showMoreOptions";

    private readonly BranchLabel _label;
    // What the label was when the dialog opened; Cancel puts the shared object back to exactly this.
    private BranchLabel _baseline;
    /// <summary>
    /// True while the part list is rebuilt or the label type is set during load. The combo events
    /// that fire then must not reach Changed.
    /// </summary>
    private bool _loadingParts;
    // True once the editor has written a change into the shared object itself.
    private bool _touched;
    /// <summary>
    /// The template box the cursor was last in, so Insert Field knows where to type. Every
    /// RebuildRows recreates the boxes and resets it.
    /// </summary>
    private TextBox? _lastTemplateBox;
    private int _fontSizeIndexAtLoad;

    public BranchLabel ResultLabel => _label;
    public bool WasDeleted { get; private set; }
    public bool Committed { get; private set; }

    /// <summary>(rendered) — the harness refreshes the wire art. A revert calls it with rendered:true.</summary>
    public event System.Action<bool>? LiveChanged;
    /// <summary>The live label was changed and committed (Apply and OK) — the harness writes the job.</summary>
    public event System.Action? Applied;
    /// <summary>The wire the harness knows about, empty if there is none. A method rather than a snapshot
    /// so the token chips follow the dropdown without rebuilding the editor.</summary>
    public Func<BranchLabel, LabelTokenContext>? TokenContext { get; set; }

    public BranchLabelEditorDialog(BranchLabel existing, bool isNew = false)
    {
        InitializeComponent();
        _label = existing;
        // Taken before any control can write through, so it holds the label exactly as it was
        // passed in.
        _baseline = HarnessSnapshot.Copy(existing);
        DeleteBtn.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
        // This raises Expanded while _loading is still true from its initializer, so
        // MoreOptions_Toggled does not save the preference again.
        MoreOptionsExpander.IsExpanded = UiPreferences.GetBool(MoreOptionsKey, false);
        LoadValues();
        _loading = false;
        // LoadValues leaves no preview, because UpdatePreview returns early while _loading is set.
        UpdatePreview();
        // Close (X) or O/S cancel never reaches Cancel_Click and the live label kept every change.
        // Deleting on purpose is not a cancel: WasDeleted is true then.
        Closed += (_, __) => { if (!WasDeleted) RevertUnsaved(); };
    }

    private bool _loading = true;
    private List<LabelRow> _rows = new();
    private bool _liveRows = true;
    private bool _fontSizeExact = true;

    private void LoadValues()
    {
        _loading = true;

        // Saved labels carry their name as two lines. One editable name and one function,
        // the same way the wire label splits a builder's description.
        string flat = (_label.Name ?? "").Replace("\n", " ").Trim();
        // Example: Designator "B1" and Name "Main\nPower" give "B1  ·  Main Power". With no
        // designator and no name, the header reads "Branch Label".
        HeaderText.Text = string.IsNullOrEmpty(_label.Designator)
            ? (flat.Length > 0 ? flat : "Branch Label")
            : (flat.Length > 0 ? $"{_label.Designator}  ·  {flat}" : _label.Designator);
        var nameLines = (_label.Name ?? "").Split('\n');
        ComponentNameBox.Text = nameLines.Length > 0 ? nameLines[0] : "";
        // Lines after the first are joined into the function, so "A\nB\nC" gives name "A" and
        // function "B C".
        FunctionBox.Text = nameLines.Length > 1
            ? string.Join(" ", nameLines.Skip(1)).Trim()
            : "";
        DesignatorBox.Text = _label.Designator;
        DescriptionBox.Text = _label.Description;

        // Rows: what this label carries now, as editable lines. The wire picked the mode, but it
        // is never forced — switch it off and the text prints as it is now.
        _rows = LabelContent.Rows(_label);
        _liveRows = LabelContent.IsLive(_label);
        RebuildRows();

        PopulateColorCombo(BgColorCombo, _label.BackgroundColor);
        PopulateColorCombo(TextColorCombo, _label.TextColor);
        PopulateColorCombo(BorderColorCombo, _label.BorderColor);
        FontFamilyCombo.Items.Clear();
        var families = FontChoices.ToList();
        // A saved font that is not in the list goes at the top, so it stays selected and is
        // written back unchanged.
        if (!string.IsNullOrEmpty(_label.FontFamily) && !families.Contains(_label.FontFamily))
            families.Insert(0, _label.FontFamily);
        foreach (var family in families) FontFamilyCombo.Items.Add(family);
        // A label with no font shows the first choice, and OK saves that choice.
        FontFamilyCombo.SelectedItem = string.IsNullOrEmpty(_label.FontFamily)
            ? families[0]
            : _label.FontFamily;
        // Any weight other than Regular or Bold shows as SemiBold, and WriteTo saves it as
        // "SemiBold".
        FontWeightCombo.SelectedIndex = _label.FontWeight switch
        {
            "Regular" => 0,
            "Bold" => 2,
            _ => 1  // SemiBold
        };

        SelectClosestFontSize(_label.FontSize);
        SelectBorderStyle(_label.BorderStyle);
        BorderWidthSlider.Value = _label.BorderWidth;
        CornerRadiusSlider.Value = _label.CornerRadius;
        TextOffsetSlider.Value = _label.TextOffsetY;
        TextOffsetXSlider.Value = _label.TextOffsetX;
        SelectTextRotation(_label.TextRotation);

        // Snap ticks would otherwise move a value that is no longer on one.
        SetSliderExact(BandWidthSlider, _label.BandWidth);
        SetSliderExact(BandHeightSlider, _label.BandHeight);
        SetSliderExact(RotationSlider, _label.Rotation);
        ShowLeaderLineCheck.IsChecked = _label.ShowLeaderLine;
        FitTextCheck.IsChecked = _label.FitText;
        FontSizeCombo.IsEnabled = !_label.FitText;

        // Label type and catalog part must use the same numbers as the preview and Save: the
        // catalog's sleeve/flag series belong to a type.
        _loadingParts = true;
        // The guard keeps LabelType_Changed from rebuilding the part list halfway through the
        // load.
        LabelTypeCombo.SelectedIndex = _label.LabelStyle == "Flag" ? 1 : 0;
        _loadingParts = false;
        // This must run after the type is set, because the list is filtered by
        // GetSelectedLabelType.
        PopulateBradyParts();   // re-selects from _label.BradyPartNumber

        UpdateSliderLabels();
        _loading = false;
    }

    /// <summary>
    /// Plain Text or Wire Fields is decided only by whether any rows exist. Removing the last row
    /// switches back to plain text, which prints whatever the Name and Function boxes hold.
    /// </summary>
    private bool UsesRows => _rows.Count > 0;

    private Button SmallButton(string text, string tip, System.Action click)
    {
        var b = new Button
        {
            Content = text,
            FontSize = 11,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 6),
            ToolTip = tip
        };
        b.Click += (_, __) => click();
        return b;
    }

    private void RebuildRows()
    {
        PlainTextPanel.Visibility = UsesRows ? Visibility.Collapsed : Visibility.Visible;
        RowsPanel.Visibility = UsesRows ? Visibility.Visible : Visibility.Collapsed;
        RowsPanel.Children.Clear();
        RowButtonsPanel.Children.Clear();
        // 108 matches the label column of the grids below, so in plain text mode the buttons line
        // up with the input fields.
        RowButtonsPanel.Margin = new Thickness(UsesRows ? 0 : 108, 0, 0, 0);
        _lastTemplateBox = null;

        foreach (var row in _rows)
        {
            // The handlers change this row object in place. _rows and the controls stay in step
            // until the next rebuild.
            var captured = row;
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };

            var kind = new ComboBox { Width = 92, FontSize = 12, ToolTip = "What this row prints" };
            kind.Items.Add(new ComboBoxItem { Content = "Text", Tag = "text" });
            kind.Items.Add(new ComboBoxItem { Content = "Barcode", Tag = "barcode", ToolTip = "Code 128" });
            kind.Items.Add(new ComboBoxItem { Content = "QR code", Tag = "qrCode" });
            kind.SelectedIndex = row.Kind switch { "barcode" => 1, "qrCode" => 2, _ => 0 };
            kind.SelectionChanged += (_, __) =>
            {
                captured.Kind = (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "text";
                // A code row with no template would carry nothing, so it gets the wire number.
                if (captured.IsCode && string.IsNullOrWhiteSpace(captured.Template))
                    captured.Template = "{WIRE}";
                // The size box and the tooltips depend on IsCode, so the row is rebuilt. This also
                // replaces the combo whose event is running.
                RebuildRows();
                Changed();
            };
            panel.Children.Add(kind);

            var template = new TextBox
            {
                Width = 216,
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 12,
                Margin = new Thickness(6, 0, 0, 0),
                Text = row.Template,
                ToolTip = row.IsCode
                    ? "What the code carries. Fields in braces, such as {WIRE}, are filled in from the wire."
                    : "The printed line. Fields in braces, such as {DEST} or {WIRE}, are filled in from the wire."
            };
            template.TextChanged += (_, __) => { captured.Template = template.Text; Changed(); };
            template.GotKeyboardFocus += (_, __) => _lastTemplateBox = template;
            panel.Children.Add(template);

            var size = new TextBox
            {
                Width = 40,
                Padding = new Thickness(4),
                FontSize = 12,
                Margin = new Thickness(6, 0, 0, 0),
                TextAlignment = TextAlignment.Center,
                Text = row.IsCode
                    ? row.CodeSize.ToString("0.#")
                    : (row.FontSize?.ToString("0.#") ?? ""),
                ToolTip = row.IsCode
                    ? "Size of the code in points (QR edge, or barcode height)"
                    : "Font size for this row. Leave empty to use the label's font size."
            };
            size.TextChanged += (_, __) =>
            {
                // Text that does not parse, and values of zero or less, are not sizes. A code row
                // keeps its previous size. A text row falls back to the label's font size (null).
                bool ok = double.TryParse(size.Text, out var points) && points > 0;
                if (captured.IsCode)
                {
                    // Example: "2" becomes 8 for a code row and 3 for a text row; "500" becomes
                    // 200 for both.
                    if (ok) captured.CodeSize = Math.Clamp(points, 8, 200);
                }
                else
                    captured.FontSize = ok ? Math.Clamp(points, 3, 200) : null;
                Changed();
            };
            panel.Children.Add(size);

            var remove = new Button
            {
                Content = "✕",
                Width = 24,
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 11,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = "Remove this row"
            };
            // Removing the last row makes UsesRows false, so the rebuild shows the plain text
            // boxes.
            remove.Click += (_, __) => { _rows.Remove(captured); RebuildRows(); Changed(); };
            panel.Children.Add(remove);

            RowsPanel.Children.Add(panel);
        }

        if (UsesRows)
        {
            RowButtonsPanel.Children.Add(SmallButton("Add Text Row", "Add a printed line", () => AddRow("text")));
            RowButtonsPanel.Children.Add(SmallButton("Add Barcode", "Print a Code 128 barcode on this label. It carries the wire number unless you change it.", () => AddRow("barcode")));
            RowButtonsPanel.Children.Add(SmallButton("Add QR Code", "Print a QR code on this label. It carries the wire number unless you change it.", () => AddRow("qrCode")));

            // SmallButton needs an action. The menu is opened by the handler added below, which
            // needs insertBtn to exist first.
            var insertBtn = SmallButton("Insert Field ▾", "Put a wire field into the row being typed in",
                () => { });
            var menu = new ContextMenu();
            foreach (var token in LabelContent.Tokens)
            {
                var item = new MenuItem { Header = $"{token.Token}   {token.Description}" };
                var capturedToken = token.Token;
                item.Click += (_, __) => InsertToken(capturedToken);
                menu.Items.Add(item);
            }
            insertBtn.Click += (_, __) => { menu.PlacementTarget = insertBtn; menu.IsOpen = true; };
            RowButtonsPanel.Children.Add(insertBtn);

            RowButtonsPanel.Children.Add(SmallButton("Plain Text", "Drop the rows and keep the text as it prints now. Barcodes and QR codes are removed.",
                ConvertToPlainText));

            var live = new CheckBox
            {
                Content = "Live from wire",
                FontSize = 12,
                IsChecked = _liveRows,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 6),
                Foreground = (Brush)FindResource("TextPrimary"),
                ToolTip = "On: the rows refill from the wire whenever it changes. Off: the text stays as it prints now."
            };
            // The toggle only changes how the rows are saved, so the rows are not rebuilt.
            live.Checked += (_, __) => { _liveRows = true; Changed(); };
            live.Unchecked += (_, __) => { _liveRows = false; Changed(); };
            RowButtonsPanel.Children.Add(live);
        }
        else
        {
            RowButtonsPanel.Children.Add(SmallButton("Use Wire Fields",
                "Turn each printed line into a row that can use fields like {DEST} and {WIRE}",
                () =>
                {
                    ConvertToRows();
                    RebuildRows();
                    Changed();
                }));
            RowButtonsPanel.Children.Add(SmallButton("Add Barcode",
                "Print a Code 128 barcode on this label. It carries the wire number unless you change it.",
                () => AddRow("barcode")));
            RowButtonsPanel.Children.Add(SmallButton("Add QR Code",
                "Print a QR code on this label. It carries the wire number unless you change it.",
                () => AddRow("qrCode")));
        }
    }

    /// <summary>Plain Text becomes Wire Fields: the printed text becomes text rows,
    /// so nothing the user typed is lost.</summary>
    private void ConvertToRows()
    {
        // With rows already present this does nothing, so AddRow appends to the existing rows.
        if (UsesRows) return;
        var name = ComposeName();
        // An empty name becomes a single {DEST} row, so there is always something to fill from the
        // wire.
        _rows = LabelContent.RowsFromText(name.Length > 0 ? name : "{DEST}");
        _liveRows = true;
    }

    private void AddRow(string kind)
    {
        ConvertToRows();
        _rows.Add(kind == "text"
            ? new LabelRow { Template = "" }
            : new LabelRow { Kind = kind, Template = "{WIRE}", CodeSize = kind == "barcode" ? 22 : 28 });
        RebuildRows();
        Changed();
    }

    /// <summary>Adds a wire field where the text cursor is, in the row last typed in
    /// (or the first row).</summary>
    private void InsertToken(string token)
    {
        // The fallback picks the first box wider than 100. Template boxes are 216 wide and size
        // boxes are 40, so this is the first row's template.
        TextBox? target = _lastTemplateBox
            ?? RowsPanel.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<TextBox>())
                .FirstOrDefault(b => b.Width > 100);
        if (target == null) return;
        int at = target.CaretIndex;
        // Setting Text raises TextChanged, which stores the template and calls Changed.
        target.Text = target.Text.Insert(at, token);
        target.CaretIndex = at + token.Length;
        target.Focus();
    }

    private void ConvertToPlainText()
    {
        // What the rows print now becomes the printed line...
        var lines = LabelContent.PlainText(ResolveRows(Current())).Split('\n');
        _rows.Clear();
        ComponentNameBox.Text = lines.Length > 0 ? lines[0] : "";
        // As when loading, lines after the first are joined into the Function box.
        FunctionBox.Text = lines.Length > 1 ? string.Join(" ", lines.Skip(1)).Trim() : "";
        RebuildRows();
        Changed();
    }

    private List<ResolvedLabelLine> ResolveRows(BranchLabel label)
    {
        // The live toggle is part of what is being edited, not what the wire says.
        var copy = HarnessSnapshot.Copy(label);
        // Forced on only in this copy, so the rows resolve whatever the toggle says, and the label
        // being edited is untouched.
        copy.LiveContent = true;
        // With no TokenContext set, the sample context fills the fields.
        return LabelContent.ResolvedLines(copy, TokenContext?.Invoke(_label) ?? LabelTokenContext.Sample);
    }

    // ------------------------------------------------------------------
    //  Control handlers
    // ------------------------------------------------------------------

    /// <summary>
    /// Selected label type from the UI, falling back to the saved type if uninitialized.
    /// </summary>
    private string GetSelectedLabelType() => LabelTypeCombo.SelectedIndex switch
    {
        0 => "Sleeve",
        1 => "Flag",
        _ => _label.LabelStyle
    };

    private void LabelType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingParts) return;
        // The sleeve and flag series are disjoint, so both the list and the part change together.
        PopulateBradyParts();
        Changed();
    }

    private void PopulateBradyParts()
    {
        _loadingParts = true;
        BradyPartCombo.Items.Clear();
        BradyPartCombo.Items.Add(new ComboBoxItem { Content = "Custom size", Tag = "" });
        foreach (var part in ConnectorLibraryService.Instance.LabelCatalogParts
            .Where(p => p.BaseStyle == GetSelectedLabelType())
            .OrderBy(p => p.SleeveDiaIn).ThenBy(p => p.PartNumber))
        {
            BradyPartCombo.Items.Add(new ComboBoxItem
            {
                Content = part.DisplayName,
                Tag = part.PartNumber,
                ToolTip = $"{part.Family} ({part.Series})  " +
                          $"{part.LabelWidthIn:0.###}\" × {part.LabelHeightIn:0.###}\"" +
                          (string.IsNullOrEmpty(part.GaugeRange) ? "" : $"  ·  {part.GaugeRange}")
            });
        }

        // "Custom size" (tag "") is the default. A saved part number that is not in this type's
        // list stays unselected, and WriteTo then stores "".
        BradyPartCombo.SelectedIndex = 0;
        foreach (ComboBoxItem item in BradyPartCombo.Items)
            if ((item.Tag as string) == _label.BradyPartNumber)
            {
                BradyPartCombo.SelectedItem = item;
                break;
            }
        _loadingParts = false;
    }

    /// <summary>
    /// Picking "Custom size" leaves the band sliders where they are.
    /// </summary>
    private void BradyPart_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingParts) return;
        string tag = GetSelectedBradyPart();
        if (tag.Length > 0)
        {
            var part = ConnectorLibraryService.Instance.LabelCatalogParts.FirstOrDefault(p => p.PartNumber == tag);
            if (part != null)
            {
                // One slider apiece now, so the mark climbs and the percentage moves together.
                SetSliderExact(BandWidthSlider, part.EffectiveWidthPts);
                SetSliderExact(BandHeightSlider, part.EffectiveHeightPts);
            }
        }
        Changed();
    }

    private string GetSelectedBradyPart() =>
        (BradyPartCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Set a slider value without snapping the thumb to whatever tick happens to be nearest —
    /// this is for values loaded from a saved label, which stay where they were saved.
    /// </summary>
    private static void SetSliderExact(Slider slider, double value)
    {
        bool snap = slider.IsSnapToTickEnabled;
        slider.IsSnapToTickEnabled = false;
        slider.Value = value;
        // Snapping is put back, so later drags by the user still snap.
        slider.IsSnapToTickEnabled = snap;
    }

    private void PopulateColorCombo(ComboBox combo, string currentHex)
    {
        combo.Items.Clear();
        int selectedIndex = -1;
        for (int i = 0; i < ColorOptions.Length; i++)
        {
            var (name, hex) = ColorOptions[i];
            combo.Items.Add(ColorItem(name, hex));
            // Matching ignores case, so "#ffffff" selects White.
            if (hex.Equals(currentHex, StringComparison.OrdinalIgnoreCase))
                selectedIndex = i;
        }
        // A saved colour that is not in the list is added under its own hex, so it is written back
        // unchanged. An empty colour selects the first option, White.
        if (selectedIndex < 0 && !string.IsNullOrWhiteSpace(currentHex))
        {
            combo.Items.Add(ColorItem(currentHex, currentHex));
            selectedIndex = combo.Items.Count - 1;
        }
        combo.SelectedIndex = Math.Max(selectedIndex, 0);
    }

    private static ComboBoxItem ColorItem(string name, string hex)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Width = 14,
            Height = 14,
            Fill = new SolidColorBrush(ColorFromHex(hex)),
            Stroke = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            StrokeThickness = 0.5,
            Margin = new Thickness(0, 0, 6, 0),
            RadiusX = 2,
            RadiusY = 2
        });
        panel.Children.Add(new TextBlock { Text = name, FontSize = 12 });
        return new ComboBoxItem { Content = panel, Tag = hex };
    }

    /// <summary>
    /// The fallback applies only when nothing is selected.
    /// </summary>
    private string GetComboHex(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "#000000";

    private void SelectClosestFontSize(double size)
    {
        int closest = 0;
        double closestDiff = double.MaxValue;
        for (int i = 0; i < FontSizeCombo.Items.Count; i++)
        {
            if (FontSizeCombo.Items[i] is ComboBoxItem item
                && double.TryParse(item.Content?.ToString(), out var v))
            {
                double diff = Math.Abs(v - size);
                if (diff < closestDiff)
                {
                    closestDiff = diff;
                    closest = i;
                }
            }
        }

        // A stored size that is not in the list (autofit can shrink to 3 pt) is kept as a real
        // option so OK and payloads do not change it.
        if (closestDiff >= 0.01 && size > 0)
        {
            int insertAt = 0;
            for (; insertAt < FontSizeCombo.Items.Count; insertAt++)
            {
                if (FontSizeCombo.Items[insertAt] is not ComboBoxItem item) break;
                // The list is ascending, so the new size goes before the first size that is equal
                // or larger.
                if (!double.TryParse(item.Content?.ToString(), out var v) || v >= size) break;
            }

            FontSizeCombo.Items.Insert(insertAt, new ComboBoxItem { Content = size.ToString("0.##") });
            closest = insertAt;
        }

        _fontSizeExact = true;
        _fontSizeIndexAtLoad = closest;
        FontSizeCombo.SelectedIndex = closest;
    }

    private void SelectBorderStyle(string style)
    {
        BorderStyleCombo.SelectedIndex = style switch
        {
            "Dashed" => 1,
            "Dotted" => 2,
            _ => 0 // Solid
        };
    }

    private string GetSelectedBorderStyle() =>
        (BorderStyleCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Solid";

    private double GetSelectedFontSize()
    {
        if (!_fontSizeExact
            && FontSizeCombo.SelectedIndex == _fontSizeIndexAtLoad
            && _baseline.FontSize > 0)
            return _baseline.FontSize;

        if (FontSizeCombo.SelectedItem is ComboBoxItem item
            && double.TryParse(item.Content?.ToString(), out var size))
            return size;
        // This is the last fallback: the label's own size, or 12 if that is not positive.
        return _label.FontSize > 0 ? _label.FontSize : 12;
    }

    /// <summary>Text rotation in degrees, 0–270 in 90° steps (0 = horizontal).</summary>
    private double SelectedTextRotation()
    {
        var item = TextRotationCombo?.SelectedItem as ComboBoxItem;
        return item?.Tag is string tag && double.TryParse(tag, out double degrees) ? degrees : 0;
    }

    private void SelectTextRotation(double degrees)
    {
        // Rounds to the nearest quarter turn and wraps negatives. Example: -90 gives -1, which
        // becomes 3 (270°); 450 gives 5, which becomes 1 (90°).
        int step = ((int)Math.Round(degrees / 90.0) % 4 + 4) % 4;
        TextRotationCombo.SelectedIndex = step;
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSliderLabels();
        Changed();
    }

    private void Color_SelectionChanged(object sender, SelectionChangedEventArgs e) => Changed();

    private void LineText_Changed(object sender, TextChangedEventArgs e) => Changed();

    private void Check_Changed(object sender, RoutedEventArgs e)
    {
        // Called while XAML wires controls (before FontSizeCombo is assigned).
        if (FontSizeCombo != null && FitTextCheck != null)
            FontSizeCombo.IsEnabled = !(FitTextCheck.IsChecked ?? false);
        Changed();
    }

    private void MoreOptions_Toggled(object sender, RoutedEventArgs e)
    {
        // IsExpanded is set during construction, and that must not save the preference again.
        if (!_loading)
            UiPreferences.SetBool(MoreOptionsKey, MoreOptionsExpander.IsExpanded);
    }

    private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePreview();
    }

    private string ComposeName()
    {
        // The function row is optional — an empty second line is not saved into the name.
        string name = ComponentNameBox.Text.Trim();
        string function = FunctionBox.Text.Trim();
        // The name is saved with a single "\n" between name and function, which LoadValues splits
        // again.
        if (name.Length > 0 && function.Length > 0) return name + "\n" + function;
        return name.Length > 0 ? name : function;
    }

    private void UpdateSliderLabels()
    {
        // Sliders raise ValueChanged while XAML is still assigning fields, so the text blocks may
        // not exist yet.
        if (BorderWidthText != null && BorderWidthSlider != null)
            BorderWidthText.Text = $"{BorderWidthSlider.Value:F1}pt";
        if (CornerRadiusText != null && CornerRadiusSlider != null)
            CornerRadiusText.Text = $"{(int)CornerRadiusSlider.Value}pt";
        if (TextOffsetText != null && TextOffsetSlider != null)
            TextOffsetText.Text = $"{(int)TextOffsetSlider.Value}pt";
        if (TextOffsetXText != null && TextOffsetXSlider != null)
            TextOffsetXText.Text = $"{(int)TextOffsetXSlider.Value}pt";
        if (BandWidthText != null && BandWidthSlider != null)
            BandWidthText.Text = $"{(int)BandWidthSlider.Value}pt";
        if (BandHeightText != null && BandHeightSlider != null)
            BandHeightText.Text = $"{(int)BandHeightSlider.Value}pt";
        if (RotationText != null && RotationSlider != null)
            RotationText.Text = $"{(int)RotationSlider.Value}°";
    }

    // ------------------------------------------------------------------
    //  Write dialog values to label + assignments
    // ------------------------------------------------------------------

    private void WriteTo(BranchLabel label)
    {
        label.LabelStyle = GetSelectedLabelType();
        label.Designator = DesignatorBox.Text.Trim();
        label.Description = DescriptionBox.Text.Trim();
        // With nothing selected, the label keeps its current font.
        label.FontFamily = FontFamilyCombo.SelectedItem as string ?? label.FontFamily;
        label.FontWeight = FontWeightCombo.SelectedIndex switch
        {
            0 => "Regular",
            2 => "Bold",
            _ => "SemiBold"
        };
        label.FontSize = GetSelectedFontSize();
        label.BackgroundColor = GetComboHex(BgColorCombo);
        label.TextColor = GetComboHex(TextColorCombo);
        label.BorderColor = GetComboHex(BorderColorCombo);
        label.BorderWidth = BorderWidthSlider.Value;
        label.BorderStyle = GetSelectedBorderStyle();
        label.CornerRadius = CornerRadiusSlider.Value;
        label.TextOffsetY = TextOffsetSlider.Value;
        label.TextOffsetX = TextOffsetXSlider.Value;
        label.TextRotation = SelectedTextRotation();
        label.FitText = FitTextCheck.IsChecked == true;
        label.ShowLeaderLine = ShowLeaderLineCheck.IsChecked == true;
        label.BandWidth = BandWidthSlider.Value;
        label.BandHeight = BandHeightSlider.Value;
        label.Rotation = RotationSlider.Value;

        label.BradyPartNumber = GetSelectedBradyPart();

        // Rows are what the wire prints; the plain text is what it falls back to and what
        // the rest of the app shows.
        if (UsesRows)
        {
            // Rows and LiveContent are written before Name, because ResolveRows(label) reads them
            // from this same label.
            LabelContent.SetRows(label, _rows);
            label.LiveContent = _liveRows;
            label.Name = LabelContent.PlainText(ResolveRows(label));
        }
        else
        {
            LabelContent.SetRows(label, null);
            // Null means plain text mode, which neither live setting applies to.
            label.LiveContent = null;
            label.Name = ComposeName();
        }
    }

    private BranchLabel Current()
    {
        // WriteTo only sets fields the dialog has controls for. Everything else (Padding,
        // LabelSize, and so on) comes from this starting copy. Until the first write-through that
        // is the baseline.
        var probe = HarnessSnapshot.Copy(_touched ? _label : _baseline);
        WriteTo(probe);
        return probe;
    }

    /// <summary>A control changed. Writes through to the live label so the wire behind the
    /// dialog draws the same art — this is the real renderer, not a dialog-only mock.</summary>
    private void Changed()
    {
        // Loading, rebuilding the part list and XAML setup all raise control events. Writing to
        // the label then would record a change the user never made.
        if (_loading || _loadingParts || PreviewCanvas == null) return;
        _touched = true;
        WriteTo(_label);
        UpdatePreview();
        LiveChanged?.Invoke(false);
    }

    private void UpdatePreview()
    {
        if (PreviewCanvas == null || _loading) return;

        PreviewCanvas.Children.Clear();
        var preview = Current();
        // Rows are wire-bound; the editor shows their sample so the preview is what the
        // wire prints rather than the {TOKENS}.
        preview.RenderedLines = LabelContent.UsesRows(preview)
            ? LabelContent.ResolvedLines(preview, TokenContext?.Invoke(_label) ?? LabelTokenContext.Sample)
            : null;

        // Before the first layout ActualWidth and ActualHeight are 0. SizeChanged redraws once the
        // canvas has a real size.
        double canvasWidth = PreviewCanvas.ActualWidth > 0 ? PreviewCanvas.ActualWidth : 330;
        double canvasHeight = PreviewCanvas.ActualHeight > 0 ? PreviewCanvas.ActualHeight : 420;

        FrameworkElement content = BranchLabelVisualFactory.Build(preview);

        double contentWidth = content.Width;
        double contentHeight = content.Height;

        // The diagonal is the widest the content can be at any rotation. The floor of 1 avoids
        // dividing by zero for empty content.
        double contentDiagonal = Math.Max(Math.Sqrt(contentWidth * contentWidth + contentHeight * contentHeight), 1);
        double availableSide = Math.Min(canvasWidth, canvasHeight) - 24;
        // Example: a 30×40 band has a diagonal of 50. On a 330×420 canvas, (330 − 24) / 50 = 6.12,
        // which is capped at 5 (500%). The lower limit is 25%.
        double scale = Math.Max(0.25, Math.Min(5.0, availableSide / contentDiagonal));

        // Stretch.Fill at exactly contentWidth×scale by contentHeight×scale scales both axes by
        // the same factor.
        var viewbox = new Viewbox
        {
            Width = contentWidth * scale,
            Height = contentHeight * scale,
            Child = content,
            Stretch = Stretch.Fill
        };

        // Center.
        Canvas.SetLeft(viewbox, canvasWidth / 2 - (contentWidth * scale) / 2);
        Canvas.SetTop(viewbox, canvasHeight / 2 - (contentHeight * scale) / 2);

        PreviewCanvas.Children.Add(viewbox);
        PreviewZoomText.Text = $"{scale * 100:0}%";
    }

    /// <summary>
    /// Dismissal without Cancel (X, Escape) must not leave an edit on the wire.
    /// Put exactly what it was when the dialog opened back into the shared object.
    /// </summary>
    private void RevertUnsaved()
    {
        // _touched is false before any edit and after every Commit. Closing unchanged, or just
        // after OK or Apply, leaves the label as it is and raises nothing.
        if (!_touched) return;
        var original = HarnessSnapshot.Copy(_baseline);
        // _label is the object the caller passed in and still holds, so it is restored in place,
        // one property at a time.
        foreach (var p in LabelProperties)
            p.SetValue(_label, p.GetValue(original));
        _label.RenderedLines = null;
        _touched = false;
        LiveChanged?.Invoke(true);
    }

    private void Commit()
    {
        // Applied runs before the baseline moves, so handlers see the committed label.
        _touched = true;
        WriteTo(_label);
        Applied?.Invoke();
        // From here on, Cancel or closing reverts only to this commit.
        _baseline = HarnessSnapshot.Copy(_label);
        _touched = false;
        Committed = true;
    }

    private void SetAsDefault_Click(object sender, RoutedEventArgs e)
    {
        var lib = ConnectorLibraryService.Instance;

        // The branch label defaults are one default SHARED WITH THE PICKER. Update the
        // existing default style in place rather than creating a new one per click.
        var defaultStyle = lib.BranchLabelStyles.FirstOrDefault(
            s => s.Id == lib.DefaultBranchLabelStyleId);
        // With no default style, or an id that no longer matches one, a new style is created and
        // made the default.
        if (defaultStyle == null)
        {
            defaultStyle = new BranchLabelStyle { Name = "Custom Default" };
            lib.BranchLabelStyles.Add(defaultStyle);
            lib.DefaultBranchLabelStyleId = defaultStyle.Id;
        }

        // Current() reads the controls without changing the live label.
        var current = Current();
        defaultStyle.BaseStyle = current.LabelStyle;
        defaultStyle.BackgroundColor = current.BackgroundColor;
        defaultStyle.TextColor = current.TextColor;
        defaultStyle.BorderColor = current.BorderColor;
        defaultStyle.FontSize = current.FontSize;
        defaultStyle.BorderWidth = current.BorderWidth;
        defaultStyle.BorderStyle = current.BorderStyle;
        defaultStyle.CornerRadius = current.CornerRadius;
        defaultStyle.Padding = current.Padding;
        defaultStyle.TextOffsetY = current.TextOffsetY;
        defaultStyle.FitText = current.FitText;
        defaultStyle.FontFamily = current.FontFamily;
        defaultStyle.FontWeight = current.FontWeight;
        defaultStyle.LabelSize = current.LabelSize;
        defaultStyle.ShowLeaderLine = current.ShowLeaderLine;

        // The catalog part number fixes the band to its exact printed size; a custom band size
        // is only stored when it differs from the standard one.
        defaultStyle.BradyPartNumber = current.BradyPartNumber;
        // 30×40 is the standard band, and a size within 0.01 of it is stored as 0. Example: a
        // width of 30.005 stores 0, while 45 stores 45.
        defaultStyle.CustomWidth = Math.Abs(current.BandWidth - 30) > 0.01 ? current.BandWidth : 0;
        defaultStyle.CustomHeight = Math.Abs(current.BandHeight - 40) > 0.01 ? current.BandHeight : 0;
        lib.Save();

        SetDefaultBtn.Content = $"Saved to '{defaultStyle.Name}' ✓";
    }

    // ------------------------------------------------------------------
    //  OK / Cancel
    // ------------------------------------------------------------------

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ThemedMessageBox.Show(
                "Are you sure you want to delete this branch label?",
                "Delete Branch Label",
                MessageBoxButton.YesNo,
                this) == MessageBoxResult.Yes)
        {
            // This must be set before DialogResult closes the window, so the Closed handler does
            // not revert.
            WasDeleted = true;
            DialogResult = true;
        }
    }

    /// <summary>
    /// Apply: commit exactly what is on screen to the wire and keep the editor open, so the
    /// next change does not have to Cancel-and-reopen. OK still saves and closes.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        Commit();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Commit();
        // Commit clears _touched first, so the Closed handler leaves the saved label alone.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The shared label object was already updated live; the revert happens in RevertUnsaved,
        // which every dismissal of the dialog — X, Escape, O/S cancel — goes through.
        DialogResult = false;
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------

    private static readonly (string Name, string Hex)[] ColorOptions =
    {
        ("White", "#FFFFFF"),
        ("Black", "#000000"),
        ("Light Gray", "#D1D1D6"),
        ("Dark Gray", "#636366"),
        ("Yellow", "#FFCC00"),
        ("Red", "#FF3B30"),
        ("Blue", "#007AFF"),
        ("Green", "#34C759"),
        ("Orange", "#FF9500"),
        ("Purple", "#AF52DE")
    };

    private static readonly string[] FontChoices =
    {
        "Ubuntu Mono",
        "Segoe UI",
        "Arial",
        "Calibri",
        "Consolas",
        "Courier New",
        "Verdana",
        "Times New Roman"
    };

    /// <summary>Every property that Save writes — snapshot and restore all of them.</summary>
    private static readonly System.Reflection.PropertyInfo[] LabelProperties =
        typeof(BranchLabel).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.Name != nameof(BranchLabel.Id))
            .ToArray();

    private static System.Windows.Media.Color ColorFromHex(string hex)
    {
        try
        {
            // An unparsable hex only draws a black swatch; the item's Tag still holds the original
            // string.
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return System.Windows.Media.Colors.Black;
        }
    }
}
