/*
 * Unit checks of Program's static helpers for proxying tenant pages, and of
 * ClusterOptions.GetParsedRole. Rewrite wraps RewriteProxyResponseForTenant with a fixed tenant
 * "shop" and a request to host gateway:443 over http, so each case shows how links in a proxied
 * body change. The other tests call the helpers with literal inputs and compare exact results.
 */
using System.Collections.Concurrent;
using System.Text;
using AngelSQLServer;
using AngelSQLServer.Cluster;
using Microsoft.AspNetCore.Http;
using Xunit;

public class ProgramRulesTests
{
    private static string Rewrite(string body, string contentType)
    {
        var context = new DefaultHttpContext();
        context.Request.Scheme = "http";
        // Absolute links to this scheme, host and port count as the gateway's own.
        context.Request.Host = new HostString("gateway:443");
        return Encoding.UTF8.GetString(Program.RewriteProxyResponseForTenant(Encoding.UTF8.GetBytes(body), contentType, "shop", context, null));
    }

    [Fact]
    public void RewriteProxyResponseForTenant_PutsTenantLinksUnderThePrefix()
    {
        // One case per kind of link: a base tag, a root link with a query, a relative image, a
        // link already under the prefix, an external site, an absolute link to the gateway and a
        // CSS url().
        string html = Rewrite("<base href=\"/\"><a href=\"/cart?x=1\">c</a><img src=\"img/a.png\"><a href=\"/--shop/ok\">o</a>" +
                              "<a href=\"https://other.example/x\">e</a><a href=\"http://gateway:443/y\">s</a><div style=\"background:url('/bg.png')\"></div>", "text/html; charset=utf-8");

        // The base tag is dropped; root and relative links get the /--shop prefix, an
        // already-prefixed link is left alone and an external URL is unchanged.
        Assert.DoesNotContain("<base", html);
        Assert.Contains("href=\"/--shop/cart?x=1\"", html);
        Assert.Contains("src=\"/--shop/img/a.png\"", html);
        Assert.Contains("href=\"/--shop/ok\"", html);
        Assert.Contains("href=\"https://other.example/x\"", html);
        // An absolute URL to the gateway keeps its scheme and host, with the prefix inserted
        // before the path.
        Assert.Contains("href=\"http://gateway:443/--shop/y\"", html);
        Assert.Contains("url('/--shop/bg.png')", html);
        // A non-text content type passes through untouched.
        Assert.Equal("<a href=\"/cart\">", Rewrite("<a href=\"/cart\">", "image/png"));
    }

    [Fact]
    public void RewriteInjectedAssetRequestPath_StripsOnlyAnotherLocalAppsSegment()
    {
        var apps = new ConcurrentDictionary<string, AngelApp>();
        // Only "assets" is a local app; the tenant being served is "shop".
        apps["assets"] = new AngelApp("assets", "/srv/assets") { local_urls = ["http://127.0.0.1:5100"] };

        // A leading segment that names another local app is stripped, keeping the rest and the
        // query; a bare "/assets" becomes "/".
        Assert.Equal("/css/site.css?v=2", Program.RewriteInjectedAssetRequestPath("/assets/css/site.css?v=2", "shop", apps));
        Assert.Equal("/", Program.RewriteInjectedAssetRequestPath("/assets", "shop", apps));
        // Left as is: a "/--" gateway path, an unknown segment and the tenant's own segment.
        Assert.Equal("/--assets/x", Program.RewriteInjectedAssetRequestPath("/--assets/x", "shop", apps));
        Assert.Equal("/unknown/x", Program.RewriteInjectedAssetRequestPath("/unknown/x", "shop", apps));
        Assert.Equal("/shop/x", Program.RewriteInjectedAssetRequestPath("/shop/x", "shop", apps));
    }

    [Fact]
    public void ResolveTenantRelativeUrl_DropsLeadingDotSegmentsAndKeepsTheQuery()
    {
        // Leading ../ and ./ segments are dropped and a leading slash is added; surrounding spaces
        // are trimmed, the fragment and query are kept, and inner .. segments stay as written.
        Assert.Equal("/img/a.png#top", Program.ResolveTenantRelativeUrl("../../img/a.png#top"));
        Assert.Equal("/a/../b?x=1", Program.ResolveTenantRelativeUrl(" ./a/../b?x=1 "));
        Assert.Equal("/page", Program.ResolveTenantRelativeUrl("page"));
    }

    [Fact]
    public void IsTextualResponse_AcceptsTextTypesOnly()
    {
        // Matching ignores case and parameters; JSON counts as text, while images and an empty
        // type do not.
        Assert.True(Program.IsTextualResponse("Text/HTML; charset=utf-8"));
        Assert.True(Program.IsTextualResponse("application/json"));
        Assert.False(Program.IsTextualResponse("image/png"));
        Assert.False(Program.IsTextualResponse(""));
    }

    [Fact]
    public void GetParsedRole_IgnoresCaseAndFallsBackToDisabled()
    {
        // Role names match in any case, and an unknown name gives Disabled.
        Assert.Equal(ClusterRole.Master, new ClusterOptions { Role = "master" }.GetParsedRole());
        Assert.Equal(ClusterRole.Client, new ClusterOptions { Role = "CLIENT" }.GetParsedRole());
        Assert.Equal(ClusterRole.Disabled, new ClusterOptions { Role = "bogus" }.GetParsedRole());
    }
}
