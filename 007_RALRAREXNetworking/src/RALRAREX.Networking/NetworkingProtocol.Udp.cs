/*
 * Type codes for UDP datagrams: the control codes are 1 to 4, and node payloads use 0x10.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using Google.Protobuf;

namespace RALRAREX.Networking;

internal enum UdpDatagramType : byte
{
    Probe = 1,
    ProbeAck = 2,
    KeepAlive = 3,
    KeepAliveAck = 4,
    NodePayload = 0x10
}
