/*
 * Handles one request per connection on a control stream: reads a single bounded, time-limited
 * line, parses it as a JSON command, and writes back exactly one JSON response line. HandleAsync
 * drives the flow. ReadRequestLineAsync enforces the size cap and the read deadline. ProcessAsync
 * deserializes the request, stamps the caller identity, applies the stopped-daemon gate and
 * dispatches to the control API under a per-command deadline. Size overflow, read timeouts and
 * command timeouts all become error responses rather than escaping. The only exception that
 * escapes is a cancellation raised through the caller's own token.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Melmera.Daemon;

/// <summary>
/// Stateless between connections apart from the injected control API and IPC options, so one
/// instance can serve many streams as long as the control API tolerates concurrent calls.
/// </summary>
internal sealed class DaemonControlRequestProcessor
{
    private readonly ITapClientControlApi controlApi;
    private readonly IpcOptions options;

    // JSON requests span a single line; cap the total size so the IPC
    // layer cannot be used to pin unbounded memory.
    private const int MaxRequestChars = 64 * 1024;

    public DaemonControlRequestProcessor(
        ITapClientControlApi controlApi,
        IOptions<TapClientOptions> optionsAccessor)
    {
        this.controlApi = controlApi;
        // The IPC section is captured once here; every deadline below is derived from its
        // RequestTimeoutSeconds.
        options = optionsAccessor.Value.Ipc;
    }

    /// <summary>
    /// Because both wrappers are created without leaveOpen, disposing them at the end also closes
    /// the stream, so each connection carries one request and one response. The optional resolver
    /// is only invoked after a request parses, and it runs on this handler's flow.
    /// </summary>
    public async Task HandleAsync(
        Stream stream,
        CancellationToken cancellationToken,
        Func<string?>? callerSidResolver = null)
    {
        using StreamReader reader = new(stream);
        using StreamWriter writer = new(stream)
        {
            AutoFlush = true
        };

        DaemonControlResponse response;
        // Declared outside the try block so the timeout handler can tell whether the deadline
        // fired while reading (still null) or while the command ran (set).
        string? rawRequest = null;
        try
        {
            rawRequest = await ReadRequestLineAsync(reader, cancellationToken);
            // A null result means clean EOF with no data; it lands here together with
            // whitespace-only lines as "Empty request."
            response = string.IsNullOrWhiteSpace(rawRequest)
                ? new DaemonControlResponse { Success = false, Error = "Empty request." }
                : await ProcessAsync(rawRequest, callerSidResolver, cancellationToken);
        }
        catch (RequestTooLargeException)
        {
            // Raised only by ReadRequestLineAsync once the line would exceed MaxRequestChars; the
            // partially read text is discarded.
            response = new DaemonControlResponse
            {
                Success = false,
                Error = "Request exceeds the maximum allowed size."
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The bounded read deadline fired while the client was still
            // dribbling bytes, or the command's own deadline fired.
            // Surface a clean error instead of leaking.
            response = new DaemonControlResponse
            {
                Success = false,
                Error = rawRequest is null ? "Request read timed out." : "Command timed out."
            };
        }

        // Serialized through the source-generated context, so the response shape is fixed by
        // DaemonControlResponse's contract.
        string encodedResponse = JsonSerializer.Serialize(
            response,
            TapClientJsonSerializerContext.Default.DaemonControlResponse);
        // With AutoFlush on, the line reaches the stream before the writer and stream are
        // disposed.
        await writer.WriteLineAsync(encodedResponse);
    }

    // Reads a newline-terminated request with two bounds:
    //   1. a per-connection timeout, so a client that connects (and
    //      therefore ties up a pool slot) but never finishes the line
    //      cannot hold the connection open forever;
    //   2. a size cap on the accumulated request text, so the IPC layer
    //      cannot be used to pin unbounded memory.
    // Returns null on clean EOF (the client closed without sending a line).
    private async Task<string?> ReadRequestLineAsync(
        StreamReader reader,
        CancellationToken cancellationToken)
    {
        // Clamped to at least one second, so a configured 0 or a negative value still gives a
        // 1-second read window rather than an already-expired token.
        int readTimeoutSeconds = Math.Max(1, options.RequestTimeoutSeconds);
        using CancellationTokenSource readTimeoutCts = new(TimeSpan.FromSeconds(readTimeoutSeconds));
        using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            readTimeoutCts.Token);
        // The caller's token and the read deadline are linked, so either one cancels the pending
        // read. HandleAsync's exception filter then separates the two cases.
        CancellationToken token = linkedCts.Token;

        StringBuilder builder = new();
        // A fixed 1024-char chunk is reused for every read. The size limit is enforced per
        // character below, not per chunk.
        char[] buffer = new char[1024];

        while (true)
        {
            int read = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
            // A partial line at EOF is still returned and processed as a request. An empty builder
            // yields null, which is reported as an empty request.
            if (read == 0)
            {
                // EOF without a terminating newline.
                return builder.Length == 0 ? null : builder.ToString();
            }

            for (int index = 0; index < read; index++)
            {
                char ch = buffer[index];
                // The first newline ends the request. Any characters after it in the same chunk
                // are dropped, since only one request is served per connection.
                if (ch == '\n')
                {
                    // Strips trailing carriage returns so CRLF-terminated clients parse the same
                    // as LF-only ones.
                    return builder.ToString().TrimEnd('\r');
                }

                // The check runs before appending, so exactly 65,536 characters are accepted. The
                // 65,537th non-newline character throws, while a newline arriving at that point
                // still returns normally.
                if (builder.Length >= MaxRequestChars)
                {
                    throw new RequestTooLargeException();
                }

                builder.Append(ch);
            }
        }
    }

    /// <summary>
    /// Turns a missing or throwing resolver into a null caller identity, so a failed identity
    /// lookup never fails the request itself.
    /// </summary>
    private static string? ResolveCallerSid(Func<string?>? resolver)
    {
        if (resolver is null)
        {
            return null;
        }

        try
        {
            return resolver();
        }
        catch
        {
            // Impersonation unsupported / token query failed.
            return null;
        }
    }

    private async Task<DaemonControlResponse> ProcessAsync(
        string rawRequest,
        Func<string?>? callerSidResolver,
        CancellationToken cancellationToken)
    {
        DaemonControlRequest? request;
        try
        {
            // Malformed JSON yields "Invalid JSON request." A literal "null" deserializes to null
            // and is caught by the Command check below.
            request = JsonSerializer.Deserialize(
                rawRequest,
                TapClientJsonSerializerContext.Default.DaemonControlRequest);
        }
        catch (JsonException)
        {
            return new DaemonControlResponse
            {
                Success = false,
                Error = "Invalid JSON request."
            };
        }

        // A null request or a blank command is rejected before any caller lookup or control API
        // call is made.
        if (request is null || string.IsNullOrWhiteSpace(request.Command))
        {
            return new DaemonControlResponse
            {
                Success = false,
                Error = "Command is required."
            };
        }

        // Overwrites whatever the parsed request held, so the identity forwarded to shadow_start
        // always comes from the resolver, never from client JSON.
        request.CallerSid = ResolveCallerSid(callerSidResolver);

        // get_status is answered before the stopped-daemon gate, so status stays readable even
        // when the user has stopped the daemon.
        if (string.Equals(request.Command, "get_status", StringComparison.OrdinalIgnoreCase))
        {
            return new DaemonControlResponse
            {
                Success = true,
                Status = controlApi.GetStatus()
            };
        }

        // This snapshot is taken once and reused, both for the gate below and for the
        // tagged-device check in swap_network.
        DaemonStatusSnapshot statusGate = controlApi.GetStatus();

        // When the user has explicitly stopped the daemon, refuse every
        // command other than start, stop and login with a clean,
        // displayable diagnostic.
        if (!statusGate.WantRunning &&
            !string.Equals(request.Command, "start", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Command, "stop", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Command, "login_via_link", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Command, "login_with_auth_key", StringComparison.OrdinalIgnoreCase))
        {
            return new DaemonControlResponse
            {
                Success = false,
                Code = "daemon_stopped",
                Error = "melmera is not running. Run `melmera start` to bring the data plane back online.",
                Status = statusGate
            };
        }

        // get_telemetry is the only command past the gate that gets no deadline of its own; it
        // runs synchronously.
        if (string.Equals(request.Command, "get_telemetry", StringComparison.OrdinalIgnoreCase))
        {
            return CreateResponse(controlApi.GetTelemetry());
        }

        // Most command branches follow this pattern: a deadline of max(floor,
        // RequestTimeoutSeconds) linked to the caller's token. The floor here is 3 seconds, so a
        // configured 1 still waits 3. If the API surfaces cancellation from the deadline,
        // HandleAsync reports "Command timed out."
        if (string.Equals(request.Command, "get_acls", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(3, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.GetAclsAsync(linkedCts.Token));
        }

        if (string.Equals(request.Command, "configure", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(3, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            // Only the DebugLogs field of the request is forwarded; other request fields are
            // ignored for configure.
            return CreateResponse(await controlApi.ConfigureAsync(request.DebugLogs, linkedCts.Token));
        }

        if (string.Equals(request.Command, "start", StringComparison.OrdinalIgnoreCase))
        {
            // Bring the data plane back online.
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(3, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.StartAsync(linkedCts.Token));
        }

        if (string.Equals(request.Command, "stop", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(3, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.StopAsync(linkedCts.Token));
        }

        if (string.Equals(request.Command, "ping", StringComparison.OrdinalIgnoreCase))
        {
            // The client's timeout, or max(3, RequestTimeoutSeconds)×1000 when it is absent, is
            // clamped to 500–30,000 ms. For example, 100 becomes 500, 60,000 becomes 30,000, and
            // no value with a configured 10 gives 10,000. The same value bounds the cancellation
            // and is passed to PingAsync.
            int timeoutMilliseconds = Math.Clamp(
                request.TimeoutMilliseconds ?? (Math.Max(3, options.RequestTimeoutSeconds) * 1000),
                500,
                30_000);
            using CancellationTokenSource timeoutCts = new(TimeSpan.FromMilliseconds(timeoutMilliseconds));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.PingAsync(
                request.Target ?? string.Empty,
                timeoutMilliseconds,
                linkedCts.Token));
        }

        if (string.Equals(request.Command, "login_via_link", StringComparison.OrdinalIgnoreCase))
        {
            // Login waits at least 60 seconds, leaving time for an interactive link flow to
            // complete.
            int effectiveRequestTimeoutSeconds = Math.Max(
                60,
                options.RequestTimeoutSeconds);
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(effectiveRequestTimeoutSeconds));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.LoginViaLinkAsync(linkedCts.Token));
        }

        if (string.Equals(request.Command, "login_with_auth_key", StringComparison.OrdinalIgnoreCase))
        {
            int effectiveRequestTimeoutSeconds = Math.Max(
                60,
                options.RequestTimeoutSeconds);
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(effectiveRequestTimeoutSeconds));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            // A missing auth key is sent as an empty string, while NetworkId is passed through
            // as-is, including null.
            return CreateResponse(await controlApi.LoginWithAuthKeyAsync(
                request.AuthKey ?? string.Empty,
                request.NetworkId,
                linkedCts.Token));
        }

        if (string.Equals(request.Command, "logout", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(30, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.LogoutAsync(linkedCts.Token));
        }

        if (string.Equals(request.Command, "list_user_networks", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(3, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.ListUserNetworksAsync(linkedCts.Token));
        }

        if (string.Equals(request.Command, "swap_network", StringComparison.OrdinalIgnoreCase))
        {
            // Tagged devices are refused from the snapshot taken before dispatch, without calling
            // the control API.
            if (statusGate.IsTagged)
            {
                return new DaemonControlResponse
                {
                    Success = false,
                    Code = "device_tagged",
                    Error = "This device is a shared (tagged) resource and cannot switch networks.",
                    Status = statusGate
                };
            }

            // Network swap uses a 30-second floor. A missing NetworkId is forwarded as an empty
            // string.
            int effectiveRequestTimeoutSeconds = Math.Max(
                30,
                options.RequestTimeoutSeconds);
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(effectiveRequestTimeoutSeconds));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.SwapNetworkAsync(
                request.NetworkId ?? string.Empty,
                linkedCts.Token));
        }

        if (string.Equals(request.Command, "shadow_list_sessions", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(10, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.ShadowListSessionsAsync(
                request.Target ?? string.Empty,
                linkedCts.Token));
        }

        if (string.Equals(request.Command, "shadow_start", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(45, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.ShadowStartAsync(
                request.Target ?? string.Empty,
                request.ShadowTargetSessionId ?? 0,
                request.ShadowWantControl ?? false,
                request.ShadowCaptureAlgorithm ?? "dirty_blocks",
                // The caller resolver stamps this in ProcessAsync before
                // dispatch.
                request.CallerSid,
                linkedCts.Token));
        }

        if (string.Equals(request.Command, "shadow_stop", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(5, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.ShadowStopAsync(
                request.ShadowSessionId ?? 0,
                linkedCts.Token));
        }

        if (string.Equals(request.Command, "exit_point_advertise", StringComparison.OrdinalIgnoreCase))
        {
            // Target is reused as the switch value and matched after trimming and lowercasing, so
            // " ON " gives true and "No" gives false. Anything unrecognized is rejected before any
            // control API call.
            bool? enabled = (request.Target ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "on" or "true" or "yes" or "1" => true,
                "off" or "false" or "no" or "0" => false,
                _ => null,
            };

            if (enabled is null)
            {
                return new DaemonControlResponse
                {
                    Success = false,
                    Error = "Specify 'on' or 'off'."
                };
            }

            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(10, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.ExitPointAdvertiseAsync(enabled.Value, linkedCts.Token));
        }

        if (string.Equals(request.Command, "exit_point_use", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(10, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            // Target names the exit point to use; absent becomes an empty string.
            return CreateResponse(await controlApi.ExitPointUseAsync(request.Target ?? string.Empty, linkedCts.Token));
        }

        if (string.Equals(request.Command, "exit_point_off", StringComparison.OrdinalIgnoreCase))
        {
            using CancellationTokenSource timeoutCts = new(
                TimeSpan.FromSeconds(Math.Max(10, options.RequestTimeoutSeconds)));
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            return CreateResponse(await controlApi.ExitPointOffAsync(linkedCts.Token));
        }

        // Reached by any command that passes the gate but matches no branch; the client's command
        // text is echoed back in the error.
        return new DaemonControlResponse
        {
            Success = false,
            Error = $"Unknown command '{request.Command}'."
        };
    }

    /// <summary>
    /// Copies every field of the API result into the wire response one to one, so success, codes
    /// and payloads come entirely from the control API.
    /// </summary>
    private static DaemonControlResponse CreateResponse(DaemonCommandResult result)
    {
        return new DaemonControlResponse
        {
            Success = result.Success,
            Code = result.Code,
            Error = result.Error,
            Message = result.Message,
            Status = result.Status,
            Ping = result.Ping,
            Acls = result.Acls,
            Telemetry = result.Telemetry,
            Login = result.Login,
            Memberships = result.Memberships,
            Shadow = result.Shadow
        };
    }

    /// <summary>
    /// Private marker type used only to carry the size overflow from the reader up to HandleAsync's
    /// dedicated catch.
    /// </summary>
    private sealed class RequestTooLargeException : Exception;
}
