using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Galrodor.Core;
using Microsoft.Win32;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class UpdateWindowTests
{
    const string Key = @"Software\Galrodor Tools";

    /// <summary>Runs body in Ui.Run with the update server stand-in serving a package folder and settings.json
    /// pointing at it; the server and any install record are gone after.</summary>
    static void Served(Action<string, Process> body) => Ui.Run(() =>
    {
        var dir = Directory.CreateDirectory(Path.Combine(Shield.DataDir, "pkg")).FullName;
        var py = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update-server/server.py");
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{py}\" 0 \"{dir}\"") { RedirectStandardOutput = true, UseShellExecute = false });
        try
        {
            var url = p.StandardOutput.ReadLine().Substring(6);
            Ui.Setup(s => { s.UpdateManifestUrl = url; s.HttpsOnly = false; });
            body(dir, p);
        }
        finally
        {
            if (!p.HasExited) p.Kill();
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }
    });

    static void Pkg(string dir, string version) => File.WriteAllText(Path.Combine(dir, $"ZenviFen-{version}-msi-x64.msi"), version);

    static void MsiRecord()
    {
        using var k = Registry.CurrentUser.CreateSubKey(Key + @"\ZenviFen");
        k.SetValue("InstallType", "msi");
        k.SetValue("InstallLocation", AppContext.BaseDirectory);
    }

    static void Menu(MainForm f, string item)
    {
        Ui.Call<object>(f, "ShowMenu", f);
        Ui.Menu().Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item)).PerformClick();
    }

    static void Press(Control c) => Ui.Call<object>(c, "OnClick", EventArgs.Empty);

    [Fact]
    public void RunCli_logs_and_returns_its_code() => Served((dir, _) =>
    {
        void Cli(bool yes, int code, string line)
        {
            Assert.Equal(code, Task.Run(() => AutoUpdate.RunCli(yes)).Result);
            Assert.Contains(line, File.ReadLines(Path.Combine(Shield.DataDir, "update.log")).Last());
        }
        Pkg(dir, AutoUpdate.Version);
        Cli(false, 0, "up to date");
        Pkg(dir, "9.0.0");
        Cli(false, 0, "portable copy, not installing");
        MsiRecord();
        Cli(false, 0, "run with --yes to install");
        Cli(true, 1, "failed: Update blocked");
        File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"version\":\"9\",\"url\":\"ftp://x/a.msi\"}");
        Cli(false, 1, "manifest rejected");
    });

    [Fact]
    public void About_shows_chips_notes_and_the_check() => Served((dir, _) =>
    {
        Pkg(dir, AutoUpdate.Version);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "Live notes");
        var upToDate = $"You are up to date ({AutoUpdate.Version})";
        foreach (var priv in new[] { false, true })
        {
            var f = Ui.Open(isPrivate: priv);
            AboutInfo i = null;
            bool enabled = false;
            string bundled = null, live = null, status = null;
            Ui.Answer(d =>
            {
                i = Ui.Get<AboutInfo>(d, "_info");
                var check = Ui.Get<AboutButton>(d, "_check");
                enabled = check.Enabled;
                if (!priv)
                {
                    var notes = Ui.Get<TextBox>(d, "_notes");
                    Press(Ui.Get<AboutLink>(d, "_news"));
                    bundled = notes.Text;
                    Ui.Wait(() => notes.Text == "Live notes");
                    live = notes.Text;
                    Press(check);
                    Ui.Wait(() => Ui.Get<string>(d, "_status") == upToDate);
                    status = Ui.Get<string>(d, "_status");
                }
                d.Close();
            });
            Menu(f, "About ZenviFen");
            Assert.Equal((AutoUpdate.Version, InstallDetect.ProcessArch), (i.Version, i.Arch));
            Assert.StartsWith("Chromium ", i.Engine);
            Assert.Equal(!priv, enabled);
            if (priv) continue;
            Assert.Contains("One copy per machine", bundled);
            Assert.Equal(("Live notes", upToDate), (live, status));
        }
    });

    [Fact]
    public void Check_for_updates_from_menu_settings_and_background() => Served((dir, server) =>
    {
        var f = Ui.Open();
        string msg = null;
        Pkg(dir, AutoUpdate.Version);
        Ui.Answer(d => { msg = Ui.Get<string>(d, "msgbox_text"); d.Close(); });
        Menu(f, "Check for updates");
        Ui.Until(() => msg != null, "the answer");
        Assert.Equal($"You are up to date ({AutoUpdate.Version})", msg);

        var c = Ui.Go(f, "galrodor://settings");
        string Check()
        {
            c.PostedMessages.Clear();
            c.PostWebMessageFromPage("{\"id\":1,\"cmd\":\"checkUpdate\"}");
            Ui.Until(() => c.PostedMessages.Count > 0, "the check");
            return c.PostedMessages[0];
        }
        Pkg(dir, "9.0.0");
        Ui.Click("No");
        Assert.Contains("Update skipped", Check());
        var path = Path.Combine(Shield.DataDir, "update.json");
        var state = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        Assert.Equal("9.0.0", (string)state["skipped"]);
        state.Remove("lastCheck");   // due again
        File.WriteAllText(path, state.ToJsonString());
        var bg = AutoUpdate.CheckAsync(Ui.Get<Settings>(f, "_set"), f);
        Ui.Until(() => bg.IsCompleted, "the background check");
        Assert.Null(bg.Result);
        Assert.Contains("lastCheck", File.ReadAllText(path));

        MsiRecord();
        Ui.Answer(d => { Ui.Click("OK"); d.DialogResult = DialogResult.Yes; });
        Assert.Contains("Update blocked", Check());
        File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"version\":\"x\"}");
        Assert.Contains("Update manifest rejected", Check());
        server.Kill();
        server.WaitForExit();
        Assert.Contains("Could not reach the update server", Check());
    });

    [Fact]
    public void Errors_are_counted_only_with_consent() => Ui.Run(() =>
    {
        Ui.Setup(s => s.UpdateManifestUrl = "http://127.0.0.1:1/m");
        Task.Run(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--update" } })).Wait();
        Environment.ExitCode = 0;
        var c = Ui.Go(Ui.Open(), "galrodor://settings");
        foreach (var on in new[] { false, true })
        {
            c.PostWebMessageFromPage($"{{\"id\":1,\"cmd\":\"set\",\"key\":\"sendUsageReports\",\"value\":{(on ? "true" : "false")}}}");
            bool thrown = false;
            var g = new Form();
            g.Paint += (_, _) => { if (!thrown) { thrown = true; throw new InvalidOperationException("a bug"); } };
            g.Show();
            Ui.Until(() => thrown, "the error");
            g.Close();
            Assert.Equal(on ? "error=1" : "", string.Join(",", AutoUpdate.Telemetry().Counts.Select(x => x.Key + "=" + x.Value)));
        }
    });
}
