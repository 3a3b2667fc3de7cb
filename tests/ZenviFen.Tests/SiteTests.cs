/*
 * Tests site permissions and bookmarks through prompts, context menus and internal page commands.
 * It reuses Cmd, Pick and Data from PageTests. Ask queues the answer before it requests a
 * permission, then reports whether a prompt appeared and whether the result was Allow. The
 * bookmark test then covers the star, the bar, renames, moves, deletes, importing from a browser
 * profile and from HTML, and exporting.
 */
using Galrodor.Core;
using Microsoft.Web.WebView2.Core;
using Xunit;
using static ZenviFen.Tests.PageTests;
using K = Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind;

namespace ZenviFen.Tests;

[Collection("ui")]
public class SiteTests
{
    [Fact]
    public void Permissions_are_answered_asked_remembered_and_forgotten() => Ui.Run(() =>
    {
        using var site = new Site();
        Ui.Setup(s => s.HttpsOnly = false);
        // Seeds a saved camera Allow for the test site, so the first camera request is answered
        // without a prompt.
        Json.Save(Path.Combine(Shield.DataDir, "permissions.json"), new Dictionary<string, Dictionary<string, PermState>> { ["127.0.0.1"] = new() { ["camera"] = PermState.Allow } });
        var a = site.Page("/a", "A");
        var f = Ui.Open(a);
        var c = Ui.Core(f);
        bool Ask(K k, string answer = null, bool user = true)
        {
            // The answer is queued first because the prompt appears during the request call.
            if (answer != null) Ui.Click(answer);
            var e = c.RequestPermission(k, user);
            // A request that is still pending right after the call means a prompt is showing. An
            // unexpected prompt is dismissed with Block, and the assertion below then fails.
            bool asked = !e.Done.IsCompleted;
            if (asked && answer == null) Ui.Click("Block");
            Ui.Until(() => e.Done.IsCompleted, "the prompt");
            Assert.Equal(answer != null, asked);
            return e.State == CoreWebView2PermissionState.Allow;
        }
        Assert.True(Ask(K.Camera));
        // Notification prompts are blocked by default, so this request is denied without asking.
        Assert.False(Ask(K.Notifications));
        Ui.Call<object>(f, "OpenPage", "settings");
        var s = Ui.Core(f);
        Cmd(s, "'cmd':'set','key':'blockNotificationPrompts','value':false");
        // With the setting off, a request not started by the user is still denied silently; only
        // user requests prompt.
        Assert.False(Ask(K.Notifications, user: false));
        Assert.False(Ask(K.Notifications, "Block"));
        Assert.True(Ask(K.Geolocation, "Allow"));
        // The Allow answer is remembered, so the second request gets no prompt and the choice is
        // saved.
        Assert.True(Ask(K.Geolocation));
        Assert.Contains("\"geolocation\": \"Allow\"", Data("permissions.json"));
        // permForget drops every saved choice for the site, so camera prompts again and this time
        // gets Block.
        Cmd(s, "'cmd':'permForget','site':'127.0.0.1'");
        Assert.DoesNotContain("127.0.0.1", Data("permissions.json"));
        Assert.False(Ask(K.Camera, "Block"));
        var m = new ContextMenuStrip();
        Ui.Call<object>(f, "AddPermissionsMenu", m, a);
        ((ToolStripMenuItem)m.Items[0]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Reset all for this site").PerformClick();
        // The menu reset cleared the remembered Block, so camera prompts again.
        Assert.True(Ask(K.Camera, "Allow"));
    });

    [Fact]
    public void Bookmarks_star_bar_menu_and_manager_page() => Ui.Run(() =>
    {
        using var site = new Site();
        Ui.Setup(s => s.HttpsOnly = false);
        var a = site.Page("/a", "Page A");
        var f = Ui.Open(a);
        var bm = Ui.Get<BookmarkStore>(f, "_bm");
        string Bar() => string.Join("|", Ui.Get<FlowLayoutPanel>(f, "_bookmarkBar").Controls.Cast<Control>().Select(b => b.Text));
        var star = Ui.Get<AddressPill>(f, "_pill").Star;
        // The first star click adds the page to the bar; the second asks for confirmation,
        // answered Yes beforehand, and removes it.
        Ui.Call<object>(star, "OnClick", EventArgs.Empty);
        Assert.Equal("★ Page A", Bar());
        Assert.Contains(a, Data("bookmarks2.json"));
        Ui.Click("Yes");
        Ui.Call<object>(star, "OnClick", EventArgs.Empty);
        Assert.Equal("", Bar());
        Assert.DoesNotContain(a, Data("bookmarks2.json"));

        var c = Ui.Go(f, "galrodor://bookmarks");
        Cmd(c, $"'cmd':'bmAdd','parentId':'bar','title':'L','url':'{a}'");
        Cmd(c, "'cmd':'bmAdd','parentId':'bar','title':'F'");
        // Links show with ★ and folders with ▾.
        Assert.Equal("★ L|▾ F", Bar());
        var (l, fo) = (bm.Bar.Children[0], bm.Bar.Children[1]);
        void Menu(BookmarkNode n, string item) =>
            Ui.Call<ContextMenuStrip>(f, "ItemMenu", n).Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        // Queued before the menu click, because Rename… opens a dialog.
        Ui.Answer(d => { Ui.All<TextBox>(d).Single().Text = "R"; d.AcceptButton.PerformClick(); });
        Menu(l, "Rename…");
        Assert.Equal("★ R|▾ F", Bar());
        Cmd(c, $"'cmd':'bmRename','nodeId':'{l.Id}','title':'R2'");
        // Moving to index 0 puts the folder before the link.
        Cmd(c, $"'cmd':'bmMove','nodeId':'{fo.Id}','parentId':'bar','index':0");
        Assert.Equal("▾ F|★ R2", Bar());
        Cmd(c, $"'cmd':'bmDelete','nodeId':'{l.Id}'");
        Menu(fo, "Delete");
        Assert.Equal("", Bar());
        Assert.DoesNotContain("R2", Data("bookmarks2.json"));

        // A fake Bookmarks file in a browser-style user data folder next to the data folder is
        // offered as an import source. Imported items land in an "Other bookmarks" folder on the
        // bar.
        var chrome = Path.Combine(Path.GetDirectoryName(Shield.DataDir), "Google/Chrome/User Data/Default");
        Directory.CreateDirectory(chrome);
        File.WriteAllText(Path.Combine(chrome, "Bookmarks"), "{'roots':{'bookmark_bar':{'children':[{'type':'url','name':'C','url':'https://c.example/'}]}}}".Replace('\'', '"'));
        Assert.Equal("Chrome (Default)", (string)Cmd(c, "'cmd':'bookmarks'")["sources"][0]);
        Cmd(c, "'cmd':'bmImport','source':'Chrome (Default)'");
        Assert.Equal("▾ Other bookmarks", Bar());
        Assert.Contains("https://c.example/", Data("bookmarks2.json"));

        // Fills the editable combo box of the file dialog with the path and accepts it.
        void Choose(string path) => Ui.Answer(d => { Ui.All<ComboBox>(d).Single(b => b.DropDownStyle == ComboBoxStyle.DropDown).Text = path; d.AcceptButton.PerformClick(); });
        var h = Path.Combine(Shield.DataDir, "in.html");
        File.WriteAllText(h, "<DL><DT><A HREF=\"https://h.example/\">H</A></DL>");
        Choose(h);
        // The HTML import reports how many links it added.
        Assert.Equal("Imported 1 bookmarks", (string)Cmd(c, "'cmd':'bmImportHtml'"));
        var o = Path.Combine(Shield.DataDir, "out.html");
        Choose(o);
        Cmd(c, "'cmd':'bmExport'");
        Assert.Contains("https://h.example/", File.ReadAllText(o));
    });
}
