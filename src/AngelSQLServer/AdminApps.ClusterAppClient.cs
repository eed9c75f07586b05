/*
 * Saves a cluster app client record sent by an admin caller, after checking the token and the
 * required fields. Each field is read under either a PascalCase or a snake_case name, and optional
 * values fall back to defaults. On a successful upsert, the client cache is reloaded from the same
 * database and a reconcile is triggered. Errors come back as strings starting with "Error:", and
 * success comes back as a JSON object.
 */
using System;
using Microsoft.CSharp;
using Newtonsoft;
using Newtonsoft.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using static System.Net.Mime.MediaTypeNames;
using AngelRemote.Client;
using AngelSQLServer.Cluster;
using Newtonsoft.Json.Linq;

namespace AngelSQLServer;

public partial class AdminApps
{
    public string SaveClusterAppClient(dynamic message, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
        {
            return "Error: Invalid token.";
        }

        if (message is null)
        {
            return "Error: No data provided.";
        }

        // The snake_case name is used only when the PascalCase one is absent or null; an empty
        // AppName with App_name "x" still yields "" and is rejected.
        string appName = message.AppName?.ToString()?.Trim() ?? message.App_name?.ToString()?.Trim() ?? "";
        string tenantId = message.TenantId?.ToString()?.Trim() ?? message.Tenant_id?.ToString()?.Trim() ?? "";
        string clientId = message.ClientId?.ToString()?.Trim() ?? message.Client_id?.ToString()?.Trim() ?? "";
        string clientSecret = message.ClientSecret?.ToString()?.Trim() ?? message.Client_secret?.ToString()?.Trim() ?? "";
        string masterHost = message.MasterHost?.ToString()?.Trim() ?? message.Master_host?.ToString()?.Trim() ?? "";
        int masterPort = 7443;
        // A missing, non-numeric or non-positive port keeps 7443; "0" gives 7443, "9000" gives
        // 9000.
        if (int.TryParse((string?)(message.MasterPort?.ToString() ?? message.Master_port?.ToString()), out int parsedPort) && parsedPort > 0)
        {
            masterPort = parsedPort;
        }
        string masterSha256 = message.MasterSha256?.ToString()?.Trim() ?? message.Master_sha256?.ToString()?.Trim() ?? "";

        int active = 1;
        // Any integer is accepted, including 0 or negative values, while a non-numeric value keeps
        // 1.
        if (int.TryParse((string?)message.Active?.ToString(), out int parsedActive)) active = parsedActive;

        if (string.IsNullOrWhiteSpace(appName)) return "Error: El nombre de la aplicación (AppName) es requerido.";
        if (string.IsNullOrWhiteSpace(tenantId)) return "Error: El ID de Tenant es requerido.";
        if (string.IsNullOrWhiteSpace(clientId) || !Guid.TryParse(clientId, out _)) return "Error: El Client ID (GUID) es requerido y debe ser un GUID válido.";
        if (string.IsNullOrWhiteSpace(clientSecret)) return "Error: La clave secreta del cliente es requerida.";

        // Id is the app name, so the stored row is keyed by it rather than by the client GUID.
        var req = new
        {
            Id = appName,
            AppName = appName,
            App_name = appName,
            Tenant_id = tenantId,
            Client_id = clientId,
            Client_secret = clientSecret,
            Master_host = masterHost,
            Master_port = masterPort,
            Master_sha256 = masterSha256,
            Active = active
        };

        string resUpsert = _db.UpsertInto("cluster_app_clients", req, "null", "null");
        if (resUpsert.StartsWith("Error:")) return resUpsert;

        // This runs only after the upsert succeeded, so the reload and the reconcile both see the
        // new row.
        ClusterClientCache.Reload(_db);
        ClusterHostedService.TriggerReconcile();

        return JsonConvert.SerializeObject(new { result = "Ok.", clientUniqueId = appName, clientId = clientId });
    }
}
