/*
 * Loads PEM private keys and turns them into the public-key and signature forms used for relay
 * authentication. Signing and public-key export try ECDSA first and fall back to RSA. If neither
 * import succeeds, they throw InvalidOperationException. NormalizePublicKeyBytesForRelay turns a
 * public key given as PEM text or as DER SubjectPublicKeyInfo into UTF-8 SubjectPublicKeyInfo PEM.
 * ComputeRelayKeyHash hashes that normalized form, so both encodings of one key give one hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace RALRAREX.Networking.Internal;

internal static class KeyUtils
{
    /// <summary>
    /// The caller owns the returned ECDH instance and must dispose it. A PEM that does not hold an
    /// EC key makes the import throw.
    /// </summary>
    public static ECDiffieHellman LoadEcDhPrivateKey(string privateKeyPem)
    {
        var ecdh = ECDiffieHellman.Create();
        ecdh.ImportFromPem(privateKeyPem.AsSpan());
        return ecdh;
    }

    /// <summary>
    /// Returns the DER-encoded SubjectPublicKeyInfo of the public half only.
    /// </summary>
    public static byte[] ExportPublicKeyBytes(ECDiffieHellman ecdh) => ecdh.ExportSubjectPublicKeyInfo();

    public static byte[] ExportPublicKeyBytes(string privateKeyPem)
    {
        // The temporary ECDH object is disposed once export finishes, so only the public bytes
        // outlive this call.
        using var ecdh = LoadEcDhPrivateKey(privateKeyPem);
        return ExportPublicKeyBytes(ecdh);
    }

    /// <summary>
    /// Encodes the bytes exactly as given, with no normalization, so the PEM and DER forms of the
    /// same key give different ids.
    /// </summary>
    public static string ToKeyId(ReadOnlySpan<byte> keyBytes)
    {
        return Convert.ToBase64String(keyBytes);
    }

    public static byte[] NormalizePublicKeyBytesForRelay(ReadOnlySpan<byte> keyBytes)
    {
        var data = keyBytes.ToArray();
        // Empty input comes back as an empty array without any parse attempt.
        if (data.Length == 0)
        {
            return data;
        }

        // EC parsing is tried before RSA, and the first parser that accepts the bytes decides the
        // output.
        if (TryNormalizeWithEc(data, out var ecNormalized))
        {
            return ecNormalized;
        }

        if (TryNormalizeWithRsa(data, out var rsaNormalized))
        {
            return rsaNormalized;
        }

        // Bytes neither parser accepts are returned as a plain copy, so ComputeRelayKeyHash then
        // hashes the raw input.
        return data;
    }

    public static byte[] SignRelayNonce(string privateKeyPem, byte[] nonce)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem.AsSpan());
            // ECDSA signs a SHA-256 digest and encodes the signature as a DER sequence rather than
            // as the fixed-width r||s form.
            return ecdsa.SignData(nonce, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Fall through to RSA signing for non-ECDSA PEM keys.
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem.AsSpan());
            // The RSA branch signs SHA-256 with PKCS#1 v1.5 padding.
            return rsa.SignData(nonce, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
        }

        // This is reached only when both imports threw CryptographicException or
        // ArgumentException; any other exception type escapes earlier.
        throw new InvalidOperationException("Private key format is not supported for relay signing. Use ECDSA or RSA PEM.");
    }

    public static string ExportPublicKeyPemForRelay(string privateKeyPem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem.AsSpan());
            return ecdsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Fall through to RSA.
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem.AsSpan());
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
        }

        throw new InvalidOperationException("Private key format is not supported for relay authentication. Use ECDSA or RSA PEM.");
    }

    public static byte[] ExportPublicKeyBytesForRelay(string privateKeyPem)
    {
        var pem = ExportPublicKeyPemForRelay(privateKeyPem);
        // The relay receives the UTF-8 bytes of the PEM text, not DER.
        return Encoding.UTF8.GetBytes(pem);
    }

    public static byte[] ComputeRelayKeyHash(ReadOnlySpan<byte> keyBytes)
    {
        // For example, a DER SubjectPublicKeyInfo and its PEM text both normalize to the same PEM
        // bytes, so they give the same 32-byte SHA-256 hash.
        var normalized = NormalizePublicKeyBytesForRelay(keyBytes);
        return SHA256.HashData(normalized);
    }

    private static bool TryNormalizeWithEc(byte[] keyBytes, out byte[] normalized)
    {
        try
        {
            using var ec = ECDsa.Create();
            if (LooksLikePem(keyBytes))
            {
                ec.ImportFromPem(Encoding.UTF8.GetString(keyBytes));
            }
            else
            {
                // Bytes without a PEM header are treated as DER SubjectPublicKeyInfo. The byte
                // count read is ignored here.
                ec.ImportSubjectPublicKeyInfo(keyBytes, out _);
            }

            // Re-exporting as PEM gives one canonical text form whatever the input encoding was.
            normalized = Encoding.UTF8.GetBytes(ec.ExportSubjectPublicKeyInfoPem());
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            normalized = [];
            return false;
        }
    }

    private static bool TryNormalizeWithRsa(byte[] keyBytes, out byte[] normalized)
    {
        try
        {
            using var rsa = RSA.Create();
            if (LooksLikePem(keyBytes))
            {
                rsa.ImportFromPem(Encoding.UTF8.GetString(keyBytes));
            }
            else
            {
                rsa.ImportSubjectPublicKeyInfo(keyBytes, out _);
            }

            normalized = Encoding.UTF8.GetBytes(rsa.ExportSubjectPublicKeyInfoPem());
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            normalized = [];
            return false;
        }
    }

    private static bool LooksLikePem(byte[] keyBytes)
    {
        // The check is only for at least 11 bytes and five leading dashes. It is looser than the
        // "-----BEGIN " check in NoiseIkSession.
        return keyBytes.Length >= 11 &&
               keyBytes[0] == (byte)'-' &&
               keyBytes[1] == (byte)'-' &&
               keyBytes[2] == (byte)'-' &&
               keyBytes[3] == (byte)'-' &&
               keyBytes[4] == (byte)'-';
    }
}
