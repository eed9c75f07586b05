/*
 * Saves and deletes cluster tenant records for an admin API, and each call first checks the token
 * and returns an "Error:"-prefixed string on any failure. Saving trims the incoming fields,
 * requires a name, replaces a missing or non-GUID id with a new GUID and upserts the record into
 * cluster_tenants. Deleting parses the id as a GUID, removes the tenant row and then its
 * cluster_clients rows, then calls ClusterClientCache.Reload with the database.
 */
using System.Net.Http.Headers;
using AngelDB;
using AngelSQLServer.Cluster;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Security.Cryptography;
using static AngelDB.DB;
using System.Reflection.Metadata;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;


namespace AngelSQLServer
{
    public partial class AdminApps
    {
        public string SaveClusterTenant(dynamic message, string token)
        {
            if ( ValidateToken(token).StartsWith("Error:") ) 
            {
                return "Error: Invalid token.";
            }

            if (message == null)
            {
                return "Error: No data provided.";
            }

            string id = (message.Id?.ToString()?.Trim() ?? "");
            string name = (message.Name?.ToString()?.Trim() ?? "");
            string description = (message.Description?.ToString()?.Trim() ?? "");

            if (string.IsNullOrWhiteSpace(name))
            {
                return "Error: El nombre del Tenant no puede ser un valor vacío.";
            }

            // An id such as "abc" fails the GUID parse, so the upsert receives a freshly generated
            // id instead.
            if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out _))
            {
                id = Guid.NewGuid().ToString();
            }

            var tenant = new { Id = id, Name = name, Description = description };

            string insertResult = _db.UpsertInto("cluster_tenants", tenant);

            if (insertResult.StartsWith("Error:"))
            {
                return insertResult;
            }

            // The id is returned so a caller that sent none, or an invalid one, learns the id that
            // was stored.
            return JsonConvert.SerializeObject(new { Result = "Ok.", Id = id, Name = name });
        }

        public string DeleteClusterTenant(string tenantId, string token)
        {
            if ( ValidateToken(token).StartsWith("Error:") ) 
            {
                return "Error: Invalid token.";
            }

            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return "Error: El parámetro tenantId no fue enviado.";
            }

            if (!Guid.TryParse(tenantId, out Guid parsedTenantId))
            {
                return "Error: Invalid tenantId.";
            }

            // Rewriting to the parsed GUID's standard form means only hex digits and hyphens reach
            // the SQL text built below.
            tenantId = parsedTenantId.ToString();

            string deleteResult = _db.Prompt("DELETE FROM cluster_tenants PARTITION KEY main WHERE id = '" + tenantId + "'", true);
            if (deleteResult.StartsWith("Error:"))
            {
                return deleteResult;
            }

            // The result is discarded, so a failure here still ends in "Ok." once the tenant row
            // is gone.
            _ = _db.Prompt("DELETE FROM cluster_clients PARTITION KEY main WHERE tenant_id = '" + tenantId + "'", true);

            ClusterClientCache.Reload(_db);
            return "Ok.";
        }
    }
}
