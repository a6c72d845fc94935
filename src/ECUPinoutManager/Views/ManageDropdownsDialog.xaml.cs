/*
 * Shows the custom entries of one of three categories, Functions, Systems or Notes, taken from
 * AutoCompleteData, and lets the user delete them. The field _currentCategory is the shared state:
 * each tab handler sets it, then RefreshList rebinds the list and UpdateTabStyles highlights the
 * matching tab. DeleteItem_Click reads the entry text from the clicked button's Tag and asks for
 * confirmation. It then calls the remove method for the current category and rebinds the list only
 * when removal succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using ECUPinoutManager.Models;
using ECUPinoutManager.Services;

namespace ECUPinoutManager.Views;

public partial class ManageDropdownsDialog : Window
{
    /// <summary>
    /// Must equal one of the three literals used in the switches; any other value leaves the list
    /// as it was and highlights no tab.
    /// </summary>
    private string _currentCategory = "Functions";

    public ManageDropdownsDialog()
    {
        InitializeComponent();
        ThemeService.Instance.ApplyToWindow(this);
        // Runs after InitializeComponent so the named controls exist; the dialog opens on the
        // Functions tab.
        RefreshList();
        UpdateTabStyles();
    }

    private void FunctionsTab_Click(object sender, RoutedEventArgs e)
    {
        _currentCategory = "Functions";
        RefreshList();
        UpdateTabStyles();
    }

    private void SystemsTab_Click(object sender, RoutedEventArgs e)
    {
        _currentCategory = "Systems";
        RefreshList();
        UpdateTabStyles();
    }

    private void NotesTab_Click(object sender, RoutedEventArgs e)
    {
        _currentCategory = "Notes";
        RefreshList();
        UpdateTabStyles();
    }

    private void UpdateTabStyles()
    {
        // FindResource throws if either style key cannot be found in the window's resource lookup.
        var activeStyle = (Style)FindResource("PrimaryButton");
        var inactiveStyle = (Style)FindResource("SecondaryButton");

        FunctionsTab.Style = _currentCategory == "Functions" ? activeStyle : inactiveStyle;
        SystemsTab.Style = _currentCategory == "Systems" ? activeStyle : inactiveStyle;
        NotesTab.Style = _currentCategory == "Notes" ? activeStyle : inactiveStyle;
    }

    private void RefreshList()
    {
        // Skips all work if the list control has not been created yet.
        if (ItemsList == null) return;

        switch (_currentCategory)
        {
            case "Functions":
                CategoryLabel.Text = "Custom Functions (click X to delete)";
                var functions = AutoCompleteData.GetCustomFunctions();
                ItemsList.ItemsSource = functions;
                // The empty-state text is shown only when the returned collection has zero
                // entries.
                NoItemsText.Visibility = functions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                break;

            case "Systems":
                CategoryLabel.Text = "Custom Systems (click X to delete)";
                // The Systems tab is backed by the signal-type list, not a separate systems list.
                var types = AutoCompleteData.GetCustomSignalTypes();
                ItemsList.ItemsSource = types;
                NoItemsText.Visibility = types.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                break;

            case "Notes":
                CategoryLabel.Text = "Custom Notes (click X to delete)";
                var notes = AutoCompleteData.GetCustomNotes();
                ItemsList.ItemsSource = notes;
                NoItemsText.Visibility = notes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                break;
        }
    }

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the entry text; clicks whose sender is not a Button or whose Tag is not a
        // string are ignored.
        if (sender is Button button && button.Tag is string item)
        {
            var result = ThemedMessageBox.Show(
                $"Delete '{item}' from the list?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Stays false if the category matches no case, which also leads to the
                // default-items notice below.
                bool removed = false;
                switch (_currentCategory)
                {
                    case "Functions":
                        removed = AutoCompleteData.RemoveFunction(item);
                        break;
                    case "Systems":
                        removed = AutoCompleteData.RemoveSignalType(item);
                        break;
                    case "Notes":
                        removed = AutoCompleteData.RemoveNote(item);
                        break;
                }

                // A false return from the remove call is reported as a default item, and the list
                // is left unchanged.
                if (removed)
                {
                    RefreshList();
                }
                else
                {
                    ThemedMessageBox.Show(
                        "Cannot delete default items.",
                        "Cannot Delete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
