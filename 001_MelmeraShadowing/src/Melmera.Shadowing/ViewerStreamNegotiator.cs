using System;
using System.Linq;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>
/// Viewer-side handshake state. Tracks whether the host negotiated video or stayed on tiles so
/// the packet router can pick its lane; the caller owns clocks and IO.
/// </summary>
public sealed class ViewerStreamNegotiator
{
	private bool helloSent;
	private long helloSentAtMs;

	/// <summary>
	/// The default is 3000 ms. All times are caller-supplied milliseconds from one clock.
	/// </summary>
	public ViewerStreamNegotiator(long timeoutMs = 3000)
	{
		TimeoutMs = timeoutMs;
	}

	public long TimeoutMs { get; }
	public ShadowStreamMode Mode { get; private set; } = ShadowStreamMode.Tiles;
	public ShadowStreamConfig ActiveConfig { get; private set; }

	public void OnHelloSent(long nowMs)
	{
		helloSent = true;
		helloSentAtMs = nowMs;
	}

	/// <summary>
	/// Empty codec = host declined → stay on tiles. A usable config locks video mode; when it
	/// differs from the active geometry the caller recreates the video assembler.
	/// </summary>
	public ViewerNegotiationResult OnConfig(ShadowStreamConfig config)
	{
		if (string.IsNullOrEmpty(config.Codec))
		{
			Mode = ShadowStreamMode.Tiles;
			ActiveConfig = null;
			// Clearing this keeps IsHelloTimedOut from firing after a decline.
			helloSent = false; // the host answered
			return new ViewerNegotiationResult(ShadowStreamMode.Tiles, ResetAssembler: false);
		}

		var wasVideo = Mode == ShadowStreamMode.Video;
		// A first accepted config always resets, because wasVideo is false then.
		var geometryChanged = wasVideo && ActiveConfig != null && ConfigGeometryDiffers(ActiveConfig, config);
		Mode = ShadowStreamMode.Video;
		ActiveConfig = config;
		// The reset happens on entering video or on a codec or size change. IsHelloTimedOut needs
		// Tiles mode, so the still-set helloSent cannot fire here.
		return new ViewerNegotiationResult(ShadowStreamMode.Video, ResetAssembler: !wasVideo | geometryChanged);
	}

	/// <summary>
	/// True when the viewer asked for video but the host never answered within the timeout —
	/// caller should re-send the hello or accept falling back to tiles.
	/// </summary>
	public bool IsHelloTimedOut(long nowMs) =>
		Mode == ShadowStreamMode.Tiles && helloSent && nowMs - helloSentAtMs >= TimeoutMs;

	/// <summary>
	/// Fps and bitrate changes do not force an assembler reset.
	/// </summary>
	private static bool ConfigGeometryDiffers(ShadowStreamConfig a, ShadowStreamConfig b) =>
		!string.Equals(a.Codec, b.Codec, StringComparison.OrdinalIgnoreCase)
		|| a.Width != b.Width
		|| a.Height != b.Height;
}
