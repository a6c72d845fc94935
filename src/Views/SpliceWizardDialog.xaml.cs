/*
 * Modal dialog that lets the user pick a splice type and enter notes; the caller reads
 * SelectedType and Notes once DialogResult is true.
 */
using System.Windows;
using IxdeLor.Models;

namespace IxdeLor.Views;

public partial class SpliceWizardDialog : Window
{
    /// <summary>
    /// Stays Crimp if no radio button is checked when Create is clicked.
    /// </summary>
    public SpliceType SelectedType { get; private set; } = SpliceType.Crimp;
    public string Notes { get; private set; } = string.Empty;

    public SpliceWizardDialog()
    {
        InitializeComponent();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // The first checked radio in this order wins; if none is checked, the previous value is
        // kept.
        if (CrimpRadio.IsChecked == true) SelectedType = SpliceType.Crimp;
        else if (SolderRadio.IsChecked == true) SelectedType = SpliceType.Solder;
        else if (UltrasonicRadio.IsChecked == true) SelectedType = SpliceType.UltrasonicWeld;
        else if (ButtRadio.IsChecked == true) SelectedType = SpliceType.Butt;
        else if (RingRadio.IsChecked == true) SelectedType = SpliceType.Ring;
        else if (HeatShrinkRadio.IsChecked == true) SelectedType = SpliceType.HeatShrink;

        Notes = NotesBox.Text ?? string.Empty;
        // Setting DialogResult closes a dialog opened with ShowDialog, which then returns this
        // value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
