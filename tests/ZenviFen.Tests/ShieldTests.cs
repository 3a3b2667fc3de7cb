/*
 * Checks the shield against a local site. It covers request blocking and the blocked count on the
 * pill, the per-host menu, the per-site off switch, HTTPS-Only upgrades, tracking-parameter
 * removal, privacy headers and fingerprint scripts. ShieldMenu opens and closes the shield menu
 * only to read its items.
 */
using Galrodor.Core;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class ShieldTests
{
    static List<ToolStripItem> ShieldMenu(MainForm f)
    {
        Ui.Call<object>(f, "ShowShield");
        var m = Ui.Menu();
        // The menu is closed at once; its items are still readable after that.
        m.Close();
        return m.Items.Cast<ToolStripItem>().ToList();
    }

    [Fact]
    public void Shield_blocks_counts_lists_allowlists_and_hides() => Ui.Run(() =>
    {
        using var site = new Site();
        const string ga = "https://www.google-analytics.com/analytics.js";
        var p = site.Page("/p", "P", $"<script src=\"{ga}\"></script>");
        Ui.Setup(s => s.HttpsOnly = false);
        var f = Ui.Open();
        var pill = Ui.Get<ShieldPill>(f, "_shield");
        var core = Ui.Go(f, p);
        // The analytics script is answered with status 403, and that one block sets the pill count
        // to 1.
        Assert.Equal((ga, (int?)403), (core.ResourceRequests[0].Uri, core.ResourceRequests[0].Status));
        Assert.Equal(1, pill.Count);
        // Element-hiding CSS is injected as a single executed script, which has .ad-banner but not
        // .sponsored.
        Assert.Contains(".ad-banner {", core.ExecutedScripts.Single());
        Assert.DoesNotContain(".sponsored {", core.ExecutedScripts[0]);

        // Navigating to this host is blocked: the tab stays on p and the count rises to 2.
        Ui.Go(f, "https://popads.net/");
        Assert.Equal((p, 2), (core.Source, pill.Count));
        var items = ShieldMenu(f);
        // Each blocked host is listed with its count after three spaces and "×".
        Assert.Contains(items, i => i.Text == "www.google-analytics.com   ×1");
        Assert.Contains(items, i => i.Text == "popads.net   ×1");
        items.Single(i => i.Text == "Turn shield OFF for 127.0.0.1").PerformClick();
        Ui.Until(() => !Ui.Loading(core), "the reload");
        Assert.True(pill.Off);
        // Turning the shield off saves the host to shield-off.json and reloads the page. The
        // reloaded request then gets no status, and the count resets to 0.
        Assert.Equal(new[] { "127.0.0.1" }, Json.Load<List<string>>(Path.Combine(Shield.DataDir, "shield-off.json")));
        Assert.Null(core.ResourceRequests.Last().Status);
        Assert.Equal(0, pill.Count);
    });

    [Fact]
    public void Https_only_upgrades_and_allows_http_on_request() => Ui.Run(() =>
    {
        using var site = new Site();
        var http = site.Page("/h", "Plain");
        var f = Ui.Open();
        var core = Ui.Go(f, http);
        Ui.Until(() => core.Source.Contains("https-only"), "the HTTPS-Only page");
        // The blocked address is passed escaped in url, followed by an err parameter, and the site
        // never receives /h.
        Assert.StartsWith(MainForm.PagesOrigin + "https-only.html?url=" + Uri.EscapeDataString(http) + "&err=", core.Source);
        Assert.DoesNotContain(site.Requests, r => r.Path == "/h");
        core.PostWebMessageFromPage($"{{\"id\":7,\"cmd\":\"allowHttp\",\"url\":\"{http}\"}}");
        Ui.Until(() => core.DocumentTitle == "Plain", "the http page");
        Assert.Equal(http, core.Source);
        // The reply echoes the command's id, 7, with result true.
        Assert.Contains("{\"id\":7,\"result\":true}", core.PostedMessages);
        // Empties the _allowed set of the form's HttpsOnly so the allowance made here does not
        // remain for later tests.
        Ui.Get<HashSet<string>>(Ui.Get<HttpsOnly>(f, "s_https"), "_allowed").Clear();
    });

    [Fact]
    public void Tracking_parameters_privacy_headers_and_fingerprint_scripts() => Ui.Run(() =>
    {
        using var site = new Site();
        var q = site.Page("/q", "Q");
        Ui.Setup(s => s.HttpsOnly = false);
        var f = Ui.Open();
        // A new tab starts with one document-created script under the default settings.
        Assert.Single(Ui.Core(f).DocumentCreatedScripts);
        var core = Ui.Go(f, q + "?utm_source=x&id=1");
        // utm_source is stripped while id is kept.
        Assert.Equal(q + "?id=1", core.Source);
        Assert.Contains(ShieldMenu(f), i => i.Text == "Tracking parameters removed this tab: 1");
        var h = site.Requests.Last().Headers;
        // Both privacy headers are sent with the value "1".
        Assert.Equal(("1", "1"), (h["Sec-GPC"], h["DNT"]));

        var set = Ui.Get<Settings>(f, "_set");
        // Setting changes on the live object take effect for tabs opened afterward. Strong
        // protection adds a second script containing availWidth, and with fingerprint protection
        // off no script is added.
        set.StrongFingerprintProtection = true;
        Ui.Call<object>(f, "NewTab", "about:blank");
        Assert.Contains("availWidth", Ui.Core(f).DocumentCreatedScripts[1]);
        set.FingerprintProtection = false;
        Ui.Call<object>(f, "NewTab", "about:blank");
        Assert.Empty(Ui.Core(f).DocumentCreatedScripts);
    });
}
