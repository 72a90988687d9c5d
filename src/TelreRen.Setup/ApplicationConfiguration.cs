namespace TelreRen.Setup;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        // On .NET Framework the same setting is App.config's DpiAwareness.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
    }
}
