/*
 * Maps one ACL rule to and from JSON, and the attributes fix the camelCase wire names, so renaming
 * a C# property leaves the format unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

/// <summary>
/// JSON model for ACL rules.
/// </summary>
internal sealed class AclRuleJsonModel
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Each entry stays a raw JsonElement and may be any JSON kind.
    /// </summary>
    [JsonPropertyName("source")]
    public List<JsonElement> Source { get; set; } = [];

    [JsonPropertyName("destination")]
    public List<JsonElement> Destination { get; set; } = [];

    [JsonPropertyName("ports")]
    public List<JsonElement> Ports { get; set; } = [];

    [JsonPropertyName("protocol")]
    public List<JsonElement> Protocol { get; set; } = [];

    /// <summary>
    /// If a rule omits "action" or "enabled", it keeps these defaults and comes out as an enabled
    /// accept rule.
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = "accept";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}
