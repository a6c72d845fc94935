/*
 * Shows the About window: it fills in the assembly's major.minor.build version, lets the title bar
 * drag the window, and opens EULA.txt from the application folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace IxdeLor.Views
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            // Set version from assembly
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
                VersionText.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void ViewLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string eulaPath = Path.Combine(AppContext.BaseDirectory, "EULA.txt");
                // If the file is absent nothing happens. Any launch failure is swallowed.
                // UseShellExecute opens the file with its associated program.
                if (File.Exists(eulaPath))
                {
                    Process.Start(new ProcessStartInfo(eulaPath) { UseShellExecute = true });
                }
            }
            catch { }
        }
    }
}
