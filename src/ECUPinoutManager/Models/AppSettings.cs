/*
 * Plain data models: AppSettings holds company details, default author and folders, the theme name
 * and the column captions for the pin detail header, and SettingsService reads it from and writes
 * it to settings.json; CustomAutoCompleteData groups five lists of suggestion strings. Every
 * property starts from an initializer, so a freshly built object has no null strings or lists.
 */
using System.Collections.Generic;

namespace ECUPinoutManager.Models
{
    public class AppSettings
    {
        public string CompanyName { get; set; } = "";
        public string CompanyPhone { get; set; } = "";
        public string CompanyEmail { get; set; } = "";
        public string CompanyAddress { get; set; } = "";
        public string CompanyWebsite { get; set; } = "";
        public string CompanyLogoBase64 { get; set; } = "";
        public string DefaultAuthor { get; set; } = "";
        public string DefaultProjectFolder { get; set; } = "";
        public string DefaultExportFolder { get; set; } = "";
        /// <summary>
        /// Starts as "Dark"; when a settings file lacks this property, the JSON reader keeps this
        /// default.
        /// </summary>
        public string Theme { get; set; } = "Dark";

        // Layout settings for detail header
        public string HeaderPinNumber { get; set; } = "PIN #";
        public string HeaderWireColor { get; set; } = "WIRE COLOR";
        public string HeaderFunction { get; set; } = "FUNCTION";
        public string HeaderSystem { get; set; } = "SYSTEM";
        public string HeaderNotes { get; set; } = "NOTES";
    }

    public class CustomAutoCompleteData
    {
        public List<string> Functions { get; set; } = new List<string>();
        public List<string> SignalTypes { get; set; } = new List<string>();
        public List<string> Notes { get; set; } = new List<string>();
        public List<string> Locations { get; set; } = new List<string>();
        public List<string> Manufacturers { get; set; } = new List<string>();
    }
}
