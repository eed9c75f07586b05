/*
 * Registers the Kestrel listeners from a string parameter dictionary, in one of two modes. If
 * "certificates_list" holds JSON, one HTTPS endpoint on port 443 picks a certificate per requested
 * domain. Otherwise each comma-separated entry in "urls" gets its own listener, using HTTPS only
 * when a certificate file is found. The listener setup runs inside the ConfigureKestrel callback,
 * which captures the dictionary and the two directories.
 */
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting.WindowsServices;
using Newtonsoft.Json;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AngelSQLServer.Hosting
{
    public static class KestrelConfigurator
    {
        public static void ConfigureAngelKestrel(this IWebHostBuilder webHost, Dictionary<string, string> parameters, string appDirectory, string assemblyDirectory, Action<string> logError = null)
        {
            // Writes the default into the caller's dictionary, so the caller sees
            // "request_timeout" afterwards.
            if (!parameters.ContainsKey("request_timeout"))
            {
                parameters.Add("request_timeout", "10");
            }

            // TryParse writes 0 on failure, so a non-numeric value is set back to 10.
            if (!int.TryParse(parameters["request_timeout"], out int requestTimeout)) requestTimeout = 10;

            // This lambda runs when Kestrel options are built, not when this method returns.
            webHost.ConfigureKestrel(options =>
            {
                // Tempo máximo de ociosidade
                options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(requestTimeout);

                // A non-empty list takes precedence, and "urls" is then never read.
                if (parameters.ContainsKey("certificates_list") && !string.IsNullOrEmpty(parameters["certificates_list"]))
                {
                    // SNI (Multi-domínio)
                    var certificates = JsonConvert.DeserializeObject<List<Certificates>>(parameters["certificates_list"]);
                    // A null or empty list adds no listener at all in this branch.
                    if (certificates != null && certificates.Count > 0)
                    {
                        // Binds every interface on the fixed port 443, whatever "urls" contains.
                        options.ListenAnyIP(443, listenOptions =>
                        {
                            listenOptions.UseHttps(new HttpsConnectionAdapterOptions
                            {
                                ServerCertificateSelector = (context, domain) =>
                                {
                                    // Called for each TLS handshake with the client's requested
                                    // host name. It is matched case-insensitively, so
                                    // "Example.COM" finds an entry for "example.com".
                                    var certMatch = certificates.FirstOrDefault(c =>
                                        c.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

                                    // An unlisted or missing host name falls through and returns
                                    // null, so no certificate is supplied for that handshake.
                                    if (certMatch != null)
                                    {
                                        try
                                        {
                                            // The file is checked and loaded again on every
                                            // handshake, so replacing it on disk takes effect
                                            // without a restart.
                                            if (!File.Exists(certMatch.Certificate)) return null;
                                            return new X509Certificate2(certMatch.Certificate, certMatch.Password);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Load failures go only to the console, not to
                                            // logError.
                                            Console.WriteLine($"Error loading certificate for domain {certMatch.Domain}: {ex.Message}");
                                            return null;
                                        }
                                    }
                                    return null;
                                }
                            });
                        });
                    }
                }
                else
                {
                    // Certificado individual
                    if (!string.IsNullOrEmpty(parameters["urls"]))
                    {
                        // No trimming is done here, so entries are passed to Uri exactly as split.
                        var uris = parameters["urls"].Split(',');

                        foreach (var uristr in uris)
                        {
                            // Each URL has its own try block, so one malformed entry is logged and
                            // the remaining entries are still bound.
                            try
                            {
                                Uri uri = new Uri(uristr);

                                // The certificate and password settings are shared by every URL in
                                // the list.
                                string resolvedCertPath = parameters.TryGetValue("certificate", out var certPathStr) ? certPathStr : "";
                                bool hasValidCert = false;

                                if (!string.IsNullOrEmpty(resolvedCertPath))
                                {
                                    // A relative path is tried against appDirectory first, then
                                    // assemblyDirectory. If neither exists, the path stays
                                    // relative and is checked against the current directory.
                                    if (!Path.IsPathRooted(resolvedCertPath))
                                    {
                                        string path1 = Path.Combine(appDirectory, resolvedCertPath);
                                        string path2 = Path.Combine(assemblyDirectory, resolvedCertPath);

                                        if (File.Exists(path1)) resolvedCertPath = path1;
                                        else if (File.Exists(path2)) resolvedCertPath = path2;
                                    }

                                    if (File.Exists(resolvedCertPath))
                                    {
                                        hasValidCert = true;
                                    }
                                    else
                                    {
                                        // Reports the configured value, not the resolved path that
                                        // was actually tested.
                                        string err = $@"Error: certificate file {parameters["certificate"]} does not exists";
                                        logError?.Invoke(err);
                                        Console.WriteLine(err);
                                    }
                                }

                                // An absent password becomes an empty string for UseHttps.
                                string certPassword = parameters.TryGetValue("password", out var passStr) ? passStr : "";

                                // ListenLocalhost binds the loopback address rather than the
                                // parsed host.
                                if (uri.Host.ToLower().Trim() == "localhost")
                                {
                                    // An https URL without a usable certificate still gets a
                                    // listener, but it serves plain HTTP on that port.
                                    if (hasValidCert && uristr.ToLower().Trim().StartsWith("https"))
                                    {
                                        options.ListenLocalhost(uri.Port, listenOptions =>
                                        {
                                            listenOptions.UseHttps(resolvedCertPath, certPassword);
                                        });
                                    }
                                    else
                                    {
                                        options.ListenLocalhost(uri.Port);
                                    }
                                }
                                else
                                {
                                    IPAddress ipAddress;
                                    if (uri.Host == "*" || uri.Host == "0.0.0.0" || uri.Host == "[::]" || uri.Host == "any")
                                        ipAddress = IPAddress.Any;
                                    else if (!IPAddress.TryParse(uri.Host, out ipAddress))
                                        ipAddress = IPAddress.Any;

                                    if (hasValidCert && uristr.ToLower().Trim().StartsWith("https"))
                                    {
                                        // Failures registering this HTTPS endpoint are printed but
                                        // not passed to logError.
                                        try
                                        {
                                            options.Listen(ipAddress, uri.Port, listenOptions =>
                                            {
                                                listenOptions.UseHttps(resolvedCertPath, certPassword);
                                            });
                                        }
                                        catch (Exception httpsEx)
                                        {
                                            Console.WriteLine($"Error listening HTTPS on {ipAddress}:{uri.Port}: {httpsEx}");
                                        }
                                    }
                                    else
                                    {
                                        // Plain HTTP binding on the chosen address. Errors here
                                        // reach the outer catch.
                                        options.Listen(ipAddress, uri.Port);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The full exception text, including the stack trace, goes to both
                                // logError and the console.
                                string err = $@"Error: {ex}";
                                logError?.Invoke(err);
                                Console.WriteLine(err);
                            }
                        }
                    }
                }
            });
        }
    }
}
