/*
 * Asks for an inclusive pin range. Add_Click checks that both numbers parse, are at least 1, are
 * in order and span at most 200 steps. Only then does it set StartPin and EndPin and return true,
 * so both stay 0 after Cancel or a failed check.
 */
using System.Windows;
using ECUPinoutManager.Services;

namespace ECUPinoutManager.Views;

public partial class PinRangeDialog : Window
{
    public int StartPin { get; private set; }
    public int EndPin { get; private set; }

    public PinRangeDialog()
    {
        InitializeComponent();
        ThemeService.Instance.ApplyToWindow(this);

        // Focus on start pin box
        StartPinBox.Focus();
        // Selecting any pre-filled text lets typing replace it at once.
        StartPinBox.SelectAll();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Validate start pin
        if (!int.TryParse(StartPinBox.Text, out int start) || start < 1)
        {
            ThemedMessageBox.Show("Please enter a valid start pin number.", "Invalid Input",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            StartPinBox.Focus();
            return;
        }

        // Validate end pin
        if (!int.TryParse(EndPinBox.Text, out int end) || end < 1)
        {
            ThemedMessageBox.Show("Please enter a valid end pin number.", "Invalid Input",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            EndPinBox.Focus();
            return;
        }

        // Validate range
        if (end < start)
        {
            // Equal start and end are accepted, giving a single pin.
            ThemedMessageBox.Show("End pin must be greater than or equal to start pin.", "Invalid Range",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Focus is left where it was, since either box could be the one to change.
            return;
        }

        // Limit to reasonable range
        if (end - start > 200)
        {
            // The limit is on the difference, so 201 pins fit: start 10 and end 210 gives 200 and
            // passes, while end 211 gives 201 and is rejected.
            ThemedMessageBox.Show("Maximum range is 200 pins.", "Range Too Large",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Assigned only after every check has passed.
        StartPin = start;
        EndPin = end;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
