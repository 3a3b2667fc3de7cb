namespace Galrodor.Filter;

public enum ResType { Document, Script, Image, Stylesheet, Xhr, Media, Font, WebSocket, Ping, Other }

/// <summary>Rule is the rule that decided (an exception when one matched); null when none matched.</summary>
public readonly record struct FilterResult(bool Blocked, Rule? Rule);

/// <summary>
/// Adblock Plus list matcher. Network rules are indexed by one 4-character piece of their literal text,
/// so a request only runs the rules whose piece occurs in its URL (plus the few rules too short to index).
/// </summary>
public sealed class FilterEngine
{
    readonly Dictionary<long, List<Rule>> _index = new();
    readonly List<Rule> _short = new();
    readonly List<Rule> _cosmetic = new(), _hideAny = new(), _hideExc = new();
    readonly Dictionary<string, List<Rule>> _hideBy = new();

    /// <summary>Network rules loaded, exceptions included.</summary>
    public int RuleCount { get; private set; }
    /// <summary>Element-hiding rules loaded, exceptions included.</summary>
    public IReadOnlyList<Rule> Cosmetic => _cosmetic;

    /// <summary>A missing file loads nothing.</summary>
    public void LoadFile(string path) { if (File.Exists(path)) Load(File.ReadLines(path)); }

    public void Load(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var r = Rule.Parse(line);
            if (r == null) continue;
            if (r.Selector != null) AddHiding(r);
            else { AddNetwork(r); RuleCount++; }
        }
    }

    void AddNetwork(Rule r)
    {
        // The piece with the emptiest bucket, from the literal runs between * and ^.
        List<Rule>? best = null; long key = 0;
        foreach (var run in r.Pattern.ToLowerInvariant().Split('*', '^'))
            for (int i = 0; i + 4 <= run.Length; i++)
            {
                long k = Key(run, i);
                var l = _index.TryGetValue(k, out var x) ? x : null;
                if (best == null || (l?.Count ?? 0) < best.Count) { best = l ?? new(); key = k; }
            }
        if (best == null) _short.Add(r);
        else { best.Add(r); _index[key] = best; }
    }

    void AddHiding(Rule r)
    {
        _cosmetic.Add(r);
        var included = r.Domains?.Where(d => !d.Not).ToList();
        if (r.Exception) _hideExc.Add(r);
        else if (included == null || included.Count == 0) _hideAny.Add(r);
        else
            foreach (var (domain, _) in included)
            {
                if (!_hideBy.TryGetValue(domain, out var list)) _hideBy[domain] = list = new();
                list.Add(r);
            }
    }

    static long Key(string s, int i) => (long)s[i] << 48 | (long)s[i + 1] << 32 | (long)s[i + 2] << 16 | s[i + 3];

    /// <summary>
    /// A request is third-party when its registrable domain differs from the page's; with no page it is
    /// first-party. A matching exception wins over any blocking rule.
    /// </summary>
    public FilterResult Check(string url, string? pageUrl, ResType type)
    {
        var lower = url.ToLowerInvariant();
        var (hostStart, hostEnd) = HostSpan(lower);
        string host = lower[hostStart..hostEnd];
        string? page = null;
        if (pageUrl != null)
        {
            var pageLower = pageUrl.ToLowerInvariant();
            var (pageStart, pageEnd) = HostSpan(pageLower);
            page = pageLower[pageStart..pageEnd];
        }
        bool third = page != null && Site(host) != Site(page);
        Rule? block = null;
        // A piece found twice in the url, for example "http" in a redirect, runs its rules once.
        var seen = new HashSet<long>();
        IEnumerable<Rule> Candidates()
        {
            foreach (var r in _short) yield return r;
            for (int i = 0; i + 4 <= lower.Length; i++)
                if (seen.Add(Key(lower, i)) && _index.TryGetValue(Key(lower, i), out var l))
                    foreach (var r in l) yield return r;
        }
        foreach (var r in Candidates())
        {
            if (!r.Matches(url, lower, hostStart, hostEnd, third, page, type)) continue;
            // An exception decides at once; a blocking rule stands only if no exception follows.
            if (r.Exception) return new(false, r);
            block ??= r;
        }
        return new(block != null, block);
    }

    static (int, int) HostSpan(string u)
    {
        int s = u.IndexOf("://"), e;
        s = s < 0 ? 0 : s + 3;
        for (e = s; e < u.Length && u[e] is not ('/' or '?' or '#'); e++) if (u[e] == '@') s = e + 1;
        int c = u.IndexOf(':', s, e - s);
        return (s, c < 0 ? e : c);
    }

    static readonly HashSet<string> TwoPart = new()
    {
        "co.uk", "org.uk", "ac.uk", "gov.uk", "com.au", "net.au", "org.au", "co.jp", "co.nz", "co.za",
        "com.br", "co.in", "com.cn", "com.mx", "com.tr",
    };

    /// <summary>The registrable part: the last two labels, three under a common two-part suffix; an IP as is.</summary>
    static string Site(string host)
    {
        if (host.Length == 0 || char.IsDigit(host[^1])) return host;
        var p = host.Split('.');
        int n = p.Length > 2 && TwoPart.Contains(p[^2] + "." + p[^1]) ? 3 : 2;
        return string.Join(".", p.Skip(Math.Max(0, p.Length - n)));
    }

    /// <summary>
    /// CSS hiding every generic selector and every selector for the host or a parent domain, less the
    /// selectors excepted there by #@#; "" when none.
    /// </summary>
    public string HideCss(string host)
    {
        host = host.ToLowerInvariant();
        var rules = new List<Rule>(_hideAny);
        for (var h = host; h.Length > 0; h = h.IndexOf('.') is var i and >= 0 ? h[(i + 1)..] : "")
            if (_hideBy.TryGetValue(h, out var l)) rules.AddRange(l);
        var off = new HashSet<string>(_hideExc.Where(r => r.DomainOk(host)).Select(r => r.Selector!));
        var sels = rules.Where(r => r.DomainOk(host) && !off.Contains(r.Selector!)).Select(r => r.Selector).Distinct();
        // One rule per selector: an invalid selector voids only its own rule.
        return string.Concat(sels.Select(s => s + " { display: none !important; }\n"));
    }
}
