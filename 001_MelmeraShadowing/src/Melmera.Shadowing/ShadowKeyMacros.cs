/*
 * Defines Windows virtual-key codes and a fixed set of named keystroke macros to send to a remote
 * host. Combo turns a key list into presses in the given order followed by releases in reverse
 * order, and every static macro here, gathered in All, is built with it. IsBalanced checks that a
 * step sequence keeps that nesting: no key pressed again while held, each release matching the
 * most recently held key, and nothing still held at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace Melmera.Shadowing;

public static class ShadowKeyMacros
{
	public const ushort VkTab = 9;
	public const ushort VkEscape = 27;
	public const ushort VkShift = 16;
	public const ushort VkControl = 17;
	public const ushort VkMenu = 18;
	public const ushort VkSnapshot = 44;
	public const ushort VkLWin = 91;
	public const ushort VkF4 = 115;
	public const ushort VkD = 68;
	public const ushort VkE = 69;
	public const ushort VkL = 76;
	public const ushort VkR = 82;

	/// <summary>
	/// Example: Combo with VkControl, VkShift, VkEscape yields down 17, down 16, down 27, then up
	/// 27, up 16, up 17; an empty key list yields a macro with no steps.
	/// </summary>
	public static ShadowKeyMacro Combo(string id, string label, params ushort[] keys)
	{
		var list = new List<ShadowKeyStep>(keys.Length * 2);
		foreach (var vk in keys)
		{
			list.Add(new ShadowKeyStep(vk, Down: true));
		}

		for (var i = keys.Length - 1; i >= 0; i--)
		{
			list.Add(new ShadowKeyStep(keys[i], Down: false));
		}

		return new ShadowKeyMacro(id, label, list);
	}

	public static bool IsBalanced(IReadOnlyList<ShadowKeyStep> steps)
	{
		var held = new Stack<ushort>();
		foreach (var step in steps)
		{
			if (step.Down)
			{
				if (held.Contains(step.VirtualKey))
				{
					return false; // re-down while held: the target sees auto-repeat
				}

				held.Push(step.VirtualKey);
			}
			else
			{
				// Comparing only the top of the stack means releases must come in reverse press
				// order, so down Ctrl, down Shift, up Ctrl fails even though Ctrl is held.
				if (held.Count == 0 || held.Peek() != step.VirtualKey)
				{
					return false; // up of a key this macro did not press down
				}

				held.Pop();
			}
		}

		return held.Count == 0;
	}

	public static readonly ShadowKeyMacro WindowsKey = Combo("win", "Windows key", VkLWin);
	public static readonly ShadowKeyMacro AltTab = Combo("alt_tab", "Alt+Tab", VkMenu, VkTab);
	public static readonly ShadowKeyMacro CtrlEsc = Combo("ctrl_esc", "Ctrl+Esc (Start menu)", VkControl, VkEscape);
	public static readonly ShadowKeyMacro CtrlShiftEsc = Combo("ctrl_shift_esc", "Ctrl+Shift+Esc (Task Manager)", VkControl, VkShift, VkEscape);
	public static readonly ShadowKeyMacro AltF4 = Combo("alt_f4", "Alt+F4 (close window)", VkMenu, VkF4);
	public static readonly ShadowKeyMacro WinL = Combo("win_l", "Win+L (lock remote)", VkLWin, VkL);
	public static readonly ShadowKeyMacro WinR = Combo("win_r", "Win+R (Run)", VkLWin, VkR);
	public static readonly ShadowKeyMacro WinD = Combo("win_d", "Win+D (show desktop)", VkLWin, VkD);
	public static readonly ShadowKeyMacro WinE = Combo("win_e", "Win+E (Explorer)", VkLWin, VkE);
	public static readonly ShadowKeyMacro PrintScreen = Combo("print_screen", "PrintScreen", VkSnapshot);

	public static readonly IReadOnlyList<ShadowKeyMacro> All =
		[WindowsKey, AltTab, CtrlEsc, CtrlShiftEsc, AltF4, WinL, WinR, WinD, WinE, PrintScreen];
}
