/*
 * Describes key macros as labelled, ordered lists of virtual-key down or up steps.
 */
namespace Melmera.Shadowing;

public readonly record struct ShadowKeyStep(ushort VirtualKey, bool Down);

public sealed record ShadowKeyMacro(string Id, string Label, IReadOnlyList<ShadowKeyStep> Steps);
