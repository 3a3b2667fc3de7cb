// Stand-in for Microsoft's WebView2 (package Microsoft.Web.WebView2), which can't run here: it needs
// Windows' Edge WebView2 runtime. Options, settings, headers, event args and enums, named as in the real package.
namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Options, settings, header, deferral and event-argument holders and enums that the stub engine
/// fills and reads; apart from the deferral, whose Complete ends a task, they only keep values.
/// </summary>
public class CoreWebView2EnvironmentOptions
{
    public string AdditionalBrowserArguments { get; set; }
    public bool AreBrowserExtensionsEnabled { get; set; }
    public bool EnableTrackingPrevention { get; set; } = true;
}

public class CoreWebView2ControllerOptions
{
    internal CoreWebView2ControllerOptions() { }
    public string ProfileName { get; set; }
    public bool IsInPrivateModeEnabled { get; set; }
}

/// <summary>Kept only; nothing here renders or prompts.</summary>
public class CoreWebView2Settings
{
    public bool IsReputationCheckingRequired { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public class CoreWebView2HttpRequestHeaders
{
    internal readonly Dictionary<string, string> All = new(StringComparer.OrdinalIgnoreCase);
    public void SetHeader(string name, string value) => All[name] = value;
}

public class CoreWebView2Deferral
{
    readonly TaskCompletionSource<bool> _done = new();
    internal Task Done => _done.Task;
    public void Complete() => _done.TrySetResult(true);
}

public class CoreWebView2NavigationStartingEventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool redirected, CoreWebView2HttpRequestHeaders headers)
    { Uri = uri; IsRedirected = redirected; RequestHeaders = headers; }
    public string Uri { get; }
    public bool IsRedirected { get; }
    public bool Cancel { get; set; }
    public CoreWebView2HttpRequestHeaders RequestHeaders { get; }
}

public class CoreWebView2NavigationCompletedEventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
    public bool IsSuccess { get; }
    /// <summary>Unknown after a success, as the real engine reports it.</summary>
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2SourceChangedEventArgs { }

public class CoreWebView2DOMContentLoadedEventArgs { }

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; set; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse() { }
    /// <summary>
    /// Only the status code is kept here, unlike the real response, which also carries content,
    /// headers and a reason phrase.
    /// </summary>
    public int StatusCode { get; set; }
}

public class CoreWebView2WebResourceRequestedEventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(string uri, CoreWebView2WebResourceContext context) { Request = new(uri); ResourceContext = context; }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceContext ResourceContext { get; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2PermissionRequestedEventArgs
{
    CoreWebView2Deferral _def;
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind, bool userInitiated)
    { Uri = uri; PermissionKind = kind; IsUserInitiated = userInitiated; }
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public bool IsUserInitiated { get; }
    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() => _def ??= new();
    /// <summary>Completes when the handler's deferral does (at once when it took none).</summary>
    internal Task Done => _def?.Done ?? Task.CompletedTask;
}

public class CoreWebView2NewWindowRequestedEventArgs
{
    CoreWebView2Deferral _def;
    /// <summary>
    /// Always null in this stub, as nothing sets it; the real event args carry the address the page
    /// asked to open.
    /// </summary>
    public string Uri { get; }
    public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() => _def ??= new();
}

public enum CoreWebView2WebResourceContext
{
    All = 0, Document = 1, Stylesheet = 2, Image = 3, Media = 4, Font = 5, Script = 6, XmlHttpRequest = 7, Fetch = 8,
    EventSource = 10, Websocket = 11, Ping = 14, Other = 16
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0, ServerUnreachable = 6, Timeout = 7, ConnectionAborted = 9, ConnectionReset = 10, CannotConnect = 12,
    HostNameNotResolved = 13, OperationCanceled = 14, RedirectFailed = 15
}

public enum CoreWebView2PermissionKind
{
    UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4, OtherSensors = 5, ClipboardRead = 6,
    Autoplay = 9, LocalFonts = 10, MidiSystemExclusiveMessages = 11, WindowManagement = 12
}

public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

[Flags]
public enum CoreWebView2BrowsingDataKinds
{
    CacheStorage = 16, AllDomStorage = 32, Cookies = 64, AllSite = 128, DiskCache = 256, DownloadHistory = 512,
    BrowsingHistory = 4096, AllProfile = 16384
}

/// <summary>
/// Light is missing in this stub; the real enum has Auto, Light and Dark.
/// </summary>
public enum CoreWebView2PreferredColorScheme { Auto = 0, Dark = 2 }

public enum CoreWebView2TrackingPreventionLevel { Balanced = 2, Strict = 3 }

/// <summary>
/// Only Deny here; the real enum also has Allow and DenyCors.
/// </summary>
public enum CoreWebView2HostResourceAccessKind { Deny = 0 }
