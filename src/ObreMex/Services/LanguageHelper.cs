/*
 * Sets the UI culture for the current thread and for threads created afterwards, falling back to
 * the installed OS UI culture when the code is empty, "auto" or rejected, and lists the selectable
 * codes with native-language labels.
 */
using System.Globalization;
using System.Threading;

namespace ObreMex.Services;

public static class LanguageHelper
{
    public static void Apply(string languageCode)
    {
        CultureInfo culture;
        if (string.IsNullOrEmpty(languageCode) || languageCode == "auto")
            culture = CultureInfo.InstalledUICulture;
        else
        {
            // Codes the runtime rejects fall back instead of failing.
            try { culture = new CultureInfo(languageCode); }
            catch (CultureNotFoundException) { culture = CultureInfo.InstalledUICulture; }
        }

        // Applies to threads created from now on and to the current one.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// Each code is a value Apply accepts.
    /// </summary>
    public static readonly (string Code, string Label)[] Languages =
    {
        ("en", "English"),
        ("bg", "Български"),
        ("de", "Deutsch"),
        ("el", "Ελληνικά"),
        ("es", "Español"),
        ("fr", "Français"),
        ("hu", "Magyar"),
        ("it", "Italiano"),
        ("ro", "Română"),
        ("sk", "Slovenčina"),
    };
}
