/*
 * Exercises shadowing from the daemon side. The first test sends shadow commands from one member
 * of a two-member mesh to the other and checks the denial that comes back. The second builds a
 * list response directly to show that policy is checked first. The third runs a viewer session
 * over a loopback relay: frames written to the session's named pipe reach the host node as in-band
 * shadow messages, and host messages come back out of the pipe. Closing the pipe ends the session
 * and sends StopShadow to the host.
 */
using System.IO.Pipes;
using System.Net;
using Melmera.Daemon.Shadowing;
using Melmera.Shadowing;
using Melmera.Stubs.Relay;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Melmera.Tests;

/// <summary>
/// Placed in the xUnit collection named mesh, so it never runs in parallel with other classes in
/// that collection.
/// </summary>
[Collection("mesh")]
public class ShadowingDaemonTests
{
    [Fact]
    public async Task ShadowCommandsTravelTheMeshAndComeBackWithTheTargetsAnswer()
    {
        // Two members are started, addressed below by number as 1 and 2 and by name as member2.
        await using var mesh = await MeshNamespaces.StartAsync(2);
        foreach (var member in new[] { 1, 2 })
        {
            // Each member must log in before any shadow command is sent; a failed login fails the
            // test right here.
            Assert.True((await mesh.SendAsync(member, new { command = "login_with_auth_key", authKey = "mk-home-ada" })).GetProperty("success").GetBoolean());
        }

        // The routers bind to the mesh every two seconds: a request before that finds nobody listening.
        var list = await mesh.SendAsync(1, new { command = "shadow_list_sessions", target = "member2" });
        // At most three retries follow the first request, four requests in all, and only while the
        // deny reason is still timeout.
        for (var i = 0; i < 3 && list.GetProperty("shadow").GetProperty("denyReason").GetString() == "timeout"; i++)
        {
            list = await mesh.SendAsync(1, new { command = "shadow_list_sessions", target = "member2" });
        }

        // The whole response is the assertion message, so a failure shows what the mesh returned.
        Assert.True(list.GetProperty("success").GetBoolean(), list.ToString());
        // The command itself succeeds; the refusal sits inside the shadow object as allowed false
        // with reason unsupported.
        Assert.False(list.GetProperty("shadow").GetProperty("allowed").GetBoolean());
        Assert.Equal("unsupported", list.GetProperty("shadow").GetProperty("denyReason").GetString());

        // Starting a shadow of session 1 on the same target is refused with the same reason.
        var start = await mesh.SendAsync(1, new { command = "shadow_start", target = "member2", shadowTargetSessionId = 1 });
        Assert.Equal("unsupported", start.GetProperty("shadow").GetProperty("denyReason").GetString());
        // Stopping a session id that was never started returns the error code
        // unknown_shadow_session rather than a shadow object.
        Assert.Equal("unknown_shadow_session", (await mesh.SendAsync(1, new { command = "shadow_stop", shadowSessionId = 42 })).GetProperty("code").GetString());
    }

    [Fact]
    public void ListingIsDeniedByPolicyBeforeTheAcl()
    {
        // Shadowing is disallowed while the viewer is null and the list arguments are empty, and
        // the expected reason is still policy.
        var response = ShadowListSessionsResponder.Build("r1", resolverSupported: true, allowShadowing: false, viewer: null, "[]", () => []);
        Assert.Equal(("r1", false, "policy"), (response.RequestId, response.Allowed, response.DenyReason));
    }

    [Fact]
    public async Task ViewerSessionCarriesFramesBetweenItsPipeAndTheHostNode()
    {
        // Port 0 lets the operating system pick a free loopback port for the relay.
        await using var relay = RelayServer.Start(IPAddress.Loopback, 0, 0);
        await using var viewer = NodeManagerRelayTests.NewManager(NodeManagerRelayTests.NewKeyPem(), relay);
        await using var host = NodeManagerRelayTests.NewManager(NodeManagerRelayTests.NewKeyPem(), relay);
        await viewer.ConnectAsync(CancellationToken.None);
        await host.ConnectAsync(CancellationToken.None);
        // The host registers a node for the viewer's public key before the session sends anything.
        host.GetOrCreateNode(viewer.LocalPublicKey);
        var atHost = Channel<ShadowMessage>();
        host.AppPayloadReceived += (_, payload) =>
        {
            // Only payloads that decode as in-band shadow messages are queued; anything else
            // reaching the host is ignored.
            if (ShadowCodec.TryDecodeInBand(payload, out var message))
            {
                atHost.Writer.TryWrite(message);
            }
        };

        const ulong SessionId = 0x5eed;
        var session = new ShadowViewerSession(SessionId, viewer.GetOrCreateNode(host.LocalPublicKey), NullLogger.Instance, string.Empty);
        var ended = new TaskCompletionSource<ulong>();
        // Ended reports the session id, and that id is checked once the pipe closes.
        session.Ended += id => ended.TrySetResult(id);
        session.Start();
        // The pipe name is read from the session after Start, and the connect waits at most 5000
        // ms.
        await using var pipe = new NamedPipeClientStream(".", session.ViewPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);

        // viewer program -> pipe -> mesh
        await ShadowPipeFraming.WriteAsync(pipe, ShadowMessageType.IdrRequest, 7, "{}"u8.ToArray(), CancellationToken.None);
        var sent = await atHost.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        // The pipe frame carried only a type, a sequence and a body, yet the mesh message has the
        // session's own id, and sequence 7 is kept.
        Assert.Equal((ShadowMessageType.IdrRequest, SessionId, 7u), (sent.Type, sent.SessionId, sent.Sequence));

        // host -> router -> pipe -> viewer program
        session.Enqueue(new ShadowMessage(ShadowMessageType.VideoPacket, SessionId, 1, new byte[] { 1, 2, 3 }));
        var received = await ShadowPipeFraming.ReadAsync(pipe, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        // ReadAsync returns a nullable frame, hence the null-forgiving access before reading the
        // body.
        Assert.Equal(new byte[] { 1, 2, 3 }, received!.Value.Body.ToArray());

        // The viewer program closes its pipe: the host is told and the session ends.
        pipe.Close();
        Assert.Equal(SessionId, await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // After the session ends, the next message at the host is StopShadow.
        Assert.Equal(ShadowMessageType.StopShadow, (await atHost.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).Type);
        await session.DisposeAsync();
    }

    /// <summary>
    /// Shortens the unbounded channel factory used for the host-side queue.
    /// </summary>
    private static System.Threading.Channels.Channel<T> Channel<T>() => System.Threading.Channels.Channel.CreateUnbounded<T>();
}
