/*
 * Keeps an in-memory map of cluster clients, read from the cluster_clients and cluster_app_clients
 * tables, so requests can be resolved and authenticated without a query each time. Initialize does
 * a full Reload and then starts a background loop that calls Sync every few seconds. Sync fetches
 * only rows whose timestamp is newer than the highest seen so far. Reload, Sync and the timestamp
 * share _syncLock, while lookups, Set and Remove use the concurrent map directly. On a cache miss
 * or mismatch, TryAuthenticateClient falls back to FetchAndCacheSingle, which queries the database
 * and stores the result.
 */
using AngelDB;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AngelSQLServer.Cluster;

public static class ClusterClientCache
{
    /// <summary>
    /// Keys compare case-insensitively, so "POS1" and "pos1" reach the same entry. Each parsed
    /// record is stored under its Id and again under its Name, so both keys share one value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedClusterClientInfo> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Highest row timestamp seen by Reload or Sync. Sync asks only for rows newer than this, and 0
    /// means no filter.
    /// </summary>
    private static long _lastSyncTimestamp = 0;
    /// <summary>
    /// Serializes Reload and Sync so the background loop and a manual reload do not interleave
    /// their queries and timestamp updates.
    /// </summary>
    private static readonly object _syncLock = new();

    /// <summary>
    /// Counts keys, not clients: a client with both Id and Name set counts twice.
    /// </summary>
    public static int Count => _cache.Count;

    /// <summary>
    /// Reload runs first so the cache is full before the loop starts; the loop's first Sync only
    /// happens after the first timer tick.
    /// </summary>
    public static void Initialize(DB db)
    {
        Reload(db);
        StartBackgroundSync(db, intervalSeconds: 3);
    }

    /// <summary>
    /// Rebuilds the whole cache from both tables. Rows that fail to parse are skipped, and a blank
    /// reply, "[]" or a reply starting with "Error:" counts as no rows for that table.
    /// </summary>
    public static void Reload(DB db)
    {
        if (db == null) return;
        lock (_syncLock)
        {
            try
            {
                // Rows are gathered here first, so a query or parse failure leaves the live cache
                // and timestamp untouched.
                var newCache = new Dictionary<string, CachedClusterClientInfo>(StringComparer.OrdinalIgnoreCase);
                // Starting from the previous maximum keeps the timestamp from moving backwards
                // when every row carries a lower or zero timestamp.
                long maxTs = _lastSyncTimestamp;

                string rawClusters = db.Prompt("SELECT * FROM cluster_clients");
                if (!string.IsNullOrWhiteSpace(rawClusters) && rawClusters != "[]" && !rawClusters.StartsWith("Error:"))
                {
                    var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(rawClusters);
                    if (list != null)
                    {
                        foreach (var row in list)
                        {
                            var info = ParseClientRow(row);
                            if (info != null)
                            {
                                if (!string.IsNullOrEmpty(info.Id)) newCache[info.Id] = info;
                                if (!string.IsNullOrEmpty(info.Name)) newCache[info.Name] = info;
                                if (info.Timestamp > maxTs) maxTs = info.Timestamp;
                            }
                        }
                    }
                }

                // App rows are applied after cluster rows, so when both tables yield the same key
                // the app row wins.
                string rawApp = db.Prompt("SELECT * FROM cluster_app_clients");
                if (!string.IsNullOrWhiteSpace(rawApp) && rawApp != "[]" && !rawApp.StartsWith("Error:"))
                {
                    var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(rawApp);
                    if (list != null)
                    {
                        foreach (var row in list)
                        {
                            var info = ParseAppClientRow(row);
                            if (info != null)
                            {
                                if (!string.IsNullOrEmpty(info.Id)) newCache[info.Id] = info;
                                if (!string.IsNullOrEmpty(info.Name)) newCache[info.Name] = info;
                                if (info.Timestamp > maxTs) maxTs = info.Timestamp;
                            }
                        }
                    }
                }

                // Entries for rows no longer in the tables disappear only here, since Sync adds
                // and overwrites but never deletes.
                _cache.Clear();
                foreach (var kvp in newCache)
                {
                    _cache[kvp.Key] = kvp.Value;
                }
                _lastSyncTimestamp = maxTs;
                // Called only after a successful full reload; Sync does not call it.
                ClusterHostedService.TriggerReconcile();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ClusterClientCache Warning] Error recargando caché de clientes: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Incremental update that adds or overwrites entries for rows changed since
    /// _lastSyncTimestamp. For example, with the stored value at 1000 and new rows at 1005 and
    /// 1010, both are applied and the next call asks for timestamp &gt; 1010.
    /// </summary>
    public static void Sync(DB db)
    {
        if (db == null) return;
        lock (_syncLock)
        {
            try
            {
                // Captured once so both tables are filtered by the same threshold, even if cluster
                // rows raise maxTs before the app query runs.
                long lastTs = _lastSyncTimestamp;
                string clientQuery = lastTs > 0 ? $"SELECT * FROM cluster_clients WHERE timestamp > {lastTs}" : "SELECT * FROM cluster_clients";
                
                string rawClusters = db.Prompt(clientQuery);
                long maxTs = _lastSyncTimestamp;
                if (!string.IsNullOrWhiteSpace(rawClusters) && rawClusters != "[]" && !rawClusters.StartsWith("Error:"))
                {
                    var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(rawClusters);
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            var info = ParseClientRow(row);
                            if (info != null)
                            {
                                if (!string.IsNullOrEmpty(info.Id)) _cache[info.Id] = info;
                                if (!string.IsNullOrEmpty(info.Name)) _cache[info.Name] = info;
                                if (info.Timestamp > maxTs) maxTs = info.Timestamp;
                            }
                        }
                    }
                }

                string appQuery = lastTs > 0 ? $"SELECT * FROM cluster_app_clients WHERE timestamp > {lastTs}" : "SELECT * FROM cluster_app_clients";
                string rawApp = db.Prompt(appQuery);
                if (!string.IsNullOrWhiteSpace(rawApp) && rawApp != "[]" && !rawApp.StartsWith("Error:"))
                {
                    var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(rawApp);
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            var info = ParseAppClientRow(row);
                            if (info != null)
                            {
                                if (!string.IsNullOrEmpty(info.Id)) _cache[info.Id] = info;
                                if (!string.IsNullOrEmpty(info.Name)) _cache[info.Name] = info;
                                if (info.Timestamp > maxTs) maxTs = info.Timestamp;
                            }
                        }
                    }
                }

                // Stored only when both queries finish. If one throws, the old value stays, so the
                // same rows are fetched again on the next call.
                _lastSyncTimestamp = maxTs;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ClusterClientCache Warning] Error en sync diferencial: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Replaces any earlier loop: cancelling the previous token ends that loop at its next wait.
    /// </summary>
    public static void StartBackgroundSync(DB db, int intervalSeconds = 3)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        Task.Run(async () =>
        {
            // Intervals below one second are raised to one, so 0 or a negative value gives a
            // one-second period.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, intervalSeconds)));
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await timer.WaitForNextTickAsync(token);
                    Sync(db);
                }
                catch (OperationCanceledException)
                {
                    // The token is cancelled only when StartBackgroundSync is called again, and
                    // that ends this loop quietly.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop keeps ticking.
                    Console.WriteLine($"[ClusterClientCache Sync Error] {ex.Message}");
                }
            }
        }, token);
    }

    /// <summary>
    /// Looks up a client by Id or Name, trimmed and case-insensitive, from the cache only; it never
    /// queries the database. It returns false with error null when the key is unknown, so callers
    /// can tell a missing client from a disabled one.
    /// </summary>
    public static bool TryResolve(string? clientIdentifier, out CachedClusterClientInfo? info, out string? error)
    {
        info = null;
        error = null;
        if (string.IsNullOrWhiteSpace(clientIdentifier))
        {
            error = "Error: El identificador del cliente no fue enviado en la ruta URL.";
            return false;
        }

        string key = clientIdentifier.Trim();
        if (_cache.TryGetValue(key, out info) && info != null)
        {
            // A disabled client still comes back through info, but the call returns false with an
            // error message.
            if (!info.IsActive)
            {
                error = $"Error: El cliente '{clientIdentifier}' se encuentra desactivado en el Master. Active el cliente para permitir conexiones.";
                return false;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the stored secret and name only when the cached entry matches both GUIDs, is active
    /// and has a non-blank secret. Any failed check, not just a miss, triggers a database fetch
    /// that also refreshes the cache.
    /// </summary>
    public static bool TryAuthenticateClient(Guid tenantId, Guid clientId, DB? db, out string? secret, out string? name)
    {
        secret = null;
        name = null;
        // This is hyphenated GUID text. The case-insensitive map matches it against an Id stored
        // in upper or lower case, but not against another GUID text format.
        string guidKey = clientId.ToString();

        if (_cache.TryGetValue(guidKey, out var info) && info != null &&
            info.TenantId == tenantId &&
            info.ClientId == clientId &&
            info.IsActive &&
            !string.IsNullOrWhiteSpace(info.Secret))
        {
            secret = info.Secret;
            name = info.Name;
            return true;
        }

        if (db != null)
        {
            // Queries the id and name columns for this text, then re-checks the same conditions on
            // the fresh row.
            var freshInfo = FetchAndCacheSingle(guidKey, db);
            if (freshInfo != null &&
                freshInfo.TenantId == tenantId &&
                freshInfo.ClientId == clientId &&
                freshInfo.IsActive &&
                !string.IsNullOrWhiteSpace(freshInfo.Secret))
            {
                secret = freshInfo.Secret;
                name = freshInfo.Name;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes under both keys but does not remove keys of an earlier version, so a renamed client
    /// keeps its old Name key as well.
    /// </summary>
    public static void Set(CachedClusterClientInfo info)
    {
        if (info == null) return;
        if (!string.IsNullOrEmpty(info.Id)) _cache[info.Id] = info;
        if (!string.IsNullOrEmpty(info.Name)) _cache[info.Name] = info;
    }

    /// <summary>
    /// Removes only this one key; the client's other key (Id or Name) stays in the map.
    /// </summary>
    public static void Remove(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return;
        _cache.TryRemove(identifier.Trim(), out _);
    }

    /// <summary>
    /// Loads one client by Id or Name straight from the database and caches it with Set.
    /// cluster_clients is tried first, and cluster_app_clients only when that returns nothing or an
    /// error; there app_name is matched instead of name. Only the first returned row is used, and
    /// any parse exception gives null.
    /// </summary>
    public static CachedClusterClientInfo? FetchAndCacheSingle(string clientIdentifier, DB db)
    {
        if (string.IsNullOrWhiteSpace(clientIdentifier) || db == null) return null;
        // Single quotes are doubled so the value stays inside the SQL string literal; a'b becomes
        // a''b.
        string safeId = clientIdentifier.Replace("'", "''").Trim();

        string sql = $"SELECT * FROM cluster_clients WHERE LOWER(id) = LOWER('{safeId}') OR LOWER(name) = LOWER('{safeId}')";
        string rawJson = db.Prompt(sql);
        bool appRow = false;

        if (string.IsNullOrWhiteSpace(rawJson) || rawJson == "[]" || rawJson.StartsWith("Error:"))
        {
            string appSql = $"SELECT * FROM cluster_app_clients WHERE LOWER(id) = LOWER('{safeId}') OR LOWER(app_name) = LOWER('{safeId}')";
            string appRaw = db.Prompt(appSql);
            if (!string.IsNullOrWhiteSpace(appRaw) && appRaw != "[]" && !appRaw.StartsWith("Error:"))
            {
                rawJson = appRaw;
                appRow = true;
            }
            else
            {
                return null;
            }
        }

        try
        {
            var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(rawJson);
            if (list != null && list.Count > 0)
            {
                var row = list[0];
                // Each row is read with the parser of the table it came from.
                var info = appRow ? ParseAppClientRow(row) : ParseClientRow(row);
                if (info != null)
                {
                    Set(info);
                    return info;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Builds a record from a cluster_clients row. Both tenant id and id must parse as GUIDs,
    /// otherwise the row gives null and is skipped; an unparsable timestamp becomes 0.
    /// </summary>
    private static CachedClusterClientInfo? ParseClientRow(Dictionary<string, object?>? row)
    {
        if (row == null) return null;

        string id = GetRowValue(new[] { "id", "client_id", "clientId", "clientid" }) ?? "";
        string name = GetRowValue(new[] { "name", "app_name", "appName" }) ?? "";
        string tenantStr = GetRowValue(new[] { "tenant_id", "tenantId", "tenantid" }) ?? "";
        string activeStr = GetRowValue(new[] { "active", "is_active", "activo" }) ?? "";
        string targetPort = GetRowValue(new[] { "target_port", "targetPort" }) ?? "";
        string secret = GetRowValue(new[] { "secret", "client_secret", "clientSecret" }) ?? "";
        string tsStr = GetRowValue(new[] { "timestamp" }) ?? "";

        // A missing active flag means active. A value that parses as the integer 0, or "false"
        // (a JSON boolean), disables the client.
        if (string.IsNullOrEmpty(activeStr)) activeStr = "1";
        // For example "1", "yes" and "True" give active, while "0" and "False" give inactive.
        // "False" is the text a JSON false takes after ToString, and it matches because the
        // comparison ignores case.
        bool isActive = !(int.TryParse(activeStr, out int aVal) && aVal == 0) && !activeStr.Equals("false", StringComparison.OrdinalIgnoreCase);

        if (Guid.TryParse(tenantStr, out var tGuid) && Guid.TryParse(id, out var cGuid))
        {
            long.TryParse(tsStr, out long ts);
            return new CachedClusterClientInfo
            {
                Id = id,
                Name = name,
                TenantId = tGuid,
                ClientId = cGuid,
                Secret = secret,
                IsActive = isActive,
                TargetPort = targetPort,
                Timestamp = ts
            };
        }

        return null;

        // Tries each alias in order and returns the first trimmed non-blank value, matching column
        // names case-insensitively. For example, a column "Tenant_ID" holding " abc " yields
        // "abc", and "" comes back when no alias has a value.
        string GetRowValue(string[] keys)
        {
            foreach (var k in keys)
            {
                var pair = row.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase));
                if (pair.Value != null && !string.IsNullOrWhiteSpace(pair.Value.ToString()))
                {
                    return pair.Value.ToString()!.Trim();
                }
            }
            return "";
        }
    }

    /// <summary>
    /// Builds a record from a cluster_app_clients row. Here ClientId comes from client_id rather
    /// than id, Id falls back to app_name, and TargetPort is always empty. Tenant id and client id
    /// must both be GUIDs or the row is dropped.
    /// </summary>
    private static CachedClusterClientInfo? ParseAppClientRow(Dictionary<string, object?>? row)
    {
        if (row == null) return null;

        string id = GetRowValue(new[] { "id", "app_name", "appName" }) ?? "";
        string name = GetRowValue(new[] { "app_name", "appName", "name" }) ?? "";
        string tenantStr = GetRowValue(new[] { "tenant_id", "tenantId", "tenantid" }) ?? "";
        string clientIdStr = GetRowValue(new[] { "client_id", "clientId", "clientid" }) ?? "";
        string activeStr = GetRowValue(new[] { "active", "is_active", "activo" }) ?? "";
        string secret = GetRowValue(new[] { "client_secret", "clientSecret", "secret" }) ?? "";
        string tsStr = GetRowValue(new[] { "timestamp" }) ?? "";

        if (string.IsNullOrEmpty(activeStr)) activeStr = "1";
        // Same active rule as ParseClientRow: blank means active, and 0 or false means inactive.
        bool isActive = !(int.TryParse(activeStr, out int aVal) && aVal == 0) && !activeStr.Equals("false", StringComparison.OrdinalIgnoreCase);

        if (Guid.TryParse(tenantStr, out var tGuid) && Guid.TryParse(clientIdStr, out var cGuid))
        {
            long.TryParse(tsStr, out long ts);
            return new CachedClusterClientInfo
            {
                Id = id,
                Name = name,
                TenantId = tGuid,
                ClientId = cGuid,
                Secret = secret,
                IsActive = isActive,
                Timestamp = ts,
                TargetPort = ""
            };
        }

        return null;

        string GetRowValue(string[] keys)
        {
            foreach (var k in keys)
            {
                var pair = row.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase));
                if (pair.Value != null && !string.IsNullOrWhiteSpace(pair.Value.ToString()))
                {
                    return pair.Value.ToString()!.Trim();
                }
            }
            return "";
        }
    }
}
