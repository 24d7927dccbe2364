/*
 * Enums for choosing a message route, trace severities numbered from low to high, and relay
 * peer-gone reasons.
 */
namespace RALRAREX.Networking;

internal enum MessageRoute
{
    Relay = 0,
    Udp = 1
}

public enum NetworkTraceLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warning = 3,
    Error = 4
}

public enum RelayPeerGoneReason : byte
{
    Disconnected = 0,
    DuplicateEvicted = 1,
    ServerShutdown = 2
}
