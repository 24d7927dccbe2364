namespace Melmera.Daemon.Membership;

/// <summary>A network this member belongs to, as the node map gives it: the data plane brings up one adapter per descriptor.</summary>
internal sealed record MembershipDescriptor(string? NetworkId, string? NetworkName, string? AssignedIp);
