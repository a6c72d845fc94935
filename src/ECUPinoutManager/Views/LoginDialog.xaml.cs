/*
 * Runs a sign-in and registration dialog that checks the email and password fields, calls
 * FirebaseService to log in, register or send a password reset, and shows failures as inline error
 * text. A tab toggle switches the shared form between modes by setting _isRegisterMode, and
 * Submit_Click reads that flag to pick its checks and service call. On success it sets LoggedIn
 * and DialogResult to true and closes, while the close button sets DialogResult to false.
 */
using System.Windows;
using System.Windows.Input;
using ECUPinoutManager.Services;

namespace ECUPinoutManager.Views
{
    public partial class LoginDialog : Window
    {
        /// <summary>
        /// Set to true only after a successful register or login, just before the dialog closes.
        /// </summary>
        public bool LoggedIn { get; private set; }

        /// <summary>
        /// Starts false, so the dialog opens in sign-in mode, and only Tab_Changed changes it.
        /// </summary>
        private bool _isRegisterMode = false;

        public LoginDialog()
        {
            InitializeComponent();
            ThemeService.Instance.ApplyToWindow(this);
            EmailBox.Focus();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging happens on single clicks only, so a double-click on the title bar does not
            // start a drag.
            if (e.ClickCount == 1) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Guard against being called before InitializeComponent finishes
            if (ConfirmPasswordPanel == null) return;

            // IsChecked is a nullable bool, so an unset (null) state counts as sign-in mode.
            _isRegisterMode = RegisterTab.IsChecked == true;
            ConfirmPasswordPanel.Visibility = _isRegisterMode ? Visibility.Visible : Visibility.Collapsed;
            DisplayNamePanel.Visibility = _isRegisterMode ? Visibility.Visible : Visibility.Collapsed;
            ForgotPasswordLink.Visibility = _isRegisterMode ? Visibility.Collapsed : Visibility.Visible;
            SubmitButton.Content = _isRegisterMode ? "Create Account" : "Sign In";
            // Switching modes hides any error left over from the other mode.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // Email is trimmed, so a whitespace-only entry is rejected as empty, while the
            // password is used exactly as typed.
            var email = EmailBox.Text?.Trim();
            var password = PasswordBox.Password;

            if (string.IsNullOrEmpty(email)) { ShowError("Please enter your email address."); return; }
            if (string.IsNullOrEmpty(password)) { ShowError("Please enter your password."); return; }

            if (_isRegisterMode)
            {
                var confirm = ConfirmPasswordBox.Password;
                var name = DisplayNameBox.Text?.Trim();

                // The mismatch check comes first, so "abc" typed twice passes it and then fails
                // the six-character minimum.
                if (password != confirm) { ShowError("Passwords do not match."); return; }
                if (password.Length < 6) { ShowError("Password must be at least 6 characters."); return; }
                // A blank display name becomes the text before the first '@', or the whole email
                // if it has no '@'.
                if (string.IsNullOrEmpty(name)) name = email.Split('@')[0];

                // The button stays disabled during the await so a second click cannot start
                // another request, and it is re-enabled whether the call succeeds or fails.
                SubmitButton.IsEnabled = false;
                SubmitButton.Content = "Creating Account...";

                var (success, message) = await FirebaseService.Instance.RegisterAsync(email, password, name);

                SubmitButton.IsEnabled = true;
                SubmitButton.Content = "Create Account";

                if (success)
                {
                    LoggedIn = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // The service's message is shown as given.
                    ShowError(message);
                }
            }
            else
            {
                SubmitButton.IsEnabled = false;
                SubmitButton.Content = "Signing In...";

                var (success, message) = await FirebaseService.Instance.LoginAsync(email, password);

                SubmitButton.IsEnabled = true;
                SubmitButton.Content = "Sign In";

                if (success)
                {
                    LoggedIn = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(message);
                }
            }
        }

        private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text?.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ShowError("Please enter your email address first.");
                return;
            }

            // The button is not disabled here, and success is reported in a message box rather
            // than the inline error text.
            var (success, message) = await FirebaseService.Instance.ResetPasswordAsync(email);
            if (success)
                ThemedMessageBox.Show("Password reset email sent. Please check your inbox.",
                    "Reset Email Sent", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                ShowError(message);
        }

        /// <summary>
        /// The error stays visible until the next submit or a mode switch hides it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
