// Stand-in for the maker's AngelRemote library (not served by any registry): a plain tunnel that
// carries commands between a master (RemoteServer) and the agents of client servers (RemoteAgent)
// over TCP with TLS. The frame format is this stand-in's own: a 4-byte length, then a JSON frame.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AngelRemote.Protocol;

namespace AngelRemote.Protocol
{
    /// <summary>The master's HttpGenericProxy, HttpUploadProxy, ClientDefaultApiPost and ClientProxyHttpRequest are the actions the agent registers under their other names.</summary>
    public enum RemoteAction
    {
        Ping,
        EchoMessage,
        Synchronize,
        SyncRemoteDb,
        QueryRemoteDb,
        QueryRemoteApi,
        LegacyQueryRemoteApi,
        AngelUpload,
        HttpProxyRequest,
        HttpUploadProxy = AngelUpload,
        HttpGenericProxy = HttpProxyRequest,
        ClientDefaultApiPost = QueryRemoteApi,
        ClientProxyHttpRequest = SyncRemoteDb
    }

    public static class PayloadCodec
    {
        public static ReadOnlyMemory<byte> Utf8(string text) => Encoding.UTF8.GetBytes(text ?? "");

        public static string Utf8(ReadOnlyMemory<byte> payload) => Encoding.UTF8.GetString(payload.Span);
    }

    public sealed class RemoteReply
    {
        public ReadOnlyMemory<byte> Payload { get; init; }
    }

    public sealed class ClusterHttpProxyRequest
    {
        public string Method { get; set; } = "GET";
        public string PathAndQuery { get; set; } = "/";
        public Dictionary<string, string> Headers { get; set; } = new();
        public string? BodyBase64 { get; set; }
    }

    public sealed class ClusterHttpProxyResponse
    {
        public int StatusCode { get; set; }
        public string ContentType { get; set; } = "";
        public Dictionary<string, string> Headers { get; set; } = new();
        public string? BodyBase64 { get; set; }
    }

    public sealed class ClusterUploadEnvelope
    {
        public string JsonString { get; set; } = "";
        public string FileName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public string? FileBase64 { get; set; }
    }

    internal sealed class Frame
    {
        public string Type { get; set; } = "";
        public long Id { get; set; }
        public RemoteAction Action { get; set; }
        public Guid TenantId { get; set; }
        public Guid ClientId { get; set; }
        public string? Secret { get; set; }
        public byte[]? Payload { get; set; }
    }

    /// <summary>One TLS connection; writes are serialized so replies and commands never interleave.</summary>
    internal sealed class Link(Stream stream)
    {
        private readonly SemaphoreSlim _write = new(1, 1);
        private readonly ConcurrentDictionary<long, TaskCompletionSource<byte[]>> _pending = new();
        private long _nextId;

        public async Task WriteAsync(Frame frame, CancellationToken ct)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(frame);
            await _write.WaitAsync(ct);
            try
            {
                await stream.WriteAsync(BitConverter.GetBytes(body.Length), ct);
                await stream.WriteAsync(body, ct);
                await stream.FlushAsync(ct);
            }
            finally
            {
                _write.Release();
            }
        }

        public async Task<Frame?> ReadAsync(CancellationToken ct)
        {
            var head = new byte[4];
            if (!await FillAsync(head, ct)) return null;
            var body = new byte[BitConverter.ToInt32(head)];
            if (!await FillAsync(body, ct)) return null;
            return JsonSerializer.Deserialize<Frame>(body);
        }

        private async Task<bool> FillAsync(byte[] buffer, CancellationToken ct)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = await stream.ReadAsync(buffer.AsMemory(read), ct)) == 0) return false;
            return true;
        }

        public async Task<byte[]> SendAsync(RemoteAction action, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            var id = Interlocked.Increment(ref _nextId);
            var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            try
            {
                await WriteAsync(new Frame { Type = "cmd", Id = id, Action = action, Payload = payload.ToArray() }, ct);
                using (ct.Register(() => reply.TrySetCanceled(ct)))
                    return await reply.Task;
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        public void Complete(Frame frame)
        {
            if (_pending.TryRemove(frame.Id, out var reply)) reply.TrySetResult(frame.Payload ?? []);
        }

        public void Fail()
        {
            foreach (var reply in _pending.Values) reply.TrySetException(new InvalidOperationException("La sesión del cliente se cerró."));
        }
    }
}

namespace AngelRemote.Server
{
    public sealed class TenantOptions
    {
        public string Name { get; set; } = "";
        public Dictionary<Guid, string> Clients { get; set; } = new();
    }

    public sealed class TunnelOptions { }

    public sealed class ServerOptions
    {
        public int Port { get; set; }
        public string CertificatePath { get; set; } = "";
        public string CertificatePassword { get; set; } = "";
        public Dictionary<Guid, TenantOptions> Tenants { get; set; } = new();
        public List<TunnelOptions> Tunnels { get; set; } = new();

        /// <summary>Asked for a tenant and client that Tenants does not hold: (accepted, secret, name).</summary>
        [JsonIgnore]
        public Func<Guid, Guid, (bool, string?, string?)>? ClientAuthenticator { get; set; }
    }

    public static class CertificateFactory
    {
        /// <summary>The PFX at path, or a new self-signed certificate saved there as PFX.</summary>
        public static X509Certificate2 LoadOrCreate(string path, string password)
        {
            if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, password);
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=AngelSQLServer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            var pfx = created.Export(X509ContentType.Pfx, password);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, password);
        }

        public static string Sha256Fingerprint(X509Certificate2 certificate) => certificate.GetCertHashString(HashAlgorithmName.SHA256);
    }

    public sealed class RemoteServer(ServerOptions options, X509Certificate2 certificate)
    {
        private readonly ConcurrentDictionary<(Guid, Guid), Link> _sessions = new();

        public async Task RunAsync(CancellationToken ct)
        {
            var listener = new TcpListener(IPAddress.Any, options.Port);
            listener.Start();
            try
            {
                while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(ct), ct);
            }
            finally
            {
                listener.Stop();
            }
        }

        private async Task ServeAsync(TcpClient tcp, CancellationToken ct)
        {
            (Guid, Guid) key = default;
            Link? session = null;
            using (tcp)
            {
                try
                {
                    using var ssl = new SslStream(tcp.GetStream());
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, ct);
                    var link = new Link(ssl);
                    var hello = await link.ReadAsync(ct);
                    if (hello?.Type != "auth" || !Accepts(hello))
                    {
                        await link.WriteAsync(new Frame { Type = "denied" }, ct);
                        return;
                    }
                    await link.WriteAsync(new Frame { Type = "welcome" }, ct);
                    key = (hello.TenantId, hello.ClientId);
                    session = _sessions[key] = link;
                    while (await link.ReadAsync(ct) is { } frame)
                        if (frame.Type == "reply") link.Complete(frame);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    Console.WriteLine($"[AngelRemote Server] {ex.Message}");
                }
                catch (Exception) { }
                finally
                {
                    if (session != null)
                    {
                        _sessions.TryRemove(KeyValuePair.Create(key, session));
                        session.Fail();
                    }
                }
            }
        }

        private bool Accepts(Frame hello)
        {
            if (options.Tenants != null && options.Tenants.TryGetValue(hello.TenantId, out var tenant) &&
                tenant.Clients != null && tenant.Clients.TryGetValue(hello.ClientId, out var secret) && secret == hello.Secret)
                return true;
            var (accepted, knownSecret, _) = options.ClientAuthenticator?.Invoke(hello.TenantId, hello.ClientId) ?? (false, null, null);
            return accepted && knownSecret == hello.Secret;
        }

        public bool IsClientConnected(Guid tenantId, Guid clientId) => _sessions.ContainsKey((tenantId, clientId));

        /// <summary>Sends the command to that client's agent and returns its reply; throws InvalidOperationException when it has no session.</summary>
        public async Task<RemoteReply> SendCommandAsync(Guid tenantId, Guid clientId, RemoteAction action, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
        {
            if (!_sessions.TryGetValue((tenantId, clientId), out var session))
                throw new InvalidOperationException($"El cliente {clientId} no tiene una sesión activa.");
            return new RemoteReply { Payload = await session.SendAsync(action, payload, ct) };
        }
    }
}

namespace AngelRemote.Client
{
    public sealed class ClientOptions
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public Guid TenantId { get; set; }
        public Guid ClientId { get; set; }
        public string ClientSecret { get; set; } = "";
        public string ServerCertificateSha256 { get; set; } = "";
        public string LocalTargetUrl { get; set; } = "";
    }

    public sealed class RemoteAgent(ClientOptions options)
    {
        private readonly ConcurrentDictionary<RemoteAction, Func<ReadOnlyMemory<byte>, CancellationToken, Task<ReadOnlyMemory<byte>>>> _handlers = new();

        public void Register(RemoteAction action, Func<ReadOnlyMemory<byte>, CancellationToken, Task<ReadOnlyMemory<byte>>> handler) => _handlers[action] = handler;

        /// <summary>Connects, answers commands, and connects again after a drop until cancelled.</summary>
        public async Task RunForeverAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    Console.WriteLine($"[AngelRemote Agent] {options.Host}:{options.Port}: {ex.Message}");
                }
                catch (Exception) { }
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { }
            }
        }

        private async Task RunOnceAsync(CancellationToken ct)
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(options.Host, options.Port, ct);
            using var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = options.Host,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    string.IsNullOrWhiteSpace(options.ServerCertificateSha256) ||
                    certificate != null && Normalize(certificate.GetCertHashString(HashAlgorithmName.SHA256)) == Normalize(options.ServerCertificateSha256)
            }, ct);
            var link = new Link(ssl);
            await link.WriteAsync(new Frame { Type = "auth", TenantId = options.TenantId, ClientId = options.ClientId, Secret = options.ClientSecret }, ct);
            if ((await link.ReadAsync(ct))?.Type != "welcome")
                throw new InvalidOperationException("El master rechazó las credenciales del cliente.");
            while (await link.ReadAsync(ct) is { } frame)
                if (frame.Type == "cmd") _ = AnswerAsync(link, frame, ct);
        }

        private async Task AnswerAsync(Link link, Frame command, CancellationToken ct)
        {
            ReadOnlyMemory<byte> reply;
            try
            {
                reply = _handlers.TryGetValue(command.Action, out var handler)
                    ? await handler(command.Payload ?? [], ct)
                    : PayloadCodec.Utf8($"Error: No hay un manejador para la acción {command.Action}.");
            }
            catch (Exception ex)
            {
                reply = PayloadCodec.Utf8("Error: " + ex.Message);
            }
            try
            {
                await link.WriteAsync(new Frame { Type = "reply", Id = command.Id, Payload = reply.ToArray() }, ct);
            }
            catch (Exception) { }
        }

        private static string Normalize(string fingerprint) => fingerprint.Replace(":", "").Replace("-", "").Trim().ToUpperInvariant();
    }
}
