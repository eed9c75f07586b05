/*
 * Boots a host process that opens a local database of registered applications, starts each of
 * them, and then runs a single web server that acts as a gateway in front of them. Console output
 * is captured into an in-memory table, and a background loop moves it into a persistent messages
 * table every five seconds. Requests go to POST /API, to an upload route, or to a catch-all route.
 * The catch-all route takes the tenant from the first path segment, checks it with TenantExists,
 * fetches the resource through ResolveRemoteResource, and rewrites root-relative links in textual
 * bodies so they stay under /--tenant. The static apps, connections and cluster service objects
 * are set in Main before any route is mapped, and every handler reads them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AngelDB;
using AngelDBTools;
using AngelRemote.Client;
using AngelRemote.Server;
using AngelSQLServer;
using AngelSQLServer.Cluster;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Monitor = AngelDB.Monitor;

public partial class Program
{
    /// <summary>
    /// Runs startup as a fixed sequence in which each step needs the one before it. Credentials
    /// must exist before the account is created, the connections table must be filled before apps
    /// are loaded, and Start.csx must return an AppConfig before Kestrel is configured. If the
    /// upsert, the SELECT or Start.csx fails, Main returns before the web host is built.
    /// </summary>
    static void Main(string[] args)
    {
        // Assigned before the routes are mapped and captured by the upload route and by the
        // node-watching loop, so it must not be null once the host starts.
        ClusterHostedService? clusterHostedService = null;

        // 1. Forzar directorio base si se ejecuta como servicio
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // A service's working directory is not the executable's folder. Every relative path
            // below (data, scripts, the credential file) would resolve somewhere else without this
            // line.
            Environment.CurrentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        // In-memory buffer for captured console lines. The id primary key lets the flush loop
        // delete exactly the rows it has stored, and the timestamp index serves its ordered read.
        var mem = new MemoryDb();
        mem.ConnectionString = $"Data Source=memory;Cache=Shared;Mode=ReadWriteCreate;Version=3;Pooling=true;Max Pool Size=1000;";
        mem.SQLExec($"CREATE TABLE IF NOT EXISTS messages (id TEXT PRIMARY KEY, timestamp, message)");
        mem.SQLExec($"CREATE INDEX IF NOT EXISTS idx_timestamp ON messages (timestamp)");

        ServerWebConfig? serverWebConfig;

        // The second constructor flag is false only when running as a service.
        ConsoleCapture consoleControl;
        if (WindowsServiceHelpers.IsWindowsService())
        {
            consoleControl = new ConsoleCapture(false, false, mem);
        }
        else
        {
            consoleControl = new ConsoleCapture(false, true, mem);
        }

        string result = "";

        // 2. Directorio de Datos
        string data_directory = Environment.CurrentDirectory.Replace("\\", "/") + "/data";

        _domainRRIndexes = new ConcurrentDictionary<string, int>();
        _nodeCooldowns = new ConcurrentDictionary<string, DateTime>();

        // 3. Inicializar configuración y DBs
        // Versión y fecha de la aplicación
        const string appVersion = "1.0.1";
        const string appVersionDate = "2026-08-27";
        Console.WriteLine("AngelSQLServer Version " + appVersion);
        Console.WriteLine("AngelSQLServer Version Date " + appVersionDate);

        connections = new DB();
        // The first open always uses the default user; its result decides at the next check
        // whether server credentials get created.
        result = connections.Prompt($"DB USER db PASSWORD db DATA DIRECTORY {data_directory}", false);

        // Variables globales con la versión y la fecha
        connections.Prompt($"VAR ANGELSQLSERVER_VERSION = '{appVersion}'", false);
        connections.Prompt($"VAR ANGELSQLSERVER_VERSION_DATE = '{appVersionDate}'", false);

        // 3.1 Autenticación segura de inquilinos (server credentials)
        string serverWebConfigPath = Path.Combine(Environment.CurrentDirectory.Replace("\\", "/") + "/webdb3.webmi");
        // Credentials are created only when this first open succeeded and no credential file
        // exists yet, which in practice means the first successful start.
        if (!result.StartsWith("Error:"))
        {
            if (!File.Exists(serverWebConfigPath))
            {
                // The file is written before CHANGE MASTER runs, so the new password can be read
                // back on every later start even if the process stops right after the change.
                string securePassword = PasswordGenerator.GenerateSecurePassword(16);
                var serverCredentials = new Dictionary<string, string>
                {
                    ["db_user"] = "server",
                    ["db_password"] = securePassword
                };
                string credJson = connections.GetJson(serverCredentials);
                // The same key pair must be used by the Decrypt call below, or later starts cannot
                // read the file.
                string encryptedJson = CryptoString.Encrypt(credJson, StringAssembly.GetKey2(), StringAssembly.GetKey3());
                File.WriteAllText(serverWebConfigPath, encryptedJson);
                connections.Prompt($"CHANGE MASTER TO USER server PASSWORD {securePassword}", true);
            }
        }

        Dictionary<string, string> credentials;
        // Without the file, for example when the first open failed, the defaults are used so the
        // steps below still run.
        if (!File.Exists(serverWebConfigPath))
        {
            credentials = new Dictionary<string, string> { ["db_user"] = "db", ["db_password"] = "db" };
        }
        else
        {
            var encryptedContent = File.ReadAllText(serverWebConfigPath);
            var decryptedJson = CryptoString.Decrypt(encryptedContent, StringAssembly.GetKey2(), StringAssembly.GetKey3());
            credentials = connections.jSonDeserialize<Dictionary<string, string>>(decryptedJson);
        }

        // 3.2 Configurar conexión a DB principal de conexiones (usamos el master local original)
        connections.Prompt($"DB USER {credentials["db_user"]} PASSWORD {credentials["db_password"]} DATA DIRECTORY {data_directory}", true);
        // None of these setup results is checked; the SELECT on the connections table further down
        // is the check that stops startup.
        connections.Prompt($"CREATE ACCOUNT connections SUPERUSER main PASSWORD {credentials["db_password"]}", true);
        connections.Prompt($"USE ACCOUNT connections", true);
        connections.Prompt($"CREATE DATABASE main", true);
        connections.Prompt($"USE DATABASE main", true);
        connections.Prompt($"CREATE TABLE connections FIELD LIST directory, main", true);

        // 4. Definir la estructura de la base de datos mediante DefineDatabase.csx
        result = connections.Prompt($"SCRIPT FILE " + Environment.CurrentDirectory.Replace("\\", "/") + "/scripts/DefineDatabase.csx", true);
        // A failing DefineDatabase script is only reported in red; startup continues with whatever
        // structure already exists.
        if (result.StartsWith("Error:"))
        {
            Monitor.ShowLine("===================================================================", ConsoleColor.Red);
            Monitor.ShowLine(result, ConsoleColor.Red);
            Monitor.ShowLine("===================================================================", ConsoleColor.Red);
        }

        // 5. Registrar la aplicación principal en la tabla connections
        var mainConnection = new
        {
            id = "AngelSQLServer",
            directory = Environment.CurrentDirectory.Replace("\\", "/") + "/dev",
            main = 1
        };
        // Registers the host's own dev directory under a fixed id so it is loaded and started like
        // any other row in the next step.
        result = connections.UpsertInto("connections", mainConnection);
        if (result.StartsWith("Error:"))
        {
            Monitor.ShowLine(result, ConsoleColor.Red);
            return;
        }

        // 6. Cargar las aplicaciones registradas en la tabla connections
        result = connections.Prompt("SELECT * FROM connections ORDER BY timestamp DESC", true);
        if (result.StartsWith("Error:"))
        {
            Monitor.ShowLine(result, ConsoleColor.Red);
            return;
        }

        string? ret = connections.CreateMessageTable();
        if (ret.StartsWith("Error:"))
        {
            Monitor.ShowLine(ret, ConsoleColor.Red);
        }

        // Every five seconds reads all buffered rows oldest first and stores them as a batch with
        // their message text and timestamp only. The buffer's id column is not copied into the
        // stored records.
        Task.Run(async () =>
        {
            while (true)
            {
                Thread.Sleep(5000);

                DataTable dt = mem.SQLTable("SELECT * FROM messages ORDER BY timestamp");

                List<AngelSQLdBMessages> msgs = new List<AngelSQLdBMessages>();

                foreach (DataRow r in dt.Rows)
                {
                    AngelSQLdBMessages m = new AngelSQLdBMessages();
                    m.Message = r["message"].ToString();
                    m.Message_date = r["timestamp"].ToString();
                    msgs.Add(m);
                }

                if (msgs.Count > 0)
                {
                    string upsertResult = connections.UpsertInto("AngelSQLdBMessages", msgs);
                    if (upsertResult.StartsWith("Error:"))
                    {
                        Monitor.ShowLine(upsertResult, ConsoleColor.Red);
                        continue;
                    }
                }

                // Removed from the buffer only once stored, so a failed upsert keeps them for the next pass.
                foreach (DataRow r in dt.Rows)
                    mem.SQLExec($"DELETE FROM messages WHERE id = '{r["id"]?.ToString()?.Replace("'", "''")}'");
            }
        });

        // Keyed by the id column. Created before the start task and before the routes, both of
        // which read it.
        apps = new ConcurrentDictionary<string, AngelApp>();
        var dataTable = connections.GetDataTable(result);
        
        // Applications start on a background task, so the web host can come up first. A request
        // that arrives before an app has been added will not find it locally.
        Task.Run(() =>
        {
            foreach (DataRow row in dataTable.Rows)
            {
                string name = row["id"].ToString();
                string directory = row["directory"].ToString();

                var app = new AngelApp(name, directory);
                app.StartApplication();
                // Added whether or not the start succeeded, so a failed app still matches by name
                // in FindLocalTenantBaseUrl.
                apps.TryAdd(name, app);
                if (app.IsRunning)
                {
                    Monitor.ShowLine($"===================================================================", ConsoleColor.Green);
                    Monitor.ShowLine($"Application {name} started successfully.", ConsoleColor.Green);
                    Monitor.ShowLine($"Listen on {name} {string.Join(",", app.app.Urls)}", ConsoleColor.Green);
                    // The public URL is read from the started app's own database variables, not
                    // from this host's configuration.
                    var url = app.server_db.Prompt("VAR db_public_url");
                    Monitor.ShowLine($"Public URL {name} {string.Join(",", url)}", ConsoleColor.Green);
                    Monitor.ShowLine($"===================================================================", ConsoleColor.Green);
                }
                else
                {
                    Monitor.ShowLine($"Error starting application {name}: {app.Last_error}", ConsoleColor.Red);
                }
            }
        });

        // 7. Cargar Start.csx y GetCertificates.csx
        result = connections.Prompt($"SCRIPT FILE " + Environment.CurrentDirectory + "/scripts/Start.csx");
        if (result.StartsWith("Error:"))
        {
            Monitor.ShowLine(result, ConsoleColor.White);
            return;
        }
        var appConfig = JsonConvert.DeserializeObject<AppConfig>(result);

        serverWebConfig = null;
        string certsScript = Environment.CurrentDirectory + "/scripts/GetCertificates.csx";
        // The certificate script is optional. Missing output, an error result or JSON that cannot
        // be parsed all fall through to the defaults below.
        if (File.Exists(certsScript))
        {
            string certsResult = connections.Prompt($"SCRIPT FILE " + certsScript);
            if (!string.IsNullOrWhiteSpace(certsResult) && !certsResult.StartsWith("Error:"))
            {
                try
                {
                    serverWebConfig = JsonConvert.DeserializeObject<ServerWebConfig>(certsResult);
                }
                catch (Exception jsonEx)
                {
                    Monitor.ShowLine($"[GetCertificates] Error parsing config: {jsonEx.Message}", ConsoleColor.Yellow);
                }
            }
        }

        if (serverWebConfig == null)
        {
            // Fallback used when no certificate script produced a config. Admin URLs come from
            // Start.csx, otherwise a local default, and the listening port defaults to 443.
            serverWebConfig = new ServerWebConfig
            {
                AdminUrls = appConfig.Urls ?? "http://localhost:4428",
                HttpsPort = 443,
                HttpUrls = "http://localhost:13000",
                Certificates = appConfig.Certificates ?? new List<Certificates>()
            };
        }

        // Certificates are taken from the script config first, then from Start.csx, then an empty
        // list.
        var certificates = serverWebConfig.Certificates ?? appConfig.Certificates ?? new List<Certificates>();

        // Configurar el builder de ASP.NET Core
        var builder = WebApplication.CreateBuilder(args);

        if (WindowsServiceHelpers.IsWindowsService())
        {
            builder.Host.UseWindowsService();
        }

        var clusterOptions = ClusterConfigLoader.Load(connections);

        // One ClusterHostedService instance is registered both as a singleton and as the hosted
        // service. The host therefore starts the same object that is injected elsewhere and that
        // Main keeps for the upload route and the node loop.
        builder.Services.AddSingleton(clusterOptions);
        clusterHostedService = new ClusterHostedService(clusterOptions, apps, connections);
        builder.Services.AddSingleton(clusterHostedService);
        builder.Services.AddHostedService(sp => clusterHostedService);

        // Inicializar cachés estáticos de resolución
        ClusterClientCache.Initialize(connections);

        // Configurar reglas dinámicas de Kestrel basadas en los certificados encontrados
        bool foundCertificates = certificates.Any(c => File.Exists(c.PFX));
        builder.WebHost.ConfigureKestrel(options =>
        {
            if (foundCertificates)
            {
                options.ListenAnyIP(serverWebConfig.HttpsPort, listenOptions =>
                {
                    listenOptions.UseHttps(httpsOptions =>
                    {
                        // Called for each TLS handshake with the SNI host name. A certificate
                        // whose Subject equals the name exactly and whose file exists wins.
                        // Otherwise, or when no name was sent, the first entry with an existing
                        // file is used. Each call loads the PFX from disk again.
                        httpsOptions.ServerCertificateSelector = (context, name) =>
                        {
                            if (!string.IsNullOrEmpty(name))
                            {
                                var cert = certificates.FirstOrDefault(c => c.Subject == name);
                                if (cert != null && File.Exists(cert.PFX))
                                {
                                    return new X509Certificate2(cert.PFX, cert.Password);
                                }
                            }
                            var firstCert = certificates.FirstOrDefault(c => File.Exists(c.PFX));
                            return new X509Certificate2(firstCert.PFX, firstCert.Password);
                        };
                    });
                });
            }
            else
            {
                // Without any certificate file the same port is opened as plain HTTP, for example
                // plain HTTP on 443 with the default config.
                options.ListenAnyIP(serverWebConfig.HttpsPort);
            }
        });

        app = builder.Build();

        // Built after the host, using the same apps and connections objects the routes share.
        adminApps = new AdminApps(appConfig, apps, args, connections);

        // 1. Endpoint Universal (POST /API)
        app.MapPost("/API", async (HttpContext context) =>
        {
            // Optional FMT query value, upper-cased and passed along to choose the response format
            // for results and errors.
            var fmt = context.Request.Query.ContainsKey("FMT") ? context.Request.Query["FMT"].ToString().ToUpper() : "";

            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.Body))
                {
                    body = await reader.ReadToEndAsync();
                }

                if (string.IsNullOrWhiteSpace(body))
                {
                    // An empty body is treated as a request for connection information.
                    body = "INFO CONNECTIONS";
                }

                // 1. Analizar la cabecera CMD (ej. CMD INFO o CMD INFO CONNECTIONS o CMD SELECT * FROM users)
                var commandParts = body.Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var command = commandParts.Length > 0 ? commandParts[0].ToUpper() : "";
                var targetResource = commandParts.Length > 1 ? commandParts[1].ToUpper() : "";

                return await HandleGatewayCommand(context, command, targetResource, body, connections, apps, fmt);
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response in the requested format instead of a
                // server error.
                return ResponseWriter.Error(context, $"Error processing business URL: {ex.Message}", fmt);
            }
        });

        // This route beats the catch-all below because ASP.NET Core routing gives catch-all
        // parameters the lowest precedence.
        app.MapPost("/--{cliente}/AngelUpload", (string cliente, HttpContext context) => HandleRemoteUpload(cliente, context, clusterHostedService, connections, apps));

        // 2. Endpoint Universal de Proxy Dinámico (Catch-All)
        app.Map("{**catch-all}", async (HttpContext context) =>
        {
            var requestPath = context.Request.Path.Value ?? "";
            var trimmedPath = requestPath.TrimStart('/');
            var segments = trimmedPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Extraer el remite comercial (tenant literal) o el proyecto (client literal) de la ruta
            string firstSegment = segments.Length > 0 ? segments[0] : "";
            // "/--shop/index.html" gives segments "--shop" and "index.html", so cliente is "shop".
            // "/shop/x" gives "shop" as is. A bare "--" is kept whole because the length must
            // exceed 2.
            string cliente = firstSegment.StartsWith("--") && firstSegment.Length > 2 ? firstSegment.Substring(2) : firstSegment;

            // Verificar existencia del proyecto de enrutamiento
            if (string.IsNullOrWhiteSpace(cliente) || cliente.Equals("favicon.ico", StringComparison.OrdinalIgnoreCase) || !TenantExists(cliente, apps, connections))
            {
                var contenido = EmbeddedResources.ReadManifestResource("htmldoc.NotFound.csx");
                if (!string.IsNullOrWhiteSpace(contenido))
                {
                    // The embedded page is rendered through ResolveRemoteResource with the first
                    // flag set and its content passed in, then written directly. Results.Empty
                    // keeps the framework from writing a second body.
                    var response = ResolveRemoteResource(context, true, null, null, contenido);
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    context.Response.ContentLength = response.Data.Length;
                    await context.Response.Body.WriteAsync(response.Data);
                    return Results.Empty;
                }

                return Results.NotFound(new { Error = "El cliente no se encuentra registrado en el servicio de enrutamiento." });
            }

            try
            {
                ProxyResponse response;
                // Only GET paths go through RewriteInjectedAssetRequestPath; other methods are
                // forwarded with the raw path.
                if (context.Request.Method.Equals(HttpMethods.Get, StringComparison.OrdinalIgnoreCase))
                {
                    requestPath = RewriteInjectedAssetRequestPath(context.Request.Path.Value ?? "", cliente, apps);
                    response = ResolveRemoteResource(context, false, cliente, requestPath, null);
                }
                else
                {
                    response = ResolveRemoteResource(context, false, cliente, context.Request.Path.Value, null);
                }
                // An unsuccessful fetch discards the remote body and answers with a JSON 404.
                if (!response.Success) // 404
                {
                    return Results.NotFound(new { Error = "Not Found" });
                }

                context.Response.StatusCode = response.StatusCode;

                // 1. Copiar los encabezados de la respuesta remota, excluyendo restricciones y problemas de contenido duplicado
                foreach (var header in response.Headers)
                {
                    // Content-Length is set later from the rewritten body, and the
                    // connection-level headers belong to the upstream connection. The frame and
                    // cross-origin policy headers are not copied to the browser.
                    var keyLower = header.Key.ToLowerInvariant();
                    if (keyLower == "content-length" || keyLower == "transfer-encoding" || keyLower == "keep-alive" ||
                        keyLower == "connection" || keyLower == "upgrade" ||
                        keyLower == "x-frame-options" || keyLower == "content-security-policy" ||
                        keyLower == "cross-origin-resource-policy" || keyLower == "cross-origin-opener-policy" ||
                        keyLower == "cross-origin-embedder-policy")
                    {
                        continue;
                    }
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                }

                // Without a Content-Type the body is labelled octet-stream, which
                // IsTextualResponse rejects, so it passes through untouched.
                var contentType = response.Headers.TryGetValue("Content-Type", out var ct)
                    ? ct.ToString()
                    : MediaTypeNames.Application.Octet;
                var bodyBytes = response.Data ?? [];
                if (context.Response.StatusCode == StatusCodes.Status404NotFound && bodyBytes.Length == 0 && string.IsNullOrWhiteSpace(cliente))
                {
                    var contenido = EmbeddedResources.ReadManifestResource("htmldoc.NotFound.csx");
                    if (!string.IsNullOrWhiteSpace(contenido))
                    {
                        response = ResolveRemoteResource(context, true, null, null, contenido);
                        bodyBytes = response.Data ?? [];
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                        context.Response.ContentLength = bodyBytes.Length;
                        await context.Response.Body.WriteAsync(bodyBytes);
                        return Results.Empty;
                    }
                }

                // The length is taken from the rewritten bytes because link rewriting usually
                // makes the body longer.
                var rewrittenBodyBytes = RewriteProxyResponseForTenant(bodyBytes, contentType, cliente, context, apps);
                context.Response.ContentLength = rewrittenBodyBytes.Length;
                await context.Response.Body.WriteAsync(rewrittenBodyBytes);
                return Results.Empty;
            }
            catch (Exception ex)
            {
                // Any failure is logged and answered with the same embedded not-found page, or a
                // JSON 404 when that resource is empty.
                Monitor.ShowLine($"Error: {ex.Message}", ConsoleColor.Red);
                var contenido = EmbeddedResources.ReadManifestResource("htmldoc.NotFound.csx");
                if (!string.IsNullOrWhiteSpace(contenido))
                {
                    var response = ResolveRemoteResource(context, true, null, null, contenido);
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    context.Response.ContentLength = response.Data.Length;
                    await context.Response.Body.WriteAsync(response.Data);
                    return Results.Empty;
                }

                return Results.NotFound(new { Error = "Not Found" });
            }
        });

        // Iniciar servidores asíncronos
        try
        {
            // Blocks until the listeners are bound. A failure is only logged, and Main still goes
            // on to the console loop.
            app.StartAsync().GetAwaiter().GetResult();
            Monitor.ShowLine("[AngelSQLServer Web Host] Servidor web principal iniciado exitosamente.", ConsoleColor.Green);
        }
        catch (Exception ex)
        {
            Monitor.ShowLine($"[AngelSQLServer Web Host Error] No se pudo iniciar el servidor web principal: {ex.ToString()}", ConsoleColor.Red);
        }

        LogTextStartup();
        _ = Task.Run(RunMaintenanceLoop);

        garbage_count = 0;
        // Once a second scans the cluster nodes from last to first, adding one to garbage_count
        // for each dead node seen. When the count reaches 10 it forces a blocking collection and
        // resets to -5. With a single dead node the first collection runs after 10 seconds and
        // then every 15 seconds.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(1000);
                for (int i = clusterHostedService.nodes.Count - 1; i >= 0; i--)
                {
                    if (clusterHostedService.nodes[i].LastDead)
                    {
                        garbage_count += 1;
                        if (garbage_count < 10) continue;
                        garbage_count = -5;
                        GC.Collect(3,GCCollectionMode.Forced,true);
                        break;
                    }
                }
            }
        });
        // Bloquear hilo principal y esperar terminación elegante
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // As a service the main thread just waits for host shutdown.
            app.WaitForShutdownAsync().Wait();
        }
        else
        {
            // Interactive mode: QUIT ends the process at once, CLEAR wipes the console and redraws
            // the captured view, and any other input is ignored here.
            consoleControl.SetMockData();
            while (true)
            {
                var input = Monitor.Prompt(" $> ");
                if (!string.IsNullOrEmpty(input))
                {
                    if (input.Trim().ToUpper() == "QUIT")
                    {
                        Environment.Exit(0);
                        return;
                    }
                    else if (input.Trim().ToUpper() == "CLEAR")
                    {
                        Console.Clear();
                        consoleControl.SetMockData();
                    }
                }
            }
        }
    }

    /// <summary>
    /// A comma list such as "a, b" is split, trimmed and checked part by part, and it is true if
    /// any part exists. A local app is tried before the cluster lookup, so local tenants never
    /// query the master.
    /// </summary>
    internal static bool TenantExists(string name, ConcurrentDictionary<string, AngelApp> apps, DB db)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        if (name.Contains(','))
        {
            var parts = name.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Trim())
                            .Where(p => !string.IsNullOrEmpty(p));
            return parts.Any(part => TenantExists(part, apps, db));
        }

        if (FindLocalTenantBaseUrl(name, apps) != null) return true;

        var (_, _, error) = ResolveGatewayClient(name, db);
        return string.IsNullOrEmpty(error);
    }

    /// <summary>
    /// Same resolution as ResolveGatewayClientWithInfo without the cached client record.
    /// </summary>
    internal static (Guid tenant_id, Guid client_id, string? error) ResolveGatewayClient(string? clientIdentifier, DB db)
    {
        var (tenantId, clientId, error, _) = ResolveGatewayClientWithInfo(clientIdentifier, db);
        return (tenantId, clientId, error);
    }

    /// <summary>
    /// Resolves in order: an empty identifier is an error, then a cache hit returns either the
    /// cached error or the ids, then a miss asks the master through FetchAndCacheSingle. Missing or
    /// inactive clients give an "Error:" string with empty Guids, which TenantExists treats as not
    /// found.
    /// </summary>
    internal static (Guid tenant_id, Guid client_id, string? error, CachedClusterClientInfo? cachedInfo) ResolveGatewayClientWithInfo(string? clientIdentifier, DB db)
    {
        if (string.IsNullOrWhiteSpace(clientIdentifier))
        {
            return (Guid.Empty, Guid.Empty, "Error: El identificador del cliente no fue enviado en la ruta URL.", null);
        }

        // 1. Check In-Memory Cache first
        if (ClusterClientCache.TryResolve(clientIdentifier, out var cachedInfo, out var errorMsg))
        {
            if (!string.IsNullOrEmpty(errorMsg))
            {
                return (Guid.Empty, Guid.Empty, errorMsg, null);
            }
            return (cachedInfo.TenantId, cachedInfo.ClientId, null, cachedInfo);
        }

        // 2. Query Master on Cache Miss
        var resolvedFromMaster = ClusterClientCache.FetchAndCacheSingle(clientIdentifier, db);
        if (resolvedFromMaster != null)
        {
            if (!resolvedFromMaster.IsActive)
            {
                return (Guid.Empty, Guid.Empty, $@"Error: El cliente '{clientIdentifier}' se encuentra desactivado en el Master. Active el cliente para permitir conexiones.", null);
            }
            return (resolvedFromMaster.TenantId, resolvedFromMaster.ClientId, null, resolvedFromMaster);
        }

        return (Guid.Empty, Guid.Empty, $@"Error: El cliente '{clientIdentifier}' no se encuentra registrado en el Master. Verifique el nombre o ID en la configuración del clúster.", null);
    }

    /// <summary>
    /// Matches an app by name or by the last folder of its directory, both case-insensitively; for
    /// example a directory "C:\apps\shop\" is normalized to "C:/apps/shop" and matches "shop". The
    /// dictionary key is tried last with its default case-sensitive comparer.
    /// </summary>
    internal static string? FindLocalTenantBaseUrl(string? cliente, ConcurrentDictionary<string, AngelApp>? apps)
    {
        if (apps == null || string.IsNullOrWhiteSpace(cliente)) return null;

        var app = apps.Values.FirstOrDefault(a =>
            string.Equals(a.App_name, cliente, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(a.App_directory) && a.App_directory.Replace('\\', '/').TrimEnd('/').EndsWith("/" + cliente, StringComparison.OrdinalIgnoreCase)));
        
        if (app == null && apps.ContainsKey(cliente))
        {
            app = apps[cliente];
        }

        if (app != null)
        {
            // The app's own URLs are copied into local_urls the first time, so later calls skip
            // the lookup.
            var urls = app.local_urls;
            if (urls == null || urls.Count == 0)
            {
                if (app.app?.Urls != null && app.app.Urls.Count > 0)
                {
                    urls = app.app.Urls.ToList();
                    app.local_urls = urls;
                }
            }

            if (urls != null && urls.Count > 0)
            {
                var url = urls[0];
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port > 0)
                {
                    return $"http://127.0.0.1:{uri.Port}";
                }
                return url.TrimEnd('/');
            }
        }
        return null;
    }

    /// <summary>
    /// Rewrites links in a textual body so the browser keeps requesting them under /--cliente.
    /// Empty bodies, a missing tenant and non-text types are returned untouched. The body is
    /// decoded as UTF-8 and run through the passes in order. Each pass skips URLs already starting
    /// with "/--", so later passes do not prefix twice what earlier ones changed.
    /// </summary>
    internal static byte[] RewriteProxyResponseForTenant(
        byte[] bodyBytes,
        string contentType,
        string cliente,
        HttpContext context,
        ConcurrentDictionary<string, AngelApp>? apps)
    {
        if (bodyBytes.Length == 0 || string.IsNullOrWhiteSpace(cliente) || !IsTextualResponse(contentType))
        {
            return bodyBytes;
        }

        var prefix = $"/--{cliente}";
        var body = Encoding.UTF8.GetString(bodyBytes);
        var originalBody = body;

        // Los documentos HTML bajo /--cliente/index.html permiten resolver recursos relativos.
        // El tag <base> apunta al gateway root y rompe ese resolvedor.
        if (contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase))
        {
            // Removing <base> lets relative URLs resolve against the /--cliente document path.
            body = Regex.Replace(body, @"<base\b[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Root-relative attribute URLs, keeping any query or fragment, are handed to
        // GatewayRouteRewriter.AddTenantPrefix. Protocol-relative "//" URLs are excluded.
        body = Regex.Replace(
            body,
            @"(?<attr>\b(?:src|href|action|poster|data-src|data-href)\s*=\s*[""'])(?<url>/(?!/|--)[^""'#?\s>]*(?:[?#][^""'\s>]*)?)",
            match =>
            {
                var url = match.Groups["url"].Value;
                return $"{match.Groups["attr"].Value}{GatewayRouteRewriter.AddTenantPrefix(url, prefix)}";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Relative attribute URLs are resolved against the tenant root, not the document folder,
        // and schemes, "//", "#" and "{" templates are skipped. With tenant "shop",
        // "../css/x.css?v=2" becomes "/--shop/css/x.css?v=2", and an empty href becomes
        // "/--shop/".
        body = Regex.Replace(
            body,
            @"(?<attr>\b(?:src|href|action|poster|data-src|data-href)\s*=\s*[""'])(?<url>(?![a-z][a-z0-9+.-]*:|//|#|\{|/--)[^""'\s>]*)",
            match =>
            {
                var attr = match.Groups["attr"].Value;
                var url = prefix + ResolveTenantRelativeUrl(match.Groups["url"].Value);
                return $"{attr}{url}";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        body = Regex.Replace(
            body,
            @"(?<attr>\bsrcset\s*=\s*[""'])(?<value>[^""']*)",
            match =>
            {
                var value = match.Groups["value"].Value;
                // The whitespace after a comma is part of the match and is not put back. "/a.png
                // 1x, /b.png 2x" becomes "/--shop/a.png 1x,/--shop/b.png 2x".
                var rewritten = Regex.Replace(value, @"(^|,)\s*/(?!/|--)", match => match.Groups[1].Value + prefix + "/");
                return $"{match.Groups["attr"].Value}{rewritten}";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // CSS url() values that are root-relative get the prefix, and the same quote character, or
        // none, is kept on both sides.
        body = Regex.Replace(
            body,
            @"url\(\s*(?<quote>[""']?)(?<url>/(?!/|--)[^""')]+)\k<quote>\s*\)",
            match =>
            {
                var quote = match.Groups["quote"].Value;
                return $"url({quote}{GatewayRouteRewriter.AddTenantPrefix(match.Groups["url"].Value, prefix)}{quote})";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Any quoted string that starts with a single slash is prefixed, including strings inside
        // scripts and JSON. This pass is what catches paths built in code.
        body = Regex.Replace(
            body,
            @"(?<quote>[""'`])(?<url>/(?!/|--)[^""'`\s<>)]*)\k<quote>",
            match => match.Groups["quote"].Value +
                     GatewayRouteRewriter.AddTenantPrefix(match.Groups["url"].Value, prefix) +
                     match.Groups["quote"].Value,
            RegexOptions.CultureInvariant);

        // Absolute links back to this gateway's own scheme and host are moved under the tenant
        // prefix, using the host the browser actually requested.
        var scheme = $"{context.Request.Scheme}://{context.Request.Host}";
        body = Regex.Replace(
            body,
            Regex.Escape(scheme) + @"/(?!--)",
            scheme + prefix + "/",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The original array is returned when nothing changed, which avoids re-encoding.
        return body == originalBody ? bodyBytes : Encoding.UTF8.GetBytes(body);
    }

    /// <summary>
    /// Drops the first path segment when it names a different local app, so "/blog/js/app.js" with
    /// cliente "shop" becomes "/js/app.js" and "/blog" becomes "/". "--" segments, the current
    /// tenant and unknown names leave the path unchanged.
    /// </summary>
    internal static string? RewriteInjectedAssetRequestPath(string pathAndQuery, string cliente, ConcurrentDictionary<string, AngelApp>? apps)
    {
        if (string.IsNullOrWhiteSpace(pathAndQuery) || !pathAndQuery.StartsWith("/"))
        {
            return pathAndQuery;
        }

        var length = pathAndQuery.IndexOfAny(new[] { '/', '?', '#' }, 1);
        var firstSegment = length == -1
            ? pathAndQuery[1..]
            : pathAndQuery[1..length];

        if (string.IsNullOrWhiteSpace(firstSegment) ||
            firstSegment.StartsWith("--", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(firstSegment, cliente, StringComparison.OrdinalIgnoreCase) ||
            FindLocalTenantBaseUrl(firstSegment, apps) == null)
        {
            return pathAndQuery;
        }

        var strippedPath = length == -1 ? "/" : pathAndQuery[length..];
        return string.IsNullOrWhiteSpace(strippedPath) ? "/" : strippedPath;
    }

    /// <summary>
    /// Resolves against the tenant root only. Leading "./" runs are removed, then leading "../"
    /// runs, and the query or fragment is put back, so "../../css/a.css#top" becomes
    /// "/css/a.css#top". Because "./" is handled first, ".././a" becomes "/./a".
    /// </summary>
    internal static string ResolveTenantRelativeUrl(string url)
    {
        var trimmedUrl = url.Trim();
        var queryIndex = trimmedUrl.IndexOfAny(new[] { '?', '#' });
        var suffix = "";
        if (queryIndex >= 0)
        {
            suffix = trimmedUrl[queryIndex..];
            trimmedUrl = trimmedUrl[..queryIndex];
        }

        while (trimmedUrl.StartsWith("./", StringComparison.Ordinal))
        {
            trimmedUrl = trimmedUrl[2..];
        }

        while (trimmedUrl.StartsWith("../", StringComparison.Ordinal))
        {
            trimmedUrl = trimmedUrl[3..];
        }

        var resolvedPath = trimmedUrl.StartsWith("/", StringComparison.Ordinal)
            ? trimmedUrl
            : "/" + trimmedUrl;

        return resolvedPath + suffix;
    }

    internal static bool IsTextualResponse(string contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return false;
        // Parameters are dropped before comparing, so "text/html; charset=utf-8" counts as text.
        // Types such as "image/svg+xml" or "application/ld+json" are not in the list and pass
        // through unrewritten.
        var mainType = contentType.Split(';', 2)[0].Trim().ToLowerInvariant();

        return mainType is "text/html" or "text/css" or "text/javascript" or
               "application/javascript" or "application/x-javascript" or
               "application/json" or "application/xml" or "text/plain";
    }
}
