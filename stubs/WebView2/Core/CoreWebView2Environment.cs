// Stand-in for Microsoft's WebView2 (package Microsoft.Web.WebView2), which can't run here: it needs
// Windows' Edge WebView2 runtime. The environment, its profiles, their cookies and extensions.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Microsoft.Web.WebView2.Core;

/// <summary>One profile per name and private flag.</summary>
public class CoreWebView2Environment
{
    readonly Dictionary<(string, bool), CoreWebView2Profile> _profiles = new();

    CoreWebView2Environment() { }

    public string BrowserVersionString => "0.1.0 stand-in";

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
        CoreWebView2EnvironmentOptions options = null) =>
        Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new() { StatusCode = StatusCode };

    internal CoreWebView2Profile Profile(CoreWebView2ControllerOptions o)
    {
        var key = (o?.ProfileName ?? "", o?.IsInPrivateModeEnabled ?? false);
        if (!_profiles.TryGetValue(key, out var p)) _profiles[key] = p = new CoreWebView2Profile();
        return p;
    }
}

/// <summary>Its own HttpClient (redirects and cookies left to the caller) and the cookies that client received.</summary>
public class CoreWebView2Profile
{
    internal readonly List<CoreWebView2Cookie> Cookies = new();
    internal readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    readonly List<CoreWebView2BrowserExtension> _extensions = new();

    internal CoreWebView2Profile() { }

    public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel { get; set; } = CoreWebView2TrackingPreventionLevel.Balanced;
    public string DefaultDownloadFolderPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public async Task ClearBrowsingDataAsync() => Cookies.Clear();

    /// <summary>Only cookies are kept here, so only the kinds that include them clear anything.</summary>
    public async Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
    {
        if ((dataKinds & (CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllSite | CoreWebView2BrowsingDataKinds.AllProfile)) != 0)
            Cookies.Clear();
    }

    /// <summary>Reads "name" from the folder's manifest.json (throws when the file or the name is missing); the Id is Chromium's for an unpacked folder.</summary>
    public async Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
    {
        var name = JsonNode.Parse(File.ReadAllText(Path.Combine(extensionFolderPath, "manifest.json")))?["name"]?.GetValue<string>()
            ?? throw new InvalidDataException("manifest.json has no name");
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(extensionFolderPath)));
        var id = string.Concat(hash.Take(16).Select(b => $"{(char)('a' + (b >> 4))}{(char)('a' + (b & 15))}"));
        _extensions.RemoveAll(x => x.Id == id);
        var ext = new CoreWebView2BrowserExtension(id, name, _extensions);
        _extensions.Add(ext);
        return ext;
    }

    public async Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync() => _extensions.ToList();

    internal IEnumerable<CoreWebView2Cookie> CookiesFor(Uri u) => Cookies.Where(c =>
        (u.Host.Equals(c.Domain, StringComparison.OrdinalIgnoreCase) || u.Host.EndsWith("." + c.Domain, StringComparison.OrdinalIgnoreCase))
        && u.AbsolutePath.StartsWith(c.Path));

    /// <summary>One Set-Cookie header: name=value with its Domain (else the host) and Path (else "/"); replaces the same cookie.</summary>
    internal void SetCookie(Uri u, string header)
    {
        var parts = header.Split(';').Select(p => p.Split(new[] { '=' }, 2).Select(x => x.Trim()).ToArray()).ToList();
        if (parts[0].Length < 2 || parts[0][0].Length == 0) return;
        string Attr(string n) => parts.Skip(1).FirstOrDefault(a => a.Length == 2 && a[0].Equals(n, StringComparison.OrdinalIgnoreCase))?[1];
        var c = new CoreWebView2Cookie(parts[0][0], parts[0][1], (Attr("Domain") ?? u.Host).TrimStart('.'), Attr("Path") ?? "/");
        DeleteCookie(c);
        Cookies.Add(c);
    }

    internal void DeleteCookie(CoreWebView2Cookie c) => Cookies.RemoveAll(x => x.Name == c.Name && x.Domain == c.Domain && x.Path == c.Path);
}

public class CoreWebView2Cookie
{
    internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
    public string Name { get; }
    public string Value { get; }
    public string Domain { get; }
    public string Path { get; }
}

/// <summary>Over the cookies the profile's HttpClient received.</summary>
public class CoreWebView2CookieManager
{
    readonly CoreWebView2Profile _profile;
    internal CoreWebView2CookieManager(CoreWebView2Profile profile) => _profile = profile;

    /// <summary>A null or empty uri gives every cookie of the profile.</summary>
    public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
        (string.IsNullOrEmpty(uri) ? _profile.Cookies : _profile.CookiesFor(new Uri(uri))).ToList();

    public void DeleteCookie(CoreWebView2Cookie cookie) => _profile.DeleteCookie(cookie);
}

public class CoreWebView2BrowserExtension
{
    readonly List<CoreWebView2BrowserExtension> _owner;
    internal CoreWebView2BrowserExtension(string id, string name, List<CoreWebView2BrowserExtension> owner) { Id = id; Name = name; _owner = owner; }
    public string Id { get; }
    public string Name { get; }
    public bool IsEnabled { get; private set; } = true;
    public async Task EnableAsync(bool isEnabled) => IsEnabled = isEnabled;
    public async Task RemoveAsync() => _owner.Remove(this);
}
