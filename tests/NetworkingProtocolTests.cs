/*
 * Checks the networking library's message formats in memory, with no sockets: a Noise IK handshake
 * and traffic between two sessions built from fresh P-256 keys, the relay envelope, node message
 * and secure payload framings, the probe-now candidate codec, and STUN binding response parsing
 * from a hand-built message. Each format is round-tripped and then fed a truncated or too-short
 * input, which must be refused.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using RALRAREX.Networking.Internal;
using RALRAREX.Networking.Security;
using Xunit;

namespace Melmera.Tests;

public class NetworkingProtocolTests
{
    private static string NewKeyPem() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKeyPem();

    /// <summary>
    /// The initiator is given the responder's public key and the responder the initiator's, unless
    /// responderSeesKey replaces it; message1 goes to the responder and its message2 back to the
    /// initiator, after which both sessions are returned.
    /// </summary>
    private static (NoiseIkSession Initiator, NoiseIkSession Responder) Handshake(string initiatorPem, string responderPem, byte[]? responderSeesKey = null)
    {
        var initiator = new NoiseIkSession(initiatorPem, KeyUtils.ExportPublicKeyBytes(responderPem), NoiseRole.Initiator);
        var responder = new NoiseIkSession(responderPem, responderSeesKey ?? KeyUtils.ExportPublicKeyBytes(initiatorPem), NoiseRole.Responder);
        var message2 = responder.ProcessInitiatorMessage1(initiator.CreateInitiatorMessage1());
        initiator.ProcessResponderMessage2(message2);
        return (initiator, responder);
    }

    [Fact]
    public void NoiseSessionCarriesDataBothWaysAndRefusesReplayAndWrongKeys()
    {
        var a = NewKeyPem();
        var b = NewKeyPem();
        var (initiator, responder) = Handshake(a, b);
        Assert.True(initiator.IsEstablished && responder.IsEstablished);

        var toResponder = initiator.Encrypt("hello"u8.ToArray());
        Assert.True(responder.TryDecrypt(toResponder, out var plain, out _));
        Assert.Equal("hello"u8.ToArray(), plain);
        var toInitiator = responder.Encrypt("world"u8.ToArray());
        Assert.True(initiator.TryDecrypt(toInitiator, out plain, out _));
        Assert.Equal("world"u8.ToArray(), plain);

        // Decrypting the same ciphertext a second time is refused as a nonce already used.
        Assert.False(responder.TryDecrypt(toResponder, out _, out var replay));
        Assert.Equal(NoiseDecryptFailureReason.NonceReusedOrOutOfOrder, replay);

        // A malformed message1 to the established responder leaves its session working.
        Assert.ThrowsAny<Exception>(() => responder.ProcessInitiatorMessage1([0, 3, 1, 2, 3]));
        Assert.True(responder.TryDecrypt(initiator.Encrypt("still"u8.ToArray()), out plain, out _));

        // The responder expects another static key than the one the initiator holds.
        var (badInitiator, badResponder) = Handshake(a, b, KeyUtils.ExportPublicKeyBytes(NewKeyPem()));
        // Handshake returns without throwing here; the mismatch only shows when the responder
        // first decrypts, failing with AuthFailed.
        Assert.False(badResponder.TryDecrypt(badInitiator.Encrypt("x"u8.ToArray()), out _, out var reason));
        Assert.Equal(NoiseDecryptFailureReason.AuthFailed, reason);
    }

    [Fact]
    public void RelayEnvelopeAndNodeMessagesRoundTrip()
    {
        var key = RandomNumberGenerator.GetBytes(91);
        var envelope = RelayProtocol.BuildRelayEnvelope(key, [1, 2, 3]);
        Assert.True(RelayProtocol.TryParseRelayEnvelope(envelope, out var parsedKey, out var payload));
        Assert.Equal(key, parsedKey);
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
        Assert.False(RelayProtocol.TryParseRelayEnvelope(envelope[..^1], out _, out _));

        var message = RelayProtocol.BuildNodeMessage(NodeMessageType.PingResponse, [9]);
        Assert.True(RelayProtocol.TryParseNodeMessage(message, out var type, out byte[] body));
        Assert.Equal(NodeMessageType.PingResponse, type);
        Assert.Equal(new byte[] { 9 }, body);
        Assert.False(RelayProtocol.TryParseNodeMessage(new byte[] { 7 }, out _, out byte[] _));

        var secure = SecureNodePayloadCodec.Encode(SecureNodePayloadType.AppChannel, [4]);
        Assert.True(SecureNodePayloadCodec.TryDecode(secure, out var secureType, out _));
        Assert.Equal(SecureNodePayloadType.AppChannel, secureType);
        Assert.False(SecureNodePayloadCodec.TryDecode(new byte[] { 0 }, out _, out _));
    }

    [Fact]
    public void ProbeNowCarriesIpv4AndIpv6Candidates()
    {
        // Candidates of both address families travel in one payload and must come back in the same
        // order.
        var payload = new ProbeNowPayload(42, [IPEndPoint.Parse("127.0.0.1:4000"), IPEndPoint.Parse("[::1]:5000")]);
        var wire = ProbeNowCodec.Encode(payload);
        Assert.True(ProbeNowCodec.TryDecode(wire, out var decoded));
        Assert.Equal(42UL, decoded.TransactionId);
        Assert.Equal(payload.Candidates, decoded.Candidates);
        Assert.False(ProbeNowCodec.TryDecode(wire.AsSpan(0, wire.Length - 1), out _));
    }

    [Fact]
    public void StunBindingResponseGivesTheXorMappedAddress()
    {
        var request = StunProtocol.BuildBindingRequest();
        Assert.True(StunProtocol.TryReadTransactionId(request, out var transactionId));

        // A binding success response: a 20-byte header (type 0x0101, body length 12, the magic
        // cookie 0x2112A442, the request's transaction id) and one 12-byte XOR-MAPPED-ADDRESS
        // attribute, type 0x0020 with an 8-byte value.
        var response = new byte[20 + 12];
        BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(4), 0x2112A442);
        transactionId.CopyTo(response, 8);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
        // Byte 24 stays zero; byte 25 is the address family, 1 for IPv4.
        response[25] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(40000 ^ 0x2112));
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(28), 0x7F000001 ^ 0x2112A442);

        var source = IPEndPoint.Parse("127.0.0.1:3478");
        Assert.True(StunProtocol.TryParseBindingResponse(response, source, out var parsed));
        Assert.Equal(IPEndPoint.Parse("127.0.0.1:40000"), parsed!.MappedEndpoint);
        Assert.Equal(transactionId, parsed.TransactionId);
        // Cutting one byte leaves the attribute short of its declared length, and the response is
        // refused.
        Assert.False(StunProtocol.TryParseBindingResponse(response.AsSpan(0, 31), source, out _));
    }
}
