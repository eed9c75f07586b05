using AngelRemote.Client;
using AngelRemote.Protocol;
using AngelRemote.Server;
using Xunit;

public class TunnelTests
{
    private static readonly Guid Tenant = Guid.NewGuid(), Client = Guid.NewGuid(), OtherClient = Guid.NewGuid();

    private static (RemoteServer server, ClientOptions client, string fingerprint) StartMaster(CancellationToken ct)
    {
        int port = Wait.FreePort();
        var cert = CertificateFactory.LoadOrCreate(TestFolder.Create() + "/Certificate/server.pfx", "pfx-pass");
        var options = new ServerOptions
        {
            Port = port,
            Tenants = { [Tenant] = new TenantOptions { Name = "t", Clients = { [Client] = "right" } } },
            ClientAuthenticator = (tenant, client) => client == OtherClient ? (true, "other-secret", "other") : (false, null, null)
        };
        var server = new RemoteServer(options, cert);
        _ = server.RunAsync(ct);
        return (server, new ClientOptions { Host = "127.0.0.1", Port = port, TenantId = Tenant, ClientId = Client, ClientSecret = "right" }, CertificateFactory.Sha256Fingerprint(cert));
    }

    [Fact]
    public async Task Agent_WithTheRightSecret_AnswersCommandsWithItsHandlers()
    {
        using var cts = new CancellationTokenSource();
        var (server, client, fingerprint) = StartMaster(cts.Token);
        client.ServerCertificateSha256 = fingerprint.ToLowerInvariant();
        var agent = new RemoteAgent(client);
        agent.Register(RemoteAction.HttpProxyRequest, (payload, _) => Task.FromResult(PayloadCodec.Utf8("reply to " + PayloadCodec.Utf8(payload))));
        _ = agent.RunForeverAsync(cts.Token);

        Assert.True(await Wait.UntilAsync(() => server.IsClientConnected(Tenant, Client)));
        var reply = await server.SendCommandAsync(Tenant, Client, RemoteAction.HttpGenericProxy, PayloadCodec.Utf8("GET /"), cts.Token);
        Assert.Equal("reply to GET /", PayloadCodec.Utf8(reply.Payload));
        reply = await server.SendCommandAsync(Tenant, Client, RemoteAction.Ping, PayloadCodec.Utf8(""), cts.Token);
        Assert.StartsWith("Error:", PayloadCodec.Utf8(reply.Payload));

        var other = new RemoteAgent(new ClientOptions { Host = "127.0.0.1", Port = client.Port, TenantId = Tenant, ClientId = OtherClient, ClientSecret = "other-secret" });
        _ = other.RunForeverAsync(cts.Token);
        Assert.True(await Wait.UntilAsync(() => server.IsClientConnected(Tenant, OtherClient)));
        cts.Cancel();
    }

    [Fact]
    public async Task Agent_WithAWrongSecretOrAWrongPinnedFingerprint_IsNotConnected()
    {
        using var cts = new CancellationTokenSource();
        var (server, client, _) = StartMaster(cts.Token);
        _ = new RemoteAgent(new ClientOptions { Host = "127.0.0.1", Port = client.Port, TenantId = Tenant, ClientId = Client, ClientSecret = "wrong" }).RunForeverAsync(cts.Token);
        _ = new RemoteAgent(new ClientOptions { Host = "127.0.0.1", Port = client.Port, TenantId = Tenant, ClientId = OtherClient, ClientSecret = "other-secret", ServerCertificateSha256 = new string('A', 64) }).RunForeverAsync(cts.Token);

        Assert.False(await Wait.UntilAsync(() => server.IsClientConnected(Tenant, Client) || server.IsClientConnected(Tenant, OtherClient), 3));
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.SendCommandAsync(Tenant, Client, RemoteAction.Ping, PayloadCodec.Utf8(""), cts.Token));
        cts.Cancel();
    }
}
