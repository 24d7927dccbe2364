/*
 * Positional record pairing one IP address string with its hostnames.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Melmera.Device;

public sealed record DnsInjectionRecord(string Address, IReadOnlyList<string> Hostnames);
