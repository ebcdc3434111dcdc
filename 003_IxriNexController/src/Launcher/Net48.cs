namespace Launcher;

/// <summary>
/// What Program.cs takes from newer WinForms, for net48: the generated ApplicationConfiguration
/// and the colour mode, which net48 does not have (ThemeApplier colours the windows instead).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal enum SystemColorMode { Classic, Dark }

internal static class ApplicationColorMode
{
    extension(Application)
    {
        public static void SetColorMode(SystemColorMode mode) { }
    }
}
