using System.Buffers;
using System.Buffers.Binary;

namespace RALRAREX.Networking.Security;

public sealed partial class NoiseIkSession
{
    // Wire format read back by TryDecryptCore: [u64 BE nonce][ciphertext][16-byte tag].
    // The returned buffer is rented from ArrayPool<byte>.Shared; the caller returns it.
    public (byte[] Buffer, int Length) EncryptPooled(ReadOnlySpan<byte> plaintext)
    {
        lock (_stateLock)
        {
            EnsureEstablished();
            // Pre-increment makes the first nonce 1. The receiver always rejects nonce 0.
            var nonceValue = ++_sendNonce;
            var length = 8 + plaintext.Length + 16;
            // The rented array may be longer than length; only the first Length bytes form the
            // message.
            var buffer = ArrayPool<byte>.Shared.Rent(length);
            BinaryPrimitives.WriteUInt64BigEndian(buffer.AsSpan(0, 8), nonceValue);
            // The 12-byte AES-GCM nonce is four zero bytes followed by the counter in BE. Counter
            // 1 gives eleven zero bytes and then 0x01.
            Span<byte> nonce = stackalloc byte[12];
            nonce.Clear();
            BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], nonceValue);
            _sendAes ??= new System.Security.Cryptography.AesGcm(_sendKey!, tagSizeInBytes: 16);
            _sendAes.Encrypt(nonce, plaintext, buffer.AsSpan(8, plaintext.Length), buffer.AsSpan(8 + plaintext.Length, 16));
            return (buffer, length);
        }
    }
}
