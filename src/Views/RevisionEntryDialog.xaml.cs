/*
 * Edits a copy of a revision entry: the constructor copies the passed entry into Entry and fills
 * the text boxes, OK writes the box text back into that copy and closes with true, and Cancel
 * closes with false.
 */
using System.Windows;
using IxdeLor.Models;

namespace IxdeLor.Views;

public partial class RevisionEntryDialog : Window
{
    public RevisionEntry Entry { get; private set; }

    public RevisionEntryDialog(RevisionEntry entry)
    {
        InitializeComponent();
        // Copying the fields into a new object keeps the caller's entry unchanged when the dialog
        // is cancelled.
        Entry = new RevisionEntry
        {
            Id = entry.Id,
            Number = entry.Number,
            Date = entry.Date,
            Description = entry.Description,
            CheckedBy = entry.CheckedBy,
            ApprovedBy = entry.ApprovedBy
        };

        NumberBox.Text = Entry.Number;
        DateBox.Text = Entry.Date;
        DescriptionBox.Text = Entry.Description;
        CheckedByBox.Text = Entry.CheckedBy;
        ApprovedByBox.Text = Entry.ApprovedBy;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        Entry.Number = NumberBox.Text;
        Entry.Date = DateBox.Text;
        Entry.Description = DescriptionBox.Text;
        Entry.CheckedBy = CheckedByBox.Text;
        Entry.ApprovedBy = ApprovedByBox.Text;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
