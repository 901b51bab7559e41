namespace WaveSmith.Desktop;

/// <summary>
/// Application start-up settings, as the .NET 6+ SDK generates them for WinForms projects: visual
/// styles on, compatible text rendering off.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
