/*
 * Unit tests for the browser's core logic that run with no web engine: each test builds its input
 * directly and asserts on the results. Tests that touch files work in a GUID-named temp folder
 * that the constructor creates and Dispose deletes with its contents, and xUnit makes a new
 * instance for each test, so no test sees another's files.
 */
using System.Text.Json.Nodes;
using Galrodor.Core;
using Xunit;

public class CoreTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zf-core-" + Guid.NewGuid().ToString("N"));
    string F(string name) => Path.Combine(_dir, name);
    public CoreTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("  ", "")]
    [InlineData("about:blank", "about:blank")]
    [InlineData("example.com", "https://example.com")]
    [InlineData("localhost:8080/app", "https://localhost:8080/app")]
    [InlineData(" what is c# ", "https://duckduckgo.com/?q=what%20is%20c%23")]
    public void Fix(string text, string expected) => Assert.Equal(expected, new Settings().Fix(text));

    [Fact]
    public void Settings_engine_fallback_and_update_url_migration()
    {
        // An unknown engine name falls back to DuckDuckGo.
        var s = new Settings { SearchEngine = "Nope" };
        Assert.Equal("DuckDuckGo", s.EngineName);
        Assert.False(s.MigrateUpdateUrl());
        // Both an empty address and the old vendor address are replaced with DefaultUpdateUrl, and
        // the call reports true.
        foreach (var old in new[] { "", "https://updates.vendor.example/zenvifen/manifest.json" })
        {
            s.UpdateManifestUrl = old;
            Assert.True(s.MigrateUpdateUrl());
            Assert.Equal(Settings.DefaultUpdateUrl, s.UpdateManifestUrl);
        }
        // Any other address, here a local one, reports false.
        s.UpdateManifestUrl = "https://127.0.0.1:8443/m.json";
        Assert.False(s.MigrateUpdateUrl());
    }

    [Fact]
    public void Bookmarks_move_and_rename()
    {
        var b = BookmarkStore.Open(F("bm.json"), null);
        var f = BookmarkNode.Folder("F");
        var (sub, a) = (BookmarkNode.Folder("Sub"), BookmarkNode.Link("A", "https://a.com/"));
        b.Add("bar", f); b.Add(f.Id, sub); b.Add("bar", a);
        b.Move(f.Id, sub.Id, 0);          // into its own subfolder: refused
        b.Move(f.Id, f.Id, 0);            // into itself: refused
        // Both refused moves left the bar in its insertion order.
        Assert.Equal(new[] { f, a }, b.Bar.Children);
        b.Move(a.Id, "bar", 0);
        Assert.Equal(new[] { a, f }, b.Bar.Children);
        // The out-of-range indexes -1 and 99 are accepted rather than refused; both nodes land in
        // f, which ends as a then sub.
        b.Move(a.Id, f.Id, -1);
        b.Move(sub.Id, f.Id, 99);
        Assert.Equal(new[] { a, sub }, f.Children);
        // Rename changes title and address together, and FindUrl then finds the node by its new
        // address.
        b.Rename(a.Id, "A2", "https://a2.com/");
        Assert.Equal("A2", b.FindUrl("https://a2.com/")!.Title);
    }

    [Fact]
    public void Bookmarks_html_round_trip_and_legacy()
    {
        // A legacy file: a flat JSON array of title/url objects. Opening with it writes bm.json,
        // and its link ends up first on the bar.
        File.WriteAllText(F("bookmarks.json"), "[{\"title\":\"Old\",\"url\":\"https://old.com/\"}]");
        var b = BookmarkStore.Open(F("bm.json"), F("bookmarks.json"));
        Assert.True(File.Exists(F("bm.json")));
        var f = BookmarkNode.Folder("Q & A");
        f.Children.Add(BookmarkNode.Link("<x>", "https://x.com/?a=1&b=2"));
        b.Add("bar", f);
        b.Add("other", BookmarkNode.Link("O", "https://o.com/"));
        // The export is parsed back into a folder whose children are the bar and the other folder;
        // "&", "<" and ">" in titles and addresses survive the round trip.
        var p = BookmarkStore.ParseHtml(b.ExportHtml(), "Imp");
        Assert.Equal(new[] { "Bookmarks bar", "Other bookmarks" }, p.Children.Select(c => c.Title));
        var bar = p.Children[0].Children;
        Assert.Equal(("Old", "https://old.com/"), (bar[0].Title, bar[0].Url));
        Assert.Equal(("Q & A", "<x>", "https://x.com/?a=1&b=2"), (bar[1].Title, bar[1].Children[0].Title, bar[1].Children[0].Url));
        Assert.Equal("https://o.com/", p.Children[1].Children[0].Url);
    }

    [Fact]
    public void Bookmarks_chromium()
    {
        const string json = """
            {"roots":{"bookmark_bar":{"type":"folder","name":"Bar","children":[
              {"type":"url","name":"A","url":"https://a.com/"},
              {"type":"folder","name":"F","children":[{"type":"url","name":"B","url":"https://b.com/"}]}]},
             "other":{"type":"folder","children":[{"type":"url","name":"C","url":"https://c.com/"}]},
             "synced":{"type":"folder","children":[]}}}
            """;
        var f = BookmarkStore.ParseChromium(json, "From Chrome");
        // The links and folders under bar and other are merged into one flat list (A, F, C), the
        // empty synced root adds nothing, and F keeps its own children.
        Assert.Equal(new[] { "A", "F", "C" }, f.Children.Select(c => c.Title));
        Assert.Equal("https://b.com/", f.Children[1].Children[0].Url);
    }

    [Theory]
    [InlineData("https://WWW.Example.com/a?b", "example.com")]
    [InlineData("http://sub.a.com:8080/", "sub.a.com")]
    [InlineData("www.a.com", "a.com")]
    [InlineData("ftp://a.com/", "")]
    public void Allowlist_key(string text, string key) => Assert.Equal(key, Allowlist.Key(text));

    [Fact]
    public void Permissions_defaults_and_file()
    {
        var p = new SitePermissions(F("perm.json"));
        Assert.Equal(PermState.Ask, p.Get("https://a.com/", "notifications"));
        // A kind in DefaultBlock turns the unset answer from Ask into Deny.
        p.DefaultBlock.Add("notifications");
        Assert.Equal(PermState.Deny, p.Get("https://a.com/", "notifications"));
        // Set writes the file at once, since a fresh instance reads Allow; the /x path is not kept
        // apart from the site.
        p.Set("https://a.com/x", "notifications", PermState.Allow);
        p.Set("https://a.com/", "camera", PermState.Deny);
        Assert.Equal(PermState.Allow, new SitePermissions(F("perm.json")).Get("https://a.com/", "notifications"));
        // Setting Ask removes the site's own choice, so the default block shows through again.
        p.Set("https://a.com/", "notifications", PermState.Ask);
        Assert.Equal(PermState.Deny, p.Get("https://a.com/", "notifications"));
        // Forget takes a bare host and removes both the notifications and the camera entries.
        p.Forget("a.com");
        Assert.Empty(new SitePermissions(F("perm.json")).All);
        // With a null path nothing is written: the folder still holds only perm.json.
        new SitePermissions(null).Set("https://a.com/", "camera", PermState.Allow);
        Assert.Equal(new[] { "perm.json" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(2, 1)]
    [InlineData(1, -1)]
    public void Session_snapshot(int active, int kept)
    {
        var s = SessionStore.Snapshot(new[] { "https://a.com/", "about:blank", "http://b.com/", null }, active, true);
        Assert.Equal(new[] { "https://a.com/", "http://b.com/" }, s.Tabs);
        Assert.Equal((kept, true), (s.Active, s.Clean));
    }

    [Fact]
    public void Closed_tabs()
    {
        var c = new ClosedTabs();
        // Pushing null adds nothing, so the first Pop gives the link and the second, on an empty
        // list, gives null.
        c.Push("https://a.com/"); c.Push(null);
        Assert.Equal(("https://a.com/", (string)null), (c.Pop(), c.Pop()));
    }

    /// <summary>
    /// utm_ parameters in any case, fbclid and gclid are removed, while others and the fragment are
    /// kept; null means nothing was removed, and query-like text after # is left alone.
    /// </summary>
    [Theory]
    [InlineData("https://a.com/p?utm_source=x&id=5&fbclid=y#top", "https://a.com/p?id=5#top")]
    [InlineData("https://a.com/?gclid=1&UTM_Medium=2", "https://a.com/")]
    [InlineData("https://a.com/?id=5&page=2", null)]
    [InlineData("https://a.com/#x?utm_source=1", null)]
    public void Strip_tracking(string url, string expected) => Assert.Equal(expected, UrlCleaner.Strip(url));

    [Theory]
    [InlineData("quad9", "", false, "secure", "https://dns.quad9.net/dns-query", true)]
    [InlineData("custom", "https://dns.example/q{?dns}", false, "automatic", "https://dns.example/q{?dns}", false)]
    [InlineData("custom", "http://insecure/", true, "off", "", false)]
    public void Doh_profile(string choice, string custom, bool strict, string mode, string template, bool existing)
    {
        if (existing) File.WriteAllText(F("Local State"), "{\"keep\":1,\"dns_over_https\":{\"mode\":\"off\",\"x\":2}}");
        // Strict is also on for the quad9 row through existing. Strict gives secure mode, a
        // non-strict https template gives automatic, and an http template gives off with no
        // template; unrelated keys in an existing file are kept.
        BrowserArgs.PrepareProfile(_dir, new Settings { DnsOverHttps = choice, DnsOverHttpsCustom = custom, DnsOverHttpsStrict = strict || existing });
        var j = JsonNode.Parse(File.ReadAllText(F("Local State")))!;
        Assert.Equal((mode, template), (j["dns_over_https"]!["mode"]!.GetValue<string>(), j["dns_over_https"]!["templates"]!.GetValue<string>()));
        if (existing) Assert.Equal((1, 2), (j["keep"]!.GetValue<int>(), j["dns_over_https"]!["x"]!.GetValue<int>()));
        // Default settings add the WebRTC UDP policy switch; with WebRTC protection and
        // third-party cookie blocking both off, no arguments are built.
        Assert.Contains("--force-webrtc-ip-handling-policy=disable_non_proxied_udp", BrowserArgs.Build(new Settings()));
        Assert.Equal("", BrowserArgs.Build(new Settings { WebRtcProtection = false, BlockThirdPartyCookies = false }));
    }

    /// <summary>
    /// A leading dot and letter case are ignored and subdomains of a listed domain are kept;
    /// evil-a.com only ends with a listed name, so it is deleted.
    /// </summary>
    [Theory]
    [InlineData(".a.com", false)]
    [InlineData("mail.B.org", false)]
    [InlineData("evil-a.com", true)]
    public void Cookie_keep_list(string domain, bool delete) =>
        Assert.Equal(delete, ClearOnExit.ShouldDelete(domain, new List<string> { "a.com", "b.org" }));

    [Fact]
    public void Suggestions_and_inline()
    {
        var s = new Settings();
        var h = new HistoryStore(null);
        // two.org is added twice yet appears once among the suggestions.
        h.Add("https://www.example.com/one", "One"); h.Add("https://two.org/", "Example two"); h.Add("https://two.org/", "Example two");
        var rows = Omnibox.Suggest("exa", s, h.All, new[] { BookmarkNode.Link("Ex", "https://exa.net/") });
        Assert.Equal(new[] { "exa", "https://exa.net/", "https://two.org/", "https://www.example.com/one" }, rows.Select(r => r.Text));
        Assert.Equal("Search Bookmark History History", string.Join(" ", rows.Select(r => r.Kind)));
        Assert.Equal("https://duckduckgo.com/?q=exa", rows[0].Url);
        Assert.Equal("mple.com/one", Omnibox.InlineCompletion("exa", rows.Skip(2)));
        // Typed text that already covers a whole suggestion gets no completion.
        Assert.Equal("", Omnibox.InlineCompletion("exa.net/", rows));
        // Text that reads as an address gets a Direct row first instead of a search.
        Assert.Equal(SuggestKind.Direct, Omnibox.Suggest("a.com", s, h.All, new BookmarkNode[0])[0].Kind);
        for (int i = 0; i < 20; i++) h.Add($"https://exa{i}.com/", "");
        // With 20 more matching entries, the list is capped at 8 rows.
        Assert.Equal(8, Omnibox.Suggest("exa", s, h.All, new BookmarkNode[0]).Count);
    }

    [Fact]
    public void Install_detection()
    {
        const string dir = @"C:\Program Files\ZenviFen";
        var msi = new InstallRecord("msi", @"c:\program files\zenvifen\", "2.1.0", "machine", "{P}");
        var exe = new InstallRecord("exe", dir, "x", "user", "");
        // Locations are compared ignoring case and a trailing backslash; when both records match,
        // the MSI record wins.
        Assert.Equal(InstallKind.Msi, InstallInfo.Detect(dir, msi, exe, null, out var m));
        Assert.Same(msi, m);
        Assert.Equal(InstallKind.Setup, InstallInfo.Detect(dir + "\\", null, exe, null, out m));
        Assert.Same(exe, m);
        // An MSI record at another location does not count; a fourth argument equal to the folder
        // still gives Setup, with no record.
        Assert.Equal(InstallKind.Setup, InstallInfo.Detect(dir, msi with { InstallLocation = @"D:\x" }, null, dir, out m));
        Assert.Null(m);
        // Running from another folder is Portable even when records exist.
        Assert.Equal(InstallKind.Portable, InstallInfo.Detect(@"D:\y", msi, exe, dir, out m));
        // The MSI record's version is used, but not the exe record's "x": the given version comes
        // back.
        Assert.Equal(("2.1.0", "1.0.0"), (InstallInfo.Current("1.0.0", msi), InstallInfo.Current("1.0.0", exe)));
        // kind and arch are appended to the existing query with &.
        Assert.Equal("https://u/m.json?a=1&kind=msi&arch=arm64", InstallInfo.ManifestUrl("https://u/m.json?a=1", InstallKind.Msi, "arm64"));
        // A package matches by extension with its query ignored: .msi fits Msi only, and .exe does
        // not fit Portable.
        Assert.Equal((true, false, false), (InstallInfo.PackageMatches("https://u/Z.msi?s=1", InstallKind.Msi),
            InstallInfo.PackageMatches("https://u/Z.msi", InstallKind.Setup), InstallInfo.PackageMatches("https://u/Z.exe", InstallKind.Portable)));
        Assert.Equal("ZenviFen-2.1.0-setup-x64.exe", InstallInfo.DownloadName("2.1.0", InstallKind.Setup, "x64"));
        // MSI installs run passive, with no restart and a verbose log; the setup executable takes
        // only /S.
        Assert.Equal(("msiexec.exe", "/i \"p.msi\" /passive /norestart /l*v \"l.log\""), InstallInfo.InstallerCommand(InstallKind.Msi, "p.msi", "l.log"));
        Assert.Equal(("s.exe", "/S"), InstallInfo.InstallerCommand(InstallKind.Setup, "s.exe", "l.log"));
    }
}
