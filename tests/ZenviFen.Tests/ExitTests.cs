/*
 * Each test runs on the UI thread through Ui.Run and drives a real window. The first test checks
 * that closing the last tab with Ctrl+W clears cookies on exit, except for hosts listed in
 * KeepCookiesFor. The second checks that the configured downloads folder reaches the WebView
 * profile, and that the downloads window lists the files in that folder.
 */
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class ExitTests
{
    [Fact]
    public void Closing_the_last_window_clears_cookies_but_the_kept_sites() => Ui.Run(() =>
    {
        using var site = new Site { Cookie = "k=1" };
        var a = site.Page("/", "A");
        // Runs two passes: one keeping "localhost" and one keeping nothing. The final assertion
        // expects the remaining cookie domains to equal keep, so an empty keep means no cookies
        // are left.
        foreach (var keep in new[] { "localhost", "" })
        {
            Ui.Setup(s => { s.HttpsOnly = false; s.ClearCookiesOnExit = true; if (keep != "") s.KeepCookiesFor.Add(keep); });
            var f = Ui.Open(a);
            // Loading the same page again under localhost makes the site set its cookie on a
            // second host, which gives two cookie domains before the close.
            var cm = Ui.Go(f, a.Replace("127.0.0.1", "localhost")).CookieManager;
            string Domains() => string.Join(",", cm.GetCookiesAsync(null).Result.Select(c => c.Domain).Distinct().OrderBy(d => d));
            Assert.Equal("127.0.0.1,localhost", Domains());
            Ui.Call<object>(f, "OnKeys", f, new KeyEventArgs(Keys.Control | Keys.W));
            // Ctrl+W on the only tab disposes the whole form, and closing the window is when the
            // cookie clearing takes place.
            Ui.Until(() => f.IsDisposed, "the close by the last tab");
            Assert.Equal(keep, Domains());
        }
    });

    [Fact]
    public void Downloads_window_shows_the_set_folder() => Ui.Run(() =>
    {
        var dir = Directory.CreateDirectory(Path.Combine(Shield.DataDir, "dl")).FullName;
        File.WriteAllText(Path.Combine(dir, "file.zip"), "");
        Ui.Setup(s => s.DownloadsFolder = dir);
        var f = Ui.Open();
        Assert.Equal(dir, Ui.Core(f).Profile.DefaultDownloadFolderPath);
        Ui.Call<object>(f, "OnKeys", f, new KeyEventArgs(Keys.Control | Keys.J));
        Ui.Call<object>(f, "ShowMenu", f);
        Ui.Menu().Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Downloads")).PerformClick();
        var w = Application.OpenForms.Cast<Form>().Where(x => x.Text == "Downloads").ToList();
        // Ctrl+J and the menu item each open one downloads window, so two are expected, and each
        // one lists the single file.
        Assert.Equal(2, w.Count);
        Assert.All(w, x => Assert.Equal("file.zip", Ui.All<ListBox>(x).Single().Items.Cast<string>().Single()));
    });
}
