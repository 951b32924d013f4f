/*
 * Tests the shared settings file and the localized text resources. The settings test writes a
 * known JSON file under the common application data folder, saves one key through
 * SharedSettingsService, reads the file back, and then restores or deletes the file. The text
 * tests use reflection to list the Strings class's non-public static properties. They check that
 * each property has an invariant resource entry, and that every other listed language holds every
 * invariant entry with the same sorted set of format placeholders.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObreMex.Resources;
using ObreMex.Services;
using Xunit;

namespace ObreMex.Tests;

public class SettingsAndTextsTests
{
    private static readonly string SharedSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetia", "settings.json");

    private static readonly ResourceManager Texts = new("ObreMex.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// Strings exposes its texts as non-public static properties, so only those are listed, and
    /// each property name is used as the resource key.
    /// </summary>
    private static IEnumerable<PropertyInfo> StringProperties =>
        typeof(Strings).GetProperties(BindingFlags.Static | BindingFlags.NonPublic);

    [Fact]
    public void SharedSettings_SavingItsKeys_KeepsTheOtherKeys()
    {
        // Holds the previous contents, or null when there was no file, so the finally block can
        // put them back or remove the test's file.
        var saved = File.Exists(SharedSettingsPath) ? File.ReadAllText(SharedSettingsPath) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SharedSettingsPath)!);
            File.WriteAllText(SharedSettingsPath, "{\"broker_port\": 5050, \"serial_log_enabled\": false}");

            new SharedSettingsService().SetSerialLogEnabled(true);

            var root = JsonDocument.Parse(File.ReadAllText(SharedSettingsPath)).RootElement;
            Assert.Equal(5050, root.GetProperty("broker_port").GetInt32());
            Assert.True(root.GetProperty("serial_log_enabled").GetBoolean());
            // This key was absent from the written file and must come back as false, so saving
            // writes the service's own keys while keeping broker_port untouched.
            Assert.False(root.GetProperty("standard_reader_log_enabled").GetBoolean());
            Assert.True(new SharedSettingsService().SerialLogEnabled);
        }
        finally
        {
            if (saved == null) File.Delete(SharedSettingsPath);
            else File.WriteAllText(SharedSettingsPath, saved);
        }
    }

    [Fact]
    public void EveryText_ComesFromTheResource()
    {
        var missing = StringProperties.Where(p => Texts.GetString(p.Name, CultureInfo.InvariantCulture) == null)
            .Select(p => p.Name).ToList();
        Assert.Empty(missing);
    }

    public static IEnumerable<object[]> OtherLanguages =>
        LanguageHelper.Languages.Where(l => l.Code != "en").Select(l => new object[] { l.Code });

    /// <summary>
    /// Reduces a text to its sorted format placeholders so that word order doesn't matter: "{1} of
    /// {0:N0}" gives "{0:N0} {1}".
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v));

    [Theory]
    [MemberData(nameof(OtherLanguages))]
    public void Translation_HoldsEveryTextWithTheSamePlaceholders(string code)
    {
        // With tryParents false, the set must exist for that exact culture instead of falling back
        // to the invariant one.
        var translated = Texts.GetResourceSet(new CultureInfo(code), true, false);
        Assert.NotNull(translated);

        foreach (var entry in Texts.GetResourceSet(CultureInfo.InvariantCulture, true, false)!.Cast<System.Collections.DictionaryEntry>())
        {
            var text = translated!.GetString((string)entry.Key);
            Assert.True(text != null, $"{code} lacks {entry.Key}");
            Assert.True(Placeholders((string)entry.Value!) == Placeholders(text!), $"{code} {entry.Key}: {text}");
        }
    }
}
