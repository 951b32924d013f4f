/*
 * Loads application settings from a JSON file in the user's roaming application data folder once,
 * when the service is constructed, and writes them back when Save is called. Load returns default
 * AppSettings when the file is missing, unreadable or malformed, and logs a warning. Save creates
 * the folder first and logs an error instead of throwing. Settings has a private setter, so
 * changes reach disk only by altering the loaded object and then calling Save.
 */
using System.IO;
using System.Text.Json;
using Serilog;
using ObreMex.Models;

namespace ObreMex.Services
{
    public class SettingsService
    {
        private static readonly string SettingsDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObreMex");
        private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

        public AppSettings Settings { get; private set; }

        public SettingsService()
        {
            Settings = Load();
        }

        private AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A file whose JSON is the literal null deserializes to null, so it also falls
                    // back to defaults.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load settings, using defaults");
            }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save settings");
            }
        }
    }
}
