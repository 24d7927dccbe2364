/*
 * Holds constants both ends of a shadow session share: an app id, a 60 KiB body limit, header
 * sizes, per-session pipe names and heartbeat and consent timeouts.
 */
using System;

#nullable disable
namespace Melmera.Shadowing;

public static class ShadowProtocol
{
	public const byte ShadowAppId = 1;

	public const int MaxBodyBytes = 60 * 1024;

	/// <summary>
	/// The field widths total 18 bytes; PipeHeaderBytes below totals 9.
	/// </summary>
	public const int InBandHeaderBytes = 2 + 4 + 1 + 1 + 8 + 1 + 1;

	public const int PipeHeaderBytes = 8 + 1;

	public static string GetViewPipeName(ulong shadowSessionId)
	{
		return $"melmera-shadow-view-{shadowSessionId}";
	}

	public static string GetHostPipeName(ulong shadowSessionId)
	{
		return $"melmera-shadow-host-{shadowSessionId}";
	}

	public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

	public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(5);

	public static readonly TimeSpan ConsentTimeout = TimeSpan.FromSeconds(30);
}
