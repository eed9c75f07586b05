/*
 * Starts the standalone server: it refuses to run as root, opens the session database, and
 * registers the production, per-token and grid apps under per-name run markers. For stop or status
 * arguments it acts on one app's marker and returns. Otherwise it reads AngelSQLServer_apps.json
 * and grid_apps.json, loads certificates into a domain map used for SNI, and binds the admin, HTTP
 * and HTTPS ports once each. Requests pass through .php rewriting and logging with metrics. A
 * catch-all GET and POST /API then find a tenant in the path or Referer and hand off to tenant,
 * cluster or wwwroot handlers. Local functions share the app map and the cooldown and round-robin
 * dictionaries for comma-list failover.
 */
using AngelDB;
using AngelSQLServer;
using AngelSQLServer.Cluster;
using System;
using System.Security;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using System.Collections.Generic;
using Microsoft.AspNetCore.StaticFiles;
using System.Collections.Concurrent;
using static System.Net.Mime.MediaTypeNames;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Hosting;
using System.Threading;
using Microsoft.Extensions.Hosting;
using System.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Newtonsoft.Json;
using Monitor = AngelDB.Monitor;

/// <summary>
/// AngelSQLServer es un servidor de base de datos SQL - NoSQL de alto rendimiento. Encriptaciòn volìtil, encriptaciòn segura, proxy a aplicaciones de estaciones remotas, serverless, servidor HTTPS, Multiplataforma.
/// </summary>
public partial class Program
    {
        /// <summary>
        /// Returns 1 when run as root or when the session database yields no directory, and 0 after
        /// a stop or status command. Otherwise it returns 0 only once app.Run returns at host
        /// shutdown. Everything between builds one web host whose handlers close over the locals
        /// declared here.
        /// </summary>
        public static int StandaloneMain(string[] args)
        {

            // Only the presence of a file named RPP in the current working directory is tested,
            // not its content; the permissions display then runs before any other startup step.
            if (System.IO.File.Exists("RPP"))
            {
                Permissions permissions = new Permissions();
                permissions.Show();
            }
            Credentials credentials = new Credentials();
            // Checked before any database or file is opened, so a root launch exits with code 1
            // without touching the session directory.
            if (credentials.IsRoot())
            {
                Console.WriteLine("El servidor no se puede ejecutar como Super User [Root]");
                return 1;
            }
            // The title carries the start time as year-month-day followed by hour:minute:second,
            // with a trailing space.
            Console.Title = DateTime.Now.ToString("yyyyMMdd HH:mm:ss ");
            Promts promts = new Promts();
            // This DB is the shared connection used later for config loading, app registration and
            // the request handlers. Its Directory is the base folder for .tcz files, JSON configs
            // and the .php rewrite root, so an empty value ends startup with code 1.
            AngelDB.DB connections = new AngelDB.DB(promts);
            string directory = connections.Directory;
            if (string.IsNullOrWhiteSpace(directory))
                {
                    AngelDB.Monitor.ShowLine("No existe configuración de sesiones", ConsoleColor.Red);
                    return 1;
                }
                
                // Maps app name to AngelApp for the production and token apps; the map is passed
                // to TenantExists and to the request handlers so they can tell whether a name is a
                // local tenant.
                ConcurrentDictionary<string, AngelApp> apps = new ConcurrentDictionary<string, AngelApp>();
                // Per-node time until which a failed node is skipped by the comma-list failover in
                // HandleClientProxyAsync and DefaultPostAPIAsync; an entry is set 30 seconds ahead
                // whenever a node answers with an Error: result.
                ConcurrentDictionary<string, DateTime> _nodeCooldowns = new ConcurrentDictionary<string, DateTime>();
                // Round-robin counter keyed by the full comma-separated client string, so the
                // lists "a,b" and "b,a" keep separate counters and rotate independently.
                ConcurrentDictionary<string, int> _domainRRIndexes = new ConcurrentDictionary<string, int>();
                // Written by ReadBodyChange, which assigns this outer local instead of one of its
                // own; ReadBody declares its own result and does not touch this one.
                string result = null;
                // One Promts instance shared by the production app, the LoggerService of each
                // token app, and the stop and status commands. The production block fills its
                // fields, and the token loop reads its ServerProd value.
                var appPromts = new Promts();
                string serverProd = "SERVERPROD";
                ConsoleColor consoleColor = Console.ForegroundColor;
            // Production is enabled only by a SERVERPROD.tcz file in the session directory;
            // without it a warning is printed and the token loop below still runs.
            string fileNameApp = Path.Combine(directory, serverProd + ".tcz");
            if (File.Exists(fileNameApp))
                {
                    var loggerApps = new LoggerService(directory, serverProd, appPromts, connections, null);
                    // IsActive and Active act as a per-name run marker. When another process
                    // already holds SERVERPROD, this process prints that PID and skips creating
                    // the production DB and app, but it does not exit.
                    if (!loggerApps.IsActive())
                    {
                        loggerApps.Active();
                        appPromts.Name = serverProd;
                        appPromts.Database = serverProd;
                        appPromts.Port = "4328";
                        appPromts.User = "admin";
                        appPromts.Serverprod = true;
                        // Each start gets a fresh random password: a GUID in the N format, which
                        // is 32 hex digits with no hyphens.
                        appPromts.Password = Guid.NewGuid().ToString("N");
                        appPromts.StartTime = DateTimeOffset.UtcNow;
                        var appDb = new DB(appPromts);
                        appDb.Name = serverProd;
                        appDb.SetPromts(appPromts);
                        // The DB is registered under SERVERPROD in the shared connection's cluster
                        // before its tables are created, so the name resolves through connections
                        // from here on.
                        connections.SetDBCluster(serverProd, appDb);
                        appDb.Prompt(AngelDB.CreateTablesSQL.Tables);
                        // The production app points at a fixed LAN proxy address on port 3328;
                        // Puerto and ProxyUrl repeat the values passed to the constructor.
                        var prodApp = new AngelApp(serverProd, "prod", "http://192.168.56.16:3328")
                        {
                            Connection = appDb,
                            Puerto = "3328",
                            ProxyUrl = "http://192.168.56.16:3328",
                            Watcher = new WatcherService(appDb),
                            Metrics = new Metrics()
                        };
                        // TryAdd leaves an existing entry in place and returns false, and that
                        // return is ignored; the map is still empty at this point, so this add
                        // succeeds.
                        apps.TryAdd(serverProd, prodApp);
                    Monitor.ShowLine("PRODUCCIÓN: " + appPromts.Directory, ConsoleColor.DarkGreen);
                    }
                    else
                    {
                        Monitor.ShowLine("PRODUCCIÓN: El servidor ya esta corriendo en "+ loggerApps._PID, ConsoleColor.Yellow);
                    }
                }
                else
                {
                 Monitor.ShowLine("PRODUCCIÓN: No se encontró el archivo de configuración " + fileNameApp, ConsoleColor.Yellow);
                }
                // Every .tcz file, SERVERPROD included, is loaded into the shared connection
                // before the skip tests run. The production file and files with an underscore in
                // their name are therefore still read here.
                foreach (string file in Directory.GetFiles(directory, "*.tcz"))
                {
                    Console.ForegroundColor = consoleColor;
                    var dbFile = new DBFile();
                    dbFile.LoadJsonFromFile(file, connections);
                // Cuts off the directory prefix and the four characters of .tcz; with directory
                // /data/ and file /data/shop.tcz the token is shop. Without a trailing separator
                // on directory the token keeps a leading separator. The production test below uses
                // the file name without extension, so it matches either way.
                string token = file.Substring(directory.Length, file.Length - directory.Length - 4);
                string validateToken = Path.GetFileNameWithoutExtension(file);
                if (string.Equals(validateToken, serverProd, StringComparison.OrdinalIgnoreCase))
                    continue;
                    // Names containing an underscore, such as a shop_promts file, get no app
                    // registration; they are only loaded by the call above.
                    if (token.Contains("_"))
                {
                    continue;
                }
                    
                    var loggerApps = new LoggerService(directory, token, appPromts, connections, null);
                    if (!loggerApps.IsActive())
                    {
                        loggerApps.Active();
                        // Each token app reuses the shared connection and takes
                        // appPromts.ServerProd as its proxy target. Every app from this loop is
                        // created on the same endpoint: any IPv4 address, port 5000.
                        var tokenApp = new AngelApp(token,"prod",appPromts.ServerProd)
                        {
                            Connection = connections,
                            Server = AngelApp.Create(token, new System.Net.IPEndPoint(System.Net.IPAddress.Any, 5000), appPromts, appPromts.ServerProd, connections),
                            Puerto ="5000",
                            ProxyUrl= appPromts.ServerProd,
                            Watcher = new WatcherService(appPromts, connections),
                            Metrics = new Metrics()
                        };
                        apps.TryAdd(token, tokenApp);
                    }
                    else
                    {
                        AngelDB.Monitor.ShowLine("AngelSQLServer: El servidor ya esta corriendo en "+ loggerApps._PID, ConsoleColor.Yellow);
                    }

                }

                LoggerService logger = null;
                // Arguments are examined only after the registration loops above have already run
                // and set their run markers.
                if (args.Length > 0)
                {
                    // name becomes args[1] only for "stop x" or "status x"; any other first
                    // argument, or a bare stop or status, keeps args[0]. For example, "status
                    // shop" gives shop and "serve" gives serve.
                    string name = args[0];
                    if (!"stop".Equals(name, StringComparison.OrdinalIgnoreCase) && !"status".Equals(name, StringComparison.OrdinalIgnoreCase))
                       name = args[0];
                    else if (args.Length > 1)
                      name = args[1];
                    else
                        name = args[0];

                    // This logger is built for the chosen name; stop and status build their own
                    // logger below instead of reusing it.
                    logger = new LoggerService(directory, name, promts, connections, null);
                    bool isActive = logger.IsActive();
                string action = args[0];
                // 1. APAGADO REMOTO O LOCAL (PARAR) (Aplica a Producción y DBs)
                if ("stop".Equals(action, StringComparison.OrdinalIgnoreCase))
                {
                    // With no second argument, stop targets SERVERPROD. Dessactive clears the run
                    // marker for that name, and the method returns 0 whether or not the app was
                    // active, without ever building the web host.
                    string appName = args.Length > 1 ? args[1] : serverProd;
                    LoggerService stopLogger = new LoggerService(directory, appName, appPromts, connections);
                    if (stopLogger.IsActive())
                    {
                        stopLogger.Dessactive();
                        Monitor.ShowLine($"AngelSQLServer: App '{appName}' detenida satisfactoriamente.", ConsoleColor.Yellow);
                    }
                    else
                    {
                        Monitor.ShowLine($"AngelSQLServer: La App '{appName}' ya está detenida.", ConsoleColor.Red);
                    }
                    return 0;
                }
                else if ("status".Equals(action, StringComparison.OrdinalIgnoreCase))
                {
                    // status reports the run marker of the named app, SERVERPROD by default, and
                    // returns 0 in both cases.
                    string appName = args.Length > 1 ? args[1] : serverProd;
                    LoggerService stopLogger = new LoggerService(directory, appName, appPromts, connections);
                    if (stopLogger.IsActive())
                    {
                        Monitor.ShowLine($"AngelSQLServer: App '{appName}' está ACTIVA'", ConsoleColor.Yellow);
                    }
                    else
                    {
                        Monitor.ShowLine($"AngelSQLServer: La App '{appName}' está INACTIVA'", ConsoleColor.Red);
                    }
                    return 0;
                }
            }

            Monitor.ShowLine($"----------------- {directory} -----------------", ConsoleColor.DarkYellow);
            StringSecurity service = new StringSecurity();
            
                // Marks the shared connection active and runs the table-creation script against it
                // before any query below relies on those tables.
                connections.Active = true;
                connections.Prompt(AngelDB.CreateTablesSQL.Tables);
                connections.Directory = directory;
                // The out values are read later even when this returns false: clusterConfig goes
                // to CreateHostedService, while clusterMessage is only printed here.
                bool useCluster = ClusterBootstrap.TryPrepareFromConfig(directory, false, out var clusterConfig, out var clusterMessage);
                if(useCluster)
                    Monitor.ShowLine($"Cluster Listening Port: {clusterConfig.Cluster.ListenPort}");
                else
                    Monitor.ShowLine($"cluster not found: {clusterMessage}", ConsoleColor.DarkCyan);

                // Runs in the background after a one-second delay so the host build can continue.
                // The discarded task is never awaited, and StartMonitor runs only after every
                // client config has been loaded. For example, AngelSQLServer_shop.json needs
                // shop_promts.tcz beside it, otherwise it is skipped.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    ConsoleColor consoleColor = Console.ForegroundColor;
                    foreach (string file in Directory.GetFiles(directory, "AngelSQLServer_*.json"))
                    {
                        string clientName = Path.GetFileNameWithoutExtension(file);
                        // Strips the AngelSQLServer_ prefix, so AngelSQLServer_apps.json yields
                        // apps and is also loaded if an apps_promts.tcz file exists.
                        clientName = clientName.Substring("AngelSQLServer_".Length);
                        // The path is built by plain concatenation, so directory must end with a
                        // separator for the file to be found.
                        if (!File.Exists(directory + clientName+ "_promts.tcz")) continue;
                        Console.ForegroundColor = consoleColor;
                        var dbFile = new DBFile();
                        dbFile.LoadJsonFromFile(directory + clientName + "_promts.tcz", connections);
                    }
                
                    // Init monitor
                    Monitor.StartMonitor();
                });

                // The builder exists before the config is read because UseUrls and
                // ConfigureKestrel below both act on builder.WebHost.
                var builder = WebApplication.CreateBuilder();
                AngelDB.Monitor.ClearBuffer();
                AngelDB.Monitor.ShowLine("Initializing AngelSQLServer...", ConsoleColor.DarkBlue);

                // These three queries over dbc differ only in the arguments given to parsePromt;
                // their results are only printed to the monitor.
                var databasesPromts = connections.Prompt($"SELECT f.directory(dbc.properties) AS Directory parsePromt(dbc.properties)  AS Promts FROM dbc WHERE [include] != NULL", true, new Promts(), null);
                AngelDB.Monitor.ShowLine("DataBase:" + databasesPromts, ConsoleColor.DarkYellow);

                var databasesPromtsPRoP = connections.Prompt($"SELECT f.directory(dbc.properties) AS Directory parsePromt(dbc.properties,dbc) AS Promts FROM dbc WHERE [include] != NULL", true, new Promts(), null);
            AngelDB.Monitor.ShowLine("DataBase:" + databasesPromtsPRoP, ConsoleColor.DarkYellow);

            var databases = connections.Prompt($"SELECT  f.directory(dbc.properties) AS Directory parsePromt(dbc.properties)  AS Promts FROM dbc WHERE [include] != NULL", true, new Promts(), null);
                AngelDB.Monitor.ShowLine("DataBase:" + databases, ConsoleColor.DarkYellow);

                // clusterHostedService stays null until CreateHostedService below. serverWebConfig
                // and appConfig keep their empty defaults when AngelSQLServer_apps.json is missing
                // or fails to load.
                ClusterHostedService clusterHostedService = null;
                ServerWebConfig serverWebConfig = new ServerWebConfig { };
                AppConfig appConfig = new AppConfig();
                string appsettingsFile = Path.Combine(directory, "AngelSQLServer_apps.json");
                if (File.Exists(appsettingsFile))
                {
                    try
                    {
                        var dbFile = new DBFile();
                        // The file is read through DBFile with the shared connection. One catch at
                        // the end of this block turns any failure in parsing or setup into a red
                        // message, and startup then continues with whatever was built so far.
                        string json = dbFile.LoadJsonFromFile(appsettingsFile, connections);

                        appConfig = JsonConvert.DeserializeObject<AppConfig>(json);
                        // Uses Urls as the host addresses, defaulting to localhost port 5000. Once
                        // ConfigureKestrel below makes explicit Listen calls, Kestrel uses those
                        // and overrides addresses given this way.
                        builder.WebHost.UseUrls(appConfig.Urls ?? "http://localhost:5000");

                        serverWebConfig = new ServerWebConfig
                        {
                            AdminUrls = appConfig.AdminUrls,
                            HttpUrls = appConfig.Urls,
                            HttpsPort = appConfig.HttpsPort,
                            IncludeDbPromts = appConfig.IncludeDbPromts
                        };

                        // The DB created from promts is replaced by the shared connection a few
                        // lines below. HttpUrls and ProxyUrl from the config are overwritten with
                        // localhost port 3328, which the Kestrel step binds unless
                        // ConfigureWebServer changes it.
                        serverWebConfig.Promts = promts;
                        serverWebConfig.DB = new DB(promts);
                        var httpMetrics = new HttpMetrics();
                        httpMetrics.StartedAtUtc = DateTime.Now;
                        serverWebConfig.Metrics = new WebMetrics()
                        {
                            Http = httpMetrics
                        };
                        serverWebConfig.HttpUrls = "http://localhost:3328";
                        serverWebConfig.ProxyUrl = "http://localhost:3328";
                        serverWebConfig.DB = connections;
                        serverWebConfig.Watcher = new WatcherService(promts);

                        string serverweb = "SERVERWEB";
                        // Each included database becomes an AngelWebApp, and every entry checks
                        // the same SERVERWEB run marker. The PID test lets later entries pass when
                        // the marker names this process; a marker held by another process skips
                        // them all.
                        foreach (Data database in serverWebConfig.IncludeDbPromts)
                        {
                            var loggerApps = new LoggerService(directory, serverweb, promts, connections, null);
                            if (!loggerApps.IsActive() || loggerApps._PID == Environment.ProcessId)
                            {

                                loggerApps.Active();
                                var webApp = new AngelWebApp(AngelApp.Create(serverweb,  System.Net.IPAddress.Parse(database.IP), 3328, database.Promts, database.DB), database)
                                {
                                    AngelApp = new AngelApp(serverweb, database.IP ,"http://"+ database.IP + ":"+ database.Port)
                                    {
                                        Connection = connections,
                                        Puerto = database.Port,
                                        ProxyUrl ="http://"+ database.IP + ":"+ database.Port,
                                        Watcher = new WatcherService(serverWebConfig.Promts, connections)
                                    }
                                };
                                // A separate DB built from the entry's Promts gets its tables
                                // created, and each entry calls SetDBCluster with the same
                                // SERVERWEB name.
                                AngelDB.DB appDb = new AngelDB.DB(database.Promts);
                                appDb.SetPromts(database.Promts);
                                connections.SetDBCluster(serverweb, appDb);
                                appDb.Prompt(AngelDB.CreateTablesSQL.Tables);
                                webApp.Database = database;
                                serverWebConfig.AngelApps.Add(webApp);
                                AngelDB.Monitor.ShowLine("WEB SERVERS: " + database.Promts.Directory, ConsoleColor.DarkYellow);
                            }
                            else
                            {
                                AngelDB.Monitor.ShowLine("SERVERWEB: El servidor ya esta corriendo en " + loggerApps._PID, ConsoleColor.Yellow);
                            }

                        }

                        // Grid apps are read only inside the apps.json branch, and only when
                        // grid_apps.json exists and UseRoundRobin is true. Errors here print a
                        // message without stopping the outer setup.
                        try
                        {
                            string fileconfigapps = Path.Combine(directory, "grid_apps.json");
                            if (File.Exists(fileconfigapps))
                            {
                                // Reuses the DBFile from the apps.json step, this time called with
                                // a null connection.
                                string jsonconfigapps = dbFile.LoadJsonFromFile(fileconfigapps, null);
                                var appsconfig = JsonConvert.DeserializeObject<AppsConfig>(jsonconfigapps);
                                if (appsconfig != null)
                                {

                                    if (appsconfig != null)
                                    {
                                        if (appsconfig.UseRoundRobin)
                                        {
                                            try {
                                                ConcurrentDictionary<string, AngelApp> _grid_apps = new ConcurrentDictionary<string, AngelApp>();
                                                Monitor.ShowLine("grid_apps:" + appsconfig.Apps.Count, ConsoleColor.DarkYellow);
                                                // Each entry gets its own Promts, DB and cluster
                                                // registration even when its files are missing,
                                                // because registration happens before the existence
                                                // check below.
                                                foreach (GridApps gridEntry in appsconfig.Apps)
                                                {
                                                    AngelDB.Monitor.ShowLine("grid_apps:" + gridEntry.Port + "." + gridEntry.App + "." + gridEntry.Status + " _status:" + gridEntry._status + " _volume:" + gridEntry._volume, ConsoleColor.DarkCyan);
                                                    string fileApp = gridEntry.App;
                                                    // The app name, the database name and the .tcz file
                                                    // name all come from App, and DEBUG_MODE is taken
                                                    // from _volume. ReadLimits then reads further
                                                    // settings from the session directory.
                                                    var gridPromts = new Promts()
                                                    {
                                                        Name = fileApp,
                                                        DEBUG_MODE= gridEntry._volume,
                                                        Database = fileApp,
                                                        Port = gridEntry.Port,
                                                        User = "admin",
                                                        Serverprod = true,
                                                        Password = Guid.NewGuid().ToString("N"),
                                                        StartTime = DateTimeOffset.UtcNow
                                                    };
                                                    gridPromts.ReadLimits(directory);

                                                    var appDb = new DB(gridPromts);
                                                    appDb.Name = fileApp;
                                                    connections.SetDBCluster(fileApp, appDb);
                                                    appDb.SetPromts(gridPromts);
                                                    appDb.Prompt(AngelDB.CreateTablesSQL.Tables);

                                                    string pathapp = Path.Combine(directory, fileApp + ".tcz");
                                                    Console.WriteLine("fileApp:" + fileApp +" directory:" +  directory+" File.Exists(fileNameApp):" + pathapp);

                                                    // An app starts only when both name.tcz and a folder
                                                    // of the same name exist in the session directory;
                                                    // the CreateDirectory call below then finds the
                                                    // folder already present and does nothing.
                                                    if (File.Exists(pathapp) && Directory.Exists(Path.Combine(directory, fileApp)))
                                                    {
                                                        var loggerApps = new LoggerService(directory, fileApp, promts, connections, null);
                                                        if (!loggerApps.IsActive())
                                                        {
                                                            loggerApps.Active();
                                                            string packageJsonPathProd = Path.Combine(directory, fileApp);
                                                            Console.Write("fileNameApp: " + fileApp + " packageJsonPath" + packageJsonPathProd);
                                                            Directory.CreateDirectory(packageJsonPathProd);
                                                        
                                                            // The base URL comes from GetServerProd for this
                                                            // app. The listening endpoint uses
                                                            // gridPromts.ServerProdPort on any IPv4 address, so
                                                            // each grid app listens on the port its Promts
                                                            // report.
                                                            var gridApp = new AngelApp(fileApp, "production", GetServerProd(directory, fileApp, appConfig, false))
                                                            {
                                                                Connection = connections,
                                                                Server = AngelApp.Create(fileApp, new IPEndPoint(IPAddress.Any, gridPromts.ServerProdPort), gridPromts, gridPromts.ServerProd, connections),
                                                                Puerto = gridEntry.Port,
                                                                ProxyUrl = gridPromts.ServerProd,
                                                                Watcher = new WatcherService(gridPromts, connections),
                                                                Metrics = new Metrics()
                                                            };
                                                            _grid_apps.TryAdd(fileApp, gridApp);
                                                        }
                                                        else
                                                        {
                                                            AngelDB.Monitor.ShowLine("AngelSQLServer: El servidor ya esta corriendo en " + loggerApps._PID, ConsoleColor.Yellow);
                                                        }
                                                    } else
                                                    {
                                                        Monitor.ShowLine(directory + fileApp + " No se encontrò el archivo o directorio:" + directory + fileApp, ConsoleColor.Cyan);
                                                    }

                                                }

                                                // Sets RoundRobinApps on the main promts, then wraps
                                                // every grid app added above, possibly none, in one
                                                // GridRoundRobinHandler. That handler is registered
                                                // as a single AngelWebApp carrying the main promts.
                                                if (appsconfig.UseRoundRobin)
                                                {
                                                    promts.RoundRobinApps = true;
                                                    var gridHandler = new GridRoundRobinHandler(_grid_apps, connections);
                                                    serverWebConfig.AngelApps.Add(new AngelWebApp(gridHandler)
                                                    {
                                                        Database = new Data()
                                                        {
                                                            Promts = promts
                                                        }
                                                    });
                                                    AngelDB.Monitor.ShowLine("[WebApi] Round-Robin para " + _grid_apps.Count + " aplicaciones activado.", ConsoleColor.Green);
                                                }
                                            } catch(Exception ex)
                                            {
                                                Console.WriteLine("Error: " + ex.Message);
                                            }

                                        }
                                    }
                                }
                            }

                        }catch(Exception ex) { Console.WriteLine(ex.Message); }

                    }
                    catch (Exception ex) { Monitor.ShowLine("Error: " + ex.Message, ConsoleColor.Red); }
                }

                // Replaces serverWebConfig with the cluster-aware version built from the cluster
                // file. The hosted service comes from the clusterConfig obtained earlier, whether
                // or not that step succeeded.
                serverWebConfig = ClusterBootstrap.ConfigureWebServer(serverWebConfig, directory, ClusterBootstrap.GetClusterFile());
                clusterHostedService = ClusterBootstrap.CreateHostedService(clusterConfig);
                Monitor.ShowLine(
                    "Cluster=" + serverWebConfig.Cluster.ListenPort + " active." +
                    " DbServices=" + serverWebConfig.MasterDbServices.Count,
                    ConsoleColor.DarkGreen);
                var end = serverWebConfig.Cluster.ListenPort;
                AngelDB.Monitor.ShowLine("Listening Port (Cluster):" + end);

                        // Client configs that have a certificate path supply per-domain
                        // certificates. The fixed list is built first and these rows are appended
                        // after it, so a fixed entry whose file loads takes the first-valid
                        // fallback slot below.
                        var clientConfigsValidPEM = connections.Prompt("SELECT * FROM Clientconfig WHERE path IS NOT NULL", queryMode: true, null, null);
                        var certificates = new List<Certificates>();
                        bool foundCertificates = false;
                        try
                        {
                            // The try guards only the list initialisers. The first entry's domain
                            // is default, which the allowlist step below skips.
                            certificates.Add(new Certificates
                            {
                                Domain = "default",
                                Certificate = @"/Angel/certs/Wildcard.domain.name.cer",
                                Password = "<CERT_PASSWORD>",
                                Store = "DB.CurrentDB.TBLDATA2",
                                Key = "<KEY>"
                            });

                            certificates.Add(new Certificates
                            {
                                Domain = "client1.example",
                                Certificate = @"/Angel/certs/client1.example.cer",
                                Password = "<CERT_PASSWORD>",
                                Store = "DB.CurrentDB.TBLDATA2",
                                Key = "<KEY>"
                            });

                            certificates.Add(new Certificates
                            {
                                Domain = "client2.example",
                                Certificate = @"/Angel/certs/client2.example.cer",
                                Password = "<CERT_PASSWORD>",
                                Store = "DB.CurrentDB.TBLDATA2",
                                Key = "<KEY>"
                            });

                            certificates.Add(new Certificates
                            {
                                Domain = "client3.example",
                                Certificate = @"/Angel/certs/client3.example.cer",
                                Password = "<CERT_PASSWORD>",
                                Store = "DB.CurrentDB.TBLDATA2",
                                Key = "<KEY>"
                            });
                        }
                        catch { }

                        // Each row's domain and path become a certificate entry. Its password
                        // comes from an environment variable when that is set and a fixed value
                        // otherwise, and its key is the connection's key.
                        foreach (var row in clientConfigsValidPEM.Rows)
                        {
                            var cert = new Certificates()
                            {
                                Domain   = row.domain,
                                Certificate = row.path,
                                Password =  System.Environment.GetEnvironmentVariable("CERTBOT_CERT_PASS") ?? "<CERT_PASSWORD>",
                                Store = "angel_dns_local_server.clientconfig",
                                Key = connections.key
                            };
                            Monitor.ShowLine("cluster: " + row.id + " " + cert.Domain + " " + " " + cert.Certificate , ConsoleColor.DarkGreen, false, 1);
                            certificates.Add(cert);
                        }

                        try
                        {
                            // The allowlist is cleared and rebuilt from the certificate domains,
                            // skipping blank ones and default. Fixed entries and database rows
                            // both count, so the host list mirrors the certificate list built
                            // above.
                            AngelSQLServer.HostAllowlist.UseConfigurationAuthority = true;
                            AngelSQLServer.HostAllowlist.AllowedHosts.Clear();
                            foreach (var cert in certificates)
                            {
                                if (!string.IsNullOrWhiteSpace(cert.Domain) && cert.Domain != "default")
                                {
                                    AngelSQLServer.HostAllowlist.AllowedHosts.Add(cert.Domain);
                                }
                            }
                            AngelDB.Monitor.ShowLine("[Security] Host Whitelist dynamically updated to " + AngelSQLServer.HostAllowlist.AllowedHosts.Count + " valid domains.", ConsoleColor.Green);
                        } catch {}

                        // When no admin URL was configured, Urls is used, falling back to
                        // localhost port 4428, the port that the admin checks in the handlers test
                        // for.
                        if (string.IsNullOrWhiteSpace(serverWebConfig.AdminUrls))
                        {
                            serverWebConfig.AdminUrls = appConfig.Urls ?? "http://localhost:4428";
                        }

                        // A proxy app is added whenever ProxyUrl is set, and it is named after the
                        // last segment of directory: /data/angel gives angel, while a trailing
                        // separator gives an empty name. Its Promts password comes from the apps
                        // config.
                        if (!string.IsNullOrWhiteSpace(serverWebConfig.ProxyUrl))
                        {
                            Data dataProxy = new Data();
                            dataProxy.IP = "192.168.56.16";
                            dataProxy.Port = "3328";
                            dataProxy.Promts = new Promts()
                            {
                                Name="proxy",
                                Database = "proxy",
                                User = "admin",
                                Password = appConfig.Password
                            };


                            AngelWebApp angelWebApp = new AngelWebApp(
                                AngelApp.Create(Path.GetFileName(directory), serverWebConfig.ProxyUrl, serverWebConfig.ProxyUrl),
                                dataProxy
                            );

                            angelWebApp.Database = dataProxy;
                            serverWebConfig.AngelApps.Add(angelWebApp);
                        }

                // portSet is shared by the admin, HTTP and HTTPS steps, so each port is bound
                // once, by whichever step reaches it first; a later URL with the same port is
                // skipped without a message.
                builder.WebHost.ConfigureKestrel(options =>
                    {
                        var portSet = new System.Collections.Generic.HashSet<int>();

                        var adminUrlsStr = string.IsNullOrWhiteSpace(serverWebConfig.AdminUrls) ? (appConfig.Urls ?? "http://localhost:4428") : serverWebConfig.AdminUrls;
                        var adminUrls = adminUrlsStr.Split(',', StringSplitOptions.RemoveEmptyEntries);
                        foreach (var url in adminUrls)
                        {
                            if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Port > 0)
                            {
                                if (portSet.Add(uri.Port))
                                {
                                    // Only the literal host localhost selects the loopback
                                    // listener; any other host, whether a name or a numeric
                                    // address, is bound on all addresses.
                                    if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                                    {
                                        options.ListenLocalhost(uri.Port);
                                    }
                                    else
                                    {
                                        options.ListenAnyIP(uri.Port);
                                    }
                                    AngelDB.Monitor.ShowLine($"[Kestrel] Listening on Admin Port: {uri.Port}", ConsoleColor.Cyan);
                                }
                            }
                            else
                            {
                                AngelDB.Monitor.ShowLine("Invalid Admin URL format: " + url, ConsoleColor.Red);
                            }
                        }


                        // Follows the same rule as the admin list. With admin and HTTP both on
                        // localhost:4428, only the admin pass binds the port and the HTTP pass
                        // logs nothing for it.
                        if (!string.IsNullOrWhiteSpace(serverWebConfig.HttpUrls))
                        {
                            var httpUrls = serverWebConfig.HttpUrls.Split(',', StringSplitOptions.RemoveEmptyEntries);
                            foreach (var url in httpUrls)
                            {
                                if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Port > 0)
                                {
                                    if (portSet.Add(uri.Port))
                                    {
                                        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                                        {
                                            options.ListenLocalhost(uri.Port);
                                        }
                                        else
                                        {
                                            options.ListenAnyIP(uri.Port);
                                        }
                                        AngelDB.Monitor.ShowLine($"[Kestrel] Listening on HTTP Port: {uri.Port}", ConsoleColor.Cyan);
                                    }
                                }
                                else
                                {
                                    AngelDB.Monitor.ShowLine("Invalid HTTP URL format: " + url, ConsoleColor.Red);
                                }
                            }
                        }

                        // Domains map to certificates case-insensitively, and a later entry with
                        // the same domain replaces the earlier one. firstValidCert keeps the first
                        // certificate that opened, in list order.
                        var loadedCerts = new Dictionary<string, System.Security.Cryptography.X509Certificates.X509Certificate2>(StringComparer.OrdinalIgnoreCase);
                        System.Security.Cryptography.X509Certificates.X509Certificate2? firstValidCert = null;

                        foreach (var cert in certificates)
                        {
                            if (!string.IsNullOrEmpty(cert.Certificate))
                            {
                                if (File.Exists(cert.Certificate))
                                {
                                    try
                                    {
                                        // Loads the key as exportable and persisted in the key
                                        // store. A wrong password, an unreadable file or a null
                                        // Domain key throws; the catch logs it and moves on to the
                                        // next entry.
                                        var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                                            cert.Certificate,
                                            cert.Password,
                                            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                                            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet);

                                        // Clave: el dominio aca es como mapeamos y el valor es el certificado
                                        loadedCerts[cert.Domain] = x509;
                                        if (firstValidCert == null)
                                        {
                                            firstValidCert = x509;
                                        }
                                        foundCertificates = true;
                                        AngelDB.Monitor.ShowLine($"[HTTPS] Certificado cargado exitosamente para '{cert.Domain}' -> Archivo: {cert.Certificate}", ConsoleColor.Green);
                                    }
                                    catch (Exception ex)
                                    {
                                        AngelDB.Monitor.ShowLine($"[HTTPS Error] Error al abrir certificado para '{cert.Domain}' ({cert.Certificate}): {ex.Message}", ConsoleColor.Red);
                                    }
                                }
                                else
                                {
                                    AngelDB.Monitor.ShowLine($"[HTTPS Warning] No se encontró el archivo de certificado para '{cert.Domain}': {cert.Certificate}", ConsoleColor.Yellow);
                                }
                            }
                        }

                       
                        // Configurar Kestrel para enlazar el puerto HTTPS e inyectar la resolución física por dominio (SNI SelectCertificate)
                        if (foundCertificates && serverWebConfig.HttpsPort > 0)
                        {
                            // The HTTPS listener needs at least one loaded certificate, a positive
                            // HttpsPort, and a port not already taken by the admin or HTTP lists.
                            if (portSet.Add(serverWebConfig.HttpsPort))
                            {
                                // Binds every IPv4 address. The selector runs on each TLS
                                // handshake and receives the SNI host name as domain.
                                options.Listen(System.Net.IPAddress.Any, serverWebConfig.HttpsPort, listenOptions =>
                                {
                                    listenOptions.UseHttps(new Microsoft.AspNetCore.Server.Kestrel.Https.HttpsConnectionAdapterOptions
                                    {
                                        ServerCertificateSelector = (context, domain) =>
                                        {
                                            // A handshake without an SNI name skips the lookups
                                            // and gets the fallback certificate.
                                            if (!string.IsNullOrEmpty(domain))
                                            {
                                                // Busqueda directa por el dominio exacto del archivo json.
                                                if (loadedCerts.TryGetValue(domain, out var exactCert))
                                                {
                                                    return exactCert;
                                                }

                                                // Wildcard
                                                foreach (var kvp in loadedCerts)
                                                {
                                                    // A key such as *.example.com matches by suffix on
                                                    // example.com, so shop.example.com and example.com
                                                    // itself both take that certificate.
                                                    if (kvp.Key.StartsWith("*."))
                                                    {
                                                        var baseDomain = kvp.Key.Substring(2);
                                                        if (domain.EndsWith(baseDomain, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            return kvp.Value;
                                                        }
                                                    }
                                                    // A plain key also serves its subdomains, so key
                                                    // example.com matches shop.example.com. The first
                                                    // match in the dictionary's enumeration order wins.
                                                    if (domain.EndsWith("." + kvp.Key, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        return kvp.Value;
                                                    }
                                                }

                                            }

                                            // Reached when nothing matched. It returns the first
                                            // certificate that loaded, which exists because this
                                            // listener is only set up when at least one did.
                                            return firstValidCert;
                                        }
                                    });
                                });
                                AngelDB.Monitor.ShowLine($"[Kestrel] Listening on HTTPS Port: {serverWebConfig.HttpsPort}", ConsoleColor.Green);
                            }
                        }
                });

                // Middleware runs in registration order: the .php rewrite, request logging and
                // metrics, connection logging, HTTPS redirection outside Development, the admin
                // /API preset, and then the routes.
                var app = builder.Build();
                // A factory rather than a logger, because the service provider is only available
                // once Build has run.
                HostAllowlist.CreateLoggerFunc = () => {
                    var loggerFactory = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                    return loggerFactory.CreateLogger("HostAllowlist");
                };
                app.UseWebSockets(new WebSocketOptions
                {
                    KeepAliveInterval = TimeSpan.FromSeconds(30)
                });
                app.UseWhen(context =>
                {
                    // The extension test is case-insensitive. Query strings are not part of Path,
                    // so /a.php?x=1 still enters the branch.
                    return Path.GetExtension(context.Request.Path.ToString()).ToLower() == ".php";
                }, appBuilder =>
                {
                    appBuilder.Use(async (context, next) =>
                    {
                        string requestPath = $"{context.Request.Path}{context.Request.QueryString}";
                        AngelDB.Monitor.ShowLine(requestPath, ConsoleColor.DarkYellow);
                        // Maps the URL path to a file under the session directory, and the .htawsn
                        // rules file is looked up in the folder that would hold the requested
                        // file. For example, /blog/index.php checks directory/blog/.htawsn.
                        var finalPath = Path.Combine(directory, context.Request.Path.ToString().TrimStart('/'));
                        var folder = Path.GetDirectoryName(finalPath);

                        AngelDB.Monitor.ShowLine(directory, ConsoleColor.DarkYellow);
                        AngelDB.Monitor.ShowLine(folder + "/.htawsn", ConsoleColor.DarkYellow);

                        if (File.Exists(folder + "/.htawsn"))
                        {
                            var dbFile = new DBFile();
                            string rewrites = "";
                            
                            // Reads the rules through DBFile with the shared connection first and,
                            // on any exception, reads the file as plain text; either way a leading
                            // slash is added before parsing.
                            try
                            {
                                rewrites = "/" + dbFile.ReadAllText(folder + "/.htawsn", connections);
                                } catch(Exception ex)
                                {
                                    rewrites = "/" + File.ReadAllText(folder + "/.htawsn");
                                }
                                AngelDB.Monitor.ShowLine(rewrites, ConsoleColor.DarkYellow);

                                // The rules are applied to the path plus query string. A null
                                // result leaves the request unchanged; otherwise the result
                                // replaces Request.Path before the next middleware runs.
                                RewriteRule[] angelSQLRewrite = AngelDB.URL.Redirects(rewrites);
                            string results = AngelDB.URL.ApplyRedirects(requestPath, angelSQLRewrite);


                            if (results != null) context.Request.Path = results;
                        }

                        await next();
                    });
                });

                bool isDebug = false;
                app.Use(async (context, next) =>
                {

                    // Checked on every request: while a mockup.empty.web file exists in the
                    // working directory, every request is answered with that literal text and the
                    // rest of the pipeline is skipped.
                    bool useMockupResponse = File.Exists(@"./mockup.empty.web");
                    var requestPath = context.Request.Path;
                    string requestPathString = requestPath.ToString();
                    var requestHost = context.Request.Host;
                    var extension = Path.GetExtension(requestPath);
                    string xPath = $"{context.Request.Path}{context.Request.QueryString}";

                    var stopWatch = new System.Diagnostics.Stopwatch();
                    // isDebug is a single captured variable, reassigned from the monitor flag on
                    // each request; timing is started only when the flag equals 1.
                    isDebug = SocketServer.ModeDebugMonitorActive == 1;
                    if (isDebug)
                    {
                        stopWatch.Start();
                    }

                    if (useMockupResponse)
                    {
                        await context.Response.WriteAsync("mockup.empty.web");
                        return;
                    }


                    AngelDB.Monitor.ShowLine((isDebug ? "DEBUG  - " : "NORMAL - ") + context.Request.Host + " " + ("https://" + context.Request.Host.Host + ":" + serverWebConfig.HttpsPort + context.Request.Path), ConsoleColor.DarkYellow);

                    // Everything after this await runs once the rest of the pipeline, including
                    // the route handler, has returned.
                    await next();

                    if (isDebug)
                    {
                        stopWatch.Stop();
                        var elapsedMs = stopWatch.ElapsedMilliseconds;

                        AngelDB.Monitor.ShowLine("Path: " + requestPath, ConsoleColor.Cyan);
                        AngelDB.Monitor.ShowLine($"{elapsedMs}ms", ConsoleColor.DarkBlue);
                    }

                    // Counters are updated with Interlocked because requests run concurrently. A
                    // path ending in .php counts toward Requests, and anything else toward
                    // RequestsOther.
                    HttpMetrics? httpMetrics = serverWebConfig.Metrics.Http;
                    if (httpMetrics != null)
                    {
                        Interlocked.Increment(ref httpMetrics.CurrentConnections);
                        if (requestPathString.ToLower().EndsWith(".php"))
                        {
                            Interlocked.Increment(ref httpMetrics.Requests);
                        }
                        else
                        {
                            Interlocked.Increment(ref httpMetrics.RequestsOther);
                        }
                        // The completion callback undoes the CurrentConnections increment, counts
                        // the request as completed, and separately counts 501 responses.
                        context.Response.OnCompleted(() =>
                        {
                            Interlocked.Decrement(ref httpMetrics.CurrentConnections);
                            Interlocked.Increment(ref httpMetrics.CompletedRequests);
                            if (context.Response.StatusCode == StatusCodes.Status501NotImplemented)
                                Interlocked.Increment(ref httpMetrics.NotImplementedRequests);
                            return Task.CompletedTask;
                        });
                    }

                    if (context.Response.HasStarted)
                        return;

                });

                app.Use(async (context, next) =>
                {
                    AngelDB.Monitor.ShowLine(($" {context.Connection.LocalPort} - host local {context.Connection.LocalIpAddress} Remote {context.Connection.RemoteIpAddress}"), ConsoleColor.DarkYellow);
                    await next();
                });

                // Outside the Development environment, HTTP requests are redirected to HTTPS and
                // HSTS headers are added.
                if (!app.Environment.IsDevelopment())
                {
                    app.UseHttpsRedirection();
                    app.UseHsts();
                }

                app.Use(async (context, next) =>
                {
                    // A request counts as admin when either the socket's local port or the port in
                    // the Host header is 4428; both route handlers repeat the same test.
                    bool isAdminPort =
                        context.Connection.LocalPort == 4428
                        || context.Request.Host.Port == 4428;

                    bool isApiPath =
                        context.Request.Path.Equals(
                            "/API",
                            StringComparison.OrdinalIgnoreCase
                        )
                        || context.Request.Path.StartsWithSegments(
                            "/API",
                            StringComparison.OrdinalIgnoreCase
                        );

                    // For a POST to /API on the admin port, status 200 and plain-text UTF-8 are
                    // set before the handler runs; a handler result can still set its own content
                    // type afterwards.
                    if (isAdminPort && isApiPath && context.Request.Method == HttpMethods.Post)
                    {
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        context.Response.StatusCode = StatusCodes.Status200OK;
                    }

                    await next();
                });
                // On the admin port the whole path, minus its leading slash, is forwarded with an
                // empty client name. On other ports a tenant is looked for in the path and then in
                // the Referer, and the request falls back to wwwroot when neither yields one.
                app.MapGet(
                 pattern: "{**catch-all}",
                 handler: async (HttpContext context) =>
                 {
                     bool isAdminPort =
                         context.Connection.LocalPort == 4428
                         || context.Request.Host.Port == 4428;

                     string path =
                         context.Request.Path.Value ?? "/";

                     if (isAdminPort)
                     {
                         return await HandleRemoteClientRequest(
                            "",
                            path.TrimStart('/'),
                            context,
                            clusterHostedService,
                            connections,
                            serverWebConfig,
                            apps
                        );
                     }

                     string cliente = "";
                     string reqFile = "";

                     cliente = UrlHelper.ExtractClient(path);

                     if (!string.IsNullOrEmpty(cliente))
                     {
                         // Removes every /--client occurrence, and an empty result or a bare slash
                         // becomes /index.html. For example, /--shop/app.js with client shop gives
                         // /app.js.
                         reqFile = path.Replace("/--" + cliente, "");
                         if (string.IsNullOrWhiteSpace(reqFile) || reqFile == "/")
                         {
                             reqFile = "/index.html";
                         }
                     }
                     else
                     {
                         var pathSegments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                         if (pathSegments.Length > 0)
                         {
                             string firstSegment = pathSegments[0];
                             // A leading -- is stripped, so /--shop and /shop both test the name
                             // shop.
                             if (firstSegment.StartsWith("--"))
                             {
                                 firstSegment = firstSegment.Substring(2);
                             }
                             if (TenantExists(firstSegment, apps, connections))
                             {
                                 // /shop without a trailing slash is redirected to /shop/ with the
                                 // query kept, so the browser resolves relative links under the
                                 // tenant folder. The redirect keeps the segment as written,
                                 // including any --.
                                 if (pathSegments.Length == 1 && !path.EndsWith("/"))
                                 {
                                     return Results.Redirect("/" + pathSegments[0] + "/" + context.Request.QueryString.Value);
                                 }
                                 cliente = firstSegment;
                                 // The file path is everything from the second slash onward:
                                 // /shop/css/a.css gives /css/a.css, while /shop/ gives / and so
                                 // becomes /index.html.
                                 int slashIndex = path.IndexOf('/', 1);
                                 if (slashIndex == -1)
                                 {
                                     reqFile = "/index.html";
                                 }
                                 else
                                 {
                                     reqFile = path.Substring(slashIndex);
                                     if (string.IsNullOrWhiteSpace(reqFile) || reqFile == "/")
                                     {
                                         reqFile = "/index.html";
                                     }
                                 }
                             }
                         }
                     }

                     // With no tenant in the path, the Referer is checked the same way. Assets
                     // requested by a tenant page then go to that tenant with their path
                     // unchanged; for example, /img/logo.png requested from a page under /shop/
                     // goes to shop.
                     if (string.IsNullOrEmpty(cliente))
                     {
                         string referer = context.Request.Headers.Referer.ToString();
                         if (!string.IsNullOrEmpty(referer))
                         {
                             cliente = UrlHelper.ExtractClient(referer);
                             if (string.IsNullOrEmpty(cliente) && Uri.TryCreate(referer, UriKind.Absolute, out var uriRef))
                             {
                                 var refSegments = uriRef.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                                 if (refSegments.Length > 0)
                                 {
                                     string first = refSegments[0];
                                     if (first.StartsWith("--"))
                                     {
                                         first = first.Substring(2);
                                     }
                                     // Aceptar directo si es un cliente de clúster válido O una app de producción local
                                     if (TenantExists(first, apps, connections))
                                     {
                                         cliente = first;
                                     }
                                 }
                             }

                             if (!string.IsNullOrEmpty(cliente))
                             {
                                 reqFile = path;
                                 if (string.IsNullOrWhiteSpace(reqFile) || reqFile == "/")
                                 {
                                     reqFile = "/index.html";
                                 }
                             }
                         }
                     }

                     // The tenant handler gets the file path plus the original query string;
                     // without a tenant, the full path and query go to wwwroot serving with proxy
                     // fallback.
                     if (!string.IsNullOrEmpty(cliente))
                     {
                         return await HandleRemoteClientRequest(
                            cliente,
                            reqFile + context.Request.QueryString.Value,
                            context,
                            clusterHostedService,
                            connections,
                            serverWebConfig,
                            apps
                        );
                     }

                     return await ServeWwwRootWithProxyAsync((context.Request.Path.Value ?? "/") + context.Request.QueryString.Value, context, serverWebConfig, apps, connections, clusterHostedService);
                 });
                app.MapPost(
                    pattern: "/API",
                    handler: async (HttpContext context) => {
                        // Non-admin POSTs to /API look for a tenant in the path and then in the
                        // Referer, and use it only when TenantExists confirms it. Admin POSTs
                        // instead read the body and return stored messages.
                        bool isAdminRequest =
                            context.Connection.LocalPort == 4428
                            || context.Request.Host.Port == 4428;

                        if (!isAdminRequest)
                        {
                            string cliente = "", requestPath = context.Request.Path.Value ?? "";
                            cliente = UrlHelper.ExtractClient(requestPath);

                            if (string.IsNullOrEmpty(cliente))
                            {
                                string referer = context.Request.Headers.Referer.ToString();
                                if (!string.IsNullOrEmpty(referer))
                                {
                                    cliente = UrlHelper.ExtractClient(referer);
                                    if (string.IsNullOrEmpty(cliente) && Uri.TryCreate(referer, UriKind.Absolute, out var uriRef))
                                    {
                                        var refSegments = uriRef.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                                        if (refSegments.Length > 0)
                                        {
                                            string first = refSegments[0];
                                            if (first.StartsWith("--"))
                                            {
                                                first = first.Substring(2);
                                            }
                                            // Aceptar directo si es un cliente de clúster válido O una app de producción local
                                            if (TenantExists(first, apps, connections))
                                            {
                                                cliente = first;
                                            }
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(cliente) && TenantExists(cliente, apps, connections))
                            {
                                return await HandleRemoteClientRequest(
                                    cliente,
                                    "/API",
                                    context,
                                    clusterHostedService,
                                    connections,
                                    serverWebConfig,
                                    apps
                                );
                            }
                            return await ServeWwwRootWithProxyAsync("/API", context, serverWebConfig, apps, connections, clusterHostedService);
                        }

                        // The body is read to the end before ReadBody is called, and any exception
                        // becomes a plain-text error response.
                        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                        string txtOp = await reader.ReadToEndAsync();

                        try
                        {
                            string json = await ReadBody(txtOp);
                            return Results.Content(json, "application/json");
                        }
                        catch (Exception ex)
                        {
                            return Results.Content("Error: processing API request: " + ex.Message, "text/plain");
                        }
                    });

                // The SQL text is fixed, so the result is always the newest 100 AngelSQLdBMessages
                // rows, whatever was posted. Task.Run moves the synchronous Prompt call off the
                // request thread, and any exception becomes an Error: string.
                async Task<string> ReadBody(string json)
                {
                    string result = null;
                    try
                    {
                        string content = await Task.Run(() =>
                        {
                            result = connections.Prompt("SELECT * FROM AngelSQLdBMessages ORDER BY timestamp DESC LIMIT 100", false);
                            return result;
                        });
                        return content;
                    }
                    catch (Exception ex)
                    {
                        result = $"Error: {ex.Message}";
                    }
                    return result;
                }

                // Returns the rows newer than timestamp, in ascending order. Single quotes are
                // doubled so the value stays inside the SQL string literal, and null becomes an
                // empty string. Each call overwrites the outer result local.
                async Task<string> ReadBodyChange(string timestamp)
                {
                    try
                    {
                        string content = await Task.Run(() =>
                        {
                            result = connections.Prompt("SELECT * FROM AngelSQLdBMessages WHERE timestamp > '" + (timestamp ?? "").Replace("'", "''") + "' ORDER BY timestamp", false);
                            return result;
                        });
                        return content;
                    }
                    catch (Exception ex)
                    {
                        result = $"Error: {ex.Message}";
                    }
                    return result;
                }

                // Forwards one request to a cluster client. A comma-separated client list fans out
                // to single names with failover. A single name is resolved to tenant and client
                // IDs, with a fallback to a local app when resolution fails or the node is
                // offline; otherwise the body is sent over the cluster and the reply is returned
                // as JSON. Every failure text starts with Error:, and the failover loop depends on
                // that prefix.
                async Task<IResult> HandleClientProxyAsync(
                    string cliente,
                    string path,
                    HttpContext context,
                    ClusterHostedService? clusterService,
                    DB db,
                    ConcurrentDictionary<string, AngelApp> apps,
                    AngelRemote.Protocol.RemoteAction action = AngelRemote.Protocol.RemoteAction.ClientProxyHttpRequest)
                {
                    if (!string.IsNullOrWhiteSpace(cliente) && cliente.Contains(','))
                    {
                        var clientes = cliente.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(t => t.Trim())
                                              .Where(t => !string.IsNullOrEmpty(t)).ToList();

                        // A list that collapses to one name after trimming, such as "shop,", skips
                        // failover and is resolved as the whole string, comma included.
                        if (clientes.Count > 1)
                        {
                            var now = DateTime.UtcNow;
                            // Nodes in cooldown are left out, but when every node is cooling down
                            // all names become available again and are rotated as usual.
                            var availableNodes = clientes.Where(t => !(_nodeCooldowns.TryGetValue(t, out var cooldown) && cooldown >= now)).ToList();
                            if (availableNodes.Count == 0) availableNodes = clientes;

                            // AddOrUpdate gives 0 on the first call for this list and then counts
                            // up, wrapping at 1,000,000. For example, three available nodes a,b,c
                            // with counter 4 give start 1 and order b,c,a; nodes still in cooldown
                            // are appended at the end and tried last.
                            int rrIdx = _domainRRIndexes.AddOrUpdate(cliente, 0, (k, old) => (old + 1) % 1000000);
                            int startIdx = Math.Abs(rrIdx) % availableNodes.Count;

                            var orderedNodes = new List<string>();
                            for (int j = 0; j < availableNodes.Count; j++)
                            {
                                orderedNodes.Add(availableNodes[(startIdx + j) % availableNodes.Count]);
                            }
                            foreach (var node in clientes)
                            {
                                if (!orderedNodes.Contains(node))
                                {
                                    orderedNodes.Add(node);
                                }
                            }

                            var errors = new List<string>();
                            foreach (var node in orderedNodes)
                            {
                                // Each node is retried as a single name. A ContentHttpResult
                                // starting with Error: puts that node in a 30-second cooldown and
                                // moves on to the next one, while any other result, such as
                                // proxied bytes or a redirect, is returned at once.
                                var res = await HandleClientProxyAsync(node, path, context, clusterService, db, apps, action);
                                if (res is Microsoft.AspNetCore.Http.HttpResults.ContentHttpResult tr && !string.IsNullOrEmpty(tr.ResponseContent) && tr.ResponseContent.StartsWith("Error:"))
                                {
                                    _nodeCooldowns[node] = DateTime.UtcNow.AddSeconds(30);
                                    errors.Add($"{node}: {tr.ResponseContent}");
                                }
                                else
                                {
                                    return res;
                                }
                            }
                            return Results.Content($"Error: Todos los clientes fallaron para '{cliente}'. Detalles: [{string.Join(" | ", errors)}]", "text/plain");
                        }
                    }

                    // When the name does not resolve, a local tenant base URL is tried before the
                    // resolve error is returned.
                    var (tenantId, clientId, resolveError, resolvedClientInfo) = ResolveGatewayClientWithInfo(cliente, db);
                    if (!string.IsNullOrEmpty(resolveError))
                    {
                        // Si el ID de guía local existe pero el navegador lo solicitó por dominio, mapear a localhost
                        var prodUrlResolved = FindLocalTenantBaseUrl(cliente, apps);
                        if (!string.IsNullOrEmpty(prodUrlResolved))
                        {
                            string reqPath = path.StartsWith("/") ? path : "/" + path;
                            return await ProxyToLocalAppAsync(prodUrlResolved, reqPath + context.Request.QueryString.Value, cliente, context);
                        }
                        return Results.Content(resolveError, "text/plain");
                    }

                    // Connection state is checked before sending. An offline node also falls back
                    // to a local app, and only when there is none does the error naming the
                    // expected cluster_client.json file come back.
                    bool isConnected = clusterService?.Server != null && clusterService.Server.IsClientConnected(tenantId, clientId);
                    if (!isConnected)
                    {
                        // Si no está en el clúster o no está conectado, redirigir o proxyear a nuestra aplicación local de producción
                        var prodUrl = FindLocalTenantBaseUrl(cliente, apps);
                        if (!string.IsNullOrEmpty(prodUrl))
                        {
                            string reqPath = path.StartsWith("/") ? path : "/" + path;
                            return await ProxyToLocalAppAsync(prodUrl, reqPath + context.Request.QueryString.Value, cliente, context);
                        }
                        return Results.Content(
                            $"Error: El cliente remoto '{cliente}' no tiene una sesión de conexión activa en este momento vía AngelRemote.\n\n" +
                            $"Razón: El nodo cliente no está conectado por túnel TCP TLS al Master.\n" +
                            $"Acción: Inicia la aplicación o servicio cliente con el archivo cluster_{cliente}.json apuntando a este servidor.",
                            "text/plain");
                    }

                    if (clusterService?.Server == null)
                    {
                        return Results.Content("Error: El servidor Master de clúster no está activo.", "text/plain");
                    }

                    // The whole request body is read as UTF-8 text and sent as the payload;
                    // RequestAborted cancels the send if the browser disconnects.
                    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                    string body = await reader.ReadToEndAsync();

                    try
                    {
                        var resPayload = await clusterService.Server.SendCommandAsync(
                            tenantId,
                            clientId,
                            action,
                            AngelRemote.Protocol.PayloadCodec.Utf8(body),
                            context.RequestAborted);

                        string responseStr = AngelRemote.Protocol.PayloadCodec.Utf8(resPayload.Payload);
                        return Results.Content(responseStr, "application/json");
                    }
                    catch (InvalidOperationException)
                    {
                        // An InvalidOperationException from SendCommandAsync is reported as a
                        // missing session, and other exceptions pass on their message. Both texts
                        // begin with Error:, so failover treats them as failures.
                        return Results.Content($"Error: El cliente '{cliente}' no tiene una sesión de conexión activa en este momento.", "text/plain");
                    }
                    catch (Exception ex)
                    {
                        return Results.Content($"Error: Fallo al comunicarse con el cliente '{cliente}': {ex.Message}", "text/plain");
                    }
                }

                // Uses the same resolution, fallback and failover as HandleClientProxyAsync, with
                // two differences. The cluster call sends only the query string, with the
                // default-API action. The local fallback strips the client prefix from the request
                // path instead of using a given path.
                async Task<IResult> DefaultPostAPIAsync(
                    string cliente,
                    HttpContext context,
                    ClusterHostedService? clusterService,
                    DB db,
                    ConcurrentDictionary<string, AngelApp> apps)
                {
                    if (!string.IsNullOrWhiteSpace(cliente) && cliente.Contains(','))
                    {
                        var clientes = cliente.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(t => t.Trim())
                                              .Where(t => !string.IsNullOrEmpty(t)).ToList();

                        if (clientes.Count > 1)
                        {
                            var now = DateTime.UtcNow;
                            var availableNodes = clientes.Where(t => !(_nodeCooldowns.TryGetValue(t, out var cooldown) && cooldown >= now)).ToList();
                            if (availableNodes.Count == 0) availableNodes = clientes;

                            int rrIdx = _domainRRIndexes.AddOrUpdate(cliente, 0, (k, old) => (old + 1) % 1000000);
                            int startIdx = Math.Abs(rrIdx) % availableNodes.Count;

                            var orderedNodes = new List<string>();
                            for (int j = 0; j < availableNodes.Count; j++)
                            {
                                orderedNodes.Add(availableNodes[(startIdx + j) % availableNodes.Count]);
                            }
                            foreach (var node in clientes)
                            {
                                if (!orderedNodes.Contains(node))
                                {
                                    orderedNodes.Add(node);
                                }
                            }

                            var errors = new List<string>();
                            foreach (var node in orderedNodes)
                            {
                                var res = await DefaultPostAPIAsync(node, context, clusterService, db, apps);
                                if (res is Microsoft.AspNetCore.Http.HttpResults.ContentHttpResult tr && !string.IsNullOrEmpty(tr.ResponseContent) && tr.ResponseContent.StartsWith("Error:"))
                                {
                                    _nodeCooldowns[node] = DateTime.UtcNow.AddSeconds(30);
                                    errors.Add($"{node}: {tr.ResponseContent}");
                                }
                                else
                                {
                                    return res;
                                }
                            }
                            return Results.Content($"Error: Todos los clientes fallaron para '{cliente}'. Detalles: [{string.Join(" | ", errors)}]", "text/plain");
                        }
                    }

                    var (tenantId, clientId, resolveError, resolvedClientInfo) = ResolveGatewayClientWithInfo(cliente, db);
                    if (!string.IsNullOrEmpty(resolveError))
                    {
                        // Si no se puede resolver el ID GUID por la tabla local, mapear a la app local de producción por host
                        var prodUrlResolved = FindLocalTenantBaseUrl(cliente, apps);
                        if (!string.IsNullOrEmpty(prodUrlResolved))
                        {
                            string reqPath = (context.Request.Path.Value ?? "/");
                            // For example, client shop with path /shop/API gives /API, and the
                            // path /shop alone becomes empty and then /.
                            if (reqPath.StartsWith("/" + cliente, StringComparison.OrdinalIgnoreCase))
                            {
                                reqPath = reqPath.Substring((cliente.Length + 1));
                                if (string.IsNullOrEmpty(reqPath))
                                {
                                    reqPath = "/";
                                }
                            }
                            return await ProxyToLocalAppAsync(prodUrlResolved, reqPath + context.Request.QueryString.Value, cliente, context);
                        }
                        return Results.Content(resolveError, "text/plain");
                    }

                    bool isConnected = clusterService?.Server != null && clusterService.Server.IsClientConnected(tenantId, clientId);
                    if (!isConnected)
                    {
                        var prodUrl = FindLocalTenantBaseUrl(cliente, apps);
                        if (!string.IsNullOrEmpty(prodUrl))
                        {
                            string reqPath = (context.Request.Path.Value ?? "/");
                            if (reqPath.StartsWith("/" + cliente, StringComparison.OrdinalIgnoreCase))
                            {
                                reqPath = reqPath.Substring((cliente.Length + 1));
                                if (string.IsNullOrEmpty(reqPath))
                                {
                                    reqPath = "/";
                                }
                            }
                            return await ProxyToLocalAppAsync(prodUrl, reqPath + context.Request.QueryString.Value, cliente, context);
                        }
                        return Results.Content(
                            $"Error: El cliente remoto '{cliente}' no tiene una sesión de conexión activa en este momento vía AngelRemote.\n\n" +
                            $"Razón: El nodo cliente no está conectado por túnel TCP TLS al Master.\n" +
                            $"Acción: Inicia la aplicación o servicio cliente con el archivo cluster_{cliente}.json apuntando a este servidor.",
                            "text/plain");
                    }

                    if (clusterService?.Server == null)
                    {
                        return Results.Content("Error: El servidor Master de clúster no está activo.", "text/plain");
                    }

                    string queryStr = context.Request.QueryString.Value ?? "";
                    try
                    {
                        var resPayload = await clusterService.Server.SendCommandAsync(
                            tenantId,
                            clientId,
                            AngelRemote.Protocol.RemoteAction.ClientDefaultApiPost,
                            AngelRemote.Protocol.PayloadCodec.Utf8(queryStr),
                            context.RequestAborted);

                        string responseStr = AngelRemote.Protocol.PayloadCodec.Utf8(resPayload.Payload);
                        // A reply starting with <html> has those six characters removed and is
                        // served as HTML; anything else is served as plain text.
                        if (responseStr.StartsWith("<html>", StringComparison.OrdinalIgnoreCase))
                        {
                            return Results.Content(responseStr.Substring(6), "text/html");
                        }
                        else
                        {
                            return Results.Content(responseStr, "text/plain");
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        return Results.Content($"Error: El cliente '{cliente}' no tiene una sesión de conexión activa en este momento.", "text/plain");
                    }
                    catch (Exception ex)
                    {
                        return Results.Content($"Error: Fallo al comunicarse con el cliente '{cliente}': {ex.Message}", "text/plain");
                    }
                }


            // Blocks until the host shuts down, so the return 0 that follows marks a normal stop.
            app.Run();

        return 0;
    }

                /// <summary>
                /// Relays a request to a local app over HTTP and returns the reply as bytes. The
                /// request body is buffered in memory, and headers other than Host, Content-Type
                /// and Content-Length are copied across. The response body, status and Location
                /// header are passed back, but no other response headers are.
                /// </summary>
                static async Task<IResult> ProxyToLocalAppAsync(
                    string targetBaseUrl,
                    string pathAndQuery,
                    string cliente,
                    HttpContext context)
                {
                    string fullPathAndQuery = pathAndQuery.StartsWith("/") ? pathAndQuery : "/" + pathAndQuery;

                    fullPathAndQuery = RewriteInjectedAssetRequestPath(fullPathAndQuery, cliente, apps);
                    string targetUrl = targetBaseUrl.TrimEnd('/') + fullPathAndQuery;

                    try
                    {
                        var httpReq = new HttpRequestMessage(
                            new System.Net.Http.HttpMethod(context.Request.Method ?? "GET"),
                            targetUrl
                        );

                        // 1. Copiar el cuerpo en memoria de forma segura (evita el error DuplicateRequestBodyRead)
                        if ((context.Request.ContentLength.HasValue && context.Request.ContentLength.Value > 0) ||
                            (context.Request.Body != null && context.Request.Body.CanRead))
                        {
                            // The test passes whenever the body stream is readable, so even a GET
                            // is copied. Content is attached only when at least one byte was read,
                            // and an unparsable Content-Type is dropped instead of failing the
                            // request.
                            using var ms = new System.IO.MemoryStream();
                            await context.Request.Body.CopyToAsync(ms, context.RequestAborted);
                            if (ms.Length > 0)
                            {
                                httpReq.Content = new ByteArrayContent(ms.ToArray());
                                if (context.Request.Headers.TryGetValue("Content-Type", out var requestContentType))
                                {
                                    try
                                    {
                                        httpReq.Content.Headers.ContentType =
                                            System.Net.Http.Headers.MediaTypeHeaderValue.Parse(requestContentType!);
                                    }
                                    catch { }
                                }
                            }
                        }

                        // 2. Reenviar cabeceras del cliente de forma segura
                        foreach (var header in context.Request.Headers)
                        {
                            // Host is skipped so HttpClient sets it from the target URL; the two
                            // content headers are skipped because they belong on the Content
                            // object set above.
                            if (string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            httpReq.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                        }

                        // 3. Enviar la solicitud usando ResponseContentRead (evita el error ObjectDisposedException: httpResponse)
                        using var client = new HttpClient();
                        // ResponseContentRead buffers the full reply before SendAsync returns, so
                        // the body below is read from memory. A new HttpClient is created and
                        // disposed for each call.
                        var res = await client.SendAsync(httpReq, HttpCompletionOption.ResponseContentRead, context.RequestAborted);

                        byte[] resBytes = await res.Content.ReadAsByteArrayAsync(context.RequestAborted);
                        // When the upstream reply has no Content-Type, it is labelled as UTF-8
                        // HTML.
                        string contentType = res.Content.Headers.ContentType?.ToString() ?? "text/html; charset=utf-8";
                        resBytes = RewriteProxyResponseForTenant(resBytes, contentType, cliente, context, apps);

                        // 4. Enviar la respuesta al navegador y copiar cabeceras seguras
                        context.Response.StatusCode = (int)res.StatusCode;

                        // Root-relative redirects are moved under the tenant prefix, so with
                        // client shop, /login becomes /--shop/login. Locations already under
                        // /--shop are left alone, and so are absolute URLs.
                        if (res.Headers.Location != null)
                        {
                            string locHeader = res.Headers.Location.ToString();
                            if (!string.IsNullOrEmpty(cliente) && locHeader.StartsWith("/") && !locHeader.StartsWith("/--" + cliente, StringComparison.OrdinalIgnoreCase))
                            {
                                locHeader = "/--" + cliente + locHeader;
                            }
                            context.Response.Headers.Location = locHeader;
                        }

                        return Results.Bytes(resBytes, contentType);

                    }
                    catch (Exception ex)
                    {
                        // Connection and timeout failures become an Error: text that names the
                        // target URL, which lets the failover loops put this node in cooldown.
                        return Results.Content($"Error: Fallo al conectar con la aplicación local '{cliente}' ({targetUrl}): {ex.Message}", "text/plain");
                    }
                }

    /// <summary>
    /// Collapses text to one line. With multiline ^, \s+ removes the leading whitespace of every
    /// line, and because \s also matches line breaks it swallows blank lines too. The remaining
    /// CRLF pairs become spaces, while a lone LF stays. For example, "  SELECT *\r\n   FROM t"
    /// becomes "SELECT * FROM t".
    /// </summary>
    public static string Fix(string rows)
    {
        string patron = @"(?m)^\s+";
        Regex regex = new Regex(patron);
        //reemplazar los espacios por vacío al inicio de cada línea cfrlf   
        string newRows = regex.Replace(rows, "");
        return newRows.Replace("\r\n", " ");
    }
}
