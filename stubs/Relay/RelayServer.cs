// Stand-in for the Melmera relay server (stubs/). It does the real relaying for members on this machine: each
// client authenticates by signing a fresh nonce with its node key and is keyed by the relay key hash of its public
// key; Relay/RelayFast envelopes go to the addressed member as RelayFrom, an unknown destination is answered with
// PeerGone, a second login with the same key evicts the first, Ping is answered with Pong. Framing and bodies come
// from RALRAREX.Networking's RelayProtocol. The UDP side answers STUN binding requests with the sender's address.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RALRAREX.Networking;
using RALRAREX.Networking.Internal;

namespace Melmera.Stubs.Relay;

public sealed class RelayServer : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly UdpClient stun;
    private readonly CancellationTokenSource stopping = new();
    private readonly ConcurrentDictionary<string, Connection> connections = new(StringComparer.Ordinal);

    private RelayServer(IPAddress address, int tcpPort, int stunPort)
    {
        listener = new TcpListener(address, tcpPort);
        listener.Start();
        stun = new UdpClient(new IPEndPoint(address, stunPort));
        _ = Task.Run(AcceptLoopAsync);
        _ = Task.Run(StunLoopAsync);
    }

    public IPEndPoint TcpEndpoint => (IPEndPoint)listener.LocalEndpoint;

    public IPEndPoint StunEndpoint => (IPEndPoint)stun.Client.LocalEndPoint!;

    public static RelayServer Start(IPAddress address, int tcpPort, int stunPort) => new(address, tcpPort, stunPort);

    private async Task AcceptLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping.Token);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var connection = new Connection(client.GetStream());
        string? key = null;
        try
        {
            if (await RelayProtocol.ReadFrameAsync(connection.Stream, stopping.Token) is not { Type: RelayMessageType.Hello })
            {
                return;
            }

            var nonce = RandomNumberGenerator.GetBytes(RelayProtocol.AuthNonceBytes);
            await connection.SendAsync(RelayMessageType.HelloAck, nonce);
            var auth = await RelayProtocol.ReadFrameAsync(connection.Stream, stopping.Token);
            if (auth is not { Type: RelayMessageType.Auth } || !RelayProtocol.TryParseAuth(auth.Value.Payload, out var pem, out var signature)
                || !Verify(Encoding.UTF8.GetString(pem), nonce, signature))
            {
                await connection.SendAsync(RelayMessageType.Error, Encoding.UTF8.GetBytes("authentication failed"));
                return;
            }

            connection.KeyHash = RelayPeerKeys.ComputeRelayKeyHash(pem);
            key = Convert.ToHexString(connection.KeyHash);
            if (connections.TryGetValue(key, out var previous))
            {
                await previous.SendAsync(RelayMessageType.PeerGone, RelayProtocol.BuildPeerGone(connection.KeyHash, RelayPeerGoneReason.DuplicateEvicted));
                previous.Stream.Close();
            }

            connections[key] = connection;
            await connection.SendAsync(RelayMessageType.AuthAck, []);

            while (await RelayProtocol.ReadFrameAsync(connection.Stream, stopping.Token) is { } frame)
            {
                switch (frame.Type)
                {
                    case RelayMessageType.Relay or RelayMessageType.RelayFast
                        when RelayProtocol.TryParseRelayEnvelope(frame.Payload, out var destination, out var message):
                        var destinationHash = RelayPeerKeys.ComputeRelayKeyHash(destination);
                        if (connections.TryGetValue(Convert.ToHexString(destinationHash), out var target))
                        {
                            await target.SendAsync(RelayMessageType.RelayFrom, RelayProtocol.BuildRelayEnvelope(connection.KeyHash, message));
                        }
                        else
                        {
                            await connection.SendAsync(RelayMessageType.PeerGone, RelayProtocol.BuildPeerGone(destinationHash, RelayPeerGoneReason.Disconnected));
                        }

                        break;
                    case RelayMessageType.Ping:
                        await connection.SendAsync(RelayMessageType.Pong, frame.Payload);
                        break;
                    case RelayMessageType.Quit:
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            if (key is not null)
            {
                connections.TryRemove(new KeyValuePair<string, Connection>(key, connection));
            }
        }
    }

    private static bool Verify(string publicKeyPem, byte[] nonce, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(nonce, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(nonce, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private async Task StunLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try
            {
                request = await stun.ReceiveAsync(stopping.Token);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            var packet = request.Buffer;
            if (packet.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(packet) != 0x0001
                || !StunProtocol.TryReadTransactionId(packet, out var transactionId))
            {
                continue;
            }

            await stun.SendAsync(BuildBindingSuccess(transactionId, request.RemoteEndPoint), request.RemoteEndPoint);
        }
    }

    /// <summary>RFC 5389 Binding success response carrying XOR-MAPPED-ADDRESS (IPv4 or IPv6).</summary>
    private static byte[] BuildBindingSuccess(byte[] transactionId, IPEndPoint mapped)
    {
        const uint cookie = 0x2112A442;
        var address = (mapped.Address.IsIPv4MappedToIPv6 ? mapped.Address.MapToIPv4() : mapped.Address).GetAddressBytes();
        var valueLength = 4 + address.Length;
        var response = new byte[20 + 4 + valueLength];
        BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), (ushort)(4 + valueLength));
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(4), cookie);
        transactionId.CopyTo(response, 8);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), (ushort)valueLength);
        response[25] = address.Length == 4 ? (byte)0x01 : (byte)0x02;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(mapped.Port ^ (cookie >> 16)));
        var xorKey = response.AsSpan(4, 16); // magic cookie, then the transaction id
        for (var i = 0; i < address.Length; i++)
        {
            response[28 + i] = (byte)(address[i] ^ xorKey[i]);
        }

        return response;
    }

    public ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener.Stop();
        stun.Dispose();
        foreach (var connection in connections.Values)
        {
            connection.Stream.Close();
        }

        return ValueTask.CompletedTask;
    }

    private sealed class Connection(NetworkStream stream)
    {
        private readonly SemaphoreSlim writeLock = new(1, 1);

        public NetworkStream Stream { get; } = stream;

        public byte[] KeyHash { get; set; } = [];

        public async Task SendAsync(RelayMessageType type, byte[] payload)
        {
            await writeLock.WaitAsync();
            try
            {
                await Stream.WriteAsync(RelayProtocol.BuildFrame(type, payload));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
            finally
            {
                writeLock.Release();
            }
        }
    }
}
