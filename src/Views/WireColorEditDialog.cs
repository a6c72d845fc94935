using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    /// <summary>
    /// Edits one library wire color. The entry passed in is changed only when OK is clicked, and
    /// only with a valid six-digit hex value.
    /// </summary>
    public class WireColorEditDialog : Window
    {
        private readonly WireColorEntry _color;
        private readonly TextBox _nameBox;
        private readonly TextBox _hexBox;
        private readonly TextBox _abbrBox;
        private readonly CheckBox _stripedCheck;
        private readonly TextBox _stripeHexBox;
        private readonly TextBox _stripeAbbrBox;
        private readonly Border _swatch;
        private readonly TextBlock _errorText;

        public TextBlock HeaderText { get; }

        public WireColorEditDialog(WireColorEntry color)
        {
            _color = color;
            Title = "Wire Color";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(16) };
            HeaderText = new TextBlock { Text = "Edit Wire Color", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            stack.Children.Add(HeaderText);

            _nameBox = AddField(stack, "Name", color.Name);
            _hexBox = AddField(stack, "Hex color (RRGGBB)", color.HexColor);
            _swatch = new Border { Height = 18, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 10) };
            stack.Children.Add(_swatch);
            _abbrBox = AddField(stack, "Abbreviation", color.Abbreviation);

            _stripedCheck = new CheckBox { Content = "Striped", IsChecked = color.IsStriped, Margin = new Thickness(0, 0, 0, 10) };
            stack.Children.Add(_stripedCheck);
            _stripeHexBox = AddField(stack, "Stripe hex color", color.StripeHexColor ?? "FFFFFF");
            _stripeAbbrBox = AddField(stack, "Stripe abbreviation", color.StripeAbbreviation ?? "");

            _errorText = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(_errorText);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancelBtn = new Button { Content = "Cancel", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            btnRow.Children.Add(cancelBtn);
            var okBtn = new Button { Content = "OK", Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
            okBtn.Click += Ok_Click;
            btnRow.Children.Add(okBtn);
            stack.Children.Add(btnRow);
            Content = stack;

            _hexBox.TextChanged += (_, _) => UpdateSwatch();
            _stripedCheck.Checked += (_, _) => UpdateStripeFields();
            _stripedCheck.Unchecked += (_, _) => UpdateStripeFields();
            UpdateSwatch();
            UpdateStripeFields();
        }

        private static TextBox AddField(Panel stack, string label, string value)
        {
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
            var box = new TextBox { Text = value ?? "", Margin = new Thickness(0, 0, 0, 10) };
            stack.Children.Add(box);
            return box;
        }

        /// <summary>Six hex digits, upper case, without '#'; null when the text is not a color.</summary>
        private static string? NormalizeHex(string text)
        {
            var hex = (text ?? "").Trim().TrimStart('#').ToUpperInvariant();
            return hex.Length == 6 && hex.All(Uri.IsHexDigit) ? hex : null;
        }

        private void UpdateSwatch()
        {
            var hex = NormalizeHex(_hexBox.Text);
            _swatch.Background = hex == null
                ? Brushes.Transparent
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
        }

        private void UpdateStripeFields()
        {
            bool striped = _stripedCheck.IsChecked == true;
            _stripeHexBox.IsEnabled = striped;
            _stripeAbbrBox.IsEnabled = striped;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var name = _nameBox.Text.Trim();
            var hex = NormalizeHex(_hexBox.Text);
            bool striped = _stripedCheck.IsChecked == true;
            var stripeHex = striped ? NormalizeHex(_stripeHexBox.Text) : _color.StripeHexColor;
            if (name.Length == 0) { _errorText.Text = "Enter a name."; return; }
            if (hex == null || (striped && stripeHex == null))
            {
                _errorText.Text = "Colors are six hex digits, for example FF373B.";
                return;
            }

            _color.Name = name;
            _color.HexColor = hex;
            _color.Abbreviation = _abbrBox.Text.Trim();
            _color.IsStriped = striped;
            if (striped)
            {
                _color.StripeHexColor = stripeHex;
                _color.StripeAbbreviation = _stripeAbbrBox.Text.Trim();
            }
            DialogResult = true;
        }
    }
}
