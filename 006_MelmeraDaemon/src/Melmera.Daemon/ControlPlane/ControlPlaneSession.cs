/*
 * Holds this device's registration and user session with the control plane, and makes every gRPC
 * call through a primary channel with an optional fallback. EnsureRegisteredAsync runs under a
 * gate, and each login starts from it by signing a server nonce with the Ed25519 control-plane
 * key. Successful logins and network swaps pass through KeepSession, which writes the session
 * file, publishes the new document and raises SessionChanged; LogoutAsync undoes all three. The
 * client id and session are read and written through Volatile, because async flows may update them
 * while others read them.
 */
using System.Runtime.InteropServices;
using ControlPlane.Contracts.V1;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelmeraDaemon;
using ControlPlaneClient = ControlPlane.Contracts.V1.ControlPlane.ControlPlaneClient;

namespace Melmera.Daemon;

/// <summary>
/// This member's standing with the control plane: its registration (client id, from the node secret's Ed25519 key)
/// and its user session (kept with SessionStore). Calls without credentials of their own carry the session token
/// as the "authorization: Bearer" metadata entry.
/// </summary>
internal sealed class ControlPlaneSession : IDisposable
{
    public const string AuthorizationHeader = "authorization";

    private readonly ControlPlaneOptions options;
    private readonly NodeSecretMaterial secrets;
    private readonly string sessionPath;
    private readonly ILogger<ControlPlaneSession> logger;
    /// <summary>
    /// Built from ServerUrl and then FallbackServerUrl, with blank ones skipped, so index 0 is the
    /// primary. If both are blank the list is empty and every call fails at Client(0).
    /// </summary>
    private readonly List<GrpcChannel> channels = [];
    /// <summary>
    /// Lets only one registration run at a time; a caller that waited on it finds IsRegistered set
    /// and returns without sending a second RegisterInit.
    /// </summary>
    private readonly SemaphoreSlim registerGate = new(1, 1);
    /// <summary>
    /// Empty means not registered. The id reaches disk only as the ClientId of a kept
    /// SessionDocument, and the constructor restores it from there.
    /// </summary>
    private string clientId = string.Empty;
    private SessionDocument? session;

    public ControlPlaneSession(IOptions<TapClientOptions> optionsAccessor, NodeSecretMaterial secrets, ILogger<ControlPlaneSession> logger)
    {
        options = optionsAccessor.Value.ControlPlane;
        this.secrets = secrets;
        this.logger = logger;
        sessionPath = Path.Combine(Program.StateDirectory(optionsAccessor.Value), "session.secret");
        foreach (var url in new[] { options.ServerUrl, options.FallbackServerUrl }.Where(u => !string.IsNullOrWhiteSpace(u)))
        {
            var handler = new SocketsHttpHandler();
            if (options.UnsafeSkipTlsValidation)
            {
                handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            }

            channels.Add(GrpcChannel.ForAddress(url!, new GrpcChannelOptions { HttpHandler = handler }));
        }

        // A saved session restores both the token and the client id, so after a restart with a
        // saved session, EnsureRegisteredAsync returns at once.
        session = SessionStore.TryLoad(sessionPath, logger);
        clientId = session?.ClientId ?? string.Empty;
    }

    public event Action? SessionChanged;

    public string ClientId => Volatile.Read(ref clientId);

    public bool IsRegistered => ClientId.Length > 0;

    public SessionDocument? Session => Volatile.Read(ref session);

    public static string OsName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>Registers the device once: RegisterInit, then the nonce signed with the control-plane key.</summary>
    public async Task EnsureRegisteredAsync(CancellationToken cancellationToken)
    {
        await registerGate.WaitAsync(cancellationToken);
        try
        {
            // This is checked after taking the gate, not before, so callers queued behind a
            // running registration see its result.
            if (IsRegistered)
            {
                return;
            }

            var init = await CallAsync(c => c.RegisterInitAsync(new RegisterInitRequest
            {
                ComputerName = options.ComputerName,
                ProtocolVersion = options.ProtocolVersion,
                ClientPublicKey = ByteString.CopyFrom(secrets.ControlPlanePublicKey),
                ClientNodePublicKey = ByteString.CopyFrom(secrets.RelayPublicKeyBytes),
                Os = OsName,
                OsVersion = RuntimeInformation.OSDescription,
            }, cancellationToken: cancellationToken).ResponseAsync);
            // Sign applies secrets.ControlPlanePrivateKey to the raw nonce bytes, and the
            // challenge id ties this answer to the RegisterInit above.
            var complete = await CallAsync(c => c.RegisterCompleteAsync(new RegisterCompleteRequest
            {
                ChallengeId = init.ChallengeId,
                NonceSignature = Sign(init.Nonce),
            }, cancellationToken: cancellationToken).ResponseAsync);
            if (!complete.Success)
            {
                // A refusal throws with a snake_case code from ToCode. clientId stays empty, so a
                // later call tries registration again.
                throw new ControlPlaneRefusedException(ToCode(complete.ErrorCode), complete.ErrorMessage);
            }

            Volatile.Write(ref clientId, complete.ClientId);
            logger.LogInformation("Registered with the control plane as {ClientId}.", complete.ClientId);
        }
        finally
        {
            registerGate.Release();
        }
    }

    /// <summary>LoginInit and the signed challenge every login starts with.</summary>
    private async Task<(string ChallengeId, ByteString Signature)> BeginLoginAsync(CancellationToken cancellationToken)
    {
        await EnsureRegisteredAsync(cancellationToken);
        // LoginInit needs a client id, so registration has to finish first.
        var init = await CallAsync(c => c.LoginInitAsync(new LoginInitRequest { ClientId = ClientId }, cancellationToken: cancellationToken).ResponseAsync);
        return (init.ChallengeId, Sign(init.Nonce));
    }

    public async Task<LoginCompleteResponse> LoginWithAuthKeyAsync(string authKey, string? networkId, CancellationToken cancellationToken)
    {
        var (challengeId, signature) = await BeginLoginAsync(cancellationToken);
        var response = await CallAsync(c => c.LoginCompleteAsync(new LoginCompleteRequest
        {
            ChallengeId = challengeId,
            NonceSignature = signature,
            AuthKey = authKey,
            TargetNetworkId = networkId ?? string.Empty,
            SuggestedName = options.ComputerName,
            ClientNodePublicKey = ByteString.CopyFrom(secrets.RelayPublicKeyBytes),
        }, cancellationToken: cancellationToken).ResponseAsync);
        // A failed login is returned rather than thrown, and any stored session is left as it was.
        if (response.Success)
        {
            KeepSession(response.SessionToken, response.SessionExpiresAt, response.UserEmail, response.UserDisplayName, response.NameInNetwork);
        }

        return response;
    }

    public async Task<RequestLoginLinkResponse> RequestLoginLinkAsync(CancellationToken cancellationToken)
    {
        var (challengeId, signature) = await BeginLoginAsync(cancellationToken);
        // Neither this method nor PollLoginLinkAsync stores a session; only data passed to
        // KeepSession is kept.
        return await CallAsync(c => c.RequestLoginLinkAsync(new RequestLoginLinkRequest { ChallengeId = challengeId, NonceSignature = signature }, cancellationToken: cancellationToken).ResponseAsync);
    }

    public Task<PollLoginLinkResponse> PollLoginLinkAsync(string code, CancellationToken cancellationToken) =>
        CallAsync(c => c.PollLoginLinkAsync(new PollLoginLinkRequest { Code = code }, cancellationToken: cancellationToken).ResponseAsync);

    public void KeepSession(string token, Google.Protobuf.WellKnownTypes.Timestamp? expiresAt, string userEmail, string userDisplayName, string nameInNetwork)
    {
        var document = new SessionDocument
        {
            ClientId = ClientId,
            SessionToken = token,
            ExpiresAtUtc = expiresAt?.ToDateTime(),
            UserEmail = userEmail,
            UserDisplayName = userDisplayName,
            NameInNetwork = nameInNetwork,
        };
        // The ClientId current at this moment is copied into the document. The file is saved
        // first, then the in-memory document is swapped, then SessionChanged is raised, so event
        // handlers read the new session through Session.
        SessionStore.Save(sessionPath, document, logger);
        Volatile.Write(ref session, document);
        SessionChanged?.Invoke();
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The finally clears the local session even when the server call throws, and the
            // exception still reaches the caller.
            await CallAsync(c => c.LogoutAsync(new LogoutRequest(), Authorized(), cancellationToken: cancellationToken).ResponseAsync);
        }
        finally
        {
            SessionStore.Delete(sessionPath, logger);
            Volatile.Write(ref session, null);
            SessionChanged?.Invoke();
        }
    }

    public async Task<ListUserNetworksResponse> ListUserNetworksAsync(CancellationToken cancellationToken) =>
        await CallAsync(c => c.ListUserNetworksAsync(new ListUserNetworksRequest(), Authorized(), cancellationToken: cancellationToken).ResponseAsync);

    public async Task<SwapNetworkResponse> SwapNetworkAsync(string networkId, CancellationToken cancellationToken)
    {
        // The new document takes the token, expiry and name in network from the swap response, and
        // the email and display name from the current session.
        var current = Session ?? throw new InvalidOperationException("Not logged in.");
        var response = await CallAsync(c => c.SwapNetworkAsync(new SwapNetworkRequest { NetworkId = networkId }, Authorized(), cancellationToken: cancellationToken).ResponseAsync);
        if (response.Ok)
        {
            KeepSession(response.SessionToken, response.SessionExpiresAt, current.UserEmail, current.UserDisplayName, response.NameInNetwork);
        }

        return response;
    }

    /// <summary>
    /// This goes straight to channel 0 without CallAsync, so the node-map stream never moves to the
    /// fallback; the returned call is disposable and left to the caller.
    /// </summary>
    public AsyncServerStreamingCall<NodeMapUpdate> OpenNodeMap(CancellationToken cancellationToken) =>
        Client(0).NodeMap(new NodeMapRequest(), Authorized(), cancellationToken: cancellationToken);

    public Task<KeepAliveResponse> KeepAliveAsync(KeepAliveRequest request, CancellationToken cancellationToken)
    {
        // Fills the identity fields on the caller's own request object, overwriting whatever it
        // held.
        request.ClientId = ClientId;
        request.Os = OsName;
        request.OsVersion = RuntimeInformation.OSDescription;
        request.ProtocolVersion = options.ProtocolVersion;
        request.ClientNodePublicKey = ByteString.CopyFrom(secrets.RelayPublicKeyBytes);
        return CallAsync(c => c.KeepAliveAsync(request, Authorized(), cancellationToken: cancellationToken).ResponseAsync);
    }

    public Task<ReportActiveRelayResponse> ReportActiveRelayAsync(string relayId, CancellationToken cancellationToken) =>
        CallAsync(c => c.ReportActiveRelayAsync(new ReportActiveRelayRequest { RelayId = relayId }, Authorized(), cancellationToken: cancellationToken).ResponseAsync);

    public Task<ReportNetworkFlowsResponse> ReportNetworkFlowsAsync(ReportNetworkFlowsRequest request, CancellationToken cancellationToken) =>
        CallAsync(c => c.ReportNetworkFlowsAsync(request, Authorized(), cancellationToken: cancellationToken).ResponseAsync);

    public Task<ReportShadowAuditResponse> ReportShadowAuditAsync(ReportShadowAuditRequest request, CancellationToken cancellationToken) =>
        CallAsync(c => c.ReportShadowAuditAsync(request, Authorized(), cancellationToken: cancellationToken).ResponseAsync);

    /// <summary>An enum value as the control channel's code: LoginErrorCode.InvalidAuthKey → "invalid_auth_key".</summary>
    public static string ToCode(Enum value) => System.Text.RegularExpressions.Regex.Replace(value.ToString(), "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();

    /// <summary>
    /// Built anew for each call, so it carries the token current at that moment; with no session
    /// the value is "Bearer " with nothing after it.
    /// </summary>
    private Metadata Authorized() => new() { { AuthorizationHeader, "Bearer " + (Session?.SessionToken ?? string.Empty) } };

    /// <summary>
    /// Signs the nonce bytes with the control-plane private key and copies the signature into a new
    /// ByteString.
    /// </summary>
    private ByteString Sign(ByteString nonce) => ByteString.CopyFrom(Ed25519Crypto.Sign(nonce.Span, secrets.ControlPlanePrivateKey));

    /// <summary>
    /// Creates a client over the existing channel at that index; an index past the end of the list
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private ControlPlaneClient Client(int index) => new(channels[index]);

    /// <summary>Calls the server, then the fallback server when the first is unreachable.</summary>
    private async Task<T> CallAsync<T>(Func<ControlPlaneClient, Task<T>> call)
    {
        // Only Unavailable moves on, and only when another channel follows. With two channels,
        // Unavailable from index 0 retries on index 1; Unavailable from index 1, or any other
        // status from either channel, propagates. The delegate runs again for each channel, so the
        // same request object is sent again.
        for (var index = 0; ; index++)
        {
            try
            {
                return await call(Client(index));
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable && index + 1 < channels.Count)
            {
                logger.LogWarning("Control plane unreachable ({Message}); trying the fallback server.", ex.Status.Detail);
            }
        }
    }

    public void Dispose()
    {
        foreach (var channel in channels)
        {
            channel.Dispose();
        }
    }
}

/// <summary>The control plane answered with a refusal code (a RegistrationErrorCode or LoginErrorCode name).</summary>
internal sealed class ControlPlaneRefusedException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Holds the ToCode text of the enum value that the control plane refused with.
    /// </summary>
    public string Code { get; } = code;
}
