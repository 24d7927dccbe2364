/*
 * Records for ACL checks: a rule with string-only selector lists, an identity with its tags, and a
 * candidate made of a protocol number and a port.
 */
using Melmera.Cli;

namespace Melmera.Daemon;

internal sealed record ParsedAclRule(
    string Name,
    IReadOnlyList<string> SourceSelectors,
    IReadOnlyList<string> DestinationSelectors,
    IReadOnlyList<string> Ports,
    IReadOnlyList<string> Protocols,
    ParsedAclAction Action,
    bool Enabled);

internal sealed record ParsedAclIdentity(
    string ClientId,
    string AssignedIp,
    ISet<string> Tags);

/// <summary>
/// DestinationPort is nullable, so a candidate can carry no port, which is kept distinct from port
/// 0.
/// </summary>
internal sealed record AclCandidate(
    byte ProtocolNumber,
    ushort? DestinationPort,
    string Label);
