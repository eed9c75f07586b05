// Creates the tables the server reads. Runs at every start; an existing table is kept.
foreach (var table in new[]
{
    "cluster_settings FIELD LIST role, certificatepath, certificatepassword",
    "cluster_tenants FIELD LIST name, description",
    "cluster_clients FIELD LIST tenant_id, name, secret, active, target_port",
    "cluster_app_clients FIELD LIST app_name, tenant_id, client_id, client_secret, master_host, master_port, master_sha256, active"
})
{
    string result = db.Prompt("CREATE TABLE " + table);
    if (result.StartsWith("Error:")) return result;
}
return "Ok.";
