/*
 * Edits a relay symbol template in a dialog. It keeps a working copy in Result, mirrors that
 * copy's recipe into four combo boxes, and redraws a scaled preview through RelayRenderer whenever
 * the recipe, a pin name, the canvas size or a dragged pin changes. RebuildPreview is the hub: it
 * fits the renderer's layout to the canvas, reconciles _currentPins with the renderer's pins, and
 * draws the body, drag stubs, pin handles and labels. It also records the scale and offset that
 * mouse dragging uses to turn canvas points back into body coordinates. The _loading flag mutes
 * change handlers while code sets controls, and Save copies the pins and natural size into Result
 * before closing with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;

namespace IxdeLor.Views;

/// <summary>
/// Builder dialog for relay symbols. Lets the user pick a relay topology + variant,
/// previews the live-rendered symbol with draggable per-pin handles, edits pin names, then
/// returns the resulting SymbolTemplate (Category = Relay).
/// </summary>
public partial class RelayBuilderDialog : Window
{
    /// <summary>
    /// Set in the constructor and edited in place by the text boxes and combos. When an existing
    /// template is passed in, this is a new object built by Clone, so name and recipe edits do not
    /// reach the caller's template.
    /// </summary>
    public SymbolTemplate Result { get; private set; }

    /// <summary>
    /// Working pins in unscaled body coordinates; index i lines up with the renderer's pin i and
    /// with Edit Pins row i. Clearing this list makes the next RebuildPreview replace it with fresh
    /// renderer geometry, because the counts no longer match.
    /// </summary>
    private List<TemplatePin> _currentPins = new();
    /// <summary>
    /// Cleared and refilled on every preview pass, one entry per pin dot.
    /// </summary>
    private readonly List<PinHandle> _pinHandles = new();
    /// <summary>
    /// Scale and host offset from the last RebuildPreview; a pin sits on the canvas at host +
    /// position × scale, and PreviewCanvas_MouseMove inverts that.
    /// </summary>
    private double _previewScale = 1.0;
    private double _previewHostX;
    private double _previewHostY;
    /// <summary>
    /// Index of the pin being dragged, or -1 when no drag is active.
    /// </summary>
    private int _draggingIdx = -1;
    /// <summary>
    /// True while code sets controls, so their change handlers skip writing back into Result and
    /// skip relayout.
    /// </summary>
    private bool _loading = false;

    // Edit Pins TextBox columns read from this collection (Tag = pin index).
    private readonly System.Collections.ObjectModel.ObservableCollection<PinNameRow> _pinRows
        = new System.Collections.ObjectModel.ObservableCollection<PinNameRow>();

    public RelayBuilderDialog(SymbolTemplate? existing = null)
    {
        // A null existing template yields a fresh relay template with a default recipe.
        InitializeComponent();
        Result = existing != null ? Clone(existing) : new SymbolTemplate
        {
            Category = SymbolType.Relay,
            Name = "New Relay",
            RelayRecipe = new RelayRecipe(),
        };
        // Forced even for a cloned template of another category, and a cloned null recipe is
        // replaced so the later `!` dereferences of RelayRecipe hold.
        Result.Category = SymbolType.Relay;
        Result.RelayRecipe ??= new RelayRecipe();
        // Combos must be filled before LoadFromResult, because SelectByTag can only select items
        // that already exist.
        PopulateCombos();
        PopulatePresets();
        PinNameList.ItemsSource = _pinRows;
        // Pins are copied so that drags and renames touch only this list until Save writes it
        // back.
        _currentPins = Result.Pins.Select(p => new TemplatePin
        {
            Name = p.Name, Position = p.Position, Orientation = p.Orientation,
        }).ToList();
        RefreshPinRows();
        // LoadFromResult selects the combo items before attaching its SelectionChanged handlers,
        // so the initial selection does not clear the loaded pins.
        LoadFromResult();
        // RebuildPreview returns early while the canvas has no size, so the first real draw waits
        // for Loaded or a size change.
        Loaded += (_, _) => RebuildPreview();
        PreviewCanvas.SizeChanged += (_, _) => RebuildPreview();
    }

    /// <summary>
    /// Builds new recipe and pin objects rather than reusing src's, so later edits stay out of
    /// src's recipe and pins. A null source recipe stays null here; the constructor then replaces
    /// it.
    /// </summary>
    private static SymbolTemplate Clone(SymbolTemplate src)
    {
        return new SymbolTemplate
        {
            Id = src.Id,
            Name = src.Name,
            PartNumber = src.PartNumber,
            Manufacturer = src.Manufacturer,
            Description = src.Description,
            Category = src.Category,
            ImageData = src.ImageData,
            OriginX = src.OriginX,
            OriginY = src.OriginY,
            DisplayWidth = src.DisplayWidth,
            DisplayHeight = src.DisplayHeight,
            Rotation = src.Rotation,
            RelayRecipe = src.RelayRecipe == null ? null : new RelayRecipe
            {
                PoleCount = src.RelayRecipe.PoleCount,
                ThrowType = src.RelayRecipe.ThrowType,
                CoilType = src.RelayRecipe.CoilType,
                LabelStyle = src.RelayRecipe.LabelStyle,
            },
            Pins = src.Pins.Select(p => new TemplatePin
            {
                Name = p.Name,
                Position = p.Position,
                Orientation = p.Orientation,
            }).ToList(),
        };
    }

    private void PopulateCombos()
    {
        // Tags hold boxed ints 1–4; ApplyAndRefresh casts them back with (int?).
        for (int n = 1; n <= 4; n++)
            PoleCountCombo.Items.Add(new ComboBoxItem { Content = $"{n} pole{(n == 1 ? "" : "s")}", Tag = n });
        // Tags are boxed enum values; SelectByTag matches them with Equals, which compares value
        // rather than reference.
        ThrowTypeCombo.Items.Add(new ComboBoxItem { Content = "SPST — Normally Open (Form A)", Tag = RelayThrowType.SPST_NO });
        ThrowTypeCombo.Items.Add(new ComboBoxItem { Content = "SPST — Normally Closed (Form B)", Tag = RelayThrowType.SPST_NC });
        ThrowTypeCombo.Items.Add(new ComboBoxItem { Content = "SPDT — Both NO + NC (Form C)", Tag = RelayThrowType.SPDT });
        CoilTypeCombo.Items.Add(new ComboBoxItem { Content = "Single coil", Tag = RelayCoilType.Single });
        CoilTypeCombo.Items.Add(new ComboBoxItem { Content = "Latching (dual coil)", Tag = RelayCoilType.Latching });
        CoilTypeCombo.Items.Add(new ComboBoxItem { Content = "Dual coil with shared tap", Tag = RelayCoilType.DualCoil });
        LabelStyleCombo.Items.Add(new ComboBoxItem { Content = "Generic (1, 2, 3, …)", Tag = RelayPinLabelStyle.Generic });
        LabelStyleCombo.Items.Add(new ComboBoxItem { Content = "ISO 7588 automotive (85/86/30/87/87a)", Tag = RelayPinLabelStyle.ISO7588 });
    }

    private sealed record RelayPreset(string Label, RelayRecipe Recipe, string Suggest);
    /// <summary>
    /// Entry 0 is the custom sentinel, recognised by reference to its Recipe object, so its recipe
    /// is never applied. Other entries may share identical field values, as the ISO 5-pin and micro
    /// presets do.
    /// </summary>
    private static readonly List<RelayPreset> Presets = new()
    {
        new RelayPreset("— Custom (no preset) —",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("ISO Mini 4-pin (SPST-NO)",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPST_NO, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.ISO7588 },
            "ISO 7588 4-pin automotive: 85/86 coil, 30 common, 87 NO"),
        new RelayPreset("ISO Mini 5-pin (SPDT, Form C)",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.ISO7588 },
            "ISO 7588 5-pin automotive: 85/86 coil, 30 common, 87 NO, 87a NC"),
        new RelayPreset("Bosch Micro (SPDT)",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.ISO7588 },
            "Same topology as ISO 5-pin, smaller footprint"),
        new RelayPreset("SPST-NO (Form A)",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPST_NO, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("SPST-NC (Form B)",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPST_NC, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("SPDT (Form C)",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("DPST-NO",
            new RelayRecipe { PoleCount = 2, ThrowType = RelayThrowType.SPST_NO, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("DPDT",
            new RelayRecipe { PoleCount = 2, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("3PDT",
            new RelayRecipe { PoleCount = 3, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("4PDT",
            new RelayRecipe { PoleCount = 4, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Single, LabelStyle = RelayPinLabelStyle.Generic }, ""),
        new RelayPreset("Latching SPDT",
            new RelayRecipe { PoleCount = 1, ThrowType = RelayThrowType.SPDT, CoilType = RelayCoilType.Latching, LabelStyle = RelayPinLabelStyle.Generic },
            "Bi-stable; set/reset coils"),
    };

    private void PopulatePresets()
    {
        foreach (var p in Presets)
            PresetCombo.Items.Add(new ComboBoxItem { Content = p.Label, Tag = p });
        // Index 0 is the custom entry, which PresetCombo_SelectionChanged ignores, so this
        // selection leaves the recipe as loaded.
        PresetCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Copies the preset's four recipe fields into Result's own recipe object rather than sharing
    /// the preset's object, then syncs the combos and forces a fresh pin layout.
    /// </summary>
    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (PresetCombo.SelectedItem is not ComboBoxItem item || item.Tag is not RelayPreset preset) return;
        // Compares by reference, so picking the custom entry keeps the current recipe and pins.
        if (ReferenceEquals(preset.Recipe, Presets[0].Recipe)) return; // custom: no-op
        // Guards the four SelectByTag calls so ApplyAndRefresh doesn't run once per combo with a
        // half-updated recipe.
        _loading = true;
        var r = Result.RelayRecipe!;
        r.PoleCount = preset.Recipe.PoleCount;
        r.ThrowType = preset.Recipe.ThrowType;
        r.CoilType  = preset.Recipe.CoilType;
        r.LabelStyle = preset.Recipe.LabelStyle;
        SelectByTag(PoleCountCombo, r.PoleCount);
        SelectByTag(ThrowTypeCombo, r.ThrowType);
        SelectByTag(CoilTypeCombo, r.CoilType);
        SelectByTag(LabelStyleCombo, r.LabelStyle);
        _loading = false;
        // Force pin re-layout to match new topology — discard any user-dragged positions.
        _currentPins.Clear();
        // With _currentPins empty, RebuildPreview adopts the renderer's pins and refreshes the
        // Edit Pins rows.
        RebuildPreview();
    }

    /// <summary>
    /// Fills the fields from Result, then attaches the change handlers. Each call adds another set
    /// of handlers, so this runs once, from the constructor.
    /// </summary>
    private void LoadFromResult()
    {
        _loading = true;
        NameBox.Text = Result.Name;
        PartNumberBox.Text = Result.PartNumber;
        ManufacturerBox.Text = Result.Manufacturer;
        var r = Result.RelayRecipe!;
        SelectByTag(PoleCountCombo, r.PoleCount);
        SelectByTag(ThrowTypeCombo, r.ThrowType);
        SelectByTag(CoilTypeCombo, r.CoilType);
        SelectByTag(LabelStyleCombo, r.LabelStyle);
        _loading = false;
        PoleCountCombo.SelectionChanged += (_, _) => ApplyAndRefresh();
        ThrowTypeCombo.SelectionChanged += (_, _) => ApplyAndRefresh();
        CoilTypeCombo.SelectionChanged += (_, _) => ApplyAndRefresh();
        LabelStyleCombo.SelectionChanged += (_, _) => ApplyAndRefresh();
        // Each text box writes straight into Result; Save validates only that NameBox is not
        // blank.
        NameBox.TextChanged += (_, _) => { if (!_loading) Result.Name = NameBox.Text; };
        PartNumberBox.TextChanged += (_, _) => { if (!_loading) Result.PartNumber = PartNumberBox.Text; };
        ManufacturerBox.TextChanged += (_, _) => { if (!_loading) Result.Manufacturer = ManufacturerBox.Text; };
    }

    private void ApplyAndRefresh()
    {
        // Skipped during programmatic selection, for example while a preset is syncing the combos.
        if (_loading) return;
        var r = Result.RelayRecipe!;
        // A combo with no selection falls back to 1 pole, SPDT, single coil and generic labels.
        r.PoleCount = (int?)SelectedTag(PoleCountCombo) ?? 1;
        r.ThrowType = (RelayThrowType?)SelectedTag(ThrowTypeCombo) ?? RelayThrowType.SPDT;
        r.CoilType = (RelayCoilType?)SelectedTag(CoilTypeCombo) ?? RelayCoilType.Single;
        r.LabelStyle = (RelayPinLabelStyle?)SelectedTag(LabelStyleCombo) ?? RelayPinLabelStyle.Generic;
        // Force pin re-layout
        _currentPins.Clear();
        RebuildPreview();
    }

    /// <summary>Refreshes the Edit Pins TextBox columns from _currentPins.</summary>
    private void RefreshPinRows()
    {
        // Rows are recreated rather than updated, since Index and RoleLabel raise no change
        // notifications.
        _pinRows.Clear();
        for (int i = 0; i < _currentPins.Count; i++)
        {
            string role = DescribeRole(i);
            _pinRows.Add(new PinNameRow
            {
                Index = i,
                RoleLabel = role,
                Name = _currentPins[i].Name,
            });
        }
    }

    /// <summary>Human-readable role for pin idx, shown in the Edit Pins list.</summary>
    private string DescribeRole(int idx)
    {
        // Relies on the renderer emitting pins as coil A, coil B, an optional dual-coil tap, then
        // one group per pole. For example, a DPDT single-coil relay at idx 5 gives rel 3, per 3,
        // pole 2, slot 0, which is "P2 COMMON".
        if (Result.RelayRecipe == null) return $"Pin {idx + 1}";
        // The indexer throws for an idx outside _currentPins.
        _ = _currentPins[idx];
        // The renderer lays pins out deterministically; we tag the role by idx-vs-coil-count.
        if (idx == 0) return "Coil A";
        if (idx == 1) return "Coil B";
        // Dual-coil tap
        if (Result.RelayRecipe.CoilType == RelayCoilType.DualCoil && idx == 2) return "Coil tap";
        // Latching is not singled out here, so it uses the same base of 2 as a single coil.
        int poleIdxBase = Result.RelayRecipe.CoilType == RelayCoilType.DualCoil ? 3 : 2;
        int rel = idx - poleIdxBase;
        int poles = Result.RelayRecipe.PoleCount;
        int per = Result.RelayRecipe.ThrowType == RelayThrowType.SPDT ? 3 : 2;
        int pole = (rel / per) + 1;
        // An index past the expected slots for the throw type falls through to "Pin".
        int slot = rel % per;
        string contact = Result.RelayRecipe.ThrowType switch
        {
            RelayThrowType.SPDT => slot == 0 ? "COMMON" : slot == 1 ? "NO" : slot == 2 ? "NC" : "Pin",
            RelayThrowType.SPST_NO => slot == 0 ? "COMMON" : slot == 1 ? "NO" : "Pin",
            RelayThrowType.SPST_NC => slot == 0 ? "COMMON" : slot == 1 ? "NC" : "Pin",
            _ => "Pin",
        };
        return poles > 1 ? $"P{pole} {contact}" : contact;
    }

    private void PinNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The Tag carries the pin index; out-of-range or non-int tags are ignored.
        if (sender is TextBox tb && tb.Tag is int idx && idx >= 0 && idx < _currentPins.Count)
        {
            // RebuildPreview keeps the pin count here, so it does not rebuild the rows and the
            // TextBox being typed in is not replaced.
            _currentPins[idx].Name = tb.Text ?? "";
            // Don't snap Position (would conflict with dragging): just refresh labels.
            RebuildPreview();
        }
    }

    private void RebuildPreview()
    {
        // Every pass clears and redraws the canvas, including on each mouse move during a drag.
        PreviewCanvas.Children.Clear();
        if (Result.RelayRecipe == null) return;
        if (PreviewCanvas.ActualWidth <= 0 || PreviewCanvas.ActualHeight <= 0) return;
        const double pad = 30;
        // A first build at scale 1 yields the natural size that the fit scale is computed from.
        var fitL = RelayRenderer.Build(Result.RelayRecipe, scale: 1.0);
        double availW = PreviewCanvas.ActualWidth - 2 * pad;
        double availH = PreviewCanvas.ActualHeight - 2 * pad;
        // For example, a 400×300 canvas with pad 30 leaves 340×240; a 200×160 natural size gives
        // min(1.7, 1.5) = 1.5. The scale is floored at 0.4 so tiny canvases still show a legible
        // symbol.
        double scale = Math.Max(0.4, Math.Min(availW / fitL.NaturalSize.Width, availH / fitL.NaturalSize.Height));
        var layout = RelayRenderer.Build(Result.RelayRecipe, scale: scale);

        bool rebuiltPins = false;
        // A count mismatch, as after a recipe change clears the list, adopts the renderer's
        // geometry and names.
        if (_currentPins.Count != layout.Pins.Count)
        {
            // Recipe changed → fresh pin geometry from renderer.
            _currentPins = layout.Pins.Select(p => new TemplatePin
            {
                Name = p.Name, Position = p.Position, Orientation = p.Orientation,
            }).ToList();
            rebuiltPins = true;
        }
        else
        {
            // Same shape — keep user-dragged positions and names but refresh orientations.
            for (int i = 0; i < layout.Pins.Count; i++)
            {
                // Only orientation follows the renderer; positions and names keep their dragged
                // and typed values.
                _currentPins[i].Orientation = layout.Pins[i].Orientation;
                // Don't override _currentPins[i].Position (preserves user drag).
            }
        }
        if (rebuiltPins) RefreshPinRows();

        // Body - centered in PreviewCanvas
        var bodyEl = (Canvas)layout.Body;
        var natBox = layout.NaturalBounds;
        // Centres the natural bounds in the canvas and subtracts their origin, so a box that does
        // not start at 0 still lands centred.
        double hostX = (PreviewCanvas.ActualWidth - natBox.Width) / 2 - natBox.X;
        double hostY = (PreviewCanvas.ActualHeight - natBox.Height) / 2 - natBox.Y;
        Canvas.SetLeft(bodyEl, hostX);
        Canvas.SetTop(bodyEl, hostY);
        PreviewCanvas.Children.Add(bodyEl);
        // Saved for PreviewCanvas_MouseMove, which must invert exactly this mapping.
        _previewScale = scale;
        _previewHostX = hostX;
        _previewHostY = hostY;

        // Stubs from the rendered pin position to the dragged position (only for moved pins)
        for (int i = 0; i < layout.Pins.Count; i++)
        {
            var fresh = layout.Pins[i];
            var manual = _currentPins[i];
            // The 0.01 tolerance treats tiny floating differences as not moved, so no stub is
            // drawn for them.
            bool moved = Math.Abs(fresh.Position.X - manual.Position.X) > 0.01
                      || Math.Abs(fresh.Position.Y - manual.Position.Y) > 0.01;
            if (!moved) continue;
            // The stub joins the renderer's lead end to the dragged spot, so the moved pin still
            // appears connected to the body.
            var stub = new Line
            {
                X1 = hostX + fresh.Position.X * scale,
                Y1 = hostY + fresh.Position.Y * scale,
                X2 = hostX + manual.Position.X * scale,
                Y2 = hostY + manual.Position.Y * scale,
                Stroke = Brushes.Black, StrokeThickness = 2,
            };
            PreviewCanvas.Children.Add(stub);
        }

        _pinHandles.Clear();
        for (int i = 0; i < _currentPins.Count; i++)
        {
            var p = _currentPins[i];
            double cx = hostX + p.Position.X * scale;
            double cy = hostY + p.Position.Y * scale;
            // A 12-pixel dot whose Tag is the pin index; PinDot_MouseDown reads that index back.
            var dot = new Ellipse
            {
                Width = 12, Height = 12,
                Fill = Brushes.Red, Stroke = Brushes.White, StrokeThickness = 2,
                Cursor = Cursors.SizeAll,
                Tag = i,
            };
            // Offsetting by half the dot size centres it on the pin point.
            Canvas.SetLeft(dot, cx - 6);
            Canvas.SetTop(dot, cy - 6);
            dot.MouseLeftButtonDown += PinDot_MouseDown;
            PreviewCanvas.Children.Add(dot);
            _pinHandles.Add(new PinHandle { Index = i, Dot = dot, BodyX = p.Position.X, BodyY = p.Position.Y });

            // Pin name label near the lead
            var lbl = new TextBlock
            {
                Text = p.Name,
                FontSize = 10,
                Foreground = Brushes.Black,
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Padding = new Thickness(2, 0, 2, 0),
                IsHitTestVisible = false,
            };
            // Labels go 30 pixels to the left for left-facing pins, otherwise 8 to the right, and
            // above for top-facing pins.
            Canvas.SetLeft(lbl, cx + (p.Orientation == PinOrientation.Left ? -30 : 8));
            Canvas.SetTop(lbl, cy + (p.Orientation == PinOrientation.Top ? -18 : 6));
            PreviewCanvas.Children.Add(lbl);
        }

        PinSummaryText.Text = "Pins: " + string.Join(", ", _currentPins.Select(p => p.Name));
    }

    private void PinDot_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Ellipse ellipse && ellipse.Tag is int idx)
        {
            _draggingIdx = idx;
            // Capture goes to the canvas rather than the dot, because each move rebuilds the
            // preview and replaces the dot being dragged.
            PreviewCanvas.CaptureMouse();
            // The move and up handlers are attached per press and detached in
            // PreviewCanvas_MouseUp, so they don't accumulate.
            PreviewCanvas.MouseMove += PreviewCanvas_MouseMove;
            PreviewCanvas.MouseLeftButtonUp += PreviewCanvas_MouseUp;
            e.Handled = true;
        }
    }

    private void PreviewCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingIdx < 0 || _draggingIdx >= _currentPins.Count) return;
        var pos = e.GetPosition(PreviewCanvas);
        // Inverts canvas = host + body × scale and rounds to whole body units. For example, pos.X
        // 250 with host 100 and scale 1.5 gives body X 100.
        double bodyX = Math.Round((pos.X - _previewHostX) / _previewScale);
        double bodyY = Math.Round((pos.Y - _previewHostY) / _previewScale);
        _currentPins[_draggingIdx].Position = new Point2D(bodyX, bodyY);
        RebuildPreview();
    }

    private void PreviewCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends the drag and undoes the subscriptions made in PinDot_MouseDown.
        _draggingIdx = -1;
        PreviewCanvas.ReleaseMouseCapture();
        PreviewCanvas.MouseMove -= PreviewCanvas_MouseMove;
        PreviewCanvas.MouseLeftButtonUp -= PreviewCanvas_MouseUp;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace names are rejected before anything is written to Result.Pins.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ThemedMessageBox.Show(this, "Name is required.", "Relay Builder",
                MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }
        // Snapshot the dragged pins. If the pin count no longer matches the recipe, fall back
        // to the renderer's pin geometry directly.
        var fresh = RelayRenderer.Build(Result.RelayRecipe!, scale: 1.0);
        // Pins are copied so Result doesn't share objects with the dialog's working list; on a
        // count mismatch the renderer's pins are used, and dragged positions are lost.
        Result.Pins = _currentPins.Count == fresh.Pins.Count
            ? _currentPins.Select(p => new TemplatePin
            {
                Name = p.Name, Position = p.Position, Orientation = p.Orientation,
            }).ToList()
            : fresh.Pins;
        // Display size comes from the natural size even when pins were dragged outside the body.
        Result.DisplayWidth = fresh.NaturalSize.Width;
        Result.DisplayHeight = fresh.NaturalSize.Height;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Equals compares boxed ints and enums by value. When nothing matches, including a null tag,
    /// the first item is selected so the combo is never left empty.
    /// </summary>
    private static void SelectByTag(ComboBox combo, object? tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cb && Equals(cb.Tag, tag))
            {
                combo.SelectedItem = cb;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    private static object? SelectedTag(ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Tag;

    /// <summary>One editable row in the Edit Pins list.</summary>
    public class PinNameRow : System.ComponentModel.INotifyPropertyChanged
    {
        public int Index { get; set; }
        public string RoleLabel { get; set; } = "";
        private string _name = "";
        public string Name
        {
            get => _name;
            // Notifies only on a real change, so setting the same name raises no event.
            set { if (_name != value) { _name = value; OnPropertyChanged(); } }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }

    /// <summary>
    /// Records each dot with the unscaled pin position it was drawn at.
    /// </summary>
    private class PinHandle
    {
        public int Index;
        public double BodyX;
        public double BodyY;
        public Ellipse Dot = new();
    }
}
