using Galrodor.Core;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class StartTests
{
    [Theory]
    [InlineData(Startup.Session, 0, null, "A B", 0)]
    [InlineData(Startup.Session, -1, null, "A B", 1)]
    [InlineData(Startup.Home, 0, null, "H", 0)]
    [InlineData(Startup.NewTab, 0, null, "about:blank", 0)]
    [InlineData(Startup.Session, 0, "/C", "C", 0)]
    public void Start_opens_the_tabs_of_the_startup_setting(Startup startup, int active, string start, string titles, int cur) => Ui.Run(() =>
    {
        using var site = new Site();
        Ui.Setup(s => { s.HttpsOnly = false; s.Startup = startup; s.Homepage = site.Page("/H", "H"); });
        Json.Save(Path.Combine(Shield.DataDir, "session.json"), new SessionState { Tabs = { site.Page("/A", "A"), site.Page("/B", "B") }, Active = active });
        var f = Ui.Open(start == null ? null : site.Page(start, "C"));
        var tabs = Ui.Tabs(f).Cast<object>();
        Ui.Until(() => Ui.Get<System.Windows.Forms.Timer>(f, "_saveTimer").Enabled && tabs.All(t => !Ui.Loading(Ui.View(t).CoreWebView2)), "the start tabs");
        Assert.Equal(titles, string.Join(" ", tabs.Select(t => Ui.View(t).CoreWebView2.DocumentTitle)));
        Assert.Same(Ui.Tabs(f)[cur], Ui.Cur(f));
        Assert.Equal(Ui.Core(f).DocumentTitle + " — ZenviFen", f.Text);
    });
}
