using System.Text.Json.Serialization;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>Viewer → host: request for a key frame.</summary>
public sealed class ShadowIdrRequest
{
	/// <summary>
	/// These attributes fix the wire names, so renaming the C# properties leaves the JSON
	/// unchanged.
	/// </summary>
	[JsonPropertyName("shadowSessionId")]
	public ulong ShadowSessionId { get; set; }

	[JsonPropertyName("reason")]
	public string Reason { get; set; } = string.Empty;
}
