/*
 * Signs and verifies byte payloads with Ed25519 through BouncyCastle, and derives the encoded
 * public key from a private key. Each call builds its own key parameters and signer, copying the
 * spans into arrays because the library takes arrays. Only Verify checks sizes.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

internal static class Ed25519Crypto
{
    public const int PrivateKeySize = 32;
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;

    public static byte[] GetPublicKey(ReadOnlySpan<byte> privateKey)
    {
        var key = new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0);
        return key.GeneratePublicKey().GetEncoded();
    }

    public static byte[] Sign(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> privateKey)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0));
        var message = payload.ToArray();
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(ReadOnlySpan<byte> signature, ReadOnlySpan<byte> payload, ReadOnlySpan<byte> publicKey)
    {
        // Mis-sized signatures or keys are reported as a failed check, so such input yields false
        // instead of reaching the key constructor.
        if (signature.Length != SignatureSize || publicKey.Length != PublicKeySize)
            return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey.ToArray(), 0));
        var message = payload.ToArray();
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature.ToArray());
    }
}
