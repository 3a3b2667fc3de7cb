using System.Text.Json.Nodes;

namespace Galrodor.Core;

/// <summary>DNS-over-HTTPS resolvers offered in Settings.</summary>
public static class Doh
{
    /// <summary>The DoH template of each choice: "" for off, and for custom, whose address is stored apart.</summary>
    public static readonly Dictionary<string, string> Providers = new()
    {
        ["off"] = "",
        ["cloudflare"] = "https://cloudflare-dns.com/dns-query",
        ["quad9"] = "https://dns.quad9.net/dns-query",
        ["mullvad"] = "https://dns.mullvad.net/dns-query",
        ["nextdns"] = "https://dns.nextdns.io",
        ["custom"] = "",
    };

    /// <summary>The text when it is an absolute https address, else null.</summary>
    public static string? ValidCustom(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var u) && u.Scheme == "https" ? text : null;
}

/// <summary>How the settings reach the Chromium engine under WebView2.</summary>
public static class BrowserArgs
{
    /// <summary>Chromium command-line switches for the settings that have one.</summary>
    public static string Build(Settings s)
    {
        var a = new List<string>();
        if (s.WebRtcProtection) a.Add("--force-webrtc-ip-handling-policy=disable_non_proxied_udp");
        if (s.BlockThirdPartyCookies) a.Add("--test-third-party-cookie-phaseout");
        return string.Join(" ", a);
    }

    /// <summary>Writes the DNS-over-HTTPS choice into &lt;dir&gt;/Local State as dns_over_https.mode
    /// (off, automatic, or secure when strict) and dns_over_https.templates, keeping the other keys.</summary>
    public static void PrepareProfile(string dir, Settings s)
    {
        var path = Path.Combine(dir, "Local State");
        JsonObject root;
        try { root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new(); }
        catch { root = new(); }
        var template = s.DnsOverHttps == "custom" ? Doh.ValidCustom(s.DnsOverHttpsCustom) ?? ""
            : Doh.Providers.GetValueOrDefault(s.DnsOverHttps ?? "", "");
        if (root["dns_over_https"] is not JsonObject doh) root["dns_over_https"] = doh = new JsonObject();
        doh["mode"] = template.Length == 0 ? "off" : s.DnsOverHttpsStrict ? "secure" : "automatic";
        doh["templates"] = template;
        Json.Save(path, root);
    }
}
