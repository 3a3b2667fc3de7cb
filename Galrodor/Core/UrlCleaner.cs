namespace Galrodor.Core;

/// <summary>Removes click-tracking query parameters from addresses.</summary>
public static class UrlCleaner
{
    static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "fbclid", "gclid", "dclid", "gbraid", "wbraid", "msclkid", "mc_eid", "mc_cid", "igshid", "yclid",
        "_hsenc", "_hsmi", "mkt_tok", "twclid", "ttclid", "li_fat_id", "oly_anon_id", "oly_enc_id",
        "vero_id", "_openstat",
    };

    static bool Tracking(string pair)
    {
        var name = Uri.UnescapeDataString(pair.Split('=')[0]);
        return name.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) || Known.Contains(name);
    }

    /// <summary>The address without tracking parameters, the others and the fragment kept in order;
    /// null when there were none.</summary>
    public static string? Strip(string url)
    {
        int q = url?.IndexOf('?') ?? -1, h = url?.IndexOf('#') ?? -1;
        if (q < 0 || (h >= 0 && h < q)) return null;
        if (h < 0) h = url.Length;
        var pairs = url.Substring(q + 1, h - q - 1).Split('&');
        var keep = pairs.Where(p => !Tracking(p)).ToList();
        if (keep.Count == pairs.Length) return null;
        return url.Substring(0, q) + (keep.Count > 0 ? "?" + string.Join("&", keep) : "") + url.Substring(h);
    }
}
