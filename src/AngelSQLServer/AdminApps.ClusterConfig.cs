/*
 * Builds an indented JSON snapshot of the cluster configuration for a caller with a valid token.
 * An optional script runs first, then four tables are read through `_db.Prompt` and each result is
 * parsed loosely. A SHA-256 certificate fingerprint is added, using a path and password from the
 * first settings row when present and built-in defaults otherwise. A certificate failure is logged
 * and leaves the fingerprint empty rather than failing the call.
 */
using System;
using AngelDB;
using Newtonsoft.Json;
using AngelRemote.Server;
using System.IO;

namespace AngelSQLServer
{
    public partial class AdminApps
    {
        public string GetClusterConfig(string token)
        {
            // Any validation result starting with "Error:" rejects the call before any script or
            // query runs.
            if (ValidateToken(token).StartsWith("Error:"))
                return "Error: Invalid token.";

            string scriptPath = System.IO.Path.Combine(Environment.CurrentDirectory, "scripts", "GetClusterConfig.csx").Replace("\\", "/");
            // The script runs before the queries, so anything it writes is visible to them; a
            // missing file is simply skipped.
            if (File.Exists(scriptPath))
                _db.Prompt($"SCRIPT FILE {scriptPath}");

            string settingsJson = _db.Prompt("SELECT * FROM cluster_settings WHERE id = 'main'");
            string tenantsJson = _db.Prompt("SELECT * FROM cluster_tenants");
            string clientsJson = _db.Prompt("SELECT * FROM cluster_clients");
            string appClientsJson = _db.Prompt("SELECT * FROM cluster_app_clients");

            // Blank, "Error:" or "[]" results count as empty: settings becomes null, while the
            // other three become empty lists so they serialize as [] instead of null.
            var setObj = !string.IsNullOrWhiteSpace(settingsJson) && !settingsJson.StartsWith("Error:") && settingsJson != "[]" ? JsonConvert.DeserializeObject<dynamic>(settingsJson) : null;
            var tenantsObj = !string.IsNullOrWhiteSpace(tenantsJson) && !tenantsJson.StartsWith("Error:") && tenantsJson != "[]" ? JsonConvert.DeserializeObject<dynamic>(tenantsJson) : new System.Collections.Generic.List<object>();
            var clientsObj = !string.IsNullOrWhiteSpace(clientsJson) && !clientsJson.StartsWith("Error:") && clientsJson != "[]" ? JsonConvert.DeserializeObject<dynamic>(clientsJson) : new System.Collections.Generic.List<object>();
            var appClientsObj = !string.IsNullOrWhiteSpace(appClientsJson) && !appClientsJson.StartsWith("Error:") && appClientsJson != "[]" ? JsonConvert.DeserializeObject<dynamic>(appClientsJson) : new System.Collections.Generic.List<object>();

            string certInfo = "";
            try
            {
                string certPath = "Certificate/server.pfx";
                string certPass = "change-this-pfx-password";

                if (setObj != null && setObj.Count > 0)
                {
                    var item = setObj[0];
                    // Both lowercase and PascalCase column names are tried; a blank or absent
                    // value keeps the default.
                    string overridePath = item.certificatepath?.ToString() ?? item.CertificatePath?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(overridePath)) certPath = overridePath;
                    
                    string overridePass = item.certificatepassword?.ToString() ?? item.CertificatePassword?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(overridePass)) certPass = overridePass;
                }

                // A relative path is resolved against the working directory, e.g.
                // "Certificate/server.pfx" becomes "<cwd>/Certificate/server.pfx" with forward
                // slashes.
                if (!Path.IsPathRooted(certPath)) 
                    certPath = Path.Combine(Environment.CurrentDirectory, certPath).Replace("\\", "/");

                var cert = CertificateFactory.LoadOrCreate(certPath, certPass);
                certInfo = CertificateFactory.Sha256Fingerprint(cert);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AdminApps.GetClusterConfig] Error al obtener huella del certificado: {ex}");
            }

            // Only the first settings row is returned, or null when there is none.
            var result = new
            {
                settings = setObj != null && setObj.Count > 0 ? setObj[0] : null,
                certificateFingerprint = certInfo,
                tenants = tenantsObj,
                clients = clientsObj,
                appClients = appClientsObj
            };

            return JsonConvert.SerializeObject(result, Formatting.Indented);
        }
    }
}
