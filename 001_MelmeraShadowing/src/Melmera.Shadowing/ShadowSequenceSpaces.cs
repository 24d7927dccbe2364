#nullable disable
namespace Melmera.Shadowing;

/// <summary>
/// One space per lane: keyed input keeps the low space, clipboard and file traffic live in
/// dedicated high spaces.
/// </summary>
public static class ShadowSequenceSpaces
{
	public const uint ClipboardBase = 0x8000_0000;
	public const uint FileBase = 0xC000_0000;

	/// <summary>
	/// Arms run highest base first. Keyed input is below 0x8000_0000, clipboard spans
	/// 0x8000_0000..0xBFFF_FFFF, and file starts at 0xC000_0000.
	/// </summary>
	public static ShadowSequenceSpace SpaceOf(uint sequence) => sequence switch
	{
		>= FileBase => ShadowSequenceSpace.File,
		>= ClipboardBase => ShadowSequenceSpace.Clipboard,
		_ => ShadowSequenceSpace.KeyedInput
	};
}
