/*
 * Builds its whole layout in code to collect a prefix, a start number and an ordering, and leaves
 * the numbering itself to WireRenumbering.Numbers. Each change to the three inputs runs Refresh,
 * which recomputes the plan, previews the first old-to-new pairs and enables Renumber only when a
 * plan exists and there is at least one wire. Clicking Renumber recomputes the plan and sets
 * DialogResult to true only if it is still non-null. The caller then reads Prefix, Start and
 * Order, while Cancel closes through IsCancel without setting a result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Asks for the number-block parameters for resequencing the wires on one sheet.
    /// The plan is computed by <see cref="WireRenumbering"/> — this dialog
    /// only gathers prefix/start/order, previews a few entries, and refuses a
    /// plan that can't be computed (e.g. non-numeric start).
    ///
    /// Returns:
    ///  - true / DialogResult set: caller should read <see cref="Prefix"/>,
    ///    <see cref="Start"/>, <see cref="Order"/> and apply.
    ///  - false / null: cancelled; no changes.
    /// </summary>
    public sealed class WireRenumberDialog : Window
    {
        /// <summary>
        /// Trimmed, so an entry made only of spaces becomes an empty prefix.
        /// </summary>
        public string Prefix => _prefix.Text.Trim();

        public int? Start
        {
            get
            {
                // NumberStyles.None accepts digits only, so "-3", "+3" and "1,000" give null, as
                // does any value above int.MaxValue; "0" still parses here and is left for Numbers
                // to judge.
                if (!int.TryParse(_start.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int s))
                    return null;
                return s;
            }
        }

        public WireNumberOrder Order
        {
            // Index i maps to Orders[i] because the constructor adds the combo items in Orders
            // order; with nothing selected (index -1) it falls back to CurrentNumber.
            get => _order.SelectedIndex < 0
                ? WireNumberOrder.CurrentNumber
                : WireRenumbering.Orders[_order.SelectedIndex].Item1;
        }

        /// <summary>
        /// The defaults "W" and "1" make the plan computable as soon as the dialog opens.
        /// </summary>
        private readonly TextBox        _prefix = new() { Text = "W" };
        private readonly TextBox        _start  = new() { Text = "1" };
        private readonly ComboBox       _order  = new();
        private readonly TextBlock      _preview = new();
        private readonly TextBlock      _directionNote = new();
        /// <summary>
        /// Kept by position, so the preview pairs _entries[i] with plan[i].
        /// </summary>
        private readonly IReadOnlyList<WireRenumberEntry> _entries;
        private readonly Button         _apply;

        public WireRenumberDialog(IReadOnlyList<WireRenumberEntry> entries, string sheetKind)
        {
            _entries = entries;
            Title       = "Renumber Wires";
            Width       = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode  = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "SurfaceSecondary");
            SetResourceReference(ForegroundProperty, "TextPrimary");

            var body = new StackPanel { Margin = new Thickness(20) };

            body.Children.Add(new TextBlock
            {
                Text = Title, FontSize = 18, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
            });
            // The count shown here is the number of entries passed in, the same set the plan
            // covers.
            body.Children.Add(Note(
                $"Renumber all {entries.Count} wires on this {sheetKind} sheet in one continuous sequence. " +
                "Existing prefixes and suffixes will be replaced.",
                new Thickness(0, 0, 0, 14)));

            Row("Prefix", _prefix, body);
            Row("Start at", _start, body);

            // Items are only labels, and their order must match Orders for the Order getter to
            // index correctly.
            foreach (var (_, label) in WireRenumbering.Orders) _order.Items.Add(label);
            _order.SelectedIndex = 0;
            // Row pads text boxes only, so the combo box gets its matching padding here.
            _order.Padding = new Thickness(7, 5, 7, 5);
            Row("Order", _order, body);
            // Always-visible tip that the W prefix is optional —
            // type one, keep W for wire numbers, or leave it blank for plain numbers.
            body.Children.Add(Note(
                "Use W for W1, W2, W3; enter another prefix; or leave Prefix blank for 1, 2, 3.",
                new Thickness(0, 2, 0, 0)));

            _directionNote.Text = "Direction uses each wire's starting endpoint. " +
                "Wires at the same position keep their number order; wires without a " +
                "position come last.";
            _directionNote.TextWrapping = TextWrapping.Wrap;
            _directionNote.FontSize = 11;
            _directionNote.Margin = new Thickness(0, 6, 0, 0);
            _directionNote.SetResourceReference(ForegroundProperty, "TextTertiary");
            body.Children.Add(_directionNote);

            body.Children.Add(new TextBlock
            {
                Text = "Preview", FontWeight = FontWeights.SemiBold, FontSize = 11,
                Margin = new Thickness(0, 12, 0, 4),
            });
            _preview.FontFamily  = new System.Windows.Media.FontFamily("Consolas");
            _preview.TextWrapping = TextWrapping.NoWrap;
            _preview.TextTrimming = TextTrimming.CharacterEllipsis;
            var previewBox = new Border
            {
                Padding = new Thickness(10), BorderThickness = new Thickness(1),
                Child = _preview,
            };
            previewBox.SetResourceReference(Border.BackgroundProperty, "SurfacePrimary");
            previewBox.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");
            body.Children.Add(previewBox);

            var buttons = new Grid { Margin = new Thickness(0, 18, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var notice = Note("You can undo this change.", new Thickness(0));
            notice.VerticalAlignment = VerticalAlignment.Center;
            buttons.Children.Add(notice);

            var right = new StackPanel { Orientation = Orientation.Horizontal };
            var cancel = MakeButton("Cancel");
            cancel.IsCancel = true;
            _apply = MakeButton("Renumber");
            _apply.IsDefault = true;
            _apply.Margin = new Thickness(8, 0, 0, 0);
            _apply.SetResourceReference(StyleProperty, "PrimaryButton");
            // The plan is computed again instead of trusting the button state; setting
            // DialogResult closes a dialog shown with ShowDialog.
            _apply.Click += (_, _) =>
            {
                if (Plan() != null) DialogResult = true;
            };
            right.Children.Add(cancel);
            right.Children.Add(_apply);
            Grid.SetColumn(right, 1);
            buttons.Children.Add(right);
            body.Children.Add(buttons);

            Content = body;

            // Handlers are attached only after _apply is assigned, because Refresh dereferences
            // it; hooked earlier, setting SelectedIndex above would run Refresh against a null
            // button.
            _prefix.TextChanged += (_, _) => Refresh();
            _start.TextChanged  += (_, _) => Refresh();
            _order.SelectionChanged += (_, _) => Refresh();

            // Focusing and selecting the start text lets the user overwrite the default "1" by
            // typing.
            Loaded += (_, _) =>
            {
                _start.Focus();
                _start.SelectAll();
            };
            // Sets the preview, note visibility and button state before the first display, since
            // no input has changed yet.
            Refresh();
        }

        /// <summary>The numbers the current inputs would produce, or null when the
        /// start number can't be parsed.</summary>
        private string[]? Plan()
        {
            // An unparsable start short-circuits to null without calling Numbers.
            if (Start is not int start) return null;
            return WireRenumbering.Numbers(_entries, start, Order, Prefix);
        }

        private void Refresh()
        {
            // The direction note describes position-based orders, so it is hidden when the order
            // keeps current numbers.
            _directionNote.Visibility =
                Order == WireNumberOrder.CurrentNumber ? Visibility.Collapsed : Visibility.Visible;
            var plan = Plan();
            // An empty entry list keeps Renumber disabled even when Numbers returns a plan.
            _apply.IsEnabled = plan != null && _entries.Count > 0;
            // At most five lines are shown: twelve wires preview five pairs, three wires preview
            // three; entries with an empty name are listed as "Unnamed".
            _preview.Text = plan == null
                ? "Enter a positive whole number with room for every wire."
                : string.Join("\n", Enumerable.Range(0, System.Math.Min(5, _entries.Count))
                    .Select(i => $"{(string.IsNullOrEmpty(_entries[i].Name) ? "Unnamed" : _entries[i].Name)}  →  {plan[i]}"));
        }

        private static TextBlock Note(string text, Thickness margin)
        {
            // Shared helper for the secondary-coloured wrapped notes, including the undo notice
            // beside the buttons.
            var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = margin };
            t.SetResourceReference(ForegroundProperty, "TextSecondary");
            return t;
        }

        private static Button MakeButton(string text)
        {
            var b = new Button
            {
                MinWidth = 90, Height = 32,
            };
            // The label inherits the button's resolved foreground.
            b.Content = new TextBlock { Text = text };
            ((TextBlock)b.Content).SetBinding(TextBlock.ForegroundProperty,
                new System.Windows.Data.Binding("Foreground") { Source = b });
            // The binding uses this button as its Source, so a style applied later, such as
            // PrimaryButton, also recolours the label.
            return b;
        }

        private static void Row(string label, Control input, StackPanel body)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // A fixed 90-unit label column lines up the inputs of every row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            // Only text boxes are padded here; other controls keep whatever padding the caller
            // set.
            if (input is TextBox box) box.Padding = new Thickness(7, 5, 7, 5);
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            body.Children.Add(row);
        }
    }
}
