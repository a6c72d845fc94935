/*
 * Builds and drives the style half of the note dialog: colour buttons open a picker and write the
 * chosen hex through a setter the caller supplies, and Paint loads a look into the swatches and
 * combos and hangs it on the dialog root's Tag. Combo edits and colour picks both end in Preview,
 * which restyles the first TextBox in the root panel, so the root's Tag is the state the two paths
 * share. Until Paint has run, a colour pick writes its value but previews nothing. UpdateDefault
 * and CopyTo carry the finished look out, to the stored defaults or to a note.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// The note dialog's style controls: colour buttons, the border and font combos, and the text box
/// that previews the note's look. The dialog edits a <see cref="NoteStyleDefaults"/> working copy.
/// </summary>
public static class NoteStyleAppearance
{
    /// <summary>Holds the look a combo currently edits, so one handler serves every repaint.</summary>
    private sealed class LookRef
    {
        /// <summary>
        /// Replaced on every Paint, so the handlers wired once in Bind always write into the look
        /// shown last.
        /// </summary>
        public NoteStyleDefaults Look = new();
    }

    /// <summary>A button showing a colour swatch; clicking it picks a new colour and writes it.</summary>
    public static Button ColorButton(Func<string> read, Action<string> write, FrameworkElement owner,
        Func<Window> dialog, Func<FormboardNote> note, NoteStyleDefaults look)
    {
        // Stretch lets the swatch rectangle span the button's width rather than shrink to its
        // content size.
        var button = new Button { Height = 24, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(3) };
        SetSwatch(button, read());
        button.Click += (_, _) =>
        {
            // The picker opens on the current colour; it is owned by the dialog when there is one,
            // else by the window that holds owner.
            var picker = new ColorPickerDialog(read()) { Owner = dialog() ?? Window.GetWindow(owner) };
            // Cancel or an empty hex leaves both the stored colour and the swatch untouched.
            if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedHex)) return;
            write(picker.SelectedHex);
            SetSwatch(button, picker.SelectedHex);
            // The dialog's root carries the look being edited; the preview follows it.
            if (dialog()?.Content is FrameworkElement { Tag: NoteStyleDefaults current } root)
                Preview(root, current);
        };
        return button;
    }

    /// <summary>Shows a look in the dialog: swatches, combos and the text box's own styling.</summary>
    public static void Paint(string noteText, NoteStyleDefaults look, FrameworkElement root,
        Button backgroundButton, Button borderButton, Button textColorButton,
        ComboBox borderStyleBox, ComboBox borderWidthBox, ComboBox fontSizeBox)
    {
        root.Tag = look;
        SetSwatch(backgroundButton, look.BackgroundHex);
        SetSwatch(borderButton, look.BorderHex);
        SetSwatch(textColorButton, look.TextHex);

        // Bind hooks each combo up only on its first Paint; later calls just point it at the new
        // look and select the matching entry.
        Bind(borderStyleBox, look, l => l.BorderStyle.ToString(), (l, text) =>
        {
            if (Enum.TryParse<NoteBorderStyle>(text, out var style)) l.BorderStyle = style;
        }, root);
        Bind(borderWidthBox, look, l => Number(l.BorderWidth), (l, text) =>
        {
            // Widths below zero are dropped, so a typed -1 keeps the last width; zero is allowed.
            if (TryNumber(text, out var width) && width >= 0) l.BorderWidth = width;
        }, root);
        Bind(fontSizeBox, look, l => Number(l.FontSize), (l, text) =>
        {
            // Font size must be above zero; text that does not parse in the current culture, or
            // that gives infinity, is ignored as well.
            if (TryNumber(text, out var size) && size > 0) l.FontSize = size;
        }, root);
        Preview(root, look);
    }

    /// <summary>Saves the look as the default for new notes and says so in the status line.</summary>
    public static void UpdateDefault(FormboardData data, NoteStyleDefaults look, TextBlock status)
    {
        try
        {
            // Saving a copy keeps the default apart from the working look, and Current is set only
            // after Save returns, so a failed save leaves the old default in force.
            var defaults = look.Clone();
            defaults.Save(NoteStyleDefaults.DefaultPath);
            NoteStyleDefaults.Current = defaults;
            status.Text = "Saved as the default look for new notes";
        }
        catch (Exception ex)
        {
            LogService.Error("NoteDefaults", "Could not save the note defaults", ex);
            status.Text = "The default look could not be saved";
        }
    }

    public static void CopyTo(NoteStyleDefaults look, FormboardNote note) => look.ApplyTo(note);

    /// <summary>True when the note's look differs from <paramref name="look"/>.</summary>
    public static bool Changed(NoteStyleDefaults look, FormboardNote note)
    {
        // Colours compare ignoring case, so "#ff0000" and "#FF0000" count as equal; width, style,
        // font size and corner radius must match exactly.
        var now = NoteStyleDefaults.From(note);
        return !string.Equals(now.BackgroundColor, look.BackgroundColor, StringComparison.OrdinalIgnoreCase)
               || !string.Equals(now.BorderColor, look.BorderColor, StringComparison.OrdinalIgnoreCase)
               || !string.Equals(now.TextColor, look.TextColor, StringComparison.OrdinalIgnoreCase)
               || now.BorderWidth != look.BorderWidth
               || now.BorderStyle != look.BorderStyle
               || now.FontSize != look.FontSize
               || now.CornerRadius != look.CornerRadius;
    }

    private static void Bind(ComboBox box, NoteStyleDefaults look, Func<NoteStyleDefaults, string> read,
        Action<NoteStyleDefaults, string> write, FrameworkElement root)
    {
        // The LookRef in Tag marks a combo as already wired, so repeated Paint calls add no second
        // set of handlers.
        if (box.Tag is not LookRef reference)
        {
            reference = new LookRef();
            box.Tag = reference;
            void Apply(string? text)
            {
                if (text == null) return;
                write(reference.Look, text);
                Preview(root, reference.Look);
            }
            box.SelectionChanged += (_, _) => Apply(box.SelectedItem as string ?? (box.SelectedItem as ComboBoxItem)?.Content as string);
            // Typed text counts only when the box loses focus, so a half-typed number is not
            // applied on each keystroke.
            box.LostKeyboardFocus += (_, _) => { if (box.IsEditable) Apply(box.Text); };
        }
        reference.Look = look;
        string value = read(look);
        // Items may be plain strings or ComboBoxItems with string content; the match ignores case,
        // and an editable box shows a value without an entry as typed text.
        var match = box.Items.Cast<object>().FirstOrDefault(i => string.Equals(i as string ?? (i as ComboBoxItem)?.Content as string, value, StringComparison.OrdinalIgnoreCase));
        if (match != null) box.SelectedItem = match;
        else if (box.IsEditable) box.Text = value;
    }

    private static void Preview(FrameworkElement root, NoteStyleDefaults look)
    {
        var editor = (root as Panel)?.Children.OfType<TextBox>().FirstOrDefault();
        if (editor == null) return;
        editor.Background = new SolidColorBrush(ParseColor(look.BackgroundHex, Colors.White));
        editor.Foreground = new SolidColorBrush(ParseColor(look.TextHex, Colors.Black));
        editor.BorderBrush = new SolidColorBrush(ParseColor(look.BorderHex, Colors.Gray));
        // A None border previews at zero thickness whatever the width.
        editor.BorderThickness = new Thickness(look.BorderStyle == NoteBorderStyle.None ? 0 : Math.Max(0, look.BorderWidth));
        // Only the preview is clamped: a look with size 72 shows at 48 and still holds 72.
        editor.FontSize = Math.Clamp(look.FontSize, 6, 48);
    }

    private static void SetSwatch(Button button, string? hex)
    {
        button.Content = new Rectangle
        {
            Fill = new SolidColorBrush(ParseColor(hex, Colors.Transparent)),
            Stroke = new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)),
            StrokeThickness = 1,
            Height = 16,
        };
        // The tooltip shows the hex as given, while a missing or unreadable one fills the swatch
        // with transparent.
        button.ToolTip = hex;
    }

    private static Color ParseColor(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        // Accepts whatever ColorConverter reads, such as "#RRGGBB" or "#AARRGGBB"; text it rejects
        // gives the fallback instead of an error.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch (Exception) { return fallback; }
    }

    /// <summary>
    /// At most two decimals with no trailing zeros: 2 gives "2", 1.5 gives "1.5", 1.256 gives
    /// "1.26"; the separator follows the current culture.
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    private static bool TryNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value);
}

public partial class FormboardCanvas
{
    /// <summary>An editable combo offering these numbers; any other number can be typed.</summary>
    private static ComboBox IntegerCombo(double[] values)
    {
        // Items are formatted the same way as Number, so a look value of 2 matches the "2" entry
        // in Bind instead of landing as typed text.
        var combo = new ComboBox { IsEditable = true };
        foreach (var value in values)
            combo.Items.Add(value.ToString("0.##", CultureInfo.CurrentCulture));
        return combo;
    }
}
