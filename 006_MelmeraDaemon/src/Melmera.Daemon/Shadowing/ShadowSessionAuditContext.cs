namespace Melmera.Daemon.Shadowing;

/// <summary>Identifies who viewed which session; used for audit.</summary>
internal readonly record struct ShadowSessionAuditContext(
    string ViewerClientId,
    string ViewerAssignedIp,
    uint TargetSessionId,
    string TargetUser,
    bool ControlGranted,
    bool ConsentRequired,
    DateTime StartedAtUtc);
