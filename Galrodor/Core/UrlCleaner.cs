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
        int question = url?.IndexOf('?') ?? -1, hash = url?.IndexOf('#') ?? -1;
        // A ? after the # belongs to the fragment, for example #/search?q=x, which the page reads itself.
        if (question < 0 || (hash >= 0 && hash < question)) return null;
        if (hash < 0) hash = url.Length;
        var pairs = url.Substring(question + 1, hash - question - 1).Split('&');
        // The kept pairs go back as written, so only the trackers change.
        var keep = pairs.Where(p => !Tracking(p)).ToList();
        if (keep.Count == pairs.Length) return null;
        return url.Substring(0, question) + (keep.Count > 0 ? "?" + string.Join("&", keep) : "") + url.Substring(hash);
    }
}
