/*
 * Runs the built server as a separate dotnet process in a temporary working folder and talks to it
 * over HTTP and HTTPS on a free port. ServerProcess copies scripts and dev and replaces
 * GetCertificates.csx with a script that returns the JSON each test supplies. It then starts the
 * process and captures its output, and PostUntilAnswered retries until the server listens. The
 * tests check the admin API and stored console messages, the gateway's proxy to the main app and
 * its not-found page, and the certificate presented over HTTPS.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AngelRemote.Server;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The built server, started from a working folder that holds a copy of src/scripts and src/dev.</summary>
public class ServerProcessTests
{
    private sealed class ServerProcess : IDisposable
    {
        public readonly string Folder = TestFolder.Create();
        /// <summary>
        /// Holds the stdout and stderr lines, which event handlers append from other threads, so
        /// every access takes the lock.
        /// </summary>
        public readonly StringBuilder Output = new();
        private readonly Process _process;

        public ServerProcess(Func<string, string> getCertificatesJson)
        {
            GatewayEnvironment.CopyFolder(GatewayEnvironment.RepoRoot + "/src/scripts", Folder + "/scripts");
            GatewayEnvironment.CopyFolder(GatewayEnvironment.RepoRoot + "/src/dev", Folder + "/dev");
            // The callback gets the folder and can write files there before the server starts. Its
            // JSON is embedded in a C# verbatim string, where each quote must be doubled.
            File.WriteAllText(Folder + "/scripts/GetCertificates.csx", "return @\"" + getCertificatesJson(Folder).Replace("\"", "\"\"") + "\";");
            // The DLL path mirrors the test build folder: the part of AppContext.BaseDirectory
            // below tests/ is appended to src/.
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(GatewayEnvironment.RepoRoot, "src", Path.GetRelativePath(GatewayEnvironment.RepoRoot + "/tests", AppContext.BaseDirectory), "AngelSQLServer.dll")}\"")
                {
                    WorkingDirectory = Folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            _process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Standard input is closed at once, so the server sees end of input on its console.
            _process.StandardInput.Close();
        }

        public async Task<string> PostUntilAnswered(HttpClient http, string url, string body)
        {
            // Retries every 500 ms for up to 120 seconds while the process is alive. A refused
            // connection means the server isn't listening yet; any HTTP response, even an error
            // status, is returned as is.
            for (var end = DateTime.UtcNow.AddSeconds(120); DateTime.UtcNow < end && !_process.HasExited; await Task.Delay(500))
            {
                try
                {
                    var response = await http.PostAsync(url, new StringContent(body));
                    return await response.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException) { }
            }
            // The captured output goes into the exception so a failed start shows its cause.
            lock (Output) throw new TimeoutException("The server did not answer:\n" + Output);
        }

        public void Dispose()
        {
            // Kills the whole process tree so no child keeps the port.
            if (!_process.HasExited) _process.Kill(true);
        }
    }

    [Fact]
    public async Task Server_StartsAndAnswersTheAdminApi_AndStoresConsoleMessages()
    {
        // The free port becomes the server's HttpsPort; with no certificates listed, the server
        // answers plain http on it.
        int port = Wait.FreePort();
        using var server = new ServerProcess(_ => $"{{\"HttpsPort\": {port}, \"Certificates\": []}}");
        using var http = new HttpClient();
        string api = $"http://127.0.0.1:{port}/API";

        // The first answer also shows that startup has finished.
        Assert.Equal("AngelSQLServer Version 1.0.1 2026-08-27", await server.PostUntilAnswered(http, api, "INFO"));
        string token = await server.PostUntilAnswered(http, api, "{\"API\":\"GetToken\",\"Message\":{\"User\":\"admin\",\"Password\":\"admin\"}}");
        Assert.True(Guid.TryParse(token, out _), token);
        Assert.True(File.Exists(server.Folder + "/webdb3.webmi"));
        // The server's data folder does not open with the credentials the test DBs use.
        Assert.StartsWith("Error:", new AngelDB.DB().Prompt($"DB USER db PASSWORD db DATA DIRECTORY {server.Folder}/data"));

        // Builds the GetMessagesByTimestamp envelope; the last check shows it returns only
        // messages newer than the timestamp.
        string byTimestamp(long timestamp) => $"{{\"API\":\"GetMessagesByTimestamp\",\"Message\":{{\"Token\":\"{token}\",\"timestamp\":\"{timestamp}\"}}}}";
        // Console lines are stored as messages in the background, so the test polls from timestamp
        // 0 until the startup line appears.
        Assert.True(await Wait.UntilAsync(() => JArray.Parse(server.PostUntilAnswered(http, api, byTimestamp(0)).GetAwaiter().GetResult())
            .Any(m => (string?)m["message"] == "AngelSQLServer Version 1.0.1"), 30));

        // GetMessages returns at most 100 of the newest messages, newest first.
        var newest = JArray.Parse(await server.PostUntilAnswered(http, api, $"{{\"API\":\"GetMessages\",\"Message\":{{\"Token\":\"{token}\"}}}}"));
        Assert.InRange(newest.Count, 1, 100);
        Assert.Equal(newest.Select(m => (long)m["timestamp"]!).OrderDescending(), newest.Select(m => (long)m["timestamp"]!));
        long last = (long)newest[0]["timestamp"]!;
        // Asking from the newest timestamp returns only messages strictly after it.
        Assert.All(JArray.Parse(await server.PostUntilAnswered(http, api, byTimestamp(last))), m => Assert.True((long)m["timestamp"]! > last));
    }

    [Fact]
    public async Task Gateway_ProxiesToTheMainAppWithItsLinksRewritten_AndAnswersUnknownClientsWithTheNotFoundPage()
    {
        int port = Wait.FreePort();
        using var server = new ServerProcess(folder =>
        {
            // Written before the server starts, so the main app serves this page.
            File.WriteAllText(folder + "/dev/wwwroot/index.html", "<html><body><a href=\"/about.html\">a</a><img src=\"img/logo.png\"></body></html>");
            return $"{{\"HttpsPort\": {port}, \"Certificates\": []}}";
        });
        using var http = new HttpClient();
        await server.PostUntilAnswered(http, $"http://127.0.0.1:{port}/API", "INFO");

        string page = "";
        // Polls until the proxy returns the page; a failed request counts as an empty page.
        Assert.True(await Wait.UntilAsync(() => (page = http.GetStringAsync($"http://127.0.0.1:{port}/--AngelSQLServer/").ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : "").GetAwaiter().GetResult()).Contains("<html>")));
        // Root and relative links in the page come back under /--AngelSQLServer/.
        Assert.Contains("href=\"/--AngelSQLServer/about.html\"", page);
        Assert.Contains("src=\"/--AngelSQLServer/img/logo.png\"", page);
        // The path without dashes reaches the same app with the same rewriting.
        Assert.Contains("/--AngelSQLServer/about.html", await http.GetStringAsync($"http://127.0.0.1:{port}/AngelSQLServer/index.html"));

        // An unknown client gets a 404 status with the not-found page.
        var missing = await http.GetAsync($"http://127.0.0.1:{port}/--nobody/page");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("404 - Not Found", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Server_AnswersHttpsWithTheCertificateOfGetCertificates()
    {
        int port = Wait.FreePort();
        X509Certificate2? certificate = null, presented = null;
        using var server = new ServerProcess(folder =>
        {
            // The certificate is created before the server starts and is listed for subject
            // localhost.
            certificate = CertificateFactory.LoadOrCreate(folder + "/certs/site.pfx", "site-pass");
            return $"{{\"HttpsPort\": {port}, \"Certificates\": [{{\"Subject\": \"localhost\", \"PFX\": \"{folder}/certs/site.pfx\", \"Password\": \"site-pass\"}}]}}";
        });
        // The callback accepts any certificate and records the one the server presented.
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => { presented = new X509Certificate2(cert!); return true; }
        });

        Assert.Contains("1.0.1", await server.PostUntilAnswered(http, $"https://127.0.0.1:{port}/API", "CMD INFO"));
        // Matching thumbprints show the server used the PFX that GetCertificates returned.
        Assert.Equal(certificate!.Thumbprint, presented!.Thumbprint);
    }
}
