/*
 * JSON snapshot of the viewer's stream health under camelCase names; it only carries settable
 * counters and computes nothing, so whatever fills it decides how the values relate.
 */
using System.Text.Json.Serialization;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>Viewer-side stream health snapshot.</summary>
public sealed class ShadowStreamStats
{
	[JsonPropertyName("framesDecoded")]
	public int FramesDecoded { get; set; }

	[JsonPropertyName("framesDropped")]
	public int FramesDropped { get; set; }

	[JsonPropertyName("fragmentsLost")]
	public int FragmentsLost { get; set; }

	[JsonPropertyName("fragmentsReceived")]
	public int FragmentsReceived { get; set; }

	[JsonPropertyName("fragmentsRecovered")]
	public int FragmentsRecovered { get; set; }

	[JsonPropertyName("rttMs")]
	public int RttMs { get; set; }

	[JsonPropertyName("queueDepth")]
	public int QueueDepth { get; set; }
}
