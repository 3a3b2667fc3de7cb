/*
 * Draws toolbar glyphs as strokes on a 24-unit grid and hosts them in two owner-drawn controls.
 * Icons.Draw maps that grid into any box. IconButton and ShieldPill call it from OnPaint after
 * Theme.Use and Theme.Hq, so colours come from the palette of the form that owns the control. Each
 * control keeps hover and pressed flags, set by mouse events, and invalidates so the next paint
 * shows them. ShieldPill also sets its own width from the badge it measures while painting.
 */
using System.Drawing.Drawing2D;

namespace ZenviFen;

// Hand-drawn vector glyphs on a 24x24 view box, scaled and centred into the target box.
internal static class Icons {
    public static void Draw(Graphics g, Glyph glyph, RectangleF box, Color c, float stroke = 2f) {
        // The grid is scaled by the shorter side and centred on the longer one: an 18x20 box gives
        // s = 0.75, an 18x18 glyph area and a 1-pixel offset down.
        float s = Math.Min(box.Width, box.Height) / 24f;
        // Saving here and restoring at the end keeps the translate and scale from leaking into the
        // caller's later drawing on the same Graphics.
        var st = g.Save();
        g.TranslateTransform(box.X + (box.Width - 24 * s) / 2, box.Y + (box.Height - 24 * s) / 2);
        g.ScaleTransform(s, s);
        // The pen is used under the scale transform, so stroke is in grid units: the default 2 at
        // s = 0.75 draws 1.5 pixels wide.
        using var pen = new Pen(c, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(c);
        // A glyph value with no case below draws nothing.
        switch (glyph) {
            case Glyph.Back:
                g.DrawLine(pen, 19, 12, 5, 12);
                g.DrawLines(pen, new[] { new PointF(11, 6), new PointF(5, 12), new PointF(11, 18) });
                break;
            case Glyph.Forward:
                g.DrawLine(pen, 5, 12, 19, 12);
                g.DrawLines(pen, new[] { new PointF(13, 6), new PointF(19, 12), new PointF(13, 18) });
                break;
            case Glyph.Reload:
                // The arc starts 60 degrees above the right-hand axis and sweeps 300 degrees
                // clockwise, leaving a 60-degree gap across the top; the arrowhead on the next
                // line sits at the arc's start, near the upper right.
                g.DrawArc(pen, 5, 5, 14, 14, -60, 300);
                g.DrawLines(pen, new[] { new PointF(15.5f, 3.5f), new PointF(15.8f, 6.9f), new PointF(19.2f, 6.4f) });
                break;
            case Glyph.Stop:
                g.DrawLine(pen, 6, 6, 18, 18);
                g.DrawLine(pen, 18, 6, 6, 18);
                break;
            case Glyph.Home:
                g.DrawLines(pen, new[] { new PointF(4, 11), new PointF(12, 4), new PointF(20, 11) });
                g.DrawLines(pen, new[] { new PointF(6.5f, 9.5f), new PointF(6.5f, 20), new PointF(17.5f, 20), new PointF(17.5f, 9.5f) });
                g.DrawLines(pen, new[] { new PointF(10, 20), new PointF(10, 14.5f), new PointF(14, 14.5f), new PointF(14, 20) });
                break;
            case Glyph.Star: {
                // Ten vertices alternate between outer radius 8.5 and inner radius 3.8, every 36
                // degrees, starting straight up; i = 0 gives (12, 4.1). The centre is at y 12.6,
                // slightly below the grid centre.
                var pts = new PointF[10];
                for (int i = 0; i < 10; i++) {
                    float rr = i % 2 == 0 ? 8.5f : 3.8f;
                    double a = i * (Math.PI / 5) - Math.PI / 2;
                    pts[i] = new PointF(12 + rr * (float)Math.Cos(a), 12.6f + rr * (float)Math.Sin(a));
                }
                g.DrawPolygon(pen, pts);
                break;
            }
            case Glyph.Download:
                g.DrawLine(pen, 12, 4, 12, 15);
                g.DrawLines(pen, new[] { new PointF(7.5f, 10.5f), new PointF(12, 15), new PointF(16.5f, 10.5f) });
                g.DrawLines(pen, new[] { new PointF(5, 16), new PointF(5, 19.5f), new PointF(19, 19.5f), new PointF(19, 16) });
                break;
            case Glyph.Menu:
                // Three filled dots of diameter 3.2, centred on x = 12 at y 6, 12 and 18.
                foreach (float yy in new[] { 6f, 12f, 18f }) g.FillEllipse(brush, 10.4f, yy - 1.6f, 3.2f, 3.2f);
                break;
            case Glyph.Plus:
                g.DrawLine(pen, 12, 5, 12, 19);
                g.DrawLine(pen, 5, 12, 19, 12);
                break;
            case Glyph.Close:
                g.DrawLine(pen, 7, 7, 17, 17);
                g.DrawLine(pen, 17, 7, 7, 17);
                break;
            case Glyph.Lock:
                // The lock body is a filled rounded rectangle; the shackle is the upper half of an
                // 8x9 ellipse with short straight legs running down into the body.
                using (var body = Theme.Round(new RectangleF(5, 10.5f, 14, 10), 2.5f)) g.FillPath(brush, body);
                g.DrawArc(pen, 8, 4, 8, 9, 180, 180);
                g.DrawLine(pen, 8, 8.5f, 8, 11);
                g.DrawLine(pen, 16, 8.5f, 16, 11);
                break;
            case Glyph.Info:
                g.DrawEllipse(pen, 4, 4, 16, 16);
                g.DrawLine(pen, 12, 11, 12, 16);
                g.FillEllipse(brush, 10.9f, 6.9f, 2.2f, 2.2f);
                break;
            case Glyph.Search:
                g.DrawEllipse(pen, 4.5f, 4.5f, 11, 11);
                g.DrawLine(pen, 14, 14, 19.5f, 19.5f);
                break;
            case Glyph.Shield:
                // The Galrodor shield mark with a check.
                using (var path = new GraphicsPath()) {
                    path.AddLine(12, 3, 19.5f, 6);
                    path.AddBezier(19.5f, 6, 19.5f, 14, 16.5f, 18.5f, 12, 21);
                    path.AddBezier(12, 21, 7.5f, 18.5f, 4.5f, 14, 4.5f, 6);
                    path.CloseFigure();
                    // The shield is filled with the ink colour at alpha 60, then outlined at full
                    // colour, before the check is stroked over it.
                    using var fill = new SolidBrush(Color.FromArgb(60, c));
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                g.DrawLines(pen, new[] { new PointF(8.8f, 12), new PointF(11.2f, 14.4f), new PointF(15.4f, 9.6f) });
                break;
            case Glyph.Warn:
                // Warning triangle with an exclamation mark.
                g.DrawPolygon(pen, new[] { new PointF(12, 4), new PointF(20.5f, 19.5f), new PointF(3.5f, 19.5f) });
                g.DrawLine(pen, 12, 9.5f, 12, 13.5f);
                g.FillEllipse(brush, 10.9f, 15.4f, 2.2f, 2.2f);
                break;
        }
        g.Restore(st);
    }
}

// Round (or rounded-square), flat, transparent toolbar button: vector glyph with a hover/pressed fill.
internal class IconButton : Control {
    Glyph _glyph;
    Color? _ink;
    /// <summary>
    /// Pointer state; both flags are cleared when the pointer leaves.
    /// </summary>
    bool _hover, _down;
    public bool MutedInk, Square;
    public Glyph Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }
    public Color? InkOverride { get => _ink; set { _ink = value; Invalidate(); } }
    /// <summary>
    /// Resolved at read time: an override wins, otherwise Muted or Fg from the active palette.
    /// Setting Ink writes the same field as InkOverride but does not invalidate.
    /// </summary>
    public Color Ink { get => _ink ?? (MutedInk ? Theme.Muted : Theme.Fg); set => _ink = value; }
    public IconButton(Glyph g, string? tip) {
        _glyph = g;
        Size = new Size(36, 36);
        Cursor = Cursors.Hand;
        Margin = new Padding(2, 0, 2, 0);
        // User painting with double buffering, a transparent back colour, and a repaint on every
        // resize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        AccessibleName = tip; AccessibleRole = AccessibleRole.PushButton;
        // The tooltip is created only when a tip is given; AccessibleName takes the tip as it is,
        // null included.
        if (tip != null) new ToolTip().SetToolTip(this, tip);
    }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears pressed too, so a press dragged off the button is not drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button shows the pressed state, while any button release clears it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaint(PaintEventArgs e) {
        // Must run before any colour is read, so Ink and the fills come from the owning form's
        // palette.
        Theme.Use(this);
        var g = e.Graphics; Theme.Hq(g);
        // The half-pixel inset keeps the antialiased edge inside the control.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        if (Enabled && (_hover || _down)) {
            using var b = new SolidBrush(_down ? Theme.Pressed : Theme.Hover);
            // Square buttons get a rounded rectangle of radius 8; the rest get an ellipse filling
            // the rect.
            if (Square) { using var path = Theme.Round(rect, 8); g.FillPath(b, path); }
            else g.FillEllipse(b, rect);
        }
        // Disabled buttons draw no hover fill and use the muted colour at alpha 90.
        var color = Enabled ? Ink : Color.FromArgb(90, Theme.Muted);
        // The glyph fills the middle half: a 36-pixel button gives pad 9 and an 18x18 box, nudged
        // down half a pixel while pressed.
        float pad = Width * 0.25f;
        Icons.Draw(g, _glyph, new RectangleF(pad, pad + (_down ? 0.5f : 0), Width - pad * 2, Height - pad * 2), color);
    }
}

// Galrodor Shield pill: protection count + status, Galrodor Desktop shield glyph.
internal class ShieldPill : Control {
    int _count;
    bool _hover, _down;
    bool _off;
    /// <summary>
    /// Both setters repaint only when the value changes.
    /// </summary>
    public int Count { get => _count; set { if (_count != value) { _count = value; Invalidate(); } } }
    public bool Off { get => _off; set { if (_off != value) { _off = value; Invalidate(); } } }
    public ShieldPill() {
        Size = new Size(68, 36);
        Cursor = Cursors.Hand;
        Margin = new Padding(4, 0, 4, 0);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        AccessibleName = "Galrodor Shield";
        Font = new Font(Theme.UiFont, 9.5f, FontStyle.Bold);
        new ToolTip().SetToolTip(this, "Galrodor Shield — trackers & ads blocked on this page");
    }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Unlike IconButton, any mouse button shows the pressed state.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaint(PaintEventArgs e) {
        Theme.Use(this);
        var g = e.Graphics; Theme.Hq(g);
        // At the default height of 36 the pill body is 30.5 high, starting at y 2.5; a radius of
        // half the height gives fully round ends.
        var rect = new RectangleF(0.5f, 2.5f, Width - 1.5f, Height - 5.5f);
        using (var path = Theme.Round(rect, rect.Height / 2)) {
            using (var b = new SolidBrush(_down ? Theme.Pressed : (_hover ? Theme.PillHover : Theme.Pill)))
            using (var border = new Pen(Color.FromArgb(_count > 0 ? 110 : 60, Theme.Accent))) {
                g.FillPath(b, path);
                g.DrawPath(border, path);
            }
        }
        // Galrodor shield mark + status badge. When off for this page, the badge turns muted
        // and the mark gets a strike — the grey shield IS "protection is off".
        float iconSide = rect.Height - 10;
        // iconSide is 20.5 at height 36, and the icon is placed 8 in from the left and 5 down.
        var iconRect = new RectangleF(rect.X + 8, rect.Y + 5, iconSide, iconSide);
        Icons.Draw(g, Glyph.Shield, iconRect, _off ? Theme.Muted : Theme.Accent, 1.8f);
        // When off, a muted line runs from the icon's lower left to its upper right, inset by 2.
        if (_off) using (var strike = new Pen(Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(strike, iconRect.X + 2, iconRect.Bottom - 2, iconRect.Right - 2, iconRect.Y + 2);
        // Counts above 999 show as "999+"; when off, "OFF" replaces the number.
        string txt = _off ? "OFF" : (_count > 999 ? "999+" : _count.ToString());
        var sz = g.MeasureString(txt, Font);
        // The badge is the text width plus 6, at least 20 wide and 18 high, centred vertically.
        float bw = Math.Max(sz.Width + 6, 20), bh = 18;
        var badge = new RectangleF(rect.X + 8 + iconSide + 5, rect.Y + (rect.Height - bh) / 2, bw, bh);
        using (var bp = Theme.Round(badge, bh / 2))
        using (var bb = new SolidBrush(!_off && _count > 0 ? Theme.Amber : Theme.Border)) g.FillPath(bb, bp);
        using (var tb = new SolidBrush(!_off && _count > 0 ? Theme.Frame : Theme.Muted))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(txt, Font, tb, badge, sf);
        // The width follows the badge: a 20-wide badge at height 36 starts at 34 and ends at 54,
        // giving 63. Changing Width resizes the control and, with ResizeRedraw, paints again; the
        // second pass computes the same width and stops.
        int w = (int)(badge.Right + 9);
        if (Width != w) Width = w;
    }
}
