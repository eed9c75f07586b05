/*
 * Adds two middleware steps to the ASP.NET Core pipeline. The first turns away requests under
 * /swagger. The second filters clients by remote IP, using whitelist or blacklist tables queried
 * through the server DB. The parameters dictionary selects the filter; when use_white_list is
 * "true", it alone decides and the blacklist is never consulted.
 */
using AngelDB;

namespace AngelSQLServer.Security
{
    public static class AngelSecurityMiddleware
    {
        public static IApplicationBuilder UseAngelSecurity(this IApplicationBuilder app, DB serverDb, Dictionary<string,string> parameters)
        {
            app.Use(async (context, next) =>
            {
                // Swagger paths never reach later middleware; the client is redirected to the root
                // instead.
                if (context.Request.Path.StartsWithSegments("/swagger"))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    context.Response.Redirect("/");
                    return;
                }

                await next(); // passa al resto della pipeline
            });

            app.Use(async (context, next) =>
            {
                var passed = false;
                // Local wrapper records that the request was handed downstream, so the catch
                // filter can tell failures in the check from exceptions raised later in the
                // pipeline.
                Task Next() { passed = true; return next(); }
                // Exceptions thrown before Next runs are swallowed and the request ends here; once
                // passed is true, downstream exceptions propagate normally.
                try
                {
                    var ip = context.Connection.RemoteIpAddress;
                    // Single quotes are doubled so the address text fits inside the quoted SQL
                    // literal built below.
                    var ipText = ip?.ToString()?.Replace("'", "''");

                    if (parameters.TryGetValue("use_white_list", out var useWhiteList) && useWhiteList == "true")
                    {
                        var risultato = serverDb.Prompt($"SELECT id FROM whitelist WHERE id = '{ipText}'");

                        // A query error denies access here, unlike the blacklist branch, which
                        // lets the request through on error.
                        if (risultato.StartsWith("Error:"))
                        {
                            Console.WriteLine(risultato);
                            context.Response.StatusCode = StatusCodes.Status403Forbidden;
                            await context.Response.WriteAsync("Ip not allowed");
                            return;
                        }

                        // Prompt yields "[]" when no row matches, so any other text means the
                        // address is listed.
                        if (risultato != "[]")
                        {
                            await Next();
                            return;
                        }

                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        await context.Response.WriteAsync("Ip not allowed");
                        return;
                    }

                    if (parameters.TryGetValue("use_black_list", out var useBlackList) && useBlackList == "true")
                    {
                        var risultato = serverDb.Prompt($"SELECT id FROM blacklist WHERE id = '{ipText}'");

                        if (risultato.StartsWith("Error:"))
                        {
                            Console.WriteLine(risultato);
                            await Next();
                            return;
                        }

                        if (risultato != "[]")
                        {
                            context.Response.StatusCode = StatusCodes.Status403Forbidden;
                            await context.Response.WriteAsync("Ip not allowed");
                            return;
                        }
                    }



                    await Next();
                }
                catch when (!passed)
                {
                    // IGNORA QUALSIASI ERRORE DEL CONTROLLO
                }
            });

            return app;

        }
    }
}
