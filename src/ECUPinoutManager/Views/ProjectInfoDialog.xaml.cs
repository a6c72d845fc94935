/*
 * Edits an existing Project in place. Its text fields are copied into the boxes on open and are
 * written back only by SaveButton_Click. Company logo, manufacturer logo and vehicle image are
 * held on the Project as base64 strings. They are written to it as soon as they are set or
 * removed, so Cancel or Close discards text edits but keeps image changes. LoadImagePreview turns
 * a stored string into a preview and falls back to the placeholder text when there is none or it
 * cannot be decoded.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ECUPinoutManager.Models;
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ECUPinoutManager.Services;

namespace ECUPinoutManager.Views;

public partial class ProjectInfoDialog : Window
{
    /// <summary>
    /// Set by the constructor to the caller's object, which is then modified directly.
    /// </summary>
    public Project Project { get; private set; } = null!;

    public ProjectInfoDialog(Project project)
    {
        InitializeComponent();
        ThemeService.Instance.ApplyToWindow(this);
        Project = project;
        LoadProjectInfo();
    }

    private void LoadProjectInfo()
    {
        if (Project == null) return;

        TitleBox.Text = Project.Title;
        ApplicationBox.Text = Project.Application;
        CustomerBox.Text = Project.CustomerName;
        OrigEngineBox.Text = Project.OriginalEngine;
        OrigTransBox.Text = Project.OriginalTransmission;
        ConvEngineBox.Text = Project.ConversionEngine;
        ConvTransBox.Text = Project.ConversionTransmission;
        AuthorBox.Text = Project.Author;
        CompanyBox.Text = Project.Company;
        PhoneBox.Text = Project.CompanyPhone;
        ManufacturerNameBox.Text = Project.ManufacturerName;

        // Load image previews
        LoadImagePreview(Project.CompanyLogo, CompanyLogoPreview, NoCompanyLogoText);
        LoadImagePreview(Project.ManufacturerLogo, ManufacturerLogoPreview, NoManufacturerLogoText);
        LoadImagePreview(Project.VehicleImage, VehicleImagePreview, NoVehicleImageText);
    }

    /// <summary>
    /// Decodes base64 into a frozen bitmap; null or empty data and any decoding failure clear the
    /// image and show the placeholder text instead.
    /// </summary>
    private void LoadImagePreview(string? base64Data, Image imageControl, TextBlock noImageText)
    {
        if (string.IsNullOrEmpty(base64Data))
        {
            imageControl.Source = null;
            noImageText.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var imageBytes = Convert.FromBase64String(base64Data);
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(imageBytes))
            {
                bitmap.BeginInit();
                // OnLoad reads all bytes during EndInit, so the bitmap stays usable after the
                // MemoryStream is disposed at the end of the using block. Freeze then makes it
                // immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
            }
            imageControl.Source = bitmap;
            noImageText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Reached for invalid base64 or image bytes that cannot be decoded; the stored string
            // is kept, and only the preview shows nothing.
            imageControl.Source = null;
            noImageText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns the whole file as base64, or null when the user cancels or reading fails. Because
    /// All Files is allowed, a non-image file is still returned, and its preview then shows the
    /// placeholder.
    /// </summary>
    private string? SelectAndLoadImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files|*.*",
            Title = "Select Image"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                var imageBytes = File.ReadAllBytes(dialog.FileName);
                return Convert.ToBase64String(imageBytes);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Error loading image: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        return null;
    }

    private void SetCompanyLogo_Click(object sender, RoutedEventArgs e)
    {
        var data = SelectAndLoadImage();
        // Null means cancel or a read error; the project keeps its previous logo.
        if (data != null)
        {
            // Stored at once rather than on Save, so this change survives Cancel.
            Project.CompanyLogo = data;
            LoadImagePreview(data, CompanyLogoPreview, NoCompanyLogoText);
        }
    }

    private void RemoveCompanyLogo_Click(object sender, RoutedEventArgs e)
    {
        // An empty string is what LoadImagePreview treats as having no image.
        Project.CompanyLogo = "";
        CompanyLogoPreview.Source = null;
        NoCompanyLogoText.Visibility = Visibility.Visible;
    }

    private void SetManufacturerLogo_Click(object sender, RoutedEventArgs e)
    {
        var data = SelectAndLoadImage();
        if (data != null)
        {
            Project.ManufacturerLogo = data;
            LoadImagePreview(data, ManufacturerLogoPreview, NoManufacturerLogoText);
        }
    }

    private void RemoveManufacturerLogo_Click(object sender, RoutedEventArgs e)
    {
        Project.ManufacturerLogo = "";
        ManufacturerLogoPreview.Source = null;
        NoManufacturerLogoText.Visibility = Visibility.Visible;
    }

    private void SetVehicleImage_Click(object sender, RoutedEventArgs e)
    {
        var data = SelectAndLoadImage();
        if (data != null)
        {
            Project.VehicleImage = data;
            LoadImagePreview(data, VehicleImagePreview, NoVehicleImageText);
        }
    }

    private void RemoveVehicleImage_Click(object sender, RoutedEventArgs e)
    {
        Project.VehicleImage = "";
        VehicleImagePreview.Source = null;
        NoVehicleImageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies all eleven text boxes back; images are not handled here because they are already on
    /// the Project.
    /// </summary>
    private void SaveProjectInfo()
    {
        if (Project == null) return;

        Project.Title = TitleBox.Text;
        Project.Application = ApplicationBox.Text;
        Project.CustomerName = CustomerBox.Text;
        Project.OriginalEngine = OrigEngineBox.Text;
        Project.OriginalTransmission = OrigTransBox.Text;
        Project.ConversionEngine = ConvEngineBox.Text;
        Project.ConversionTransmission = ConvTransBox.Text;
        Project.Author = AuthorBox.Text;
        Project.Company = CompanyBox.Text;
        Project.CompanyPhone = PhoneBox.Text;
        Project.ManufacturerName = ManufacturerNameBox.Text;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs before DialogResult so the caller sees the updated fields once the dialog returns
        // true.
        SaveProjectInfo();
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Behaves like Cancel: text edits are dropped, while any image set or removed stays on the
        // Project.
        DialogResult = false;
        Close();
    }
}
