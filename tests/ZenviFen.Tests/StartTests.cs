using Galrodor.Core;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class StartTests
{
    [Fact]
    public void Start_restores_the_session_and_loads_a_site() => Ui.Run(() =>
    {
        using var site = new Site();
        var a = site.Page("/a", "Page A");
        Ui.Setup(s => s.HttpsOnly = false);
        Json.Save(Path.Combine(Shield.DataDir, "session.json"), new SessionState { Tabs = { a, a }, Active = 0 });
        var f = Ui.Open();
        Ui.Until(() => Ui.Tabs(f).Count == 2 && !Ui.Loading(Ui.View(Ui.Tabs(f)[1]).CoreWebView2), "both tabs");
        Assert.Same(Ui.Tabs(f)[0], Ui.Cur(f));
        Assert.Equal("Page A — ZenviFen", f.Text);
    });
}
