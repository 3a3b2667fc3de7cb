namespace Galrodor.Core;

public static class ClearOnExit
{
    /// <summary>False when the cookie's domain (leading dot dropped) is a kept site or under one.</summary>
    public static bool ShouldDelete(string cookieDomain, IEnumerable<string> keep)
    {
        var d = (cookieDomain ?? "").TrimStart('.').ToLowerInvariant();
        return !keep.Any(k => d == k || d.EndsWith("." + k));
    }
}
