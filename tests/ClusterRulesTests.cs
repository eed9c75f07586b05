/*
 * Checks the cluster rules that need no network. These cover how Role is read from JSON and how
 * ClusterClientCache finds and authenticates clients loaded from cluster_clients. They also cover
 * how Program.ResolveGatewayClientWithInfo finds rows in cluster_app_clients, and how
 * ClusterConfigLoader builds options from cluster.json and an optional script. Tests that touch
 * the DB or files use a GatewayEnvironment for both.
 */
using System.Text.Json;
using AngelSQLServer.Cluster;
using Xunit;

public class ClusterRulesTests
{
    [Fact]
    public void FlexibleRoleConverter_ReadsAStringOrANumber_AndWritesTheString()
    {
        // A number maps to the enum position: 2 reads as Client and 0 as Disabled, and serializing
        // writes the name as a string.
        Assert.Equal("Client", JsonSerializer.Deserialize<ClusterOptions>("{\"Role\": 2}")!.Role);
        Assert.Equal("Master", JsonSerializer.Deserialize<ClusterOptions>("{\"Role\": \"Master\"}")!.Role);
        Assert.Contains("\"Role\":\"Disabled\"", JsonSerializer.Serialize(JsonSerializer.Deserialize<ClusterOptions>("{\"Role\": 0}")));
    }

    [Fact]
    public void ClusterClientCache_ResolvesByIdAndName_RefusesInactive_AndAuthenticates()
    {
        using var env = new GatewayEnvironment();
        Guid tenant = Guid.NewGuid(), active = Guid.NewGuid(), inactive = Guid.NewGuid(), late = Guid.NewGuid();
        env.Db.UpsertInto("cluster_clients", new[]
        {
            new { id = active.ToString(), tenant_id = tenant.ToString(), name = "Store1", secret = "s1", active = 1 },
            new { id = inactive.ToString(), tenant_id = tenant.ToString(), name = "Store2", secret = "s2", active = 0 }
        });
        // Here active holds the string "False", and this client is not resolved either.
        env.Db.UpsertInto("cluster_clients", new { id = Guid.NewGuid().ToString(), tenant_id = tenant.ToString(), name = "Store3", secret = "s4", active = "False" });
        // Reload reads the table into the static cache; TryResolve below only sees rows present at
        // this point.
        ClusterClientCache.Reload(env.Db);

        // Names match ignoring case and ids match in upper case, and both give the same cached
        // entry.
        Assert.True(ClusterClientCache.TryResolve("store1", out var byName, out _));
        Assert.True(ClusterClientCache.TryResolve(active.ToString().ToUpperInvariant(), out var byId, out _));
        Assert.Same(byName, byId);
        // A deactivated client fails with an error message, while an unknown one fails with a null
        // error, so callers can tell the two cases apart.
        Assert.False(ClusterClientCache.TryResolve("Store2", out _, out var error));
        Assert.Contains("desactivado", error);
        Assert.False(ClusterClientCache.TryResolve("Store3", out _, out _));
        Assert.False(ClusterClientCache.TryResolve("unknown", out _, out error));
        Assert.Null(error);

        // Authentication checks tenant and client together and, for a cached active client, works
        // with a null DB; it returns the secret and the name.
        Assert.True(ClusterClientCache.TryAuthenticateClient(tenant, active, null, out var secret, out var name));
        Assert.Equal(("s1", "Store1"), (secret, name));
        Assert.False(ClusterClientCache.TryAuthenticateClient(Guid.NewGuid(), active, env.Db, out _, out _));
        Assert.False(ClusterClientCache.TryAuthenticateClient(tenant, inactive, env.Db, out _, out _));

        // App-client rows aren't in the cache, so TryResolve misses them, but
        // ResolveGatewayClientWithInfo finds them by app name, ignoring case, or by row id.
        env.Db.UpsertInto("cluster_app_clients", new { id = "pos", app_name = "pos", tenant_id = tenant.ToString(), client_id = late.ToString(), client_secret = "s3" });
        Assert.False(ClusterClientCache.TryResolve("pos", out _, out _));
        Assert.Equal(late, Program.ResolveGatewayClientWithInfo("POS", env.Db).client_id);
        var appRowId = Guid.NewGuid().ToString();
        env.Db.UpsertInto("cluster_app_clients", new { id = appRowId, app_name = "kiosk", tenant_id = tenant.ToString(), client_id = late.ToString(), client_secret = "s5" });
        Assert.Equal(late, Program.ResolveGatewayClientWithInfo(appRowId, env.Db).client_id);
        // An unknown name gets the full error text with the name quoted in it.
        Assert.Equal("Error: El cliente 'ghost' no se encuentra registrado en el Master. Verifique el nombre o ID en la configuración del clúster.", Program.ResolveGatewayClientWithInfo("ghost", env.Db).error);
    }

    [Fact]
    public void ClusterConfigLoader_WritesTheDefault_LetsTheScriptWin_AndFallsBackToDisabled()
    {
        using var env = new GatewayEnvironment();
        // With no cluster.json the loader writes a default file whose role is Disabled, and the
        // default client's secret is also listed under its tenant in the master's section.
        var options = ClusterConfigLoader.Load(env.Db);
        Assert.True(File.Exists(env.Folder + "/cluster.json"));
        Assert.Equal(ClusterRole.Disabled, options.GetParsedRole());
        Assert.Equal(options.Client.ClientSecret, options.Master.Tenants[options.Client.TenantId].Clients[options.Client.ClientId]);

        // The script gets the config JSON as message and returns the text to use; replacing the
        // quoted "Disabled" with 2 turns the role into Client.
        File.WriteAllText(env.Folder + "/scripts/GetClusterConfig.csx", "return message.Replace(\"\\\"Disabled\\\"\", \"2\");");
        options = ClusterConfigLoader.Load(env.Db);
        Assert.Equal(ClusterRole.Client, options.GetParsedRole());
        // Without a DB the script isn't run, so the file's Disabled role stays.
        Assert.Equal(ClusterRole.Disabled, ClusterConfigLoader.Load().GetParsedRole());

        File.Delete(env.Folder + "/scripts/GetClusterConfig.csx");
        // Malformed JSON falls back to Disabled rather than throwing.
        File.WriteAllText(env.Folder + "/cluster.json", "{\"Role\": \"Master\", bad");
        Assert.Equal(ClusterRole.Disabled, ClusterConfigLoader.Load(env.Db).GetParsedRole());
    }
}
