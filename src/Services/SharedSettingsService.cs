/*
 * Keeps two logging switches in a JSON file under the machine-wide common application data folder,
 * so separate processes can read the same values. The constructor loads the file once. Each setter
 * updates its in-memory property and then rewrites the file, merging into whatever keys the file
 * already holds. Load and save failures are logged and never thrown.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace ObreMex.Services
{
    public class SharedSettingsService
    {
        private static readonly string SharedDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetia");
        private static readonly string SharedSettingsPath = Path.Combine(SharedDir, "settings.json");

        public bool SerialLogEnabled { get; private set; }
        public bool StandardReaderLogEnabled { get; private set; }

        public SharedSettingsService()
        {
            Load();
        }

        private void Load()
        {
            try
            {
                if (File.Exists(SharedSettingsPath))
                {
                    var json = File.ReadAllText(SharedSettingsPath);
                    using var doc = JsonDocument.Parse(json);
                    // An absent key leaves the property at its default of false; a value that is
                    // not a JSON boolean makes GetBoolean throw into the catch.
                    if (doc.RootElement.TryGetProperty("serial_log_enabled", out var serialLog))
                    {
                        SerialLogEnabled = serialLog.GetBoolean();
                    }
                    if (doc.RootElement.TryGetProperty("standard_reader_log_enabled", out var standardLog))
                    {
                        StandardReaderLogEnabled = standardLog.GetBoolean();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load shared settings, using defaults");
                SerialLogEnabled = false;
            }
        }

        public void SetSerialLogEnabled(bool enabled)
        {
            // The property changes even when Save fails, so memory and file can then disagree.
            SerialLogEnabled = enabled;
            Save();
        }

        public void SetStandardReaderLogEnabled(bool enabled)
        {
            StandardReaderLogEnabled = enabled;
            Save();
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(SharedDir);

                Dictionary<string, object?> dict;
                if (File.Exists(SharedSettingsPath))
                {
                    var existing = File.ReadAllText(SharedSettingsPath);
                    // Existing keys, including ones this class does not know, are carried over, so
                    // rewriting the two flags does not erase them; unreadable JSON throws and
                    // leaves the file untouched.
                    dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(existing) ?? [];
                }
                else
                {
                    dict = [];
                }

                dict["serial_log_enabled"] = SerialLogEnabled;
                dict["standard_reader_log_enabled"] = StandardReaderLogEnabled;

                var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SharedSettingsPath, json);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save shared settings to {Path}", SharedSettingsPath);
            }
        }
    }
}
