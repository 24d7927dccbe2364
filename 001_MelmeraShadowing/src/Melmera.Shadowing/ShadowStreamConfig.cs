using System.Text.Json.Serialization;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>
/// Host's answer: the negotiated stream. <see cref="Codec"/> empty
/// means the host declined (no common codec) and stays on tiles.
/// </summary>
public sealed class ShadowStreamConfig
{
	/// <summary>
	/// Set to the local version on construction. Deserialization replaces it only when the field is
	/// present.
	/// </summary>
	[JsonPropertyName("protocolVersion")]
	public int ProtocolVersion { get; set; } = ShadowStreamProtocol.Version;

	/// <summary>
	/// Empty is what the host sends when no codec matched.
	/// </summary>
	[JsonPropertyName("codec")]
	public string Codec { get; set; } = string.Empty;

	[JsonPropertyName("width")]
	public int Width { get; set; }

	[JsonPropertyName("height")]
	public int Height { get; set; }

	[JsonPropertyName("fps")]
	public int Fps { get; set; }

	[JsonPropertyName("bitrateKbps")]
	public int BitrateKbps { get; set; }

	[JsonPropertyName("idrIntervalFrames")]
	public int IdrIntervalFrames { get; set; }

	/// <summary>
	/// The host sets this to "xor" only when its FecBlockData is positive.
	/// </summary>
	[JsonPropertyName("fecScheme")]
	public string FecScheme { get; set; } = "none";

	[JsonPropertyName("fecBlockData")]
	public int FecBlockData { get; set; }
}
