namespace Galrodor.Core;

/// <summary>One visit; Time is UTC so it round-trips through the history page exactly.</summary>
public sealed class HistoryEntry
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime Time { get; set; }
}

/// <summary>Visited http(s) pages, oldest first. A null path keeps them in memory only.</summary>
public sealed class HistoryStore
{
    readonly string? _path;
    readonly List<HistoryEntry> _items;

    public HistoryStore(string? path)
    {
        _path = path;
        _items = path == null ? new() : Json.Load<List<HistoryEntry>>(path);
    }

    public IReadOnlyList<HistoryEntry> All => _items;

    public void Add(string url, string title)
    {
        if (!(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
              || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return;
        // Each visit gets its own time (a tick later than the last at least), so Delete hits one visit.
        var now = DateTime.UtcNow;
        if (_items.Count > 0 && now <= _items[^1].Time) now = _items[^1].Time.AddTicks(1);
        _items.Add(new HistoryEntry { Url = url, Title = title ?? "", Time = now });
    }

    /// <summary>Retitles the newest visit of the url.</summary>
    public void UpdateTitle(string url, string title)
    {
        var i = _items.FindLastIndex(e => e.Url == url);
        if (i >= 0) _items[i].Title = title ?? "";
    }

    /// <summary>Newest first; url or title contains q (any case); everything for an empty q.</summary>
    public List<HistoryEntry> Search(string q) => _items.AsEnumerable().Reverse()
        .Where(e => string.IsNullOrEmpty(q) || e.Url.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (e.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
        .ToList();

    /// <summary>Removes the one visit of url at timeUtc.</summary>
    public void Delete(string url, DateTime timeUtc)
    {
        var i = _items.FindLastIndex(e => e.Url == url && e.Time == timeUtc);
        if (i >= 0) _items.RemoveAt(i);
    }

    public void DeleteSince(DateTime utc) => _items.RemoveAll(e => e.Time >= utc);

    public void Clear() => _items.Clear();

    public void Save()
    {
        if (_path != null) Json.Save(_path, _items);
    }
}
