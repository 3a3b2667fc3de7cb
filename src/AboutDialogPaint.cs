/*
 * Runs and paints the warp-speed starfield behind the dialog's content. Stars move toward the
 * viewer in depth; a WinForms timer steps them every 33 ms and invalidates only the field band
 * above the footer. The timer is started or stopped on show, resize and visibility changes,
 * depending on the motion setting. OnPaint clears to black and draws the stars as perspective
 * streaks. It then blits a cached transparent bitmap holding all static content, rebuilding that
 * bitmap only when Redraw marks it dirty or the client size changed. Finally it draws the current
 * hair frame over the medallion rectangle that PaintContent recorded.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Galrodor.Filter;

namespace ZenviFen;

internal sealed partial class AboutDialog
{
    // ── starfield physics ──
    private struct Star
    {
        public float X, Y;   // position in screen plane, offsets from center
        public float Z;       // depth: 1 = far (dim), toward 0 = close (streak)
        public float Speed;   // depth units per second
    }
    /// <summary>
    /// Stars are reseeded in place when they reach the near plane or leave the field.
    /// </summary>
    private readonly Star[] _stars = new Star[300];
    private void InitStars()
    {
        // Spreading first depths over 0.05–1 fills the field at once instead of starting every
        // star at the back.
        for (int i = 0; i < _stars.Length; i++) _stars[i] = NewStar(anyDepth: true);
        _tick.Tick += (_, _) =>
        {
            // The step uses a fixed 0.033 s matching the timer interval rather than measured
            // elapsed time.
            Step(0.033f);
            // Only the field band is invalidated per tick; the footer below FieldH is not
            // repainted by the animation.
            Invalidate(new Rectangle(0, 0, ClientSize.Width, S(FieldH)));
        };
        // run the sim only while actually visible
        VisibleChanged += (_, _) => SyncTimer();
        Resize += (_, _) => SyncTimer();
        Shown += (_, _) => SyncTimer();
        // The instance timer and content bitmap are released here; the static mascot and hair
        // frames stay for later dialogs.
        FormClosed += (_, _) => { _tick.Stop(); _tick.Dispose(); _layer?.Dispose(); };
    }
    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint flags);
    /// <summary>
    /// Reports animations as on when the system call returns false or throws; otherwise it returns
    /// the flag the call wrote into on.
    /// </summary>
    private static bool AnimationsEnabled()
    {
        try { bool on = true; return !SystemParametersInfo(0x1042, 0, ref on, 0) | on; } catch { return true; }
    }
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Random _rng = new();
    /// <summary>
    /// _layer caches everything except stars and hair; Redraw sets _layerDirty and OnPaint clears
    /// it after rebuilding.
    /// </summary>
    private Bitmap _layer; bool _layerDirty = true;
    private readonly bool _reducedMotion = !AnimationsEnabled();  // Windows "Animation effects: off"
    /// <summary>
    /// Filled in by PaintContent; until the first content paint its width is zero and OnPaint skips
    /// the hair frame.
    /// </summary>
    private RectangleF _mascotRect;

    private void SyncTimer()
    {
        if (!_reducedMotion && Visible && WindowState != FormWindowState.Minimized) _tick.Start();
        else _tick.Stop();
    }

    /// <summary>
    /// X and Y are uniform in [-1.2, 1.2); non-initial spawns start at the far plane z=1, and speed
    /// falls in 0.10–0.26 depth units per second.
    /// </summary>
    private Star NewStar(bool anyDepth)
    {
        // keep spawns off the exact center, where a star would sit as a still dot
        float x, y;
        // The loop rejects points with squared radius below 0.004 (radius about 0.063), since a
        // point at the centre projects to the same spot at every depth.
        do { x = (float)(_rng.NextDouble() * 2.4 - 1.2); y = (float)(_rng.NextDouble() * 2.4 - 1.2); }
        while (x * x + y * y < 0.004f);
        return new Star { X = x, Y = y, Z = anyDepth ? (float)(0.05 + _rng.NextDouble() * 0.95) : 1f,
            Speed = (float)(0.10 + _rng.NextDouble() * 0.16) };
    }

    /// <summary>
    /// Example: at speed 0.2 a star loses 0.0066 depth per tick and takes about 4.6 s (roughly 139
    /// ticks) to fall from 1 to the 0.08 reseed depth.
    /// </summary>
    private void Step(float dt)
    {
        for (int i = 0; i < _stars.Length; i++)
        {
            _stars[i].Z -= _stars[i].Speed * dt;
            if (_stars[i].Z <= 0.08f) _stars[i] = NewStar(anyDepth: false);
        }
    }

    // project at depth z; draws a streak from the projection of (z + speed*0.35) to (z), so fast
    // stars get longer tails by perspective. alpha and thickness climb as a star comes
    // closer, so the near field reads as a wind tunnel.
    private void DrawStars(Graphics g)
    {
        // Example at 96 DPI: width 580, field 482, so cx=290, cy≈202.4 and k=290.
        float cx = ClientSize.Width / 2f,
            cy = S(FieldH) * 0.42f,             // vanishing point above center
            k = Math.Max(ClientSize.Width, S(FieldH)) * 0.5f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.White, 1f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        for (int i = 0; i < _stars.Length; i++)
        {
            ref var s = ref _stars[i];
            float z = s.Z, tz = Math.Min(1f, s.Z + s.Speed * 0.35f);
            // Projection scales the offset by 1/z, e.g. X=0.5 lands at 290+0.5×145=362.5 at z=1
            // but at 1015 at z=0.1, beyond the width+20 limit, so it is recycled.
            float sx = cx + s.X / z * k * 0.5f, sy = cy + s.Y / z * k * 0.5f;
            // recycle ones that flew off screen,
            // but frozen stars (reduced motion) stay where they were seeded
            if (sx < -20 || sx > ClientSize.Width + 20 || sy < -20 || sy > S(FieldH) + 20)
            { if (!_reducedMotion) _stars[i] = NewStar(anyDepth: false); continue; }
            // The tail uses the deeper depth tz, which sits nearer the vanishing point. With Z=0.5
            // and speed 0.2, tz=0.57 and X=0.5 give a streak from about 417 to 435, so faster
            // stars draw longer streaks.
            float hx = cx + s.X / tz * k * 0.5f, hy = cy + s.Y / tz * k * 0.5f;
            // Example: z=0.5 gives f=0.5, alpha 162, RGB (240, 245, 255) and pen width 1.1×K; far
            // stars keep the 0.9 minimum width.
            float f = 1f - z, near = f * 2.2f;                 // 0 far away, rising toward you
            pen.Color = Color.FromArgb((int)Math.Clamp(70 + f * 185, 0, 255), 225 + (int)(f * 30), 235 + (int)(f * 20), 255);
            pen.Width = Math.Max(0.9f, near) * K;
            g.DrawLine(pen, hx, hy, sx, sy);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.Black);
        DrawStars(g);
        // The content bitmap is rebuilt when absent, when the client size no longer matches it, or
        // after Redraw marked it dirty.
        if (_layer is null || _layer.Size != ClientSize || _layerDirty)
        {
            _layer?.Dispose();
            _layer = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var gg = Graphics.FromImage(_layer);
            gg.Clear(Color.Transparent);
            PaintContent(gg);
            _layerDirty = false;
        }
        g.CompositingMode = CompositingMode.SourceOver;
        // The layer is drawn 1:1, so no smoothing is needed.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.DrawImageUnscaled(_layer, 0, 0);
        // the hair animation on top, in the same medallion.
        if (_hair is not null && !_reducedMotion && _mascotRect.Width > 0)
        {
            // The frame index comes from the stopwatch, e.g. 2.5 s × 24 fps = 60, and 60 mod 24
            // frames = 12; it advances only when a timer tick repaints the field.
            var f = _hair[(int)(_clock.Elapsed.TotalSeconds * HairFps) % _hair.Length];
            // Frames are scaled from the tile size into the medallion rectangle, so smoothing is
            // switched back on.
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(f, _mascotRect);
        }
    }

    /// <summary>Marks the content layer stale and repaints.</summary>
    private void Redraw() { _layerDirty = true; Invalidate(); }

    private void PaintContent(Graphics g)
    {
        // The shared Theme.Active is pointed at this dialog's palette before the theme helpers
        // run.
        Theme.Active = _pal;
        Theme.Hq(g);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var p = _pal;
        // Backdrop: a dark jewel-box so the starfield reads through, with an accent glow up top.
        var paneA = p.IsPrivate ? Color.FromArgb(22, 12, 38) : Color.FromArgb(7, 11, 22);
        // Private windows get a fixed violet tint and glow; otherwise the glow is the accent moved
        // 35% toward black, e.g. (0,120,212) becomes (0,78,137).
        var glow = p.IsPrivate ? Color.FromArgb(124, 58, 237) : Mix(p.Accent, Color.Black, .35);
        var accentL = Mix(p.Accent, Color.White, .25);

        // Header veil behind the mascot and the title.
        using (var hv = new LinearGradientBrush(new RectangleF(0, 0, S(W), S(204)), Color.FromArgb(150, paneA), Color.FromArgb(70, paneA), 0f))
            g.FillRectangle(hv, 0, 0, S(W), S(204));

        // Glow behind the mascot.
        using (var path = new GraphicsPath())
        {
            // The ellipse starts off the top-left corner, so only its lower-right part shows
            // around the medallion.
            path.AddEllipse(S(-40), S(-60), S(260), S(260));
            using var pgb = new PathGradientBrush(path) { CenterColor = Color.FromArgb(120, glow), SurroundColors = new[] { Color.FromArgb(0, glow) } };
            g.FillPath(pgb, path);
        }
        // Manifesto column.
        using (var cv = new SolidBrush(Color.FromArgb(_showNotes ? 215 : 190, paneA)))
            g.FillRectangle(cv, 0, S(203), S(W), S(279));

        // The mascot medallion.
        var m = new RectangleF(S(34), S(46), S(100), S(100));
        using (var db = new SolidBrush(Color.FromArgb(200, paneA)))
            g.FillEllipse(db, RectangleF.Inflate(m, S(5), S(5)));
        // Recorded here so OnPaint can place the hair frames exactly over the medallion.
        _mascotRect = m;
        // An accent ring is drawn when there is no mascot image or it is narrower than 256 px.
        if (_mascot is null || _mascot.Width < 256)
        { using var ring = new Pen(Color.FromArgb(170, accentL), 2 * K); g.DrawEllipse(ring, RectangleF.Inflate(m, S(6), S(6))); }
        // The still mascot is drawn only when no hair frames will be painted over it.
        if (_mascot is not null && (_hair is null || _reducedMotion))
        { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(_mascot, m); }

        int x0 = S(166);
        // Name + tagline, gradient accent on the tagline.
        using (var dn = F(30, FontStyle.Bold, Display)) using (var w = new SolidBrush(Color.White))
            g.DrawString("ZenviFen", dn, w, x0 - S(3), S(44));
        using (var tg = F(19, FontStyle.Bold, Display))
        using (var gb = new LinearGradientBrush(new RectangleF(x0, S(88), S(260), S(28)), accentL, Theme.Amber, 0f))
            g.DrawString("Private. Fast. Badass.", tg, gb, x0 - S(2), S(88));

        // Chips: version (bold), engine, architecture, private flag.
        float cxp = x0;
        // Chips run left to right; null or empty entries are skipped, so the private chip shows
        // only for a private palette and an empty engine or architecture leaves no gap.
        foreach (var (txt, strong) in new (string t, bool s)[] { ("v" + _info.Version, true), (_info.Engine, false), (_info.Arch, false), (p.IsPrivate ? "Private window" : null, false) })
        {
            if (string.IsNullOrEmpty(txt)) continue;
            using var f = F(12, strong ? FontStyle.Bold : FontStyle.Regular);
            // Each chip is its measured text plus S(16) wide, and the next one starts S(8) after
            // it.
            float pw = g.MeasureString(txt, f).Width + S(16);
            var rr = new RectangleF(cxp, S(130), pw, S(24));
            using (var path = Theme.Round(rr, rr.Height / 2))
            {
                using var fill = new SolidBrush(strong ? Color.FromArgb(240, accentL) : Color.FromArgb(150, paneA));
                using var edge = new Pen(Color.FromArgb(strong ? 0 : 70, 255, 255, 255));
                g.FillPath(fill, path); g.DrawPath(edge, path);
            }
            // Text on the filled version chip uses the dark pane colour; other chips use
            // near-white text.
            using (var tb = new SolidBrush(strong ? paneA : Color.FromArgb(235, 255, 255, 255)))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(txt, f, tb, rr, sf);
            cxp += pw + S(8);
        }

        // Accent hairline under the header.
        using (var hl = new LinearGradientBrush(new RectangleF(0, S(200), S(W), S(3)), accentL, Theme.Amber, 0f))
            g.FillRectangle(hl, 0, S(200), S(W), S(3));

        using var fgB = new SolidBrush(p.Fg);
        using var mutB = new SolidBrush(p.Muted);
        // In notes mode only the title and a rounded frame are painted; the notes TextBox is
        // positioned inside that frame.
        if (!_showNotes)
        {
            using (var h = F(17, FontStyle.Bold, Display)) g.DrawString("This is badass.", h, fgB, S(30), S(222));
            using (var hsub = F(13.5f))
                g.DrawString("It blocks the junk, scrambles your fingerprint and keeps its mouth shut.", hsub, mutB, new RectangleF(S(32), S(248), S(516), S(22)));
            // Value-prop bullets.
            var bullets = new (Glyph icon, string h, string s)[]
            {
                (Glyph.Lock, "Zero telemetry", _info.ReportsOn
                    ? "No analytics or ad IDs. You opted in to anonymous crash counts; turn them off in Settings."
                    : "No analytics, no install IDs, nothing phones home. Anonymous reports are opt-in and off."),
                (Glyph.Shield, "No tracking", (_info.Rules > 0
                    ? $"Galrodor Shield runs {_info.Rules:N0} rules (EasyList + EasyPrivacy)" : "Galrodor Shield blocks trackers and ads")
                    + ", strips tracking params and sends Global Privacy Control."),
                (Glyph.Search, "No fingerprinting, no leaks", "Canvas, audio and WebGL noise, HTTPS-Only, WebRTC leak protection and optional secure DNS.")
            };
            // Three bullets spaced S(64) apart from S(284) end at S(476), just above the footer at
            // S(482).
            float by = S(284);
            foreach (var (icon, h, s) in bullets)
            {
                var chip = new RectangleF(S(32), by + S(2), S(38), S(38));
                using (var path = Theme.Round(chip, S(11)))
                { using var fill = new SolidBrush(Color.FromArgb(70, glow)); using var edge = new Pen(Color.FromArgb(90, accentL)); g.FillPath(fill, path); g.DrawPath(edge, path); }
                // A 9 px inset on each side leaves a 20 px icon inside the 38 px chip.
                Icons.Draw(g, icon, RectangleF.Inflate(chip, S(-9), S(-9)), accentL, 2f);
                using (var f = F(14.5f, FontStyle.Bold)) g.DrawString(h, f, fgB, S(84), by);
                using (var f = F(12.5f)) g.DrawString(s, f, mutB, new RectangleF(S(84), by + S(20), S(466), S(36)));
                by += S(64);
            }
        }
        else
        {
            // Before the live notes arrive the title falls back to a generic heading.
            using (var h = F(17, FontStyle.Bold, Display)) g.DrawString(_notesTitle ?? "What's new", h, fgB, S(30), S(222));
            var nr = new RectangleF(S(32), S(250), S(516), S(212));
            using (var path = Theme.Round(nr, S(12)))
            { using var fill = new SolidBrush(p.Pill); using var bd = new Pen(p.Border); g.FillPath(fill, path); g.DrawPath(bd, path); }
        }

        // Footer: status + credits + the no-telemetry line.
        using (var bar = new SolidBrush(p.Bar)) g.FillRectangle(bar, 0, S(FieldH), S(W), S(130) + 2);
        // The footer band and divider begin at FieldH, where the per-tick invalidation stops, so
        // they change only when the layer is rebuilt.
        using (var pn = new Pen(p.Border, 1)) g.DrawLine(pn, 0, S(FieldH), S(W), S(FieldH));
        using (var f = F(12))
            g.DrawString(_status ?? "", f, mutB, new RectangleF(S(32), S(550), S(516), S(20)));
        using (var f11 = F(11.5f))
        using (var dim = new SolidBrush(Color.FromArgb(160, p.Muted)))
            g.DrawString("Chromium engine via WebView2  ·  .NET 8  ·  © 2026 Galrodor  ·  No telemetry. Ever.", f11, dim, new RectangleF(S(32), S(578), S(516), S(20)));
    }
}
