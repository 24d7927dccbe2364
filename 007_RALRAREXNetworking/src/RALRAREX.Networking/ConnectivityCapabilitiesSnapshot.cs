/*
 * Holds four string values that serialize to JSON under the fixed keys "udp", "upnp", "pcp" and
 * "natPmp", plus one shared instance with every value empty.
 */
using System.Text.Json.Serialization;

namespace RALRAREX.Networking;

public sealed record ConnectivityCapabilitiesSnapshot(
    [property: JsonPropertyName("udp")] string Udp,
    [property: JsonPropertyName("upnp")] string Upnp,
    [property: JsonPropertyName("pcp")] string Pcp,
    [property: JsonPropertyName("natPmp")] string NatPmp)
{
    /// <summary>
    /// A single shared instance; the positional properties are init-only, so callers cannot change
    /// its values.
    /// </summary>
    public static readonly ConnectivityCapabilitiesSnapshot Empty = new(
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty);
}
