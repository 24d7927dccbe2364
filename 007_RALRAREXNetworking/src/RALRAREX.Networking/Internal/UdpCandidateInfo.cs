/*
 * Pairs an endpoint with its candidate type and prints them as type:endpoint.
 */
using System.Net;

namespace RALRAREX.Networking.Internal
{
    internal sealed record UdpCandidateInfo(
        IPEndPoint Endpoint,
        UdpCandidateType CandidateType)
    {
        public override string ToString() => $"{CandidateType}:{Endpoint}";
    }
}
