// Stand-in for Microsoft's WebView2 (package Microsoft.Web.WebView2), which can't run here: it needs
// Windows' Edge WebView2 runtime. The WinForms control: no rendering, it paints the document's title and address.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>Paints DefaultBackgroundColor with the document's title and address where the page would be.</summary>
public class WebView2 : Control
{
    Color _background = Color.White;

    public WebView2() => SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get => _background; set { _background = value; Invalidate(); } }
    public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;
    public bool CanGoForward => CoreWebView2?.CanGoForward ?? false;
    public void GoBack() => CoreWebView2?.GoBack();
    public void GoForward() => CoreWebView2?.GoForward();
    public void Reload() => CoreWebView2?.Reload();

    /// <summary>Creates the CoreWebView2 on the calling (UI) thread, whose context then carries all its events.</summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = new CoreWebView2(environment, controllerOptions, SynchronizationContext.Current);
        CoreWebView2.SourceChanged += (_, _) => Invalidate();
        CoreWebView2.DocumentTitleChanged += (_, _) => Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(_background);
        var ink = _background.GetBrightness() < 0.5f ? Color.White : Color.Black;
        using var big = new Font(Font.FontFamily, 16f, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.DocumentTitle, big, new Point(24, 24), ink, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source, Font, new Point(24, 60), Color.Gray, TextFormatFlags.NoPrefix);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
