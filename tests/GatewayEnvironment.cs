/*
 * Sets up and tears down the gateway's process-wide state for one test. The constructor copies the
 * scripts and dev folders into a fresh folder and makes it the current directory. It then opens a
 * connections DB there and replaces Program.connections, Program.apps and Program.adminApps;
 * Dispose stops every app and restores the directory. Api turns a body into the command words Main
 * would pass to Program.HandleGatewayCommand. Execute runs the returned IResult into a memory
 * stream and reads its body back as text.
 */
using System.Collections.Concurrent;
using AngelDB;
using AngelSQLServer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

/// <summary>
/// The server's state as Main joins it, in a temporary working folder holding a copy of src/scripts
/// and src/dev: the connections DB, the apps and the admin API (user admin, password pw).
/// </summary>
sealed class GatewayEnvironment : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the test output folder.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Captured before the constructor changes it, so Dispose can restore it.
    /// </summary>
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    public readonly string Folder = TestFolder.Create();
    public readonly DB Db;

    public GatewayEnvironment()
    {
        CopyFolder(RepoRoot + "/src/scripts", Folder + "/scripts");
        CopyFolder(RepoRoot + "/src/dev", Folder + "/dev");
        // Relative paths used by the server code now resolve inside the test folder; this setting
        // is process-wide.
        Environment.CurrentDirectory = Folder;
        Db = OpenDb(Folder);
        // INFO reports the version set in this variable.
        Db.Prompt("VAR ANGELSQLSERVER_VERSION = '1.0.1'");
        // Program's static fields are replaced so the code under test uses this DB and an empty
        // apps map.
        Program.connections = Db;
        Program.apps = new ConcurrentDictionary<string, AngelApp>();
        Program.adminApps = new AdminApps(new AppConfig { User = "admin", Password = "pw" }, Program.apps, [], Db);
    }

    /// <summary>A connections DB in folder/data with the tables that DefineDatabase.csx of src/scripts defines.</summary>
    public static DB OpenDb(string folder)
    {
        var db = new DB();
        // Commands run in order, each building on the account and database set up before it; any
        // "Error:" answer stops setup with the failing command as the exception message.
        foreach (var command in new[] { $"DB USER db PASSWORD db DATA DIRECTORY {folder}/data", "CREATE ACCOUNT connections SUPERUSER main PASSWORD db", "USE ACCOUNT connections",
                     "CREATE DATABASE main", "USE DATABASE main", "CREATE TABLE connections FIELD LIST directory, main", $"SCRIPT FILE {RepoRoot}/src/scripts/DefineDatabase.csx" })
            if (db.Prompt(command, true).StartsWith("Error:")) throw new InvalidOperationException(command);
        db.CreateMessageTable();
        return db;
    }

    /// <summary>POST /API with this body, as Main hands it to HandleGatewayCommand.</summary>
    public async Task<string> Api(string body, string fmt = "")
    {
        // The first two words, split on spaces and newlines and upper-cased, become the command
        // and its argument, while the whole body is still passed on. "INFO CONNECTIONS" gives INFO
        // and CONNECTIONS; for a JSON envelope those words are only fragments of the JSON.
        var parts = body.Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var context = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider() };
        return await Execute(await Program.HandleGatewayCommand(context, parts.Length > 0 ? parts[0].ToUpper() : "", parts.Length > 1 ? parts[1].ToUpper() : "", body, Db, Program.apps, fmt), context);
    }

    /// <summary>The body that the result writes into the response of the context.</summary>
    public static async Task<string> Execute(IResult result, HttpContext context)
    {
        // The response body is replaced so the written bytes can be read back, and it is rewound
        // before reading.
        context.Response.Body = new MemoryStream();
        await result.ExecuteAsync(context);
        context.Response.Body.Position = 0;
        return await new StreamReader(context.Response.Body).ReadToEndAsync();
    }

    /// <summary>
    /// Wraps message as {"API": api, "Message": {...}}, keeping the message's property names
    /// unchanged.
    /// </summary>
    public Task<string> Api(string api, object message) => Api(new JObject { ["API"] = api, ["Message"] = JObject.FromObject(message) }.ToString());

    public async Task<string> Token() => await Api("GetToken", new { User = "admin", Password = "pw" });

    public static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            // Files under a data folder aren't copied, so each test starts without a copied DB.
            if (target.Contains("/data/")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    private static string FindRepoRoot()
    {
        // Stops at the first ancestor that contains src/AngelSQLServer.csproj.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "AngelSQLServer.csproj"))) dir = dir.Parent!;
        // Forward slashes let the path join with the "/" strings used elsewhere.
        return dir.FullName.Replace("\\", "/");
    }

    public void Dispose()
    {
        // Stops every registered app so none keeps listening after the test.
        foreach (var app in Program.apps.Values) app.StopAsync().GetAwaiter().GetResult();
        Environment.CurrentDirectory = _previousDirectory;
    }
}
