namespace ZenviFen;

/// <summary>What the About dialog shows and the two things it can ask of its host.</summary>
internal sealed class AboutInfo {
    /// <summary>
    /// Rules is shown as a count, and ReportsOn and IsPrivate are flags the dialog reads; none of
    /// them is checked here.
    /// </summary>
    public string Version, Engine, Arch;
    public bool ReportsOn, IsPrivate;
    public int Rules;
    /// <summary>Set by the dialog after a completed check.</summary>
    public DateTime? LastCheckUtc;
    public Func<IWin32Window, Task<string>> CheckForUpdates;
    public Func<Task<WhatsNew>> WhatsNew;
}

/// <summary>
/// NewerAvailable defaults to false, so a result built from only a title and body never announces
/// an update.
/// </summary>
internal sealed record WhatsNew(string Title, string Body, bool NewerAvailable = false);

// The About dialog's painted button: primary is filled with the accent, secondary is an outline.
internal class AboutButton : Control {
    readonly Palette _p;
    readonly bool _primary;
    bool _hover;
    Glyph? _glyph;
    public Glyph? Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }
    public AboutButton(Palette p, bool primary) {
        _p = p; _primary = primary;
        Cursor = Cursors.Hand;
        // SupportsTransparentBackColor must be set before BackColor becomes Transparent, or
        // WinForms throws. Selectable lets the button take focus, so the Enter and Space handling
        // in OnKeyDown can run.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
    }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    /// <summary>
    /// Enter and Space raise Click because the control paints itself and gets no native button
    /// keyboard behaviour.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode is Keys.Enter or Keys.Space) OnClick(EventArgs.Empty); base.OnKeyDown(e); }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; Theme.Hq(g);
        // The half-pixel inset puts the one-pixel outline on pixel centres, and the 1.5 reduction
        // keeps its right and bottom edges inside the control.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        var ink = !Enabled ? _p.Muted : _primary ? _p.Frame : _p.Fg;
        using (var path = Theme.Round(rect, rect.Height / 2)) {
            if (_primary) {
                using var b = new SolidBrush(!Enabled ? _p.Pill : _hover ? Color.FromArgb(220, _p.Accent) : _p.Accent);
                g.FillPath(b, path);
            } else {
                if (_hover) { using var b = new SolidBrush(_p.Hover); g.FillPath(b, path); }
                using var pen = new Pen(_p.Border);
                g.DrawPath(pen, path);
            }
        }
        var text = new Rectangle(0, 0, Width, Height);
        if (_glyph is { } gl) {
            // The glyph, a 6px gap and the text are centred as one group. For Width 120, Height 32
            // and text 50 wide: side 16, x = (120-16-6-50)/2 = 24, and the text starts at 46.
            int side = Height / 2, tw = TextRenderer.MeasureText(Text, Font).Width, x = (Width - side - 6 - tw) / 2;
            Icons.Draw(g, gl, new RectangleF(x, (Height - side) / 2f, side, side), ink, 2.2f);
            text = new Rectangle(x + side + 6, 0, tw, Height);
        }
        TextRenderer.DrawText(g, Text, Font, text, ink, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }
}

// The About dialog's link: accent text, underlined on hover.
internal class AboutLink : Control {
    readonly Palette _p;
    bool _hover;
    public AboutLink(Palette p) {
        _p = p;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
    }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
        // The underlined font exists only while hovered and is disposed after this paint. A null
        // in the using is skipped.
        using var f = _hover ? new Font(Font, Font.Style | FontStyle.Underline) : null;
        TextRenderer.DrawText(e.Graphics, Text, f ?? Font, ClientRectangle, _p.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }
}
