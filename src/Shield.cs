using System.IO;
using Galrodor.Filter;

namespace ZenviFen;

// Galrodor Shield — the in-house tracking / ad blocker. An Adblock-list matcher; lists are plain
// text: the bundled `lists/` folder next to the exe (curate it), refreshed best-effort from
// easylist.to into %LocalAppData%\ZenviFen\lists.
internal static class Shield {
    public static FilterEngine Engine = new();
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviFen");
    static readonly (string File, string Url)[] Lists = {
        ("easylist.txt", "https://easylist.to/easylist/easylist.txt"),
        ("easyprivacy.txt", "https://easylist.to/easylist/easyprivacy.txt"),
    };

    /// <summary>
    /// Builds a fresh engine and swaps it in at the end, so the live Engine is never seen
    /// half-loaded.
    /// </summary>
    public static void Load() {
        var e = new FilterEngine();
        string cache = Path.Combine(DataDir, "lists");
        foreach (var (file, _) in Lists) {
            string p = Path.Combine(cache, file);
            // A downloaded copy wins; without one, the copy shipped in the lists folder beside the
            // executable is used.
            if (!File.Exists(p)) p = Path.Combine(AppContext.BaseDirectory, "lists", file); // bundled seed
            e.LoadFile(p);
        }
        // Catch analytics that EasyPrivacy skips or that appear between updates. Built into the
        // browser — list refreshes overwrite the downloaded lists, never these.
        e.Load(new[] {
            "||browser-intake-datadoghq.com^$third-party",
            "||clarity.ms^$third-party",
            "||sentry.io/api/*/envelope/$third-party",
        });
        // Single reference assignment; readers holding the old engine keep using it until they
        // next read Engine.
        Engine = e;
    }
    public static DateTime? LastUpdated {
        get { var s = Path.Combine(DataDir, "lists", ".updated"); return File.Exists(s) ? File.GetLastWriteTimeUtc(s) : null; }
    }
    public static async Task<bool> UpdateAsync(bool force = false) {
        try {
            string cache = Path.Combine(DataDir, "lists"); Directory.CreateDirectory(cache);
            string stamp = Path.Combine(cache, ".updated");
            // Skips the network when the stamp is under 4 days old, unless forced; a missing stamp
            // always refreshes.
            if (File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromDays(4) && !force) return false;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            foreach (var (file, url) in Lists) {
                string text = await http.GetStringAsync(url);
                // Only text over 100000 characters containing "[Adblock" replaces the cached file;
                // a short or non-list reply leaves the previous copy in place.
                if (text.Length > 100000 && text.Contains("[Adblock")) await File.WriteAllTextAsync(Path.Combine(cache, file), text);
            }
            // The stamp is written even when a download was rejected by the check above, so the
            // next attempt waits another 4 days.
            File.WriteAllText(stamp, DateTime.UtcNow.ToString("o"));
            // Rebuilds off the calling thread; any failure here or in a download ends in false,
            // not an exception.
            await Task.Run(Load);
            return true;
        } catch { return false; }
    }
}
