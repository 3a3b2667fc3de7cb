namespace Galrodor.Core;

/// <summary>session.json: the open tabs and the selected one (-1: none).</summary>
public sealed class SessionState
{
    public List<string> Tabs { get; set; } = new();
    public int Active { get; set; } = -1;
    public bool Clean { get; set; }
}

public static class SessionStore
{
    /// <summary>Only absolute http(s) addresses are restored.</summary>
    public static bool Restorable(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https");

    /// <summary>The restorable tabs; Active re-indexed into them, -1 when the active tab is dropped.</summary>
    public static SessionState Snapshot(IEnumerable<string> urls, int active, bool clean)
    {
        var s = new SessionState { Clean = clean };
        int i = 0;
        foreach (var u in urls)
        {
            if (Restorable(u))
            {
                if (i == active) s.Active = s.Tabs.Count;
                s.Tabs.Add(u);
            }
            i++;
        }
        return s;
    }
}

/// <summary>Addresses of closed tabs, newest on top.</summary>
public sealed class ClosedTabs
{
    readonly Stack<string> _urls = new();

    public int Count => _urls.Count;

    public void Push(string url)
    {
        if (url != null) _urls.Push(url);
    }

    public string? Pop() => _urls.Count > 0 ? _urls.Pop() : null;
}
