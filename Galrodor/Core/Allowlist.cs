using System.Text.RegularExpressions;

namespace Galrodor.Core;

/// <summary>Sites the shield is switched off for (shield-off.json), saved on each change.</summary>
public sealed class Allowlist
{
    readonly string _path;
    readonly SortedSet<string> _hosts;

    public Allowlist(string path)
    {
        _path = path;
        _hosts = new SortedSet<string>(Json.Load<List<string>>(path), StringComparer.Ordinal);
    }

    static readonly Regex BareHost = new(@"^[a-z0-9.-]+(:\d+)?(/\S*)?$", RegexOptions.IgnoreCase);

    /// <summary>The lower-case host of an http(s) address or a bare host, without "www."; "" for
    /// anything else.</summary>
    public static string Key(string text)
    {
        var t = (text ?? "").Trim();
        if (!(Uri.TryCreate(t, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https"))
            && !(BareHost.IsMatch(t) && Uri.TryCreate("http://" + t, UriKind.Absolute, out u)))
            return "";
        var h = u.Host.ToLowerInvariant();
        return h.StartsWith("www.") ? h.Substring(4) : h;
    }

    public bool IsAllowed(string url) => _hosts.Contains(Key(url));

    public void Set(string url, bool allowed)
    {
        var k = Key(url);
        if (k.Length > 0 && (allowed ? _hosts.Add(k) : _hosts.Remove(k))) Json.Save(_path, _hosts.ToList());
    }

    public List<string> Hosts => _hosts.ToList();
}
