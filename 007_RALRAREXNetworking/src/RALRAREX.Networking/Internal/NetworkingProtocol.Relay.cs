/*
 * Byte-valued type codes for node messages, relay-server messages and the payload kinds carried in
 * a secure node session.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Google.Protobuf;
using RALRAREX.Networking.Security;

namespace RALRAREX.Networking.Internal;

public enum NodeMessageType : byte
{
    NoiseHandshakeInit = 1,
    NoiseHandshakeResponse = 2,
    EncryptedPacket = 3,
    PeerInfo = 4,
    PingRequest = 5,
    PingResponse = 6
}

internal enum RelayMessageType : byte
{
    Hello = 1,
    HelloAck = 2,
    Auth = 3,
    AuthAck = 4,
    Relay = 5,
    RelayFrom = 6,
    RelayAck = 7,
    Ping = 8,
    Pong = 9,
    Error = 10,
    Quit = 11,
    RelayFast = 12,
    PeerGone = 13,
    Restarting = 14
}

/// <summary>
/// These codes are numbered independently of NodeMessageType, so PeerInfo is 2 here but 4 there and
/// the two sets must not be mixed.
/// </summary>
internal enum SecureNodePayloadType : byte
{
    Data = 1,
    PeerInfo = 2,
    PingRequest = 3,
    PingResponse = 4,
    ProbeNow = 5,
    AppChannel = 6
}
