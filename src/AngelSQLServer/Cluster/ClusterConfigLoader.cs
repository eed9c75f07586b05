/*
 * Produces the cluster settings at startup from cluster.json in the working directory. If the file
 * is absent, a disabled default is written first, with a freshly generated tenant, client id and
 * secret shared by its master and client sections. When a database is given and a
 * GetClusterConfig.csx script exists, the script receives the file text and its output replaces
 * that text. The resulting JSON is then deserialized, falling back to a disabled configuration on
 * failure.
 */
using AngelDB;
using AngelRemote.Client;
using AngelRemote.Server;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AngelSQLServer.Cluster;

public static class ClusterConfigLoader
{
    private const string DefaultConfigFileName = "cluster.json";

    /// <summary>
    /// Resolves against the current working directory, not the executable's folder, and uses
    /// forward slashes; a working directory of C:\srv gives C:/srv/cluster.json.
    /// </summary>
    public static string GetConfigFilePath()
    {
        string cwd = System.Environment.CurrentDirectory;
        return Path.Combine(cwd, DefaultConfigFileName).Replace("\\", "/");
    }

    public static ClusterOptions Load(DB? db = null)
    {
        string configPath = GetConfigFilePath();
        if (!File.Exists(configPath))
        {
            // Generate default configuration file if it doesn't exist
            var adminTenantId = Guid.NewGuid();
            // The same tenant, client id and secret go into both the master's tenant list and the
            // client section, so a client using this file matches the master's entry.
            var tunnelClientId = Guid.NewGuid();
            // 32 random bytes rendered as 64 hexadecimal characters.
            var tunnelClientSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

            var defaultCluster = new ClusterOptions
            {
                Role = "Disabled",
                Master = new ServerOptions
                {
                    Port = 7443,
                    CertificatePath = "Certificate/server.pfx",
                    CertificatePassword = "change-this-pfx-password",
                    Tenants = new System.Collections.Generic.Dictionary<Guid, TenantOptions>
                    {
                        [adminTenantId] = new TenantOptions
                        {
                            Name = "MyBusinessPOS",
                            Clients = new System.Collections.Generic.Dictionary<Guid, string>
                            {
                                [tunnelClientId] = tunnelClientSecret
                            }
                        }
                    },
                    Tunnels = new System.Collections.Generic.List<TunnelOptions>()
                },
                Client = new ClientOptions
                {
                    Host = "127.0.0.1",
                    Port = 7443,
                    TenantId = adminTenantId,
                    ClientId = tunnelClientId,
                    ClientSecret = tunnelClientSecret,
                    ServerCertificateSha256 = ""
                }
            };

            var jsonOut = JsonSerializer.Serialize(defaultCluster, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configPath, jsonOut);
            System.Console.WriteLine($"[Cluster] Created default configuration file at '{configPath}'. (Role: Disabled)");
        }

        string rawJson = File.ReadAllText(configPath);

        // --- Evaluate Dynamic Configuration Script ---
        if (db != null)
        {
            // The scripts folder is checked before the config folder, and only the first existing
            // script is run.
            string scriptPath = Path.Combine(System.Environment.CurrentDirectory, "scripts", "GetClusterConfig.csx").Replace("\\", "/");
            if (!File.Exists(scriptPath))
            {
                scriptPath = Path.Combine(System.Environment.CurrentDirectory, "config", "GetClusterConfig.csx").Replace("\\", "/");
            }

            if (File.Exists(scriptPath))
            {
                try
                {
                    System.Console.WriteLine($"[Cluster] Evaluating dynamic configuration script: {scriptPath}");
                    // The file text is passed as the script message. A non-blank reply that does
                    // not start with "Error:" becomes the JSON to parse.
                    string scriptOutput = db.Prompt($"SCRIPT FILE {scriptPath} MESSAGE '''{rawJson}'''");
                    if (!string.IsNullOrWhiteSpace(scriptOutput) && !scriptOutput.StartsWith("Error:"))
                    {
                        rawJson = scriptOutput.Trim();
                        System.Console.WriteLine("[Cluster] Dynamic configuration applied successfully from script.");
                    }
                    else if (scriptOutput.StartsWith("Error:"))
                    {
                        System.Console.WriteLine($"[Cluster Warning] Script '{scriptPath}' returned error: {scriptOutput}. Using local cluster.json");
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[Cluster Warning] Exception executing script '{scriptPath}': {ex.Message}. Using local cluster.json");
                }
            }
        }

        try
        {
            // Property names match case-insensitively, so "role" and "Role" both bind.
            var options = JsonSerializer.Deserialize<ClusterOptions>(rawJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A JSON null gives a ClusterOptions with its own defaults.
            return options ?? new ClusterOptions();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[Cluster Error] Failed to deserialize cluster configuration: {ex.Message}");
            // Malformed JSON, whether from the file or from the script, falls back to a disabled
            // configuration instead of throwing.
            return new ClusterOptions { Role = "Disabled" };
        }
    }
}
