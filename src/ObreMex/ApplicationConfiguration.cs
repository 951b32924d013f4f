namespace ObreMex;

/// <summary>
/// Application start-up settings that the .NET 6+ Windows Forms generator writes; net48 needs them by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
