using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ZenviFen.Tests;

[CollectionDefinition("ui", DisableParallelization = true)]
public class UiCollection { }

/// <summary>
/// Runs window tests on one UI thread, each with an empty data folder (Shield.DataDir follows
/// XDG_DATA_HOME under Mono, set here before anything reads it), and drives them by pumping messages.
/// </summary>
static class Ui
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zf-tests-" + Process.GetCurrentProcess().Id);
    static readonly BlockingCollection<Action> Queue = new();

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));

    static Ui()
    {
        var t = new Thread(() => { foreach (var a in Queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Runs body on the UI thread with a fresh data folder; every window left open is closed after it.</summary>
    public static void Run(Action body)
    {
        Exception err = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try
            {
                if (Directory.Exists(Shield.DataDir)) Directory.Delete(Shield.DataDir, true);
                // A fresh list stamp keeps the shield's start-up refresh off the network.
                Directory.CreateDirectory(Path.Combine(Shield.DataDir, "lists"));
                File.WriteAllText(Path.Combine(Shield.DataDir, "lists", ".updated"), "");
                body();
            }
            catch (Exception e) { err = e; }
            finally
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) { try { f.Close(); f.Dispose(); } catch { } }
                Pump(200);
                done.Set();
            }
        });
        if (!done.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("The window test did not finish (an unanswered dialog?)");
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
    }

    public static void Pump(int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(2); } }

    /// <summary>Pumps messages until cond holds; fails after ms.</summary>
    public static void Until(Func<bool> cond, string what = "condition", int ms = 10000)
    {
        if (!Wait(cond, ms)) throw new TimeoutException("Timed out waiting for " + what);
    }

    /// <summary>Pumps messages until cond holds or ms pass; whether it held (for Answer callbacks, which must not throw).</summary>
    public static bool Wait(Func<bool> cond, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(2);
        }
        return true;
    }

    /// <summary>Writes settings.json as the Settings page would; loopback sites are plain http, so tests that load
    /// one turn HTTPS-Only off.</summary>
    public static void Setup(Action<Galrodor.Core.Settings> change)
    {
        var s = new Galrodor.Core.Settings();
        change(s);
        Galrodor.Core.Json.Save(Path.Combine(Shield.DataDir, "settings.json"), s);
    }

    /// <summary>Opens a window as Program does and waits for its first tab to finish loading.</summary>
    public static MainForm Open(string start = null, bool isPrivate = false)
    {
        var f = new MainForm(start, isPrivate);
        f.Show();
        Until(() => Tabs(f).Count > 0 && Core(f) is { } c && !Loading(c), "the first tab");
        return f;
    }

    public static T Get<T>(object o, string name)
    {
        var t = o.GetType();
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        for (; t != null; t = t.BaseType)
        {
            if (t.GetField(name, all) is { } fi) return (T)fi.GetValue(o);
            if (t.GetProperty(name, all) is { } pi) return (T)pi.GetValue(o);
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    public static T Call<T>(object o, string method, params object[] args)
    {
        var r = o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.Invoke(o, args);
        if (r is Task task) { Until(() => task.IsCompleted, method); task.GetAwaiter().GetResult(); r = task.GetType().GetProperty("Result")?.GetValue(task); }
        return (T)r;
    }

    public static IList Tabs(MainForm f) => Get<IList>(f, "_tabs");
    public static object Cur(MainForm f) => Get<object>(f, "_cur");
    public static Microsoft.Web.WebView2.WinForms.WebView2 View(object tab) => Get<Microsoft.Web.WebView2.WinForms.WebView2>(tab, "View");
    public static CoreWebView2 Core(MainForm f) => Cur(f) is { } t ? View(t).CoreWebView2 : null;
    public static bool Loading(CoreWebView2 c) => Get<bool>(c, "IsLoading");

    /// <summary>Navigates the current tab as the address bar does and waits for the load to end.</summary>
    public static CoreWebView2 Go(MainForm f, string text)
    {
        var a = Get<TextBox>(f, "_address");
        a.Text = text;
        Call<object>(f, "Navigate", text);
        Pump(20);
        Until(() => !Loading(Core(f)), "the page " + text);
        return Core(f);
    }

    /// <summary>Every control of type T under root.</summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var k in All<T>(c)) yield return k;
        }
    }

    /// <summary>
    /// Arms a one-shot answer for the next modal dialog (MessageBox, prompt, picker): once a form
    /// other than a browser window is open, act runs on it. act should not assert: a failure there leaves
    /// the dialog open; it captures values to assert once the dialog has returned.
    /// </summary>
    public static void Answer(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x is not MainForm && x.Visible && x.Modal);
            if (dlg == null) return;
            timer.Stop(); timer.Dispose();
            act(dlg);
        };
        timer.Start();
    }

    /// <summary>The context menu shown last and still open (ShowMenu, ShowShield), found among Mono's tool strips.</summary>
    public static ContextMenuStrip Menu() => ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!
        .GetValue(null)).Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    /// <summary>Answers the next modal dialog by clicking its button with this text.</summary>
    public static void Click(string button) =>
        Answer(d => All<Button>(d).First(b => b.Text.Replace("&", "") == button).PerformClick());
}

/// <summary>A loopback web site for window tests (also as localhost, a second host): serves the pages it is given and records each request's headers.</summary>
sealed class Site : IDisposable
{
    readonly HttpListener _l = new();
    public readonly string Url;
    public readonly Dictionary<string, string> Pages = new();
    public readonly List<(string Path, System.Collections.Specialized.NameValueCollection Headers)> Requests = new();
    /// <summary>Set-Cookie header sent with every answer, when set.</summary>
    public string Cookie;

    public Site()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _l.Prefixes.Add(Url);
        _l.Prefixes.Add($"http://localhost:{port}/");
        _l.Start();
        Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                HttpListenerContext c;
                try { c = await _l.GetContextAsync(); } catch { return; }
                var path = c.Request.Url.AbsolutePath;
                lock (Requests) Requests.Add((path, c.Request.Headers));
                bool found = Pages.TryGetValue(path, out var html);
                var body = Encoding.UTF8.GetBytes(found ? html : "<title>Not found</title>");
                c.Response.StatusCode = found ? 200 : 404;
                c.Response.ContentType = "text/html; charset=utf-8";
                if (Cookie != null) c.Response.Headers.Add("Set-Cookie", Cookie);
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
    }

    /// <summary>Adds a page titled title at path and returns its address.</summary>
    public string Page(string path, string title, string body = "")
    {
        Pages[path] = $"<html><head><title>{title}</title></head><body>{body}</body></html>";
        return Url.TrimEnd('/') + path;
    }

    public void Dispose() { try { _l.Stop(); _l.Close(); } catch { } }
}
