/*
 * JSON shapes for ACL output: a list of per-network snapshots, and a query response that pairs
 * that snapshot with a query result.
 */
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

internal sealed class DaemonAclSnapshot
{
    [JsonPropertyName("networks")]
    public List<DaemonNetworkAclSnapshot> Networks { get; set; } = [];
}

internal sealed class DaemonAclQueryOutput
{
    [JsonPropertyName("acls")]
    public DaemonAclSnapshot Acls { get; set; } = new();

    [JsonPropertyName("query")]
    public DaemonAclQueryResult Query { get; set; } = new();
}
