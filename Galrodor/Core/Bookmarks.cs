using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Galrodor.Core;

/// <summary>A link (Url set) or a folder (Url null).</summary>
public sealed class BookmarkNode
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public List<BookmarkNode> Children { get; set; } = new();
    public bool IsFolder => Url == null;

    public static BookmarkNode Link(string title, string url) => new() { Title = title, Url = url };
    public static BookmarkNode Folder(string title) => new() { Title = title };
}

/// <summary>The bookmark tree in bookmarks2.json: the bar and "Other bookmarks".</summary>
public sealed class BookmarkStore
{
    sealed class Roots
    {
        public BookmarkNode? Bar { get; set; }
        public BookmarkNode? Other { get; set; }
    }

    readonly string _path;
    public BookmarkNode Bar { get; }
    public BookmarkNode Other { get; }

    BookmarkStore(string path, Roots r)
    {
        _path = path;
        Bar = r.Bar ?? BookmarkNode.Folder("Bookmarks bar");
        Other = r.Other ?? BookmarkNode.Folder("Other bookmarks");
        Bar.Id = "bar"; Bar.Url = null;
        Other.Id = "other"; Other.Url = null;
    }

    /// <summary>Loads path; when it is missing, the links of a legacy bookmarks.json ([{title, url}])
    /// move into the bar and the new file is saved.</summary>
    public static BookmarkStore Open(string path, string? legacyPath)
    {
        var s = new BookmarkStore(path, Json.Load<Roots>(path));
        if (!File.Exists(path) && legacyPath != null && File.Exists(legacyPath))
        {
            foreach (var l in Json.Load<List<BookmarkNode>>(legacyPath))
                if (!string.IsNullOrEmpty(l.Url)) s.Bar.Children.Add(BookmarkNode.Link(l.Title ?? l.Url, l.Url));
            s.Save();
        }
        return s;
    }

    public void Save() => Json.Save(_path, new Roots { Bar = Bar, Other = Other });

    static IEnumerable<(BookmarkNode Node, BookmarkNode Parent)> Walk(BookmarkNode folder)
    {
        foreach (var c in folder.Children)
        {
            yield return (c, folder);
            foreach (var x in Walk(c)) yield return x;
        }
    }

    IEnumerable<(BookmarkNode Node, BookmarkNode? Parent)> Everything() =>
        new (BookmarkNode, BookmarkNode?)[] { (Bar, null), (Other, null) }
            .Concat(Walk(Bar).Select(x => (x.Node, (BookmarkNode?)x.Parent)))
            .Concat(Walk(Other).Select(x => (x.Node, (BookmarkNode?)x.Parent)));

    BookmarkNode? Find(string id) => Everything().FirstOrDefault(x => x.Node.Id == id).Node;

    /// <summary>Adds node to the folder parentId (the bar when there is no such folder).</summary>
    public void Add(string parentId, BookmarkNode node)
    {
        var folder = Find(parentId) is { IsFolder: true } p ? p : Bar;
        folder.Children.Add(node);
    }

    /// <summary>Sets the title, and the address of a link when url is given.</summary>
    public void Rename(string id, string title, string? url = null)
    {
        if (Find(id) is not { } n) return;
        n.Title = title;
        if (url != null && !n.IsFolder) n.Url = url;
    }

    public void Delete(string id)
    {
        var (n, p) = Everything().FirstOrDefault(x => x.Node.Id == id);
        p?.Children.Remove(n);
    }

    /// <summary>Moves id into folder parentId at index (its position afterwards; -1 or past the end
    /// appends). The roots stay put and a folder never moves into itself or its subfolders.</summary>
    public void Move(string id, string parentId, int index)
    {
        var (n, p) = Everything().FirstOrDefault(x => x.Node.Id == id);
        var target = Find(parentId);
        if (p == null || target is not { IsFolder: true } || target == n || Walk(n).Any(x => x.Node == target)) return;
        p.Children.Remove(n);
        if (index < 0 || index > target.Children.Count) target.Children.Add(n);
        else target.Children.Insert(index, n);
    }

    public BookmarkNode? FindUrl(string url) =>
        AllNodes().FirstOrDefault(n => n.Url == url);

    public bool Contains(string url) => FindUrl(url) != null;

    /// <summary>Every link, bar first.</summary>
    public IEnumerable<BookmarkNode> AllNodes() => Everything().Select(x => x.Node).Where(n => !n.IsFolder);

    /// <summary>Adds folder under parentId; returns the number of links in it.</summary>
    public int Import(BookmarkNode folder, string parentId)
    {
        Add(parentId, folder);
        return Walk(folder).Count(x => !x.Node.IsFolder);
    }

    /// <summary>A Chromium Bookmarks file: its bookmark_bar, other and synced roots' contents in one
    /// folder named title.</summary>
    public static BookmarkNode ParseChromium(string json, string title)
    {
        var f = BookmarkNode.Folder(title);
        var roots = JsonNode.Parse(json)?["roots"];
        foreach (var r in new[] { "bookmark_bar", "other", "synced" })
            if (roots?[r]?["children"] is JsonArray a) f.Children.AddRange(a.Select(FromChromium).OfType<BookmarkNode>());
        return f;
    }

    static BookmarkNode? FromChromium(JsonNode? n)
    {
        var name = n?["name"]?.GetValue<string>() ?? "";
        switch (n?["type"]?.GetValue<string>())
        {
            case "url": return BookmarkNode.Link(name, n["url"]?.GetValue<string>() ?? "");
            case "folder":
                var f = BookmarkNode.Folder(name);
                if (n["children"] is JsonArray a) f.Children.AddRange(a.Select(FromChromium).OfType<BookmarkNode>());
                return f;
            default: return null;
        }
    }

    static readonly Regex HtmlToken = new(
        @"<H3[^>]*>(?<folder>.*?)</H3>|<A\s[^>]*?HREF=""(?<href>[^""]*)""[^>]*>(?<title>.*?)</A>|(?<open><DL>)|(?<close></DL>)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>A Netscape bookmark file (what browsers export) as one folder named title.</summary>
    public static BookmarkNode ParseHtml(string html, string title)
    {
        // Exported files are loose HTML (unclosed <DT> and <p>, for example), so only headings,
        // links and <DL> lists are read, and the lists' nesting gives the folders.
        var root = BookmarkNode.Folder(title);
        var stack = new Stack<BookmarkNode>();
        BookmarkNode cur = root, pending = null;
        foreach (Match m in HtmlToken.Matches(html))
        {
            if (m.Groups["folder"].Success)
            {
                // The folder's links come in the <DL> after its heading.
                pending = BookmarkNode.Folder(WebUtility.HtmlDecode(m.Groups["folder"].Value.Trim()));
                cur.Children.Add(pending);
            }
            else if (m.Groups["href"].Success)
            {
                cur.Children.Add(BookmarkNode.Link(WebUtility.HtmlDecode(m.Groups["title"].Value.Trim()),
                                                   WebUtility.HtmlDecode(m.Groups["href"].Value)));
                pending = null;
            }
            else if (m.Groups["open"].Success && pending != null) { stack.Push(cur); cur = pending; pending = null; }
            // A stray </DL> never climbs above the root.
            else if (m.Groups["close"].Success && stack.Count > 0) cur = stack.Pop();
        }
        return root;
    }

    /// <summary>The bar and Other bookmarks as two folders of a Netscape bookmark file.</summary>
    public string ExportHtml()
    {
        var sb = new StringBuilder("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n"
            + "<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n"
            + "<TITLE>Bookmarks</TITLE>\n<H1>Bookmarks</H1>\n<DL><p>\n");
        void Write(BookmarkNode n, string indent)
        {
            if (!n.IsFolder)
            {
                sb.Append($"{indent}<DT><A HREF=\"{WebUtility.HtmlEncode(n.Url)}\">{WebUtility.HtmlEncode(n.Title)}</A>\n");
                return;
            }
            var bar = n == Bar ? " PERSONAL_TOOLBAR_FOLDER=\"true\"" : "";
            sb.Append($"{indent}<DT><H3{bar}>{WebUtility.HtmlEncode(n.Title)}</H3>\n{indent}<DL><p>\n");
            foreach (var c in n.Children) Write(c, indent + "    ");
            sb.Append($"{indent}</DL><p>\n");
        }
        Write(Bar, "    ");
        Write(Other, "    ");
        return sb.Append("</DL><p>\n").ToString();
    }

    static readonly (string Name, string Dir)[] Browsers =
    {
        ("Chrome", @"Google\Chrome\User Data"), ("Edge", @"Microsoft\Edge\User Data"),
        ("Brave", @"BraveSoftware\Brave-Browser\User Data"), ("Vivaldi", @"Vivaldi\User Data"),
    };

    /// <summary>Each existing User Data/&lt;profile&gt;/Bookmarks of Chrome, Edge, Brave and Vivaldi,
    /// named like "Chrome (Default)".</summary>
    public static List<(string Name, string Path)> FindChromiumProfiles(string localAppData)
    {
        var found = new List<(string Name, string Path)>();
        foreach (var (name, dir) in Browsers)
        {
            var data = Path.Combine(localAppData, dir.Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(data)) continue;
            foreach (var p in Directory.GetDirectories(data).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                if (File.Exists(Path.Combine(p, "Bookmarks")))
                    found.Add(($"{name} ({Path.GetFileName(p)})", Path.Combine(p, "Bookmarks")));
        }
        return found;
    }
}
