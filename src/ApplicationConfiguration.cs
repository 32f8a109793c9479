namespace SMBScanSetup;

/// <summary>
/// Stands in for the class that .NET 6 and later generate for Windows Forms projects. On .NET
/// Framework 4.8 it applies the two settings that the generated one would.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
