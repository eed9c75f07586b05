using System;
using System.Text.Json.Serialization;
using AngelRemote.Client;
using AngelRemote.Server;

namespace AngelSQLServer.Cluster;

/// <summary>
/// Opções do subsistema de cluster. Uma instância é Master (com <see cref="Master"/>) e
/// outras são Client (com <see cref="Client"/>).
/// </summary>
public sealed class ClusterOptions
{
    /// <summary>Modo desta instância: Disabled, Master ou Client.</summary>
    [JsonConverter(typeof(FlexibleRoleConverter))]
    public string Role { get; set; } = "Disabled";

    /// <summary>Host público que os clients usam para alcançar este master (opcional).</summary>
    public string MasterPublicHost { get; set; } = "";

    /// <summary>
    /// Settings used when Role parses as Master; the instance always exists, so callers need no
    /// null check.
    /// </summary>
    public ServerOptions Master { get; set; } = new();
    /// <summary>
    /// Settings used when Role parses as Client.
    /// </summary>
    public ClientOptions Client { get; set; } = new();

    public ClusterRole GetParsedRole()
    {
        // Parsing ignores case; an empty, unknown or misspelled Role falls back to Disabled
        // instead of throwing.
        return Enum.TryParse<ClusterRole>(Role, true, out var r) ? r : ClusterRole.Disabled;
    }
}

public enum ClusterRole { Disabled, Master, Client }
