/*
 * Handles the gateway's side of requests. HandleGatewayCommand answers text and JSON commands, and
 * ServeWwwRootWithProxyAsync serves files of a local wwwroot or forwards them to a proxy url.
 * ResolveRemoteResource forwards a tenant's request either to a local app over HTTP or to a
 * connected cluster client over the tunnel, trying each listed client until one gives a
 * ProxyResponse with Success. The static fields hold state shared across requests, such as the
 * apps by name, the connections database used by the message queries and the cluster path, and a
 * single HttpClient.
 */
using System.Collections.Concurrent;
using System.Text;
using AngelDB;
using AngelRemote.Protocol;
using AngelSQLServer;
using AngelSQLServer.Cluster;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;

public partial class Program
{
    internal static DB connections;
    internal static ConcurrentDictionary<string, AngelApp> apps = new();
    internal static WebApplication app;
    internal static AdminApps adminApps;
    internal static int garbage_count;
    internal static ConcurrentDictionary<string, DateTime> _nodeCooldowns = new();
    internal static ConcurrentDictionary<string, int> _domainRRIndexes = new();
    /// <summary>
    /// One HttpClient serves every forward to a local app, so its connection pool is reused across
    /// requests.
    /// </summary>
    private static readonly HttpClient _gatewayHttpClient = new();

    /// <summary>The resources embedded in this program (htmldoc/NotFound.csx).</summary>
    internal static class EmbeddedResources
    {
        internal static string? ReadManifestResource(string name)
        {
            using var stream = typeof(Program).Assembly.GetManifestResourceStream(name);
            // A resource name that is not embedded gives null rather than an exception.
            return stream == null ? null : new StreamReader(stream).ReadToEnd();
        }
    }

    /// <summary>
    /// POST /API: a JSON body is the admin API (CustomCommand); INFO answers the version and date,
    /// INFO CONNECTIONS the registered connections; a leading CMD is skipped.
    /// </summary>
    internal static async Task<IResult> HandleGatewayCommand(HttpContext context, string command, string targetResource, string body, DB db, ConcurrentDictionary<string, AngelApp> apps, string fmt)
    {
        // A body starting with { goes to the admin API whatever the command is, before any other
        // check.
        if (body.TrimStart().StartsWith("{"))
            return Answer(await new Program().CustomCommand(body), fmt);

        if (command == "CMD")
        {
            // The first three characters (the word CMD) are cut off, and the first two words of
            // the rest, upper-cased, become command and target. For "CMD info connections" the
            // call below gets INFO and CONNECTIONS.
            string rest = body.Trim()[3..].Trim();
            var parts = rest.Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return await HandleGatewayCommand(context, parts.Length > 0 ? parts[0].ToUpper() : "", parts.Length > 1 ? parts[1].ToUpper() : "", rest, db, apps, fmt);
        }

        if (command == "INFO" && targetResource == "CONNECTIONS")
            return Answer(db.Prompt("SELECT * FROM connections ORDER BY timestamp DESC"), fmt);

        if (command == "INFO" && targetResource == "")
        {
            string version = db.Prompt("VAR ANGELSQLSERVER_VERSION");
            string date = db.Prompt("VAR ANGELSQLSERVER_VERSION_DATE");
            return fmt == "JSON"
                ? Results.Content(JsonConvert.SerializeObject(new { Version = version, VersionDate = date }), "application/json")
                : Results.Content($"AngelSQLServer Version {version} {date}", "text/plain");
        }

        return ResponseWriter.Error(context, $"Unknown command: {body.Trim()}", fmt);

        // Outside JSON mode the text is sent as plain text. In JSON mode, text that already starts
        // like JSON passes through, and anything else, such as "Ok.", is wrapped as {"Result":
        // ...}.
        static IResult Answer(string text, string fmt) => fmt != "JSON"
            ? Results.Content(text, "text/plain")
            : text.StartsWith("{") || text.StartsWith("[") ? Results.Content(text, "application/json") : Results.Content(JsonConvert.SerializeObject(new { Result = text }), "application/json");
    }

    internal static string GetMessages() =>
        connections.Prompt("SELECT * FROM AngelSQLdBMessages ORDER BY timestamp DESC LIMIT 100");

    /// <summary>
    /// A timestamp that is not a whole number is compared as 0.
    /// </summary>
    internal static string GetMessagesByTimestamp(string timestamp) =>
        connections.Query("SELECT * FROM AngelSQLdBMessages WHERE timestamp > @timestamp ORDER BY timestamp", new { timestamp = long.TryParse(timestamp, out var ts) ? ts : 0 });

    /// <summary>The url of app appName in directory: the first of its settings' urls (an https one when https), else the configured urls.</summary>
    static string GetServerProd(string directory, string appName, AppConfig appConfig, bool https)
    {
        string settingsFile = Path.Combine(directory, appName, "config", "settings.json");
        string urls = File.Exists(settingsFile) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsFile))?.GetValueOrDefault("urls") ?? "" : "";
        var list = (string.IsNullOrWhiteSpace(urls) ? appConfig.Urls ?? "http://localhost:5000" : urls).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return list.FirstOrDefault(u => !https || u.StartsWith("https", StringComparison.OrdinalIgnoreCase)) ?? list[0];
    }

    /// <summary>A file of the wwwroot folder, else the request handed to webConfig.ProxyUrl, else 404.</summary>
    static async Task<IResult> ServeWwwRootWithProxyAsync(string pathAndQuery, HttpContext context, ServerWebConfig webConfig, ConcurrentDictionary<string, AngelApp> apps, DB db, ClusterHostedService? clusterService)
    {
        // The wwwroot next to the program comes first; the one in the working directory is used
        // only when that folder is absent.
        string wwwrootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
        if (!Directory.Exists(wwwrootPath))
            wwwrootPath = Path.Combine(Environment.CurrentDirectory, "wwwroot");

        // The file is looked up from the request path alone, while the proxy below gets
        // pathAndQuery.
        string physicalPath = Path.GetFullPath(Path.Combine(wwwrootPath, (context.Request.Path.Value ?? "").TrimStart('/')));
        // The full path must lie under the wwwroot folder, so a path that climbs out with .. is
        // not served from disk and falls through to the proxy or a 404.
        if (physicalPath.StartsWith(Path.GetFullPath(wwwrootPath) + Path.DirectorySeparatorChar) && File.Exists(physicalPath))
            return Results.File(physicalPath, new FileExtensionContentTypeProvider().TryGetContentType(physicalPath, out var contentType) ? contentType : "application/octet-stream");

        if (!string.IsNullOrWhiteSpace(webConfig.ProxyUrl))
            return await ProxyToLocalAppAsync(webConfig.ProxyUrl, pathAndQuery, "", context);

        return Results.NotFound();
    }

    /// <summary>
    /// The request for cliente (each member of a comma-separated list in turn) answered by its local
    /// app over HTTP, else by its cluster client over the tunnel; Success is false when nothing
    /// could answer. With fromContent, the given content as an HTML page.
    /// </summary>
    internal static ProxyResponse ResolveRemoteResource(HttpContext context, bool fromContent, string? cliente, string? path, string? content)
    {
        if (fromContent)
            return new ProxyResponse { Success = true, StatusCode = StatusCodes.Status200OK, Headers = { ["Content-Type"] = "text/html; charset=utf-8" }, Data = Encoding.UTF8.GetBytes(content ?? "") };

        path ??= "/";
        // The tenant prefix, "/--name" tried before "/name", is cut once when it is the whole path
        // or a whole first segment. For cliente "acme", "/--acme/api/x" gives "/api/x" and
        // "/--acme" gives "", which becomes "/", but "/acmex/y" is left unchanged.
        foreach (var prefix in new[] { $"/--{cliente}", $"/{cliente}" })
            if (path.Equals(prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                path = path[prefix.Length..];
                break;
            }
        string pathAndQuery = (path == "" ? "/" : path) + context.Request.QueryString.Value;

        // The body is read into memory once, because each client tried below sends it again.
        using var buffer = new MemoryStream();
        context.Request.Body.CopyToAsync(buffer, context.RequestAborted).GetAwaiter().GetResult();
        byte[] body = buffer.ToArray();

        // Names are tried in order and the first Success wins. A name with a local app is
        // forwarded over HTTP; any other goes to the cluster.
        foreach (var name in (cliente ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var response = FindLocalTenantBaseUrl(name, apps) is { } baseUrl
                ? ResolveFromLocalApp(context, baseUrl + pathAndQuery, body)
                : ResolveFromClusterClient(context, name, pathAndQuery, body);
            if (response.Success) return response;
        }
        // When no name answered, a 404 is returned with Success still false.
        return new ProxyResponse { StatusCode = StatusCodes.Status404NotFound };
    }

    static ProxyResponse ResolveFromLocalApp(HttpContext context, string url, byte[] body)
    {
        var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), url);
        // Content-Type is carried only when there is a body, and it is set on the content, because
        // the request header collection does not take content headers.
        if (body.Length > 0)
        {
            request.Content = new ByteArrayContent(body);
            if (!string.IsNullOrEmpty(context.Request.ContentType))
                request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
        }
        // Host is left out, so HttpClient sets it from the target url; other Content- headers are
        // dropped.
        foreach (var header in context.Request.Headers)
            if (!header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) && !header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());

        try
        {
            using var res = _gatewayHttpClient.SendAsync(request, context.RequestAborted).GetAwaiter().GetResult();
            var response = new ProxyResponse { Success = true, StatusCode = (int)res.StatusCode, Data = res.Content.ReadAsByteArrayAsync(context.RequestAborted).GetAwaiter().GetResult() };
            // Response and content headers are merged into one dictionary; a name present in both
            // keeps the content value.
            foreach (var header in res.Headers.Concat(res.Content.Headers))
                response.Headers[header.Key] = header.Value.ToArray();
            return response;
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException becomes an unsuccessful answer, which lets the caller try
            // the next name. Other exceptions, cancellation among them, propagate.
            return new ProxyResponse();
        }
    }

    static ProxyResponse ResolveFromClusterClient(HttpContext context, string cliente, string pathAndQuery, byte[] body)
    {
        // A resolution error, no running cluster server, or a client that is not connected each
        // give an unsuccessful answer without sending anything.
        var (tenantId, clientId, error, _) = ResolveGatewayClientWithInfo(cliente, connections);
        var server = ClusterHostedService.Instance?.Server;
        if (!string.IsNullOrEmpty(error) || server == null || !server.IsClientConnected(tenantId, clientId))
            return new ProxyResponse();

        var proxyRequest = new ClusterHttpProxyRequest
        {
            Method = context.Request.Method,
            PathAndQuery = pathAndQuery,
            Headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
            BodyBase64 = body.Length > 0 ? Convert.ToBase64String(body) : null
        };
        // The request travels as UTF-8 JSON with the HttpGenericProxy action, and the thread
        // blocks until the client replies.
        var reply = server.SendCommandAsync(tenantId, clientId, RemoteAction.HttpGenericProxy, PayloadCodec.Utf8(System.Text.Json.JsonSerializer.Serialize(proxyRequest)), context.RequestAborted).GetAwaiter().GetResult();
        var proxyResponse = System.Text.Json.JsonSerializer.Deserialize<ClusterHttpProxyResponse>(PayloadCodec.Utf8(reply.Payload));
        if (proxyResponse == null)
            return new ProxyResponse();

        // Of the client's answer, only Content-Type (defaulting to HTML) and, below, Location are
        // copied as headers; an empty BodyBase64 gives an empty body.
        var response = new ProxyResponse
        {
            Success = true,
            StatusCode = proxyResponse.StatusCode,
            Headers = { ["Content-Type"] = string.IsNullOrWhiteSpace(proxyResponse.ContentType) ? "text/html; charset=utf-8" : proxyResponse.ContentType },
            Data = string.IsNullOrEmpty(proxyResponse.BodyBase64) ? [] : Convert.FromBase64String(proxyResponse.BodyBase64)
        };
        if (proxyResponse.Headers != null && proxyResponse.Headers.TryGetValue("Location", out var location))
            response.Headers["Location"] = location;
        return response;
    }
}
