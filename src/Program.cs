/*
 * Runs the update command when "--update" is passed; otherwise it opens a MainForm with an
 * optional start address and private flag, then runs the message loop until no MainForm is left.
 */
namespace ZenviFen;

internal static class Program {
    internal static ApplicationContext Ctx = null!;
    [STAThread]
    static void Main(string[] args) {
        Application.ThreadException += (_, _) => AutoUpdate.Count("error");
        AppDomain.CurrentDomain.UnhandledException += (_, _) => AutoUpdate.Count("crash");
        if (args.Contains("--update")) { Environment.ExitCode = AutoUpdate.RunCli(args.Contains("--yes")); return; }
        ApplicationConfiguration.Initialize();
        string? start = args.FirstOrDefault(a => !a.StartsWith("-"));
        bool isPrivate = args.Any(a => a is "--private" or "-private" or "--incognito");
        Ctx = new ApplicationContext();
        var win = new MainForm(start, isPrivate);
        Track(win, Ctx);
        win.Show();
        Application.Run(Ctx);
    }
    /// <summary>
    /// ExitThread runs only when the last open MainForm closes, so each later window must be passed
    /// to Track.
    /// </summary>
    internal static void Track(Form f, ApplicationContext ctx)
        => f.FormClosed += (_, _) => { if (!Application.OpenForms.OfType<MainForm>().Any()) ctx.ExitThread(); };
}
