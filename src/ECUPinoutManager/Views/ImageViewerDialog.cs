using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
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
            view.Source = IxdeLor.Services.ImageLibraryService.Decode(Convert.FromBase64String(image?.ImageData ?? ""));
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
