#nullable disable
namespace Melmera.Shadowing;

/// <summary>
/// The viewer intercepts Ctrl+Alt+Break and Ctrl+Alt+Pause (fullscreen toggle) and
/// Ctrl+Alt+Home (reveal the toolbar) locally.
/// </summary>
public static class ShadowLocalHotkeys
{
	public const ushort VkCancel = 0x03; // Ctrl+Break
	public const ushort VkPause = 0x13;
	public const ushort VkHome = 0x24;

	/// <summary>
	/// Both Ctrl and Alt must be held. Shift state is not an input here.
	/// </summary>
	public static ShadowLocalHotkeyAction Match(ushort virtualKey, bool ctrl, bool alt)
	{
		if (!ctrl || !alt)
		{
			return ShadowLocalHotkeyAction.None;
		}

		// Both codes toggle fullscreen because the Break key reports VkCancel while Ctrl is held.
		return virtualKey switch
		{
			VkCancel => ShadowLocalHotkeyAction.ToggleFullScreen,
			VkPause => ShadowLocalHotkeyAction.ToggleFullScreen,
			VkHome => ShadowLocalHotkeyAction.RevealToolbar,
			_ => ShadowLocalHotkeyAction.None
		};
	}

	/// <summary>True when the key is one the viewer intercepts locally (never forwarded).</summary>
	public static bool IsHotkeyKey(ushort virtualKey) => virtualKey == VkCancel || virtualKey == VkPause || virtualKey == VkHome;
}
