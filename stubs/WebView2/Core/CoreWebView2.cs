// Stand-in for Microsoft's WebView2 (package Microsoft.Web.WebView2), which can't run here: it needs
// Windows' Edge WebView2 runtime. It loads documents but renders nothing and runs no script.
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Loads a document from a mapped folder, over HTTP(S) with the profile's cookies, or about:blank as empty, and raises the
/// real engine's events for it on the UI thread after the call that started it returns. Members marked internal play the
/// page's side for the tests.
/// </summary>
public class CoreWebView2
{
    static readonly Regex Tag = new(@"<(\w+)\b([^>]*)>"), Title = new(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    readonly SynchronizationContext _ui;
    readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
    readonly List<(Regex Uri, CoreWebView2WebResourceContext Context)> _filters = new();
    /// <summary>The back-forward list: each entry's address, and its markup when it came from NavigateToString.</summary>
    readonly List<(string Uri, string Html)> _history = new();
    int _pos = -1;
    CancellationTokenSource _load;
    bool _closed;

    internal CoreWebView2(CoreWebView2Environment env, CoreWebView2ControllerOptions options, SynchronizationContext ui)
    {
        _ui = ui;
        Profile = env.Profile(options);
        CookieManager = new(Profile);
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; }
    public CoreWebView2CookieManager CookieManager { get; }
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<object> HistoryChanged;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }   // never raised: no page opens a window

    // ---- what the tests read
    /// <summary>From Navigate (or a history move) until that load's NavigationCompleted.</summary>
    internal bool IsLoading { get; private set; }
    internal readonly List<string> PostedMessages = new(), ExecutedScripts = new(), DocumentCreatedScripts = new();
    /// <summary>Every WebResourceRequested raised, with the status of the response the host set (null: none).</summary>
    internal readonly List<(string Uri, CoreWebView2WebResourceContext Context, int? Status)> ResourceRequests = new();

    // ---- the page's side, raised at once on the caller's thread
    /// <summary>The current page posts a message (chrome.webview.postMessage).</summary>
    internal void PostWebMessageFromPage(string json) => Fire(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(Source, json));

    /// <summary>The current page asks for a permission; await the result's Done before reading State.</summary>
    internal CoreWebView2PermissionRequestedEventArgs RequestPermission(CoreWebView2PermissionKind kind, bool userInitiated = true)
    {
        var e = new CoreWebView2PermissionRequestedEventArgs(Source, kind, userInitiated);
        Fire(PermissionRequested, e);
        return e;
    }

    // ---- navigation
    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
        Start(uri, null, null);
    }

    public void NavigateToString(string htmlContent) => Start("about:blank", htmlContent, null);

    /// <summary>Cancels the load in progress: its NavigationCompleted reports OperationCanceled.</summary>
    public void Stop() => _load?.Cancel();

    internal bool CanGoBack => _pos > 0;
    internal bool CanGoForward => _pos < _history.Count - 1;
    internal void GoBack() { if (CanGoBack) Load(_pos - 1); }
    internal void GoForward() { if (CanGoForward) Load(_pos + 1); }
    internal void Reload() { if (_pos >= 0) Load(_pos); }
    void Load(int entry) => Start(_history[entry].Uri, _history[entry].Html, entry);

    /// <summary>The control is gone: no more events.</summary>
    internal void Close() { _closed = true; _load?.Cancel(); }

    void Start(string uri, string html, int? entry)
    {
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        IsLoading = true;
        _ui.Post(async _ => await Run(uri, html, entry, cts), null);
    }

    async Task Run(string url, string html, int? entry, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        var headers = new CoreWebView2HttpRequestHeaders();
        var doc = html;
        CoreWebView2WebErrorStatus? error = null;
        bool httpOk = true;
        for (int hop = 0; ; hop++)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(url, hop > 0, headers);
            Fire(NavigationStarting, start);
            if (start.Cancel || ct.IsCancellationRequested) { Completed(cts, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            if (doc != null) break;
            var u = new Uri(url);
            if (u.Scheme == "about") doc = "";
            else if (_folders.TryGetValue(u.Host, out var dir))
            {
                var file = Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                if (File.Exists(file)) doc = File.ReadAllText(file); else error = CoreWebView2WebErrorStatus.Unknown;
            }
            else if (u.Scheme is "http" or "https")
            {
                try
                {
                    using var r = await Fetch(u, headers, ct);
                    if ((int)r.StatusCode is >= 300 and < 400 && r.Headers.Location is { } to)
                    {
                        if (hop < 10) { url = new Uri(u, to).AbsoluteUri; continue; }
                        error = CoreWebView2WebErrorStatus.RedirectFailed;
                    }
                    else { httpOk = (int)r.StatusCode < 400; doc = await r.Content.ReadAsStringAsync(); }
                }
                catch (Exception x) { error = Status(x); }
            }
            else error = CoreWebView2WebErrorStatus.Unknown;
            break;
        }
        if (ct.IsCancellationRequested) { Completed(cts, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }

        // A failed load still commits (the real engine shows its error page at that address), with no document.
        doc = error == null ? doc : "";
        Source = url;
        if (entry == null) { _history.RemoveRange(_pos + 1, _history.Count - _pos - 1); _history.Add(default); }
        _pos = entry ?? _history.Count - 1;
        _history[_pos] = (url, html);
        Fire(SourceChanged, new CoreWebView2SourceChangedEventArgs());
        Fire(HistoryChanged, (object)null);
        RequestResources(url, doc);
        var t = Title.Match(doc);
        var title = t.Success && WebUtility.HtmlDecode(t.Groups[1].Value).Trim() is { Length: > 0 } s ? s : url;
        if (title != DocumentTitle) { DocumentTitle = title; Fire(DocumentTitleChanged, (object)null); }
        if (error == null) Fire(DOMContentLoaded, new CoreWebView2DOMContentLoadedEventArgs());
        Completed(cts, error == null && httpOk, error ?? CoreWebView2WebErrorStatus.Unknown);
    }

    async Task<HttpResponseMessage> Fetch(Uri u, CoreWebView2HttpRequestHeaders headers, CancellationToken ct)
    {
        var sent = new Dictionary<string, string>(headers.All, StringComparer.OrdinalIgnoreCase);
        var cookie = string.Join("; ", Profile.CookiesFor(u).Select(c => c.Name + "=" + c.Value));
        if (cookie.Length > 0) sent["Cookie"] = cookie;
        var req = new HttpRequestMessage(HttpMethod.Get, u.GetLeftPart(UriPartial.Query));   // a browser never sends the #fragment
        foreach (var h in sent) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        var r = await Profile.Http.SendAsync(req, ct);
        if (r.Headers.TryGetValues("Set-Cookie", out var set)) foreach (var s in set) Profile.SetCookie(u, s);
        return r;
    }

    /// <summary>The WebErrorStatus that fits a failed request (Mono's HttpClient fails with a SocketException or, for TLS, an AuthenticationException).</summary>
    static CoreWebView2WebErrorStatus Status(Exception x)
    {
        for (var e = x; e != null; e = e.InnerException)
            switch (e)
            {
                case OperationCanceledException: return CoreWebView2WebErrorStatus.Timeout;   // HttpClient's own timeout; Stop is seen apart
                case SocketException s:
                    return s.SocketErrorCode switch
                    {
                        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => CoreWebView2WebErrorStatus.HostNameNotResolved,
                        SocketError.ConnectionRefused => CoreWebView2WebErrorStatus.CannotConnect,
                        SocketError.ConnectionReset => CoreWebView2WebErrorStatus.ConnectionReset,
                        SocketError.TimedOut => CoreWebView2WebErrorStatus.Timeout,
                        SocketError.HostUnreachable or SocketError.NetworkUnreachable => CoreWebView2WebErrorStatus.ServerUnreachable,
                        _ => CoreWebView2WebErrorStatus.ConnectionAborted
                    };
                case AuthenticationException: return CoreWebView2WebErrorStatus.CannotConnect;
            }
        return CoreWebView2WebErrorStatus.ConnectionAborted;
    }

    /// <summary>WebResourceRequested for each src and stylesheet href in the document that a filter covers.</summary>
    void RequestResources(string url, string doc)
    {
        foreach (Match m in Tag.Matches(doc))
        {
            var tag = m.Groups[1].Value.ToLowerInvariant();
            var sheet = tag == "link" && (Attr(m.Groups[2].Value, "rel") ?? "").IndexOf("stylesheet", StringComparison.OrdinalIgnoreCase) >= 0;
            var src = sheet ? Attr(m.Groups[2].Value, "href") : tag == "link" ? null : Attr(m.Groups[2].Value, "src");
            if (src == null || !Uri.TryCreate(new Uri(url), src, out var abs) || !abs.Scheme.StartsWith("http")) continue;
            var ctx = sheet ? CoreWebView2WebResourceContext.Stylesheet : tag switch
            {
                "script" => CoreWebView2WebResourceContext.Script,
                "img" => CoreWebView2WebResourceContext.Image,
                "audio" or "video" or "source" => CoreWebView2WebResourceContext.Media,
                _ => CoreWebView2WebResourceContext.Other
            };
            if (!_filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == ctx) && f.Uri.IsMatch(abs.AbsoluteUri))) continue;
            var e = new CoreWebView2WebResourceRequestedEventArgs(abs.AbsoluteUri, ctx);
            Fire(WebResourceRequested, e);
            ResourceRequests.Add((abs.AbsoluteUri, ctx, e.Response?.StatusCode));
        }
    }

    static string Attr(string attrs, string name)
    {
        var m = Regex.Match(attrs, @"(?<![\w-])" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value) : null;
    }

    void Completed(CancellationTokenSource cts, bool ok, CoreWebView2WebErrorStatus status)
    {
        if (cts == _load) IsLoading = false;
        Fire(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(ok, status));
    }

    void Fire<T>(EventHandler<T> handler, T e) { if (!_closed) handler?.Invoke(this, e); }

    // ---- the rest the host calls
    /// <summary>A pattern with * wildcards over the whole address, and a context (All covers every one).</summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
        _filters.Add((new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), ResourceContext));

    /// <summary>https://hostName/path loads folderPath/path (query ignored); accessKind is kept out of play, as no page loads anything.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _folders[hostName] = folderPath;

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        DocumentCreatedScripts.Add(javaScript);
        return DocumentCreatedScripts.Count.ToString();
    }

    /// <summary>Kept; there is no script engine, so the result is always "null".</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        ExecutedScripts.Add(javaScript);
        return "null";
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => PostedMessages.Add(webMessageAsJson);

    /// <summary>A small window listing the files in the profile's download folder.</summary>
    public void OpenDefaultDownloadDialog()
    {
        var dir = Profile.DefaultDownloadFolderPath;
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        if (Directory.Exists(dir)) list.Items.AddRange(Directory.GetFiles(dir).Select(Path.GetFileName).ToArray<object>());
        var f = new Form { Text = "Downloads", Width = 360, Height = 300, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false };
        f.Controls.Add(list);
        f.Show();
    }
}
