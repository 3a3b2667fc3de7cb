namespace Galrodor.Core;

/// <summary>HTTPS-Only mode: upgrades http addresses except hosts allowed over http this run.</summary>
public sealed class HttpsOnly
{
    readonly HashSet<string> _allowed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The https form of an http address (port, path, query and fragment kept); null when
    /// nothing is to be done.</summary>
    public string? Upgrade(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "http" || _allowed.Contains(u.Host))
            return null;
        return new UriBuilder(u) { Scheme = "https", Port = u.IsDefaultPort ? -1 : u.Port }.Uri.AbsoluteUri;
    }

    /// <summary>Lets the address's host load over http until the browser exits.</summary>
    public void AllowHttp(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var u)) _allowed.Add(u.Host);
    }
}
