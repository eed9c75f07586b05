/*
 * Manages a registry of hosted apps behind a simple token check. GetToken issues a random GUID
 * token when the supplied credentials match the configured user and password, and every other
 * public method first runs ValidateToken on it. Apps live in the shared concurrent dictionary
 * keyed by app id, while their persistent records live in the connections table reached through
 * the DB instance. AddApp runs a creation script through CreateApp, stores a connection row, then
 * starts and registers the app; RemoveApp deletes that row and drops the entry. Results are plain
 * strings, and failures start with "Error:" so callers test that prefix.
 */
using System.Collections.Concurrent;
using AngelDB;
using Microsoft.AspNetCore.Mvc;

namespace AngelSQLServer;

public partial class AdminApps(AppConfig appConfig, ConcurrentDictionary<string, AngelApp> apps, string[] args, DB db)
{
    /// <summary>
    /// Shared with the caller that passed it in; keys are app ids, and this class adds, replaces
    /// and removes entries.
    /// </summary>
    public ConcurrentDictionary<string, AngelApp> Apps = apps;
    private readonly AppConfig _AppConfig = appConfig;
    private readonly string[] _args = args;
    /// <summary>
    /// Tokens issued for this instance, held in memory; ValidateToken accepts a token only if it is
    /// in this list.
    /// </summary>
    private readonly List<string> Tokens = [];
    private readonly DB _db = db;

    public string GetToken(string user, string password)
    {
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            return "Error: User or password cannot be empty.";

        if (_AppConfig.User != user || _AppConfig.Password != password)
            return "Error: Invalid user or password.";

        // Each successful call appends a new GUID string, so repeated logins add tokens rather
        // than replacing earlier ones.
        var token = Guid.NewGuid().ToString();
        Tokens.Add(token);
        return token;
    }
    public string ValidateToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return "Error: Token does not exists";

        // Exact, case-sensitive match found by a linear scan of the list.
        if (!Tokens.Contains(token))
            return "Error: Invalid token.";
        return "Ok.";
    }

    public async Task<string> AddApp(string directory, string appId, string token)
    {
        // Only the "Error:" prefix matters here, because ValidateToken returns either an error or
        // "Ok.".
        if (ValidateToken(token).StartsWith("Error:"))
            return "Error: Invalid token.";


        if (string.IsNullOrWhiteSpace(directory))
            return "Error: Directory cannot be empty.";

        if (string.IsNullOrWhiteSpace(appId))
            return "Error: AppId cannot be empty.";

        // The app id is placed inside quoted query text below, so a single quote is rejected
        // before that happens.
        if (appId.Contains('\''))
            return "Error: AppId contains invalid characters.";

        if (!Directory.Exists(directory))
            return $"Error: Directory App '{directory}' does not exist.";

        if (Apps.ContainsKey(appId))
            return $"Error: App '{appId}' already exists.";

        // A reply of "[]" means no connection row exists. Any other non-error reply means the id
        // is already taken in the database, even if it is not loaded in memory.
        var rep = _db.Prompt($"SELECT * FROM connections WHERE id = '{appId}'");
        if (rep.StartsWith("Error:"))
            return rep;

        if (rep != "[]")
            return $"Error: The app '{appId}' already exists on databases";

        // The creation script is read from the dev folder under the current working directory, and
        // the caller's directory is passed to it as the files directory.
        rep = CreateApp(_db, appId, Environment.CurrentDirectory + "/dev", directory);
        if (rep.StartsWith("Error:")) return rep;

        // The stored directory turns backslashes into forward slashes and appends the app id, so
        // "C:\apps" with id "shop1" becomes "C:/apps/shop1".
        var conn = new
        {
            id = appId,
            directory = (directory.Replace(@"\", "/")) + "/" + appId,
            seq = 1
        };

        rep = _db.UpsertInto("connections", conn);
        if (rep.StartsWith("Error:")) return rep;

        var App = new AngelApp(appId, conn.directory);
        await App.StartApplication();
        // The app is registered only after its start has been awaited; TryAdd leaves an entry
        // untouched if the same id was added meanwhile.
        Apps.TryAdd(appId, App);
        return "Ok.";
    }

    public async Task<string> StartApplicationAsync(string appId, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
        {
            return "Error: Invalid token.";
        }

        if (string.IsNullOrWhiteSpace(appId))
            return "Error: AppId cannot be empty.";

        if (!Apps.TryGetValue(appId, out var angelApp))
            return $"Error: App does not exists";

        if (angelApp.IsRunning)
            return $"Error: App '{appId}' is already running.";

        // Blocks until the old instance stops, before a fresh AngelApp is built from its directory
        // and public URL.
        angelApp.StopAsync().Wait();

        var App = new AngelApp(appId, angelApp.App_directory)
        {
            App_directory = angelApp.App_directory,
            Public_url = angelApp.Public_url,
            IsRunning = false
        };
        // The entry is replaced before the new instance starts, so the new instance is listed even
        // if starting it fails.
        Apps[appId] = App;

        await App.StartApplication();

        angelApp.IsRunning = true;
        // Success depends on the new instance's IsRunning; otherwise its Last_error text is
        // returned.
        return App.IsRunning ? "Ok." : App.Last_error;
    }

    public async Task<string> StopApplicationAsync(string appId, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
        {
            return "Error: Invalid token.";
        }

        if (string.IsNullOrWhiteSpace(appId))
            return "Error: AppId cannot be empty.";

        if (!Apps.TryGetValue(appId, out var angelApp))
            return $"Error: App does not exists";

        if (!angelApp.IsRunning)
            return $"Error: App '{appId}' is not running.";

        await angelApp.StopAsync();
        angelApp.IsRunning = false;
        return "Ok.";
    }

    public string GetApps(string appFilter, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
        {
            return "Error: Invalid token.";
        }

        if (!string.IsNullOrEmpty(appFilter))
        {
            // Case-insensitive substring match on the app id, so "shop" matches "MyShop1"; a null
            // or empty filter skips this branch and lists every app.
            var filteredApps = Apps.Where(a => a.Key.Contains(appFilter, StringComparison.OrdinalIgnoreCase))
                .Select(a => new
                {
                    AppId = a.Key,
                    IsRunning = a.Value.IsRunning,
                    LocalUrls = a.Value.local_urls,
                    PublicUrl = a.Value.Public_url,
                    AppDirectory = a.Value.App_directory,
                    Last_error = a.Value.Last_error
                }).ToArray();
            return Newtonsoft.Json.JsonConvert.SerializeObject(filteredApps, Newtonsoft.Json.Formatting.Indented);
        }


        var allApps = Apps.Select(a => new
        {
            AppId = a.Key,
            IsRunning = a.Value.IsRunning,
            LocalUrls = a.Value.local_urls,
            PublicUrl = a.Value.Public_url,
            AppDirectory = a.Value.App_directory,
            Last_error = a.Value.Last_error
        }).ToArray();

        return Newtonsoft.Json.JsonConvert.SerializeObject(allApps, Newtonsoft.Json.Formatting.Indented);
    }

    public string RemoveApp(string appId, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
        {
            return "Error: Invalid token.";
        }

        if (string.IsNullOrWhiteSpace(appId))
            return "Error: AppId cannot be empty.";

        if (!Apps.TryGetValue(appId, out var app))
            return $"Error: App does not exists";

        if (app.IsRunning)
            return $"Error: App '{appId}' is running. Please stop it before removing.";

        if (appId.Contains('\''))
            return "Error: AppId contains invalid characters.";

        // The database row is deleted before the in-memory entry, so a failed delete leaves the
        // app registered.
        var rep = _db.Prompt($"DELETE FROM connections PARTITION KEY main WHERE id = '{appId}'");
        if (rep.StartsWith("Error:"))
            return rep;

        Apps.TryRemove(appId, out _);
        return "Ok.";
    }
    public async Task<string> InstallAppAsync(string appId, string downloadUrl, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
        {
            return "Error: Invalid token.";
        }

        if (string.IsNullOrWhiteSpace(appId))
            return "Error: AppId cannot be empty.";

        if (string.IsNullOrWhiteSpace(downloadUrl))
            return "Error: Download URL cannot be empty.";

        if (!Apps.TryGetValue(appId, out var angelApp))
            return $"Error: App '{appId}' does not exist.";

        string targetDirectory = angelApp.App_directory;
        if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
            return $"Error: App directory '{targetDirectory}' does not exist.";

        // A new GUID file name per call keeps concurrent installs from sharing a temp file.
        string tempZipPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
        try
        {
            using (var httpClient = new HttpClient())
            {
                var fileBytes = await httpClient.GetByteArrayAsync(downloadUrl);
                await File.WriteAllBytesAsync(tempZipPath, fileBytes);
            }

            // Extracts into the app's existing directory and overwrites files with the same name;
            // the app is not stopped or restarted here.
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, targetDirectory, overwriteFiles: true);

            if (File.Exists(tempZipPath))
            {
                File.Delete(tempZipPath);
            }

            return "Ok.";
        }
        catch (Exception ex)
        {
            // Any failure during download, write or extraction removes the temp file and returns
            // the exception message.
            if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
            return "Error installing app: " + ex.Message;
        }
    }

    private string CreateApp(DB server_db, string app_name, string app_directory, string files_directory = "")
    {
        if (string.IsNullOrEmpty(app_name))
        {
            return "Error: App name is required.";
        }
        if (app_name.Contains(" "))
        {
            return "Error: App name cannot contain spaces.";
        }
        // Length must be between 5 and 50 characters inclusive, so "app1" is rejected and "shop1"
        // is accepted.
        if (app_name.Length < 5)
        {
            return "Error: App name must be at least 5 characters long.";
        }
        if (app_name.Length > 50)
        {
            return "Error: App name cannot exceed 50 characters.";
        }
        // Serialized to JSON as the script message, so these property names are the keys the
        // script receives.
        var Msg = new
        {
            name = app_name,
            filesDirectory = files_directory,
            appDirectory = app_directory,
        };

        string path = app_directory + "/config/CreateApp.csx";

        // The script's reply is returned unchanged, and AddApp treats it as a failure only when it
        // starts with "Error:".
        return server_db.Prompt("SCRIPT FILE " + path + " MESSAGE " + Newtonsoft.Json.JsonConvert.SerializeObject(Msg));
    }
}
