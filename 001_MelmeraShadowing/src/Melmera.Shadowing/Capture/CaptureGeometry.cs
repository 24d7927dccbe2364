namespace Melmera.Shadowing;

/// <summary>What the capture backend reported about the rectangle it encoded and where that
/// rectangle sits in the virtual desktop. The host needs the origin to map absolute mouse
/// coordinates back onto the viewer's frame — without it a multi-monitor host's second screen is
/// unreachable.</summary>
public readonly record struct CaptureGeometry(int Width, int Height, int OriginX, int OriginY, byte Backend)
{
    /// <summary>1x1 at the origin: a geometry no real screen produces, so it can never collide
    /// with one, and the input clamp still holds.</summary>
    public static readonly CaptureGeometry None = new(1, 1, 0, 0, 0);
}

/// <summary>Bounds of the host's virtual desktop, in virtual-desktop pixels. The origin is
/// negative when a monitor sits left of or above the primary one.</summary>
public readonly record struct VirtualScreen(int Left, int Top, int Width, int Height);
