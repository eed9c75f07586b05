using Newtonsoft.Json;
using System;

namespace AngelSQLServer
{
    public partial class AdminApps
    {
        // ── saveClusterClient ───────────────────────────────────────────────
        // PURPOSE: Insert or update a row in cluster_clients.
        //
        // FIELDS:
        //   Id          — GUID; auto-generated if absent or not a valid GUID
        //   Tenant_id   — tenant scope identifier (required)
        //   Secret      — 64-hex secret; auto-generated if omitted
        //   Name        — human-readable label (optional)
        //   Active      — 1=active, 0=disabled (default 1)
        //   Target_port — read from Target_port or TargetPort (default empty)
        //
        public string SaveClusterClient(dynamic message, string token)
        {
            if (ValidateToken(token).StartsWith("Error:"))
            {
                return "Error: Invalid token.";
            }
            if (message == null)
                return "Error: No data provided.";

            string id      = (message.Id        ?? "").ToString().Trim();
            string tenant  = (message.Tenant_id ?? "").ToString().Trim();
            string name    = (message.Name       ?? "").ToString().Trim();
            string secret  = (message.Secret    ?? "").ToString().Trim();
            int    active  = 1;

            // A missing or non-numeric Active keeps the default of 1. Any parsed integer is stored
            // as-is, not limited to 0 or 1.
            if (int.TryParse((string?)message.Active?.ToString(), out int parsedActive)) active = parsedActive;

            if (string.IsNullOrWhiteSpace(tenant))
                return "Error: El ID de Tenant es requerido.";

            // Auto-generate ID if absent
            if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out _))
            {
                // An ID that is not a valid GUID is replaced, so the upsert creates a new row
                // instead of updating. Callers must keep the returned Id.
                id = Guid.NewGuid().ToString();
            }

            // Auto-generate secret if absent
            if (string.IsNullOrWhiteSpace(secret))
            {
                // 32 random bytes become 64 uppercase hex characters.
                secret = Convert.ToHexString(
                    System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)); // 64 hex chars
            }

            // Default name
            if (string.IsNullOrWhiteSpace(name))
                name = "Client " + id.Substring(0, 8);

            // Target_port wins whenever it is present, even if blank. TargetPort is read only when
            // Target_port is null, and a missing port is stored as an empty string.
            string port = message.Target_port?.ToString()?.Trim() ?? message.TargetPort?.ToString()?.Trim() ?? "";

            var row     = new { Id = id, Tenant_id = tenant, Name = name, Secret = secret, Active = active, Target_port = port };
            string result = _db.UpsertInto("cluster_clients", row, "null", "null");

            // On failure the cache is not reloaded, so it keeps matching the stored rows.
            if (result.StartsWith("Error:"))
                return result;

            // Refresh the in-memory client cache immediately so the new row is picked up.
            AngelSQLServer.Cluster.ClusterClientCache.Reload(_db);

            // The response is the only place a generated secret is returned.
            return JsonConvert.SerializeObject(new { Ok = "Ok.", Id = id, Secret = secret, Name = name });
        }

    }
}
