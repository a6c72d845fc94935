using System.Windows;
using System.Windows.Controls;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// AI catalog settings: the Anthropic API key and the address requests are sent to. Values are
    /// written to <see cref="ApiKeyStore"/> only on Save; a blank key clears the stored one.
    /// </summary>
    public class AISettingsDialog : Window
    {
        private readonly PasswordBox _keyBox;
        private readonly TextBox _endpointBox;

        public AISettingsDialog()
        {
            var store = ApiKeyStore.Instance;
            Title = "AI Settings";
            Width = 440;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Anthropic API key", FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
            _keyBox = new PasswordBox { Password = store.AnthropicKey ?? "", Margin = new Thickness(0, 0, 0, 4) };
            stack.Children.Add(_keyBox);
            stack.Children.Add(new TextBlock
            {
                Text = "Stored encrypted for this Windows account only.",
                FontSize = 10, Opacity = 0.7, Margin = new Thickness(0, 0, 0, 12)
            });

            stack.Children.Add(new TextBlock { Text = "API endpoint", FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
            _endpointBox = new TextBox { Text = store.AnthropicEndpoint, Margin = new Thickness(0, 0, 0, 4) };
            stack.Children.Add(_endpointBox);
            var resetBtn = new Button { Content = "Use default", Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
            resetBtn.Click += (_, _) => _endpointBox.Text = AIConnectorExtractorService.DefaultAnthropicEndpoint;
            stack.Children.Add(resetBtn);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            btnRow.Children.Add(new Button { Content = "Cancel", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true });
            var saveBtn = new Button { Content = "Save", Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
            saveBtn.Click += (_, _) =>
            {
                store.AnthropicKey = _keyBox.Password.Trim();
                store.AnthropicEndpoint = _endpointBox.Text;
                DialogResult = true;
            };
            btnRow.Children.Add(saveBtn);
            stack.Children.Add(btnRow);
            Content = stack;
        }
    }
}
