namespace Galrodor.Core;

/// <summary>State shared by the open private windows; nothing of it reaches the disk.</summary>
public sealed class PrivateSession
{
    public static PrivateSession Current { get; } = new();

    PrivateSession() { }

    public int Windows { get; private set; }

    /// <summary>Memory-only; replaced by an empty one when the last private window closes.</summary>
    public HistoryStore History { get; private set; } = new(null);

    public void WindowOpened() => Windows++;

    public void WindowClosed()
    {
        if (--Windows == 0) History = new HistoryStore(null);
    }
}

/// <summary>What a private window does differently from a normal one.</summary>
public static class PrivatePolicy
{
    /// <summary>Private history is recorded too, into the memory-only store.</summary>
    public static bool RecordHistory(bool isPrivate, Settings s) => s.RecordHistory;

    /// <summary>The pill and the shield menu read the same switch in both kinds of window.</summary>
    public static bool ShieldOn(bool isPrivate, Settings s) => s.BlockingEnabled;

    public static bool SaveSession(bool isPrivate) => !isPrivate;

    public static bool LoadExtensions(bool isPrivate) => !isPrivate;

    public static bool CheckUpdatesOrReport(bool isPrivate) => !isPrivate;
}
