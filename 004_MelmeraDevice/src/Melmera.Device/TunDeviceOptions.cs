namespace Melmera.Device;

/// <summary>
/// Creation-time settings of a TUN adapter: its requested name, the IPv4
/// address and mask it is configured with, and its MTU.
/// <see cref="WintunDllPath"/> is only read by the Windows device.
/// </summary>
public sealed record TunDeviceOptions(
    string AdapterName,
    string IpAddress,
    string SubnetMask,
    int Mtu,
    string? WintunDllPath = null);
