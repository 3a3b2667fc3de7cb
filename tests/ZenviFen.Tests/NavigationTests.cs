/*
 * Drives the address bar, toolbar buttons and suggestion list of a real window against a local
 * test site. Key and Click call the controls' own key and click handlers directly. A
 * NavigationStarting hook records every navigation, cancels search-engine loads so they never
 * leave the machine, and turns the /slow load into a stop test.
 */
using Galrodor.Core;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class NavigationTests
{
    static void Key(Control c, Keys k) => Ui.Call<object>(c, "OnKeyDown", new KeyEventArgs(k));
    static void Click(Control c) => Ui.Call<object>(c, "OnClick", EventArgs.Empty);

    [Fact]
    public void Address_bar_and_buttons_act_on_the_tab() => Ui.Run(() =>
    {
        using var site = new Site();
        string a = site.Page("/a", "Page A"), home = site.Page("/h", "Home"), brave = Settings.Engines["Brave"];
        Ui.Setup(s => { s.HttpsOnly = false; s.SearchEngine = "Brave"; s.Homepage = home; });
        var f = Ui.Open();
        var (box, core, reload) = (Ui.Get<TextBox>(f, "_address"), Ui.Core(f), Ui.Get<IconButton>(f, "_reload"));
        var started = new List<string>();
        core.NavigationStarting += (_, e) =>
        {
            started.Add(e.Uri);
            // The search URL is still recorded in started before it is cancelled, which lets the
            // test check how the query was built.
            e.Cancel |= e.Uri.StartsWith(brave);
            // A reload click during a running load acts as stop: afterwards the tab stays on the
            // history page, the reload glyph returns, and /slow is never requested.
            if (e.Uri.EndsWith("/slow")) Click(reload);
        };
        // Do waits for loading to finish after each action, so the assertions see a settled tab.
        void Do(Action act) { act(); Ui.Until(() => !Ui.Loading(core), "the load"); }
        void Enter(string text) => Do(() => { box.Text = text; Key(box, Keys.Enter); });

        Enter(a);
        Assert.Equal((a, "Page A"), (core.Source, core.DocumentTitle));
        Enter("galrodor://history");
        Assert.Equal("History", core.DocumentTitle);
        Enter("tiny kittens");
        // Text that is not a URL becomes a search: it is URL-escaped (the space becomes %20) and
        // appended to the engine's prefix.
        Assert.Equal(brave + "tiny%20kittens", started.Last());
        box.Text = "typed";
        Key(box, Keys.Escape);
        // Escape throws away the typed text and restores the current page address.
        Assert.Equal(core.Source, box.Text);

        Do(() => Click(Ui.Get<Control>(f, "_back")));
        Assert.Equal(a, core.Source);
        int n = site.Requests.Count;
        Do(() => Click(reload));
        // Reload fetches page a again, which is exactly one more request to the site.
        Assert.Equal(n + 1, site.Requests.Count);
        Do(() => Click(Ui.Get<Control>(f, "_fwd")));
        Assert.Equal("History", core.DocumentTitle);
        Enter(site.Url + "slow");
        Assert.Equal((MainForm.PagesOrigin + "history.html", Glyph.Reload), (core.Source, reload.Glyph));
        Assert.DoesNotContain(site.Requests, r => r.Path == "/slow");
        Do(() => Click(Ui.All<IconButton>(f).First(b => b.Glyph == Glyph.Home)));
        Assert.Equal((home, "Home"), (core.Source, core.DocumentTitle));
    });

    [Fact]
    public void Suggestions_list_complete_and_go() => Ui.Run(() =>
    {
        using var site = new Site();
        string a = site.Page("/alpha", "Alpha"), b = site.Page("/beta", "Beta");
        Ui.Setup(s => s.HttpsOnly = false);
        var f = Ui.Open();
        Ui.Get<HistoryStore>(f, "_history").Add(a, "Alpha");
        Ui.Get<BookmarkStore>(f, "_bm").Add("bar", BookmarkNode.Link("Beta", b));
        var (box, list) = (Ui.Get<TextBox>(f, "_address"), Ui.Get<ListBox>(f, "_sugg"));
        f.Activate();
        box.Focus();
        Ui.Until(() => box.Focused, "the address box's focus");
        box.Text = "";
        box.AppendText("127.0");
        Assert.True(list.Visible);
        Assert.Equal(new[] { "127.0", b, a }, list.Items.Cast<string>());
        Assert.Equal((b.Substring(7), b.Substring(12)), (box.Text, box.SelectedText));
        Key(box, Keys.Down); Key(box, Keys.Down);
        Assert.Equal(a, box.Text);
        Key(box, Keys.Up);
        Assert.Equal(b, box.Text);
        Key(box, Keys.Down);
        Key(box, Keys.Enter);
        Ui.Until(() => Ui.Core(f).DocumentTitle == "Alpha", "the picked page");
        Assert.False(list.Visible);
    });
}
