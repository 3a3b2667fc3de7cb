/*
 * Loads adblock-style rule lines into a FilterEngine, then checks the block decisions, the matched
 * rule, the rule counts and the element-hiding CSS for each host. Every case builds a fresh engine
 * from only its own rules.
 */
using Galrodor.Filter;
using Xunit;

public class FilterTests
{
    /// <summary>
    /// A new engine per call keeps the rules of one case from affecting the next.
    /// </summary>
    static FilterEngine E(params string[] rules) { var e = new FilterEngine(); e.Load(rules); return e; }
    /// <summary>
    /// With no page given there is no page context for the request; the resource type defaults to
    /// Script.
    /// </summary>
    static bool Blocks(string rule, string url, string? page = null, ResType t = ResType.Script) => E(rule).Check(url, page, t).Blocked;

    /// <summary>
    /// "||" anchors a rule to a domain or any subdomain at a label boundary, so badads and
    /// ads.example.com.evil.net do not match. "^" also matches the end of the URL. A leading "|"
    /// anchors to the start of the URL and a trailing "|" to its end, so ".gif|" fails once a query
    /// follows. Plain text matches anywhere in the URL.
    /// </summary>
    [Theory]
    [InlineData("||ads.example.com^", "https://ads.example.com/x.js", true)]
    [InlineData("||ads.example.com^", "https://cdn.ads.example.com/x.js", true)]
    [InlineData("||ads.example.com^", "https://badads.example.com/x.js", false)]
    [InlineData("||ads.example.com^", "https://ads.example.com.evil.net/x.js", false)]
    [InlineData("||ads.example.com^", "https://ads.example.com", true)]
    [InlineData("|https://track.", "https://track.example.com/", true)]
    [InlineData("|https://track.", "https://a.com/?u=https://track.x", false)]
    [InlineData(".gif|", "https://a.com/p.gif", true)]
    [InlineData(".gif|", "https://a.com/p.gif?x=1", false)]
    [InlineData("/banner/1.", "https://a.com/img/banner/1.png", true)]
    public void Anchors_and_separators(string rule, string url, bool blocked) => Assert.Equal(blocked, Blocks(rule, url));

    /// <summary>
    /// The "*" here takes "42", but the store URL fails because "envelope/" never follows.
    /// </summary>
    [Theory]
    [InlineData("||sentry.io/api/*/envelope/", "https://o1.sentry.io/api/42/envelope/?k=1", true)]
    [InlineData("||sentry.io/api/*/envelope/", "https://o1.sentry.io/api/42/store/", false)]
    public void Wildcards(string rule, string url, bool blocked) => Assert.Equal(blocked, Blocks(rule, url));

    [Fact]
    public void Exceptions_win_over_blocks()
    {
        // The exception carries $script, so it lifts the block only for scripts; the png on the
        // same path stays blocked by the first rule.
        var e = E("||ads.example.com^", "@@||ads.example.com/ok/$script", "||cdn.net/ads/");
        var d = e.Check("https://ads.example.com/ok/a.js", null, ResType.Script);
        Assert.False(d.Blocked);
        Assert.Equal("@@||ads.example.com/ok/$script", d.Rule?.Raw);
        Assert.True(e.Check("https://ads.example.com/ok/a.png", null, ResType.Image).Blocked);
        d = e.Check("https://cdn.net/ads/1.js", null, ResType.Script);
        Assert.Equal("||cdn.net/ads/", d.Rule?.Raw);
        // Rule is null when no rule matches, not just when nothing is blocked.
        Assert.Null(e.Check("https://cdn.net/img/1.js", null, ResType.Script).Rule);
        // Exception rules count toward RuleCount, so three lines give 3.
        Assert.Equal(3, e.RuleCount);
    }

    [Theory]
    [InlineData("https://shop.example.com/", true)]
    [InlineData("https://www.tracker.com/", false)]
    [InlineData(null, false)]
    public void Third_party(string? page, bool blocked)
    {
        Assert.Equal(blocked, Blocks("||tracker.com^$third-party", "https://cdn.tracker.com/t.js", page));
        Assert.Equal(!blocked, Blocks("||tracker.com^$~third-party", "https://cdn.tracker.com/t.js", page));
        Assert.False(Blocks("||a.co.uk^$third-party", "https://x.a.co.uk/t.js", "https://a.co.uk/"));
        Assert.True(Blocks("||b.co.uk^$third-party", "https://b.co.uk/t.js", "https://a.co.uk/"));
    }

    /// <summary>
    /// $image limits a rule to images and $~image to everything else. Comma-separated options list
    /// several types. A plain rule does not block Document loads, and $match-case makes "T.com"
    /// miss the lowercase host.
    /// </summary>
    [Theory]
    [InlineData("||t.com^$image", ResType.Image, true)]
    [InlineData("||t.com^$image", ResType.Script, false)]
    [InlineData("||t.com^$~image", ResType.Image, false)]
    [InlineData("||t.com^$~image", ResType.Font, true)]
    [InlineData("||t.com^$xmlhttprequest,ping", ResType.Ping, true)]
    [InlineData("||t.com^", ResType.Document, false)]
    [InlineData("||T.com^$match-case", ResType.Other, false)]
    public void Type_options(string rule, ResType type, bool blocked) => Assert.Equal(blocked, Blocks(rule, "https://t.com/a", null, type));

    [Theory]
    [InlineData("https://news.com/", true)]
    [InlineData("https://www.news.com/", true)]
    [InlineData("https://safe.news.com/", false)]
    [InlineData("https://other.com/", false)]
    public void Domain_options(string page, bool blocked)
    {
        Assert.Equal(blocked, Blocks("||ad.net^$domain=news.com|~safe.news.com", "https://ad.net/x", page));
        Assert.Equal(!page.Contains("news.com"), Blocks("||ad.net^$domain=~news.com", "https://ad.net/x", page));
    }

    [Fact]
    public void Element_hiding_with_exceptions()
    {
        // The seven lines include the #@# exceptions, so Cosmetic holds 7. A domain exception
        // (news.com#@#.promo) removes a generic selector on that site only, while the global
        // #@#.nope removes ##.nope everywhere.
        var e = E("##.ad", "##.promo", "news.com##.sponsor", "news.com,~m.news.com##.box", "news.com#@#.promo", "#@#.nope", "##.nope");
        Assert.Equal(7, e.Cosmetic.Count);
        var css = e.HideCss("www.news.com");
        Assert.Contains(".ad {", css); Assert.Contains(".sponsor {", css); Assert.Contains(".box {", css);
        Assert.DoesNotContain(".promo", css); Assert.DoesNotContain(".nope", css);
        Assert.DoesNotContain(".box", e.HideCss("m.news.com"));
        css = e.HideCss("other.org");
        Assert.Contains(".promo {", css); Assert.DoesNotContain(".sponsor", css);
        // A host with no applicable selectors gets an empty string rather than an empty CSS block.
        Assert.Equal("", E("example.com##.x").HideCss("other.org"));
    }

    [Fact]
    public void Unsupported_rules_are_skipped()
    {
        // Of these nine lines only the @@ exception is kept. The header, the "!" comment, the
        // regex rule, $redirect, $popup, and the extended-CSS and scriptlet cosmetic rules are all
        // dropped. Because the regex is dropped, comment.com/ads12/ passes.
        var e = E("[Adblock Plus 2.0]", "! ||comment.com^", "/ads\\d+/", "||r.com^$redirect=noopjs", "||p.com^$popup,third-party",
            "a.com#?#div:-abp-has(.ad)", "a.com##+js(aopr, x)", "a.com#$#abort-on-property-read x", "@@||ok.com^$script");
        Assert.Equal(1, e.RuleCount);
        Assert.Empty(e.Cosmetic);
        Assert.False(e.Check("https://p.com/", "https://x.com/", ResType.Script).Blocked);
        Assert.False(e.Check("https://comment.com/ads12/", null, ResType.Script).Blocked);
    }

    [Fact]
    public void Missing_list_file_loads_nothing()
    {
        var e = new FilterEngine();
        // A list path that does not exist leaves the engine empty without throwing.
        e.LoadFile(Path.Combine(Path.GetTempPath(), "zf-no-such-list.txt"));
        Assert.Equal(0, e.RuleCount);
        Assert.Equal("", e.HideCss("a.com"));
    }
}
