using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace ZenviFen;

// ZenviFen design system (mirror of Galrodor Desktop's Theme.cs). The palette is a
// TOKEN SET that travels with a window: the Theme statics below forward to the active one,
// which Theme.Use takes from the form owning the control being painted.
internal static class Theme {
    /// <summary>
    /// Switches the shared palette to the painting control's window; a control with no themed form
    /// keeps whatever palette was last active.
    /// </summary>
    public static void Use(Control c) { if (c?.FindForm() is IThemed t && t.Palette != null) Active = t.Palette; }

    /// <summary>
    /// Default until a themed window paints: the dark family with this blue accent.
    /// </summary>
    public static Palette Active = Palette.Dark(Color.FromArgb(96, 165, 250));

    public static Color Frame => Active.Frame;
    public static Color Bar => Active.Bar;
    public static Color Pill => Active.Pill;
    public static Color PillHover => Active.PillHover;
    public static Color Border => Active.Border;
    public static Color Accent => Active.Accent;
    public static Color AccentDeep => Active.AccentDeep;
    public static Color Fg => Active.Fg;
    public static Color Muted => Active.Muted;
    public static Color Hover => Active.Hover;
    public static Color Pressed => Active.Pressed;
    public static Color TabIdle => Active.TabIdle;
    public static readonly Color Amber = Color.FromArgb(251, 191, 36);

    /// <summary>
    /// Checked on every read; constructing a FontFamily that is not installed throws, which Has
    /// turns into false.
    /// </summary>
    public static string UiFont => Has("Segoe UI Variable Text") ? "Segoe UI Variable Text" : "Segoe UI";
    static bool Has(string f) { try { using var ff = new FontFamily(f); return true; } catch { return false; } }

    // Rounded rectangles — every chrome element is soft, matching the modern Galrodor look.
    public static GraphicsPath Round(RectangleF r, float rad) => Round(r, rad, rad, rad, rad);
    /// <summary>
    /// Corners go clockwise from top-left; a radius of zero or less adds a single point, giving a
    /// sharp corner.
    /// </summary>
    public static GraphicsPath Round(RectangleF r, float tl, float tr, float br, float bl) {
        var p = new GraphicsPath();
        // Each arc has diameter d, twice the radius, and sweeps 90 degrees from start.
        void Arc(float x, float y, float d, float start) { if (d <= 0) { p.AddLine(x, y, x, y); return; } p.AddArc(x, y, d, d, start, 90); }
        Arc(r.X, r.Y, tl * 2, 180); Arc(r.Right - tr * 2, r.Y, tr * 2, 270);
        Arc(r.Right - br * 2, r.Bottom - br * 2, br * 2, 0); Arc(r.X, r.Bottom - bl * 2, bl * 2, 90);
        p.CloseFigure(); return p;
    }
    /// <summary>
    /// Antialiasing, half-pixel offset and ClearType grid fitting for smooth curves and text on
    /// custom-drawn chrome.
    /// </summary>
    public static void Hq(Graphics g) { g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit; }
}

// One tinted neutral family per window tone (dark navy / light grey / private violet). Dark and
// light take their accent from the caller; private brings its own.
public sealed class Palette {
    public Color Frame, Bar, Pill, PillHover, Border, Accent, AccentDeep, Fg, Muted, Hover, Pressed, TabIdle;
    public bool IsDark, IsPrivate;

    /// <summary>
    /// Linear blend from a to b per channel, alpha dropped; e.g. mixing (96,165,250) toward black
    /// at 0.35 gives (62,107,162).
    /// </summary>
    static Color Mix(Color a, Color b, double t)
        => Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    public static Palette Dark(Color accent) => new() {
        IsDark = true,
        Frame = Color.FromArgb(7, 11, 22),
        Bar = Color.FromArgb(17, 24, 39),
        Pill = Color.FromArgb(30, 41, 59),
        PillHover = Color.FromArgb(39, 52, 73),
        Border = Color.FromArgb(51, 65, 85),
        Accent = accent,
        AccentDeep = Mix(accent, Color.Black, 0.35),
        Fg = Color.FromArgb(248, 250, 252),
        Muted = Color.FromArgb(148, 163, 184),
        Hover = Color.FromArgb(38, 50, 70),
        Pressed = Color.FromArgb(51, 65, 85),
        TabIdle = Color.FromArgb(12, 17, 30),
    };
    public static Palette Light(Color accent) => new() {
        IsDark = false,
        Frame = Color.FromArgb(226, 230, 237),
        Bar = Color.FromArgb(249, 250, 251),
        Pill = Color.FromArgb(238, 241, 245),
        PillHover = Color.FromArgb(229, 233, 239),
        Border = Color.FromArgb(203, 211, 222),
        Accent = accent,
        AccentDeep = Mix(accent, Color.Black, 0.2),
        Fg = Color.FromArgb(17, 24, 39),
        Muted = Color.FromArgb(91, 101, 117),
        Hover = Color.FromArgb(229, 233, 239),
        Pressed = Color.FromArgb(214, 220, 229),
        TabIdle = Color.FromArgb(236, 239, 244),
    };
    // Private mode: its own dark violet family — semantically distinct ("you're private now"),
    // and the instant tell that you're in a private window.
    public static Palette Private() => new() {
        IsDark = true, IsPrivate = true,
        Frame = Color.FromArgb(22, 12, 38),
        Bar = Color.FromArgb(35, 22, 58),
        Pill = Color.FromArgb(52, 36, 82),
        PillHover = Color.FromArgb(64, 46, 98),
        Border = Color.FromArgb(84, 64, 122),
        Accent = Color.FromArgb(196, 160, 255),
        AccentDeep = Color.FromArgb(124, 58, 237),
        Fg = Color.FromArgb(248, 245, 255),
        Muted = Color.FromArgb(180, 166, 206),
        Hover = Color.FromArgb(58, 40, 90),
        Pressed = Color.FromArgb(76, 56, 112),
        TabIdle = Color.FromArgb(30, 18, 50),
    };
}
