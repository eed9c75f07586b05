/*
 * Holds the plain data types shared by the server and the gateway: configuration returned by the
 * startup scripts, pairs of an app and its database, proxy answers, and metrics. It also holds
 * small static helpers for error answers, tenant prefixes in urls and the host allowlist. Beyond
 * constructors and initial values, the only logic is in ResponseWriter, GatewayRouteRewriter and
 * UrlHelper.
 */
using System.Collections.Concurrent;
using AngelDB;
using AngelSQLServer.Cluster;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace AngelSQLServer;

/// <summary>What scripts/Start.csx returns: the admin API's user and password, and the urls.</summary>
public class AppConfig
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Urls { get; set; }
    public string? AdminUrls { get; set; }
    public int HttpsPort { get; set; }
    public List<Certificates>? Certificates { get; set; }
    public List<Data> IncludeDbPromts { get; set; } = new();
}

/// <summary>What scripts/GetCertificates.csx returns: the port and certificates the gateway listens with.</summary>
public class ServerWebConfig
{
    public string? AdminUrls { get; set; }
    public string? HttpUrls { get; set; }
    public int HttpsPort { get; set; }
    public List<Certificates>? Certificates { get; set; }
    public List<Data> IncludeDbPromts { get; set; } = new();
    public Promts Promts { get; set; }
    public DB DB { get; set; }
    public WebMetrics Metrics { get; set; } = new();
    public string? ProxyUrl { get; set; }
    public WatcherService Watcher { get; set; }
    public List<AngelWebApp> AngelApps { get; set; } = new();
    public ClusterListenConfig Cluster { get; set; } = new();
    public List<string> MasterDbServices { get; set; } = new();
}

public class Certificates
{
    public string Domain { get; set; } = "";
    public string Certificate { get; set; } = "";
    public string Password { get; set; } = "";
    public string Store { get; set; } = "";
    public string Key { get; set; } = "";
    public string Subject { get; set; } = "";
    public string PFX { get; set; } = "";
}

public class AngelSQLdBMessages
{
    public string Message { get; set; } = "";
    public string Message_date { get; set; } = "";
}

public class ProxyResponse
{
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    /// <summary>
    /// Header names are matched ignoring case, so "content-type" and "Content-Type" share one
    /// entry.
    /// </summary>
    public Dictionary<string, StringValues> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Data { get; set; } = [];
}

public static class ResponseWriter
{
    /// <summary>The error as JSON when fmt is JSON, else as "Error: ..." text.</summary>
    public static IResult Error(HttpContext context, string message, string fmt)
    {
        // The prefix is added only when absent, so "Error: x" and "x" both give "Error: x". fmt
        // must be exactly "JSON" for the {"Error": ...} form.
        string text = message.StartsWith("Error:") ? message : "Error: " + message;
        return fmt == "JSON" ? Results.Content(JsonConvert.SerializeObject(new { Error = text }), "application/json") : Results.Content(text, "text/plain");
    }
}

public static class GatewayRouteRewriter
{
    /// <summary>
    /// The check ignores case: with prefix "/--acme", "/api" becomes "/--acme/api", while
    /// "/--ACME/api" is returned unchanged.
    /// </summary>
    public static string AddTenantPrefix(string url, string prefix) =>
        url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? url : prefix + url;
}

public static class UrlHelper
{
    /// <summary>The client of a "/--{client}/..." path or URL, else "".</summary>
    public static string ExtractClient(string pathOrUrl)
    {
        // An absolute URL is reduced to its path; anything else is taken as a path already.
        string path = Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri) ? uri.AbsolutePath : pathOrUrl;
        string first = path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return first.StartsWith("--") ? first[2..] : "";
    }
}

public static class HostAllowlist
{
    public static bool UseConfigurationAuthority { get; set; }
    /// <summary>
    /// Host names are compared ignoring case.
    /// </summary>
    public static HashSet<string> AllowedHosts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public static Func<ILogger>? CreateLoggerFunc { get; set; }
}

public class Data
{
    public string IP { get; set; } = "";
    public string Port { get; set; } = "";
    public Promts Promts { get; set; } = new();
    public DB DB { get; set; }
}

public class AngelWebApp
{
    public AngelApp AngelApp { get; set; }
    public Data Database { get; set; }
    public GridRoundRobinHandler? Handler { get; set; }

    public AngelWebApp(AngelApp angelApp, Data database)
    {
        AngelApp = angelApp;
        Database = database;
    }

    /// <summary>
    /// With this constructor, AngelApp and Database stay null; with the other constructor, Handler
    /// does.
    /// </summary>
    public AngelWebApp(GridRoundRobinHandler handler) => Handler = handler;
}

public class GridRoundRobinHandler(ConcurrentDictionary<string, AngelApp> apps, DB db)
{
    public ConcurrentDictionary<string, AngelApp> Apps { get; } = apps;
    public DB DB { get; } = db;
}

public class AppsConfig
{
    public bool UseRoundRobin { get; set; }
    public List<GridApps> Apps { get; set; } = new();
}

public class GridApps
{
    public string Port { get; set; } = "";
    public string App { get; set; } = "";
    public string Status { get; set; } = "";
    public string _status { get; set; } = "";
    public string _volume { get; set; } = "";
}

public class WatcherService
{
    public Promts? Promts { get; }
    public DB? DB { get; }

    /// <summary>
    /// Each constructor sets only what it takes, and the other property stays null.
    /// </summary>
    public WatcherService(DB db) => DB = db;

    public WatcherService(Promts promts) => Promts = promts;

    public WatcherService(Promts promts, DB db)
    {
        Promts = promts;
        DB = db;
    }
}

public class Metrics { }

public class WebMetrics
{
    public HttpMetrics? Http { get; set; }
}

public class HttpMetrics
{
    public DateTime StartedAtUtc { get; set; }
    public long CurrentConnections;
    public long Requests;
    public long RequestsOther;
    public long CompletedRequests;
    public long NotImplementedRequests;
}
