using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Galrodor.Core;

public enum Startup { Session, Home, NewTab }

/// <summary>settings.json: every switch defaults to the private choice.</summary>
public sealed class Settings
{
    public const string DefaultUpdateUrl = "https://updates.vendor.example/browser/manifest.json";

    /// <summary>The search address prefix of each engine, by name; the escaped query is appended to it.</summary>
    public static readonly Dictionary<string, string> Engines = new()
    {
        ["DuckDuckGo"] = "https://duckduckgo.com/?q=",
        ["Startpage"] = "https://www.startpage.com/do/search?query=",
        ["Brave"] = "https://search.brave.com/search?q=",
        ["Google"] = "https://www.google.com/search?q=",
        ["Bing"] = "https://www.bing.com/search?q=",
    };

    public string SearchEngine { get; set; } = "DuckDuckGo";
    public Startup Startup { get; set; } = Startup.Session;
    public string Homepage { get; set; } = "";
    public string DownloadsFolder { get; set; } = "";
    public string ExtensionsFolder { get; set; } = "";
    public bool BlockingEnabled { get; set; } = true;
    public bool BlockThirdPartyCookies { get; set; } = true;
    public bool FingerprintProtection { get; set; } = true;
    public bool StrongFingerprintProtection { get; set; }
    public bool WebRtcProtection { get; set; } = true;
    public bool RecordHistory { get; set; } = true;
    public bool AddressSuggestions { get; set; } = true;
    public bool HttpsOnly { get; set; } = true;
    public bool StripTrackingParams { get; set; } = true;
    public bool CosmeticFiltering { get; set; } = true;
    public bool BlockNotificationPrompts { get; set; } = true;
    public bool ClearCookiesOnExit { get; set; }
    public List<string> KeepCookiesFor { get; set; } = new();
    public string DnsOverHttps { get; set; } = "off";
    public string DnsOverHttpsCustom { get; set; } = "";
    public bool DnsOverHttpsStrict { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public string UpdateManifestUrl { get; set; } = DefaultUpdateUrl;
    /// <summary>Anonymous reports are opt-in and off.</summary>
    public bool SendUsageReports { get; set; }

    /// <summary>The chosen engine, DuckDuckGo when the stored name is unknown.</summary>
    [JsonIgnore]
    public string EngineName => Engines.ContainsKey(SearchEngine ?? "") ? SearchEngine : "DuckDuckGo";

    static readonly Regex HostLike = new(@"^(localhost|[^\s/:?#@]+\.[^\s/:?#@]+)(:\d+)?([/?#]\S*)?$", RegexOptions.IgnoreCase);
    static readonly Regex HasScheme = new(@"^[a-z][a-z0-9+.-]*:\S*$", RegexOptions.IgnoreCase);

    /// <summary>The trimmed text as an address, or null when it is a search.</summary>
    internal static string? AsAddress(string t) =>
        HostLike.IsMatch(t) ? "https://" + t : HasScheme.IsMatch(t) ? t : null;

    /// <summary>Turns typed text into an address: text with a scheme is kept, a host gets https://
    /// in front, and anything else becomes a search.</summary>
    public string Fix(string text)
    {
        var t = (text ?? "").Trim();
        return t.Length == 0 ? "" : AsAddress(t) ?? Engines[EngineName] + Uri.EscapeDataString(t);
    }

    /// <summary>An empty address, or an earlier default on updates.vendor.example, becomes the current
    /// default; true when it changed.</summary>
    public bool MigrateUpdateUrl()
    {
        var u = UpdateManifestUrl?.Trim() ?? "";
        bool old = u.Length == 0 || Uri.TryCreate(u, UriKind.Absolute, out var x)
            && x.Host.Equals("updates.vendor.example", StringComparison.OrdinalIgnoreCase);
        if (!old || UpdateManifestUrl == DefaultUpdateUrl) return false;
        UpdateManifestUrl = DefaultUpdateUrl;
        return true;
    }
}
