/*
 * JSON shape of the viewer's stream offer; the codec list order matters because the host picks the
 * first entry it also supports.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>Viewer → host stream offer.</summary>
public sealed class ShadowStreamHello
{
	[JsonPropertyName("protocolVersion")]
	public int ProtocolVersion { get; set; } = ShadowStreamProtocol.Version;

	[JsonPropertyName("codecs")]
	public List<string> Codecs { get; set; } = new List<string>();

	/// <summary>
	/// Each of these four limits counts only when positive; HostStreamNegotiator then takes the
	/// smaller of it and the host's value, e.g. 1280 against 1920 gives 1280.
	/// </summary>
	[JsonPropertyName("maxWidth")]
	public int MaxWidth { get; set; }

	[JsonPropertyName("maxHeight")]
	public int MaxHeight { get; set; }

	[JsonPropertyName("desiredFps")]
	public int DesiredFps { get; set; }

	[JsonPropertyName("desiredBitrateKbps")]
	public int DesiredBitrateKbps { get; set; }

	[JsonPropertyName("fecSupported")]
	public bool FecSupported { get; set; }
}
