/*
 * Builds the dialog. It forces a dark palette, fixes the window chrome, loads the mascot image and
 * hair frames into static fields shared by later dialogs, and creates the buttons, the link and a
 * hidden notes box. It then picks the first footer status line and wires clicks and keys to the
 * update check and notes toggle. Finally it seeds the stars and lays everything out. Small helpers
 * load embedded bitmaps and turn a UTC time into a short relative label.
 */
using Galrodor.Filter;

namespace ZenviFen;

internal sealed partial class AboutDialog
{
    public AboutDialog(AboutInfo info, Palette pal)
    {
        _info = info;
        // A light palette is swapped for a dark one keeping its accent; the parameter is then
        // overwritten so every control below also gets the dark colours.
        _pal = pal.IsDark ? pal : Palette.Dark(pal.Accent);
        pal = _pal;
        Text = "About ZenviFen";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;   // the whole surface is pixel-sized; let the OS stay out of it
        KeyPreview = true;
        BackColor = pal.Bar;

        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);

        // the app icon from the embedded resources
        try { Icon = new Icon(typeof(AboutDialog).Assembly.GetManifestResourceStream("ZenviFen.app.ico")); } catch { }

        // The mascot, falling back to the app icon.
        try { _mascot ??= LoadRes("ZenviFen.mascot-hero.png") ?? new Icon(typeof(AboutDialog).Assembly.GetManifestResourceStream("ZenviFen.app.ico"), 256, 256).ToBitmap(); } catch { }
        // Hair loading follows the process-wide motion flag read once, while painting checks the
        // per-instance flag.
        try { if (!_reducedMotionStatic) _hair ??= LoadHair(); } catch { }

        _check = new AboutButton(pal, true) { Text = "Check for updates", Glyph = Glyph.Reload };
        _close = new AboutButton(pal, false) { Text = "Close" };
        _news = new AboutLink(pal) { Text = "What's new" };
        _notes = new TextBox
        {
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical, BackColor = pal.Pill, ForeColor = pal.Fg, Visible = false, TabStop = false
        };
        Controls.AddRange(new Control[] { _check, _news, _close, _notes });

        // The check button stays disabled when the window is private or no update callback was
        // supplied, and the status explains why.
        if (info.IsPrivate || info.CheckForUpdates is null)
        {
            _check.Enabled = false;
            _status = "Private window: no update checks from here. It stays offline.";
        }
        else
        {
            _status = info.LastCheckUtc is { } t
                ? "Last checked " + Ago(t) + ". Updates are verified (SHA-256 + code signature) before install."
                : "Updates are verified (SHA-256 + code signature) before install.";
        }

        // ConfigureAwait(true) resumes on the UI thread, which the handlers need because they
        // touch controls and call Redraw.
        _check.Click += async (_, _) => await CheckAsync().ConfigureAwait(true);
        _news.Click += async (_, _) => await ToggleNotesAsync().ConfigureAwait(true);
        _close.Click += (_, _) => Close();
        // Escape backs out of the release notes first and closes only from the manifesto view; the
        // toggle's task is discarded.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { if (_showNotes) _ = ToggleNotesAsync(); else Close(); } };
        // The title bar can only be themed once a window handle exists.
        HandleCreated += (_, _) => WinTheme.ApplyTitleBar(this, _pal);
        Shown += (_, _) => _close.Focus();

        InitStars();
        DoLayoutNow();
    }

    /// <summary>
    /// Returns null when the named resource is absent, so callers can chain a fallback with ??.
    /// </summary>
    private static Bitmap LoadRes(string name)
    {
        using var s = typeof(AboutDialog).Assembly.GetManifestResourceStream(name);
        return s is null ? null : new Bitmap(s);
    }

    /// <summary>
    /// Example: 90 seconds ago gives "just now", 45 minutes "45 min ago", 5 hours "5 h ago", and a
    /// day or more a local month-day-time stamp; a time in the future also reads "just now".
    /// </summary>
    private static string Ago(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        if (d.TotalMinutes < 2) return "just now";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalDays < 1) return $"{(int)d.TotalHours} h ago";
        return utc.ToLocalTime().ToString("MMM d, h:mm tt");
    }
}
