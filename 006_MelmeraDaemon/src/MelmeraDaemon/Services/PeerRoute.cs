/*
 * Holds one resolved peer route, timestamped when resolved so callers can judge whether it has
 * gone stale.
 */
using System;
using RALRAREX.Networking;

namespace MelmeraDaemon;

internal sealed record PeerRoute(
    string NetworkId,
    string DestinationIp,
    string TargetClientId,
    string NodePublicKeyId,
    Node Node,
    DateTimeOffset ResolvedAt)
{
    /// <summary>
    /// Lifetime is floored at five seconds, so a cacheSeconds of 0 still keeps a route fresh for 5
    /// seconds.
    /// </summary>
    public bool IsExpired(int cacheSeconds)
        => DateTimeOffset.UtcNow - ResolvedAt > TimeSpan.FromSeconds(Math.Max(5, cacheSeconds));
}
