/*
 * Loads the application settings from settings.json in the app's data folder into one shared
 * AppSettings object and writes them back on request. The instance is built once under a lock, and
 * building it creates the folder and loads the file, so Settings is already set when any caller
 * first gets the instance.
 */
using System;
using System.IO;
using System.Text.Json;
using ECUPinoutManager.Models;
using IxdeLor.Services;

namespace ECUPinoutManager.Services
{
    public class SettingsService
    {
        private static SettingsService _instance;
        private static readonly object _lock = new object();
        private readonly string _settingsPath;

        public AppSettings Settings { get; private set; }

        public static SettingsService Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new SettingsService();
                    return _instance;
                }
            }
        }

        private SettingsService()
        {
            // Resolve through the shared store.
            var appDataPath = AppStorage.PinoutRoot;
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);

            _settingsPath = Path.Combine(appDataPath, "settings.json");
            LoadSettings();
        }

        public void LoadSettings()
        {
            if (File.Exists(_settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(_settingsPath);
                    // A missing file, invalid JSON or a JSON null all fall back to default
                    // settings instead of throwing; a reload replaces the Settings object, so
                    // references held to the old one stop tracking it.
                    Settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
                catch
                {
                    Settings = new AppSettings();
                }
            }
            else
            {
                Settings = new AppSettings();
            }
        }

        public void SaveSettings()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(Settings, options);
                File.WriteAllText(_settingsPath, json);
            }
            catch (Exception ex)
            {
                // Any write failure is rethrown as a general Exception that carries the original
                // message text.
                throw new Exception($"Failed to save settings: {ex.Message}");
            }
        }
    }
}
