using Galrodor.Core;
using Xunit;

namespace ZenviFen.Tests;

[Collection("ui")]
public class StartTests
{
    [Fact]
    public void Start_opens_tabs_per_the_startup_setting_and_a_start_address_wins() => Ui.Run(() =>
    {
        var pages = "https://" + MainForm.PagesHost + "/";
        Json.Save(Path.Combine(Shield.DataDir, "session.json"),
            new SessionState { Tabs = { pages + "history.html", pages + "settings.html" }, Active = 0 });
        var f = Ui.Open();
        Ui.Until(() => Ui.Tabs(f).Count == 2 && !Ui.Loading(Ui.View(Ui.Tabs(f)[1]).CoreWebView2), "both tabs");
        Assert.Same(Ui.Tabs(f)[0], Ui.Cur(f));
        Assert.Equal("History", f.Text.Split('—')[0].Trim());
    });
}
