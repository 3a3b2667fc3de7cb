namespace Galrodor.Core;

public enum SuggestKind { Direct, Search, Bookmark, History }

/// <summary>One row under the address bar: Text is what it shows, Url where it goes.</summary>
public sealed class Suggestion
{
    public string Text { get; set; } = "";
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public SuggestKind Kind { get; set; }
}

public static class Omnibox
{
    const int Max = 8;

    /// <summary>Row 0 is the typed text itself, then matching bookmarks, then matching history
    /// (distinct addresses, most visited first); at most 8 rows.</summary>
    public static List<Suggestion> Suggest(string text, Settings s, IEnumerable<HistoryEntry> history,
                                           IEnumerable<BookmarkNode> bookmarks)
    {
        var t = text.Trim();
        var rows = new List<Suggestion>
        {
            new() { Text = text, Url = s.Fix(text), Kind = Settings.AsAddress(t) != null ? SuggestKind.Direct : SuggestKind.Search },
        };
        bool Hit(string url, string title) =>
            url.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 || (title ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
        void Add(string url, string title, SuggestKind kind)
        {
            if (rows.Count < Max && Hit(url, title) && !rows.Any(r => r.Url == url))
                rows.Add(new Suggestion { Text = url, Url = url, Title = title ?? "", Kind = kind });
        }
        foreach (var b in bookmarks) Add(b.Url, b.Title, SuggestKind.Bookmark);
        var visited = history.GroupBy(e => e.Url)
            .Select(g => (Url: g.Key, Count: g.Count(), Last: g.Last()))
            .OrderByDescending(x => x.Count).ThenByDescending(x => x.Last.Time);
        foreach (var h in visited) Add(h.Url, h.Last.Title, SuggestKind.History);
        return rows;
    }

    /// <summary>The rest of the first bookmark or history address (scheme and "www." left off) that
    /// starts with text; "" when none.</summary>
    public static string InlineCompletion(string text, IEnumerable<Suggestion> items)
    {
        if (string.IsNullOrEmpty(text)) return "";
        foreach (var it in items.Where(i => i.Kind is SuggestKind.Bookmark or SuggestKind.History))
        {
            var a = it.Url;
            var scheme = a.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) a = a.Substring(scheme + 3);
            if (a.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) a = a.Substring(4);
            if (a.Length > text.Length && a.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                return a.Substring(text.Length);
        }
        return "";
    }
}
