/*
 * Maps the lowercase codec tokens used in the stream handshake to ShadowVideoCodec values and
 * back.
 */
using System;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>Token ↔ <see cref="ShadowVideoCodec"/> conversion, shared by both ends of a session.</summary>
public static class ShadowStreamCodecs
{
	public const string H264 = "h264";
	public const string Hevc = "hevc";
	public const string Av1 = "av1";
	public const string Vp9 = "vp9";

	/// <summary>Unknown tokens collapse to <see cref="ShadowVideoCodec.None"/>.</summary>
	public static ShadowVideoCodec ToCodecByte(string codec)
	{
		// Lowercasing first makes matching case-insensitive, so "HEVC" maps to Hevc; a null token
		// stays null and falls through to None.
		return codec?.ToLowerInvariant() switch
		{
			H264 => ShadowVideoCodec.H264, 
			Hevc => ShadowVideoCodec.Hevc, 
			Av1 => ShadowVideoCodec.Av1, 
			Vp9 => ShadowVideoCodec.Vp9, 
			_ => ShadowVideoCodec.None, 
		};
	}

	public static string FromCodecByte(ShadowVideoCodec codec)
	{
		// None and any value without a token give the empty string, which ShadowStreamConfig reads
		// as the host declining video.
		return codec switch
		{
			ShadowVideoCodec.H264 => H264, 
			ShadowVideoCodec.Hevc => Hevc, 
			ShadowVideoCodec.Av1 => Av1, 
			ShadowVideoCodec.Vp9 => Vp9, 
			_ => string.Empty, 
		};
	}
}
