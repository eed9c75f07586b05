/*
 * Holds one cluster client record as cached in memory, filled from either of two database tables
 * and looked up by Id or Name.
 */
using System;

namespace AngelSQLServer.Cluster;

public sealed class CachedClusterClientInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Guid TenantId { get; set; }
    public Guid ClientId { get; set; }
    public string Secret { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string TargetPort { get; set; } = "";
    public long Timestamp { get; set; }
}
