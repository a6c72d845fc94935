using System.Windows;
using System.Windows.Controls;

namespace IxdeLor.Views
{
    /// <summary>
    /// Asks for the signal (net) name of a wire. NetName holds the trimmed text after OK and the
    /// name passed in otherwise; an empty name clears the net.
    /// </summary>
    public class NetNameInputDialog : Window
    {
        private readonly TextBox _nameBox;

        public string NetName { get; private set; }

        public NetNameInputDialog(string currentName)
        {
            NetName = currentName ?? string.Empty;
            Title = "Net Name";
            Width = 340;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Signal name for this wire:", Margin = new Thickness(0, 0, 0, 6) });
            _nameBox = new TextBox { Text = NetName, Margin = new Thickness(0, 0, 0, 16) };
            stack.Children.Add(_nameBox);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = new Button { Content = "OK", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (s, e) =>
            {
                NetName = _nameBox.Text.Trim();
                DialogResult = true;
            };
            var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            stack.Children.Add(buttons);
            Content = stack;

            Loaded += (s, e) => { _nameBox.Focus(); _nameBox.SelectAll(); };
        }
    }
}
