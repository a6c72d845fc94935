using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IxdeLor.Views;

/// <summary>
/// The paper the canvases draw on. A white sheet takes the theme's paper (dark under the dark
/// themes); a sheet given its own colour keeps it. Exports render on real white paper.
/// </summary>
public static class CanvasAppearance
{
    private static readonly string[] PaperKeys =
    {
        "FormboardSheetBrush", "FormboardPaperBackingBrush", "FormboardAnnotationPaperBrush",
        "CanvasPaperBrush", "CanvasAnnotationPaperBrush",
    };

    /// <summary>Fills a sheet's border (a Rectangle or a Border) for the sheet's background colour.</summary>
    public static void SetPaperFill(FrameworkElement sheetBorder, string? backgroundHex, bool formboard)
    {
        DependencyProperty property = sheetBorder switch
        {
            Shape => Shape.FillProperty,
            Border => Border.BackgroundProperty,
            Panel => Panel.BackgroundProperty,
            Control => Control.BackgroundProperty,
            _ => throw new ArgumentException("The sheet border has no fill.", nameof(sheetBorder)),
        };
        if (IsWhite(backgroundHex))
        {
            sheetBorder.SetResourceReference(property, formboard ? "FormboardSheetBrush" : "CanvasPaperBrush");
            return;
        }
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(backgroundHex!));
            brush.Freeze();
            sheetBorder.SetValue(property, brush);
        }
        catch (Exception)
        {
            sheetBorder.SetResourceReference(property, formboard ? "FormboardSheetBrush" : "CanvasPaperBrush");
        }
    }

    /// <summary>
    /// Puts every canvas on white paper with light-theme drawing until the returned scope is
    /// disposed, so an image or print made under a dark theme still reads on paper.
    /// </summary>
    public static IDisposable UseDocumentPaper() => new DocumentPaperScope();

    private static bool IsWhite(string? hex)
    {
        var s = (hex ?? "").Trim().TrimStart('#').ToUpperInvariant();
        return s is "" or "FFF" or "FFFFFF" or "FFFFFFFF" or "WHITE";
    }

    private sealed class DocumentPaperScope : IDisposable
    {
        private readonly List<(string Key, bool Had, object? Value)> _saved = new();
        private bool _disposed;

        public DocumentPaperScope()
        {
            var resources = Application.Current?.Resources;
            if (resources == null) return;
            foreach (var key in PaperKeys)
                Replace(resources, key, Brushes.White);
            Replace(resources, "FormboardDark", false);
        }

        private void Replace(ResourceDictionary resources, string key, object value)
        {
            _saved.Add((key, resources.Contains(key), resources.Contains(key) ? resources[key] : null));
            resources[key] = value;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var resources = Application.Current?.Resources;
            if (resources == null) return;
            // Restored in reverse, so a key set twice gets its first value back.
            for (int i = _saved.Count - 1; i >= 0; i--)
            {
                var (key, had, value) = _saved[i];
                if (had) resources[key] = value;
                else resources.Remove(key);
            }
        }
    }
}
