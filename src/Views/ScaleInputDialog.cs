/*
 * Modal dialog that edits an image scale as a percentage while exposing it as a fraction, where
 * 1.0 means 100%. A slider and a text box mirror each other, but only the typed text decides the
 * result. On OK the text is parsed, divided by 100 and clamped to 0.25–4.0. Cancel or unparseable
 * text leaves Scale at the value passed in.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxdeLor.Views;

public class ScaleInputDialog : Window
{
    private readonly TextBox _input;
    private readonly Slider _slider;
    /// <summary>
    /// Stops the feedback loop between the two controls. Without it, typing "5" on the way to "50"
    /// would move the clamped slider to 25, and ValueChanged would overwrite the text with "25".
    /// </summary>
    private bool _syncingFromInput;

    /// <summary>
    /// Starts as the constructor's argument, so a cancelled dialog still reports the original
    /// scale.
    /// </summary>
    public double Scale { get; private set; }

    public ScaleInputDialog(double currentScale)
    {
        Scale = currentScale;
        Title = "Connector Image Scale";
        Width = 360;
        Height = 200;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(45, 45, 48));
        FontFamily = new FontFamily("Segoe UI");

        var panel = new StackPanel { Margin = new Thickness(16) };

        panel.Children.Add(new TextBlock
        {
            Text = "Scale (%):",
            Foreground = new SolidColorBrush(Color.FromRgb(192, 192, 192)),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Row: slider + typed value
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _slider = new Slider
        {
            Minimum = 25,
            Maximum = 400,
            Value = Math.Clamp(currentScale * 100, 25, 400),
            TickFrequency = 25,
            IsSnapToTickEnabled = false,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        _input = new TextBox
        {
            Width = 80,
            Padding = new Thickness(8, 4, 8, 4),
            Background = new SolidColorBrush(Color.FromRgb(37, 37, 40)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            CaretBrush = Brushes.White,
            Text = (currentScale * 100).ToString("F0", CultureInfo.InvariantCulture),
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        // Together with the focus call at the end of the constructor, this lets the first
        // keystroke replace the whole value.
        _input.SelectAll();

        _slider.ValueChanged += (s, e) =>
        {
            if (_syncingFromInput) return;
            // Slider moves always write a whole percent into the text box.
            _input.Text = ((int)Math.Round(_slider.Value)).ToString(CultureInfo.InvariantCulture);
        };

        _input.TextChanged += (s, e) =>
        {
            // NumberStyles.Any allows thousands separators, so "1,250" parses as 1250 and moves
            // the slider to 400. Text that does not parse leaves the slider where it was.
            if (double.TryParse(_input.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
            {
                _syncingFromInput = true;
                _slider.Value = Math.Clamp(v, 25, 400);
                _syncingFromInput = false;
            }
        };

        Grid.SetColumn(_slider, 0);
        Grid.SetColumn(_input, 1);
        row.Children.Add(_slider);
        row.Children.Add(_input);
        panel.Children.Add(row);

        panel.Children.Add(new TextBlock
        {
            Text = "Range: 25% — 400%",
            Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0)
        });

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var cancelBtn = MakeButton("Cancel");
        cancelBtn.IsCancel = true;
        // IsCancel also maps the Esc key to this button; setting DialogResult closes the dialog.
        cancelBtn.Click += (s, e) => { DialogResult = false; };

        var okBtn = MakeButton("OK", true);
        // IsDefault maps the Enter key to this button, which runs Accept.
        okBtn.IsDefault = true;
        okBtn.Click += (s, e) => Accept();

        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(new Border { Width = 8 });
        buttonRow.Children.Add(okBtn);
        panel.Children.Add(buttonRow);

        Content = panel;

        _input.Focus();
    }

    private void Accept()
    {
        // Reads the text, not the slider, so out-of-range entries are clamped only here: "500"
        // gives 4.0 and "10" gives 0.25. Unparseable text leaves the dialog open.
        if (double.TryParse(_input.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
        {
            Scale = Math.Clamp(val / 100.0, 0.25, 4.0);
            DialogResult = true;
        }
    }

    /// <summary>
    /// The accent variant paints the OK button blue; any other button gets the neutral grey.
    /// </summary>
    private static Button MakeButton(string text, bool accent = false)
    {
        var btn = new Button
        {
            Content = text,
            Width = 90,
            Height = 28,
            Foreground = Brushes.White
        };
        if (accent)
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(91, 155, 213));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(91, 155, 213));
        }
        else
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(62, 62, 66));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 89));
        }
        return btn;
    }
}
