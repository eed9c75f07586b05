/*
 * Describes one client app's connection settings for reaching a master: tenant and client
 * credentials, master host, port and SHA-256 value, and an active flag. The paired attributes let
 * either serializer read or write the same JSON keys. Every string starts as an empty string, so a
 * key missing from the JSON leaves "" rather than null.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace AngelSQLServer.Cluster;

/// <summary>
/// Entrada do manifesto de aplicativos clientes que se conectam ao master.
/// Serializa com snake_case tanto em System.Text.Json quanto em Newtonsoft.Json.
/// </summary>
public sealed class ClusterAppClientEntity
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    [Newtonsoft.Json.JsonPropertyAttribute("id")]
    public string Id { get; set; } = "";
    /// <summary>Nome do aplicativo.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("app_name")]
    [Newtonsoft.Json.JsonPropertyAttribute("app_name")]
    public string App_name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
    [Newtonsoft.Json.JsonPropertyAttribute("tenant_id")]
    public string Tenant_id { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("client_id")]
    [Newtonsoft.Json.JsonPropertyAttribute("client_id")]
    public string Client_id { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("client_secret")]
    [Newtonsoft.Json.JsonPropertyAttribute("client_secret")]
    public string Client_secret { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("master_host")]
    [Newtonsoft.Json.JsonPropertyAttribute("master_host")]
    public string Master_host { get; set; } = "";
    /// <summary>
    /// When the JSON has no master_port key, the port stays 7443.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("master_port")]
    [Newtonsoft.Json.JsonPropertyAttribute("master_port")]
    public int Master_port { get; set; } = 7443;
    [System.Text.Json.Serialization.JsonPropertyName("master_sha256")]
    [Newtonsoft.Json.JsonPropertyAttribute("master_sha256")]
    public string Master_sha256 { get; set; } = "";
    /// <summary>
    /// This is an integer rather than a bool, so the JSON must hold a number here. An absent key
    /// leaves it at 1.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("active")]
    [Newtonsoft.Json.JsonPropertyAttribute("active")]
    public int Active { get; set; } = 1;
}
