using System;
using System.Linq;
using System.Text.RegularExpressions;

#nullable disable
namespace Melmera.Shadowing;

/// <summary>Pure logic for the viewer's per-monitor selector labels and capability checks.</summary>
public static partial class ShadowMonitorLabels
{
	/// <summary>Longest device name the protocol accepts (DISPLAYn).</summary>
	public const int MaxNameChars = 16;

	/// <summary>
	/// Matches a literal \\.\DISPLAY plus one or two digits, so the longest match is 13 chars,
	/// within MaxNameChars.
	/// </summary>
	[GeneratedRegex(@"^\\\\\.\\DISPLAY\d{1,2}$")]
	private static partial Regex DeviceNameRegex();

	public static bool IsValidDeviceName(string name)
	{
		return !string.IsNullOrEmpty(name)
			&& name.Length <= MaxNameChars
			&& DeviceNameRegex().IsMatch(name);
	}

	/// <summary>Selector text for one monitor, e.g. "Display 2 — 1920×1080 (primary)".</summary>
	public static string Describe(ShadowMonitorInfo monitor)
	{
		// Index is zero-based, so Index 1 is shown as "Display 2".
		var label = $"Display {monitor.Index + 1} — {monitor.Width}×{monitor.Height}";
		return monitor.Primary ? label + " (primary)" : label;
	}

	public static string DescribeAll(int width, int height) => $"All screens — {width}×{height}";

	public static string DescribeBackend(byte backend) => backend switch
	{
		ShadowCaptureBackends.Dxgi => "DXGI",
		ShadowCaptureBackends.BitBlt => "BitBlt",
		ShadowCaptureBackends.Placeholder => "placeholder",
		_ => "?"
	};

	/// <summary>
	/// Bounds-checks the host's shadow surface report before the viewer trusts it — sizes
	/// drive allocations and selector indices act on the remote host.
	/// </summary>
	public static bool IsValid(ShadowSurfaceInfo info)
	{
		if (info == null || info.Monitors == null)
		{
			return false;
		}

		if (!InRange(info.Width) || !InRange(info.Height))
		{
			return false;
		}

		if (info.Monitors.Count > ShadowSurfaceInfo.MaxMonitors)
		{
			return false;
		}

		// -1 is accepted. With zero monitors, Max(1, 0) still admits 0, so the allowed range is
		// -1..0.
		if (info.Selected < -1 || info.Selected >= Math.Max(1, info.Monitors.Count))
		{
			return false;
		}

		for (var i = 0; i < info.Monitors.Count; i++)
		{
			ShadowMonitorInfo monitor = info.Monitors[i];
			// Index must equal the list position, which rules out gaps and duplicates.
			if (monitor == null || monitor.Index != i || !InRange(monitor.Width) || !InRange(monitor.Height))
			{
				return false;
			}

			// A null name is rejected and an empty name passes. Only a non-empty name must match
			// the device pattern, since && binds tighter than ||.
			if (monitor.Name == null || monitor.Name.Length > 0 && !IsValidDeviceName(monitor.Name))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// The range is 1..65535 inclusive, which rejects zero and negative sizes.
	/// </summary>
	private static bool InRange(int size) => size >= 1 && size <= 65535;
}
