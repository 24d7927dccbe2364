/*
 * Derives relay identifiers from public key bytes: KeyUtils computes the key hash, and a short hex
 * fingerprint comes from SHA-256 of the normalized key.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using RALRAREX.Networking.Internal;

namespace RALRAREX.Networking;

public static class RelayPeerKeys
{
    public static byte[] ComputeRelayKeyHash(ReadOnlySpan<byte> publicKeyBytes)
        => KeyUtils.ComputeRelayKeyHash(publicKeyBytes);

    public static string ComputeFingerprint(ReadOnlySpan<byte> publicKeyBytes)
    {
        if (publicKeyBytes.IsEmpty)
            return "empty";

        // Keeps the first 8 hash bytes, giving a 16-character uppercase hex string.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                KeyUtils.NormalizePublicKeyBytesForRelay(publicKeyBytes.ToArray())).AsSpan(0, 8));
    }
}
