/*
 * Drives the gateway's admin API and app hosting end to end inside the test process. Most tests
 * build a GatewayEnvironment, get a token through GetToken and send JSON envelopes through
 * env.Api. They then check the text answers against the shared Program.apps map, the connections
 * DB and real HTTP requests to each app's bound address. Two tests start an AngelApp directly from
 * a temporary folder to check its black and white lists, its security middleware and its
 * maintenance scripts. A single static HttpClient serves the HTTP requests.
 */
using System.IO.Compression;
using System.Net;
using AngelSQLServer;
using AngelSQLServer.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

public class AdminApiTests
{
    /// <summary>
    /// Shared by every test here; requests go straight to the addresses the apps report in
    /// local_urls.
    /// </summary>
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task GetToken_AndTokenChecks()
    {
        using var env = new GatewayEnvironment();
        // A good login answers with a bare GUID token, not JSON; failed logins and bad tokens
        // answer with fixed "Error:" sentences, checked word for word below.
        Assert.True(Guid.TryParse(await env.Token(), out _));
        Assert.Equal("Error: Invalid user or password.", await env.Api("GetToken", new { User = "admin", Password = "bad" }));
        Assert.Equal("Error: User or password cannot be empty.", await env.Api("GetToken", new { User = "", Password = "" }));
        // A well-formed GUID that was never issued is refused the same way as an empty token.
        Assert.Equal("Error: Invalid token.", await env.Api("GetApps", new { Filter = "", Token = Guid.NewGuid().ToString() }));
        Assert.Equal("Error: Invalid token.", await env.Api("GetMessages", new { Token = "" }));
        // With the JSON format the body is already the envelope, and an unknown API name comes
        // back wrapped in a Result object rather than as plain text.
        Assert.Equal("{\"Result\":\"Error: Unknown API\"}", await env.Api("{\"API\":\"Nope\",\"Message\":{}}", "JSON"));
    }

    [Fact]
    public async Task AppLifecycle_AddGetStopStartInstallRemove()
    {
        using var env = new GatewayEnvironment();
        string token = await env.Token();
        // TestFolder.Create gives an empty directory, and AddApp fills it enough for the app to
        // start and serve a page containing its id.
        string appsFolder = TestFolder.Create();

        Assert.Equal("Ok.", await env.Api("AddApp", new { AppDirectory = appsFolder, AppId = "webshop", Token = token }));
        // A second app on the same directory is refused, even under another id.
        Assert.StartsWith("Error:", await env.Api("AddApp", new { AppDirectory = appsFolder, AppId = "shop", Token = token }));
        // AddApp also starts the app and registers it under its id; Last_error is passed as the
        // assertion message so a failed start shows its cause.
        var shop = Program.apps["webshop"];
        Assert.True(shop.IsRunning, shop.Last_error);
        Assert.Contains("webshop", await Http.GetStringAsync(shop.local_urls![0] + "/"));
        // The filter matches part of the id and ignores case: "SHOP" finds "webshop".
        Assert.Equal("webshop", (string)JArray.Parse(await env.Api("GetApps", new { Filter = "SHOP", Token = token }))[0]["AppId"]!);
        // Re-serializing without indentation makes the empty result compare as "[]" whatever
        // spacing the API uses.
        Assert.Equal("[]", await env.Api("GetApps", new { Filter = "zzz", Token = token }).ContinueWith(t => JArray.Parse(t.Result).ToString(Newtonsoft.Json.Formatting.None)));

        // A running app cannot be removed; it has to be stopped first, as done below.
        Assert.StartsWith("Error:", await env.Api("RemoveApp", new { AppId = "webshop", Token = token }));
        Assert.Equal("Ok.", await env.Api("StopApplicationAsync", new { AppId = "webshop", Token = token }));
        // Once the app is stopped its listener is gone, so the connection itself fails rather than
        // returning an error status.
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetStringAsync(shop.local_urls![0] + "/"));
        Assert.Equal("Ok.", await env.Api("StartApplicationAsync", new { AppId = "webshop", Token = token }));
        // Read again after the restart so the checks use the entry Program.apps holds now.
        shop = Program.apps["webshop"];
        Assert.True(shop.IsRunning, shop.Last_error);

        // The zip is built in memory with one wwwroot entry. leaveOpen keeps the MemoryStream
        // usable after the archive is disposed, and the writer is disposed first so the entry is
        // complete before the archive writes its directory.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("wwwroot/about.html").Open()))
            writer.Write("installed page");
        var server = WebApplication.Create();
        // Port 0 lets the OS choose a free port; after StartAsync, Urls.First() holds the real
        // address used in the InstallApp URL.
        server.Urls.Add("http://127.0.0.1:0");
        server.MapGet("/app.zip", () => Results.Bytes(zip.ToArray(), "application/zip"));
        await server.StartAsync();
        try
        {
            Assert.Equal("Ok.", await env.Api("InstallApp", new { AppId = "webshop", Url = server.Urls.First() + "/app.zip", Token = token }));
        }
        finally
        {
            // Stopped in finally so a failed install doesn't leave the download server listening.
            await server.StopAsync();
        }
        // The installed file is served by the running app at the same base URL, with no restart.
        Assert.Equal("installed page", await Http.GetStringAsync(shop.local_urls![0] + "/about.html"));

        Assert.Equal("Ok.", await env.Api("StopApplicationAsync", new { AppId = "webshop", Token = token }));
        // Truncated JSON in settings.json makes the next start answer with "Error:", yet the
        // stopped app can still be removed.
        File.WriteAllText(shop.App_directory + "/config/settings.json", "{");
        Assert.StartsWith("Error:", await env.Api("StartApplicationAsync", new { AppId = "webshop", Token = token }));
        Assert.Equal("Ok.", await env.Api("RemoveApp", new { AppId = "webshop", Token = token }));
        Assert.Empty(Program.apps);
        // Removal deletes both the in-memory entry and the app's row in the connections table.
        Assert.Equal("[]", env.Db.Prompt("SELECT * FROM connections WHERE id = 'webshop'"));
    }

    [Fact]
    public async Task ClusterSettingsTenantClientAndAppClient_SavedReadBackAndDeleted()
    {
        using var env = new GatewayEnvironment();
        string token = await env.Token();

        Assert.Equal("Ok.", await env.Api("SaveClusterSettings", new { Role = "Client", CertificatePath = "Certificate/test.pfx", CertificatePassword = "pfx", Token = token }));
        // Save calls answer with the stored record as JSON; the tenant's Id feeds the client and
        // the app client below.
        string tenantId = (string)JObject.Parse(await env.Api("SaveClusterTenant", new { Name = "Acme", Token = token }))["Id"]!;
        var client = JObject.Parse(await env.Api("SaveClusterClient", new { Tenant_id = tenantId, Name = "store1", Token = token }));
        string clientId = Guid.NewGuid().ToString();
        // The same app-client message is saved twice, and the config read below holds a single
        // row, so the second save replaces the first for app "pos".
        var appClient = new { AppName = "pos", TenantId = tenantId, ClientId = clientId, ClientSecret = "s", MasterHost = "127.0.0.1", MasterPort = 9000, MasterSha256 = "AB", Token = token };
        Assert.StartsWith("{", await env.Api("SaveClusterAppClient", appClient));
        Assert.StartsWith("{", await env.Api("SaveClusterAppClient", appClient));

        // The config read back uses lower-case snake_case keys, unlike the PascalCase names the
        // save calls take.
        var config = JObject.Parse(await env.Api("GetClusterConfig", new { Token = token }));
        Assert.Equal("Client", (string)config["settings"]!["role"]!);
        // 64 characters is the hex form of a 32-byte SHA-256 hash; the certificate file is created
        // under the working folder from the relative path saved above.
        Assert.Equal(64, ((string)config["certificateFingerprint"]!).Length);
        Assert.True(File.Exists(env.Folder + "/Certificate/test.pfx"));
        Assert.Equal("Acme", (string)config["tenants"]![0]!["name"]!);
        // The client secret is generated by the server and is also 64 characters long.
        Assert.Equal(64, ((string)config["clients"]![0]!["secret"]!).Length);
        var savedAppClient = Assert.Single((JArray)config["appClients"]!);
        Assert.Equal(9000, (int)savedAppClient["master_port"]!);
        Assert.Equal("AB", (string)savedAppClient["master_sha256"]!);

        // An id that is not a known client is refused with a fixed error.
        Assert.Equal("Error: Invalid clientId.", await env.Api("DeleteClusterClient", new { ClientId = "x", Token = token }));
        // Deletes run from the app client up to the tenant, leaving all three lists empty.
        Assert.Equal("Ok.", await env.Api("DeleteClusterAppClient", new { AppName = "pos", Token = token }));
        Assert.Equal("Ok.", await env.Api("DeleteClusterClient", new { ClientId = (string)client["Id"]!, Token = token }));
        Assert.Equal("Ok.", await env.Api("DeleteClusterTenant", new { TenantId = tenantId, Token = token }));
        config = JObject.Parse(await env.Api("GetClusterConfig", new { Token = token }));
        Assert.Empty(config["tenants"]!);
        Assert.Empty(config["clients"]!);
        Assert.Empty(config["appClients"]!);
    }

    [Fact]
    public async Task InfoCommands_AndAnUnknownCommand()
    {
        using var env = new GatewayEnvironment();
        // INFO CONNECTIONS lists rows of the connections table, so one row is inserted pointing at
        // the copied dev folder.
        env.Db.UpsertInto("connections", new { id = "AngelSQLServer", directory = env.Folder + "/dev", main = 1 });

        // INFO answers with text containing the version; with the JSON format CMD INFO answers
        // with an object holding Version. INFO CONNECTIONS answers with the table rows as a JSON
        // array, with or without the CMD prefix.
        Assert.Contains("1.0.1", await env.Api("INFO"));
        Assert.Equal("1.0.1", (string)JObject.Parse(await env.Api("CMD INFO", "JSON"))["Version"]!);
        Assert.Equal("AngelSQLServer", (string)JArray.Parse(await env.Api("INFO CONNECTIONS"))[0]["id"]!);
        Assert.Equal("AngelSQLServer", (string)JArray.Parse(await env.Api("CMD INFO CONNECTIONS"))[0]["id"]!);
        // An unknown command answers with "Error:" text, and in JSON format the same text sits
        // under an Error key.
        Assert.StartsWith("Error:", await env.Api("DROP EVERYTHING"));
        Assert.StartsWith("Error:", (string)JObject.Parse(await env.Api("DROP EVERYTHING", "JSON"))["Error"]!);
    }

    [Fact]
    public async Task AppWithBlackOrWhiteList_RefusesAnAddressNotAllowed_AndLetsEndpointFaultsThrough()
    {
        string folder = TestFolder.Create();
        Directory.CreateDirectory(folder + "/config");
        Directory.CreateDirectory(folder + "/wwwroot");
        // The list switch is given as the string "true"; port 0 makes the app bind a free port,
        // which local_urls then reports.
        File.WriteAllText(folder + "/config/settings.json", "{\"urls\": \"http://127.0.0.1:0\", \"use_black_list\": \"true\"}");
        File.WriteAllText(folder + "/wwwroot/index.html", "hello");
        var app = new AngelApp("guarded", folder);
        await app.StartApplication();
        try
        {
            Assert.True(app.IsRunning, app.Last_error);
            // Starting the app stores its bound address in the app DB as db_public_url.
            Assert.Equal(app.local_urls![0], app.server_db.Prompt("VAR db_public_url"));
            Assert.Equal("hello", await Http.GetStringAsync(app.local_urls[0] + "/"));
            // The block takes effect on the next request, without a restart.
            app.server_db.UpsertInto("blacklist", new { id = "127.0.0.1" });
            var response = await Http.GetAsync(app.local_urls[0] + "/");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);

            await app.StopAsync();
            // A request_timeout that isn't a number still lets the app start. With the white list
            // on and empty, the loopback caller is refused until its address is added.
            File.WriteAllText(folder + "/config/settings.json", "{\"urls\": \"http://127.0.0.1:0\", \"use_white_list\": \"true\", \"request_timeout\": \"ten\"}");
            await app.StartApplication();
            Assert.True(app.IsRunning, app.Last_error);
            Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(app.local_urls[0] + "/")).StatusCode);
            app.server_db.UpsertInto("whitelist", new { id = "127.0.0.1" });
            Assert.Equal("hello", await Http.GetStringAsync(app.local_urls[0] + "/"));
        }
        finally
        {
            await app.StopAsync();
        }

        // A bare pipeline with the security middleware and an empty dictionary gets a context with
        // no connection address; the exception from the endpoint must come out of the pipeline
        // rather than being turned into a response.
        var pipeline = new ApplicationBuilder(new ServiceCollection().BuildServiceProvider());
        pipeline.UseAngelSecurity(app.server_db, new Dictionary<string, string>());
        pipeline.Run(_ => throw new InvalidOperationException("endpoint fault"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.Build()(new DefaultHttpContext()));
    }

    [Fact]
    public async Task AppMaintenanceScripts_RunThroughTheAppsDb_AndAnswerOkWithoutAScript()
    {
        string folder = TestFolder.Create();
        Directory.CreateDirectory(folder + "/config");
        File.WriteAllText(folder + "/config/settings.json", "{\"urls\": \"http://127.0.0.1:0\"}");
        // Scripts in config run with the app's DB as db; this one answers "worked" only if the
        // start set db_public_url.
        File.WriteAllText(folder + "/config/RunWorker.csx", "return db.Prompt(\"VAR db_public_url\").StartsWith(\"http\") ? \"worked\" : \"Error: no url\";");
        // References an undefined name, so the script fails and RemoveExpiredKeys answers with
        // "Error:".
        File.WriteAllText(folder + "/config/RemoveExpiredKeys.csx", "return missingName;");
        var app = new AngelApp("maintained", folder);
        await app.StartApplication();
        try
        {
            Assert.Equal("worked", app.RunWorker());
            Assert.StartsWith("Error:", app.RemoveExpiredKeys());
            // No RemoveAvandonedConnections script exists in config, and the call still answers
            // "Ok.".
            Assert.Equal("Ok.", app.RemoveAvandonedConnections());
        }
        finally
        {
            await app.StopAsync();
        }

        // A folder without config/settings.json doesn't start; StartApplication returns without
        // throwing, leaves IsRunning false and puts the reason in Last_error.
        var broken = new AngelApp("broken", TestFolder.Create());
        await broken.StartApplication();
        Assert.False(broken.IsRunning);
        Assert.StartsWith("Error:", broken.Last_error);
    }
}
