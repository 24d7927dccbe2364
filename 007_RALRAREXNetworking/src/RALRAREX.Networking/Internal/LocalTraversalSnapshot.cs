/*
 * Pairs the local UDP candidates with the detected NAT mapping behavior.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace RALRAREX.Networking.Internal;

internal sealed record LocalTraversalSnapshot(IReadOnlyList<UdpCandidateInfo> Candidates, NatMappingBehavior NatMappingBehavior)
{
    public static readonly LocalTraversalSnapshot Empty = new([], NatMappingBehavior.Unknown);

    /// <summary>
    /// Builds a fresh IPEndPoint for each candidate on every read and returns them in candidate
    /// order.
    /// </summary>
    public IReadOnlyList<IPEndPoint> Endpoints => [.. Candidates.Select(candidate => new IPEndPoint(candidate.Endpoint.Address, candidate.Endpoint.Port))];
}
