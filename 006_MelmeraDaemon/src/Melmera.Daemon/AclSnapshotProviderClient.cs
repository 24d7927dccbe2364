/*
 * Fetches the daemon's current ACL view for one network over the control pipe and flattens it into
 * immutable records. TryGetLatestSnapshot sends one get_acl_rules request through a
 * DaemonControlClient and blocks for the reply. map_snapshot then converts the reply's ACL
 * section, filling absent parts with empty values.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using global::RALRAREX.Networking;

namespace RALRAREX.TapClient;

public sealed record AclMemberIdentitySnapshot(
    string ClientId,
    string AssignedIp,
    IReadOnlyList<string> Tags);

public sealed record AclSnapshotData(
    string NetworkId,
    DateTime GeneratedUtc,
    IReadOnlyList<AclRuleModel> Rules,
    string OwnDeviceClientId,
    string OwnDeviceAssignedIp,
    IReadOnlyList<string> OwnDeviceTags,
    IReadOnlyList<AclMemberIdentitySnapshot> OnlineMembers);

public sealed class AclSnapshotProviderClient
{
    private readonly DaemonControlClient _controlClient;

    [ExcludeFromCodeCoverage]
    public AclSnapshotProviderClient()
        : this(static (timeoutMs, ct) => new ValueTask<NamedPipeClientStream>(new DaemonControlClient(timeoutMs: timeoutMs).ConnectAsync(ct)))
    {
    }

    public AclSnapshotProviderClient(Func<int, CancellationToken, ValueTask<NamedPipeClientStream>> connector)
    {
        _controlClient = new DaemonControlClient(connector: connector);
    }

    public AclSnapshotData? TryGetLatestSnapshot(string networkId)
    {
        try
        {
            // Blocks the calling thread until the exchange completes. IO, invalid-operation and
            // timeout failures become null; other exceptions, such as
            // PlatformNotSupportedException or a JSON or date-format error, reach the caller.
            var response = _controlClient.TrySendRequestAsync(new DaemonControlRequest
            {
                Op = "get_acl_rules",
                NetworkId = networkId
            }).GetAwaiter().GetResult();

            // A missing reply or an absent ACL section gives null. An empty ACL object still
            // yields a snapshot whose fields are all empty.
            return response?.Acl is null
                ? null
                : map_snapshot(response.Acl);
        }
        catch (IOException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    private static AclSnapshotData map_snapshot(DaemonAclSnapshot snapshot)
    {
        return new AclSnapshotData(
            NetworkId: snapshot.Network?.NetworkId ?? string.Empty,
            GeneratedUtc: snapshot.GeneratedTimestampUtc,
            Rules: snapshot.Rules ?? [],
            OwnDeviceClientId: snapshot.OwnDevice?.ClientId ?? string.Empty,
            OwnDeviceAssignedIp: snapshot.OwnDevice?.AssignedIp ?? string.Empty,
            OwnDeviceTags: snapshot.OwnDevice?.Tags ?? [],
            OnlineMembers: (snapshot.OnlineMembers ?? []).Select(x => new AclMemberIdentitySnapshot(
                    ClientId: x.ClientId,
                    AssignedIp: x.AssignedIp,
                    Tags: x.Tags))
                .ToArray());
    }
}
