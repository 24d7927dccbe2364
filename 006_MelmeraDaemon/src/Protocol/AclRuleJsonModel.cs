using System.Text.Json;
using System.Text.Json.Serialization;

namespace Daemon.Protocol;

/// <summary>
/// Serializable ACL rule. Source, destination, ports and protocols are kept
/// as raw JSON elements so their tagged shapes can be decoded later.
/// </summary>
internal sealed class AclRuleJsonModel
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Each list starts empty rather than null, so a rule whose JSON omits the field still yields
    /// an empty list.
    /// </summary>
    public List<JsonElement> Source { get; set; } = new();
    public List<JsonElement> Destination { get; set; } = new();
    public List<JsonElement> Ports { get; set; } = new();
    public List<JsonElement> Protocol { get; set; } = new();
    /// <summary>
    /// Rule action, <c>"accept"</c> by default.
    /// </summary>
    public string Action { get; set; } = "accept";
    /// <summary>
    /// A rule that omits this field is treated as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
