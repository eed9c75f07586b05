/*
 * Wraps one hosted app folder. StartApplication opens the folder's own database by a fixed
 * sequence of commands, builds and starts a web host rooted in the folder, then records its urls
 * and public url; StopAsync stops and disposes that host. The three script methods run optional
 * .csx files from config/ against server_db, the database StartApplication opens, and answer "Ok."
 * when the file is absent. Failures are never thrown: StartApplication leaves them in Last_error
 * with IsRunning false, and the scripts return them as "Error:" text.
 */
using System.Net;
using AngelDB;
using AngelSQLServer.Hosting;
using AngelSQLServer.Security;
using Newtonsoft.Json;

namespace AngelSQLServer;

/// <summary>
/// One hosted app of a folder: its settings in config/settings.json, its files in wwwroot, its own
/// database in data/ and its optional scripts (RunWorker, RemoveExpiredKeys,
/// RemoveAvandonedConnections) in config/.
/// </summary>
public class AngelApp
{
    public string App_name { get; set; } = "";
    public string App_directory { get; set; } = "";
    public string Public_url { get; set; } = "";
    public string Last_error { get; set; } = "";
    public bool IsRunning { get; set; }
    public List<string>? local_urls { get; set; }
    public WebApplication? app { get; set; }
    public DB server_db { get; set; } = new();
    public DB Connection { get; set; }
    public string Puerto { get; set; } = "";
    public string ProxyUrl { get; set; } = "";
    public WatcherService Watcher { get; set; }
    public Metrics Metrics { get; set; }
    public AngelApp Server { get; set; }

    public AngelApp(string name, string directory)
    {
        App_name = name;
        App_directory = directory;
    }

    /// <summary>
    /// mode is not read; the url serves as both the public url and the proxy target.
    /// </summary>
    public AngelApp(string name, string mode, string url)
    {
        App_name = name;
        Public_url = url;
        ProxyUrl = url;
    }

    public static AngelApp Create(string name, IPEndPoint endPoint, Promts promts, string url, DB db) =>
        new(name, "prod", url) { Connection = db, Puerto = endPoint.Port.ToString() };

    public static AngelApp Create(string name, IPAddress address, int port, Promts promts, DB db) =>
        new(name, "prod", $"http://{address}:{port}") { Connection = db, Puerto = port.ToString() };

    public static AngelApp Create(string name, string url, string proxyUrl) => new(name, "prod", url) { ProxyUrl = proxyUrl };

    /// <summary>Returns only once the app has started or failed, so IsRunning can be read right after the call.</summary>
    public Task StartApplication()
    {
        try
        {
            // Backslashes become slashes and a trailing slash is dropped, so "C:\apps\shop\" gives
            // "C:/apps/shop" and each path built below gets exactly one separator.
            string directory = App_directory.Replace("\\", "/").TrimEnd('/');
            var parameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(directory + "/config/settings.json")) ?? new();

            server_db = new DB();
            // The order matters: log in to the data directory, create and select the account, then
            // create and select the database. Any answer starting with "Error:" throws, which ends
            // the start in the catch below.
            foreach (var command in new[] { $"DB USER db PASSWORD db DATA DIRECTORY {directory}/data", "CREATE ACCOUNT app SUPERUSER app PASSWORD db", "USE ACCOUNT app", "CREATE DATABASE app", "USE DATABASE app" })
            {
                string result = server_db.Prompt(command);
                if (result.StartsWith("Error:")) throw new InvalidOperationException(result);
            }

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = directory, WebRootPath = directory + "/wwwroot" });
            builder.WebHost.ConfigureAngelKestrel(parameters, directory, AppContext.BaseDirectory, error => Last_error = error);
            app = builder.Build();
            app.UseAngelSecurity(server_db, parameters);
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.StartAsync().GetAwaiter().GetResult();

            local_urls = app.Urls.ToList();
            // A non-blank public_url setting wins; otherwise the first url the host bound is used,
            // or "" when it bound none.
            Public_url = parameters.TryGetValue("public_url", out var publicUrl) && !string.IsNullOrWhiteSpace(publicUrl) ? publicUrl : local_urls.FirstOrDefault() ?? "";
            // The public url is also stored as a variable of the app database.
            server_db.Prompt($"VAR db_public_url = '{Public_url}'");
            IsRunning = true;
        }
        catch (Exception ex)
        {
            Last_error = "Error: " + ex.Message;
            IsRunning = false;
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // The null check means that a second call, or a call before any start, only resets
        // IsRunning.
        if (app != null)
        {
            await app.StopAsync();
            await app.DisposeAsync();
            app = null;
        }
        IsRunning = false;
    }

    public string RunWorker() => RunScript("RunWorker");

    public string RemoveExpiredKeys() => RunScript("RemoveExpiredKeys");

    public string RemoveAvandonedConnections() => RunScript("RemoveAvandonedConnections");

    private string RunScript(string name)
    {
        try
        {
            string script = App_directory.Replace("\\", "/").TrimEnd('/') + $"/config/{name}.csx";
            // A missing script counts as success, so each of the three scripts is optional.
            return File.Exists(script) ? server_db.Prompt("SCRIPT FILE " + script) : "Ok.";
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }
}
