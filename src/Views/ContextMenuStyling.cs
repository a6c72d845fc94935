using System.Windows.Controls;

namespace IxdeLor.Views;

/// <summary>Shared looks for context-menu items.</summary>
public static class ContextMenuStyling
{
    /// <summary>Marks a destructive item (delete, remove) in the theme's error colour.</summary>
    public static void MarkDanger(MenuItem item) => item.SetResourceReference(Control.ForegroundProperty, "ErrorBrush");
}
