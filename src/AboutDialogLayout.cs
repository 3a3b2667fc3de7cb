namespace ZenviFen;

internal sealed partial class AboutDialog
{
    /// <summary>Scale factor for the current monitor's DPI, read once from the form's Graphics.</summary>
    private float K => _k > 0 ? _k : _k = DpiScale();
    private float _k;
    private float DpiScale() { using var g = CreateGraphics(); return g.DpiX / 96f; }
    /// <summary>
    /// Rounds to whole pixels: at 144 DPI, K = 1.5 and S(482) = 723.
    /// </summary>
    private int S(float v) => (int)Math.Round(v * K);

    private void DoLayoutNow()
    {
        // Logical design size 580x612, scaled to pixels for the current DPI.
        ClientSize = new Size(S(W), S(H));
        // The two buttons are bold; the link is regular.
        foreach (var c in new Control[] { _check, _close })
            c.Font = new Font(Theme.UiFont, 13.5f * K, FontStyle.Bold, GraphicsUnit.Pixel);
        _news.Font = new Font(Theme.UiFont, 13.5f * K, FontStyle.Regular, GraphicsUnit.Pixel);
        _check.Bounds = new Rectangle(S(32), S(500), S(188), S(40));
        _news.Bounds = new Rectangle(S(232), S(500), S(120), S(40));
        _close.Bounds = new Rectangle(S(444), S(500), S(104), S(40));
        _notes.Font = new Font(Theme.UiFont, 13.5f * K, FontStyle.Regular, GraphicsUnit.Pixel);
        _notes.Bounds = new Rectangle(S(44), S(258), S(492), S(196));
        // Laid out once, when the dialog is built, so the cached content layer is drawn at this size.
        Redraw();
    }

    private async Task CheckAsync()
    {
        // A second click while a check runs is ignored.
        if (_busy || _info.CheckForUpdates is null) return;
        _busy = true; _check.Enabled = false; _check.Text = "Checking…"; _status = "Asking updates.galrodor.net…"; Redraw();
        // A null result from the callback means no update; only a completed check updates the
        // last-check time.
        try { _status = await _info.CheckForUpdates(this) ?? "No update right now."; _info.LastCheckUtc = DateTime.UtcNow; }
        catch (Exception ex) { _status = "Update check failed: " + ex.Message; }
        // The dialog may have closed while awaiting; controls must not be touched then.
        if (IsDisposed) return;
        _busy = false; _check.Enabled = true; _check.Text = "Check for updates";
        Redraw();
    }

    /// <summary>Flips the column to release notes. The built-in notes paint instantly; the live
    /// notes swap in once they land, so you see what's new even without hitting Check for updates.</summary>
    private async Task ToggleNotesAsync()
    {
        // A second call flips back to the manifesto.
        if (_showNotes) { _showNotes = false; _notes.Visible = false; _news.Text = "What's new"; Redraw(); return; }
        _showNotes = true; _news.Text = "← Back";
        _notesTitle = "What's new in " + _info.Version;
        // TextBox needs CRLF to break lines, so bare newlines are converted.
        _notes.Text = ("• One copy per machine: setup.exe and the MSI now recognise each other and "
            + "upgrade the existing install in place — no second copy, no second Apps entry.\n"
            + "• Updates install the right package for how you installed (MSI or setup.exe), "
            + "always jump straight to the newest version, and never re-offer the one you already have.\n"
            + "• Secure DNS actually works now: pick Cloudflare, Quad9, Mullvad, NextDNS or your own "
            + "server and every lookup goes over HTTPS (verified with on.quad9.net).\n"
            + "• A new About screen with a warp-speed starfield, because this browser deserved one.")
            .Replace("\n", "\r\n");
        _notes.Visible = true;
        Redraw();
        if (_info.WhatsNew is null) return;
        try
        {
            var live = await _info.WhatsNew();
            // Live notes are dropped if the dialog closed or the user went back while waiting.
            if (IsDisposed || !_showNotes || live is null) return;
            _notesTitle = live.Title;
            // Normalises to LF first so existing CRLF is not doubled.
            _notes.Text = live.Body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (live.NewerAvailable) _status = "A newer version is out. Hit Check for updates to install it.";
            Redraw();
        }
        catch { /* offline or no notes yet — the built-in notes stand */ }
    }

    // ── helpers ──
    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    /// <summary>
    /// Sizes are logical pixels scaled by the current DPI; callers own and dispose the font.
    /// </summary>
    private Font F(float px, FontStyle st = FontStyle.Regular, string fam = null) => new((fam ?? Theme.UiFont), px * K, st, GraphicsUnit.Pixel);
    private static string Display => HasFont("Segoe UI Variable Display") ? "Segoe UI Variable Display" : "Segoe UI";
    private static bool HasFont(string f)
    {
        // FontFamily can fall back to another family, so the returned name is compared to confirm
        // a match.
        try { using var ff = new FontFamily(f); return ff.Name == f; }
        catch { return false; }
    }
}
