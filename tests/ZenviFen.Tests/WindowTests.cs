using Galrodor.Core;
using Microsoft.Win32;
using Xunit;

namespace ZenviFen.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another. These tests share Application.OpenForms,
/// the data directory and HKCU theme values.
/// </summary>
[Collection("ui")]
public class WindowTests
{
    static void Key(MainForm f, Keys k) => Ui.Call<object>(f, "OnKeys", f, new KeyEventArgs(k));
    static void Mouse(object tab, string on, MouseButtons b, bool closeBox = false)
    {
        var btn = Ui.Get<TabButton>(tab, "Btn");
        // An x of 18 pixels in from the right edge lands on the tab's close box, while 20 lands on
        // the label. A 200-wide tab is hit at x=182 to close it.
        Ui.Call<object>(btn, on, new MouseEventArgs(b, 1, closeBox ? btn.Width - 18 : 20, 18, 0));
    }
    static void Tick(MainForm f) => Ui.Call<object>(Ui.Get<System.Windows.Forms.Timer>(f, "_saveTimer"), "OnTick", EventArgs.Empty);
    static string Saved(string name) => Path.Combine(Shield.DataDir, name);

    [Fact]
    public void Private_windows_are_violet_and_keep_nothing() => Ui.Run(() =>
    {
        using var site = new Site { Cookie = "k=v" };
        Ui.Setup(s => s.HttpsOnly = false);
        var p = Ui.Open(null, true);
        Assert.True(p.Palette.IsPrivate);
        Assert.Equal("New private tab — ZenviFen — Private", p.Text);
        var a = site.Page("/a", "A");
        var profile = Ui.Go(p, a).Profile;
        Assert.NotEmpty(profile.Cookies);
        Assert.Contains(PrivateSession.Current.History.All, e => e.Url == a);
        Key(p, Keys.Control | Keys.Shift | Keys.N);
        Ui.Call<object>(Ui.All<IconButton>(p).First(b => b.Glyph == Glyph.Menu), "OnClick", EventArgs.Empty);
        Ui.Menu().Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("New private window")).PerformClick();
        var all = Application.OpenForms.OfType<MainForm>().ToList();
        // There are three private windows: p, the one from Ctrl+Shift+N and the one from the menu.
        Assert.Equal(3, all.Count(w => w.IsPrivate));
        foreach (var w in all)
        {
            Ui.Until(() => Ui.Core(w) is { } c && !Ui.Loading(c), "a private window");
            // Cookies must survive while any private window is still open. They are gone only
            // after the last one closes.
            Assert.NotEmpty(profile.Cookies);
            w.Close();
        }
        Ui.Until(() => all.All(w => w.IsDisposed), "the private windows to close");
        Assert.Empty(profile.Cookies);
        Assert.Empty(PrivateSession.Current.History.All);
        Assert.False(File.Exists(Saved("history.json")) || File.Exists(Saved("session.json")));
    });

    [Fact]
    public void Tabs_open_close_switch_and_reopen() => Ui.Run(() =>
    {
        using var site = new Site();
        Ui.Setup(s => s.HttpsOnly = false);
        var a = site.Page("/a", "A");
        var f = Ui.Open(a);
        Key(f, Keys.Control | Keys.T);
        Ui.Call<object>(Ui.All<IconButton>(f).First(b => b.Tag as string == "plus"), "OnClick", EventArgs.Empty);
        var t = Ui.Tabs(f).Cast<object>().ToList();
        Assert.Equal(3, t.Count);
        Assert.Same(t[2], Ui.Cur(f));
        Key(f, Keys.Control | Keys.Tab);
        // Ctrl+Tab from the last tab wraps to the first.
        Assert.Same(t[0], Ui.Cur(f));
        Mouse(t[1], "OnMouseClick", MouseButtons.Left);
        Assert.Same(t[1], Ui.Cur(f));
        // A middle click closes t[0], and Ctrl+W then closes the current t[1], leaving only t[2].
        Mouse(t[0], "OnMouseUp", MouseButtons.Middle);
        Key(f, Keys.Control | Keys.W);
        Assert.Equal(new[] { t[2] }, Ui.Tabs(f).Cast<object>());
        Assert.Same(Ui.View(t[2]), f.ActiveControl);
        Key(f, Keys.Control | Keys.Shift | Keys.T);
        Ui.Until(() => Ui.Tabs(f).Count == 2 && !Ui.Loading(Ui.Core(f)), "the reopened tab");
        Assert.Equal(a, Ui.Core(f).Source);
        foreach (var x in Ui.Tabs(f).Cast<object>().ToList()) Mouse(x, "OnMouseClick", MouseButtons.Left, true);
        Ui.Until(() => f.IsDisposed, "the window to close");
    });

    [Fact]
    public void Session_is_saved_every_15_seconds_and_on_close_but_not_by_private_windows() => Ui.Run(() =>
    {
        using var site = new Site();
        Ui.Setup(s => s.HttpsOnly = false);
        var a = site.Page("/a", "A");
        var p = Ui.Open(a, true);
        // A tick in a private window must write no session file.
        Tick(p);
        p.Close();
        Ui.Until(() => p.IsDisposed, "the private window to close");
        Assert.False(File.Exists(Saved("session.json")));
        var f = Ui.Open(a);
        Key(f, Keys.Control | Keys.T);
        var b = Ui.Go(f, site.Page("/b", "B")).Source;
        var timer = Ui.Get<System.Windows.Forms.Timer>(f, "_saveTimer");
        Assert.True(timer.Enabled && timer.Interval == 15000);
        Tick(f);
        var s = Json.Load<SessionState>(Saved("session.json"));
        Assert.Equal(new[] { a, b }, s.Tabs);
        Assert.Equal(1, s.Active);
        Key(f, Keys.Control | Keys.Tab);
        f.Close();
        // Closing saves once more, so the wrapped active index 0 replaces 1.
        Assert.Equal(0, Json.Load<SessionState>(Saved("session.json")).Active);
        Assert.False(timer.Enabled);
    });

    [Fact]
    public void The_system_theme_picks_and_changes_the_palette_of_normal_windows() => Ui.Run(() =>
    {
        const string P = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", D = @"Software\Microsoft\Windows\DWM";
        // A DWord value is written as int, and 0xFF2050E0 is above int.MaxValue, so the bits are
        // reinterpreted rather than range-checked.
        void Set(string key, string name, uint v) { using var k = Registry.CurrentUser.CreateSubKey(key); k.SetValue(name, unchecked((int)v), RegistryValueKind.DWord); }
        try
        {
            Set(P, "AppsUseLightTheme", 0);
            // DWM stores the accent as ABGR, so 0xFF2050E0 reads as R=E0, G=50, B=20, which is the
            // accent the next asserts expect.
            Set(D, "AccentColor", 0xFF2050E0);
            var f = Ui.Open();
            var p = Ui.Open(null, true);
            var violet = p.Palette;
            Assert.True(f.Palette.IsDark);
            Assert.Equal(Color.FromArgb(0xE0, 0x50, 0x20), f.Palette.Accent);
            Set(P, "AppsUseLightTheme", 1);
            WinTheme.Poke();
            Ui.Until(() => !f.Palette.IsDark, "the light palette");
            Assert.Equal(f.Palette.Frame, f.BackColor);
            // A theme change must leave the private palette object untouched.
            Assert.Same(violet, p.Palette);
        }
        finally
        {
            using (var k = Registry.CurrentUser.CreateSubKey(P)) k.DeleteValue("AppsUseLightTheme", false);
            using (var k = Registry.CurrentUser.CreateSubKey(D)) k.DeleteValue("AccentColor", false);
        }
    });
}
