// Stand-in for the Melmera control plane (stubs/): the gRPC service ControlPlane of 002's schema, for members on this
// machine. It registers devices (Ed25519 challenge), logs them in with an auth key or a login link (opening the
// link's URL completes it as the seed's link user), gives each member an address in its network's subnet, and
// streams node-map snapshots and deltas to the connected members. State lives in memory, seeded from seed.json.
using System.Security.Cryptography;
using ControlPlane.Contracts.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Melmera.Stubs.ControlPlane;

public sealed class ControlPlaneService(ControlPlaneState state, ILogger<ControlPlaneService> logger) : global::ControlPlane.Contracts.V1.ControlPlane.ControlPlaneBase
{
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);

    public override Task<RegisterInitResponse> RegisterInit(RegisterInitRequest request, ServerCallContext context)
    {
        if (request.ClientPublicKey.Length != 32)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "client_public_key must be an Ed25519 key."));
        }

        var key = request.ClientPublicKey.ToByteArray();
        var clientId = "c-" + Convert.ToHexString(SHA256.HashData(key))[..12].ToLowerInvariant();
        return Task.FromResult(NewChallenge(new Challenge(clientId, key, [], DateTimeOffset.MinValue, request.ComputerName, request.ClientNodePublicKey),
            (id, nonce, expires) => new RegisterInitResponse { ChallengeId = id, Nonce = nonce, ExpiresAt = expires }));
    }

    public override Task<RegisterCompleteResponse> RegisterComplete(RegisterCompleteRequest request, ServerCallContext context)
    {
        if (!TryTakeChallenge(request.ChallengeId, request.NonceSignature, out var challenge, out var expired))
        {
            return Task.FromResult(new RegisterCompleteResponse
            {
                ErrorCode = expired ? RegistrationErrorCode.ChallengeExpired : RegistrationErrorCode.SignatureInvalid,
                ErrorMessage = expired ? "The challenge expired." : "The nonce signature does not verify.",
            });
        }

        lock (state.Sync)
        {
            state.Devices[challenge.ClientId] = new Device
            {
                ClientId = challenge.ClientId,
                PublicKey = challenge.PublicKey,
                ComputerName = challenge.ComputerName,
                NodePublicKey = challenge.NodePublicKey,
            };
        }

        logger.LogInformation("Registered {ClientId} ({Name}).", challenge.ClientId, challenge.ComputerName);
        return Task.FromResult(new RegisterCompleteResponse { Success = true, ClientId = challenge.ClientId });
    }

    public override Task<LoginInitResponse> LoginInit(LoginInitRequest request, ServerCallContext context)
    {
        Device? device;
        lock (state.Sync)
        {
            state.Devices.TryGetValue(request.ClientId, out device);
        }

        if (device is null)
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Unknown client id."));
        }

        return Task.FromResult(NewChallenge(new Challenge(device.ClientId, device.PublicKey, [], DateTimeOffset.MinValue, device.ComputerName, device.NodePublicKey),
            (id, nonce, expires) => new LoginInitResponse { ChallengeId = id, Nonce = nonce, ExpiresAt = expires }));
    }

    public override Task<LoginCompleteResponse> LoginComplete(LoginCompleteRequest request, ServerCallContext context)
    {
        if (!TryTakeChallenge(request.ChallengeId, request.NonceSignature, out var challenge, out var expired))
        {
            return Task.FromResult(new LoginCompleteResponse { ErrorCode = expired ? LoginErrorCode.ChallengeExpired : LoginErrorCode.SignatureInvalid, ErrorMessage = "The login challenge failed." });
        }

        var key = state.Seed.AuthKeys.FirstOrDefault(k => k.Key == request.AuthKey);
        if (key is null)
        {
            return Task.FromResult(new LoginCompleteResponse { ErrorCode = LoginErrorCode.InvalidAuthKey, ErrorMessage = "The auth key is not valid." });
        }

        if (request.TargetNetworkId.Length > 0 && request.TargetNetworkId != key.NetworkId)
        {
            return Task.FromResult(new LoginCompleteResponse { ErrorCode = LoginErrorCode.NetworkNotFound, ErrorMessage = $"The auth key does not grant network {request.TargetNetworkId}." });
        }

        var (session, member) = StartSession(challenge.ClientId, key.User, key.NetworkId, request.SuggestedName, request.ClientNodePublicKey);
        var user = state.Seed.Users.First(u => u.Email == key.User);
        return Task.FromResult(new LoginCompleteResponse
        {
            Success = true,
            SessionToken = session.Token,
            SessionExpiresAt = Timestamp.FromDateTimeOffset(session.ExpiresAt),
            UserEmail = user.Email,
            UserDisplayName = user.DisplayName,
            NetworkId = session.NetworkId,
            NameInNetwork = member.Name,
        });
    }

    public override Task<RequestLoginLinkResponse> RequestLoginLink(RequestLoginLinkRequest request, ServerCallContext context)
    {
        if (!TryTakeChallenge(request.ChallengeId, request.NonceSignature, out var challenge, out _))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "The login challenge failed."));
        }

        var link = new LoginLink
        {
            Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
            ClientId = challenge.ClientId,
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
        };
        lock (state.Sync)
        {
            state.Links[link.Code] = link;
        }

        return Task.FromResult(new RequestLoginLinkResponse
        {
            Code = link.Code,
            LoginUrl = $"{state.WebBaseUrl}/login/{link.Code}",
            ExpiresAt = Timestamp.FromDateTimeOffset(link.ExpiresAt),
        });
    }

    /// <summary>What GET /login/{code} does: the seed's link user logs the waiting device in to the user's first network.</summary>
    public bool CompleteLoginLink(string code)
    {
        LoginLink? link;
        Device? device;
        lock (state.Sync)
        {
            state.Links.TryGetValue(code, out link);
            device = link is null ? null : state.Devices.GetValueOrDefault(link.ClientId);
        }

        if (link is null || device is null || link.Session is not null || link.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return false;
        }

        var user = state.Seed.Users.First(u => u.Email == state.Seed.LoginLinkUser);
        link.Session = StartSession(device.ClientId, user.Email, user.Networks[0], device.ComputerName, device.NodePublicKey).Session;
        return true;
    }

    public override Task<PollLoginLinkResponse> PollLoginLink(PollLoginLinkRequest request, ServerCallContext context)
    {
        LoginLink? link;
        lock (state.Sync)
        {
            state.Links.TryGetValue(request.Code, out link);
        }

        if (link is null)
        {
            return Task.FromResult(new PollLoginLinkResponse { Status = LoginLinkStatus.Unknown });
        }

        if (link.Session is not { } session)
        {
            return Task.FromResult(new PollLoginLinkResponse { Status = link.ExpiresAt < DateTimeOffset.UtcNow ? LoginLinkStatus.Expired : LoginLinkStatus.Pending });
        }

        var user = state.Seed.Users.First(u => u.Email == session.UserEmail);
        string name;
        lock (state.Sync)
        {
            name = state.Members[session.NetworkId][session.ClientId].Name;
        }

        return Task.FromResult(new PollLoginLinkResponse
        {
            Status = LoginLinkStatus.Completed,
            SessionToken = session.Token,
            SessionExpiresAt = Timestamp.FromDateTimeOffset(session.ExpiresAt),
            UserEmail = user.Email,
            UserDisplayName = user.DisplayName,
            NetworkId = session.NetworkId,
            NameInNetwork = name,
        });
    }

    public override Task<LogoutResponse> Logout(LogoutRequest request, ServerCallContext context)
    {
        var session = Authenticate(context);
        lock (state.Sync)
        {
            state.Sessions.Remove(session.Token);
            state.Members[session.NetworkId].Remove(session.ClientId);
        }

        state.NotifyChanged(session.NetworkId);
        return Task.FromResult(new LogoutResponse { Ok = true });
    }

    public override Task<ListUserNetworksResponse> ListUserNetworks(ListUserNetworksRequest request, ServerCallContext context)
    {
        var session = Authenticate(context);
        var response = new ListUserNetworksResponse();
        lock (state.Sync)
        {
            foreach (var networkId in state.Seed.Users.First(u => u.Email == session.UserEmail).Networks)
            {
                var network = state.Network(networkId);
                var member = state.Members[networkId].GetValueOrDefault(session.ClientId);
                response.Networks.Add(new UserNetworkInfo
                {
                    NetworkId = network.NetworkId,
                    NetworkName = network.NetworkName,
                    NameInNetwork = member?.Name ?? string.Empty,
                    AssignedIp = member?.AssignedIp ?? string.Empty,
                    Status = member is null ? MembershipCertificateStatus.NotMember : MembershipCertificateStatus.Issued,
                    IsConnected = member?.OpenStreams > 0,
                    IsActiveOnDevice = networkId == session.NetworkId,
                    HasDeviceMembership = member is not null,
                });
            }
        }

        return Task.FromResult(response);
    }

    public override Task<SwapNetworkResponse> SwapNetwork(SwapNetworkRequest request, ServerCallContext context)
    {
        var session = Authenticate(context);
        var user = state.Seed.Users.First(u => u.Email == session.UserEmail);
        if (!user.Networks.Contains(request.NetworkId))
        {
            return Task.FromResult(new SwapNetworkResponse { StatusMessage = $"{user.Email} is not a member of {request.NetworkId}." });
        }

        Device device;
        lock (state.Sync)
        {
            device = state.Devices[session.ClientId];
            state.Sessions.Remove(session.Token);
            if (request.NetworkId != session.NetworkId)
            {
                state.Members[session.NetworkId].Remove(session.ClientId);
            }
        }

        state.NotifyChanged(session.NetworkId);
        var (next, member) = StartSession(session.ClientId, session.UserEmail, request.NetworkId, device.ComputerName, device.NodePublicKey);
        return Task.FromResult(new SwapNetworkResponse
        {
            Ok = true,
            StatusMessage = $"Switched to {state.Network(request.NetworkId).NetworkName}.",
            SessionToken = next.Token,
            SessionExpiresAt = Timestamp.FromDateTimeOffset(next.ExpiresAt),
            NameInNetwork = member.Name,
        });
    }

    public override Task<KeepAliveResponse> KeepAlive(KeepAliveRequest request, ServerCallContext context)
    {
        var session = Authenticate(context);
        var changed = false;
        lock (state.Sync)
        {
            if (state.Members[session.NetworkId].TryGetValue(session.ClientId, out var member))
            {
                var advertise = request.AdvertiseExitPoint == "true";
                changed = member.AdvertiseExitPoint != advertise;
                member.AdvertiseExitPoint = advertise;
            }
        }

        if (changed)
        {
            state.NotifyChanged(session.NetworkId);
        }

        return Task.FromResult(new KeepAliveResponse { Ok = true, ServerTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) });
    }

    public override Task<ReportActiveRelayResponse> ReportActiveRelay(ReportActiveRelayRequest request, ServerCallContext context)
    {
        var session = Authenticate(context);
        lock (state.Sync)
        {
            if (state.Members[session.NetworkId].TryGetValue(session.ClientId, out var member))
            {
                member.RelayId = request.RelayId;
            }
        }

        return Task.FromResult(new ReportActiveRelayResponse { Ok = true });
    }

    public override Task<ReportNetworkFlowsResponse> ReportNetworkFlows(ReportNetworkFlowsRequest request, ServerCallContext context)
    {
        Authenticate(context);
        var total = Interlocked.Add(ref state.FlowsReceived, request.Flows.Count);
        logger.LogInformation("Accepted {Count} flow records ({Total} in all).", request.Flows.Count, total);
        return Task.FromResult(new ReportNetworkFlowsResponse { Ok = true, Accepted = (uint)request.Flows.Count });
    }

    public override Task<ReportShadowAuditResponse> ReportShadowAudit(ReportShadowAuditRequest request, ServerCallContext context)
    {
        Authenticate(context);
        var total = Interlocked.Add(ref state.AuditRecordsReceived, request.Events.Count);
        logger.LogInformation("Accepted {Count} shadow audit records ({Total} in all).", request.Events.Count, total);
        return Task.FromResult(new ReportShadowAuditResponse { Ok = true, Accepted = (uint)request.Events.Count });
    }

    /// <summary>A snapshot, then a delta whenever the network's members change, a heartbeat when nothing did.</summary>
    public override async Task NodeMap(NodeMapRequest request, IServerStreamWriter<NodeMapUpdate> responseStream, ServerCallContext context)
    {
        var session = Authenticate(context);
        var signal = new SemaphoreSlim(0);
        void OnChanged(string networkId)
        {
            if (networkId == session.NetworkId)
            {
                signal.Release();
            }
        }

        Dictionary<string, NodeMapPeer> sent;
        NodeMapSnapshot snapshot;
        lock (state.Sync)
        {
            if (state.Members[session.NetworkId].TryGetValue(session.ClientId, out var self))
            {
                self.OpenStreams++;
            }

            snapshot = state.Snapshot(session.NetworkId, session.ClientId);
            sent = snapshot.Peers.ToDictionary(p => p.ClientId);
        }

        state.Changed += OnChanged;
        state.NotifyChanged(session.NetworkId);
        try
        {
            await responseStream.WriteAsync(new NodeMapUpdate { Snapshot = snapshot });
            while (!context.CancellationToken.IsCancellationRequested)
            {
                if (!await signal.WaitAsync(TimeSpan.FromSeconds(15), context.CancellationToken))
                {
                    await responseStream.WriteAsync(new NodeMapUpdate { Heartbeat = new NodeMapHeartbeat { GeneratedAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) } });
                    continue;
                }

                NodeMapDelta delta;
                lock (state.Sync)
                {
                    var now = state.Snapshot(session.NetworkId, session.ClientId);
                    delta = new NodeMapDelta { GeneratedAt = now.GeneratedAt, Self = now.Self };
                    delta.UpsertedPeers.AddRange(now.Peers.Where(p => !sent.TryGetValue(p.ClientId, out var before) || !before.Equals(p)));
                    delta.RemovedPeerClientIds.AddRange(sent.Keys.Except(now.Peers.Select(p => p.ClientId)));
                    delta.Policy = now.Policy;
                    delta.ExitPointDirective = now.ExitPointDirective;
                    delta.PendingUpdate = now.PendingUpdate;
                    sent = now.Peers.ToDictionary(p => p.ClientId);
                }

                await responseStream.WriteAsync(new NodeMapUpdate { Delta = delta });
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            state.Changed -= OnChanged;
            lock (state.Sync)
            {
                if (state.Members[session.NetworkId].TryGetValue(session.ClientId, out var self))
                {
                    self.OpenStreams--;
                }
            }

            state.NotifyChanged(session.NetworkId);
        }
    }

    private (Session Session, Member Member) StartSession(string clientId, string userEmail, string networkId, string suggestedName, ByteString nodePublicKey)
    {
        Session session;
        Member member;
        lock (state.Sync)
        {
            var device = state.Devices[clientId];
            if (!nodePublicKey.IsEmpty)
            {
                device.NodePublicKey = nodePublicKey;
            }

            member = state.Join(networkId, device, suggestedName);
            session = new Session(ControlPlaneState.NewToken(), clientId, userEmail, networkId, DateTimeOffset.UtcNow.Add(SessionLifetime));
            state.Sessions[session.Token] = session;
        }

        logger.LogInformation("{ClientId} logged in to {NetworkId} as {Name} ({Ip}).", clientId, networkId, member.Name, member.AssignedIp);
        state.NotifyChanged(networkId);
        return (session, member);
    }

    private Session Authenticate(ServerCallContext context)
    {
        var header = context.RequestHeaders.GetValue("authorization") ?? string.Empty;
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : string.Empty;
        lock (state.Sync)
        {
            if (state.Sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow)
            {
                return session;
            }
        }

        throw new RpcException(new Status(StatusCode.Unauthenticated, "No valid session."));
    }

    private T NewChallenge<T>(Challenge challenge, Func<string, ByteString, Timestamp, T> response)
    {
        var id = ControlPlaneState.NewToken();
        var nonce = RandomNumberGenerator.GetBytes(32);
        var stored = challenge with { Nonce = nonce, ExpiresAt = DateTimeOffset.UtcNow.Add(ChallengeLifetime) };
        lock (state.Sync)
        {
            state.Challenges[id] = stored;
        }

        return response(id, ByteString.CopyFrom(nonce), Timestamp.FromDateTimeOffset(stored.ExpiresAt));
    }

    /// <summary>Removes the challenge and checks the Ed25519 signature of its nonce with the key it was issued for.</summary>
    private bool TryTakeChallenge(string challengeId, ByteString signature, out Challenge challenge, out bool expired)
    {
        lock (state.Sync)
        {
            state.Challenges.Remove(challengeId, out challenge!);
        }

        expired = challenge is not null && challenge.ExpiresAt < DateTimeOffset.UtcNow;
        if (challenge is null || expired || signature.Length != 64)
        {
            return false;
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(challenge.PublicKey, 0));
        verifier.BlockUpdate(challenge.Nonce, 0, challenge.Nonce.Length);
        return verifier.VerifySignature(signature.ToByteArray());
    }
}
