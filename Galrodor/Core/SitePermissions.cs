namespace Galrodor.Core;

public enum PermState { Ask, Allow, Deny }

/// <summary>Remembered permission answers per site (host). A null path keeps them in memory only.</summary>
public sealed class SitePermissions
{
    /// <summary>The permission kinds the browser asks about, in menu order.</summary>
    public static readonly string[] Kinds =
    {
        "camera", "microphone", "geolocation", "notifications", "clipboard",
        "midi", "sensors", "windowManagement", "localFonts", "autoplay",
    };

    readonly string? _path;

    public SitePermissions(string? path)
    {
        _path = path;
        All = path == null ? new() : Json.Load<Dictionary<string, Dictionary<string, PermState>>>(path);
    }

    /// <summary>The stored choices, by site and then by permission kind; Ask is never stored.</summary>
    public Dictionary<string, Dictionary<string, PermState>> All { get; }

    /// <summary>Kinds answered Deny when the site has no stored choice.</summary>
    public HashSet<string> DefaultBlock { get; } = new();

    public static string Site(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : "";

    public PermState Get(string url, string kind) =>
        All.TryGetValue(Site(url), out var k) && k.TryGetValue(kind, out var s) ? s
        : DefaultBlock.Contains(kind) ? PermState.Deny : PermState.Ask;

    /// <summary>Stores the choice; Ask forgets it.</summary>
    public void Set(string url, string kind, PermState state)
    {
        var site = Site(url);
        if (!All.TryGetValue(site, out var k)) All[site] = k = new();
        if (state == PermState.Ask) k.Remove(kind);
        else k[kind] = state;
        if (k.Count == 0) All.Remove(site);
        Save();
    }

    public void Forget(string site)
    {
        if (site != null && All.Remove(site)) Save();
    }

    void Save()
    {
        if (_path != null) Json.Save(_path, All);
    }
}
