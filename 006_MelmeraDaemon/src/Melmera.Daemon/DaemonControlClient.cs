/*
 * Client side of the daemon's named-pipe control channel: it sends one JSON request per connection
 * and returns the parsed reply. A pluggable connector opens the stream; by default it opens the
 * local Windows pipe with a connect timeout. Requests and replies are framed as a 4-byte length
 * header followed by a UTF-8 JSON body. A reply is first deserialized through the source-generated
 * context, then parsed again as a raw JsonElement so the Status, Acl, Ping and Telemetry sections
 * can be rebuilt field by field. TrySendRequestAsync ties these steps together and disposes the
 * pipe after the single exchange.
 */
using Melmera.Device;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RALRAREX.Logging;
using RALRAREX.Networking;

namespace RALRAREX.TapClient;

/// <summary>
/// Base daemon control transport and protocol primitives.
/// </summary>
public class DaemonControlClient
{
    /// <summary>
    /// Default named pipe used by the daemon control channel.
    /// </summary>
    public const string DefaultNamedPipeName = "mj-tap-daemon-control";

    /// <summary>
    /// Default timeout, in milliseconds, when connecting to the daemon.
    /// </summary>
    public const int DefaultTimeoutMs = 3000;

    /// <summary>
    /// Called with TimeoutMs and the caller's token, and must return an already connected stream.
    /// Ownership of that stream passes to whoever called ConnectAsync.
    /// </summary>
    private readonly Func<int, CancellationToken, ValueTask<NamedPipeClientStream>> _connector;

    /// <summary>
    /// Initializes a new instance of the <see cref="DaemonControlClient"/> class.
    /// </summary>
    /// <param name="timeoutMs">The timeout in milliseconds for the named pipe connection.</param>
    public DaemonControlClient(int timeoutMs = DefaultTimeoutMs)
        : this(static (timeoutMs, ct) => ConnectInternalAsync(DefaultNamedPipeName, timeoutMs, currentTimeout: false, ct), timeoutMs)
    {
    }

    /// <summary>Gets the timeout, in milliseconds, used when connecting to the daemon.</summary>
    public int TimeoutMs { get; }

    /// <summary>
    /// Lets callers supply their own connector. timeoutMs is only handed to the connector and is
    /// not enforced anywhere else in this class.
    /// </summary>
    internal DaemonControlClient(Func<int, CancellationToken, ValueTask<NamedPipeClientStream>> connector, int timeoutMs = DefaultTimeoutMs)
    {
        _connector = connector;
        TimeoutMs = timeoutMs;
    }

    [ExcludeFromCodeCoverage]
    public async Task<DaemonControlResponse?> TrySendRequestAsync(DaemonControlRequest request, CancellationToken ct = default)
    {
        // await using disposes the pipe once the reply is read, so every call opens a fresh
        // connection.
        await using var stream = await ConnectAsync(ct);
        return await SendRequestAsync(stream, request, ct);
    }

    /// <summary>Connects to the daemon named pipe.</summary>
    [ExcludeFromCodeCoverage]
    public async Task<NamedPipeClientStream> ConnectAsync(CancellationToken ct = default)
    {
        return await _connector(TimeoutMs, ct);
    }

    /// <summary>
    /// Sends a control request over an established daemon named pipe stream.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static async Task<DaemonControlResponse?> SendRequestAsync(
        NamedPipeClientStream stream,
        DaemonControlRequest request,
        CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        // Serializing into a buffer first gives the complete text. The protocol handler re-encodes
        // it to UTF-8 to compute the length header.
        await JsonSerializer.SerializeAsync(ms, request, TapClientJsonSerializerContext.Default.DaemonControlRequest, ct);
        var response = await RequestResponseProtocolHandlerAsync(stream, Encoding.UTF8.GetString(ms.ToArray()), ct);
        // Null here means the reply header held a length outside the accepted range.
        if (response is null)
            return null;

        // The generated context matches property names case-insensitively. Malformed JSON makes
        // this throw JsonException, which is not caught here.
        var result = JsonSerializer.Deserialize(response, TapClientJsonSerializerContext.Default.DaemonControlResponse);
        // The same text is parsed again as a raw element. Each section found below as a JSON
        // object replaces whatever the typed pass set for it; a missing or non-object section
        // leaves the typed result unchanged. JsonElement.TryGetProperty compares names ordinally,
        // so these lookups are case-sensitive, unlike the typed pass.
        if (result is not null && JsonSerializer.Deserialize(response, TapClientJsonSerializerContext.Default.JsonElement) is JsonElement element)
        {
            if (element.TryGetProperty("Status", out var statusElement) &&
                statusElement.ValueKind == JsonValueKind.Object)
            {
                // Fields not found below keep the defaults of a freshly constructed snapshot.
                var statusSnapshot = new NetworkingStatusSnapshot();
                // Only a JSON true sets the flag; false, a missing value or any other kind leaves
                // the default.
                if (statusElement.TryGetProperty("IsServiceRunning", out var prop) && prop.ValueKind == JsonValueKind.True)
                    statusSnapshot.IsServiceRunning = true;
                // Enum.TryParse ignores case here. It also accepts a numeric string such as "7",
                // even when no member has that value; an unparseable string leaves the default.
                if (statusElement.TryGetProperty("LinkState", out prop) && prop.ValueKind == JsonValueKind.String &&
                    Enum.TryParse(typeof(LinkState), prop.GetString(), true, out var linkState))
                    statusSnapshot.LinkState = (LinkState)linkState;
                if (statusElement.TryGetProperty("AssignedIp", out prop) && prop.ValueKind == JsonValueKind.String)
                    statusSnapshot.AssignedIp = prop.GetString()!;
                if (statusElement.TryGetProperty("TapDeviceName", out prop) && prop.ValueKind == JsonValueKind.String)
                    statusSnapshot.TapDeviceName = prop.GetString()!;
                if (statusElement.TryGetProperty("SignalingState", out prop) && prop.ValueKind == JsonValueKind.String &&
                    Enum.TryParse(typeof(SignalingState), prop.GetString(), true, out var signalingState))
                    statusSnapshot.SignalingState = (SignalingState)signalingState;
                if (statusElement.TryGetProperty("SignalingStatusText", out prop) && prop.ValueKind == JsonValueKind.String)
                    statusSnapshot.SignalingStatusText = prop.GetString()!;
                if (statusElement.TryGetProperty("TransportMode", out prop) && prop.ValueKind == JsonValueKind.String &&
                    Enum.TryParse(typeof(TransportMode), prop.GetString(), true, out var transportMode))
                    statusSnapshot.TransportMode = (TransportMode)transportMode;
                if (statusElement.TryGetProperty("TransportStatusText", out prop) && prop.ValueKind == JsonValueKind.String)
                    statusSnapshot.TransportStatusText = prop.GetString()!;

                result.Status = statusSnapshot;
            }
            if (element.TryGetProperty("Acl", out var aclElement) &&
                aclElement.ValueKind == JsonValueKind.Object)
            {
                // Built from scratch, so rules, owner and members absent from the JSON stay at the
                // defaults of a new DaemonAclSnapshot.
                var aclSnapshot = new DaemonAclSnapshot();
                JsonElement prop;
                if (aclElement.TryGetProperty("Network", out var aclSnapshotElement) &&
                    aclSnapshotElement.ValueKind == JsonValueKind.Object)
                {
                    var networkSnapshot = new DaemonNetworkAclSnapshot();
                    if (aclSnapshotElement.TryGetProperty("NetworkId", out prop) && prop.ValueKind == JsonValueKind.String)
                        networkSnapshot.NetworkId = prop.GetString()!;
                    if (aclSnapshotElement.TryGetProperty("AssignedIp", out prop) && prop.ValueKind == JsonValueKind.String)
                        networkSnapshot.AssignedIp = prop.GetString()!;
                    if (aclSnapshotElement.TryGetProperty("ClientId", out prop) && prop.ValueKind == JsonValueKind.String)
                        networkSnapshot.ClientId = prop.GetString()!;
                    if (aclSnapshotElement.TryGetProperty("Tags", out prop) && prop.ValueKind == JsonValueKind.Array)
                    {
                        // Non-string entries are dropped rather than failing the parse. For
                        // example, ["a", 1, null, "b"] becomes ["a", "b"].
                        networkSnapshot.Tags = prop.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString() ?? string.Empty)
                            .ToArray();
                    }
                    aclSnapshot.Network = networkSnapshot;
                }
                if (aclElement.TryGetProperty("GeneratedTimestampUtc", out var propDate) && propDate.ValueKind == JsonValueKind.String)
                    aclSnapshot.GeneratedTimestampUtc = propDate.GetDateTime();
                if (aclElement.TryGetProperty("Rules", out prop) && prop.ValueKind == JsonValueKind.Array)
                {
                    // Non-object entries are skipped. Within a rule, Sources and Destinations are
                    // read only as single strings, so an array value leaves that property at its
                    // default.
                    aclSnapshot.Rules = prop.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.Object)
                        .Select(x =>
                        {
                            var model = new AclRuleModel();
                            if (x.TryGetProperty("Action", out var actionProp) && actionProp.ValueKind == JsonValueKind.String)
                                model.Action = actionProp.GetString()!;
                            if (x.TryGetProperty("Sources", out actionProp) && actionProp.ValueKind == JsonValueKind.String)
                                model.Sources = actionProp.GetString()!;
                            if (x.TryGetProperty("Destinations", out actionProp) && actionProp.ValueKind == JsonValueKind.String)
                                model.Destinations = actionProp.GetString()!;
                            return model;
                        })
                        .ToArray();
                }
                if (aclElement.TryGetProperty("OwnDevice", out var aclOwnDeviceElement) &&
                    aclOwnDeviceElement.ValueKind == JsonValueKind.Object)
                {
                    // Owner identity tags become a List, whereas network tags above become an
                    // array.
                    var deviceIdentity = new DaemonAclDeviceIdentitySnapshot();
                    if (aclOwnDeviceElement.TryGetProperty("ClientId", out prop) && prop.ValueKind == JsonValueKind.String)
                        deviceIdentity.ClientId = prop.GetString()!;
                    if (aclOwnDeviceElement.TryGetProperty("AssignedIp", out prop) && prop.ValueKind == JsonValueKind.String)
                        deviceIdentity.AssignedIp = prop.GetString()!;
                    if (aclOwnDeviceElement.TryGetProperty("Tags", out prop) && prop.ValueKind == JsonValueKind.Array)
                    {
                        deviceIdentity.Tags = prop.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString() ?? string.Empty)
                            .ToList();
                    }
                    aclSnapshot.OwnDevice = deviceIdentity;
                }
                if (aclElement.TryGetProperty("OnlineMembers", out var aclOnlineMembersElement) &&
                    aclOnlineMembersElement.ValueKind == JsonValueKind.Array)
                {
                    var identities = new List<DaemonAclDeviceIdentitySnapshot>();
                    // Entries that are not objects are skipped with continue. The remaining
                    // members keep their order from the JSON.
                    foreach (var member in aclOnlineMembersElement.EnumerateArray())
                    {
                        if (member.ValueKind != JsonValueKind.Object)
                            continue;

                        var identity = new DaemonAclDeviceIdentitySnapshot();
                        if (member.TryGetProperty("ClientId", out prop) && prop.ValueKind == JsonValueKind.String)
                            identity.ClientId = prop.GetString()!;
                        if (member.TryGetProperty("AssignedIp", out prop) && prop.ValueKind == JsonValueKind.String)
                            identity.AssignedIp = prop.GetString()!;
                        if (member.TryGetProperty("Tags", out prop) && prop.ValueKind == JsonValueKind.Array)
                        {
                            identity.Tags = prop.EnumerateArray()
                                .Where(x => x.ValueKind == JsonValueKind.String)
                                .Select(x => x.GetString() ?? string.Empty)
                                .ToList();
                        }

                        identities.Add(identity);
                    }

                    aclSnapshot.OnlineMembers = identities;
                }


                // Assigned even when every subsection was absent, so "Acl": {} yields a non-null
                // snapshot with default contents.
                result.Acl = aclSnapshot;
            }

            if (element.TryGetProperty("Ping", out var pingElement) &&
                pingElement.ValueKind == JsonValueKind.Object)
            {
                var pingSnapshot = new DaemonPingSnapshot();

                // As with IsServiceRunning, only true is taken here. The monitoring flags below
                // accept both true and false.
                if (pingElement.TryGetProperty("EngineRunning", out var prop) && prop.ValueKind == JsonValueKind.True)
                    pingSnapshot.EngineRunning = true;

                if (pingElement.TryGetProperty("GeneratedTimestampUtc", out var tsProp) && tsProp.ValueKind == JsonValueKind.String)
                    pingSnapshot.GeneratedTimestampUtc = tsProp.GetDateTime();

                if (pingElement.TryGetProperty("Summary", out prop) && prop.ValueKind == JsonValueKind.String)
                    pingSnapshot.Summary = prop.GetString()!;

                if (pingElement.TryGetProperty("RoundTrips", out prop) &&
                    prop.ValueKind == JsonValueKind.Array)
                {
                    // RoundTrips and Exits keep only string entries, in array order.
                    pingSnapshot.RoundTrips = prop.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? string.Empty)
                        .ToArray();
                }

                if (pingElement.TryGetProperty("Exits", out prop) &&
                    prop.ValueKind == JsonValueKind.Array)
                {
                    pingSnapshot.Exits = prop.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? string.Empty)
                        .ToArray();
                }

                // Both literals are read, so an explicit false overrides whatever default the
                // snapshot type has.
                if (pingElement.TryGetProperty("MonitoringEnabled", out prop) &&
                    (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False))
                {
                    pingSnapshot.MonitoringEnabled = prop.GetBoolean();
                }

                if (pingElement.TryGetProperty("MonitoringActive", out prop) &&
                    (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False))
                {
                    pingSnapshot.MonitoringActive = prop.GetBoolean();
                }

                result.Ping = pingSnapshot;
            }

            if (element.TryGetProperty("Telemetry", out var telemetryElement) &&
                telemetryElement.ValueKind == JsonValueKind.Object)
            {
                // Only the fields present with the expected JSON kind are copied; everything else
                // stays at the defaults of a new snapshot.
                var telemetrySnapshot = new DaemonTelemetrySnapshot();

                if (telemetryElement.TryGetProperty("GeneratedTimestampUtc", out var tsProp) && tsProp.ValueKind == JsonValueKind.String)
                    telemetrySnapshot.GeneratedTimestampUtc = tsProp.GetDateTime();

                if (telemetryElement.TryGetProperty("ClientId", out var prop) && prop.ValueKind == JsonValueKind.String)
                    telemetrySnapshot.ClientId = prop.GetString()!;

                if (telemetryElement.TryGetProperty("IsMonitoring", out prop) &&
                    (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False))
                {
                    telemetrySnapshot.IsMonitoring = prop.GetBoolean();
                }

                if (telemetryElement.TryGetProperty("HandshakeStatusText", out prop) && prop.ValueKind == JsonValueKind.String)
                    telemetrySnapshot.HandshakeStatusText = prop.GetString()!;

                if (telemetryElement.TryGetProperty("ProbeStatusText", out prop) && prop.ValueKind == JsonValueKind.String)
                    telemetrySnapshot.ProbeStatusText = prop.GetString()!;

                if (telemetryElement.TryGetProperty("Peers", out prop) && prop.ValueKind == JsonValueKind.Array)
                {
                    // Non-object peer entries are skipped. The static lambda rules out capturing
                    // state from the surrounding method.
                    telemetrySnapshot.Peers = prop.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.Object)
                        .Select(static peerElement =>
                        {
                            var peer = new DaemonPeerTelemetrySnapshot();

                            if (peerElement.TryGetProperty("TargetClientId", out var peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.TargetClientId = peerProp.GetString()!;

                            if (peerElement.TryGetProperty("TargetRemoteAddress", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.TargetRemoteAddress = peerProp.GetString()!;

                            if (peerElement.TryGetProperty("TransportMode", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.TransportMode = peerProp.GetString()!;

                            if (peerElement.TryGetProperty("TransportStatusText", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.TransportStatusText = peerProp.GetString()!;

                            if (peerElement.TryGetProperty("IsTransportConnected", out peerProp) &&
                                (peerProp.ValueKind == JsonValueKind.True || peerProp.ValueKind == JsonValueKind.False))
                            {
                                peer.IsTransportConnected = peerProp.GetBoolean();
                            }

                            if (peerElement.TryGetProperty("IsHandshakeComplete", out peerProp) &&
                                (peerProp.ValueKind == JsonValueKind.True || peerProp.ValueKind == JsonValueKind.False))
                            {
                                peer.IsHandshakeComplete = peerProp.GetBoolean();
                            }

                            // GetDouble accepts any JSON number, including integers such as 12.
                            if (peerElement.TryGetProperty("LastMeasuredLatencyMs", out peerProp) && peerProp.ValueKind == JsonValueKind.Number)
                                peer.LastMeasuredLatencyMs = peerProp.GetDouble();

                            // GetInt32 throws FormatException for a fractional or out-of-range
                            // number such as 2.5 or 3000000000, and that exception reaches the
                            // caller.
                            if (peerElement.TryGetProperty("ProbeTimeoutCount", out peerProp) && peerProp.ValueKind == JsonValueKind.Number)
                                peer.ProbeTimeoutCount = peerProp.GetInt32();

                            // Each of the three probe timestamps is read independently, so a peer
                            // may carry any combination of them.
                            if (peerElement.TryGetProperty("LastProbeAttemptUtc", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.LastProbeAttemptUtc = peerProp.GetDateTime();

                            if (peerElement.TryGetProperty("LastProbeSuccessUtc", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.LastProbeSuccessUtc = peerProp.GetDateTime();

                            if (peerElement.TryGetProperty("LastProbeTimeoutUtc", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.LastProbeTimeoutUtc = peerProp.GetDateTime();

                            if (peerElement.TryGetProperty("StatusText", out peerProp) && peerProp.ValueKind == JsonValueKind.String)
                                peer.StatusText = peerProp.GetString()!;

                            return peer;
                        })
                        .ToArray();
                }

                result.Telemetry = telemetrySnapshot;
            }
        }

        // Null only when the typed pass returned null. Otherwise it carries both the typed values
        // and the rebuilt sections.
        return result;
    }

    /// <summary>
    /// Sends one length-prefixed request payload and reads one length-prefixed response payload.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static async Task<string?> RequestResponseProtocolHandlerAsync(Stream stream, string requestJson, CancellationToken ct = default)
    {
        // The header carries the UTF-8 byte count, not the character count. A 10-character string
        // containing one two-byte character gives 11.
        var request = Encoding.UTF8.GetBytes(requestJson);
        var lenBytes = new byte[4];
        BytesOperation.WriteInt32BigEndian(lenBytes, request.Length);
        await stream.WriteAsync(lenBytes, ct);
        await stream.WriteAsync(request, ct);
        // Flushing before reading makes sure the whole request has been written out before the
        // reply is awaited.
        await stream.FlushAsync(ct);

        var thdr = new byte[4];
        // ReadExactlyAsync throws EndOfStreamException if the pipe closes before four bytes
        // arrive. That type derives from IOException.
        await stream.ReadExactlyAsync(thdr, ct);
        var thdrLen = BytesOperation.ReadInt32BigEndian(thdr);
        // A zero, negative or oversized length returns null before any body buffer is allocated. A
        // bad header therefore cannot force a large allocation, and the body is left unread.
        if (thdrLen is <= 0 or > DaemonConstants.DefaultMaxTlvBodyBytes)
            return null;
        var ttbody = new byte[thdrLen];
        // Fills the whole buffer or throws. A partial body never reaches decoding.
        await stream.ReadExactlyAsync(ttbody, ct);
        return Encoding.UTF8.GetString(ttbody);
    }

    [ExcludeFromCodeCoverage]
    public static async Task<NamedPipeClientStream?> TryConnectAsync(CancellationToken ct = default)
    {
        try
        {
            // Uses the default pipe name and timeout. Timeout and IO failures become null;
            // cancellation and PlatformNotSupportedException still propagate. On success the
            // caller owns the returned stream.
            return await ConnectInternalAsync(DefaultNamedPipeName, DefaultTimeoutMs, currentTimeout: false, ct);
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static async ValueTask<NamedPipeClientStream> ConnectInternalAsync(
        string pipeName,
        int timeoutMs,
        bool currentTimeout = false,
        CancellationToken ct = default)
    {
        // Checked before any pipe object is created, so nothing needs disposing on this path.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();

        // "." names the local machine. Asynchronous options are needed for the awaited connect and
        // for read/write calls that honor cancellation.
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // When true, the connect waits until it succeeds or the token is cancelled. Both calls
            // in this class pass false, so the timeout branch is the one that runs.
            if (currentTimeout)
                await client.ConnectAsync(ct);
            else
                await client.ConnectAsync(timeoutMs, ct);
        }
        catch
        {
            // Disposing before rethrowing releases the handle of a stream that never connected.
            // The caller receives only the original exception.
            await client.DisposeAsync();
            throw;
        }
        // The connected stream now belongs to the caller, who must dispose it.
        return client;
    }
}
