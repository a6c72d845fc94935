using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;

namespace ECUPinoutManager.Views;

/// <summary>Shows a connector picture at full size, scaled to fit a resizable window.</summary>
public class ImageViewerDialog : Window
{
    public ImageViewerDialog(ConnectorImage image)
    {
        Title = string.IsNullOrEmpty(image?.FileName) ? "Image" : image.FileName;
        Width = 900;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var view = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(8) };
        try
        {
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(Convert.FromBase64String(image?.ImageData ?? "")))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
            }
            view.Source = bitmap;
            Content = view;
        }
        catch
        {
            Content = new TextBlock
            {
                Text = "This image could not be read.",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        ThemeService.Instance.ApplyToWindow(this);
        KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }
}
