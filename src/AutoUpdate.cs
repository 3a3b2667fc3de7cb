namespace ZenviFen;

using System.Diagnostics;
using System.Net.Http;
using Galrodor.Core;
using Galrodor.Update;

/// <summary>
/// Update checks, installs and usage telemetry, shared by the GUI and the
/// console. Check state lives in update.json, telemetry in telemetry.json,
/// both in the data folder.
/// </summary>
static class AutoUpdate
{
    public static readonly string Version =
        typeof(AutoUpdate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    static string TelemetryPath => Path.Combine(Shield.DataDir, "telemetry.json");
    /// <summary>
    /// One lock guards telemetry load and save; SetConsent and Count hold it from load to save,
    /// so two callers can't overwrite each other's counts.
    /// </summary>
    static readonly object _tlock = new();

    // ----- telemetry -----

    /// <summary>Telemetry state, with the per-install rollout bucket
    /// assigned (and saved) when it is missing or out of range.</summary>
    public static TelemetryState Telemetry()
    {
        lock (_tlock)
        {
            var t = Json.Load<TelemetryState>(TelemetryPath);
            // A valid bucket is 0 to 99; a missing or corrupt file gives an out-of-range value,
            // and the new bucket is saved at once so later rollout queries reuse it.
            if (t.Bucket < 0 || t.Bucket > 99)
            {
                t.EnsureBucket();
                Json.Save(TelemetryPath, t);
            }
            return t;
        }
    }

    static void SaveTelemetry(TelemetryState t)
    {
        lock (_tlock) Json.Save(TelemetryPath, t);
    }

    public static void SetConsent(bool on)
    {
        lock (_tlock)
        {
            var t = Telemetry();
            t.SetConsent(on);
            SaveTelemetry(t);
        }
    }

    /// <summary>Product event for the next check-in — only with consent.</summary>
    public static void Count(string kind)
    {
        try
        {
            lock (_tlock)
            {
                var t = Telemetry();
                // Nothing is recorded without consent, so counts never pile up before the user agrees.
                if (!t.Consent) return;
                t.Count(kind);
                SaveTelemetry(t);
            }
        }
        catch { }
    }

    /// <summary>Report at most every 20h, from the startup check.</summary>
    static async Task ReportAsync(Settings s)
    {
        var t = Telemetry();
        if (!s.SendUsageReports || !t.Consent) return;
        // A report is skipped when the last successful one was under 20 hours ago; with no last
        // report it always goes.
        if (t.LastReport is { } last
            && DateTime.UtcNow - last < TimeSpan.FromHours(20)) return;
        var sent = new Dictionary<string, int>(t.Counts);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviFen/" + Version);
            // State is saved only when the server accepts the report, so a failed send is retried
            // at the next startup check. The saved state is read again, so consent changes and
            // counts made while the report was in flight are kept; only the sent counts go.
            if (await UpdateClient.ReportAsync(http, "https://updates.vendor.example", t,
                    "browser", Version, "stable"))
                lock (_tlock)
                {
                    var now = Telemetry();
                    foreach (var k in sent.Keys)
                        if ((now.Counts[k] = now.Counts.GetValueOrDefault(k) - sent[k]) <= 0) now.Counts.Remove(k);
                    now.LastReport = t.LastReport;
                    SaveTelemetry(now);
                }
        }
        catch { }
    }

    // ----- check -----

    sealed class State
    {
        public DateTime? LastCheck { get; set; }
        public string? Skipped { get; set; }
    }

    static string StatePath => Path.Combine(Shield.DataDir, "update.json");

    /// <summary>Last check time — read by the About screen ("Last checked").</summary>
    public static DateTime? LastCheck => Json.Load<State>(StatePath).LastCheck;

    /// <summary>The rollout bucket goes along as a query parameter.</summary>
    static async Task<UpdateManifest> FetchManifestAsync(Settings s, InstallKind kind)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviFen/" + Version);
        var url = InstallInfo.ManifestUrl(s.UpdateManifestUrl, kind, InstallDetect.ProcessArch);
        // The bucket is appended to the manifest query, so the server can stage a rollout by
        // install.
        var json = await http.GetStringAsync(UpdateClient.WithBucket(url, Telemetry().Bucket));
        return Updater.Parse(json);
    }

    static Task<UpdateManifest> FetchManifestAsync(Settings s) =>
        FetchManifestAsync(s, InstallDetect.Detect(out _));

    // ----- what's new -----

    /// <summary>Release notes for the screen that greets the user after an
    /// update: the manifest's notes for the installed version, or the newer
    /// version's notes followed by this version's. Falls back to this
    /// version's built-in notes.</summary>
    public static async Task<WhatsNew> WhatsNewAsync(Settings s)
    {
        // Built-in notes for this build; they are shown when the server can't be reached or has no
        // notes.
        const string notes =
            "• One copy per machine: setup.exe and the MSI now recognise each other and upgrade the existing install in place — no second copy, no second Apps entry.\n" +
            "• Updates install the right package for how you installed (MSI or setup.exe), always jump straight to the newest version, and never re-offer the one you already have.\n" +
            "• Secure DNS actually works now: pick Cloudflare, Quad9, Mullvad, NextDNS or your own server and every lookup goes over HTTPS (verified with on.quad9.net).\n" +
            "• A new About screen with a warp-speed starfield, because this browser deserved one.";
        var fallback = new WhatsNew("What's new in " + Version, notes);
        try
        {
            var m = await FetchManifestAsync(s);
            var check = Updater.Evaluate(m, Version, out _);
            if (check != UpdateCheck.Invalid && !string.IsNullOrWhiteSpace(m.Notes))
            {
                // With a newer version out, its notes come first and this version's notes are
                // appended under a heading.
                if (check == UpdateCheck.UpdateAvailable)
                    return new WhatsNew(
                        $"ZenviFen {m.Version} is out",
                        $"{m.Notes.Trim()}\n\n— In your version ({Version}) —\n{notes}",
                        true);
                // The server's notes replace the built-in ones only when the manifest names
                // exactly this version; an older manifest falls through to the built-in notes.
                if (System.Version.Parse(m.Version) == System.Version.Parse(Version))
                    return new WhatsNew("What's new in " + Version, m.Notes.Trim());
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Check for an update, verify it and install it with the tool that
    /// matches how this copy was installed.
    /// Returns null when there is nothing to report, or a status line.
    /// </summary>
    public static async Task<string?> CheckAsync(Settings s, IWin32Window owner, bool interactive = false)
    {
        var state = Json.Load<State>(StatePath);

        // Telemetry starts without waiting, so a slow report never delays the update check.
        if (!interactive) _ = ReportAsync(s);   // startup: best-effort telemetry
        // Background checks respect the auto-update setting and the due interval; a check the user
        // asks for always runs.
        if (!interactive && (!s.AutoUpdate || !Updater.Due(state.LastCheck, DateTime.UtcNow)))
            return null;

        // The check time is saved before the fetch, so a failed fetch still waits for the next due
        // time instead of retrying on every startup.
        state.LastCheck = DateTime.UtcNow;
        Json.Save(StatePath, state);

        var kind = InstallDetect.Detect(out var record);
        // The compared version comes from the install record as well as the assembly version, so
        // the check matches what is actually installed.
        var current = InstallInfo.Current(Version, record);

        UpdateManifest m;
        try { m = await FetchManifestAsync(s, kind); }
        catch (Exception e) { return interactive ? $"Could not reach the update server ({e.Message})" : null; }

        var check = Updater.Evaluate(m, current, out var why);
        if (check == UpdateCheck.Invalid)
            return interactive ? $"Update manifest rejected: {why}" : null;
        if (check == UpdateCheck.UpCurrent)
            return interactive ? $"You are up to date ({current})" : null;
        // A skipped version is offered again only when the user asks for a check.
        if (!interactive && state.Skipped == m.Version) return null;

        // Portable copies never install; declining here also skips the version.
        if (kind == InstallKind.Portable)
        {
            if (MessageBox.Show(owner,
                    $"ZenviFen {m.Version} is available (you have {current}).\n\n" +
                    $"{m.Notes}\n\nThis is a portable copy, so it doesn't update itself. " +
                    "Open the download page?",
                    "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("https://www.vendor.example/products/browser.html") { UseShellExecute = true }); }
                catch { }
                return "Opened the download page";
            }
            state.Skipped = m.Version;
            Json.Save(StatePath, state);
            return "Update skipped";
        }

        // The resolved package must be the one this install was made from —
        // an answer with the other kind can't install the wrong thing.
        if (!InstallInfo.PackageMatches(m.Url, kind))
        {
            return interactive
                ? $"ZenviFen {m.Version} is out, but its {(kind == InstallKind.Msi ? "MSI" : "setup.exe")} package isn't posted yet. Try again later."
                : null;
        }

        if (MessageBox.Show(owner,
                $"ZenviFen {m.Version} is available (you have {current}).\n\n" +
                $"{m.Notes}\n\nDownload and install now? The browser restarts when it's done.",
                "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            state.Skipped = m.Version;
            Json.Save(StatePath, state);
            return "Update skipped";
        }

        // Relaunch is on because this process exits right after the helper starts.
        var (ok, info) = await DownloadAndLaunchAsync(m, kind, relaunch: true);
        if (!ok)
        {
            // Verification failures get a warning dialog because the file was deleted; download
            // errors show only in the status line.
            if (info.StartsWith("Update blocked"))
                MessageBox.Show(owner,
                    $"The downloaded update failed verification and was deleted:\n{info}",
                    "Update blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return info;
        }
        // The helper waits for this process to exit, so Application.Exit must come after a
        // successful launch.
        Application.Exit();
        return info;
    }

    // Downloads and verifies the installer, then hands it to a hidden
    // PowerShell helper; with relaunch the helper starts the browser again
    // after a successful install.
    static async Task<(bool ok, string info)> DownloadAndLaunchAsync(
        UpdateManifest m, InstallKind kind, bool relaunch)
    {
        // The file name includes version, kind and architecture, so downloads for different
        // versions or packages don't share a path.
        var tmp = Path.Combine(Path.GetTempPath(), InstallInfo.DownloadName(m.Version, kind, InstallDetect.ProcessArch));
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviFen/" + Version);
                // Ten minutes covers the whole download; the stream is copied without buffering
                // the installer in memory.
                using var src = await http.GetStreamAsync(m.Url);
                using var dst = File.Create(tmp);
                await src.CopyToAsync(dst);
            }
        }
        catch (Exception e)
        {
            Count("update_fail");
            return (false, "Download failed: " + e.Message);
        }

        // The installer is checked against the manifest and the expected Authenticode signer
        // before anything runs it.
        if (!Updater.VerifyInstaller(tmp, m, Authenticode.Signer, out var reason))
        {
            try { File.Delete(tmp); } catch { }
            Count("update_fail");
            return (false, "Update blocked: " + reason);
        }
        Count("update_ok");

        var (bin, args) = InstallInfo.InstallerCommand(kind, tmp,
            Path.Combine(Path.GetTempPath(), "ZenviFen-update-msi.log"));

        // Wait for this process to exit first — the installer needs to
        // replace files that this running instance holds.
        var exe = Path.Combine(AppContext.BaseDirectory, "ZenviFen.exe");
        // 0, 3010 and 1641 are the success codes, including reboot-required; any other exit leaves
        // the browser closed.
        var relaunchScript = relaunch
            ? $"if ($p.ExitCode -in 0,3010,1641) {{ Start-Process -FilePath {Ps(exe)} }}; "
            : "";
        // If the elevation prompt is declined, Start-Process throws and the script exits with 1.
        var script =
            $"Wait-Process -Id {Environment.ProcessId} -Timeout 60 -ErrorAction SilentlyContinue; " +
            $"try {{ $p = Start-Process -FilePath {Ps(bin)} -ArgumentList {Ps(args)} -Verb RunAs -PassThru -Wait }} catch {{ exit 1 }}; " +
            relaunchScript +
            "exit $p.ExitCode";

        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                                  "-WindowStyle", "Hidden", "-Command", script })
            psi.ArgumentList.Add(a);
        // Success means only that the helper started; the installer's own result is not reported
        // back.
        Process.Start(psi);
        return (true, "Installing…");
    }

    /// <summary>
    /// PowerShell single-quoted literal with embedded quotes doubled, so paths and arguments can't
    /// end the string; for example it's becomes 'it''s'.
    /// </summary>
    static string Ps(string v) => "'" + v.Replace("'", "''") + "'";

    // ----- console mode -----

    /// <summary>
    /// Check, and with --yes install, without any UI. Returns 0 when nothing
    /// was installed, 10 when the installer was started and 1 on failure.
    /// Logs to update.log in the data folder.
    /// </summary>
    public static int RunCli(bool yes)
    {
        void Log(string line)
        {
            // The data folder may not exist yet on a machine where the browser never ran.
            try { Directory.CreateDirectory(Shield.DataDir); File.AppendAllText(Path.Combine(Shield.DataDir, "update.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}"); }
            catch { }
        }
        try
        {
            var s = Json.Load<Settings>(Path.Combine(Shield.DataDir, "settings.json"));
            // Settings are loaded outside the GUI here, so the stored manifest URL goes through
            // the same migration before use.
            s.MigrateUpdateUrl();
            var kind = InstallDetect.Detect(out var record);
            var current = InstallInfo.Current(Version, record);
            var url = InstallInfo.ManifestUrl(s.UpdateManifestUrl, kind, InstallDetect.ProcessArch);
            Log($"check kind={kind} current={current} manifest={url}");

            // Console mode has no synchronization context, so blocking on the async fetch cannot
            // deadlock.
            var m = FetchManifestAsync(s, kind).GetAwaiter().GetResult();
            switch (Updater.Evaluate(m, current, out var why))
            {
                case UpdateCheck.Invalid: Log("manifest rejected: " + why); return 1;
                case UpdateCheck.UpCurrent:
                    Log($"up to date ({current}; server {m.Version})"); return 0;
            }

            if (kind == InstallKind.Portable)
            {
                Log(m.Version + " available; portable copy, not installing (download: " +
                    "https://www.vendor.example/products/browser.html)");
                return 0;
            }
            if (!InstallInfo.PackageMatches(m.Url, kind))
            {
                Log($"{m.Version} available but package {m.Url} doesn't match install type {kind}; not installing");
                return 0;
            }
            if (!yes)
            {
                Log(m.Version + " available (" + m.Url + "); run with --yes to install");
                return 0;
            }

            // Relaunch is off because the console caller decides what happens after the install.
            var (ok, info) = DownloadAndLaunchAsync(m, kind, relaunch: false).GetAwaiter().GetResult();
            Log((ok ? "verified " + m.Version + ", installer started: " : "failed: ") + info);
            // 10 means only that the installer started, not that it finished.
            return ok ? 10 : 1;
        }
        catch (Exception e)
        {
            Log("error: " + e.Message);
            return 1;
        }
    }
}
