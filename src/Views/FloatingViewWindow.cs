/*
 * Builds a window, entirely in code, whose Host grid is filled by the caller, with an optional
 * overlaid "Fit View" button that raises FitViewRequested when pressed. A close started by the
 * user raises UserClosedWindow from the Closing handler, while CloseProgrammatically sets a flag
 * first so that event is skipped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdeLor.Views
{
    public class FloatingViewWindow : Window
    {
        /// <summary>
        /// Set only by CloseProgrammatically, and read in the Closing handler to tell code-driven
        /// closes from user ones.
        /// </summary>
        private bool _closingProgrammatically = false;

        public event Action? UserClosedWindow;

        public event Action? FitViewRequested;

        /// <summary>
        /// The caller places the floated content here; this window never adds or removes Host's
        /// children itself.
        /// </summary>
        public Grid Host { get; } = new Grid();

        public FloatingViewWindow(string title, bool showFitButton)
        {
            Title = title;
            Background = new SolidColorBrush(Color.FromRgb(0x17, 0x1A, 0x20));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = true;
            Width = 1100;
            Height = 750;

            // Build layout
            var root = new Grid();
            // Added before the Fit View button, so the button, added later to the same Grid cell,
            // draws on top of the content.
            root.Children.Add(Host); // Host occupies entire window

            // "Fit View" button — top-right, floats over the content
            if (showFitButton)
            {
                var btnContent = new StackPanel { Orientation = Orientation.Horizontal };
                btnContent.Children.Add(new TextBlock
                {
                    Text = "\uE9A6",
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 13,
                    Foreground = System.Windows.Media.Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0)
                });
                btnContent.Children.Add(new TextBlock
                {
                    Text = "Fit View",
                    FontSize = 12,
                    Foreground = System.Windows.Media.Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });

                var fitButton = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x1C, 0x1C, 0x1F)), // #B31C1C1F
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)), // #22FFFFFF
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 8, 14, 8),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 14, 14, 0),
                    Cursor = Cursors.Hand,
                    Child = btnContent
                };

                fitButton.MouseEnter += (s, e) =>
                {
                    fitButton.Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x2A, 0x2A, 0x2F)); // #E62A2A2F
                };
                // Restores the same brush the button starts with, so hover leaves no lasting
                // colour change.
                fitButton.MouseLeave += (s, e) =>
                {
                    fitButton.Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x1C, 0x1C, 0x1F)); // #B31C1C1F
                };
                fitButton.MouseLeftButtonDown += (s, e) =>
                {
                    FitViewRequested?.Invoke();
                    // Marks the press as handled so the window and root grid don't process it
                    // further.
                    e.Handled = true;
                };

                root.Children.Add(fitButton);
            }

            Content = root;

            // Intercept the X / Alt+F4 close so the caller can restore the hosted element first
            Closing += (s, e) =>
            {
                // The handler never sets e.Cancel, so the window still closes after
                // UserClosedWindow subscribers return.
                if (!_closingProgrammatically)
                {
                    UserClosedWindow?.Invoke();
                }
            };
        }

        /// <summary>
        /// Closes the window from code without triggering UserClosedWindow.
        /// </summary>
        public void CloseProgrammatically()
        {
            // The flag must be set before Close, because Closing fires synchronously inside Close
            // and reads it there.
            _closingProgrammatically = true;
            Close();
        }
    }
}
