/*
 * Checks how the gateway forwards requests to apps: first to a local app directly, then across a
 * cluster link from a master to a client. Both tests start a small in-process web app on a free
 * loopback port that echoes what it receives. They build fake HttpContexts with Request and pass
 * them straight to Program.ResolveRemoteResource and Program.HandleRemoteUpload. The second test
 * also starts a master and a client ClusterHostedService, each with its own DB, and waits for the
 * client to connect. It then sends a GET and a multipart upload through the master to the client's
 * app.
 */
using System.Collections.Concurrent;
using System.Text;
using AngelRemote.Server;
using AngelSQLServer;
using AngelSQLServer.Cluster;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>A master and a client server in one process, each a ClusterHostedService with its own DB, and the client's app on 127.0.0.1.</summary>
public class ClusterGatewayTests
{
    /// <summary>
    /// DefaultHttpContext has no IHttpMaxRequestBodySizeFeature of its own; this one is writable
    /// and sets no limit, so code that reads or changes the request size limit finds one.
    /// </summary>
    private sealed class BodySizeFeature : IHttpMaxRequestBodySizeFeature
    {
        public bool IsReadOnly => false;
        public long? MaxRequestBodySize { get; set; }
    }

    /// <summary>
    /// Each endpoint reflects its input: /hello returns a link plus the query string, and /echo
    /// returns method, path, query and body. /AngelUpload returns the jSonString field with the
    /// first file's name and length, so the tests see exactly what was forwarded.
    /// </summary>
    private static WebApplication StartClientApp()
    {
        var web = WebApplication.Create();
        web.Urls.Add("http://127.0.0.1:0");
        web.MapGet("/hello", (HttpRequest r) => Results.Content($"<a href=\"/cart\">hi from pos{r.QueryString}</a>", "text/html"));
        web.MapPost("/echo", async (HttpRequest r) => $"{r.Method} {r.Path}{r.QueryString} {await new StreamReader(r.Body).ReadToEndAsync()}");
        web.MapPost("/AngelUpload", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            return $"{form["jSonString"]} {form.Files[0].FileName} {form.Files[0].Length}";
        });
        // Blocks until the app listens; the bound port is read later from web.Urls.
        web.StartAsync().GetAwaiter().GetResult();
        return web;
    }

    /// <summary>
    /// The gateway methods are called with this context directly, without a server, so it carries
    /// logging services, the body-size feature and an empty body unless one is given.
    /// </summary>
    private static HttpContext Request(string method, string path, string query = "", byte[]? body = null, string? contentType = null)
    {
        var context = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider() };
        context.Features.Set<IHttpMaxRequestBodySizeFeature>(new BodySizeFeature());
        context.Request.Method = method;
        context.Request.Path = path;
        context.Request.QueryString = new QueryString(query);
        context.Request.Body = new MemoryStream(body ?? []);
        context.Request.ContentType = contentType;
        return context;
    }

    [Fact]
    public async Task ResolveRemoteResource_PassesAPostBodyToALocalApp_AndFailsForAnUnknownClient()
    {
        using var env = new GatewayEnvironment();
        await using var web = StartClientApp();
        // Only the local URL matters here; the folder path is never read.
        Program.apps["echoapp"] = new AngelApp("echoapp", "/srv/echoapp") { local_urls = [web.Urls.First()] };

        // The "/--echoapp" prefix is stripped before forwarding, so the app sees POST /echo?x=1
        // with the original body.
        var response = Program.ResolveRemoteResource(Request("POST", "/--echoapp/echo", "?x=1", Encoding.UTF8.GetBytes("payload"), "text/plain"), false, "echoapp", "/--echoapp/echo", null);
        Assert.True(response.Success);
        Assert.Equal("POST /echo?x=1 payload", Encoding.UTF8.GetString(response.Data));

        // The form without the dashes reaches the same app.
        response = Program.ResolveRemoteResource(Request("GET", "/echoapp/hello"), false, "echoapp", "/echoapp/hello", null);
        Assert.Contains("hi from pos", Encoding.UTF8.GetString(response.Data));
        // With a comma-separated list whose first name is unknown, the request still reaches
        // echoapp.
        response = Program.ResolveRemoteResource(Request("GET", "/--nobody,echoapp/hello"), false, "nobody,echoapp", "/--nobody,echoapp/hello", null);
        Assert.Contains("hi from pos", Encoding.UTF8.GetString(response.Data));
        // A name that is neither a local app nor a known tenant fails, and TenantExists agrees.
        Assert.False(Program.ResolveRemoteResource(Request("GET", "/--nobody/"), false, "nobody", "/--nobody/", null).Success);
        Assert.False(Program.TenantExists("nobody", Program.apps, env.Db));
    }

    [Fact]
    public async Task MasterSendsGetAndUploadToTheConnectedClientsApp_AndRefusesAnInactiveClient()
    {
        using var env = new GatewayEnvironment();
        await using var web = StartClientApp();
        Guid tenant = Guid.NewGuid(), client = Guid.NewGuid();
        // The master listens on this port and the client dials it; the client pins the master by
        // the SHA-256 fingerprint of the certificate created here.
        int port = Wait.FreePort();
        string certPath = env.Folder + "/Certificate/master.pfx";
        string fingerprint = CertificateFactory.Sha256Fingerprint(CertificateFactory.LoadOrCreate(certPath, "pfx"));

        env.Db.UpsertInto("cluster_clients", new { id = client.ToString(), tenant_id = tenant.ToString(), name = "pos", secret = "s3cret", active = 1 });
        env.Db.UpsertInto("cluster_clients", new { id = Guid.NewGuid().ToString(), tenant_id = tenant.ToString(), name = "closed", secret = "x", active = 0 });
        // The rows were written straight into the DB, so the cache is reloaded to make both
        // clients known to the master.
        ClusterClientCache.Reload(env.Db);

        var clientDb = GatewayEnvironment.OpenDb(TestFolder.Create());
        clientDb.UpsertInto("cluster_settings", new { id = "main", role = "Client" });
        // The client's DB holds the master's address, credentials matching the master's active
        // row, and the pinned fingerprint.
        clientDb.UpsertInto("cluster_app_clients", new { id = "pos", app_name = "pos", tenant_id = tenant.ToString(), client_id = client.ToString(), client_secret = "s3cret", master_host = "127.0.0.1", master_port = port, master_sha256 = fingerprint, active = 1 });
        // The client side has its own apps map, so "pos" is reachable only over the cluster link,
        // not through Program.apps.
        var clientApps = new ConcurrentDictionary<string, AngelApp> { ["pos"] = new AngelApp("pos", "/srv/pos") { local_urls = [web.Urls.First()] } };

        using var cts = new CancellationTokenSource();
        var clientService = new ClusterHostedService(new ClusterOptions(), clientApps, clientDb);
        var master = new ClusterHostedService(new ClusterOptions { Role = "Master", Master = new ServerOptions { Port = port, CertificatePath = certPath, CertificatePassword = "pfx" } }, Program.apps, env.Db);
        // The master starts first so its listener is up when the client connects.
        await master.StartAsync(cts.Token);
        await clientService.StartAsync(cts.Token);
        try
        {
            // Connecting happens in the background, so the test polls until the master reports
            // this tenant and client connected.
            Assert.True(await Wait.UntilAsync(() => master.Server != null && master.Server.IsClientConnected(tenant, client)));
            Assert.Single(clientService.nodes);
            Assert.False(clientService.nodes[0].LastDead);

            // "pos" is not a local app of the gateway, so the request goes through the master to
            // the client, which returns its app's status and body; the link in the body comes back
            // unchanged.
            var response = Program.ResolveRemoteResource(Request("GET", "/--pos/hello", "?q=1"), false, "pos", "/--pos/hello", null);
            Assert.True(response.Success);
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("<a href=\"/cart\">hi from pos?q=1</a>", Encoding.UTF8.GetString(response.Data));

            // A multipart body with a JSON field and a 1234-byte file; the client app's answer
            // shows both arrived intact.
            var form = new MultipartFormDataContent { { new StringContent("{\"folder\":\"docs\"}"), "jSonString" }, { new ByteArrayContent(new byte[1234]), "file", "report.pdf" } };
            var upload = Request("POST", "/--pos/AngelUpload", body: await form.ReadAsByteArrayAsync(), contentType: form.Headers.ContentType!.ToString());
            Assert.Equal("{\"folder\":\"docs\"} report.pdf 1234", await GatewayEnvironment.Execute(await Program.HandleRemoteUpload("pos", upload, master, env.Db, Program.apps), upload));

            // The deactivated client is refused with a message, without reaching any app.
            var refused = Request("POST", "/--closed/AngelUpload");
            Assert.Contains("se encuentra desactivado", await GatewayEnvironment.Execute(await Program.HandleRemoteUpload("closed", refused, master, env.Db, Program.apps), refused));
        }
        finally
        {
            // Cancel first, then stop the client before the master.
            cts.Cancel();
            await clientService.StopAsync(CancellationToken.None);
            await master.StopAsync(CancellationToken.None);
        }
    }
}
