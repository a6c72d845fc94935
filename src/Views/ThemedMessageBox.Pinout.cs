using System.Windows;

namespace ECUPinoutManager.Views;

/// <summary>The pinout manager's message box: the program's themed box under the name its windows use.</summary>
public static class ThemedMessageBox
{
    public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image)
        => IxdeLor.Views.ThemedMessageBox.Show(message, title, button, image);

    public static MessageBoxResult Show(string message, string title, MessageBoxButton button = MessageBoxButton.OK, Window? owner = null)
        => IxdeLor.Views.ThemedMessageBox.Show(message, title, button, owner);
}
