/*
 * Runs the server's periodic maintenance and routes HTTP traffic for remote tenant clients. A
 * background loop visits each running application every ten seconds to run its worker, expire keys
 * and drop abandoned connections, and it forces a garbage collection every twenty-one passes.
 * Uploads and general requests for a named client are resolved to a tenant and client id. They are
 * then sent through the cluster master as serialized JSON over the tunnel, or proxied to a local
 * tenant web server when the client cannot be resolved or is offline. A comma-separated client
 * name is treated as a pool: requests rotate over its members, failing members get a thirty-second
 * cooldown in a shared dictionary, and the next member is tried.
 */
using AngelDB;
using AngelSQLServer;
using AngelSQLServer.Cluster;
using AngelRemote.Protocol;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using Monitor = AngelDB.Monitor;
public partial class Program
{

    /// <summary>
    /// Never returns, because it loops forever and awaits ten seconds between passes, so awaiting
    /// it would block the caller indefinitely.
    /// </summary>
    static async System.Threading.Tasks.Task RunMaintenanceLoop() //Garbage collector and running cron jobs.
    {
        while (true)
        {
            // Counts passes. With the check below, a collection runs on the 21st pass and the
            // counter restarts from 0, so it happens about every 210 seconds plus the time the
            // work itself takes.
            garbage_count++;
            string result = "";

            // Only running applications get maintenance. Each step reports failure through a
            // returned string starting with "Error:" rather than an exception, and a failing step
            // is logged in red without stopping the next step or the next app.
            foreach (var app in apps.Values)
            {
                if (app.IsRunning)
                {
                    result = app.RunWorker();
                    if (result.StartsWith("Error:"))
                        Monitor.ShowLine("Error in RunWorker() application " + app.App_name + ": " + result, ConsoleColor.Red);


                    result = app.RemoveExpiredKeys();
                    if (result.StartsWith("Error:"))
                        Monitor.ShowLine("Error in RemoveExpiredKeys() application " + app.App_name + ": " + result, ConsoleColor.Red);


                    result = app.RemoveAvandonedConnections();
                    if (result.StartsWith("Error:"))
                        Monitor.ShowLine("Error in RemoveAvandonedConnections() application " + app.App_name + ": " + result, ConsoleColor.Red);
                }
            }


            // The delay comes after the work, so the first maintenance pass runs immediately at
            // startup.
            await System.Threading.Tasks.Task.Delay(10000);

            if (garbage_count > 20)
            {
                garbage_count = 0;
                try
                {
                    // The forced collection and finalizer wait are wrapped so a failure is logged
                    // instead of ending the loop.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    Monitor.ShowLine("Error during garbage collection: " + ex.Message, ConsoleColor.Red);
                }
            }
        }
    }
    /// <summary>
    /// Forwards a multipart upload to a remote client. If the name cannot be resolved, or the
    /// client is not connected, the request is proxied to the tenant's local web server at
    /// /AngelUpload when FindLocalTenantBaseUrl finds one. Otherwise an "Error:" text is returned.
    /// Errors go out as plain-text 200 responses, not HTTP error codes.
    /// </summary>
    internal static async System.Threading.Tasks.Task<IResult> HandleRemoteUpload(string cliente, HttpContext context, ClusterHostedService? clusterService, AngelDB.DB db, ConcurrentDictionary<string, AngelApp> apps)
    {
        var (tenantId, clientId, err, cachedInfo) = ResolveGatewayClientWithInfo(cliente, db);
        if (!string.IsNullOrEmpty(err))
        {
            string? targetWebServer = FindLocalTenantBaseUrl(cliente, apps);
            if (!string.IsNullOrEmpty(targetWebServer))
            {
                return await ProxyToLocalAppAsync(targetWebServer, "/AngelUpload", cliente, context);
            }
            return Results.Content(err, "text/plain");
        }

        // Connection is checked per tenant and client id on the cluster master; a missing cluster
        // service or server counts as offline.
        bool isOnline = clusterService?.Server != null && clusterService.Server.IsClientConnected(tenantId, clientId);
        if (!isOnline)
        {
            string? targetWebServer = FindLocalTenantBaseUrl(cliente, apps);
            if (!string.IsNullOrEmpty(targetWebServer))
            {
                return await ProxyToLocalAppAsync(targetWebServer, "/AngelUpload", cliente, context);
            }
            return Results.Content($"Error: El cliente remoto '{cliente}' no tiene una sesión de conexión activa en este momento vía AngelRemote.\n\nRazón: El nodo cliente no está conectado por túnel TCP TLS al Master.\nAcción: Inicia la aplicación o servicio cliente con el archivo cluster_{cliente}.json apuntando a este servidor.", "text/plain");
        }

        // After this return, clusterService and its Server are known to be non-null for the send
        // below.
        if (clusterService?.Server == null)
        {
            return Results.Content("Error: El servidor Master de clúster no está activo.", "text/plain");
        }

        try
        {
            // The limit must be raised before the form is read, because ASP.NET Core rejects
            // changes once the body has started reading. The 100,000,000-byte limit applies to
            // this request only, and the null-forgiving operator assumes the server supplies this
            // feature.
            context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = 100_000_000;
            var form = await context.Request.ReadFormAsync();
            // Only the first file is forwarded. The "jSonString" form field travels with it and
            // defaults to an empty string.
            var file = form.Files.FirstOrDefault();
            var jSonString = form["jSonString"].FirstOrDefault() ?? "";

            var envelope = new ClusterUploadEnvelope
            {
                JsonString = jSonString,
                FileName = file?.FileName ?? "",
                ContentType = file?.ContentType ?? ""
            };

            // A missing or empty file leaves FileBase64 unset. Base64 grows the payload by a third
            // (3 bytes become 4 characters), and the file is held in memory as bytes and as text
            // before sending.
            if (file != null && file.Length > 0)
            {
                using var ms = new System.IO.MemoryStream();
                await file.CopyToAsync(ms);
                envelope.FileBase64 = Convert.ToBase64String(ms.ToArray());
            }

            string envelopeJson = JsonSerializer.Serialize(envelope);

            // The envelope travels as UTF-8 JSON. The call is tied to RequestAborted, so a browser
            // disconnect cancels the wait, and the reply payload is returned unchanged as JSON.
            var resp = await clusterService.Server.SendCommandAsync(
                tenantId, clientId, RemoteAction.HttpUploadProxy, PayloadCodec.Utf8(envelopeJson),
                context.RequestAborted);

            string jsonResult = PayloadCodec.Utf8(resp.Payload);
            return Results.Content(jsonResult, "application/json");
        }
        catch (InvalidOperationException)
        {
            return Results.Content($"Error: El cliente '{cliente}' no tiene una sesión de conexión activa en este momento.", "text/plain");
        }
        catch (Exception ex)
        {
            return Results.Content($"Error: Fallo al subir archivo al cliente '{cliente}': {ex.Message}", "text/plain");
        }
    }

    /// <summary>
    /// Admin-port requests get files from wwwroot. Otherwise a comma-separated cliente is balanced
    /// by calling this method again for each member; members are split on commas, so those inner
    /// calls take the single-client path. A single client is proxied to a local web server, served
    /// by ServeWwwRootWithProxyAsync, or sent over the tunnel with its response rewritten for the
    /// "--cliente" prefix.
    /// </summary>
    static async System.Threading.Tasks.Task<IResult> HandleRemoteClientRequest(string cliente, string subpath, HttpContext context, ClusterHostedService? clusterService,
        AngelDB.DB db, ServerWebConfig webConfig, ConcurrentDictionary<string, AngelApp> apps)
    {
        // Port 4428 counts as the admin port whether it is the socket's local port or the port
        // named in the Host header.
        bool isAdminPort = context.Connection.LocalPort == 4428 || context.Request.Host.Port == 4428;

        // Resolve physical wwwroot folder
        string wwwrootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
        // Prefers wwwroot beside the executable and falls back to the working directory; the
        // fallback's existence is only tested later through File.Exists.
        if (!Directory.Exists(wwwrootPath))
        {
            wwwrootPath = Path.Combine(Environment.CurrentDirectory, "wwwroot");
        }

        string pathOnly = context.Request.Path.Value?.TrimStart('/') ?? "";
        // The full request path, not subpath, is mapped onto wwwroot. GetFullPath collapses ".."
        // segments, so the prefix test below sees where the path really lands.
        string physicalPath = Path.GetFullPath(Path.Combine(wwwrootPath, pathOnly.Replace('/', Path.DirectorySeparatorChar)));

        if (isAdminPort)
        {
            // Local Admin Server on Port 4428: Continue serving static files
            var contentTypeProvider = new FileExtensionContentTypeProvider();
            // A file is served only when its resolved path lies under wwwroot and exists. An empty
            // path, a directory or anything outside falls back to index.html.
            if (!string.IsNullOrEmpty(pathOnly) && physicalPath.StartsWith(Path.GetFullPath(wwwrootPath) + Path.DirectorySeparatorChar) && File.Exists(physicalPath))
            {
                if (!contentTypeProvider.TryGetContentType(physicalPath, out var contentType))
                {
                    // Unknown extensions fall back to octet-stream; the provider already maps
                    // ".html" itself.
                    contentType = physicalPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                        ? "text/html; charset=utf-8" : "application/octet-stream";
                }
                return Results.File(physicalPath, contentType);
            }
            else
            {
                string indexPath = Path.Combine(wwwrootPath, "index.html");
                if (File.Exists(indexPath))
                {
                    return Results.File(indexPath, "text/html; charset=utf-8");
                }
                return Results.Content("Error: No se encontró wwwroot/index.html en el servidor de administración.", "text/plain");
            }
        }
        else
        {
            // Custom Customer App Stub Port: Forward everything to remote clients!

            // --- SOPORTE PARA BALANCEO DE CARGA: Dominios Virtuales que mapean a una sola ruta física ---
            if (!string.IsNullOrWhiteSpace(cliente) && cliente.Contains(','))
            {
                // Example: "A, B,,C" becomes [A, B, C]. A name like "A," yields one entry, skips
                // balancing and reaches the single-client path with the comma still in it.
                var routesList = cliente.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(c => c.Trim())
                                        .Where(c => !string.IsNullOrEmpty(c))
                                        .ToList();

                if (routesList.Count > 1)
                {
                    // 1. Filtrar rutas de clientes que no estén en cooldown
                    var now = DateTime.UtcNow;
                    // A node is active when it has no cooldown entry or its time has passed.
                    // _nodeCooldowns is shared across requests and pools, so a node that fails
                    // under one pool is skipped in the others too.
                    var activeRoutes = routesList.Where(t =>
                        !_nodeCooldowns.TryGetValue(t, out var nodeCooldown) || nodeCooldown < now).ToList();

                    // 2. Si todos están en cooldown, reintentamos todos (mejor esfuerzo de balanceo)
                    if (activeRoutes.Count == 0)
                    {
                        activeRoutes = routesList;
                    }

                    // 3. Selección consecutiva de rotación de colas con desempeño y balance asegurado
                    int currentRRVal = _domainRRIndexes.AddOrUpdate(cliente, 0, (k, oldVal) => (oldVal + 1) % 1000000);
                    int startIdx = Math.Abs(currentRRVal) % activeRoutes.Count;

                    // 4. Reordenar con rotación circular de activas, seguidas de las cooldown como fallback extremo
                    var orderedAttempts = new List<string>();
                    for (int i = 0; i < activeRoutes.Count; i++)
                    {
                        orderedAttempts.Add(activeRoutes[(startIdx + i) % activeRoutes.Count]);
                    }
                    // Cooling routes go last so they are still tried when every active route
                    // fails. When all routes were cooling, activeRoutes already holds them all and
                    // nothing is added.
                    foreach (var n in routesList)
                    {
                        if (!orderedAttempts.Contains(n)) orderedAttempts.Add(n);
                    }

                    // --- Tomamos un respaldo seguro del cuerpo de la solicitud (Body) para soportar reintentos ---
                    byte[]? cachedBodyBytes = null;
                    // The body is read once into memory because each inner attempt consumes the
                    // request stream. The condition holds for most readable bodies even without a
                    // Content-Length.
                    if (context.Request.ContentLength > 0 || (context.Request.Body != null && context.Request.Body.CanRead))
                    {
                        using var ms = new MemoryStream();
                        await context.Request.Body.CopyToAsync(ms, context.RequestAborted);
                        cachedBodyBytes = ms.ToArray();
                    }

                    // --- Iteración en cascada de fallos y de colas para el Dominio Virtual con reemplazo de Body seguro ---
                    var attemptErrors = new List<string>();
                    foreach (var singleClient in orderedAttempts)
                    {
                        try
                        {
                            if (cachedBodyBytes != null)
                            {
                                // Each attempt gets a fresh stream positioned at the start of the
                                // cached bytes.
                                context.Request.Body = new MemoryStream(cachedBodyBytes);
                            }

                            var res = await HandleRemoteClientRequest(singleClient, subpath, context, clusterService, db, webConfig, apps);

                            bool isRespFailure = false;
                            // Only plain-text results are inspected. File, byte or other results
                            // from an attempt are returned as they are, whatever their status
                            // code.
                            if (res is Microsoft.AspNetCore.Http.HttpResults.ContentHttpResult contentInfo)
                            {
                                string? content = contentInfo.ResponseContent;
                                if (!string.IsNullOrEmpty(content) && content.StartsWith("Error:"))
                                {
                                    // Failover depends on these exact phrases in the error texts
                                    // produced below and in ResolveGatewayClientWithInfo. If that wording
                                    // changes, failed nodes are returned to the caller instead of
                                    // being skipped. Any other "Error:" result is returned without
                                    // trying the next node.
                                    if (content.Contains("no tiene una sesión de conexión activa") ||
                                        content.Contains("no se encuentra registrado") ||
                                        content.Contains("Fallo al comunicarse") ||
                                        content.Contains("desactivado"))
                                    {
                                        isRespFailure = true;
                                    }
                                }
                            }

                            if (isRespFailure)
                            {
                                // A failed node is skipped for 30 seconds by later requests, while
                                // this loop still tries the remaining nodes.
                                _nodeCooldowns[singleClient] = DateTime.UtcNow.AddSeconds(30);
                                attemptErrors.Add($"{singleClient}: {((Microsoft.AspNetCore.Http.HttpResults.ContentHttpResult)res).ResponseContent}");
                                Console.WriteLine($"[ClusterLoadBalancer] Cliente/Nodo '{singleClient}' no disponible, conmutando...");
                                continue;
                            }

                            return res;
                        }
                        catch (Exception exAttempt)
                        {
                            _nodeCooldowns[singleClient] = DateTime.UtcNow.AddSeconds(30);
                            attemptErrors.Add($"{singleClient}: {exAttempt.Message}");
                            Console.WriteLine($"[ClusterLoadBalancer] Excepción en nodo '{singleClient}': {exAttempt.Message}, conmutando...");
                        }
                    }

                    // Reached only when every attempt failed; each detail reads "node: message",
                    // and the details are joined with " | ".
                    return Results.Content($"Error: Todos los clientes/nodos de balanceo fallaron para '{cliente}'. Detalles: [{string.Join(" | ", attemptErrors)}]", "text/plain");
                }
            }

            var (tenantId, clientId, err, cachedInfo) = ResolveGatewayClientWithInfo(cliente, db);
            if (!string.IsNullOrEmpty(err))
            {
                string? targetWebServer = FindLocalTenantBaseUrl(cliente, apps);
                if (!string.IsNullOrEmpty(targetWebServer))
                {
                    // Example: a subpath of "" or "/" maps to "/index.html", and "app/x" maps to
                    // "/app/x"; the request query is then appended.
                    string targetPath = string.IsNullOrWhiteSpace(subpath) || subpath == "/" ? "/index.html" : "/" + subpath.TrimStart('/');
                    return await ProxyToLocalAppAsync(targetWebServer, targetPath + context.Request.QueryString.Value, cliente, context);
                }

                // This is always true here, because the admin port returned earlier. Unresolved
                // clients without a web server go to ServeWwwRootWithProxyAsync with the full original path
                // and query.
                if (!isAdminPort)
                {
                    var pathWithClient = (context.Request.Path.Value ?? "/") + context.Request.QueryString.Value;
                    return await ServeWwwRootWithProxyAsync(pathWithClient, context, webConfig, apps, db, clusterService);
                }

                return Results.Content(err, "text/plain");
            }

            //Path and query handling
            // If the subpath already contains a question mark, it is a full path and query
            string targetPathAndQuery;
            if (!string.IsNullOrEmpty(subpath) && subpath.Contains("?"))
            {
                targetPathAndQuery = subpath.StartsWith("/") ? subpath : "/" + subpath;
            }
            else
            {
                // Example: subpath "api/list" with query "?p=2" gives "/api/list?p=2", and an
                // empty subpath gives "/index.html?p=2". A subpath that already holds "?" ignores
                // the request query.
                string basePath = string.IsNullOrWhiteSpace(subpath) || subpath == "/" ? "/index.html" : "/" + subpath.TrimStart('/');
                var query = context.Request.QueryString.Value ?? "";
                targetPathAndQuery = basePath + query;
            }
            // The rewritten path is used both by the offline local proxy and by the tunnel
            // request.
            targetPathAndQuery = RewriteInjectedAssetRequestPath(targetPathAndQuery, cliente, apps);

            // Uses the same online rule as the upload handler. When offline, it prefers the local
            // tenant web server; otherwise it returns a text that the failover treats as a node
            // failure.
            bool isOnline = clusterService?.Server != null && clusterService.Server.IsClientConnected(tenantId, clientId);
            if (!isOnline)
            {
                string? targetWebServerOffline = FindLocalTenantBaseUrl(cliente, apps);
                if (!string.IsNullOrEmpty(targetWebServerOffline))
                {
                    return await ProxyToLocalAppAsync(targetWebServerOffline, targetPathAndQuery, cliente, context);
                }
                return Results.Content($"Error: El cliente remoto '{cliente}' no tiene una sesión de conexión activa en este momento vía AngelRemote.\n\nRazón: El nodo cliente no está conectado por túnel TCP TLS al Master.\nAcción: Inicia la aplicación o servicio cliente con el archivo cluster_{cliente}.json apuntando a este servidor.", "text/plain");
            }

            if (clusterService?.Server == null)
            {
                return Results.Content("Error: El servidor Master de clúster no está activo.", "text/plain");
            }


            var proxyReq = new ClusterHttpProxyRequest
            {
                Method = context.Request.Method ?? "GET",
                PathAndQuery = targetPathAndQuery
            };

            // Every incoming header is copied, including Host and Content-Length; multi-value
            // headers are joined with commas by StringValues.ToString.
            foreach (var kvp in context.Request.Headers)
            {
                proxyReq.Headers[kvp.Key] = kvp.Value.ToString();
            }

            // A read error answers with an error, so the request is never sent without its body.
            if (context.Request.ContentLength > 0 || (context.Request.Body != null && context.Request.Body.CanRead))
            {
                try
                {
                    using var ms = new MemoryStream();
                    await context.Request.Body.CopyToAsync(ms, context.RequestAborted);
                    // An empty body leaves BodyBase64 unset. In the balanced path the body was
                    // cached and replaced with a MemoryStream, so this read still finds the bytes.
                    if (ms.Length > 0)
                    {
                        proxyReq.BodyBase64 = Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    return Results.Content($"Error: No se pudo leer el cuerpo de la solicitud: {ex.Message}", "text/plain");
                }
            }

            try
            {
                string proxyReqJson = JsonSerializer.Serialize(proxyReq);
                var resp = await clusterService.Server.SendCommandAsync(
                    tenantId, clientId, RemoteAction.HttpGenericProxy, PayloadCodec.Utf8(proxyReqJson),
                    context.RequestAborted);

                string jsonResult = PayloadCodec.Utf8(resp.Payload);
                // A JSON "null" reply gets its own error. Malformed JSON or base64 throws into the
                // general catch, whose "Fallo al comunicarse" text triggers failover.
                var proxyResp = JsonSerializer.Deserialize<ClusterHttpProxyResponse>(jsonResult);

                if (proxyResp == null)
                {
                    return Results.Content("Error: Respuesta de proxy inválida desde el cliente.", "text/plain");
                }

                byte[] bodyBytes = string.IsNullOrEmpty(proxyResp.BodyBase64) ? Array.Empty<byte>() : Convert.FromBase64String(proxyResp.BodyBase64);

                // Re-write Redirect Location header to include the client prefix (e.g. "/ClienteA/login")
                if (proxyResp.Headers != null && proxyResp.Headers.TryGetValue("Location", out var locationHeader) && !string.IsNullOrEmpty(locationHeader))
                {
                    if (locationHeader.StartsWith("/") && !locationHeader.StartsWith("/--" + cliente, StringComparison.OrdinalIgnoreCase))
                    {
                        locationHeader = "/--" + cliente + locationHeader;
                    }
                    context.Response.Headers.Location = locationHeader;
                }

                // Re-write text/HTML content to replace root markup and SignalR URLs with dynamic "--CLIENTE"
                string responseContentType = string.IsNullOrWhiteSpace(proxyResp.ContentType) ? "text/html; charset=utf-8" : proxyResp.ContentType;
                bodyBytes = RewriteProxyResponseForTenant(bodyBytes, responseContentType, cliente, context, apps);

                // The remote status code is copied onto the response. Location is the only remote
                // response header carried over here.
                context.Response.StatusCode = proxyResp.StatusCode;

                return Results.Bytes(bodyBytes, responseContentType);
            }
            catch (InvalidOperationException)
            {
                // The failover matches this wording, so a lost session here moves a balanced
                // request on to the next node.
                return Results.Content($"Error: El cliente '{cliente}' no tiene una sesión de conexión activa en este momento.", "text/plain");
            }
            catch (Exception ex)
            {
                // "Fallo al comunicarse" in this text is one of the failover triggers, so any
                // other failure here also moves a balanced request on.
                return Results.Content($"Error: Fallo al comunicarse con el cliente '{cliente}': {ex.Message}", "text/plain");
            }
        }
    }

    /// <summary>
    /// Prints the banner and one line per listening URL with "/index.html" appended; when app.Urls
    /// is null, no URL lines are printed.
    /// </summary>
    static void LogTextStartup()
    {
        Monitor.ShowLine("===================================================================", ConsoleColor.Green);
        Monitor.ShowLine(" =>  DataBase software, powerful and simple at the same time", ConsoleColor.Green);
        Monitor.ShowLine(" =>  We explain it to you in 20 words or fewer:", ConsoleColor.Green);
        Monitor.ShowLine(" =>  AngelSQLServer", ConsoleColor.Green);
        Monitor.ShowLine("===================================================================", ConsoleColor.Green);

        if (app.Urls != null)
        {
            foreach (var url in app.Urls)
            {
                Monitor.ShowLine("Listening on " + url + "/index.html", ConsoleColor.Green);
            }
        }
    }
}
