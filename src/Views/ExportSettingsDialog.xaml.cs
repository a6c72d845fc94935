/*
 * Shows a dialog for editing export branding and report layout options, which loads the stored
 * settings once in the constructor and writes them back only when Save is clicked. Text boxes and
 * the logo preview are filled from the loaded settings, and BuildReportOptions then creates every
 * report check box in code from the paper size list and the section and column catalog. Three
 * string-keyed dictionaries keep those check boxes so SaveReportOptions can read their states back
 * by the same keys. Save copies every field into the same settings object, persists it and sets
 * DialogResult to true, while Cancel only sets it to false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    public partial class ExportSettingsDialog : Window
    {
        /// <summary>
        /// The single settings instance loaded in the constructor; Save_Click mutates it in place
        /// and then persists it, so nothing changes on it before Save.
        /// </summary>
        private readonly ExportBrandingSettings _settings;
        /// <summary>
        /// Null means the built-in logo; UpdateLogoUi resets it to null whenever the path is blank,
        /// missing or fails to load, so Save only stores a path that loaded at that moment.
        /// </summary>
        private string? _logoPath;
        /// <summary>
        /// Keyed by the short literals passed to AddPageCheck; IsPageChecked indexes with the same
        /// literals, so a key spelled differently in either place throws KeyNotFoundException on
        /// Save.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _pageChecks = new();
        /// <summary>
        /// Keyed by section name; only sections built with a header check are listed, so only those
        /// can end up in HiddenSections.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _sectionChecks = new();
        /// <summary>
        /// Keyed by ReportPageSettings.ColumnKey(section, column), the same composite key used when
        /// these are written back to HiddenColumns.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _columnChecks = new();

        public ExportSettingsDialog()
        {
            InitializeComponent();

            _settings = ExportBrandingSettings.Load();
            CompanyNameBox.Text = _settings.CompanyName;
            TaglineBox.Text = _settings.Tagline;
            FooterTextBox.Text = _settings.FooterText;
            _logoPath = _settings.LogoPath;
            // Must follow the _logoPath assignment, because UpdateLogoUi reads it and may clear
            // it.
            UpdateLogoUi();

            // Runs after _settings is loaded since it reads _settings.Report for every initial
            // check state.
            BuildReportOptions();
        }

        private CheckBox Check(string text, bool isChecked, bool bold = false)
        {
            var check = new CheckBox
            {
                Content = text,
                IsChecked = isChecked,
                FontSize = 12,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 8, 7),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // A resource reference rather than a fixed brush, so the foreground follows later
            // changes to the TextPrimary resource.
            check.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            return check;
        }

        private void BuildReportOptions()
        {
            var r = _settings.Report;
            PaperBox.ItemsSource = ReportPageSettings.PaperSizes;
            // A stored paper size not in the list, or null, falls back to "Letter";
            // SaveReportOptions uses the same fallback when nothing is selected.
            PaperBox.SelectedItem = ReportPageSettings.PaperSizes.Contains(r.PaperSize) ? r.PaperSize : "Letter";
            OrientationBox.ItemsSource = new[] { "Landscape", "Portrait" };
            // Index 1 is "Portrait" in the array above; SaveReportOptions maps index 1 back to
            // Portrait, so the array order and both index checks must stay in step.
            OrientationBox.SelectedIndex = r.Portrait ? 1 : 0;

            AddPageCheck("logo", "Logo", r.ShowLogo);
            AddPageCheck("company", "Company name", r.ShowCompanyName);
            AddPageCheck("tagline", "Tagline", r.ShowTagline);
            AddPageCheck("date", "Date", r.ShowDate);
            AddPageCheck("title", "Document title", r.ShowTitle);
            AddPageCheck("footer", "Footer text", r.ShowFooterText);
            AddPageCheck("pagenum", "Page numbers", r.ShowPageNumbers);
            AddPageCheck("shade", "Row shading", r.ShadeAlternateRows);
            AddPageCheck("pills", "Wire color pills", r.ShowColorPills);

            foreach (var (key, section, cols) in ReportPageSettings.Catalog)
            {
                System.Windows.Controls.Panel parent;
                // Columns for this catalog entry go into the existing ConnectionColumnsPanel with
                // no header check, so that section never gets a _sectionChecks entry and can't be
                // hidden from this dialog.
                if (key == "Connection List")
                {
                    parent = ConnectionColumnsPanel;
                }
                else
                {
                    var header = Check(section, r.ShowsSection(section), true);
                    header.Margin = new Thickness(0, 2, 0, 5);
                    _sectionChecks[section] = header;
                    var groupPanel = new UniformGrid { Columns = 4, Margin = new Thickness(20, 0, 0, 4) };
                    // Starts in step with the header, and the two handlers keep it so; disabling
                    // the group doesn't uncheck its columns, so their states are still saved to
                    // HiddenColumns.
                    groupPanel.IsEnabled = header.IsChecked == true;
                    header.Checked += (_, _) => groupPanel.IsEnabled = true;
                    header.Unchecked += (_, _) => groupPanel.IsEnabled = false;
                    BomPanel.Children.Add(header);
                    BomPanel.Children.Add(groupPanel);
                    parent = groupPanel;
                }

                foreach (var col in cols)
                {
                    var colKey = ReportPageSettings.ColumnKey(section, col);
                    _columnChecks[colKey] = Check(col, r.ShowsColumn(section, col));
                    parent.Children.Add(_columnChecks[colKey]);
                }
            }
        }

        private void AddPageCheck(string key, string text, bool on)
        {
            _pageChecks[key] = Check(text, on);
            PageChecksPanel.Children.Add(_pageChecks[key]);
        }

        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate (null) box counts as off.
        /// </summary>
        private bool IsPageChecked(string key) => _pageChecks[key].IsChecked == true;

        private void SaveReportOptions()
        {
            var r = _settings.Report;
            r.PaperSize = PaperBox.SelectedItem as string ?? "Letter";
            r.Portrait = OrientationBox.SelectedIndex == 1;
            r.ShowLogo = IsPageChecked("logo");
            r.ShowCompanyName = IsPageChecked("company");
            r.ShowTagline = IsPageChecked("tagline");
            r.ShowDate = IsPageChecked("date");
            r.ShowTitle = IsPageChecked("title");
            r.ShowFooterText = IsPageChecked("footer");
            r.ShowPageNumbers = IsPageChecked("pagenum");
            r.ShadeAlternateRows = IsPageChecked("shade");
            r.ShowColorPills = IsPageChecked("pills");
            // Both lists are replaced outright with the unchecked keys, so a previously hidden key
            // that has no check box in this dialog is dropped on save.
            r.HiddenSections = _sectionChecks.Where(p => p.Value.IsChecked != true).Select(p => p.Key).ToList();
            r.HiddenColumns = _columnChecks.Where(p => p.Value.IsChecked != true).Select(p => p.Key).ToList();
        }

        private void UpdateLogoUi()
        {
            // Falls back to the built-in logo when the path is blank or the file no longer exists.
            if (!string.IsNullOrWhiteSpace(_logoPath) && File.Exists(_logoPath))
            {
                LogoPathBox.Text = _logoPath;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the file isn't kept open
                    // after the preview is built.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // A relative path makes this Uri constructor throw UriFormatException, which
                    // lands in the catch below like an unreadable image.
                    bmp.UriSource = new Uri(_logoPath!);
                    bmp.EndInit();
                    LogoPreview.Source = bmp;
                }
                catch
                {
                    // A file that exists but can't be decoded, for example any file picked through
                    // the All Files filter, reverts to the built-in logo instead of being saved.
                    _logoPath = null;
                    LogoPathBox.Text = "(built-in IxdeLor logo)";
                    LogoPreview.SetResourceReference(System.Windows.Controls.Image.SourceProperty, "BrandLogoImage");
                }
            }
            else
            {
                _logoPath = null;
                LogoPathBox.Text = "(built-in IxdeLor logo)";
                LogoPreview.SetResourceReference(System.Windows.Controls.Image.SourceProperty, "BrandLogoImage");
            }
        }

        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose Logo Image",
                Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All Files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                // The chosen path isn't trusted as is; UpdateLogoUi checks it and may null it
                // again.
                _logoPath = dlg.FileName;
                UpdateLogoUi();
            }
        }

        private void DefaultLogo_Click(object sender, RoutedEventArgs e)
        {
            _logoPath = null;
            UpdateLogoUi();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are trimmed, so whitespace-only text is stored as an empty string.
            _settings.CompanyName = CompanyNameBox.Text.Trim();
            _settings.Tagline = TaglineBox.Text.Trim();
            _settings.FooterText = FooterTextBox.Text.Trim();
            _settings.LogoPath = _logoPath;
            SaveReportOptions();
            // Persists only after every field and the report options are copied, and setting
            // DialogResult to true then closes the dialog.
            _settings.Save();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the primary button is down, hence
            // the ButtonState check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
