using System;
using System.IO;
using Newtonsoft.Json;

namespace IxdeLor.Services;

/// <summary>
/// Company branding printed on exported reports (logo, name, tagline, footer) and the report page
/// setup, kept per user in export-branding.json under the local storage root.
/// </summary>
public class ExportBrandingSettings
{
    private static string FilePath => Path.Combine(AppStorage.Root, "export-branding.json");

    public string CompanyName { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string FooterText { get; set; } = "";
    /// <summary>Null selects the built-in logo.</summary>
    public string? LogoPath { get; set; }
    public ReportPageSettings Report { get; set; } = new();

    /// <summary>
    /// A missing or unreadable file gives the defaults, so an export never fails on its branding.
    /// </summary>
    public static ExportBrandingSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonConvert.DeserializeObject<ExportBrandingSettings>(File.ReadAllText(FilePath));
                if (loaded != null)
                {
                    loaded.Report ??= new ReportPageSettings();
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Warn("Export", $"Export branding could not be read: {ex.Message}");
        }
        return new ExportBrandingSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppStorage.Root);
        AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
