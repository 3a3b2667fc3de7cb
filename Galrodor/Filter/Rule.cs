using System.Text.RegularExpressions;

namespace Galrodor.Filter;

/// <summary>One Adblock Plus filter line: a network rule, or an element-hiding rule when Selector is set.</summary>
public sealed class Rule
{
    /// <summary>The line as written.</summary>
    public string Raw { get; }
    internal bool Exception, HostAnchor, Start, End, MatchCase;
    internal bool? Third;
    internal int Types;
    internal string Pattern = "";
    internal string? Selector;
    internal (string Domain, bool Not)[]? Domains;

    Rule(string raw) => Raw = raw;

    const int All = (1 << 10) - 1;
    static readonly Dictionary<string, ResType> TypeNames = new()
    {
        ["script"] = ResType.Script, ["image"] = ResType.Image, ["stylesheet"] = ResType.Stylesheet,
        ["xmlhttprequest"] = ResType.Xhr, ["media"] = ResType.Media, ["font"] = ResType.Font,
        ["websocket"] = ResType.WebSocket, ["ping"] = ResType.Ping, ["document"] = ResType.Document, ["other"] = ResType.Other,
    };
    static readonly Regex Hiding = new(@"^([\w.,~*-]*)#(@?)([?$%]?)#(.+)$");

    /// <summary>
    /// Null for comments, the header, and anything not fully understood (regex rules, unknown options,
    /// extended CSS, scriptlets), so no rule is half-applied.
    /// </summary>
    internal static Rule? Parse(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line[0] is '!' or '[') return null;
        var r = new Rule(line);
        var h = Hiding.Match(line);
        if (h.Success)
        {
            // Only plain ## and #@# rules are kept: #?#, #$#, #%#, +js() and ##^ need more than CSS.
            if (h.Groups[3].Length > 0 || h.Groups[4].Value.StartsWith("+js(") || h.Groups[4].Value[0] == '^') return null;
            r.Exception = h.Groups[2].Length > 0;
            r.Selector = h.Groups[4].Value;
            r.Domains = ParseDomains(h.Groups[1].Value, ',');
            return r;
        }
        if (line.StartsWith("@@")) { r.Exception = true; line = line[2..]; }
        // Blocking rules default to every type but the top-level document.
        int pos = 0, neg = 0, dollar = line.LastIndexOf('$');
        // Options follow the last $, since an earlier one can be part of the address, for example a query.
        if (dollar >= 0)
        {
            foreach (var option in line[(dollar + 1)..].ToLowerInvariant().Split(','))
            {
                bool not = option.StartsWith("~");
                var name = not ? option[1..] : option;
                if (name == "third-party") r.Third = !not;
                else if (option == "match-case") r.MatchCase = true;
                else if (option.StartsWith("domain=")) r.Domains = ParseDomains(option[7..], '|');
                else if (TypeNames.TryGetValue(name, out var t))
                {
                    if (not) neg |= 1 << (int)t;
                    else pos |= 1 << (int)t;
                }
                else return null;
            }
            line = line[..dollar];
        }
        r.Types = (pos != 0 ? pos : All & ~(1 << (int)ResType.Document)) & ~neg;
        if (line.Length > 1 && line[0] == '/' && line[^1] == '/') return null;
        // || anchors at any label of the host, for example ||ads.example also matches cdn.ads.example.
        if (line.StartsWith("||")) { r.HostAnchor = true; line = line[2..]; }
        else if (line.StartsWith("|")) { r.Start = true; line = line[1..]; }
        if (line.EndsWith("|")) { r.End = true; line = line[..^1]; }
        r.Pattern = r.MatchCase ? line : line.ToLowerInvariant();
        return r;
    }

    static (string, bool)[]? ParseDomains(string s, char sep) => s.Length == 0 ? null
        : s.ToLowerInvariant().Split(sep).Select(x => x.StartsWith("~") ? (x[1..], true) : (x, false)).ToArray();

    /// <summary>The most specific listed domain decides; with none listed for the host, only exclusion-only lists apply.</summary>
    internal bool DomainOk(string? host)
    {
        if (Domains == null) return true;
        string? best = null; bool ok = false;
        foreach (var (d, not) in Domains)
            if (host != null && (host == d || host.EndsWith("." + d)) && (best == null || d.Length > best.Length)) { best = d; ok = !not; }
        return best != null ? ok : Domains.All(x => x.Not);
    }

    /// <summary>`lower` is the lowercased url; [hostStart, hostEnd) is the host's span in it.</summary>
    internal bool Matches(string url, string lower, int hostStart, int hostEnd, bool third, string? page, ResType t)
    {
        if ((Types & 1 << (int)t) == 0 || Third != null && Third != third || !DomainOk(page)) return false;
        var u = MatchCase ? url : lower;
        if (HostAnchor)
        {
            for (int i = hostStart; i < hostEnd; i++) if ((i == hostStart || u[i - 1] == '.') && Glob(u, 0, i)) return true;
            return false;
        }
        if (Start) return Glob(u, 0, 0);
        for (int i = 0; i <= u.Length; i++) if (Glob(u, 0, i)) return true;
        return false;
    }

    bool Glob(string u, int i, int j)
    {
        for (; i < Pattern.Length; i++)
        {
            char c = Pattern[i];
            if (c == '*')
            {
                for (int k = j; k <= u.Length; k++) if (Glob(u, i + 1, k)) return true;
                return false;
            }
            if (j == u.Length) { if (c == '^') continue; return false; }   // ^ also matches the end of the address
            if (c == '^' ? char.IsLetterOrDigit(u[j]) || u[j] is '_' or '-' or '.' or '%' : u[j] != c) return false;
            j++;
        }
        return !End || j == u.Length;
    }
}
