using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace Melmera.Shadowing;

/// <param name="Codecs">Codecs the host can encode/produce (ShadowStreamCodecs tokens).</param>
public sealed record HostStreamCapabilities(IReadOnlyList<string> Codecs, int Width, int Height, int Fps, int BitrateKbps, int IdrIntervalFrames = 0, int FecBlockData = 0);

/// <summary>
/// What the host should do after an offer: emit the ShadowStreamConfig reply (always on a
/// parsed offer) and, when <see cref="HostStreamNegotiator.CanEmitVideo"/> ends up true,
/// start the video stream. Tiles stay the fallback when no codec matches.
/// </summary>
public readonly record struct HostNegotiationResult(ShadowStreamMode Mode, ShadowStreamConfig Config);

/// <summary>Viewer-side counterpart of <see cref="HostNegotiationResult"/>.</summary>
public readonly record struct ViewerNegotiationResult(ShadowStreamMode Mode, bool ResetAssembler);

/// <summary>
/// Host-side handshake policy: pick a codec both ends support, intersect the bitrate/size
/// budget, and confirm video mode — or degrade to tiles and keep the tile pump running.
/// </summary>
public sealed class HostStreamNegotiator
{
	public ShadowStreamMode Mode { get; private set; } = ShadowStreamMode.Tiles;

	/// <summary>True once a stream config was accepted and the video send loop may run.</summary>
	public bool CanEmitVideo { get; private set; }

	/// <summary>
	/// Every call overwrites Mode and CanEmitVideo, so a later offer with no common codec drops a
	/// running video session back to tiles.
	/// </summary>
	public HostNegotiationResult Negotiate(ShadowStreamHello hello, HostStreamCapabilities caps)
	{
		var codec = SelectCodec(hello.Codecs, caps.Codecs);
		// An empty codec means no match, and the reply's empty Codec tells the viewer the host
		// declined.
		if (codec.Length == 0)
		{
			Mode = ShadowStreamMode.Tiles;
			CanEmitVideo = false;
			return new HostNegotiationResult(ShadowStreamMode.Tiles, new ShadowStreamConfig { Codec = "" });
		}

		// Intersect the viewer's budget with what the host can encode; the host never upscales
		// and never exceeds its own configured ceiling.
		var fps = hello.DesiredFps > 0 ? Math.Min(caps.Fps, hello.DesiredFps) : caps.Fps;
		// Zero or negative viewer values mean no preference. For example, caps 8000 with desired
		// 3000 gives 3000, and desired 0 gives 8000.
		var bitrate = hello.DesiredBitrateKbps > 0 ? Math.Min(caps.BitrateKbps, hello.DesiredBitrateKbps) : caps.BitrateKbps;
		var width = hello.MaxWidth > 0 ? Math.Min(caps.Width, hello.MaxWidth) : caps.Width;
		var height = hello.MaxHeight > 0 ? Math.Min(caps.Height, hello.MaxHeight) : caps.Height;
		var config = new ShadowStreamConfig
		{
			Codec = codec,
			Width = width,
			Height = height,
			Fps = fps,
			BitrateKbps = bitrate,
			IdrIntervalFrames = caps.IdrIntervalFrames,
			FecScheme = caps.FecBlockData > 0 ? "xor" : "none",
			FecBlockData = caps.FecBlockData
		};
		Mode = ShadowStreamMode.Video;
		CanEmitVideo = true;
		return new HostNegotiationResult(ShadowStreamMode.Video, config);
	}

	/// <summary>First codec in the viewer's preference order that the host also supports (case-insensitive).</summary>
	private static string SelectCodec(IReadOnlyList<string> viewerCodecs, IReadOnlyList<string> hostCodecs)
	{
		// A null or empty viewer list yields no match, so the host stays on tiles.
		if (viewerCodecs == null || viewerCodecs.Count == 0 || hostCodecs.Count == 0)
		{
			return string.Empty;
		}

		foreach (var viewerCodec in viewerCodecs)
		{
			foreach (var hostCodec in hostCodecs)
			{
				if (string.Equals(viewerCodec, hostCodec, StringComparison.OrdinalIgnoreCase))
				{
					// This returns the host's spelling of the token, so the config carries the
					// host's casing.
					return hostCodec;
				}
			}
		}

		return string.Empty;
	}
}
