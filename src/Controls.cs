using System.Drawing.Drawing2D;

namespace ZenviFen;

internal enum Glyph { Back, Forward, Reload, Stop, Home, Star, Download, Menu, Plus, Close, Lock, Info, Search, Shield, Warn }

/// <summary>A window that carries its own palette; Theme.Use reads it before a control paints.</summary>
public interface IThemed { Palette Palette { get; } }

// TextBox with a muted hint while it is empty and unfocused (net48's and Mono's TextBox have none).
internal class HintTextBox : TextBox {
    /// <summary>
    /// The hint is never null because the setter turns null into "", so the Length test below is
    /// always safe.
    /// </summary>
    string _hint = "";
    public string PlaceholderText { get => _hint; set { _hint = value ?? ""; Invalidate(); } }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    /// <summary>
    /// The TextBox paints natively, so the hint is drawn after base handling of WM_PAINT, on top of
    /// it. It is drawn only when the box is empty, unfocused and has a hint.
    /// </summary>
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        const int WM_PAINT = 0x000F;
        if (m.Msg != WM_PAINT || Text.Length > 0 || Focused || _hint.Length == 0) return;
        // A native paint message carries no PaintEventArgs, hence a Graphics of its own.
        using var g = CreateGraphics();
        TextRenderer.DrawText(g, _hint, Font, ClientRectangle, Theme.Muted, BackColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

// The toolbar's address field: site glyph, text box and bookmark star in one rounded pill.
internal class AddressPill : Control {
    Glyph _site = Glyph.Home;
    /// <summary>
    /// The box has no border because the pill draws the outline around it.
    /// </summary>
    public readonly HintTextBox Box = new() { BorderStyle = BorderStyle.None };
    public readonly IconButton Star = new(Glyph.Star, "Bookmark this page (Ctrl+D)") { Size = new Size(30, 30) };
    public Glyph SiteGlyph { get => _site; set { if (_site != value) { _site = value; Invalidate(); } } }
    public AddressPill() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Box.Font = new Font(Theme.UiFont, 10.5f);
        // A focus change in the box repaints the pill, so its outline switches between Accent and
        // Border.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Controls.Add(Box);
        Controls.Add(Star);
    }
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // The star sits 4px from the right edge. The box starts at 38, past the 16px site glyph at
        // x 14, and ends 6px before the star, never narrower than 10. For Width 400: Star.Left
        // 366, box from 38 to 360.
        Star.Location = new Point(Width - Star.Width - 4, (Height - Star.Height) / 2);
        Box.SetBounds(38, (Height - Box.PreferredHeight) / 2, Math.Max(10, Star.Left - 44), Box.PreferredHeight);
    }
    protected override void OnPaint(PaintEventArgs e) {
        // Theme.Use must run first so the Theme colours read below come from this window's
        // palette.
        Theme.Use(this);
        var g = e.Graphics; Theme.Hq(g);
        // The box colours are synced at paint time, so a palette change reaches the box on the
        // pill's next repaint.
        if (Box.BackColor != Theme.Pill) Box.BackColor = Theme.Pill;
        if (Box.ForeColor != Theme.Fg) Box.ForeColor = Theme.Fg;
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var path = Theme.Round(rect, rect.Height / 2))
        using (var b = new SolidBrush(Theme.Pill))
        using (var border = new Pen(Box.Focused ? Theme.Accent : Theme.Border)) {
            g.FillPath(b, path);
            g.DrawPath(border, path);
        }
        // Lock draws in Accent and Warn in Amber. Every other site glyph is Muted.
        var ink = _site == Glyph.Lock ? Theme.Accent : _site == Glyph.Warn ? Theme.Amber : Theme.Muted;
        Icons.Draw(g, _site, new RectangleF(14, (Height - 16) / 2f, 16, 16), ink, 1.8f);
    }
}

// One tab in the strip: the page title, ellipsed, and a close ×.
internal class TabButton : Control {
    bool _active, _hover;
    public event EventHandler CloseClicked;
    public bool Active { get => _active; set { if (_active != value) { _active = value; Invalidate(); } } }
    /// <summary>
    /// The close box is a 20px square ending 8px from the right edge, vertically centred.
    /// </summary>
    Rectangle CloseBox => new(Width - 28, (Height - 20) / 2, 20, 20);
    public TabButton() {
        Size = new Size(220, 36);
        Margin = new Padding(0, 0, 4, 0);
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // A tab takes no keyboard focus, so closing it never leaves the window without a focused control.
        SetStyle(ControlStyles.Selectable, false);
        Font = new Font(Theme.UiFont, 9f);
        Text = "New Tab";
    }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>A left click on the × closes the tab and is not passed on as a click that would select it.</summary>
    protected override void OnMouseClick(MouseEventArgs e) {
        if (e.Button == MouseButtons.Left && CloseBox.Contains(e.Location)) { CloseClicked?.Invoke(this, EventArgs.Empty); return; }
        base.OnMouseClick(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Theme.Use(this);
        var g = e.Graphics; Theme.Hq(g);
        // Without a transparent back colour and with AllPaintingInWmPaint, nothing erases the
        // corners outside the rounded path, so the whole tab is cleared first.
        g.Clear(BackColor);
        // The rect keeps the full Height, so its lower edge runs half a pixel past the control and
        // is clipped.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height);
        using (var path = Theme.Round(rect, 8, 8, 0, 0))
        using (var b = new SolidBrush(_active ? Theme.Bar : _hover ? Theme.Hover : Theme.TabIdle))
            g.FillPath(b, path);
        // The title ends 4px before the close box. At the default 220 width the box starts at 192,
        // so the text spans 12 to 188.
        var textRect = new Rectangle(12, 0, CloseBox.Left - 16, Height);
        TextRenderer.DrawText(g, Text, Font, textRect, _active ? Theme.Fg : Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        Icons.Draw(g, Glyph.Close, CloseBox, Theme.Muted, 1.8f);
    }
}

// The violet "Private" pill at the start of a private window's tab strip.
internal class PrivateBadge : Control {
    public PrivateBadge() {
        Size = new Size(84, 30);
        Margin = new Padding(0, 3, 8, 0);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Font = new Font(Theme.UiFont, 9f, FontStyle.Bold);
        Text = "Private";
    }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; Theme.Hq(g);
        // The badge always uses the private palette, whatever the window's own palette is.
        var p = Palette.Private();
        // The pill is inset 2.5px top and bottom; at the 30px height it is 25px tall.
        var rect = new RectangleF(0.5f, 2.5f, Width - 1.5f, Height - 5f);
        using (var path = Theme.Round(rect, rect.Height / 2))
        using (var b = new SolidBrush(p.AccentDeep)) g.FillPath(b, path);
        // The lock is a square of the pill height minus 10, and the text starts one pill height
        // in, to the right of it.
        Icons.Draw(g, Glyph.Lock, new RectangleF(rect.X + 9, rect.Y + 5, rect.Height - 10, rect.Height - 10), Color.White, 1.8f);
        TextRenderer.DrawText(g, Text, Font, Rectangle.Round(new RectangleF(rect.X + rect.Height, rect.Y, rect.Width - rect.Height - 6, rect.Height)), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }
}
