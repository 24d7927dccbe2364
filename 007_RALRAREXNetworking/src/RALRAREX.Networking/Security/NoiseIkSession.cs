/*
 * Runs a two-message handshake over static and ephemeral ECDH keys, then encrypts and decrypts
 * transport messages with AES-GCM. The initiator calls CreateInitiatorMessage1, sends the result,
 * and passes the reply to ProcessResponderMessage2. The responder passes message1 to
 * ProcessInitiatorMessage1 and sends back what it returns. Each handshake message carries only a
 * length-prefixed ephemeral public key. Both sides combine four ECDH results through HKDF-SHA256
 * into two 32-byte directional keys and an exporter secret. The handshake, decryption and export
 * paths hold _stateLock. Received nonces must pass a 64-entry replay window.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RALRAREX.Networking.Security;

public sealed partial class NoiseIkSession : IDisposable
{
    /// <summary>
    /// The ephemeral keys are created on this key's curve, which DeriveDh requires.
    /// </summary>
    private readonly ECDiffieHellman _localStaticKey;
    /// <summary>
    /// These bytes may be PEM text or DER SubjectPublicKeyInfo, because DeriveDh accepts both
    /// forms.
    /// </summary>
    private readonly byte[] _remoteStaticPublicKey;
    private readonly NoiseRole _role;
    private ECDiffieHellman? _localEphemeralKey;
    private byte[]? _remoteEphemeralPublicKey;

    private byte[]? _sendKey;
    private byte[]? _receiveKey;
    private byte[]? _exporterSecret;
    private AesGcm? _sendAes;
    private AesGcm? _receiveAes;
    /// <summary>
    /// Set back to zero on every key derivation and reset, together with the receive-side counters.
    /// </summary>
    private ulong _sendNonce;
    /// <summary>
    /// This holds the highest nonce accepted so far, and zero before any message is received.
    /// </summary>
    private ulong _receiveNonce;
    /// <summary>
    /// Bit i is set when nonce (_receiveNonce - i) has been accepted, so bit 0 stands for
    /// _receiveNonce itself.
    /// </summary>
    private ulong _receiveReplayWindow;
    private bool _isEstablished;
    /// <summary>
    /// The initiator's message1 is cached so that repeated calls return the same bytes and the same
    /// ephemeral key until message2 is processed.
    /// </summary>
    private byte[]? _initiatorMessage1Payload;
    /// <summary>
    /// The last message1 the responder answered and its reply are kept so that an identical resend
    /// gets the identical message2.
    /// </summary>
    private byte[]? _responderSeenInitiatorMessage1Payload;
    private byte[]? _responderMessage2Payload;
    /// <summary>
    /// Incremented on every ResetTransportState, meaning each time a new message1 replaces an
    /// established responder session.
    /// </summary>
    private long _sessionGeneration;
    private readonly object _stateLock = new();

    public NoiseIkSession(string localPrivateKeyPem, byte[] remotePublicKey, NoiseRole role)
    {
        _localStaticKey = ECDiffieHellman.Create();
        _localStaticKey.ImportFromPem(localPrivateKeyPem.AsSpan());
        // The remote key is copied, so later changes to the caller's array do not affect this
        // session.
        _remoteStaticPublicKey = remotePublicKey.ToArray();
        _role = role;
    }

    public bool IsEstablished
    {
        get
        {
            lock (_stateLock)
            {
                return _isEstablished;
            }
        }
    }

    public NoiseRole Role => _role;

    public long SessionGeneration
    {
        get
        {
            lock (_stateLock)
            {
                return _sessionGeneration;
            }
        }
    }

    /// <summary>
    /// Raised outside the lock, after the responder has replaced an established session with a new
    /// handshake.
    /// </summary>
    public event Action? SessionRenegotiated;

    public byte[] CreateInitiatorMessage1()
    {
        lock (_stateLock)
        {
            EnsureRole(NoiseRole.Initiator);
            ThrowIfEstablished();
            if (_initiatorMessage1Payload is not null)
            {
                // A returned copy means callers cannot change the cached payload.
                return _initiatorMessage1Payload.ToArray();
            }

            _localEphemeralKey?.Dispose();
            // A new ephemeral key is created on the static key's curve. Any earlier ephemeral key
            // is disposed first.
            _localEphemeralKey = ECDiffieHellman.Create(_localStaticKey.ExportParameters(true).Curve);
            var ephemeralPublic = _localEphemeralKey.ExportSubjectPublicKeyInfo();
            _initiatorMessage1Payload = BuildHandshakePayload(ephemeralPublic);
            return _initiatorMessage1Payload.ToArray();
        }
    }

    public byte[] ProcessResponderMessage2(byte[] payload)
    {
        lock (_stateLock)
        {
            EnsureRole(NoiseRole.Initiator);
            ThrowIfEstablished();
            if (_localEphemeralKey is null)
            {
                throw new InvalidOperationException("Initiator message1 has not been created.");
            }

            // Parsing checks the framing, and DeriveTransportKeys checks the curve. Either can
            // throw before the session is marked established.
            _remoteEphemeralPublicKey = ParseHandshakePayload(payload);
            DeriveTransportKeys();
            _isEstablished = true;
            // The cached message1 is dropped here. While the session stays established,
            // CreateInitiatorMessage1 throws.
            _initiatorMessage1Payload = null;
            // IK has no third message, so the initiator sends nothing back.
            return Array.Empty<byte>();
        }
    }

    public byte[] ProcessInitiatorMessage1(byte[] payload)
    {
        var emitRenegotiated = false;
        byte[] response;
        lock (_stateLock)
        {
            EnsureRole(NoiseRole.Responder);
            if (_isEstablished)
            {
                // An exact resend of the message1 already answered returns the cached message2 and
                // leaves the keys untouched.
                if (_responderSeenInitiatorMessage1Payload is not null &&
                    _responderMessage2Payload is not null &&
                    CryptographicOperations.FixedTimeEquals(payload, _responderSeenInitiatorMessage1Payload))
                {
                    return _responderMessage2Payload.ToArray();
                }

                // The new message1 is checked before the established session goes: a malformed one leaves it as it is.
                CryptographicOperations.ZeroMemory(DeriveDh(_localStaticKey, ParseHandshakePayload(payload)));
                // The reset clears both caches and increments _sessionGeneration, so the code
                // below always runs a fresh handshake.
                ResetTransportState();
                emitRenegotiated = true;
            }

            if (_responderSeenInitiatorMessage1Payload is not null &&
                _responderMessage2Payload is not null &&
                CryptographicOperations.FixedTimeEquals(payload, _responderSeenInitiatorMessage1Payload))
            {
                return _responderMessage2Payload.ToArray();
            }

            // The exact bytes are stored so later duplicates can be found with a constant-time
            // compare.
            _responderSeenInitiatorMessage1Payload = payload.ToArray();
            _remoteEphemeralPublicKey = ParseHandshakePayload(payload);
            _localEphemeralKey?.Dispose();
            _localEphemeralKey = ECDiffieHellman.Create(_localStaticKey.ExportParameters(true).Curve);
            var responderPayload = BuildHandshakePayload(_localEphemeralKey.ExportSubjectPublicKeyInfo());
            // The responder derives its keys and counts as established as soon as it produces
            // message2.
            DeriveTransportKeys();
            _isEstablished = true;
            _responderMessage2Payload = responderPayload.ToArray();
            response = responderPayload;
        }

        if (emitRenegotiated)
        {
            // Handlers run without _stateLock held.
            SessionRenegotiated?.Invoke();
        }

        return response;
    }

    public byte[] Encrypt(byte[] plaintext) => Encrypt(plaintext.AsSpan());

    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        var (buffer, plaintextLength) = EncryptPooled(plaintext);
        // Only the used prefix of the rented buffer is copied into an exact-size array before the
        // rental goes back to the shared pool.
        var result = buffer.AsSpan(0, plaintextLength).ToArray();
        ArrayPool<byte>.Shared.Return(buffer);
        return result;
    }

    public bool TryDecrypt(byte[] payload, out byte[] plaintext) => TryDecrypt(payload.AsSpan(), out plaintext, out _);

    public bool TryDecrypt(byte[] payload, out byte[] plaintext, out NoiseDecryptFailureReason failureReason) => TryDecrypt(payload.AsSpan(), out plaintext, out failureReason);

    public bool TryDecrypt(ReadOnlySpan<byte> payload, out byte[] plaintext, out NoiseDecryptFailureReason failureReason)
    {
        if (!TryDecryptCore(payload, out var buffer, out var plaintextLength, out failureReason))
        {
            plaintext = Array.Empty<byte>();
            return false;
        }

        plaintext = buffer.AsSpan(0, plaintextLength).ToArray();
        ArrayPool<byte>.Shared.Return(buffer);
        return true;
    }

    /// <summary>
    /// On success the caller receives the rented buffer and must return it to
    /// ArrayPool&lt;byte&gt;.Shared. Only the first plaintextLength bytes are valid, and the array
    /// may be longer. On failure the buffer is null.
    /// </summary>
    public bool TryDecryptPooled(ReadOnlySpan<byte> payload, out byte[] buffer, out int plaintextLength, out NoiseDecryptFailureReason failureReason) =>
        TryDecryptCore(payload, out buffer, out plaintextLength, out failureReason);

    private bool TryDecryptCore(ReadOnlySpan<byte> payload, out byte[] buffer, out int plaintextLength, out NoiseDecryptFailureReason failureReason)
    {
        lock (_stateLock)
        {
            // Every out parameter is set before any early return.
            buffer = null!;
            plaintextLength = 0;
            if (!_isEstablished || _sendKey is null || _receiveKey is null)
            {
                failureReason = NoiseDecryptFailureReason.NotEstablished;
                return false;
            }

            // Twenty-four bytes is the 8-byte nonce plus the 16-byte tag, so a 24-byte payload
            // carries empty plaintext.
            if (payload.Length < 24)
            {
                failureReason = NoiseDecryptFailureReason.PayloadTooShort;
                return false;
            }

            // The wire layout is an 8-byte big-endian counter, then the ciphertext, then a 16-byte
            // tag.
            var nonceValue = BinaryPrimitives.ReadUInt64BigEndian(payload[..8]);
            // The replay check runs before decryption. The nonce is committed only after the tag
            // verifies, so a packet that fails authentication leaves the window unchanged.
            if (!CanAcceptReceiveNonce(nonceValue, _receiveNonce, _receiveReplayWindow))
            {
                failureReason = NoiseDecryptFailureReason.NonceReusedOrOutOfOrder;
                return false;
            }

            var plaintextLen = payload.Length - 8 - 16;
            var ciphertext = payload.Slice(8, plaintextLen);
            var tag = payload.Slice(8 + plaintextLen, 16);
            Span<byte> nonce = stackalloc byte[12];
            nonce.Clear();
            // The 12-byte GCM nonce is four zero bytes followed by the big-endian counter.
            BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], nonceValue);
            var ct = ArrayPool<byte>.Shared.Rent(plaintextLen);
            try
            {
                // Creates the cipher only when it is null. DeriveTransportKeys normally has
                // already created it.
                _receiveAes ??= new AesGcm(_receiveKey, tagSizeInBytes: 16);
                _receiveAes.Decrypt(nonce, ciphertext, tag, ct.AsSpan(0, plaintextLen));
                CommitReceiveNonce(nonceValue, ref _receiveNonce, ref _receiveReplayWindow);
                buffer = ct;
                plaintextLength = plaintextLen;
                failureReason = NoiseDecryptFailureReason.None;
                return true;
            }
            catch (CryptographicException)
            {
                // On a tag mismatch the rented buffer goes back to the pool and no plaintext is
                // exposed.
                ArrayPool<byte>.Shared.Return(ct);
                failureReason = NoiseDecryptFailureReason.AuthFailed;
                return false;
            }
        }
    }

    /// <summary>
    /// Dispose does not take _stateLock. It zeroes the key arrays after disposing the ciphers.
    /// </summary>
    public void Dispose()
    {
        _sendAes?.Dispose();
        _receiveAes?.Dispose();
        _localStaticKey.Dispose();
        _localEphemeralKey?.Dispose();
        ZeroAndClear(ref _sendKey);
        ZeroAndClear(ref _receiveKey);
        ZeroAndClear(ref _exporterSecret);
    }

    private static void ZeroAndClear(ref byte[]? buffer)
    {
        if (buffer is not null)
        {
            CryptographicOperations.ZeroMemory(buffer);
            buffer = null;
        }
    }

    /// <summary>
    /// Runs HKDF-SHA256 with an empty salt and the label as info over the exporter secret. Both
    /// peers hold the same secret, so the same label and length give the same bytes on both sides,
    /// up to 8160 bytes.
    /// </summary>
    public byte[] ExportKeyingMaterial(string label, int outputLength)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            throw new ArgumentException("Exporter label is required.", nameof(label));
        }

        if (outputLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputLength));
        }

        lock (_stateLock)
        {
            EnsureEstablished();
            if (_exporterSecret is null)
            {
                throw new InvalidOperationException("Noise exporter secret is unavailable.");
            }

            var labelBytes = Encoding.UTF8.GetBytes(label);
            return HkdfSha256([], _exporterSecret, labelBytes, outputLength);
        }
    }
    private void DeriveTransportKeys()
    {
        if (_localEphemeralKey is null || _remoteEphemeralPublicKey is null)
        {
            throw new InvalidOperationException("Handshake state is incomplete.");
        }

        byte[] dh1;
        byte[] dh2;
        byte[] dh3;
        byte[] dh4;
        // The pairings mirror each other. The initiator's (ephemeral, remote static) pair meets
        // the responder's (static, remote ephemeral) pair, and so on, so dh1 to dh4 are equal on
        // both sides.
        if (_role == NoiseRole.Initiator)
        {
            dh1 = DeriveDh(_localEphemeralKey, _remoteStaticPublicKey);
            dh2 = DeriveDh(_localStaticKey, _remoteStaticPublicKey);
            dh3 = DeriveDh(_localEphemeralKey, _remoteEphemeralPublicKey);
            dh4 = DeriveDh(_localStaticKey, _remoteEphemeralPublicKey);
        }
        else
        {
            dh1 = DeriveDh(_localStaticKey, _remoteEphemeralPublicKey);
            dh2 = DeriveDh(_localStaticKey, _remoteStaticPublicKey);
            dh3 = DeriveDh(_localEphemeralKey, _remoteEphemeralPublicKey);
            dh4 = DeriveDh(_localEphemeralKey, _remoteStaticPublicKey);
        }

        // Concatenation order is fixed as dh1, dh2, dh3, dh4, and both sides must use the same
        // order to get the same key material.
        var ikm = Combine(dh1, dh2, dh3, dh4);
        var derived = HkdfSha256(ikm, [], Encoding.ASCII.GetBytes("Noise_IK_P256_AESGCM_SHA256"), 64);
        // key0 protects traffic from the initiator to the responder, and key1 protects traffic the
        // other way.
        var key0 = derived[..32];
        var key1 = derived[32..64];

        // The old keys are zeroed before they are replaced, which matters when keys are derived
        // again after a reset.
        ZeroAndClear(ref _sendKey);
        ZeroAndClear(ref _receiveKey);
        ZeroAndClear(ref _exporterSecret);

        if (_role == NoiseRole.Initiator)
        {
            _sendKey = key0;
            _receiveKey = key1;
        }
        else
        {
            _sendKey = key1;
            _receiveKey = key0;
        }

        _sendNonce = 0;
        _receiveNonce = 0;
        _receiveReplayWindow = 0;
        // The exporter secret comes from the same input with a different info label, so it differs
        // from the transport keys.
        _exporterSecret = HkdfSha256(ikm, [], Encoding.ASCII.GetBytes("Noise_IK_P256_AESGCM_SHA256_exporter"), 32);
        // The old cipher instances are disposed before new ones bound to the new keys are created.
        _sendAes?.Dispose();
        _receiveAes?.Dispose();
        _sendAes = new AesGcm(_sendKey, tagSizeInBytes: 16);
        _receiveAes = new AesGcm(_receiveKey, tagSizeInBytes: 16);
    }

    private static byte[] DeriveDh(ECDiffieHellman privateKey, byte[] remotePublicKeyBytes)
    {
        using var remotePublicKey = ECDiffieHellman.Create();
        if (LooksLikePem(remotePublicKeyBytes))
        {
            var pem = Encoding.UTF8.GetString(remotePublicKeyBytes);
            remotePublicKey.ImportFromPem(pem.AsSpan());
        }
        else
        {
            remotePublicKey.ImportSubjectPublicKeyInfo(remotePublicKeyBytes, out var bytesRead);
            // A DER key must be consumed completely, so bytes after the SubjectPublicKeyInfo cause
            // an error.
            if (bytesRead != remotePublicKeyBytes.Length)
            {
                throw new InvalidOperationException("Remote public key contains trailing data.");
            }
        }

        var remoteParameters = remotePublicKey.ExportParameters(false);
        var remoteCurveOid = remoteParameters.Curve.Oid?.Value;
        var localParameters = privateKey.ExportParameters(false);
        var localCurveOid = localParameters.Curve.Oid?.Value;
        // Curves are compared by OID. A curve with no OID is rejected even when both sides lack
        // one.
        if (remoteCurveOid is null || localCurveOid is null || remoteCurveOid != localCurveOid)
        {
            throw new InvalidOperationException("Remote public key is on a different elliptic curve.");
        }

        return privateKey.DeriveKeyMaterial(remotePublicKey.PublicKey);
    }

    private static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int outputLength)
    {
        // 255 blocks of 32 bytes give the 8160-byte HKDF limit.
        if (outputLength <= 0 || outputLength > (255 * 32))
        {
            throw new ArgumentOutOfRangeException(nameof(outputLength), "HKDF output length must be between 1 and 8160 bytes.");
        }

        // An empty salt becomes 32 zero bytes, one hash length.
        using var extractHmac = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt);
        var prk = extractHmac.ComputeHash(ikm);
        const int hashLen = 32;
        // For example, 64 bytes gives n = 2, and 33 bytes gives n = 2 with a single byte taken
        // from the second block.
        var n = (int)Math.Ceiling(outputLength / (double)hashLen);
        var okm = new byte[outputLength];
        var t = Array.Empty<byte>();
        var offset = 0;
        for (var i = 1; i <= n; i++)
        {
            using var expandHmac = new HMACSHA256(prk);
            // Each block is HMAC(prk, previous block || info || counter), and the counter starts
            // at 1.
            var block = new byte[t.Length + info.Length + 1];
            Buffer.BlockCopy(t, 0, block, 0, t.Length);
            Buffer.BlockCopy(info, 0, block, t.Length, info.Length);
            block[^1] = (byte)i;
            t = expandHmac.ComputeHash(block);
            var copyLen = Math.Min(hashLen, outputLength - offset);
            Buffer.BlockCopy(t, 0, okm, offset, copyLen);
            offset += copyLen;
        }

        return okm;
    }

    private static byte[] BuildHandshakePayload(byte[] ephemeralPublic)
    {
        // The 2-byte big-endian length prefix limits the key to 65535 bytes.
        if (ephemeralPublic.Length > ushort.MaxValue)
        {
            throw new InvalidOperationException("Ephemeral public key is too large.");
        }

        var payload = new byte[2 + ephemeralPublic.Length];
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(0, 2), (ushort)ephemeralPublic.Length);
        Buffer.BlockCopy(ephemeralPublic, 0, payload, 2, ephemeralPublic.Length);
        return payload;
    }

    private static byte[] ParseHandshakePayload(byte[] payload)
    {
        if (payload.Length < 2)
        {
            throw new InvalidOperationException("Handshake payload is too short.");
        }

        var length = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0, 2));
        // Keys longer than 1024 bytes are rejected, and the exact length match below rejects any
        // trailing bytes.
        if (length > 1024)
        {
            throw new InvalidOperationException("Handshake ephemeral key exceeds maximum size.");
        }

        if (payload.Length != 2 + length)
        {
            throw new InvalidOperationException("Handshake payload length mismatch.");
        }

        return payload.AsSpan(2, length).ToArray();
    }

    private static byte[] Combine(params byte[][] chunks)
    {
        var total = 0;
        foreach (var chunk in chunks)
        {
            total += chunk.Length;
        }

        var result = new byte[total];
        var offset = 0;
        foreach (var chunk in chunks)
        {
            Buffer.BlockCopy(chunk, 0, result, offset, chunk.Length);
            offset += chunk.Length;
        }

        return result;
    }

    private static bool CanAcceptReceiveNonce(ulong nonceValue, ulong highestSeenNonce, ulong replayWindow)
    {
        // Nonce zero is never accepted, so the first valid nonce is 1.
        if (nonceValue == 0UL)
        {
            return false;
        }

        if (nonceValue > highestSeenNonce)
        {
            return true;
        }

        // For example, with highest 100, nonce 98 gives delta 2 and is accepted only if bit 2 is
        // clear. Nonce 36 gives delta 64 and is rejected.
        var delta = highestSeenNonce - nonceValue;
        if (delta >= 64UL)
        {
            return false;
        }

        var mask = 1UL << (int)delta;
        return (replayWindow & mask) == 0UL;
    }

    private static void CommitReceiveNonce(ulong nonceValue, ref ulong highestSeenNonce, ref ulong replayWindow)
    {
        if (nonceValue > highestSeenNonce)
        {
            // For example, with highest 10 and window 0b1, nonce 12 shifts the window to 0b100 and
            // sets bit 0, which gives 0b101.
            var delta = nonceValue - highestSeenNonce;
            if (delta >= 64UL)
            {
                // A jump of 64 or more pushes all history out, so only the new nonce remains
                // marked.
                replayWindow = 1UL;
            }
            else
            {
                replayWindow = (replayWindow << (int)delta) | 1UL;
            }

            highestSeenNonce = nonceValue;
            return;
        }

        var historicalDelta = highestSeenNonce - nonceValue;
        if (historicalDelta < 64UL)
        {
            // An older nonce that was accepted marks its own bit without moving the highest value.
            replayWindow |= 1UL << (int)historicalDelta;
        }
    }

    private static bool LooksLikePem(byte[] keyBytes)
    {
        // Remote key bytes count as PEM only when they start with the full "-----BEGIN " header.
        ReadOnlySpan<byte> pemPrefix = "-----BEGIN "u8;
        return keyBytes.Length >= pemPrefix.Length && keyBytes.AsSpan(0, pemPrefix.Length).SequenceEqual(pemPrefix);
    }

    private void EnsureRole(NoiseRole expectedRole)
    {
        if (_role != expectedRole)
        {
            throw new InvalidOperationException("Noise session operation not permitted in current state.");
        }
    }

    private void ThrowIfEstablished()
    {
        if (_isEstablished)
        {
            throw new InvalidOperationException("Noise session already established.");
        }
    }

    private void EnsureEstablished()
    {
        if (!_isEstablished || _sendKey is null || _receiveKey is null)
        {
            throw new InvalidOperationException("Noise session is not established.");
        }
    }

    /// <summary>
    /// Clears all handshake and transport state but keeps the static keys, so the same session can
    /// run a new handshake.
    /// </summary>
    private void ResetTransportState()
    {
        _localEphemeralKey?.Dispose();
        _localEphemeralKey = null;
        _remoteEphemeralPublicKey = null;
        ZeroAndClear(ref _sendKey);
        ZeroAndClear(ref _receiveKey);
        _sendAes?.Dispose();
        _receiveAes?.Dispose();
        _sendAes = null;
        _receiveAes = null;
        _sendNonce = 0;
        _receiveNonce = 0;
        _receiveReplayWindow = 0;
        ZeroAndClear(ref _exporterSecret);
        _isEstablished = false;
        _initiatorMessage1Payload = null;
        _responderSeenInitiatorMessage1Payload = null;
        _responderMessage2Payload = null;
        _sessionGeneration++;
    }
}
