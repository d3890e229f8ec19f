/*
 * Starts the example site once for the test class, then drives it with Browser objects that load
 * pages and submit ASP.NET postbacks. Browser scrapes the field names, hidden state and form
 * action it needs from the HTML it last received. A Browser keeps its current URL and HTML, so
 * Post and Click act on the page loaded before them and return the same Browser holding the new
 * page. Tests that share a ListName read and write the same messages, because one server serves
 * every test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

// Drives the example site (example/start, as the README starts it) over HTTP as a browser would.
// Each test posts to a list of its own, named by the page's ListName setting.
public class Site : IDisposable
{
    public readonly string Url;
    readonly Process server;

    public Site()
    {
        // Port 0 lets the system choose a free port, which is read and then released so the
        // started server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string root = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder to the repository root; if no ancestor holds
        // example/start, GetDirectoryName eventually yields null and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "example/start")))
            root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("bash", Path.Combine(root, "example/start"));
        start.Environment["PORT"] = port.ToString();
        server = Process.Start(start)!;
        Url = $"http://127.0.0.1:{port}/Default.aspx";
        // Polls once a second: a refused connection surfaces from Result as an AggregateException
        // and is ignored, a non-success status also retries, and after three minutes the assertion
        // fails the fixture.
        for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(1000))
        {
            try { if (new HttpClient().GetAsync(Url).Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(3), "The example site did not start.");
        }
    }

    public void Dispose()
    {
        // kill with no signal option sends SIGTERM to the bash process; the test then waits for it
        // to exit.
        Process.Start("kill", server.Id.ToString()).WaitForExit();
        server.WaitForExit();
    }
}

public class Browser
{
    readonly HttpClient client = new HttpClient();
    /// <summary>
    /// Replaced on each submit, so a relative form action resolves against the page last loaded.
    /// </summary>
    string url;
    public string Html;

    public Browser(Site site, string query)
    {
        url = site.Url + query;
        Html = client.GetStringAsync(url).Result;
    }

    /// <summary>
    /// A message row is a tr whose first cell starts with an img; Singleline lets .*? cross
    /// newlines, and laziness stops it at the first closing tr.
    /// </summary>
    public string[] Rows => Regex.Matches(Html, "<tr>\\s*<td><img.*?</tr>", RegexOptions.Singleline).Select(m => m.Value).ToArray();

    /// <summary>
    /// Reads the generated names of the first text box and of the Update button from the current
    /// page; a missing match sends an empty field name.
    /// </summary>
    public Browser Post(string text) => Submit(new Dictionary<string, string>
    {
        [Regex.Match(Html, "<input type=\"text\" name=\"([^\"]+)\"").Groups[1].Value] = text,
        [Regex.Match(Html, "name=\"([^\"]+)\" value=\"Update\"").Groups[1].Value] = "Update",
    });

    // Follows a grid link, such as Delete (DeleteItem$N) or the pager (Page$N).
    public Browser Click(string argument)
    {
        // The link appears HTML-encoded as __doPostBack(&#39;target&#39;,&#39;argument&#39;); the
        // argument is escaped because the $ in Page$2 is a regex metacharacter.
        string target = Regex.Match(Html, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;" + Regex.Escape(argument) + "&#39;\\)").Groups[1].Value;
        Assert.NotEqual("", target);
        return Submit(new Dictionary<string, string> { ["__EVENTTARGET"] = target, ["__EVENTARGUMENT"] = argument });
    }

    Browser Submit(Dictionary<string, string> form)
    {
        // TryAdd keeps values already set by Post or Click, so Click's __EVENTTARGET wins over the
        // page's empty hidden field, while view state and the other hidden fields are copied in.
        foreach (Match hidden in Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            form.TryAdd(hidden.Groups[1].Value, WebUtility.HtmlDecode(hidden.Groups[2].Value));
        // The action is HTML-decoded and resolved against the current URL, so a relative action
        // keeps the postback on the same page.
        url = new Uri(new Uri(url), WebUtility.HtmlDecode(Regex.Match(Html, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value)).ToString();
        // The body is read whatever the status code, so an error page becomes Html and later
        // assertions fail on it.
        Html = client.PostAsync(url, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        return this;
    }
}

public class WhatAreYouDoingTests : IClassFixture<Site>
{
    readonly Site site;
    public WhatAreYouDoingTests(Site site) { this.site = site; }

    [Fact]
    public void ReadFeed_ShowsNewestFirstWithPictureSenderWithoutDomainAndAge()
    {
        // %5C is an encoded backslash, giving the DOMAIN\name account form.
        var alice = new Browser(site, "?ListName=read&user=CONTOSO%5Calice");
        Assert.Contains("value=\"Update\"", alice.Html);
        Assert.Empty(alice.Rows);
        // Bob posts before Alice, so newest-first order puts Alice's row on top; Carol, who posted
        // nothing, still sees both.
        new Browser(site, "?ListName=read&user=CONTOSO%5Cbob").Post("from bob");
        alice.Post("from alice");
        string[] rows = new Browser(site, "?ListName=read&user=CONTOSO%5Ccarol").Rows;
        Assert.Equal(2, rows.Length);
        Assert.Matches("<img src='/alice.jpg'.*<td>alice</td><td>from alice</td><td>\\d+ seconds ago</td>", rows[0]);
        Assert.Matches("<img src='/_layouts/images/spmessaging.jpg'.*<td>bob</td><td>from bob</td>", rows[1]);
    }

    [Fact]
    public void Post_SavesEncodedTextWithLinksOnTopAndClearsTheBox()
    {
        var page = new Browser(site, "?ListName=post").Post("first").Post("<b>hi</b> see http://example.com/a or mail me@example.com");
        Assert.Equal(2, page.Rows.Length);
        Assert.Contains("<td>&lt;b&gt;hi&lt;/b&gt; see <a href=\"http://example.com/a\" target=\"_blank\">http://example.com/a</a>"
            + " or mail <a href=mailto:me@example.com>me@example.com</a></td>", page.Rows[0]);
        Assert.DoesNotMatch("<input type=\"text\"[^>]*value=", page.Html);
    }

    [Fact]
    public void Post_Empty_SavesNothing()
    {
        Assert.Empty(new Browser(site, "?ListName=empty").Post("").Rows);
    }

    [Fact]
    public void Cap_AtMaxMessages_RemovesTheOldestFirst()
    {
        // With a cap of 3, the fourth post removes "one"; a page size of 5 keeps all rows on one
        // page, so only the cap limits them. The regex takes the text cell just before the age
        // cell, which starts with a digit.
        var page = new Browser(site, "?ListName=cap&MaxMessages=3&MaxMessagesPage=5").Post("one").Post("two").Post("three").Post("four");
        Assert.Equal(new[] { "four", "three", "two" }, page.Rows.Select(r => Regex.Match(r, "<td>(\\w+)</td><td>\\d").Groups[1].Value));
    }

    [Fact]
    public void Delete_ShowsOnOwnMessagesOnlyAndRemovesIt()
    {
        new Browser(site, "?ListName=delete&user=CONTOSO%5Calice").Post("from alice");
        var bob = new Browser(site, "?ListName=delete&user=CONTOSO%5Cbob").Post("from bob");
        Assert.Contains("Delete", bob.Rows[0]);
        Assert.DoesNotContain("Delete", bob.Rows[1]);
        // DeleteItem$0 acts on row 0, Bob's own newest message, leaving only Alice's.
        Assert.Contains("from alice", Assert.Single(bob.Click("DeleteItem$0").Rows));
    }

    [Fact]
    public void Paging_ShowsMaxMessagesPageAPageAndMovesBetweenPages()
    {
        // At two a page, the newest two fill page 1 and "one" is alone on page 2.
        var page = new Browser(site, "?ListName=paging&MaxMessagesPage=2").Post("one").Post("two").Post("three");
        Assert.Equal(2, page.Rows.Length);
        Assert.Contains("one", Assert.Single(page.Click("Page$2").Rows));
        Assert.Equal(2, page.Click("Page$1").Rows.Length);
    }

    [Fact]
    public void CharacterCounter_LoadsBothScriptsAndCountsMaxCharactersOnTheBox()
    {
        var page = new Browser(site, "?MaxCharacters=17");
        string box = Regex.Match(page.Html, "<input type=\"text\" [^>]*id=\"(\\w+)\"").Groups[1].Value;
        Assert.Contains("$(\"#" + box + "\").charCounter(17, {", page.Html);
        // Each script must be both referenced by the page and served: fetching its URL must return
        // text containing the given definition.
        foreach (var (script, defines) in new[] { ("/_layouts/jquery-1.3.2.js", "jQuery.fn ="), ("/_layouts/jquery.charcounter.js", "$.fn.charCounter =") })
        {
            Assert.Contains("<script src=\"" + script + "\">", page.Html);
            Assert.Contains(defines, new HttpClient().GetStringAsync(new Uri(new Uri(site.Url), script)).Result);
        }
    }

    [Fact]
    public void Settings_ListName_KeepsEachListsMessages()
    {
        new Browser(site, "?ListName=one").Post("in one");
        Assert.Empty(new Browser(site, "?ListName=two").Rows);
        Assert.Contains("in one", Assert.Single(new Browser(site, "?ListName=one").Rows));
    }
}
