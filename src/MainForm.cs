/*
 * Runs one browser window: Windows Forms chrome (tab strip, toolbar with address box and
 * suggestion list, bookmark bar) around a content panel that holds one WebView2 control per tab,
 * with only the selected tab's control visible. Every window awaits a single process-wide WebView2
 * environment. Each tab wires its request filter, navigation rewrites, permission prompts and page
 * messages back into this form's shared settings, history, allowlist, bookmarks and permissions.
 * Built-in pages served from a virtual host call HandlePageCmd over WebMessage and get a reply
 * tagged with the request id. A private window keeps history and permissions in memory, and the
 * last private window to close clears the private profile before it really closes.
 */
using Microsoft.Web.WebView2.Core;
using Galrodor.Core;
using Galrodor.Filter;

namespace ZenviFen;

/// <summary>Browser window. <paramref name="isPrivate"/> true = a "New private window": its own in-memory WebView2 profile, nothing written to disk, wiped entirely when the last private window closes.</summary>
public class MainForm : Form, IThemed
{
    /// <summary>
    /// Fixed at construction. IsLastNormalWindow reads it on the other open windows so that private
    /// windows never count as normal ones.
    /// </summary>
    public readonly bool IsPrivate;

    /// <summary>
    /// The palette this window draws with. A normal window replaces it when the system theme
    /// changes; a private window keeps the private palette for its whole life.
    /// </summary>
    private Palette _pal;
    /// <summary>
    /// Static, so every window in the process awaits the same environment task. The first InitAsync
    /// that reaches the null check creates it.
    /// </summary>
    static Task<CoreWebView2Environment> s_env;
    /// <summary>
    /// Also used as a sentinel. NewTab compares the requested URL against it and renders the
    /// built-in start page with NavigateToString instead of navigating.
    /// </summary>
    const string NewTabUrl = "about:blank";

    // virtual host for built-in pages (settings/history). The pages are static
    // HTML + JS, served straight from disk; all actions go through WebMessage so
    // the data section stays outside the WebView2 profile (exfiltratable only
    // through this form, not by any page script).
    internal const string PagesHost = "browser.galrodor.internal";
    /// <summary>
    /// Used as a prefix test. Pages under this origin are exempt from the shield, and OnPageMessage
    /// answers only messages whose source starts with it.
    /// </summary>
    internal const string PagesOrigin = "https://" + PagesHost + "/";
    Settings _set = new();
    HistoryStore _history;
    Allowlist _allow;
    BookmarkStore _bm;
    /// <summary>
    /// URLs of closed tabs, popped newest first by ReopenClosed.
    /// </summary>
    readonly ClosedTabs _closed = new();
    /// <summary>
    /// Set by the first close attempt on the window. From then on CloseTab stops pushing URLs onto
    /// _closed.
    /// </summary>
    bool _closing;
    CoreWebView2Environment _env;
    /// <summary>
    /// Falls back to a fixed search page when the homepage setting is empty or whitespace.
    /// </summary>
    string Home => string.IsNullOrWhiteSpace(_set.Homepage) ? "https://duckduckgo.com/" : _set.Homepage;
    string SettingsFile => Path.Combine(Shield.DataDir, "settings.json");
    string SessionFile => Path.Combine(Shield.DataDir, "session.json");
    /// <summary>
    /// Fires every 15000 ms, that is every 15 s. Only InitMainAsync starts it, so a private
    /// window's timer never ticks.
    /// </summary>
    System.Windows.Forms.Timer _saveTimer = new() { Interval = 15000 };
    readonly ToolTip _bmTip = new();

    Color Bg => _pal.Frame;
    Color Bar => _pal.Bar;
    Color Accent => _pal.Accent;
    Color Fg => _pal.Fg;
    FlowLayoutPanel _tabStrip = new() { Dock = DockStyle.Top, Height = 40, WrapContents = false, Padding = new Padding(8, 4, 0, 0), Margin = Padding.Empty };
    Panel _toolbar = new() { Dock = DockStyle.Top, Height = 52 };
    FlowLayoutPanel _bookmarkBar = new() { Dock = DockStyle.Top, Height = 32, WrapContents = false, Padding = new Padding(10, 2, 0, 4) };
    Panel _content = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    AddressPill _pill = new();
    /// <summary>
    /// The pill's inner text box. Every address-bar handler below, including the suggestion
    /// handlers, attaches to it.
    /// </summary>
    TextBox _address => _pill.Box;
    ShieldPill _shield = new();
    /// <summary>
    /// Kept as fields so UpdateNav can enable or disable back and forward, and the navigation
    /// handlers can swap the reload glyph to Stop and back.
    /// </summary>
    IconButton _back, _fwd, _reload;
    /// <summary>
    /// Passed to BookmarkStore.Open together with BookmarksFile; nothing else in this form touches
    /// it.
    /// </summary>
    string LegacyBookmarksFile => Path.Combine(Shield.DataDir, "bookmarks.json");
    string BookmarksFile => Path.Combine(Shield.DataDir, "bookmarks2.json");

    /// <summary>
    /// The order matches the tab strip. It is the order saved in the session snapshot and the order
    /// Ctrl+Tab cycles through.
    /// </summary>
    readonly List<Tab> _tabs = new();
    /// <summary>
    /// Null until the first tab is selected, which is why the handlers read it through ?. before
    /// using it.
    /// </summary>
    Tab _cur;
    readonly string _startUrl;
    /// <summary>
    /// _wipeDone and _exitCleared let the second, re-issued Close in OnClosingWindow pass straight
    /// through instead of repeating the wipe or the cookie clearing.
    /// </summary>
    bool _wipeDone;
    bool _exitCleared;
    SitePermissions _perm;
    /// <summary>
    /// Static, so an HTTP exception granted through the allowHttp page command applies to upgrades
    /// in every window of the process.
    /// </summary>
    static readonly HttpsOnly s_https = new();
    /// <summary>
    /// An owner-drawn list added to the form itself rather than to the toolbar, so it can overlay
    /// the page content. It stays hidden until there is more than one suggestion.
    /// </summary>
    readonly ListBox _sugg = new() { DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 34, BorderStyle = BorderStyle.FixedSingle, Visible = false, IntegralHeight = false, TabStop = false };
    /// <summary>
    /// Matches _sugg.Items index for index. DrawSuggestion, the mouse handlers and the arrow-key
    /// handler all index into it.
    /// </summary>
    List<Suggestion> _suggItems = new();
    /// <summary>
    /// While true, TextChanged does not call UpdateSuggest. It is set around programmatic edits of
    /// the address text.
    /// </summary>
    bool _suggSuppress;
    /// <summary>
    /// Length of the address text at the previous UpdateSuggest call. It is compared with the new
    /// length to tell forward typing from deleting.
    /// </summary>
    int _suggPrevLen;

    public MainForm(string startUrl, bool isPrivate = false)
    {
        // The start URL is only stored here. InitAsync decides later whether it opens, or whether
        // a session or the homepage does.
        _startUrl = startUrl;
        IsPrivate = isPrivate;
        // Theme.Active is a shared value that controls read while drawing. It is set before any
        // control is built so the whole window starts in this palette.
        _pal = isPrivate ? Palette.Private() : WinTheme.Current();
        Theme.Active = _pal;
        // WindowOpened counts this window. The matching WindowClosed in OnClosingWindow keeps the
        // count that decides which private window performs the wipe.
        if (isPrivate) { PrivateSession.Current.WindowOpened(); _tabStrip.Controls.Add(new PrivateBadge()); }
        Text = Brand;
        Width = 1280; Height = 840; BackColor = Bg; KeyPreview = true; DoubleBuffered = true;
        // DoubleBuffered is protected on Control, so reflection sets it on the three strips to
        // reduce flicker when they repaint.
        foreach (var pn in new Control[] { _tabStrip, _toolbar, _bookmarkBar })
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(pn, true);
        // If the icon resource is missing or unreadable, the window keeps the default icon.
        try { Icon = new Icon(typeof(MainForm).Assembly.GetManifestResourceStream("ZenviFen.app.ico")!); } catch { }
        BuildToolbar();
        // Docking lays controls out in the reverse of the order they were added. The tab strip,
        // added last, takes the top slot, followed by the toolbar and the bookmark bar. The Fill
        // content, added first, takes what remains.
        Controls.Add(_content);
        Controls.Add(_bookmarkBar);
        Controls.Add(_toolbar);
        Controls.Add(_tabStrip);
        KeyDown += OnKeys;
        // The data folder must exist before the settings load below and before any store reads or
        // writes its file.
        Directory.CreateDirectory(Shield.DataDir);
        _set = Json.Load<Settings>(SettingsFile);
        // The settings file is rewritten only when MigrateUpdateUrl reports that it changed
        // something.
        if (_set.MigrateUpdateUrl()) Json.Save(SettingsFile, _set);
        _pill.Box.PlaceholderText = "Search " + _set.EngineName + " or type a URL";
        // Engine setup runs asynchronously from Load, so the window can appear while the
        // environment and the tabs are still being created.
        Load += async (_, _) => await InitAsync();
        FormClosing += OnClosingWindow;
        // Only normal windows follow the system theme. Unsubscribing on close stops the static
        // event from keeping a closed form alive and calling into it.
        if (!isPrivate) { WinTheme.Changed += OnWinThemeChanged; FormClosed += (_, _) => WinTheme.Changed -= OnWinThemeChanged; }
        HandleCreated += (_, _) => WinTheme.ApplyTitleBar(this, _pal);
        ApplyTheme();
        // Each tick writes a session snapshot (clean = false) and the history. On close,
        // OnClosingWindow does the same with clean = true.
        _saveTimer.Tick += (_, _) => { SaveSession(false); SaveAll(); };
        FormClosed += (_, _) => { _saveTimer.Dispose(); _bmTip.Dispose(); };
    }

    /// <summary>
    /// Shown in the title bar after the page title, for example "Page — ZenviFen — Private".
    /// </summary>
    string Brand => IsPrivate ? "ZenviFen — Private" : "ZenviFen";

    // ---------------------------------------------------------------- themes
    public Palette Palette => _pal;

    /// <summary>
    /// Runs in two passes when work must finish before the window closes: it cancels the close,
    /// awaits the work, then re-issues Close. The flags set in the first pass make the second pass
    /// fall through. With two private windows open, the first to close sees Windows = 2, decrements
    /// the count and closes at once. The second sees 1 and wipes.
    /// </summary>
    async void OnClosingWindow(object sender, FormClosingEventArgs e)
    {
        _closing = true;
        if (IsPrivate)
        {
            if (_wipeDone || PrivateSession.Current.Windows > 1)
            {
                if (!_wipeDone) PrivateSession.Current.WindowClosed();
                _wipeDone = true;
                return;                                   // not the last private window: keep everything
            }
            // e.Cancel has to be set before the first await. The handler returns to Windows Forms
            // at that await, and the close decision is read at that moment.
            e.Cancel = true;                              // last window: wipe, THEN close
            _wipeDone = true;
            try
            {
                // Any tab that has an engine leads to the shared private profile. If no tab has
                // one, there is nothing to clear and the window still closes.
                var w = _tabs.Select(t => t.View.CoreWebView2).FirstOrDefault(x => x != null);
                if (w != null) await w.Profile.ClearBrowsingDataAsync();
            }
            catch { }
            PrivateSession.Current.WindowClosed();
            // Queued so that Close runs after this handler has returned. On that pass _wipeDone is
            // true, so the window closes without decrementing the count a second time.
            BeginInvoke(new Action(Close));
            return;
        }
        // Skipped on the second pass after clearing, so the session and history are written only
        // once.
        if (!_exitCleared) { SaveSession(true); SaveAll(); }
        // Cookies are cleared only when this is the last normal window. Other normal windows share
        // the same profile and would lose their cookies too.
        if (_set.ClearCookiesOnExit && !_exitCleared && IsLastNormalWindow)
        {
            e.Cancel = true;
            _exitCleared = true;
            await ClearOnExitAsync();
            BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Hands the palette refresh to this window's message loop. The IsDisposed guard covers
    /// notifications that arrive after the window has gone.
    /// </summary>
    void OnWinThemeChanged()
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(() => { _pal = WinTheme.Current(); ApplyTheme(); }));
    }

    /// <summary>
    /// Repaints every part of the chrome from _pal. Private windows skip the page color-scheme
    /// reset and keep the dark scheme that NewTab gave them.
    /// </summary>
    void ApplyTheme()
    {
        Theme.Active = _pal;
        BackColor = Bg;
        _tabStrip.BackColor = Bg;
        _toolbar.BackColor = Bar;
        _bookmarkBar.BackColor = Bar;
        foreach (Control c in _toolbar.Controls) c.BackColor = Bar;
        foreach (var t in _tabs)
        {
            t.Btn.BackColor = Bg;
            // A failure on one tab's profile is ignored, so the remaining tabs are still updated.
            try { if (t.View.CoreWebView2 != null && !IsPrivate) t.View.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto; } catch { }
        }
        WinTheme.ApplyTitleBar(this, _pal);
        // _bm is still null during the first call from the constructor, because bookmarks load
        // only in InitAsync.
        if (_bm != null) RenderBookmarks();
        InvalidateAll(this);
    }

    /// <summary>
    /// Invalidates c and all its descendants, so owner-drawn children pick up the new palette.
    /// </summary>
    static void InvalidateAll(Control c) { c.Invalidate(); foreach (Control k in c.Controls) InvalidateAll(k); }

    // The focused window's palette becomes the active one again.
    protected override void OnActivated(EventArgs e) { Theme.Active = _pal; base.OnActivated(e); }

    /// <summary>
    /// The base handler runs first. Either settings-change message then makes WinTheme.Poke
    /// re-check the system theme, even for broadcasts that WinTheme.Changed did not report.
    /// </summary>
    protected override void WndProc(ref Message m)       // also catch "stray" theme broadcasts
    {
        base.WndProc(ref m);
        const int WM_SETTINGCHANGE = 0x001A, WM_THEMECHANGED = 0x031A;
        if (m.Msg == WM_SETTINGCHANGE || m.Msg == WM_THEMECHANGED) WinTheme.Poke();
    }

    /// <summary>
    /// Creates a glyph button with its tooltip and click handler attached in one call.
    /// </summary>
    static IconButton Btn(Glyph g, string tip, EventHandler click)
    {
        var b = new IconButton(g, tip);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Builds a left navigation group, a right group laid out right to left, and a Fill middle
    /// panel holding the address pill. Because of reverse docking order, nav and right claim their
    /// edges first and the pill fills the width between them.
    /// </summary>
    void BuildToolbar()
    {
        var nav = new FlowLayoutPanel
        { Dock = DockStyle.Left, Width = 172, BackColor = Bar, Padding = new Padding(10, 8, 0, 0), WrapContents = false };
        _back = Btn(Glyph.Back, "Back (Alt+Left)", (_, _) => { if (_cur?.View.CanGoBack ?? false) _cur.View.GoBack(); });
        _fwd = Btn(Glyph.Forward, "Forward (Alt+Right)", (_, _) => { if (_cur?.View.CanGoForward ?? false) _cur.View.GoForward(); });
        _reload = Btn(Glyph.Reload, "Reload (F5)", (_, _) => {
            // The reload button reads its own glyph. NavigationStarting sets Stop for the current
            // tab, and completion or Select sets Reload, so one button both stops and reloads.
            if (_reload.Glyph == Glyph.Stop) _cur?.View.CoreWebView2?.Stop();
            else _cur?.View.Reload();
        });
        // Both stay disabled until UpdateNav sees history on the current tab.
        _back.Enabled = _fwd.Enabled = false;
        nav.Controls.AddRange(new Control[] {
            _back, _fwd, _reload,
            Btn(Glyph.Home, "Home", (_, _) => Navigate(Home)) });

        var right = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, Width = 170, BackColor = Bar,
            Padding = new Padding(0, 8, 10, 0), FlowDirection = FlowDirection.RightToLeft, WrapContents = false
        };
        right.Controls.Add(Btn(Glyph.Menu, "Menu", (s, _) => ShowMenu((Control)s)));
        right.Controls.Add(Btn(Glyph.Download, "Downloads (Ctrl+J)",
            (_, _) => _cur?.View.CoreWebView2?.OpenDefaultDownloadDialog()));
        _shield.Click += (_, _) => ShowShield();
        right.Controls.Add(_shield);

        var mid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 7, 10, 7), BackColor = Bar };
        _pill.Dock = DockStyle.Fill;
        _pill.Star.Click += (_, _) => AddBookmark();
        // Enter navigates to the arrow-picked suggestion if there is one, otherwise to the typed
        // text through Fix. Escape puts back the current page's address and returns focus to the
        // page. SuppressKeyPress stops the key from reaching the text box.
        _address.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Navigate(PickSuggestion() ?? _address.Text); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _address.Text = _cur?.View.CoreWebView2?.Source ?? ""; _cur?.View.Focus(); }
        };
        // While the box has focus the site glyph becomes a search glyph. Losing focus hands the
        // glyph back to UpdateSiteIcon.
        _address.GotFocus += (_, _) => _pill.SiteGlyph = Glyph.Search;
        _address.LostFocus += (_, _) => UpdateSiteIcon();
        mid.Controls.Add(_pill);
        // InitSuggest adds a second KeyDown handler to the same box after the one above, so on
        // Escape the address is restored first and the suggestion list is hidden second.
        InitSuggest();

        _toolbar.Controls.Add(mid);
        _toolbar.Controls.Add(right);
        _toolbar.Controls.Add(nav);
    }

    /// <summary>
    /// Reads back and forward availability from the current tab. It runs after navigation events,
    /// history changes and tab switches.
    /// </summary>
    void UpdateNav()
    {
        var wb = _cur?.View;
        _back.Enabled = wb?.CanGoBack ?? false;
        _fwd.Enabled = wb?.CanGoForward ?? false;
        UpdateSiteIcon();
    }

    void UpdateSiteIcon()               // lock for https, home for blank/about: pages, warning otherwise
    {
        // Returns early while the user is typing, so the search glyph shown on focus stays in
        // place.
        if (_address.Focused) return;
        var src = _cur?.View.CoreWebView2?.Source ?? "";
        _pill.SiteGlyph = src.StartsWith("https://") ? Glyph.Lock : src.Length == 0 || src.StartsWith("about:") ? Glyph.Home : Glyph.Warn;
        // The star turns amber when the current URL is bookmarked. Otherwise the override is
        // cleared and the star takes its normal ink.
        _pill.Star.InkOverride = (_bm?.Contains(src) ?? false) ? Theme.Amber : null;
        _pill.Star.Invalidate();
    }

    // ---------------------------------------------------------------- engine
    async Task InitAsync()
    {
        // A private window uses PrivateSession's history, held in memory, instead of opening
        // history.json. A normal window opens the file.
        _history = IsPrivate ? PrivateSession.Current.History : new HistoryStore(Path.Combine(Shield.DataDir, "history.json"));
        // Private windows read the same shield allowlist file as normal windows.
        _allow = new Allowlist(Path.Combine(Shield.DataDir, "shield-off.json"));
        // Must run before any tab exists, because OnPermission and HandlePageCmd read _perm.
        InitPrivacy();
        // one shared environment, created once and awaited by every window
        // (creating a second env on the same user-data folder fails).
        if (s_env == null)
        {
            // Only the first window to get here loads the filter lists, on a thread-pool thread.
            // The list update is started and not awaited.
            await Task.Run(Shield.Load);
            Shield.UpdateAsync();
        }
        // Checked again because another window's InitAsync may have created the environment while
        // this one awaited Shield.Load. A second environment on the same folder would fail.
        if (s_env == null) s_env = CreateEnv(_set);
        // Every window awaits the same task, so all of them end up with one shared environment.
        _env = await s_env;
        LoadBookmarks();

        if (IsPrivate)
        {
            // A private window opens only its start URL, or a blank tab when there is none.
            await NewTab(_startUrl ?? NewTabUrl);          // a new private window never restores the main session
            return;
        }
        await InitMainAsync();
    }

    /// <summary>
    /// Settings feed the browser arguments only here, once per process. Later changes to settings
    /// that feed those arguments do not reach the running environment.
    /// </summary>
    static Task<CoreWebView2Environment> CreateEnv(Settings settings)
    {
        var opts = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = BrowserArgs.Build(settings),
            AreBrowserExtensionsEnabled = true,
            EnableTrackingPrevention = true
        };
        var profileDir = Path.Combine(Shield.DataDir, "profile");
        // If preparing the profile folder fails, the environment is still created.
        try { BrowserArgs.PrepareProfile(profileDir, settings); } catch { }
        // The null browser folder selects the installed WebView2 Runtime. The user-data folder is
        // the profile directory under the app's data folder.
        return CoreWebView2Environment.CreateAsync(null, profileDir, opts);
    }

    /// <summary>Everything the protected main window does ON TOP of <see cref="InitAsync"/>: restore session, session timer, auto-update. Skipped wholesale for private windows.</summary>
    async Task InitMainAsync()
    {
        // The previous session is read before any tab is created, so the new tabs cannot overwrite
        // it first.
        var prev = Json.Load<SessionState>(SessionFile);
        // Precedence: an explicit start URL, then session restore, then the homepage or a blank
        // tab, depending on the startup setting.
        if (_startUrl != null) await NewTab(_startUrl);
        else if (_set.Startup == Startup.Session && prev.Tabs.Count > 0)
        {
            foreach (var u in prev.Tabs) await NewTab(u);
            // An out-of-range saved index leaves the last restored tab selected, because each
            // NewTab call selects the tab it creates.
            if (prev.Active >= 0 && prev.Active < _tabs.Count) Select(_tabs[prev.Active]);
        }
        else await NewTab(_set.Startup == Startup.Home ? Home : NewTabUrl);
        // Makes sure there is at least one tab, for example when the saved session file lists no
        // tabs.
        if (_tabs.Count == 0) await NewTab(NewTabUrl);
        // Runs after the tabs exist because the Profile property takes the profile from the first
        // initialized tab and throws when there is none.
        if (PrivatePolicy.LoadExtensions(IsPrivate)) await LoadExtensionsFolder();
        _saveTimer.Start();
        // The update check starts 45 s after startup, and BeginInvoke moves it back onto the UI
        // thread because the delay continuation runs elsewhere.
        if (PrivatePolicy.CheckUpdatesOrReport(IsPrivate))
            _ = Task.Delay(TimeSpan.FromSeconds(45)).ContinueWith(_ => BeginInvoke(new Action(async () => await AutoUpdate.CheckAsync(_set, this))));
    }

    // Restore-every-exit snapshot. Skipped entirely in a private window: a
    // session file would record the tab set and which pages you had open.
    void SaveSession(bool clean)
    {
        if (!PrivatePolicy.SaveSession(IsPrivate)) return;
        try
        {
            // A tab whose engine is not ready yet has no Source, so its Pending URL is recorded
            // instead.
            var urls = _tabs.Select(t => t.View.CoreWebView2?.Source ?? t.Pending);
            // IndexOf gives -1 when no tab is current. The index and the clean flag go into the
            // snapshot unchanged.
            Json.Save(SessionFile, SessionStore.Snapshot(urls, _tabs.IndexOf(_cur), clean));
        }
        catch { }
    }

    /// <summary>
    /// Writes history only. A failed write is ignored, so the save timer and window closing keep
    /// working.
    /// </summary>
    void SaveAll()
    {
        if (IsPrivate) return;               // private history lives only in memory, never saved
        try { _history?.Save(); } catch { }
    }

    /// <summary>
    /// The placeholder is refreshed because a settings change may have switched the search engine
    /// name it shows.
    /// </summary>
    void SaveSettings()
    {
        Json.Save(SettingsFile, _set);
        _pill.Box.PlaceholderText = "Search " + _set.EngineName + " or type a URL";
    }

    // ---------------------------------------------------------------- tabs
    async Task NewTab(string url)
    {
        // Pending holds the URL until navigation is issued at the end. Session saves and CloseTab
        // that happen during the awaits below record it instead of a missing Source.
        var tab = new Tab
        {
            View = new Microsoft.Web.WebView2.WinForms.WebView2
            { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White },
            Pending = url
        };

        tab.Btn = new TabButton();
        // A left click selects the tab. A middle-button release or the close glyph closes it.
        tab.Btn.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Select(tab); };
        tab.Btn.MouseUp += (_, e) => { if (e.Button == MouseButtons.Middle) CloseTab(tab); };   // middle-click closes, like Chrome
        tab.Btn.CloseClicked += (_, _) => CloseTab(tab);
        _tabs.Add(tab);
        _tabStrip.Controls.Add(tab.Btn);
        // Moves the + button back to the end of the strip after the new tab button.
        EnsurePlus();
        _content.Controls.Add(tab.View);

        if (IsPrivate)
        {
            // controller-level private mode shares the app's single user-data
            // folder instead of requesting another profile env (which WebView2
            // rejects while an existing env owns that folder).
            var opts = _env.CreateCoreWebView2ControllerOptions();
            // Every private tab in every private window requests the same profile name, so they
            // share one in-private profile. That is the profile the last private window clears.
            opts.ProfileName = "GalrodorPrivate";
            opts.IsInPrivateModeEnabled = true;
            await tab.View.EnsureCoreWebView2Async(_env, opts);
        }
        else await tab.View.EnsureCoreWebView2Async(_env);
        // CoreWebView2 exists only after EnsureCoreWebView2Async completes. Everything below
        // configures it before the first navigation.
        var wv = tab.View.CoreWebView2;
        wv.Settings.IsReputationCheckingRequired = false;       // don't phone Edge SmartScreen

        // no autofill prompts, no password bubble
        wv.Settings.IsGeneralAutofillEnabled = false;
        wv.Settings.IsPasswordAutosaveEnabled = false;
        // keep pages on the same light/dark scheme as the app shell
        wv.Profile.PreferredColorScheme = IsPrivate ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Auto;
        // Strict tracking prevention is set per profile, on top of the tracking prevention enabled
        // when the environment was created.
        wv.Settings.AreDefaultContextMenusEnabled = true;
        wv.Settings.IsStatusBarEnabled = true;
        wv.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Strict;

        // Routes every request of every kind to OnRequest. A request passes through unchanged
        // unless OnRequest sets a response.
        wv.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        wv.WebResourceRequested += (_, e) => OnRequest(tab, e);

        // fingerprint hardening injected into every document
        if (_set.FingerprintProtection)
        {
            // Registered before the first Navigate below, so the script runs in the first document
            // as well. It pins hardwareConcurrency, deviceMemory, GPC and DNT, removes getBattery,
            // and answers two WebGL getParameter queries with fixed strings. It also flips bits in
            // the top-left 16×16 of a 2D canvas before export. For a full block that is 1024
            // bytes, stepped by 97: indices 0 to 970, so 11 bytes, each XORed with 1 or 2
            // depending on the seed's parity.
            await wv.AddScriptToExecuteOnDocumentCreatedAsync(
@"(() => {
  try {
    const def = (o, k, v) => { try { Object.defineProperty(o, k, { get: () => v, configurable: true }); } catch (e) {} };
    def(Navigator.prototype, 'hardwareConcurrency', 4);
    def(Navigator.prototype, 'deviceMemory', 8);
    def(Navigator.prototype, 'globalPrivacyControl', true);
    def(Navigator.prototype, 'doNotTrack', '1');
    if (navigator.getBattery) navigator.getBattery = undefined;
    // per-session canvas noise so canvas hashes don't follow you across sites
    const seed = (Math.random() * 255) | 0;
    const noise = (ctx, w, h) => { try { const d = ctx.getImageData(0, 0, Math.min(w, 16), Math.min(h, 16)); for (let i = 0; i < d.data.length; i += 97) d.data[i] ^= 1 + (seed & 1); ctx.putImageData(d, 0, 0); } catch (e) {} };
    const toDataURL = HTMLCanvasElement.prototype.toDataURL;
    HTMLCanvasElement.prototype.toDataURL = function (...a) { const c = this.getContext('2d'); if (c && this.width && this.height) noise(c, this.width, this.height); return toDataURL.apply(this, a); };
    const toBlob = HTMLCanvasElement.prototype.toBlob;
    HTMLCanvasElement.prototype.toBlob = function (...a) { const c = this.getContext('2d'); if (c && this.width && this.height) noise(c, this.width, this.height); return toBlob.apply(this, a); };
    // hide GPU model string from WebGL
    for (const P of [window.WebGLRenderingContext, window.WebGL2RenderingContext]) {
      if (!P) continue; const gp = P.prototype.getParameter;
      P.prototype.getParameter = function (p) { if (p === 37445) return 'Google Inc.'; if (p === 37446) return 'ANGLE (Generic GPU)'; return gp.call(this, p); };
    }
    // block Privacy Sandbox ad APIs
    if (document.browsingTopics) document.browsingTopics = () => Promise.resolve([]);
    if (navigator.joinAdInterestGroup) navigator.joinAdInterestGroup = () => Promise.resolve();
  } catch (e) {}
})();");
            // Added only inside the basic protection. It rounds screen sizes, for example 1366×768
            // becomes round(6.83)·200 = 1400 by round(6.4)·120 = 720, with availHeight 680. A zero
            // result falls back to 1920 or 1080. It also empties plugins and mime types, hides
            // device APIs, and adds xorshift noise in [0,1) scaled tiny to audio buffers.
            // measureText widths shift by (0..3 − 1.5)·0.001, taken from the seed.
            if (_set.StrongFingerprintProtection)
            {
                await wv.AddScriptToExecuteOnDocumentCreatedAsync(
@"(() => {
  try {
    const def = (o, k, v) => { try { Object.defineProperty(o, k, { get: () => v, configurable: true }); } catch (e) {} };
    const seed = ((Math.random() * 1e9) | 0) >>> 0;
    let r = seed; const rnd = () => { r ^= r << 13; r >>>= 0; r ^= r >> 17; r ^= r << 5; r >>>= 0; return r / 4294967296; };
    // screen: round to common sizes, hide multi-monitor offsets
    const rw = Math.round(screen.width / 200) * 200 || 1920, rh = Math.round(screen.height / 120) * 120 || 1080;
    def(Screen.prototype, 'width', rw); def(Screen.prototype, 'height', rh);
    def(Screen.prototype, 'availWidth', rw); def(Screen.prototype, 'availHeight', rh - 40);
    def(Screen.prototype, 'colorDepth', 24); def(Screen.prototype, 'pixelDepth', 24);
    try { def(window, 'screenX', 0); def(window, 'screenY', 0); def(window, 'screenLeft', 0); def(window, 'screenTop', 0); } catch (e) {}
    // plugins / mimeTypes: Chromium's built-in PDF list is identical everywhere; an empty list leaks nothing either way
    def(Navigator.prototype, 'plugins', Object.create(PluginArray.prototype, { length: { value: 0 } }));
    def(Navigator.prototype, 'mimeTypes', Object.create(MimeTypeArray.prototype, { length: { value: 0 } }));
    // device enumeration APIs
    if (navigator.getGamepads) navigator.getGamepads = () => [];
    for (const k of ['usb', 'hid', 'serial', 'bluetooth']) def(Navigator.prototype, k, undefined);
    // audio: tiny per-session noise on rendered/analysed buffers
    const AB = window.AudioBuffer;
    if (AB) { const gcd = AB.prototype.getChannelData; const done = new WeakSet();
      AB.prototype.getChannelData = function (...a) { const d = gcd.apply(this, a); if (!done.has(d)) { done.add(d); for (let i = 0; i < d.length; i += 100) d[i] += (rnd() - 0.5) * 1e-7; } return d; }; }
    const AN = window.AnalyserNode;
    if (AN) { const gf = AN.prototype.getFloatFrequencyData; AN.prototype.getFloatFrequencyData = function (arr) { gf.call(this, arr); for (let i = 0; i < arr.length; i += 10) arr[i] += (rnd() - 0.5) * 1e-4; }; }
    // font metrics probing via canvas measureText
    const CR = window.CanvasRenderingContext2D;
    if (CR) { const mt = CR.prototype.measureText; CR.prototype.measureText = function (...a) { const m = mt.apply(this, a); const w = m.width + (((seed >> 3) & 3) - 1.5) * 0.001; try { Object.defineProperty(m, 'width', { value: w }); } catch (e) {} return m; }; }
  } catch (e) {}
})();");
            }
        }

        // The custom downloads folder applies only if it is set and still exists. Otherwise the
        // profile keeps its current default.
        if (!string.IsNullOrEmpty(_set.DownloadsFolder) && Directory.Exists(_set.DownloadsFolder))
            wv.Profile.DefaultDownloadFolderPath = _set.DownloadsFolder;

        // Serves the built-in pages from the app's "pages" folder under the virtual host. The Deny
        // access kind stops pages from other origins loading resources from it.
        wv.SetVirtualHostNameToFolderMapping(PagesHost, Path.Combine(AppContext.BaseDirectory, "pages"),
            CoreWebView2HostResourceAccessKind.Deny);
        // Messages go to OnPageMessage, which ignores any source outside PagesOrigin.
        wv.WebMessageReceived += (_, e) => OnPageMessage(tab, e);
        // Order of checks: rewrite first, then skip redirects, then handle shield state,
        // document-level blocking and privacy headers. GPC and DNT headers are added only when the
        // shield is active for the target URL.
        wv.NavigationStarting += (_, e) =>
        {
            if (RewriteNavigation(tab, e)) return;                // HTTPS-First / tracking-param strip handled this navigation
            if (e.IsRedirected) return;
            // The navigation RewriteNavigation posted keeps the count it made.
            if (e.Uri != tab.Rewritten) tab.Stripped = 0;
            tab.Rewritten = null;
            // With the shield off for this page, the tab's blocked list is reset and no privacy
            // headers are added.
            if (!ShieldActive(e.Uri)) { tab.Blocked.Clear(); if (tab == _cur) UpdateShield(); return; }
            // Tracker hosts mostly appear as subresources under the *real* host,
            // so the filter engine kills those silently (ResourceRequested). Only
            // fully block when the top-level document itself is a blocked host.
            var d = Shield.Engine.Check(e.Uri, null, ResType.Document);
            // A top-level document is cancelled only when the matching rule's text contains
            // "document". Other matches on the page's own host are left to OnRequest, which only
            // filters subresources.
            if (d.Blocked && (d.Rule?.Raw.Contains("document") ?? false))
            { e.Cancel = true; Log(tab, e.Uri); return; }
            tab.Blocked.Clear(); if (tab == _cur) UpdateShield();
            e.RequestHeaders.SetHeader("Sec-GPC", "1");     // Global Privacy Control
            e.RequestHeaders.SetHeader("DNT", "1");
        };
        // The address box is not overwritten while it has focus, so a redirect does not replace
        // what the user is typing.
        wv.SourceChanged += (_, _) => { if (tab == _cur) { if (!_address.Focused) _address.Text = wv.Source; UpdateNav(); } };
        wv.HistoryChanged += (_, _) => { if (tab == _cur) UpdateNav(); };
        // A second NavigationStarting subscription. It runs after the one above and turns reload
        // into Stop for the visible tab.
        wv.NavigationStarting += (_, _) => { if (tab == _cur) _reload.Glyph = Glyph.Stop; };
        wv.NavigationCompleted += (_, e) =>
        {
            if (tab == _cur) { _reload.Glyph = Glyph.Reload; UpdateNav(); }
            OnNavigationFailed(tab, e);
            // A history entry is added only after a successful navigation, and only when
            // PrivatePolicy allows recording for this window and settings.
            if (e.IsSuccess && PrivatePolicy.RecordHistory(IsPrivate, _set)) _history.Add(wv.Source, wv.DocumentTitle);
        };
        wv.DocumentTitleChanged += (_, _) =>
        {
            // The title always reaches the tab button. It reaches the window title only when this
            // tab is current, and history gets the new title under the same policy check.
            tab.Title = wv.DocumentTitle; tab.Btn.Text = tab.Title;
            if (tab == _cur) Text = tab.Title + " — " + Brand;
            if (PrivatePolicy.RecordHistory(IsPrivate, _set)) _history.UpdateTitle(wv.Source, wv.DocumentTitle);
        };
        // Cosmetic CSS is injected once the DOM exists, because InjectCosmetic appends to head or
        // to the document element.
        wv.DOMContentLoaded += async (_, _) => await InjectCosmetic(tab);
        wv.PermissionRequested += (_, e) => OnPermission(tab, e);
        // The deferral keeps the popup request open until the new tab exists. Handled = true stops
        // WebView2 from opening its own window, so popups become tabs in this window.
        wv.NewWindowRequested += async (_, e) => { var def = e.GetDeferral(); e.Handled = true; await NewTab(e.Uri); def.Complete(); };

        // Selected before navigating so the address bar, shield badge and buttons already follow
        // this tab when the first navigation events fire.
        Select(tab);
        if (url == NewTabUrl)
            wv.NavigateToString(IsPrivate
                ? """
                  <!doctype html><html><head><meta charset="utf-8"><meta name="color-scheme" content="dark"><title>New private tab</title>
                  <style>
                  body{margin:0;background:#160c26;color:#f8f5ff;font:15px/1.55 "Segoe UI Variable Text","Segoe UI",sans-serif;display:flex;justify-content:center}
                  main{max-width:760px;padding:56px 28px}
                  .badge{display:inline-flex;align-items:center;gap:8px;background:#7c3aed;color:#fff;font-weight:700;border-radius:999px;padding:6px 14px;font-size:13px}
                  h1{font-size:30px;margin:18px 0 6px}p.lead{color:#cbbfe6;margin:0 0 26px}
                  .grid{display:grid;grid-template-columns:1fr 1fr;gap:16px}
                  .card{background:#23163a;border:1px solid #3d2a5e;border-radius:14px;padding:18px 20px}
                  .card h2{font-size:15px;margin:0 0 8px}.card ul{margin:0;padding-left:18px;color:#ddd3f0}
                  .ok h2{color:#86efac}.no h2{color:#fca5a5}
                  .foot{margin-top:22px;color:#a898c6;font-size:13px}
                  @media(max-width:640px){.grid{grid-template-columns:1fr}}
                  </style></head><body><main>
                  <span class="badge">🕶 Private</span>
                  <h1>You're browsing privately</h1>
                  <p class="lead">This window uses its own in-memory session. When you close the <b>last</b> private window, everything below is wiped.</p>
                  <div class="grid">
                  <div class="card ok"><h2>ZenviFen won't keep</h2><ul>
                  <li>History of pages you visit</li><li>Cookies and site data (logins, local storage)</li><li>Cache, form data and the downloads list</li><li>These tabs (not restored next time)</li></ul></div>
                  <div class="card no"><h2>It does <u>not</u> hide you from</h2><ul>
                  <li>Your internet provider, school or work network (they can still see which sites you connect to)</li>
                  <li>The websites you visit, including if you sign in</li><li>Anyone watching your device or screen</li></ul></div>
                  </div>
                  <p class="foot">Still on here: Galrodor Shield tracker &amp; ad blocking, fingerprint protection, Global Privacy Control. Extensions and autofill are off. Files you download and bookmarks you add are kept. Galrodor sends no telemetry.</p>
                  </main></body></html>
                  """
                  : StartPage());
        else wv.Navigate(Fix(url));
        // The engine now reports Source, so Pending is no longer needed.
        tab.Pending = null;
    }

    // ---------------------------------------------------------------- shield
    void OnRequest(Tab t, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Maps WebView2 resource contexts onto the filter's types. XHR, fetch and event-source all
        // become Xhr, and unlisted contexts become Other.
        ResType ctx = e.ResourceContext switch
        {
            CoreWebView2WebResourceContext.Document => ResType.Document,
            CoreWebView2WebResourceContext.Script => ResType.Script,
            CoreWebView2WebResourceContext.Image => ResType.Image,
            CoreWebView2WebResourceContext.Stylesheet => ResType.Stylesheet,
            CoreWebView2WebResourceContext.XmlHttpRequest or CoreWebView2WebResourceContext.Fetch or CoreWebView2WebResourceContext.EventSource => ResType.Xhr,
            CoreWebView2WebResourceContext.Media => ResType.Media,
            CoreWebView2WebResourceContext.Font => ResType.Font,
            CoreWebView2WebResourceContext.Websocket => ResType.WebSocket,
            CoreWebView2WebResourceContext.Ping => ResType.Ping,
            _ => ResType.Other
        };
        if (ctx == ResType.Document) return;            // navigations handled in NavigationStarting
        // The top-level page URL goes to the filter as context and decides whether the shield
        // applies at all.
        var pg = t.View.CoreWebView2.Source;
        if (!ShieldActive(pg)) return;
        var d = Shield.Engine.Check(e.Request.Uri, pg, ctx);
        if (!d.Blocked) return;
        // A blocked request gets a 403 response with no body made here, so it never goes to the
        // network.
        e.Response = _env.CreateWebResourceResponse(null, 403, "Blocked by Galrodor Shield", "");
        Log(t, e.Request.Uri);
    }

    /// <summary>
    /// Records a blocked URL on its tab and refreshes the badge only when that tab is on screen.
    /// </summary>
    void Log(Tab t, string url)
    {
        t.Blocked.Add(url);
        if (t == _cur) UpdateShield();
    }

    /// <summary>
    /// The shield applies only when policy and settings allow it, the page is not a built-in page,
    /// and the page's site is not allowlisted. A null page URL is treated as "".
    /// </summary>
    bool ShieldActive(string pageUrl) => PrivatePolicy.ShieldOn(IsPrivate, _set) && !(pageUrl ?? "").StartsWith(PagesOrigin) && !_allow.IsAllowed(pageUrl);

    /// <summary>
    /// Off is shown when blocking is disabled everywhere, or when the current http(s) page's site
    /// is allowlisted.
    /// </summary>
    void UpdateShield()
    {
        _shield.Count = _cur?.Blocked.Count ?? 0;
        var src = _cur?.View.CoreWebView2?.Source;
        _shield.Off = !_set.BlockingEnabled || (src?.StartsWith("http") == true && _allow.IsAllowed(src));
    }

    void ShowShield()
    {
        if (_cur == null) return;
        // Groups blocked URLs by host, most frequent first. For example, three blocks from one
        // host and one from another show as "host ×3" above "other ×1". Strings that do not parse
        // as absolute URIs group as they are.
        var groups = _cur.Blocked
            .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var x) ? x.Host : u)
            .GroupBy(h => h).OrderByDescending(g => g.Count());
        var m = new ContextMenuStrip();
        m.BackColor = Bar; m.ForeColor = Fg; m.ShowImageMargin = false;
        m.Renderer = new ToolStripProfessionalRenderer(new DarkColors(_pal));

        var src = _cur.View.CoreWebView2?.Source ?? "";
        var site = Allowlist.Key(src);
        bool off = _allow.IsAllowed(src);
        m.Items.Add(new ToolStripLabel(
            !_set.BlockingEnabled ? "Galrodor Shield — off everywhere (Settings)" :
            off ? "Galrodor Shield — OFF for " + site :
            $"Galrodor Shield — {_cur.Blocked.Count} blocked on this page")
        { Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = off ? Theme.Muted : Accent });
        // The toggle appears only for http(s) pages whose allowlist key is not empty. It flips the
        // current state and reloads so the change takes effect.
        if (src.StartsWith("http") && site.Length > 0)
            m.Items.Add(off ? "Turn shield back ON for " + site : "Turn shield OFF for " + site, null, (_, _) =>
            { _allow.Set(src, !off); UpdateShield(); _cur.View.Reload(); });
        AddPermissionsMenu(m, src);
        m.Items.Add(new ToolStripSeparator());
        // Shows only the 30 busiest hosts.
        foreach (var g in groups.Take(30)) m.Items.Add($"{g.Key}   ×{g.Count()}");
        if (!groups.Any()) m.Items.Add("Nothing blocked yet");
        m.Items.Add(new ToolStripSeparator());
        // Rule counts come from the shared filter engine, so every window shows the same numbers.
        m.Items.Add($"Filter rules loaded: {Shield.Engine.RuleCount:N0} network + {Shield.Engine.Cosmetic.Count:N0} element-hiding (EasyList + EasyPrivacy)");
        m.Show(_shield, new Point(0, _shield.Height));
    }

    /// <summary>
    /// Builds the main menu fresh on each click. Extension loading and the update check are left
    /// out of private windows.
    /// </summary>
    void ShowMenu(Control anchor)
    {
        var m = new ContextMenuStrip();
        m.BackColor = Bar; m.ForeColor = Fg; m.ShowImageMargin = false;
        m.Font = new Font(Theme.UiFont, 9.5f);
        m.Renderer = new ToolStripProfessionalRenderer(new DarkColors(_pal));
        m.Items.Add("New tab\tCtrl+T", null, async (_, _) => await NewTab(NewTabUrl));
        m.Items.Add("New private window\tCtrl+Shift+N", null, (_, _) => OpenPrivateWindow());
        if (!IsPrivate) m.Items.Add("Load unpacked extension…", null, async (_, _) => await LoadExtension());
        // Enabled only while the closed-tab stack has entries.
        m.Items.Add("Reopen closed tab\tCtrl+Shift+T", null, async (_, _) => await ReopenClosed()).Enabled = _closed.Count > 0;
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("History\tCtrl+H", null, async (_, _) => await OpenPage("history"));
        m.Items.Add("Bookmark manager\tCtrl+Shift+O", null, async (_, _) => await OpenPage("bookmarks"));
        m.Items.Add("Downloads\tCtrl+J", null, (_, _) => _cur?.View.CoreWebView2?.OpenDefaultDownloadDialog());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Settings\tCtrl+,", null, async (_, _) => await OpenPage("settings"));
        if (!IsPrivate)
            m.Items.Add("Check for updates", null, async (_, _) =>
            {
                var status = await AutoUpdate.CheckAsync(_set, this, interactive: true);
                if (status != null) MessageBox.Show(this, status, "Updates");
            });
        m.Items.Add("About ZenviFen", null, (_, _) => ShowAbout());
        m.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>
    /// Builds the about box data. The engine string keeps only the first space-separated word of
    /// the browser version. Update actions are left null in private windows.
    /// </summary>
    void ShowAbout()
    {
        var info = new AboutInfo
        {
            Version = AutoUpdate.Version,
            Engine = "Chromium " + (_env?.BrowserVersionString ?? "").Split(' ')[0],
            Arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            ReportsOn = _set.SendUsageReports,
            IsPrivate = IsPrivate,
            Rules = Shield.Engine?.RuleCount ?? 0,
            LastCheckUtc = AutoUpdate.LastCheck,
            CheckForUpdates = IsPrivate ? null : (owner => AutoUpdate.CheckAsync(_set, owner, interactive: true)),
            WhatsNew = IsPrivate ? null : () => AutoUpdate.WhatsNewAsync(_set)
        };
        // With no environment the version is "", which would leave a trailing space, so the bare
        // name is used instead.
        if (info.Engine == "Chromium ") info.Engine = "Chromium";
        using var dlg = new AboutDialog(info, _pal);
        dlg.ShowDialog(this);
    }

    // A new private window: its own in-private profile and tabs, wiped as one unit when its
    // last private window closes (see OnClosingWindow).
    internal static void OpenPrivateWindow(string url = null)
    {
        // Registered with Program.Ctx when one exists. The new window starts its own InitAsync
        // when it loads.
        var w = new MainForm(url, isPrivate: true);
        if (Program.Ctx != null) Program.Track(w, Program.Ctx);
        w.Show();
    }

    /// <summary>
    /// Copies the chosen folder into the extensions folder under its own name, unless the chosen
    /// folder already is that target, and then loads it into the profile. Any failure is shown in a
    /// message box.
    /// </summary>
    async Task LoadExtension()
    {
        using var dlg = new FolderBrowserDialog { Description = "Pick an unpacked Chrome extension folder (contains manifest.json)" };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        try
        {
            // The trailing backslash is trimmed so that GetFileName returns the folder's name
            // instead of "".
            var target = Path.Combine(ExtensionsDir, Path.GetFileName(dlg.SelectedPath.TrimEnd('\\')));
            if (!string.Equals(Path.GetFullPath(dlg.SelectedPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                CopyDir(dlg.SelectedPath, target);          // copy so it lives in the extensions folder
            // The copy is loaded, not the original, so LoadExtensionsFolder finds it again on the
            // next start.
            var ext = await Profile.AddBrowserExtensionAsync(target);
            MessageBox.Show("Loaded: " + ext.Name);
        }
        catch (Exception ex) { MessageBox.Show("Could not load extension: " + ex.Message); }
    }

    /// <summary>
    /// Finds the + button by its "plus" tag, creates it the first time, then removes it and adds it
    /// again so it always sits after the newest tab.
    /// </summary>
    void EnsurePlus()
    {
        var plus = _tabStrip.Controls.OfType<IconButton>().FirstOrDefault(b => b.Tag as string == "plus");
        if (plus == null)
        {
            plus = Btn(Glyph.Plus, "New tab (Ctrl+T)", async (_, _) => await NewTab(NewTabUrl));
            plus.Size = new Size(32, 32);
            plus.Margin = new Padding(4, 3, 0, 0);
            plus.Tag = "plus"; plus.MutedInk = true;
        }
        _tabStrip.Controls.Remove(plus);
        _tabStrip.Controls.Add(plus);
    }

    /// <summary>
    /// Only the selected tab's view is visible and brought to the front. The address, title, shield
    /// badge, reload glyph and navigation buttons are then refreshed from that tab.
    /// </summary>
    void Select(Tab t)
    {
        _cur = t;
        foreach (var x in _tabs)
        {
            x.View.Visible = x == t;
            x.Btn.Active = x == t;
        }
        t.View.BringToFront();
        _address.Text = t.View.CoreWebView2?.Source ?? "";
        Text = t.Title + " — " + Brand;
        UpdateShield();
        _reload.Glyph = Glyph.Reload;
        UpdateNav();
    }

    /// <summary>
    /// Records the tab's URL, or its Pending URL, for reopening unless the window has begun
    /// closing.
    /// </summary>
    void CloseTab(Tab t)
    {
        if (!_closing) _closed.Push(t.View.CoreWebView2?.Source ?? t.Pending);
        // Closing the last tab closes the window while the tab still stands, so the window's close
        // still finds its engine (for example, to clear cookies on exit or wipe a private window).
        if (_tabs.Count == 1) { Close(); return; }
        int i = _tabs.IndexOf(t);
        _tabs.Remove(t);
        _tabStrip.Controls.Remove(t.Btn);
        _content.Controls.Remove(t.View);
        t.View.Dispose();
        // Selects the tab that moved into the removed slot, or the new last tab. For example,
        // closing index 2 of 3 gives Min(2, 1) = 1.
        Select(_tabs[Math.Min(i, _tabs.Count - 1)]);
        _cur.View.Focus();
    }

    /// <summary>
    /// Pops entries until one is restorable or the stack runs out. With [valid, invalid] it pops
    /// the invalid one and then the valid one. With only [invalid], the loop stops and a blank tab
    /// opens.
    /// </summary>
    async Task ReopenClosed()
    {
        var tab = _closed.Pop();
        // skip entries that can't be restored while older ones remain.
        while (tab != null && !SessionStore.Restorable(tab) && _closed.Count > 0) tab = _closed.Pop();
        if (tab != null) await NewTab(SessionStore.Restorable(tab) ? tab : NewTabUrl);
    }

    // ---------------------------------------------------------------- nav
    string Fix(string s)
    {
        // A null input becomes "" before the checks below.
        s = (s ?? "").Trim();
        // friendly alias so users can type galrodor://history without knowing
        // the real virtual-host address.
        if (s.StartsWith("galrodor://", StringComparison.OrdinalIgnoreCase))
            return PagesOrigin + s[11..].Trim('/') + ".html";
        // Anything else goes through the settings' own URL or search handling.
        return _set.Fix(s);
    }

    /// <summary>
    /// Does nothing until the current tab's engine exists. Focus moves to the page so typing no
    /// longer goes to the address box.
    /// </summary>
    void Navigate(string s)
    {
        if (_cur?.View.CoreWebView2 == null) return;
        _cur.View.CoreWebView2.Navigate(Fix(s));
        _cur.View.Focus();
    }

    // ---------------------------------------------------------------- bookmarks
    void LoadBookmarks()
    {
        // Opened with both file paths, then drawn at once.
        _bm = BookmarkStore.Open(BookmarksFile, LegacyBookmarksFile);
        RenderBookmarks();
    }

    /// <summary>
    /// Rebuilds the bar from the store each time it is called. Folders open a menu; links navigate
    /// and get a URL tooltip.
    /// </summary>
    void RenderBookmarks()
    {
        _bookmarkBar.SuspendLayout();
        // The old buttons are disposed, not just removed, and their tooltips dropped, so their
        // fonts and tooltips do not pile up with every re-render.
        _bmTip.RemoveAll();
        foreach (var c in _bookmarkBar.Controls.Cast<Control>().ToList()) c.Dispose();
        _bookmarkBar.Controls.Clear();
        foreach (var node in _bm.Bar.Children)
        {
            var b = new Button { Text = (node.IsFolder ? "▾ " : "★ ") + Short(node.Title), AutoSize = true, Height = 24, UseMnemonic = false,
                FlatStyle = FlatStyle.Flat, ForeColor = Theme.Muted, BackColor = Bar, Font = new Font(Theme.UiFont, 8.75f),
                Cursor = Cursors.Hand, Margin = new Padding(0, 0, 4, 0) };
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Theme.Hover; b.FlatAppearance.MouseDownBackColor = Theme.Pressed;
            if (node.IsFolder)
                b.Click += (_, _) => FolderMenu(node).Show(b, new Point(0, b.Height));
            else
            {
                b.Click += (_, _) => Navigate(node.Url);
                _bmTip.SetToolTip(b, node.Url);
            }
            // A right click opens the item menu. A middle click opens a link, not a folder, in a
            // new tab.
            b.MouseUp += async (_, e) =>
            {
                if (e.Button == MouseButtons.Right) ItemMenu(node).Show(b, e.Location);
                else if (e.Button == MouseButtons.Middle && !node.IsFolder) await NewTab(node.Url);
            };
            _bookmarkBar.Controls.Add(b);
        }
        // The "Other bookmarks" button appears only when that folder has children.
        if (_bm.Other.Children.Count > 0)
        {
            var other = new Button { Text = "▾ Other bookmarks", AutoSize = true, Height = 24,
                FlatStyle = FlatStyle.Flat, ForeColor = Theme.Muted, BackColor = Bar, Font = new Font(Theme.UiFont, 8.75f),
                Cursor = Cursors.Hand };
            other.FlatAppearance.BorderSize = 0; other.FlatAppearance.MouseOverBackColor = Theme.Hover;
            other.Click += (_, _) => FolderMenu(_bm.Other).Show(other, new Point(0, other.Height));
            _bookmarkBar.Controls.Add(other);
        }
        _bookmarkBar.ResumeLayout();
    }

    /// <summary>
    /// Titles longer than 28 characters are cut to 28 plus an ellipsis, so a 40-character title
    /// shows 28 characters and "…". A null or empty title shows "(untitled)".
    /// </summary>
    static string Short(string t) => string.IsNullOrEmpty(t) ? "(untitled)" : t.Length <= 28 ? t : t.Substring(0, 28) + "…";

    /// <summary>
    /// The common menu style used by the folder and item menus. Each call builds a new menu.
    /// </summary>
    ContextMenuStrip DarkMenu()
    {
        var m = new ContextMenuStrip();
        m.BackColor = Bar; m.ForeColor = Fg; m.ShowImageMargin = false;
        m.Font = new Font(Theme.UiFont, 9.5f);
        m.Renderer = new ToolStripProfessionalRenderer(new DarkColors(_pal));
        return m;
    }

    ContextMenuStrip FolderMenu(BookmarkNode folder)
    {
        var m = DarkMenu();
        Fill(m.Items, folder);
        return m;
    }

    /// <summary>
    /// Fills menu items recursively, one submenu per folder. Every level ends with a separator and
    /// an "Open all" item.
    /// </summary>
    void Fill(ToolStripItemCollection items, BookmarkNode folder)
    {
        foreach (var child in folder.Children)
        {
            var node = child;
            if (node.IsFolder)
            {
                // & is doubled because a single & in menu text marks a mnemonic. "R&D" becomes
                // "R&&D" and shows as written.
                var sub = new ToolStripMenuItem("▸ " + Short(node.Title).Replace("&", "&&")) { ForeColor = Fg };
                sub.DropDown.BackColor = Bar;
                ((ToolStripDropDownMenu)sub.DropDown).ShowImageMargin = false;
                sub.DropDown.Renderer = new ToolStripProfessionalRenderer(new DarkColors(_pal));
                Fill(sub.DropDownItems, node);
                items.Add(sub);
            }
            else
            {
                var it = new ToolStripMenuItem(Short(node.Title).Replace("&", "&&")) { ForeColor = Fg, ToolTipText = node.Url };
                it.Click += (_, _) => Navigate(node.Url);
                items.Add(it);
            }
        }
        // An empty folder shows a disabled "(empty)" item so the submenu is not blank.
        if (folder.Children.Count == 0)
            items.Add(new ToolStripMenuItem("(empty)") { Enabled = false });
        items.Add(new ToolStripSeparator());
        var all = new ToolStripMenuItem("Open all in new tabs") { ForeColor = Fg };
        // Opens only the folder's direct link children, at most 20, one after another.
        all.Click += async (_, _) => { foreach (var n in folder.Children.Where(x => !x.IsFolder).Take(20)) await NewTab(n.Url); };
        items.Add(all);
    }

    /// <summary>
    /// The right-click menu for a bookmark. Rename and Delete act on the node's id, and each change
    /// is saved and the bar redrawn.
    /// </summary>
    ContextMenuStrip ItemMenu(BookmarkNode n)
    {
        var m = DarkMenu();
        if (!n.IsFolder) m.Items.Add("Open in new tab", null, async (_, _) => await NewTab(n.Url));
        m.Items.Add("Rename…", null, (_, _) =>
        {
            var t = Prompt("Rename", n.Title);
            // Prompt returns null on Cancel, and then nothing changes.
            if (t != null) { _bm.Rename(n.Id, t); SaveBookmarks(); }
        });
        m.Items.Add("Delete", null, (_, _) => { _bm.Delete(n.Id); SaveBookmarks(); });
        m.Items.Add(new ToolStripSeparator());
        // full manager: import and export
        m.Items.Add("Bookmark manager…", null, async (_, _) => await OpenPage("bookmarks"));
        return m;
    }

    /// <summary>
    /// Toggles the bookmark: if the page's URL is already saved, it offers to remove it. Pages with
    /// an empty, about: or data: address are ignored.
    /// </summary>
    void AddBookmark()
    {
        var src = _cur?.View.CoreWebView2?.Source;
        if (string.IsNullOrEmpty(src) || src.StartsWith("about:") || src.StartsWith("data:")) return;
        var existing = _bm.FindUrl(src);
        if (existing != null)
        {
            if (MessageBox.Show(this, "Remove this bookmark?", existing.Title, MessageBoxButtons.YesNo) == DialogResult.Yes)
            { _bm.Delete(existing.Id); SaveBookmarks(); }
            return;
        }
        // Uses the URL as the title when the page has no title.
        string title = string.IsNullOrEmpty(_cur.Title) ? src : _cur.Title;
        _bm.Add("bar", BookmarkNode.Link(title, src));
        SaveBookmarks();
    }

    /// <summary>
    /// Saves the store, redraws the bar and refreshes the star, so every bookmark change shows at
    /// once.
    /// </summary>
    void SaveBookmarks()
    {
        _bm.Save();
        RenderBookmarks();
        UpdateSiteIcon();
    }

    /// <summary>
    /// A small modal text prompt. It returns the edited text on OK and null on Cancel or close.
    /// </summary>
    static string Prompt(string title, string value)
    {
        using var f = new Form { Text = title, Width = 420, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
            BackColor = Theme.Bar, ForeColor = Theme.Fg, Font = new Font(Theme.UiFont, 9.5f) };
        var tb = new TextBox { Text = value, Left = 14, Top = 16, Width = 375, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Pill, ForeColor = Theme.Fg };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 233, Top = 56, Width = 75, FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentDeep };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 314, Top = 56, Width = 75, FlatStyle = FlatStyle.Flat };
        f.Controls.AddRange(new Control[] { tb, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
    }

    /// <summary>
    /// Checks Ctrl+Shift combinations before the plain Ctrl ones so that, for example, Ctrl+Shift+T
    /// is not read as Ctrl+T. Ctrl+Tab wraps around: with 3 tabs and index 2 current, (2 + 1) % 3 =
    /// 0. Unmatched keys return before Handled is set.
    /// </summary>
    async void OnKeys(object s, KeyEventArgs e)
    {
        if (e.Control && e.Shift && e.KeyCode == Keys.N) OpenPrivateWindow();
        else if (e.Control && e.Shift && e.KeyCode == Keys.T) await ReopenClosed();
        else if (e.Control && e.Shift && e.KeyCode == Keys.O) await OpenPage("bookmarks");
        else if (e.Control && e.KeyCode == Keys.H) await OpenPage("history");
        else if (e.Control && e.KeyCode == Keys.Oemcomma) await OpenPage("settings");   // Ctrl+,
        else if (e.Control && e.KeyCode == Keys.T) await NewTab(NewTabUrl);
        else if (e.Control && e.KeyCode == Keys.W && _cur != null) CloseTab(_cur);
        else if (e.Control && e.KeyCode == Keys.L) { _address.Focus(); _address.SelectAll(); }
        else if (e.Control && e.KeyCode == Keys.D) AddBookmark();
        else if (e.Control && e.KeyCode == Keys.J) _cur?.View.CoreWebView2?.OpenDefaultDownloadDialog();
        else if (e.KeyCode == Keys.F5) _cur?.View.Reload();
        else if (e.Control && e.KeyCode == Keys.Tab && _tabs.Count > 1)
        { int j = (_tabs.IndexOf(_cur) + 1) % _tabs.Count; Select(_tabs[j]); }
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// A minimal start page whose colors follow the page's light or dark preference through the
    /// media query.
    /// </summary>
    static string StartPage() =>
        "<html><head><meta name='color-scheme' content='light dark'><style>" +
        "body{background:#f9fafb;color:#111827;font-family:Segoe UI}" +
        "@media(prefers-color-scheme:dark){body{background:#070b16;color:#eee}}" +
        "</style></head><body><h1>ZenviFen</h1></body></html>";

    // pages (new tab / Settings / History) talk to the app over WebMessage.
    // The id is echoed back so the page can match its promise callback.
    async void OnPageMessage(Tab t, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other origin are dropped without a reply.
        if (!e.Source.StartsWith(PagesOrigin, StringComparison.OrdinalIgnoreCase)) return;
        System.Text.Json.Nodes.JsonNode m;
        // A message that does not parse gets no reply.
        try { m = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson); } catch { return; }
        object result;
        // A failed command still answers, with "Error: " and the exception message as its result.
        try { result = await HandlePageCmd(m); }
        catch (Exception ex) { result = "Error: " + ex.Message; }
        // The id is echoed back; a missing id becomes 0. The result is serialized with the app's
        // JSON options.
        var resp = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = m["id"]?.GetValue<int>() ?? 0,
            ["result"] = System.Text.Json.JsonSerializer.SerializeToNode(result, Json.Opts)
        };
        // The reply goes to the tab that sent the message. It is skipped if that tab's engine is
        // gone.
        try { t.View.CoreWebView2?.PostWebMessageAsJson(resp.ToJsonString()); } catch { }
    }

    /// <summary>
    /// Returns a string value as plain text. Any other value is returned as raw JSON text, so 5
    /// gives "5" and true gives "true". A missing key gives null.
    /// </summary>
    string S(System.Text.Json.Nodes.JsonNode m, string k)
    {
        var v = m[k];
        return v?.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v?.ToJsonString();
    }

    /// <summary>
    /// Dispatches on "cmd". Unknown commands return null. A wrongly typed value makes GetValue
    /// throw, and OnPageMessage turns that into an error reply.
    /// </summary>
    async Task<object> HandlePageCmd(System.Text.Json.Nodes.JsonNode m)
    {
        string cmd = S(m, "cmd");
        switch (cmd)
        {
            case "getSettings":
                {
                    var exts = new List<object>();
                    // Failing to list extensions still returns the settings, with an empty
                    // extension list.
                    try
                    {
                        foreach (var ext in await Profile.GetBrowserExtensionsAsync())
                            exts.Add(new { id = ext.Id, name = ext.Name, enabled = ext.IsEnabled });
                    }
                    catch { }
                    return new
                    {
                        searchEngine = _set.SearchEngine,
                        startup = _set.Startup.ToString(),
                        homepage = _set.Homepage,
                        blockingEnabled = _set.BlockingEnabled,
                        blockThirdPartyCookies = _set.BlockThirdPartyCookies,
                        fingerprintProtection = _set.FingerprintProtection,
                        webRtcProtection = _set.WebRtcProtection,
                        recordHistory = _set.RecordHistory,
                        downloadsFolder = string.IsNullOrEmpty(_set.DownloadsFolder) ? Profile.DefaultDownloadFolderPath : _set.DownloadsFolder,
                        extensionsFolder = ExtensionsDir,
                        autoUpdate = _set.AutoUpdate,
                        updateManifestUrl = _set.UpdateManifestUrl,
                        sendUsageReports = _set.SendUsageReports,
                        rules = Shield.Engine.RuleCount,
                        updated = Shield.LastUpdated,
                        version = AutoUpdate.Version,
                        allowed = _allow.Hosts,
                        extensions = exts,
                        lastUpdateCheck = AutoUpdate.LastCheck,
                        httpsOnly = _set.HttpsOnly,
                        stripTrackingParams = _set.StripTrackingParams,
                        cosmeticFiltering = _set.CosmeticFiltering,
                        cosmeticRules = Shield.Engine.Cosmetic.Count,
                        clearCookiesOnExit = _set.ClearCookiesOnExit,
                        keepCookiesFor = string.Join(", ", _set.KeepCookiesFor),
                        blockNotificationPrompts = _set.BlockNotificationPrompts,
                        strongFingerprintProtection = _set.StrongFingerprintProtection,
                        dnsOverHttps = _set.DnsOverHttps,
                        dnsOverHttpsCustom = _set.DnsOverHttpsCustom,
                        dnsOverHttpsStrict = _set.DnsOverHttpsStrict,
                        addressSuggestions = _set.AddressSuggestions,
                        permissions = _perm.All.ToDictionary(k => k.Key, k => k.Value.ToDictionary(x => x.Key, x => x.Value.ToString()))
                    };
                }
            case "set":
                // Unrecognised keys change nothing, but the settings are still saved below.
                switch (S(m, "key"))
                {
                    case "searchEngine":
                        // The search engine and DNS provider are accepted only when they are known
                        // keys. Other values are ignored.
                        if (Settings.Engines.ContainsKey(m["value"].GetValue<string>())) _set.SearchEngine = m["value"].GetValue<string>();
                        break;
                    case "startup":
                        if (Enum.TryParse<Startup>(m["value"].GetValue<string>(), out var su)) _set.Startup = su;
                        break;
                    case "homepage": _set.Homepage = _set.Fix(m["value"].GetValue<string>()); break;
                    case "blockingEnabled": _set.BlockingEnabled = m["value"].GetValue<bool>(); UpdateShield(); break;
                    case "blockThirdPartyCookies": _set.BlockThirdPartyCookies = m["value"].GetValue<bool>(); break;
                    case "fingerprintProtection": _set.FingerprintProtection = m["value"].GetValue<bool>(); break;
                    case "webRtcProtection": _set.WebRtcProtection = m["value"].GetValue<bool>(); break;
                    case "recordHistory": _set.RecordHistory = m["value"].GetValue<bool>(); break;
                    case "autoUpdate": _set.AutoUpdate = m["value"].GetValue<bool>(); break;
                    case "sendUsageReports": _set.SendUsageReports = m["value"].GetValue<bool>(); AutoUpdate.SetConsent(_set.SendUsageReports); break;
                    case "httpsOnly": _set.HttpsOnly = m["value"].GetValue<bool>(); break;
                    case "stripTrackingParams": _set.StripTrackingParams = m["value"].GetValue<bool>(); break;
                    case "cosmeticFiltering": _set.CosmeticFiltering = m["value"].GetValue<bool>(); break;
                    case "clearCookiesOnExit": _set.ClearCookiesOnExit = m["value"].GetValue<bool>(); break;
                    case "keepCookiesFor":
                        // Splits on commas, spaces and newlines, maps each entry through
                        // Allowlist.Key, drops empty keys and removes duplicates.
                        _set.KeepCookiesFor = m["value"].GetValue<string>()
                            .Split(new[] { ',', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(Allowlist.Key).Where(x => x.Length > 0).Distinct().ToList();
                        break;
                    // Reapplies the default blocks at once so the change affects the next
                    // notification request.
                    case "blockNotificationPrompts": _set.BlockNotificationPrompts = m["value"].GetValue<bool>(); ApplyPermDefaults(); break;
                    case "strongFingerprintProtection": _set.StrongFingerprintProtection = m["value"].GetValue<bool>(); break;
                    case "dnsOverHttps":
                        if (Doh.Providers.ContainsKey(m["value"].GetValue<string>())) _set.DnsOverHttps = m["value"].GetValue<string>();
                        break;
                    case "dnsOverHttpsCustom":
                        var custom = m["value"].GetValue<string>().Trim();
                        // An empty value clears the custom DNS setting. A non-empty value is
                        // stored only when Doh.ValidCustom returns non-null.
                        if (custom.Length == 0 || Doh.ValidCustom(custom) != null) _set.DnsOverHttpsCustom = custom;
                        break;
                    case "dnsOverHttpsStrict": _set.DnsOverHttpsStrict = m["value"].GetValue<bool>(); break;
                    case "addressSuggestions": _set.AddressSuggestions = m["value"].GetValue<bool>(); break;
                    case "updateManifestUrl":
                        { var v = m["value"].GetValue<string>().Trim(); if (v.StartsWith("https://")) _set.UpdateManifestUrl = v; break; }
                }
                SaveSettings();
                return true;
            case "allow":
                // The host is made into an https URL so the allowlist keys it the same way as a
                // visited page. A missing "on" counts as false.
                _allow.Set("https://" + S(m, "host") + "/", m["on"]?.GetValue<bool>() ?? false);
                UpdateShield();
                return true;
            case "permForget":
                _perm.Forget(S(m, "site"));
                return true;
            case "allowHttp":
                {
                    var u = S(m, "url");
                    // Only absolute http URLs are accepted. The exception is granted, then the
                    // current tab opens the URL.
                    if (!Uri.TryCreate(u, UriKind.Absolute, out var abs) || abs.Scheme != "http") return false;
                    s_https.AllowHttp(u);
                    _cur?.View.CoreWebView2?.Navigate(abs.AbsoluteUri);
                    return true;
                }
            case "updateLists":
                // Forces a list refresh and returns the new network rule count.
                await Shield.UpdateAsync(true);
                return Shield.Engine.RuleCount;
            case "clearData":
                // Builds the data kinds from the flags in the request. If none is set, nothing is
                // cleared. History also clears and saves the app's own store.
                CoreWebView2BrowsingDataKinds kinds = 0;
                if (m["cookies"]?.GetValue<bool>() ?? false) kinds |= CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage;
                if (m["cache"]?.GetValue<bool>() ?? false) kinds |= CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache;
                if (m["history"]?.GetValue<bool>() ?? false) { kinds |= CoreWebView2BrowsingDataKinds.BrowsingHistory | CoreWebView2BrowsingDataKinds.DownloadHistory; _history.Clear(); _history.Save(); }
                if (kinds != 0) await Profile.ClearBrowsingDataAsync(kinds);
                return true;
            case "pickDownloads":
                using (var dlg = new FolderBrowserDialog { Description = "Save downloads to", SelectedPath = Profile.DefaultDownloadFolderPath })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _set.DownloadsFolder = dlg.SelectedPath;
                        SaveSettings();
                        // Also updates the tabs already open, since the setting alone reaches only
                        // tabs created later.
                        foreach (var t2 in _tabs) if (t2.View.CoreWebView2 != null) t2.View.CoreWebView2.Profile.DefaultDownloadFolderPath = dlg.SelectedPath;
                    }
                return true;
            case "openExtFolder":
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{ExtensionsDir}\"") { UseShellExecute = true });
                return true;
            case "addExt":
                await LoadExtension();
                return true;
            case "extEnable":
                {
                    var exts = await Profile.GetBrowserExtensionsAsync();
                    // Extensions are matched by id. An unknown id does nothing.
                    var ext = exts.FirstOrDefault(y => y.Id == S(m, "extId"));
                    if (ext != null) await ext.EnableAsync(m["on"]?.GetValue<bool>() ?? false);
                    return true;
                }
            case "extRemove":
                {
                    var exts = await Profile.GetBrowserExtensionsAsync();
                    var ext = exts.FirstOrDefault(y => y.Id == S(m, "extId"));
                    if (ext != null)
                    {
                        // The name is taken before removal because the folder cleanup below
                        // matches folders on their manifest name.
                        var name = ext.Name;
                        await ext.RemoveAsync();
                        // remove the matching folder so it isn't reloaded on next start
                        foreach (var dir in Directory.GetDirectories(ExtensionsDir))
                            if (ManifestName(dir) == name) try { Directory.Delete(dir, true); } catch { }
                    }
                    return true;
                }
            case "checkUpdate":
                return await AutoUpdate.CheckAsync(_set, this, interactive: true);
            case "history":
                return _history.Search(S(m, "q"));
            case "historyDelete":
                // The time is parsed round-trip and converted to UTC before the entry is deleted.
                _history.Delete(S(m, "url"), DateTime.Parse(S(m, "time"), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime());
                _history.Save();
                return true;
            case "historyDeleteSince":
                // With no minutes given, the last 60 minutes are deleted.
                _history.DeleteSince(DateTime.UtcNow.AddMinutes(-(m["minutes"]?.GetValue<int>() ?? 60)));
                _history.Save();
                return true;
            case "historyClear":
                _history.Clear();
                _history.Save();
                return true;
            case "bookmarks":
                return new
                {
                    bar = _bm.Bar, other = _bm.Other,
                    sources = BookmarkStore.FindChromiumProfiles(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData)).Select(p => p.Name).ToList()
                };
            case "bmAdd":
                {
                    var url = S(m, "url");
                    // No URL means a folder is created. A link's URL goes through the settings'
                    // URL handling first.
                    _bm.Add(S(m, "parentId"), url == null ? BookmarkNode.Folder(S(m, "title")) : BookmarkNode.Link(S(m, "title"), _set.Fix(url)));
                    SaveBookmarks();
                    return true;
                }
            case "bmRename":
                _bm.Rename(S(m, "nodeId"), S(m, "title"), S(m, "url"));
                SaveBookmarks();
                return true;
            case "bmDelete":
                _bm.Delete(S(m, "nodeId"));
                SaveBookmarks();
                return true;
            case "bmMove":
                // A missing index is sent as -1.
                _bm.Move(S(m, "nodeId"), S(m, "parentId"), m["index"]?.GetValue<int>() ?? -1);
                SaveBookmarks();
                return true;
            case "bmImport":
                {
                    var src = BookmarkStore.FindChromiumProfiles(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData)).FirstOrDefault(p => p.Name == S(m, "source"));
                    // A null Path means no profile matched the requested name.
                    if (src.Path == null) return "Profile not found";
                    // Sharing for read-write and delete lets the file be read while another
                    // program still has it open.
                    using var fs = new FileStream(src.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var sr = new StreamReader(fs);
                    // Imported bookmarks go into the "other" folder, and the reply reports how
                    // many were added.
                    var n = _bm.Import(BookmarkStore.ParseChromium(await sr.ReadToEndAsync(), "Imported from " + src.Name), "other");
                    SaveBookmarks();
                    return $"Imported {n} bookmarks from {src.Name} into Other bookmarks";
                }
            case "bmImportHtml":
                using (var dlg = new OpenFileDialog { Filter = "Bookmark files (*.html;*.htm)|*.html;*.htm|All files|*.*", Title = "Import bookmarks from HTML" })
                {
                    // Cancelling the dialog returns "" and changes nothing.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return "";
                    var n = _bm.Import(BookmarkStore.ParseHtml(File.ReadAllText(dlg.FileName), "Imported from " + Path.GetFileName(dlg.FileName)), "other");
                    SaveBookmarks();
                    return $"Imported {n} bookmarks";
                }
            case "bmExport":
                // The default file name includes today's date.
                using (var dlg = new SaveFileDialog { Filter = "HTML bookmark file (*.html)|*.html", FileName = $"bookmarks_{DateTime.Now:yyyy-MM-dd}.html" })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return "";
                    File.WriteAllText(dlg.FileName, _bm.ExportHtml());
                    return "Exported to " + dlg.FileName;
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Uses the configured folder, or "extensions" in the data folder when none is set. The folder
    /// is created on every read.
    /// </summary>
    string ExtensionsDir
    {
        get
        {
            var dir = string.IsNullOrWhiteSpace(_set.ExtensionsFolder) ? Path.Combine(Shield.DataDir, "extensions") : _set.ExtensionsFolder;
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    /// <summary>
    /// The profile of the first tab whose engine exists. It throws when no tab has an engine yet.
    /// </summary>
    CoreWebView2Profile Profile => _tabs.Select(t => t.View.CoreWebView2).First(w => w != null).Profile;

    /// <summary>
    /// Reuses a tab already showing the page, matched by prefix so query strings still match, and
    /// reloads it. Otherwise a blank current tab is reused, or a new tab is opened.
    /// </summary>
    async Task OpenPage(string name)
    {
        string url = PagesOrigin + name + ".html";
        var existing = _tabs.FirstOrDefault(t => t.View.CoreWebView2?.Source?.StartsWith(url) ?? false);
        if (existing != null) { Select(existing); existing.View.Reload(); return; }
        if (_cur != null && (_cur.View.CoreWebView2?.Source ?? NewTabUrl).StartsWith("about:")) Navigate(url);
        else await NewTab(url);
    }

    /// <summary>
    /// Adds every subfolder that has a manifest.json and whose manifest name is not already loaded.
    /// A failure on one folder does not stop the others.
    /// </summary>
    async Task LoadExtensionsFolder()
    {
        try
        {
            var loaded = (await Profile.GetBrowserExtensionsAsync()).Select(e => e.Name).ToHashSet();
            foreach (var dir in Directory.GetDirectories(ExtensionsDir).Where(d => File.Exists(Path.Combine(d, "manifest.json"))))
            {
                try { if (!loaded.Contains(ManifestName(dir))) await Profile.AddBrowserExtensionAsync(dir); }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the manifest's name field, or null if the file is missing or is not valid JSON.
    /// </summary>
    static string ManifestName(string dir)
    {
        try { return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")))?["name"]?.GetValue<string>(); }
        catch { return null; }
    }

    /// <summary>
    /// Copies every file under src into dst, keeping the relative paths and overwriting existing
    /// files.
    /// </summary>
    static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, f);
            var target = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target, true);
        }
    }

    /// <summary>
    /// UpgradedFrom and UpgradeHops track the HTTPS upgrade redirect chain. Stripped counts the
    /// tracking parameters removed since the last top-level navigation; Rewritten is the address
    /// RewriteNavigation posted in its place.
    /// </summary>
    class Tab { public Microsoft.Web.WebView2.WinForms.WebView2 View; public TabButton Btn; public string Pending; public List<string> Blocked = new(); public string Title = "New Tab"; public string UpgradedFrom; public int UpgradeHops; public int Stripped; public string Rewritten; }

    /// <summary>
    /// Colors menu selection, borders, separators and the image margin from the window's palette.
    /// </summary>
    class DarkColors : ProfessionalColorTable
    {
        readonly Palette _pal;
        public DarkColors(Palette p) => _pal = p;
        public override Color ToolStripDropDownBackground => _pal.Bar;
        public override Color MenuItemSelected => _pal.Hover;
        public override Color MenuItemSelectedGradientBegin => _pal.Hover;
        public override Color MenuItemSelectedGradientEnd => _pal.Hover;
        public override Color MenuItemBorder => _pal.Hover;
        public override Color MenuBorder => _pal.Border;
        public override Color SeparatorDark => _pal.Border;
        public override Color SeparatorLight => _pal.Bar;
        public override Color ImageMarginGradientBegin => _pal.Bar;
        public override Color ImageMarginGradientMiddle => _pal.Bar;
        public override Color ImageMarginGradientEnd => _pal.Bar;
    }

    // ============================================================================
    // Privacy fortification
    // ============================================================================

    static readonly Dictionary<string, string> PermLabel = new()
    {
        ["camera"] = "use your camera", ["microphone"] = "use your microphone",
        ["geolocation"] = "know your location", ["notifications"] = "show notifications",
        ["clipboard"] = "read your clipboard", ["midi"] = "control MIDI devices",
        ["sensors"] = "use motion sensors", ["windowManagement"] = "manage windows on your screens",
        ["localFonts"] = "list fonts on this PC (fingerprinting risk)",
        ["autoplay"] = "autoplay media with sound"
    };

    void InitPrivacy()
    {
        // Private windows get a throwaway in-memory store: nothing about which
        // sites asked for what is written to disk.
        _perm = new SitePermissions(IsPrivate ? null : Path.Combine(Shield.DataDir, "permissions.json"));
        // Applies the current notification default right away.
        ApplyPermDefaults();
    }

    /// <summary>
    /// Cleared before refilling, so turning the option off removes the block it added.
    /// </summary>
    void ApplyPermDefaults()
    {
        _perm.DefaultBlock.Clear();
        if (_set.BlockNotificationPrompts) _perm.DefaultBlock.Add("notifications");
    }

    /// <summary>
    /// Returns true when it cancelled e and posted a replacement navigation. The HTTPS upgrade runs
    /// first, then parameter stripping on the upgraded URL.
    /// </summary>
    bool RewriteNavigation(Tab t, CoreWebView2NavigationStartingEventArgs e)
    {
        string url = e.Uri, target = url;
        if (_set.HttpsOnly)
        {
            var up = s_https.Upgrade(target);
            if (up != null)
            {
                // Only redirected upgrades are counted. Hops 1 to 3 pass, and the fourth shows the
                // https-only page with a redirect-loop error.
                if (e.IsRedirected && ++t.UpgradeHops > 3)
                {
                    e.Cancel = true; t.UpgradeHops = 0; t.UpgradedFrom = null;
                    var wvRedir = t.View.CoreWebView2;
                    BeginInvoke(new Action(() =>
                        wvRedir.Navigate(PagesOrigin + "https-only.html?url=" + Uri.EscapeDataString(url) + "&err=RedirectLoop")));
                    return true;
                }
                // The original URL is kept so OnNavigationFailed can offer it if the upgraded load
                // fails.
                target = up; t.UpgradedFrom = url;
            }
        }
        // Stripping applies only where the shield is active for the target URL, and each change
        // adds to the tab's Stripped count.
        if (_set.StripTrackingParams && ShieldActive(target))
        {
            var cleaned = UrlCleaner.Strip(target);
            if (cleaned != null) { target = cleaned; t.Stripped++; }
        }
        // Unchanged URLs go ahead without any rewrite.
        if (target == url) return false;
        e.Cancel = true;
        var wv = t.View.CoreWebView2;
        // Recorded so the NavigationStarting handler keeps the Stripped count when the replacement
        // navigation arrives.
        t.Rewritten = target;
        // Posted with BeginInvoke so the new navigation starts after this event handler has
        // returned.
        BeginInvoke(new Action(() => { try { wv.Navigate(target); } catch { } }));
        return true;
    }

    void OnNavigationFailed(Tab t, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A success ends the upgrade chain and resets its state.
        if (e.IsSuccess) { t.UpgradeHops = 0; t.UpgradedFrom = null; return; }
        var retry = t.UpgradedFrom; if (retry == null) return;
        var status = e.WebErrorStatus;
        // A cancelled navigation leaves the upgrade state in place for the navigation that
        // replaces it.
        if (status == CoreWebView2WebErrorStatus.OperationCanceled) return;
        t.UpgradedFrom = null; t.UpgradeHops = 0;
        // The https-only page gets the original URL and the error status as escaped query
        // parameters.
        t.View.CoreWebView2.Navigate(PagesOrigin + "https-only.html?url=" + Uri.EscapeDataString(retry) + "&err=" + Uri.EscapeDataString(status.ToString()));
    }

    /// <summary>
    /// Skipped when cosmetic filtering is off, the page is not http(s), or the shield is off for
    /// it. Any error is ignored.
    /// </summary>
    async Task InjectCosmetic(Tab t)
    {
        try
        {
            var wv = t.View.CoreWebView2;
            var src = wv?.Source;
            if (!_set.CosmeticFiltering || src == null || !src.StartsWith("http") || !ShieldActive(src)) return;
            var css = Shield.Engine.HideCss(new Uri(src).Host);
            if (css.Length == 0) return;
            // The CSS is JSON-serialized into a string literal, so quotes or newlines in it cannot
            // break the injected script.
            var js = "(()=>{const s=document.createElement('style');s.id='galrodor-shield';s.textContent="
                   + System.Text.Json.JsonSerializer.Serialize(css) + ";(document.head||document.documentElement).appendChild(s);})()";
            await wv.ExecuteScriptAsync(js);
        }
        catch { }
    }

    /// <summary>
    /// Maps WebView2 permission kinds to the keys used for stored choices and labels. Any other
    /// kind gives null.
    /// </summary>
    static string PermKind(CoreWebView2PermissionKind k) => k switch
    {
        CoreWebView2PermissionKind.Camera => "camera", CoreWebView2PermissionKind.Microphone => "microphone",
        CoreWebView2PermissionKind.Geolocation => "geolocation", CoreWebView2PermissionKind.Notifications => "notifications",
        CoreWebView2PermissionKind.ClipboardRead => "clipboard", CoreWebView2PermissionKind.MidiSystemExclusiveMessages => "midi",
        CoreWebView2PermissionKind.OtherSensors => "sensors", CoreWebView2PermissionKind.WindowManagement => "windowManagement",
        CoreWebView2PermissionKind.LocalFonts => "localFonts", CoreWebView2PermissionKind.Autoplay => "autoplay",
        _ => null
    };

    /// <summary>Stored choice first, then an unprompted deny for non-user-initiated notification/clipboard requests,
    /// else a dialog asks. An unrecognised kind (future WebView2 enum) is denied outright, unprompted.</summary>
    void OnPermission(Tab t, CoreWebView2PermissionRequestedEventArgs e)
    {
        var kind = PermKind(e.PermissionKind);
        if (kind == null) { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; return; }
        // Autoplay returns without setting Handled, so the engine's default handling applies.
        if (kind == "autoplay") return;
        var stored = _perm.Get(e.Uri, kind);
        // A stored Allow or Deny is applied without asking.
        if (stored != PermState.Ask) { e.State = stored == PermState.Allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny; e.Handled = true; return; }
        bool deny = !e.IsUserInitiated && (kind is "notifications" or "clipboard");
        if (deny) { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; return; }
        // The deferral keeps the request open while the dialog runs later on the message loop.
        var def = e.GetDeferral();
        BeginInvoke(new Action(() =>
        {
            try
            {
                var site = SitePermissions.Site(e.Uri);
                using var f = new Form { Text = "Permission request", Width = 460, Height = 190, FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, BackColor = Theme.Bar, ForeColor = Theme.Fg,
                    Font = new Font(Theme.UiFont, 9.5f) };
                // Unlabelled kinds show their key in the message.
                var msg = new Label { Text = $"{site} wants to {PermLabel.GetValueOrDefault(kind, kind)}.", Left = 16, Top = 16, Width = 410, Height = 40 };
                var remember = new CheckBox { Text = IsPrivate ? "Remember until private windows close" : "Remember for this site", Left = 16, Top = 60, Width = 300, Checked = true, ForeColor = Theme.Fg };
                var allow = new Button { Text = "Allow", DialogResult = DialogResult.Yes, Left = 266, Top = 100, Width = 80, FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentDeep };
                var block = new Button { Text = "Block", DialogResult = DialogResult.No, Left = 352, Top = 100, Width = 80, FlatStyle = FlatStyle.Flat };
                f.Controls.AddRange(new Control[] { msg, remember, allow, block });
                f.CancelButton = block;
                bool ok = f.ShowDialog(this) == DialogResult.Yes;
                // The choice is stored only when the box is ticked. In a private window that store
                // is in memory only.
                if (remember.Checked) _perm.Set(e.Uri, kind, ok ? PermState.Allow : PermState.Deny);
                e.State = ok ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                e.Handled = true;
            }
            catch { e.State = CoreWebView2PermissionState.Deny; }
            finally { def.Complete(); }
        }));
    }

    /// <summary>
    /// For http(s) pages only: one submenu per permission kind except autoplay, listing Ask, Allow
    /// and Deny with a dot on the current state.
    /// </summary>
    void AddPermissionsMenu(ContextMenuStrip m, string src)
    {
        if (!src.StartsWith("http")) return;
        var site = SitePermissions.Site(src);
        var sub = new ToolStripMenuItem("Site permissions for " + site) { ForeColor = Fg };
        sub.DropDown.BackColor = Bar;
        ((ToolStripDropDownMenu)sub.DropDown).ShowImageMargin = false;
        sub.DropDown.Renderer = new ToolStripProfessionalRenderer(new DarkColors(_pal));
        foreach (var kind in SitePermissions.Kinds.Where(k => k != "autoplay"))
        {
            var state = _perm.Get(src, kind);
            var top = new ToolStripMenuItem($"{kind}: {state}") { ForeColor = Fg };
            top.DropDown.BackColor = Bar;
            ((ToolStripDropDownMenu)top.DropDown).ShowImageMargin = false;
            top.DropDown.Renderer = new ToolStripProfessionalRenderer(new DarkColors(_pal));
            foreach (var st in new[] { PermState.Ask, PermState.Allow, PermState.Deny })
            {
                var li = new ToolStripMenuItem((st == state ? "● " : "   ") + st) { ForeColor = Fg };
                li.Click += (_, _) => _perm.Set(src, kind, st);
                top.DropDownItems.Add(li);
            }
            sub.DropDownItems.Add(top);
        }
        sub.DropDownItems.Add(new ToolStripSeparator());
        var reset = new ToolStripMenuItem("Reset all for this site") { ForeColor = Fg };
        // Reset works on the site key, while the per-kind items pass the full page URL.
        reset.Click += (_, _) => _perm.Forget(site);
        sub.DropDownItems.Add(reset);
        m.Items.Add(sub);
        // The stripped-parameter count and the HTTP warning are added here so they appear with the
        // site's entries.
        if (_cur?.Stripped > 0)
            m.Items.Add(new ToolStripLabel($"Tracking parameters removed this tab: {_cur.Stripped}") { ForeColor = Theme.Muted });
        if (_cur?.View.CoreWebView2?.Source?.StartsWith("http://") ?? false)
            m.Items.Add(new ToolStripLabel("Not secure: HTTP allowed for this site (this run only)") { ForeColor = Theme.Amber });
    }

    /// <summary>Close flow for a normal window when the option is on. Runs once (gated by _exitCleared): clears cookies and site
    /// storage for the whole profile, or, if the user kept sites signed in, deletes only the cookies NOT matching Settings ▸ Privacy's
    /// "Keep signed in on these sites" list.</summary>
    async Task ClearOnExitAsync()
    {
        try
        {
            // Uses any tab with an engine. If none has one, nothing is cleared.
            var core = _tabs.Select(t => t.View.CoreWebView2).FirstOrDefault(x => x != null);
            if (core == null) return;
            // With an empty keep list, cookies, all DOM storage and cache storage are cleared for
            // the whole profile.
            if (_set.KeepCookiesFor.Count == 0) { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.CacheStorage); return; }
            var cm = core.CookieManager;
            // A null URI asks for every cookie in the profile. Each cookie's domain is then
            // checked against the keep list.
            var all = await cm.GetCookiesAsync(null);
            foreach (var c in all)
                if (ClearOnExit.ShouldDelete(c.Domain, _set.KeepCookiesFor)) cm.DeleteCookie(c);
        }
        catch { }
    }

    /// <summary>
    /// True when no other open, undisposed, non-private window of this class exists.
    /// </summary>
    bool IsLastNormalWindow => !Application.OpenForms.OfType<MainForm>().Any(f => f != this && !f.IsPrivate && !f.IsDisposed);

    // -------- Suggest ---------------------
    void InitSuggest()
    {
        // Added to the form and brought to the front so the list draws over the toolbar and the
        // page.
        Controls.Add(_sugg); _sugg.BringToFront();
        _sugg.DrawItem += DrawSuggestion;
        // Hovering moves the highlight.
        _sugg.MouseMove += (_, e) => { var i = _sugg.IndexFromPoint(e.Location); if (i >= 0 && i != _sugg.SelectedIndex) _sugg.SelectedIndex = i; };
        // A press on a row navigates to that row's URL straight away.
        _sugg.MouseDown += (_, e) =>
        {
            var i = _sugg.IndexFromPoint(e.Location);
            if (i >= 0) { var url = _suggItems[i].Url; HideSuggest(); Navigate(url); }
        };
        _address.TextChanged += (_, _) => { if (!_suggSuppress) UpdateSuggest(); };
        // The hide is deferred so it does not happen while focus is moving into the list.
        _address.LostFocus += (_, _) => BeginInvoke(new Action(() => { if (!_sugg.Focused) HideSuggest(); }));
        _address.KeyDown += (_, e) =>
        {
            if (!_sugg.Visible) return;
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
            {
                e.SuppressKeyPress = e.Handled = true;
                // Clamped to the list. For example, Down on the last row stays on the last row.
                var i = Math.Clamp(_sugg.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, _sugg.Items.Count - 1);
                _sugg.SelectedIndex = i;
                _suggSuppress = true;
                // Row 0 shows the text as typed; other rows put their URL in the box. The suppress
                // flag stops this edit from rebuilding the list.
                _address.Text = i == 0 ? _suggItems[0].Text : _suggItems[i].Url;
                _address.SelectionStart = _address.Text.Length;
                _suggSuppress = false;
            }
            else if (e.KeyCode == Keys.Escape) HideSuggest();
        };
        // Keeps the list under the pill when the window is resized.
        Resize += (_, _) => { if (_sugg.Visible) PlaceSuggest(); };
    }

    /// <summary>The highlighted suggestion's URL, for the Enter key. Suggestion 0 is the typed text (or inline completion), so it keeps
    /// Enter's own navigate-as-typed behaviour; only a genuine arrow-key pick changes what's navigated.</summary>
    string PickSuggestion()
    {
        // Row 0 gives null, so Enter navigates the address text itself.
        string url = _sugg.Visible && _sugg.SelectedIndex > 0 ? _suggItems[_sugg.SelectedIndex].Url : null;
        HideSuggest();
        return url;
    }

    /// <summary>
    /// The list is emptied together with hiding, so the index lookups that use it find no stale
    /// rows.
    /// </summary>
    void HideSuggest() { _sugg.Visible = false; _suggItems.Clear(); }

    void UpdateSuggest()
    {
        var text = _address.Text;
        // Typing means the text grew with the caret at its end. "exa" becoming "exam" counts;
        // backspacing does not, so a deleted completion is not filled in again at once.
        bool typing = text.Length > _suggPrevLen && _address.SelectionStart == text.Length;
        _suggPrevLen = text.Length;
        if (!_set.AddressSuggestions || !_address.Focused || text.Trim().Length == 0) { HideSuggest(); return; }
        var bms = _bm?.AllNodes() ?? Enumerable.Empty<BookmarkNode>();
        // Drawn from the last 5000 history entries and all bookmarks.
        _suggItems = Omnibox.Suggest(text, _set, _history.All.TakeLast(5000), bms);
        // One suggestion or fewer hides the list.
        if (_suggItems.Count <= 1) { HideSuggest(); return; }
        _sugg.BeginUpdate(); _sugg.Items.Clear();
        foreach (var it in _suggItems) _sugg.Items.Add(it.Text);
        _sugg.SelectedIndex = 0;
        _sugg.EndUpdate();
        PlaceSuggest();
        _sugg.Visible = true; _sugg.BringToFront();
        // inline autocomplete: only while the user typed forward at the end, and never
        // clobber what they typed — the selection highlights just the completion tail.
        var inline = typing ? Omnibox.InlineCompletion(text, _suggItems) : "";
        // Example: typing "exa" with a completion "mple.com" sets "example.com" and selects
        // "mple.com". _suggPrevLen becomes 3, so typing "m" over the selection gives length 4 > 3
        // and counts as typing.
        if (inline.Length > 0)
        {
            _suggSuppress = true;                                           // programmatic text change must not re-open us
            int start = text.Length;
            _address.Text = text + inline;
            _address.Select(start, inline.Length);
            _suggPrevLen = start;                                          // so the next echoed event sees "not typing"
            _suggSuppress = false;
        }
    }

    /// <summary>
    /// The pill sits inside nested panels, so its origin is converted through screen coordinates.
    /// Height is rows times ItemHeight plus 2: 5 rows give 172 px.
    /// </summary>
    void PlaceSuggest()
    {
        var loc = PointToClient(_pill.PointToScreen(Point.Empty));
        _sugg.BackColor = Theme.Pill; _sugg.ForeColor = Theme.Fg;
        _sugg.SetBounds(loc.X, loc.Y + _pill.Height + 2, _pill.Width, _sugg.ItemHeight * _sugg.Items.Count + 2);
    }

    /// <summary>
    /// Rows outside _suggItems are skipped. The glyph comes from the kind, with Direct forced to
    /// home. The text takes at most half the row, and the title follows it after the measured text
    /// width.
    /// </summary>
    void DrawSuggestion(object sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _suggItems.Count) return;
        var it = _suggItems[e.Index];
        var g = e.Graphics;
        using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Hover : Theme.Pill)) g.FillRectangle(bg, e.Bounds);
        var glyph = it.Kind switch { SuggestKind.Bookmark => Glyph.Star, SuggestKind.Search => Glyph.Search, _ => Glyph.Reload };
        if (it.Kind == SuggestKind.Direct) glyph = Glyph.Home;
        Icons.Draw(g, glyph, new RectangleF(e.Bounds.X + 12, e.Bounds.Y + 9, 16, 16), Theme.Muted, 1.6f);
        using var url = new Font(Theme.UiFont, 10f);
        using var ttl = new Font(Theme.UiFont, 9f);
        int x0 = e.Bounds.X + 40;
        TextRenderer.DrawText(g, it.Text, url, new Rectangle(x0, e.Bounds.Y, e.Bounds.Width / 2, e.Bounds.Height), Theme.Fg, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        int urlW = TextRenderer.MeasureText(g, it.Text, url, new Size(e.Bounds.Width / 2, e.Bounds.Height), TextFormatFlags.NoPrefix).Width;
        if (!string.IsNullOrEmpty(it.Title))
            TextRenderer.DrawText(g, "— " + it.Title, ttl, new Rectangle(x0 + urlW + 6, e.Bounds.Y, e.Bounds.Right - x0 - urlW - 16, e.Bounds.Height), Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
