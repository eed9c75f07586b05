/*
 * Three admin operations follow one pattern. Each checks the token first, then its input, then
 * writes the database. Only a successful write is followed by a refresh of cluster state:
 * TriggerReconcile after saving settings, ClusterClientCache.Reload after a delete. Failures are
 * returned as strings starting with "Error:" rather than thrown.
 */
using AngelSQLServer.Cluster;

namespace AngelSQLServer;

public partial class AdminApps
{
    /// <summary>Saves row 'main' of cluster_settings (role, certificate path and password) and wakes the cluster reconcile.</summary>
    public string SaveClusterSettings(dynamic message, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
            return "Error: Invalid token.";

        if (message == null)
            return "Error: No data provided.";

        // Each value is read from the PascalCase member first, and from the lowercase member when
        // that gives null. A missing role becomes "Disabled" and a missing path or password
        // becomes an empty string.
        string role = message.Role?.ToString()?.Trim() ?? message.role?.ToString()?.Trim() ?? "Disabled";
        string certificatePath = message.CertificatePath?.ToString()?.Trim() ?? message.certificatepath?.ToString()?.Trim() ?? "";
        string certificatePassword = message.CertificatePassword?.ToString()?.Trim() ?? message.certificatepassword?.ToString()?.Trim() ?? "";

        // The fixed id "main" makes the upsert overwrite a single settings row instead of adding a
        // new one on each save.
        string result = _db.UpsertInto("cluster_settings", new { id = "main", role, certificatepath = certificatePath, certificatepassword = certificatePassword });
        if (result.StartsWith("Error:"))
            return result;

        ClusterHostedService.TriggerReconcile();
        return "Ok.";
    }

    public string DeleteClusterClient(string clientId, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
            return "Error: Invalid token.";

        if (string.IsNullOrWhiteSpace(clientId))
            return "Error: El parámetro clientId no fue enviado.";

        // The parsed Guid prints in lowercase hyphenated form, and LOWER is applied to both sides
        // of the comparison, so an id stored in any letter case still matches.
        if (!Guid.TryParse(clientId, out Guid parsedClientId))
            return "Error: Invalid clientId.";

        string result = _db.Query("DELETE FROM cluster_clients WHERE LOWER(id) = LOWER(@id)", new { id = parsedClientId.ToString() });
        if (result.StartsWith("Error:"))
            return result;

        ClusterClientCache.Reload(_db);
        return "Ok.";
    }

    public string DeleteClusterAppClient(string appName, string token)
    {
        if (ValidateToken(token).StartsWith("Error:"))
            return "Error: Invalid token.";

        if (string.IsNullOrWhiteSpace(appName))
            return "Error: El parámetro appName no fue enviado.";

        // The trimmed name is matched against both the row id and app_name, ignoring case, so one
        // call can remove several rows.
        string result = _db.Query("DELETE FROM cluster_app_clients WHERE LOWER(id) = LOWER(@name) OR LOWER(app_name) = LOWER(@name)", new { name = appName.Trim() });
        if (result.StartsWith("Error:"))
            return result;

        ClusterClientCache.Reload(_db);
        return "Ok.";
    }
}
