namespace ZenviFen;

/// <summary>What .NET's WinForms generator writes for a project; net48 has no generator, so it is here.</summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
