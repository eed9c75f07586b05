/*
 * Reads the cluster options through ClusterConfigLoader.Load and uses the port of their Master
 * section as the cluster listen port, both in the bootstrap config and in the web server config.
 * Cluster mode counts as wanted whenever the parsed role is anything but Disabled.
 */
namespace AngelSQLServer.Cluster;

public sealed class ClusterListenConfig
{
    public int ListenPort { get; set; }
}

public sealed class ClusterBootstrapConfig
{
    public ClusterOptions Options { get; set; } = new();
    public ClusterListenConfig Cluster { get; set; } = new();
}

/// <summary>Prepares cluster mode for the standalone entry point through ClusterConfigLoader and ClusterHostedService.</summary>
public static class ClusterBootstrap
{
    /// <summary>
    /// Both out values are always set. The result is true only when the role is not Disabled, and
    /// message names the config file and the role.
    /// </summary>
    public static bool TryPrepareFromConfig(string directory, bool required, out ClusterBootstrapConfig config, out string message)
    {
        var options = ClusterConfigLoader.Load();
        config = new ClusterBootstrapConfig { Options = options, Cluster = new ClusterListenConfig { ListenPort = options.Master.Port } };
        message = $"{GetClusterFile()} Role: {options.GetParsedRole()}";
        return options.GetParsedRole() != ClusterRole.Disabled;
    }

    /// <summary>
    /// The same webConfig is changed and returned, with the options loaded afresh on each call.
    /// </summary>
    public static ServerWebConfig ConfigureWebServer(ServerWebConfig webConfig, string directory, string clusterFile)
    {
        webConfig.Cluster = new ClusterListenConfig { ListenPort = ClusterConfigLoader.Load().Master.Port };
        return webConfig;
    }

    public static string GetClusterFile() => ClusterConfigLoader.GetConfigFilePath();

    public static ClusterHostedService CreateHostedService(ClusterBootstrapConfig config) => new(config.Options);
}
