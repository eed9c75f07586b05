/*
 * Runs cluster networking as a background service. On a node whose configured role is Master, it
 * serves a TLS RemoteServer whose client authentication is checked against the database. On every
 * node, it runs a loop that keeps RemoteAgent connections to a master in line with the active rows
 * of cluster_app_clients, or else with one static fallback agent. The loop reconciles at start,
 * then again on each TriggerReconcile signal or after five seconds. Each pass compares a settings
 * fingerprint per agent and starts, restarts or cancels agents under one lock. Agent handlers turn
 * master requests into HTTP calls on the local app, retrying prefixed or unprefixed paths while
 * the local server answers 404.
 */
using AngelSQLServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using AngelDB;
using AngelRemote.Client;
using AngelRemote.Protocol;
using AngelRemote.Server;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace AngelSQLServer.Cluster;

/// <summary>
/// As a BackgroundService, the host calls ExecuteAsync once and cancels its stoppingToken on
/// shutdown, which ends both the master listener and the client loop.
/// </summary>
public sealed class ClusterHostedService : BackgroundService
{
    /// <summary>
    /// Supplies the Role, the Master listener settings and the Client settings. The Client settings
    /// give defaults for database rows that lack a host, port or certificate pin, and they also
    /// define the whole fallback agent.
    /// </summary>
    private readonly ClusterOptions _options;
    /// <summary>
    /// Live app table read at request time by the local URL resolvers and the path prefix builder.
    /// When it is null, those lookups use their fixed fallbacks.
    /// </summary>
    private readonly ConcurrentDictionary<string, AngelApp> _apps;
    /// <summary>
    /// When null, the role comes only from _options and each reconcile pass goes straight to the
    /// static fallback agent.
    /// </summary>
    private readonly AngelDB.DB _db;
    /// <summary>
    /// Assigned only inside RunMasterAsync, so it stays null on nodes that are not masters or when
    /// startup fails before the server is built.
    /// </summary>
    private RemoteServer? _server;
    /// <summary>
    /// Holds the first agent created for a database row, or the latest fallback agent. Entries
    /// removed from _activeAgents do not clear it, so the Agent property falls back to it when no
    /// agents are active.
    /// </summary>
    private RemoteAgent? _agent;

    /// <summary>
    /// One static client is shared by every agent and handler for local calls, so the local
    /// connections are pooled rather than opened per request.
    /// </summary>
    private static readonly HttpClient _localHttpClient = new HttpClient();
    /// <summary>
    /// Starts at zero with a maximum of one, so any number of TriggerReconcile calls made before
    /// the loop wakes collapse into a single extra pass. Being static, it is shared by all
    /// instances.
    /// </summary>
    private static readonly SemaphoreSlim _reconcileSignal = new SemaphoreSlim(0, 1);

    /// <summary>
    /// Set by the constructor to the most recently constructed instance, which gives static callers
    /// a way to reach the running service.
    /// </summary>
    public static ClusterHostedService? Instance { get; private set; }
    public RemoteServer? Server => _server;
    /// <summary>
    /// Returns the first active agent in the dictionary's enumeration order, which is not defined
    /// when several agents run. With none active, it returns _agent.
    /// </summary>
    public RemoteAgent? Agent => _activeAgents.Values.FirstOrDefault()?.Agent ?? _agent;
    /// <summary>
    /// Builds a new list on each read, so callers get a snapshot that later reconcile passes do not
    /// change.
    /// </summary>
    public IReadOnlyList<RemoteAgent> Agents => _activeAgents.Values.Select(v => v.Agent).ToList();
    /// <summary>
    /// Keyed by app name, ignoring case, or by "__global__" for the fallback agent. Every mutation
    /// happens inside _reconcileLock. The concurrent type lets Agent, Agents and nodes enumerate it
    /// without taking the lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunningAgentContext> _activeAgents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes reconcile passes and the final cleanup, so an external call to
    /// ReconcileClientAgents and the loop never start or cancel agents at the same time.
    /// </summary>
    private readonly object _reconcileLock = new object();

    /// <summary>
    /// Tracks one running connection. Fingerprint stores the settings it was started with, Cts
    /// stops it, and Task is the wrapper around RunForeverAsync whose completion marks the agent as
    /// finished.
    /// </summary>
    internal sealed class RunningAgentContext
    {
        public string AppName { get; init; } = "";
        public ClientOptions Options { get; init; } = new ClientOptions();
        public RemoteAgent Agent { get; init; } = null!;
        public CancellationTokenSource Cts { get; init; } = null!;
        public Task? Task { get; set; }
        /// <summary>
        /// Pipe-joined text of host:port, tenant, client, secret, certificate pin and local URL.
        /// Reconcile compares it by exact ordinal equality.
        /// </summary>
        public string Fingerprint { get; init; } = "";
        /// <summary>
        /// True once the wrapper task has finished for any reason, including cancellation or an
        /// error. False while it runs or before a task is assigned.
        /// </summary>
        public bool LastDead => Task?.IsCompleted ?? false;
    }

    /// <summary>
    /// Snapshot copy of the running contexts, so callers can enumerate them while passes add or
    /// remove entries.
    /// </summary>
    internal List<RunningAgentContext> nodes => _activeAgents.Values.ToList();

    /// <summary>
    /// A null options argument is replaced by defaults. The app table and the database are
    /// optional, and each fallback path above covers their absence.
    /// </summary>
    public ClusterHostedService(ClusterOptions options, ConcurrentDictionary<string, AngelApp>? apps = null, AngelDB.DB? db = null)
    {
        _options = options ?? new ClusterOptions();
        _apps = apps;
        _db = db;
        // Each construction overwrites the static Instance.
        Instance = this;
    }

    /// <summary>
    /// Wakes the reconcile loop early. The count check avoids releasing past the maximum of one. If
    /// two callers pass the check together, the second Release throws SemaphoreFullException, and
    /// the empty catch absorbs it.
    /// </summary>
    public static void TriggerReconcile()
    {
        try
        {
            if (_reconcileSignal.CurrentCount == 0)
            {
                _reconcileSignal.Release();
            }
        }
        catch { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The listener decision uses only the configured role. A role stored in cluster_settings
        // affects only the client reconcile, not whether the master starts.
        var role = _options.GetParsedRole();

        var tasks = new List<Task>();

        if (role == ClusterRole.Master)
        {
            // The master listener starts only here, so a later change of role needs a restart of
            // the service to take effect.
            tasks.Add(RunMasterAsync(stoppingToken));
        }

        // Always run the client reconcile loop to auto-connect if there are saved entities in the DB
        tasks.Add(RunClientReconcileLoopAsync(stoppingToken));

        try
        {
            // Completes when both loops return. Cancellation caused by host shutdown is treated as
            // a normal stop, and any other escaping error is logged.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex) { Console.WriteLine($"[ClusterHostedService Error] {ex}"); }
    }

    private async Task RunMasterAsync(CancellationToken stoppingToken)
    {
        try
        {
            // When Master is configured, the authenticator below is set on that same object inside
            // _options. Otherwise a default ServerOptions is used.
            var serverOptions = _options.Master ?? new ServerOptions();
            // Invoked by the server for each connecting client. It returns whether the client is
            // accepted, plus the role and app name found in the database, or empty strings when
            // the lookup fails.
            serverOptions.ClientAuthenticator = (tenantId, clientId) =>
            {
                // Intentamos autenticar validando las credenciales reales del cliente en la base de datos
                if (ClusterClientCache.TryAuthenticateClient(tenantId, clientId, _db, out var roleOut, out var appNameOut))
                {
                    return (true, roleOut, appNameOut);
                }
                
                return (false, "", "");
            };

            // The same certificate is used for the printed SHA-256 fingerprint and for the
            // RemoteServer, so the logged value matches what clients see.
            var cert = CertificateFactory.LoadOrCreate(serverOptions.CertificatePath, serverOptions.CertificatePassword);
            string fingerprint = CertificateFactory.Sha256Fingerprint(cert);

            Console.WriteLine("=================================================");
            Console.WriteLine($"[Cluster Master] Starting Master Listener on port {serverOptions.Port}...");
            Console.WriteLine($"[Cluster Master] TLS SHA-256 Fingerprint: {fingerprint}");
            Console.WriteLine("=================================================");

            _server = new RemoteServer(serverOptions, cert);
            // Runs until the token is cancelled. The filter below counts cancellation as a
            // graceful stop only when the host asked for it; other errors are logged and end the
            // master task.
            await _server.RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            Console.WriteLine("[Cluster Master] Master server stopped gracefully.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Cluster Master Error] Master server encountered an error: {ex}");
        }
    }

    private async Task RunClientReconcileLoopAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first pass runs before any waiting, so agents start at startup instead of after
            // the first five-second timeout.
            ReconcileClientAgents(stoppingToken);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Cluster Client Hot-Reconcile Error] {ex.Message}");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Espera hasta 5 segundos por una señal inmediata de cambios en la BD.
            // Si no llega señal tras 5 segundos, sale por TimeSpan y realiza la reconciliación de todos modos (garantía).
            try
            {
                // WaitAsync returns true on a signal and false on timeout. Both outcomes fall
                // through to a reconcile pass, so changes in the database are picked up within
                // about five seconds even without a signal.
                await _reconcileSignal.WaitAsync(TimeSpan.FromSeconds(5), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Only a host stop ends the loop. Any other cancellation or error still leads to
                // the reconcile below.
                if (stoppingToken.IsCancellationRequested) break;
            }
            catch { }

            try
            {
                // An exception in a pass is logged and the loop keeps running, so the next signal
                // or timeout retries the whole pass.
                ReconcileClientAgents(stoppingToken);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Cluster Client Hot-Reconcile Error] {ex.Message}");
            }
        }

        // Cleanup cancellation tokens on stop
        lock (_reconcileLock)
        {
            // Cancels and disposes every token source over a snapshot. Each source is linked to
            // stoppingToken, so it is already cancelled by the time the loop exits; disposing
            // releases the link.
            foreach (var kv in _activeAgents.ToList())
            {
                try
                {
                    kv.Value.Cts.Cancel();
                    kv.Value.Cts.Dispose();
                }
                catch { }
            }
            _activeAgents.Clear();
        }
    }

    /// <summary>
    /// Brings the running agents in line with the current role and client rows. If the role is not
    /// Client, it stops everything. With active rows, it keeps, restarts, starts or stops one agent
    /// per app. With no rows, it runs a single fallback agent built from static options, or none.
    /// Only the per-app path compares fingerprints, and only the fallback path may return early
    /// without changes.
    /// </summary>
    public void ReconcileClientAgents(CancellationToken stoppingToken)
    {
        lock (_reconcileLock)
        {
            // Checked inside the lock, so a pass that waited behind another one does not start
            // agents after shutdown has begun.
            if (stoppingToken.IsCancellationRequested) return;

            // Leemos el rol y configuración desde la base de datos
            string currentRoleRaw = _options.Role;
            if (_db != null)
            {
                // Results that are blank, start with "Error:" or equal "[]" count as no settings
                // row, and the configured role is kept.
                string dbSettings = _db.Prompt("SELECT * FROM cluster_settings WHERE id = 'main'");
                if (!string.IsNullOrWhiteSpace(dbSettings) && !dbSettings.StartsWith("Error:") && dbSettings != "[]")
                {
                    try
                    {
                        var settingsList = JsonConvert.DeserializeObject<List<Dictionary<string, object?>>>(dbSettings);
                        if (settingsList != null && settingsList.Count > 0)
                        {
                            var s = settingsList[0];
                            // Both spellings of the column are tried, and the first non-blank
                            // value wins. For example, a row whose role column holds "client"
                            // overrides a configured "Master" for this pass.
                            foreach (var key in new[] { "role", "Role" })
                            {
                                // The row value is converted with ToString, so any stored type
                                // gives its text form to the enum parse below, which ignores case.
                                if (s.TryGetValue(key, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                                {
                                    currentRoleRaw = val.ToString()!;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // No actuar si no es rol cliente o es none
            if (!Enum.TryParse<ClusterRole>(currentRoleRaw, true, out var role) || role != ClusterRole.Client)
            {
                // An unparsable or blank role, or any role other than Client, stops every agent,
                // the fallback included. This makes a node switched to Master in the database drop
                // its outgoing connections on the next pass.
                if (_activeAgents.Count > 0)
                {
                    Console.WriteLine($"[Cluster Client Hot-Reconcile] Rol de clúster no es Cliente; deteniendo agentes conectados...");
                    foreach (var kv in _activeAgents.ToList())
                    {
                        try
                        {
                            kv.Value.Cts.Cancel();
                            kv.Value.Cts.Dispose();
                        }
                        catch { }
                    }
                    _activeAgents.Clear();
                }
                return;
            }

            // Intentar leer los clientes desde la base de datos
            List<ClusterAppClientEntity>? dbClients = null;
            if (_db != null)
            {
                // A failed query or unreadable rows leave the running agents as they are.
                string json = _db.Prompt("SELECT * FROM cluster_app_clients WHERE active = 1");
                // A blank or "[]" result leaves dbClients null. That routes to the static fallback
                // below, so deactivating every row swaps the per-app agents for the fallback agent
                // or for none.
                if (!string.IsNullOrWhiteSpace(json) && json != "[]")
                {
                    if (json.StartsWith("Error:")) return;
                    try { dbClients = JsonConvert.DeserializeObject<List<ClusterAppClientEntity>>(json); }
                    catch { return; }
                }
            }

            // A JSON array that parses to an empty list is handled the same way as no rows.
            if (dbClients != null && dbClients.Count > 0)
            {
                // Collects the names handled in this pass. The sweep after the loop stops every
                // running agent whose name is missing from it.
                var activeAppNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var client in dbClients)
                {
                    // The app name falls back to the row Id when App_name is blank. Both values
                    // are trimmed, and the result is also the dictionary key, compared ignoring
                    // case.
                    string appName = !string.IsNullOrWhiteSpace(client.App_name) ? client.App_name.Trim() : client.Id.Trim();
                    string tenantIdStr = client.Tenant_id?.Trim() ?? "";
                    string clientIdStr = client.Client_id?.Trim() ?? "";
                    string secret = client.Client_secret?.Trim() ?? "";
                    string host = string.IsNullOrWhiteSpace(client.Master_host) ? (_options.Client?.Host ?? "127.0.0.1") : client.Master_host.Trim();
                    string sha256 = string.IsNullOrWhiteSpace(client.Master_sha256) ? (_options.Client?.ServerCertificateSha256 ?? "") : client.Master_sha256.Trim();
                    // Per-row value first, then the configured client port, then 7443. For
                    // example, a row port of 0 with a configured port of 9000 gives 9000; with no
                    // Client settings the comparison yields false and 7443 is used.
                    int port = client.Master_port > 0 ? client.Master_port : (_options.Client?.Port > 0 ? _options.Client.Port : 7443);

                    // A row with a malformed tenant or client GUID is skipped and its name is not
                    // recorded. An agent already running under that name is therefore stopped by
                    // the sweep below, unless another row supplies the same name.
                    if (!Guid.TryParse(tenantIdStr, out var parsedTenantId) || !Guid.TryParse(clientIdStr, out var parsedClientId))
                    {
                        continue; // Ignorar IDs inválidos
                    }

                    activeAppNames.Add(appName);

                    // Resolver la URL local en caliente respecto al estado ACTUAL del motor (_apps)
                    Func<string> localUrlResolver = () => {
                        if (_apps != null)
                        {
                            var a = _apps.Values.FirstOrDefault(app => string.Equals(app.App_name, appName, StringComparison.OrdinalIgnoreCase));
                            if (a?.local_urls != null && a.local_urls.Count > 0)
                            {
                                string url = a.local_urls[0];
                                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port > 0)
                                {
                                    return $"http://127.0.0.1:{uri.Port}";
                                }
                                return url;
                            }
                        }
                        return "http://127.0.0.1:49403"; // Fallback
                    };

                    string currentFingerprint = $"{host}:{port}|{tenantIdStr}|{clientIdStr}|{secret}|{sha256}|{localUrlResolver()}";

                    // A matching fingerprint with a running task is left alone. A changed
                    // fingerprint, or a task that has finished, is cancelled and replaced. When
                    // two rows resolve to the same name, the later row replaces the earlier one's
                    // agent unless their settings match.
                    if (_activeAgents.TryGetValue(appName, out var existing))
                    {
                        if (string.Equals(existing.Fingerprint, currentFingerprint, StringComparison.Ordinal)
                            && existing.Task != null && !existing.Task.IsCompleted)
                        {
                            continue; // Ya conectado en caliente con la misma configuración
                        }

                        // Configuración cambió o el agente terminó: Reiniciar conexión
                        Console.WriteLine($"[Cluster Client Hot-Reload] Configuración modificada para '{appName}'. Reiniciando conexión...");
                        // Cancelling ends the old agent's RunForeverAsync through its cancellation
                        // path, and the entry is then removed so that the new context takes the
                        // key.
                        try { existing.Cts.Cancel(); existing.Cts.Dispose(); } catch { }
                        _activeAgents.TryRemove(appName, out _);
                    }

                    var options = new ClientOptions
                    {
                        Host = host,
                        Port = port,
                        TenantId = parsedTenantId,
                        ClientId = parsedClientId,
                        ClientSecret = secret,
                        ServerCertificateSha256 = sha256
                    };

                    var agent = new RemoteAgent(options);
                    // Handlers are registered before the agent's run loop is started. Their base
                    // URL comes from the resolver at each call.
                    SetupAgentHandlers(agent, appName, localUrlResolver);

                    // Linked to the host token, so either host shutdown or a later Cancel on this
                    // context's source stops the agent.
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    var context = new RunningAgentContext
                    {
                        AppName = appName,
                        Options = options,
                        Agent = agent,
                        Cts = cts,
                        Fingerprint = currentFingerprint
                    };
                    // Task.Run returns at once, so the pass never blocks on the connection. The
                    // wrapper swallows its own cancellation and logs other errors. Either way the
                    // task ends up completed, and the next pass sees IsCompleted and restarts the
                    // agent.
                    context.Task = Task.Run(async () => {
                        try
                        {
                            await agent.RunForeverAsync(cts.Token);
                        }
                        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[Cluster Client Error: {appName}] {ex.Message}");
                        }
                    }, cts.Token);

                    // _agent is set only if nothing set it before, so it keeps the first agent
                    // created on this path.
                    _activeAgents[appName] = context;
                    if (_agent == null) _agent = agent;

                    Console.WriteLine($"[Cluster Client Hot-Connect] Conexión en caliente iniciada para App '{appName}' -> Master en {host}:{port} (ClientId: {clientIdStr})");
                }

                // Desconectar agentes antiguos no presentes en la BD activa
                foreach (var kv in _activeAgents.ToList())
                {
                    // This also stops a running "__global__" fallback agent, because that key is
                    // never among the names collected from rows.
                    if (!activeAppNames.Contains(kv.Key))
                    {
                        Console.WriteLine($"[Cluster Client Hot-Disconnect] Desconectando cliente '{kv.Key}' (desvinculado o desactivado)...");
                        try { kv.Value.Cts.Cancel(); kv.Value.Cts.Dispose(); } catch { }
                        _activeAgents.TryRemove(kv.Key, out _);
                    }
                }
            }
            else
            {
                // Fallback a ClusterOptions local estático si hay configuración de cliente
                var fallbackClient = _options.Client ?? new ClientOptions();
                // The fallback needs both a tenant and a client GUID; with either one empty, every
                // agent is stopped instead.
                if (fallbackClient.TenantId != Guid.Empty && fallbackClient.ClientId != Guid.Empty)
                {
                    // Dictionary key for the fallback; the handlers and logs use the name "Global"
                    // instead.
                    string groupKey = "__global__";
                    // Same fingerprint layout as the per-app agents, with the local URL taken from
                    // GetLocalBaseUrl at this moment.
                    string fingerprint = $"{fallbackClient.Host}:{fallbackClient.Port}|{fallbackClient.TenantId}|{fallbackClient.ClientId}|{fallbackClient.ClientSecret}|{fallbackClient.ServerCertificateSha256}|{GetLocalBaseUrl()}";

                    if (_activeAgents.TryGetValue(groupKey, out var existing))
                    {
                        if (string.Equals(existing.Fingerprint, fingerprint, StringComparison.Ordinal)
                            && existing.Task != null && !existing.Task.IsCompleted)
                        {
                            // A running fallback with unchanged settings ends the pass without
                            // touching anything.
                            return;
                        }

                        try { existing.Cts.Cancel(); existing.Cts.Dispose(); } catch { }
                        _activeAgents.TryRemove(groupKey, out _);
                    }

                    // Stops every remaining per-app agent, so the fallback agent always runs
                    // alone.
                    foreach (var kv in _activeAgents.ToList())
                    {
                        try { kv.Value.Cts.Cancel(); kv.Value.Cts.Dispose(); } catch { }
                        _activeAgents.TryRemove(kv.Key, out _);
                    }

                    var agent = new RemoteAgent(fallbackClient);
                    // The name "Global" is skipped by the prefix builder, so only app names and
                    // directories give path prefixes. The method group is passed so the base URL
                    // is looked up again on each request.
                    SetupAgentHandlers(agent, "Global", GetLocalBaseUrl);

                    var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    var context = new RunningAgentContext
                    {
                        AppName = "Global",
                        Options = fallbackClient,
                        Agent = agent,
                        Cts = cts,
                        Fingerprint = fingerprint
                    };
                    context.Task = Task.Run(async () => {
                        try
                        {
                            await agent.RunForeverAsync(cts.Token);
                        }
                        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[Cluster Client Global Error] {ex.Message}");
                        }
                    }, cts.Token);

                    _activeAgents[groupKey] = context;
                    // Unlike the per-app path, each fallback start overwrites _agent.
                    _agent = agent;

                    Console.WriteLine($"[Cluster Client Hot-Connect] Conexión en caliente iniciada para Fallback Global -> Master en {fallbackClient.Host}:{fallbackClient.Port}");
                }
                else
                {
                    // With neither active rows nor static GUIDs, no agent is left running.
                    foreach (var kv in _activeAgents.ToList())
                    {
                        try { kv.Value.Cts.Cancel(); kv.Value.Cts.Dispose(); } catch { }
                        _activeAgents.TryRemove(kv.Key, out _);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps each RemoteAction to a handler that receives the payload bytes and a cancellation token
    /// and returns reply bytes. Every payload is decoded as UTF-8. The forwarding handlers call
    /// getBaseUrl at request time and turn local failures into error replies instead of throwing.
    /// </summary>
    private void SetupAgentHandlers(RemoteAgent agent, string agentName, Func<string> getBaseUrl)
    {
        // Answers with the fixed text PONG without touching the local app.
        agent.Register(RemoteAction.Ping, (_, _) => Task.FromResult<ReadOnlyMemory<byte>>(PayloadCodec.Utf8("PONG")));

        agent.Register(RemoteAction.EchoMessage, (payload, _) =>
        {
            var text = PayloadCodec.Utf8(payload);
            Console.WriteLine($"[Cluster Message for {agentName}]: {text}");
            return Task.FromResult<ReadOnlyMemory<byte>>(PayloadCodec.Utf8("Message received"));
        });

        agent.Register(RemoteAction.Synchronize, async (payload, ct) =>
        {
            var text = PayloadCodec.Utf8(payload);
            Console.WriteLine($"[Cluster Synchronize for {agentName}]: {text}");
            // Only logs and waits 100 ms. If the token is cancelled during the wait, Task.Delay
            // throws out of this handler.
            await Task.Delay(100, ct);
            return PayloadCodec.Utf8("Synchronized");
        });

        // Sincronizar en base de datos remota (POST /AngelPOST)
        agent.Register(RemoteAction.SyncRemoteDb, async (payload, ct) =>
        {
            string json = PayloadCodec.Utf8(payload);
            // The payload JSON is posted unchanged, trying the agent's candidate paths in order.
            return await ForwardPostToUrlAsync(agentName, getBaseUrl(), "/AngelPOST", json, ct);
        });

        // Consultar base de datos remota (POST /AsyncPOST)
        agent.Register(RemoteAction.QueryRemoteDb, async (payload, ct) =>
        {
            string json = PayloadCodec.Utf8(payload);
            return await ForwardPostToUrlAsync(agentName, getBaseUrl(), "/AsyncPOST", json, ct);
        });

        // Consultar API remota (GET /AngelAPI)
        agent.Register(RemoteAction.QueryRemoteApi, async (payload, ct) =>
        {
            string queryStr = PayloadCodec.Utf8(payload);
            // The GET path does no prefix fallback; the payload is used as a path or as a query
            // string, as described in ForwardGetToUrlAsync.
            return await ForwardGetToUrlAsync(getBaseUrl(), queryStr, ct);
        });

        // Legacy /AngelSQL
        agent.Register(RemoteAction.LegacyQueryRemoteApi, async (payload, ct) =>
        {
            string json = PayloadCodec.Utf8(payload);
            return await ForwardPostToUrlAsync(agentName, getBaseUrl(), "/AngelSQL", json, ct);
        });

        // Subir archivos remotos (POST /AngelUpload)
        agent.Register(RemoteAction.AngelUpload, async (payload, ct) =>
        {
            string json = PayloadCodec.Utf8(payload);
            // The payload is an upload envelope that is rebuilt as a multipart form before
            // posting.
            return await ForwardUploadToUrlAsync(agentName, getBaseUrl(), json, ct);
        });

        // Túnel proxy HTTP universal
        agent.Register(RemoteAction.HttpProxyRequest, async (payload, ct) =>
        {
            string json = PayloadCodec.Utf8(payload);
            // The payload is a JSON-encoded HTTP request, and the reply is a JSON-encoded response
            // with a status code, never a plain string.
            return await ForwardHttpProxyToUrlAsync(agentName, getBaseUrl(), json, ct);
        });
    }

    private string GetLocalBaseUrl()
    {
        if (!string.IsNullOrWhiteSpace(_options.Client?.LocalTargetUrl))
        {
            string val = _options.Client.LocalTargetUrl.Trim();
            if (int.TryParse(val, out int port) && port > 0)
            {
                return $"http://127.0.0.1:{port}";
            }
            if (!val.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !val.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return "http://" + val;
            }
            return val;
        }

        if (_apps != null && _apps.Count > 0)
        {
            // Which app comes first in the concurrent dictionary is not defined. Its URL is used
            // unchanged, unlike the per-app resolver, which rewrites URLs to loopback.
            var app = _apps.Values.FirstOrDefault();
            if (app != null && app.local_urls != null && app.local_urls.Count > 0)
            {
                return app.local_urls[0];
            }
        }

        return "http://127.0.0.1:56981";
    }

    /// <summary>
    /// Posts to each candidate path in turn and returns the body of the first response that is not
    /// 404, or of the last one. Only the body goes back; the status code is lost. For example, a
    /// 404 on "/AngelPOST" followed by a 200 on "/shop/AngelPOST" returns the second body.
    /// </summary>
    private async Task<ReadOnlyMemory<byte>> ForwardPostToUrlAsync(string agentName, string baseUrl, string path, string json, CancellationToken ct)
    {
        try
        {
            var candidatePaths = BuildHttpProxyCandidatePaths(agentName, path);
            string responseBody = "";

            for (int i = 0; i < candidatePaths.Count; i++)
            {
                string url = baseUrl.TrimEnd('/') + candidatePaths[i];
                // A new StringContent is built for each attempt, and each one is disposed when its
                // iteration ends.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var res = await _localHttpClient.PostAsync(url, content, ct);
                responseBody = await res.Content.ReadAsStringAsync(ct);

                if (res.StatusCode != HttpStatusCode.NotFound || i == candidatePaths.Count - 1)
                {
                    return PayloadCodec.Utf8(responseBody);
                }
            }

            // Reached only if the candidate list were empty, but the list always holds at least
            // the original path.
            return PayloadCodec.Utf8(responseBody);
        }
        catch (Exception ex)
        {
            // Connection failures, timeouts and cancellation all become an "Error:" text reply, so
            // the master still receives a payload.
            return PayloadCodec.Utf8($"Error: Fallo al ejecutar llamada local en cliente ({baseUrl}): {ex.Message}");
        }
    }

    private async Task<ReadOnlyMemory<byte>> ForwardGetToUrlAsync(string baseUrl, string queryString, CancellationToken ct)
    {
        try
        {
            // "/x?y=1" is used as given, "?a=1" and "a=1" both become "/AngelAPI?a=1", and an
            // empty string gives "/AngelAPI".
            string path = queryString.StartsWith("/") ? queryString : "/AngelAPI" + (queryString.StartsWith("?") ? queryString : string.IsNullOrEmpty(queryString) ? "" : "?" + queryString);
            string url = baseUrl.TrimEnd('/') + path;

            using var res = await _localHttpClient.GetAsync(url, ct);
            string responseBody = await res.Content.ReadAsStringAsync(ct);

            return PayloadCodec.Utf8(responseBody);
        }
        catch (Exception ex)
        {
            return PayloadCodec.Utf8($"Error: Fallo al ejecutar GET local en cliente ({baseUrl}): {ex.Message}");
        }
    }

    private async Task<ReadOnlyMemory<byte>> ForwardUploadToUrlAsync(string agentName, string baseUrl, string json, CancellationToken ct)
    {
        try
        {
            // A JSON literal null yields a null envelope and the error reply below. Malformed JSON
            // throws and ends in the catch.
            var uploadPayload = System.Text.Json.JsonSerializer.Deserialize<ClusterUploadEnvelope>(json);
            if (uploadPayload == null)
            {
                return PayloadCodec.Utf8("Error: Payload de subida inválido.");
            }

            var candidatePaths = BuildHttpProxyCandidatePaths(agentName, "/AngelUpload");
            string responseBody = "";

            for (int i = 0; i < candidatePaths.Count; i++)
            {
                string url = baseUrl.TrimEnd('/') + candidatePaths[i];
                // The form, including the decoded file bytes, is rebuilt for every attempt, and
                // each form is disposed after its own request. Invalid base64 throws and ends in
                // the catch.
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(uploadPayload.JsonString ?? "", Encoding.UTF8), "jSonString");

                if (!string.IsNullOrEmpty(uploadPayload.FileBase64))
                {
                    var fileBytes = Convert.FromBase64String(uploadPayload.FileBase64);
                    var fileContent = new ByteArrayContent(fileBytes);
                    if (!string.IsNullOrEmpty(uploadPayload.ContentType))
                    {
                        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(uploadPayload.ContentType);
                    }
                    // The file goes in the "file" field, named "file.bin" when no name is given,
                    // next to the text field "jSonString".
                    form.Add(fileContent, "file", uploadPayload.FileName ?? "file.bin");
                }

                using var res = await _localHttpClient.PostAsync(url, form, ct);
                responseBody = await res.Content.ReadAsStringAsync(ct);

                // Same rule as the POST forwarder: the first response that is not 404 wins,
                // otherwise the body of the last attempt is returned.
                if (res.StatusCode != HttpStatusCode.NotFound || i == candidatePaths.Count - 1)
                {
                    return PayloadCodec.Utf8(responseBody);
                }
            }

            return PayloadCodec.Utf8(responseBody);
        }
        catch (Exception ex)
        {
            return PayloadCodec.Utf8($"Error: Fallo al procesar subida en cliente ({baseUrl}): {ex.Message}");
        }
    }

    private async Task<ReadOnlyMemory<byte>> ForwardHttpProxyToUrlAsync(string agentName, string baseUrl, string json, CancellationToken ct)
    {
        try
        {
            // A JSON null gives a 400 reply, while malformed JSON or invalid body base64 leads to
            // the 502 reply in the catch.
            var req = System.Text.Json.JsonSerializer.Deserialize<AngelRemote.Protocol.ClusterHttpProxyRequest>(json);
            if (req == null)
            {
                var bad = new AngelRemote.Protocol.ClusterHttpProxyResponse
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    ContentType = "text/plain; charset=utf-8",
                    BodyBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Error: Solicitud de proxy HTTP inválida."))
                };
                return PayloadCodec.Utf8(System.Text.Json.JsonSerializer.Serialize(bad));
            }

            string rawPath = req.PathAndQuery ?? "/";
            // Forces a leading slash, so "api/x" becomes "/api/x" before the candidate paths are
            // built.
            if (!rawPath.StartsWith("/")) rawPath = "/" + rawPath;

            byte[] bodyBytes = Array.Empty<byte>();
            if (!string.IsNullOrEmpty(req.BodyBase64))
            {
                bodyBytes = Convert.FromBase64String(req.BodyBase64);
            }

            // The returned response is owned and disposed here; earlier 404 responses are disposed
            // inside the helper.
            using var res = await SendHttpProxyWithFallbackAsync(agentName, baseUrl, req, rawPath, bodyBytes, ct);
            byte[] resBytes = await res.Content.ReadAsByteArrayAsync(ct);
            // Uses the full content type of the local response, or HTML when it sets none.
            string contentType = res.Content.Headers.ContentType?.ToString() ?? "text/html; charset=utf-8";

            var response = new AngelRemote.Protocol.ClusterHttpProxyResponse
            {
                StatusCode = (int)res.StatusCode,
                ContentType = contentType,
                BodyBase64 = Convert.ToBase64String(resBytes)
            };

            // Location is the only response header copied, which keeps redirects working through
            // the tunnel; all other response headers are left out.
            if (res.Headers.Location != null)
            {
                response.Headers["Location"] = res.Headers.Location.ToString();
            }

            return PayloadCodec.Utf8(System.Text.Json.JsonSerializer.Serialize(response));
        }
        catch (Exception ex)
        {
            // Any failure while forwarding is reported as 502 with a plain-text body, in the same
            // JSON shape as a success.
            var err = new AngelRemote.Protocol.ClusterHttpProxyResponse
            {
                StatusCode = StatusCodes.Status502BadGateway,
                ContentType = "text/plain; charset=utf-8",
                BodyBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"Error: Fallo al reenviar solicitud web al cliente local ({baseUrl}): {ex.Message}"))
            };
            return PayloadCodec.Utf8(System.Text.Json.JsonSerializer.Serialize(err));
        }
    }

    /// <summary>
    /// Sends the request to each candidate path until one answers something other than 404. With a
    /// single candidate, its response is returned whatever it is. If all answer 404, the last
    /// response is returned and the earlier ones are disposed. The caller must dispose the result.
    /// </summary>
    private async Task<HttpResponseMessage> SendHttpProxyWithFallbackAsync(
        string agentName,
        string baseUrl,
        AngelRemote.Protocol.ClusterHttpProxyRequest req,
        string rawPath,
        byte[] bodyBytes,
        CancellationToken ct)
    {
        var candidatePaths = BuildHttpProxyCandidatePaths(agentName, rawPath);
        HttpResponseMessage? lastResponse = null;

        foreach (var candidatePath in candidatePaths)
        {
            // A new request message is built per attempt, because a sent HttpRequestMessage cannot
            // be sent again. Each one is disposed after its response arrives.
            using var request = BuildHttpProxyRequest(baseUrl, req, candidatePath, bodyBytes);
            // ResponseContentRead buffers the whole body before returning, so the caller can read
            // it after the loop moves on.
            var response = await _localHttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);

            if (response.StatusCode != HttpStatusCode.NotFound || candidatePaths.Count == 1)
            {
                lastResponse?.Dispose();
                return response;
            }

            lastResponse?.Dispose();
            lastResponse = response;
        }

        // Not null, because the candidate list always has at least one entry.
        return lastResponse!;
    }

    private HttpRequestMessage BuildHttpProxyRequest(string baseUrl, AngelRemote.Protocol.ClusterHttpProxyRequest req, string pathAndQuery, byte[] bodyBytes)
    {
        string url = baseUrl.TrimEnd('/') + pathAndQuery;
        // The method text is taken as given and defaults to GET; any custom verb is accepted by
        // HttpMethod.
        var request = new HttpRequestMessage(new HttpMethod(req.Method ?? "GET"), url);

        if (bodyBytes.Length > 0)
        {
            request.Content = new ByteArrayContent(bodyBytes);
            // The body's media type comes from the forwarded Content-Type header. A value that
            // fails to parse leaves the content untyped rather than failing the request.
            if (req.Headers != null && req.Headers.TryGetValue("Content-Type", out var ct))
            {
                try { request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(ct); }
                catch { }
            }
        }

        if (req.Headers != null)
        {
            foreach (var kv in req.Headers)
            {
                // Host is derived from the target URL, and Content-Type and Content-Length belong
                // to the content. When there is no body, a forwarded Content-Type is dropped
                // entirely.
                if (!string.Equals(kv.Key, "Host", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    // Does not throw on unusual values; headers that the request collection
                    // rejects are silently skipped.
                    request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
            }
        }

        return request;
    }

    /// <summary>
    /// Builds alternative local paths by adding or removing app prefixes. With agent "Shop",
    /// "/shop/api?x=1" gives ["/shop/api?x=1", "/api?x=1"] and "/api" gives ["/api", "/Shop/api"].
    /// A path equal to a prefix, such as "/Shop", gets no alternative from that prefix.
    /// </summary>
    private List<string> BuildHttpProxyCandidatePaths(string agentName, string rawPath)
    {
        // The raw value is listed before the blank check, so even a blank path is tried first; the
        // "/" substitute is used only for the derived candidates.
        var candidates = new List<string> { rawPath };
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            rawPath = "/";
        }

        foreach (var prefix in BuildProxyPathPrefixes(agentName))
        {
            if (rawPath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                var stripped = rawPath.Substring(prefix.Length);
                candidates.Add(stripped);
            }
            else if (!rawPath.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(prefix + rawPath);
            }
        }

        // Removes duplicates ignoring case, for example when an app name and its directory give
        // the same prefix.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Gathers path prefixes from the agent name and from every app's name and directory name, not
    /// only from the app served by this agent.
    /// </summary>
    private IEnumerable<string> BuildProxyPathPrefixes(string agentName)
    {
        var prefixes = new List<string>();
        void AddPrefix(string? value)
        {
            // Blank values and the fallback name "Global" give no prefix.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "Global", StringComparison.OrdinalIgnoreCase)) return;
            // Trims spaces and slashes, then adds one leading slash: " /shop/ " becomes "/shop". A
            // value made only of slashes reduces to "/" and is dropped.
            var normalized = "/" + value.Trim().Trim('/');
            if (normalized.Length > 1) prefixes.Add(normalized);
        }

        AddPrefix(agentName);
        if (_apps != null)
        {
            foreach (var app in _apps.Values)
            {
                AddPrefix(app.App_name);
                if (!string.IsNullOrWhiteSpace(app.App_directory))
                {
                    // Uses the last directory segment, so "C:\apps\shop\" and "/srv/shop/" both
                    // give "/shop".
                    AddPrefix(System.IO.Path.GetFileName(app.App_directory.TrimEnd('\\', '/')));
                }
            }
        }

        return prefixes.Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
