/*
 * Shows a connector's image views as a gallery with one large preview. A toggle switches between a
 * theme-dependent treated image and the original. SetConnector rebuilds the view list from
 * scratch, drops views with no data or a failed load, selects the first view and calls
 * UpdateImage. UpdateImage pushes the toggle state to every view and refreshes the preview,
 * caption and button visibility. While loaded, the control rebuilds on theme changes so the
 * treatment follows the new theme, keeping the selected index and toggle state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace IxdeLor.Views
{
    /// <summary>
    /// Shared, read-only connector detail preview: a gallery of the connector's
    /// image views, shown either technically treated or as the original image.
    /// This is a pure read/display component — it never edits a connector.
    /// </summary>
    public partial class ConnectorTechnicalPreview : UserControl
    {
        /// <summary>
        /// Both bitmaps are fixed at construction; ShowOriginal picks which one Image exposes and
        /// raises PropertyChanged so bound thumbnails refresh.
        /// </summary>
        private sealed class PreviewView : INotifyPropertyChanged
        {
            private readonly System.Windows.Media.Imaging.BitmapSource _original;
            private readonly System.Windows.Media.Imaging.BitmapSource _technical;

            public ConnectorViewType View { get; }
            public string Label { get; }
            public System.Windows.Media.Imaging.BitmapSource Image { get; private set; }

            public event PropertyChangedEventHandler? PropertyChanged;

            public PreviewView(ConnectorViewType view, string label, System.Windows.Media.Imaging.BitmapSource source)
            {
                View = view;
                Label = label;
                _original = source;
                // The treatment flags are read from the theme current at construction, which is
                // why a theme change rebuilds every view.
                var theme = ThemeService.Instance.CurrentTheme;
                Image = _technical = ConnectorImageTreatment.Technical(
                    source,
                    theme is AppTheme.Schematic or AppTheme.Blueprint,
                    theme != AppTheme.Void);
            }

            public void ShowOriginal(bool showOriginal)
            {
                var next = showOriginal ? _original : _technical;
                // Skips the notification when the image would not change.
                if (ReferenceEquals(Image, next)) return;
                Image = next;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
            }
        }

        private readonly List<PreviewView> _views = new();
        private PreviewView? _selectedView;
        private bool _showOriginal;
        private Connector? _connector;

        public ConnectorTechnicalPreview()
        {
            InitializeComponent();
            // Removing before adding keeps repeated Loaded events from attaching the handler
            // twice. Unloaded detaches it so the shared ThemeService no longer calls into this
            // control.
            Loaded += (_, _) => { ThemeService.Instance.ThemeChanged -= OnThemeChanged; ThemeService.Instance.ThemeChanged += OnThemeChanged; };
            Unloaded += (_, _) => ThemeService.Instance.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object? sender, AppTheme theme)
        {
            if (_connector == null) return;
            // Captured first because SetConnector resets the selection and the toggle.
            var prevIndex = ViewGallery.SelectedIndex;
            var wasOriginal = _showOriginal;
            SetConnector(_connector);
            if (prevIndex >= 0 && prevIndex < _views.Count)
                ViewGallery.SelectedIndex = prevIndex;
            // SetConnector turns the toggle off, so it is restored and the images refreshed.
            if (wasOriginal) { _showOriginal = true; UpdateImage(); }
        }

        public ConnectorViewType? SelectedViewType => _selectedView?.View;

        public void SetConnector(Connector? connector)
        {
            _connector = connector;
            // The same list instance is bound again later; clearing ItemsSource first makes the
            // gallery reread the rebuilt list.
            ViewGallery.ItemsSource = null;
            _views.Clear();
            _selectedView = null;
            _showOriginal = false;
            ViewCaption.Text = "CONNECTOR VIEW";

            if (connector != null)
            {
                foreach (var view in connector.GetAvailableImageViews())
                {
                    var label = Connector.ViewDisplayName(view).ToUpperInvariant();
                    var data = connector.GetViewImageData(view);
                    if (data != null && data.Length > 0)
                    {
                        try
                        {
                            var image = connector.GetImage(view);
                            _views.Add(new PreviewView(view, label, image));
                        }
                        catch
                        {
                            // Skip views whose image fails to decode; other views still show.
                        }
                    }
                }
            }

            // The gallery strip appears only with two or more views; a single view shows just the
            // preview.
            GalleryPanel.Visibility = _views.Count > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ViewGallery.ItemsSource = _views;
            // Selecting index 0 raises SelectionChanged, which sets _selectedView. With no views,
            // -1 leaves it null, and UpdateImage then shows the no-image state.
            ViewGallery.SelectedIndex = _views.Count > 0 ? 0 : -1;
            UpdateImage();
        }

        private void ViewGallery_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The as cast gives null when nothing is selected, which hides the toggle.
            _selectedView = ViewGallery.SelectedItem as PreviewView;
            UpdateImage();
        }

        private void ViewToggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _showOriginal = !_showOriginal;
            UpdateImage();
        }

        private void UpdateImage()
        {
            foreach (var view in _views)
                view.ShowOriginal(_showOriginal);

            PreviewImage.Source = _selectedView?.Image;
            ViewCaption.Text = _selectedView == null ? "CONNECTOR VIEW" : _selectedView.Label + " VIEW";
            // The label names the mode the button switches to, not the one shown.
            ViewToggleLabel.Text = _showOriginal ? "TECHNICAL" : "ORIGINAL";
            ViewToggle.Visibility = _selectedView == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            NoImage.Visibility = _selectedView == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
}
