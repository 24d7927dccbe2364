using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace RALRAREX.Networking;

/// <summary>
/// Relay endpoint given by host and port, with an optional DNS name used for display.
/// </summary>
public sealed record RelayEndpoint(string Host, int Port, string? DnsName = null)
{
    /// <summary>
    /// A whitespace-only DnsName counts as absent and gives plain "Host:Port"; otherwise the format
    /// is "DnsName(Host):Port".
    /// </summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(DnsName) ? $"{Host}:{Port}" : $"{DnsName}({Host}):{Port}";
}
