/*
 * Carries a connection state, endpoint and round-trip time as an immutable record, serialized with
 * fixed lower-camel JSON names.
 */
using System.Text.Json.Serialization;

namespace RALRAREX.Networking
{
    /// <summary>
    /// The property: target applies each JsonPropertyName to the generated property that
    /// System.Text.Json reads.
    /// </summary>
    public sealed record NodeConnectionStatusSnapshot(
        [property: JsonPropertyName("state")] string State,
        [property: JsonPropertyName("endpoint")] string Endpoint,
        [property: JsonPropertyName("roundTripTimeMilliseconds")] double RoundTripTimeMilliseconds);
}
