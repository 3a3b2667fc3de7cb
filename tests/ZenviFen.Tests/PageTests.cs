/*
 * Tests the internal pages' message commands, which include history, settings and extensions. Cmd
 * posts a command as if from the page and waits for the reply. Pick answers the folder dialogs
 * those commands open. Data reads the saved JSON files so each test can check what was written to
 * disk.
 */
using System.Text.Json.Nodes;
using Galrodor.Core;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class PageTests
{
    /// <summary>The page c shows posts {args} (' for ") and waits for the command's result.</summary>
    internal static JsonNode Cmd(CoreWebView2 c, string args)
    {
        // Waits for the load first, so the message reaches a page that can handle it.
        Ui.Until(() => !Ui.Loading(c), "the page");
        // The reply is taken as the first message posted after this count, so earlier replies on
        // the same page are skipped.
        int n = c.PostedMessages.Count;
        // Single quotes let callers write JSON inline; they are all swapped for double quotes, and
        // every command uses id 1.
        c.PostWebMessageFromPage(("{'id':1," + args + "}").Replace('\'', '"'));
        Ui.Until(() => c.PostedMessages.Count > n, args);
        return JsonNode.Parse(c.PostedMessages[n])["result"];
    }

    /// <summary>Answers the next folder picker with dir and OK, then the dialog after it with the button then.</summary>
    internal static void Pick(string dir, string then = null) => Ui.Answer(d =>
    {
        ((FolderBrowserDialog)Ui.Get<CommonDialog>(d, "owner")).SelectedPath = dir;
        d.AcceptButton.PerformClick();
        if (then != null) Ui.Click(then);
    });

    /// <summary>
    /// Reads a saved file from the data folder, so tests can check that a change was written to
    /// disk.
    /// </summary>
    internal static string Data(string file) => File.ReadAllText(Path.Combine(Shield.DataDir, file));

    [Fact]
    public void History_records_pages_and_its_page_commands_change_it() => Ui.Run(() =>
    {
        using var site = new Site();
        var a = site.Page("/a", "Alpha");
        Ui.Setup(s => s.HttpsOnly = false);
        // The seeded entry is two hours old, so historyDeleteSince with 60 minutes removes Beta
        // but keeps Old.
        Json.Save(Path.Combine(Shield.DataDir, "history.json"), new[] { new HistoryEntry { Url = "http://old.example/", Title = "Old", Time = DateTime.UtcNow.AddHours(-2) } });
        var f = Ui.Open(a);
        Ui.Go(f, site.Page("/b", "Beta"));
        var c = Ui.Go(f, "galrodor://history");
        var hit = Cmd(c, "'cmd':'history','q':'alpha'").AsArray().Single();
        Assert.Equal(a, (string)hit["url"]);
        // A single entry is deleted by the url and time returned from the search.
        Cmd(c, $"'cmd':'historyDelete','url':'{a}','time':'{hit["time"]}'");
        Assert.Empty(Cmd(c, "'cmd':'history','q':'alpha'").AsArray());
        Assert.DoesNotContain("Alpha", Data("history.json"));
        Assert.Contains("Beta", Data("history.json"));
        Cmd(c, "'cmd':'historyDeleteSince','minutes':60");
        Assert.Equal("Old", (string)Cmd(c, "'cmd':'history'").AsArray().Single()["title"]);
        Assert.DoesNotContain("Beta", Data("history.json"));
        Cmd(c, "'cmd':'historyClear'");
        Assert.Empty(Cmd(c, "'cmd':'history'").AsArray());
        Assert.Equal("[]", Data("history.json"));
    });

    [Fact]
    public void Settings_page_commands_change_and_save_the_settings() => Ui.Run(() =>
    {
        using var site = new Site { Cookie = "k=v" };
        Ui.Setup(s => s.HttpsOnly = false);
        Json.Save(Path.Combine(Shield.DataDir, "permissions.json"), new Dictionary<string, Dictionary<string, PermState>> { ["p.example"] = new() { ["camera"] = PermState.Allow } });
        var f = Ui.Open(site.Page("/a", "A"));
        var c = Ui.Go(f, "galrodor://settings");
        var g = Cmd(c, "'cmd':'getSettings'");
        Assert.Equal("Allow", (string)g["permissions"]["p.example"]["camera"]);
        var sets = "blockingEnabled blockThirdPartyCookies fingerprintProtection webRtcProtection recordHistory autoUpdate sendUsageReports httpsOnly stripTrackingParams cosmeticFiltering clearCookiesOnExit blockNotificationPrompts strongFingerprintProtection dnsOverHttpsStrict addressSuggestions"
            .Split(' ').Select(k => $"{k}|{(!(bool)g[k]).ToString().ToLower()}").Concat(new[] {
                "searchEngine|'Brave'", "searchEngine|'Nope'|'Brave'", "startup|'Home'", "homepage|'example.org'|'https://example.org'",
                "keepCookiesFor|'a.com, www.b.org a.com'|['a.com','b.org']", "dnsOverHttps|'quad9'", "dnsOverHttpsCustom|'https://d.example/q'",
                "updateManifestUrl|'https://u.example/m'", "updateManifestUrl|'http://x.example/'|'https://u.example/m'" });
        foreach (var p in sets.Select(x => x.Split('|')))
        {
            Cmd(c, $"'cmd':'set','key':'{p[0]}','value':{p[1]}");
            // The saved key's JSON text must equal the expected literal exactly.
            Assert.Equal(p[^1].Replace('\'', '"'), JsonNode.Parse(Data("settings.json"))[p[0]].ToJsonString());
        }
        Cmd(c, "'cmd':'allow','host':'x.example','on':true");
        // allow with on true adds the host to the shield-off list, and on false removes it.
        Assert.Contains("x.example", Data("shield-off.json"));
        Cmd(c, "'cmd':'allow','host':'x.example','on':false");
        Assert.DoesNotContain("x.example", Data("shield-off.json"));
        Cmd(c, "'cmd':'permForget','site':'p.example'");
        Assert.DoesNotContain("p.example", Data("permissions.json"));
        Assert.NotEmpty(c.Profile.Cookies);
        Cmd(c, "'cmd':'clearData','cookies':true,'history':true");
        Assert.Empty(c.Profile.Cookies);
        Assert.Equal("[]", Data("history.json"));
        // updateLists returns a count that must be above zero.
        Assert.True((int)Cmd(c, "'cmd':'updateLists'") > 0);
        var dl = Directory.CreateDirectory(Path.Combine(Shield.DataDir, "dl")).FullName;
        Pick(dl);
        Cmd(c, "'cmd':'pickDownloads'");
        Assert.Equal(dl, (string)JsonNode.Parse(Data("settings.json"))["downloadsFolder"]);
        // The new folder applies to every open tab's profile, not just the saved settings.
        Assert.All(Ui.Tabs(f).Cast<object>(), t => Assert.Equal(dl, Ui.View(t).CoreWebView2.Profile.DefaultDownloadFolderPath));
    });

    [Fact]
    public void Extensions_are_copied_listed_disabled_removed_and_loaded_at_start() => Ui.Run(() =>
    {
        var dir = Path.Combine(Shield.DataDir, "extensions");
        // Writes a minimal manifest that holds only a name.
        void Make(string d, string name) { Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "manifest.json"), $"{{\"name\":\"{name}\"}}"); }
        Make(Path.Combine(dir, "pre"), "Pre");
        var src = Path.Combine(Shield.DataDir, "src", "mine");
        Make(src, "Mine");
        var c = Ui.Go(Ui.Open(), "galrodor://settings");
        JsonNode Ext(string name) => Cmd(c, "'cmd':'getSettings'")["extensions"].AsArray().SingleOrDefault(e => (string)e["name"] == name);
        Assert.NotNull(Ext("Pre"));
        // The answer is queued before addExt because the command opens the picker; "OK" closes the
        // dialog that follows.
        Pick(src, "OK");
        Cmd(c, "'cmd':'addExt'");
        // The extension is copied under the extensions folder with its source folder's name.
        Assert.True(File.Exists(Path.Combine(dir, "mine", "manifest.json")));
        var id = (string)Ext("Mine")["id"];
        Assert.True((bool)Ext("Mine")["enabled"]);
        Cmd(c, $"'cmd':'extEnable','extId':'{id}','on':false");
        Assert.False((bool)Ext("Mine")["enabled"]);
        Cmd(c, $"'cmd':'extRemove','extId':'{id}'");
        Assert.Null(Ext("Mine"));
        // Removing an extension also deletes its copied folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "mine")));
    });
}
