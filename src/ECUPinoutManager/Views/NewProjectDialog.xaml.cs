/*
 * Collects the fields for a new project. The read-only properties return the text boxes' current
 * text, so the caller reads them after the dialog returns true. Author, company and phone are
 * pre-filled from settings, and only Application must be non-blank before Create accepts.
 */
using System.Windows;
using ECUPinoutManager.Services;

namespace ECUPinoutManager.Views;

public partial class NewProjectDialog : Window
{
    /// <summary>
    /// These read the controls live rather than a copy, so each value is whatever the box holds at
    /// the moment it is read.
    /// </summary>
    public string ProjectTitle => TitleBox.Text;
    public string Application  => ApplicationBox.Text;
    public string CustomerName => CustomerBox.Text;
    public string OriginalEngine         => OrigEngineBox.Text;
    public string OriginalTransmission   => OrigTransBox.Text;
    public string ConversionEngine       => ConvEngineBox.Text;
    public string ConversionTransmission => ConvTransBox.Text;
    public string Author            => AuthorBox.Text;
    public string Company           => CompanyBox.Text;
    public string CompanyPhone      => PhoneBox.Text;

    public NewProjectDialog()
    {
        InitializeComponent();
        ThemeService.Instance.ApplyToWindow(this);

        // Pre-fill author/company from settings
        var settings = SettingsService.Instance.Settings;
        if (settings != null)
        {
            // A null setting becomes an empty box rather than leaving the designer default.
            AuthorBox.Text  = settings.DefaultAuthor  ?? "";
            CompanyBox.Text = settings.CompanyName     ?? "";
            PhoneBox.Text   = settings.CompanyPhone    ?? "";
        }

        ApplicationBox.Focus();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input counts as empty; the dialog stays open with focus returned to the
        // field.
        if (string.IsNullOrWhiteSpace(ApplicationBox.Text)) {
            ThemedMessageBox.Show("Please enter the Application (Year/Make/Model).",
                "Required Field", MessageBoxButton.OK, MessageBoxImage.Warning);
            ApplicationBox.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
