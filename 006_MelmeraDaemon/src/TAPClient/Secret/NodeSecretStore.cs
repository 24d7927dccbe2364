/*
 * Loads the node's identity keys from one file, creating them on first run, and keeps that file in
 * the envelope format. LoadOrCreate reads through TryLoadExisting, which accepts either an
 * envelope or a legacy bare NodeSecretDocument. ToMaterial then validates the keys and rebuilds
 * the relay public key from the private key. The file is rewritten through AtomicWriteEnvelope
 * when that key had to be recomputed or when the file was legacy plaintext. A file that throws
 * anywhere on that path is renamed aside and replaced with a fresh key set.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace TAPClient;

internal sealed class NodeSecretDocument
{
    /// <summary>
    /// All four are required, so a document missing any of them throws JsonException, which
    /// LoadOrCreate handles by renaming the file aside and regenerating.
    /// </summary>
    public required string ControlPlanePrivateKeyBase64 { get; init; }
    public required string ControlPlanePublicKeyBase64 { get; init; }
    public required string RelayPrivateKeyPem { get; init; }
    public required string RelayPublicKeyPem { get; init; }
}

internal sealed class EncryptedSecretEnvelope
{
    public required int Version { get; init; }
    public required string Encryption { get; init; }
    public required string PayloadBase64 { get; init; }
}

/// <summary>
/// RelayPublicKeyPem here is the PEM re-derived from the private key by ToMaterial, not the stored
/// text, and RelayPublicKeyBytes is the UTF-8 encoding of that PEM text rather than DER.
/// </summary>
internal sealed record NodeSecretMaterial(
    byte[] ControlPlanePrivateKey,
    byte[] ControlPlanePublicKey,
    string RelayPrivateKeyPem,
    string RelayPublicKeyPem,
    byte[] RelayPublicKeyBytes
);

internal static class NodeSecretStore
{
    private const int FormatVersion = 1;
    private const string EncryptionLabelWindows = "dpapi-machine";
    private const string EncryptionLabelNone = "none";

    // Fixed application-specific entropy for DPAPI. Changing this value would
    // invalidate previously-sealed secrets, so it is part of the on-disk format.
    private static readonly byte[] DpapiEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("melmera-daemon/node-secret/v1"));

    /// <summary>
    /// A legacy plaintext file with a matching relay key returns its material and is rewritten as
    /// an envelope. A file needing relay-key normalization is rewritten with the normalized
    /// document, which also yields an envelope. A file that deserializes to null skips both
    /// branches and is overwritten by a new key set without a kept copy.
    /// </summary>
    public static NodeSecretMaterial LoadOrCreate(string nodeSecretPath, ILogger logger)
    {
        var fullPath = Path.GetFullPath(nodeSecretPath);
        SecretFileSecurity.HardenSecretDirectory(Path.GetDirectoryName(fullPath), logger);

        if (File.Exists(fullPath))
        {
            try
            {
                var (existing, needsMigration) = TryLoadExisting(fullPath, logger);
                if (existing is not null)
                {
                    // Exceptions from ToMaterial, such as a wrong key length, are caught below
                    // like parse failures, so an invalid key set also takes the
                    // rename-and-regenerate path.
                    var material = ToMaterial(existing, out var normalizedDoc, out var normalizationReason);
                    if (normalizedDoc is not null)
                    {
                        AtomicWriteEnvelope(fullPath, normalizedDoc, logger);
                        logger.LogWarning(
                            "Normalized node.secret relay public key. reason={Reason}",
                            normalizationReason);
                    }
                    else if (needsMigration)
                    {
                        // Plaintext → encrypted migration for secret stores created by
                        // older versions. Existing nodes upgrade transparently.
                        AtomicWriteEnvelope(fullPath, existing, logger);
                        logger.LogInformation(
                            "Migrated node.secret to encrypted envelope at {Path}.",
                            fullPath);
                    }
                    return material;
                }
            }
            catch (Exception ex)
            {
                // Keep the unreadable file: it holds the node's identity keys.
                var keptPath = $"{fullPath}.{DateTime.UtcNow:yyyyMMddHHmmss}.unreadable";
                // The kept name appends a UTC timestamp in yyyyMMddHHmmss form plus .unreadable.
                // For example, a DPAPI-sealed file read on a non-Windows host throws
                // PlatformNotSupportedException from Decrypt, ends up here, and the node then gets
                // a new identity.
                File.Move(fullPath, keptPath);
                logger.LogWarning(
                    ex,
                    "Failed to parse existing node.secret; kept it as {KeptPath}. Regenerating.",
                    keptPath);
            }
        }

        // Reached for a missing file, for contents that deserialize to null, or after an
        // unreadable file was moved aside; the new keys are written before being returned so later
        // runs load the same identity.
        var fresh = CreateNewSecretDocument();
        AtomicWriteEnvelope(fullPath, fresh, logger);
        logger.LogInformation("Generated node secret file at {Path}", fullPath);
        return ToMaterial(fresh, out _, out _);
    }

    /// <summary>
    /// NeedsMigration is true only for a non-null legacy document; parse, base64 and decrypt errors
    /// are not caught here and propagate to LoadOrCreate.
    /// </summary>
    private static (NodeSecretDocument? Document, bool NeedsMigration) TryLoadExisting(string path, ILogger logger)
    {
        _ = logger;
        var raw = File.ReadAllText(path);

        // Detect encrypted envelope shape: {"Version":1,"Encryption":"...","PayloadBase64":"..."}.
        // Legacy plaintext NodeSecretDocument has the keys ControlPlanePrivateKeyBase64, etc., with
        // no `Encryption` / `PayloadBase64` keys — the two are distinguishable at the root object level.
        using var probe = JsonDocument.Parse(raw);
        var root = probe.RootElement;

        if (
            root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("Encryption", out _)
            && root.TryGetProperty("PayloadBase64", out _)
        )
        {
            var envelope = JsonSerializer.Deserialize(
                raw,
                TapClientJsonSerializerContext.Default.EncryptedSecretEnvelope
            );
            if (envelope is null)
            {
                return (null, false);
            }
            var payloadBytes = Decrypt(envelope);
            var doc = JsonSerializer.Deserialize(
                payloadBytes,
                TapClientJsonSerializerContext.Default.NodeSecretDocument
            );
            return (doc, false);
        }

        // Any JSON that is not a full envelope lands here, and a legacy document missing a
        // required key throws during this call.
        var legacy = JsonSerializer.Deserialize(
            raw,
            TapClientJsonSerializerContext.Default.NodeSecretDocument
        );
        return (legacy, legacy is not null);
    }

    // Writes the encrypted envelope to disk via tmp-rename + ACL hardening.
    private static void AtomicWriteEnvelope(string fullPath, NodeSecretDocument doc, ILogger logger)
    {
        // Serializes, then seals or base64-encodes according to the OS, writes path.tmp, renames
        // it over the target and hardens the final file, so a partial write lands only in the .tmp
        // file.
        var payload = JsonSerializer.SerializeToUtf8Bytes(doc, TapClientJsonSerializerContext.Default.NodeSecretDocument);

        var envelope = new EncryptedSecretEnvelope
        {
            Version = FormatVersion,
            Encryption = OperatingSystem.IsWindows() ? EncryptionLabelWindows : EncryptionLabelNone,
            PayloadBase64 = OperatingSystem.IsWindows()
                ? Convert.ToBase64String(ProtectWindows(payload))
                : Convert.ToBase64String(payload),
        };

        var json = JsonSerializer.Serialize(
            envelope,
            TapClientJsonSerializerContext.Default.EncryptedSecretEnvelope
        );

        var tmpPath = fullPath + ".tmp";
        SecretFileSecurity.WriteRestricted(tmpPath, json);
        File.Move(tmpPath, fullPath, overwrite: true);
        SecretFileSecurity.HardenSecretFile(fullPath, logger);
    }

    /// <summary>
    /// Uses the same label mapping as the session store, but here its exceptions send LoadOrCreate
    /// into renaming the file aside instead of returning null.
    /// </summary>
    private static byte[] Decrypt(EncryptedSecretEnvelope envelope)
    {
        var ciphertext = Convert.FromBase64String(envelope.PayloadBase64);
        return envelope.Encryption switch
        {
            EncryptionLabelWindows when OperatingSystem.IsWindows() => UnprotectWindows(ciphertext),
            EncryptionLabelWindows => throw new PlatformNotSupportedException(
                "DPAPI-encrypted node.secret can only be read on Windows."
            ),
            EncryptionLabelNone => ciphertext,
            _ => throw new InvalidOperationException(
                $"Unknown node.secret encryption label '{envelope.Encryption}'."
            ),
        };
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] plaintext)
    {
        // Uses this store's own entropy, so a node secret cannot be unsealed with the session
        // entropy, or the reverse.
        return ProtectedData.Protect(plaintext, DpapiEntropy, DataProtectionScope.LocalMachine);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] ciphertext)
    {
        return ProtectedData.Unprotect(ciphertext, DpapiEntropy, DataProtectionScope.LocalMachine);
    }

    private static NodeSecretDocument CreateNewSecretDocument()
    {
        // 32 random bytes form the control-plane private key, matching the length ToMaterial later
        // requires for both control-plane keys.
        var controlPrivate = RandomNumberGenerator.GetBytes(32);
        var controlPublic = Ed25519Crypto.GetPublicKey(controlPrivate);

        // The relay key is an ECDiffieHellman key on P-256; on reload its PKCS#8 PEM is read back
        // through ECDsa in DeriveRelayPublicKeyPem to recompute the public half.
        using var relayEcdsa = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        return new NodeSecretDocument
        {
            ControlPlanePrivateKeyBase64 = Convert.ToBase64String(controlPrivate),
            ControlPlanePublicKeyBase64 = Convert.ToBase64String(controlPublic),
            RelayPrivateKeyPem = relayEcdsa.ExportPkcs8PrivateKeyPem(),
            RelayPublicKeyPem = relayEcdsa.ExportSubjectPublicKeyInfoPem(),
        };
    }

    /// <summary>
    /// Control-plane keys are checked only for length. The relay public key is recomputed from the
    /// private key on every call, normalizedDoc is set only when the stored PEM differs from that
    /// result, and normalizationReason stays empty otherwise.
    /// </summary>
    private static NodeSecretMaterial ToMaterial(
        NodeSecretDocument doc,
        out NodeSecretDocument? normalizedDoc,
        out string normalizationReason
    )
    {
        var controlPrivate = Convert.FromBase64String(doc.ControlPlanePrivateKeyBase64);
        var controlPublic = Convert.FromBase64String(doc.ControlPlanePublicKeyBase64);
        if (controlPrivate.Length != 32)
        {
            throw new InvalidOperationException(
                $"Control-plane private key must be {32} bytes."
            );
        }

        if (controlPublic.Length != 32)
        {
            throw new InvalidOperationException(
                $"Control-plane public key must be {32} bytes."
            );
        }
        if (string.IsNullOrWhiteSpace(doc.RelayPrivateKeyPem))
        {
            throw new InvalidOperationException(
                "Relay private key material is missing in node.secret."
            );
        }

        // Runs outside the try below, so an unparsable relay private key throws out of ToMaterial
        // instead of counting as a normalization case.
        var relayPublicPem = DeriveRelayPublicKeyPem(doc.RelayPrivateKeyPem);
        var normalizedReason = string.Empty;
        var needsNormalization = false;

        if (string.IsNullOrWhiteSpace(doc.RelayPublicKeyPem))
        {
            needsNormalization = true;
            normalizedReason = "missing relay public key";
        }
        else
        {
            try
            {
                // There are three outcomes. A stored key from a different key pair gives the
                // mismatch reason. The same key stored as different PEM text gives the format
                // reason. Identical text leaves needsNormalization false.
                var storedCanonical = NormalizeRelayPublicKeyPem(doc.RelayPublicKeyPem);
                if (!string.Equals(storedCanonical, relayPublicPem, StringComparison.Ordinal))
                {
                    needsNormalization = true;
                    normalizedReason = "stored relay public key does not match relay private key";
                }
                else if (
                    !string.Equals(doc.RelayPublicKeyPem, relayPublicPem, StringComparison.Ordinal)
                )
                {
                    needsNormalization = true;
                    normalizedReason = "normalized relay public key format";
                }
            }
            catch (Exception)
            {
                // Any failure to parse the stored public key is recoverable, because the
                // replacement comes from the private key.
                needsNormalization = true;
                normalizedReason = "stored relay public key is invalid";
            }
        }

        normalizedDoc = needsNormalization
            ? new NodeSecretDocument
            {
                ControlPlanePrivateKeyBase64 = doc.ControlPlanePrivateKeyBase64,
                ControlPlanePublicKeyBase64 = doc.ControlPlanePublicKeyBase64,
                RelayPrivateKeyPem = doc.RelayPrivateKeyPem,
                RelayPublicKeyPem = relayPublicPem,
            }
            : null;
        normalizationReason = normalizedReason;

        return new NodeSecretMaterial(
            controlPrivate,
            controlPublic,
            doc.RelayPrivateKeyPem,
            relayPublicPem,
            Encoding.UTF8.GetBytes(relayPublicPem)
        );
    }

    /// <summary>
    /// Tries ECDsa first and falls back to RSA, and only CryptographicException moves on to the
    /// next attempt. An RSA PKCS#8 PEM, for example, fails the ECDsa import and succeeds on the RSA
    /// one.
    /// </summary>
    private static string DeriveRelayPublicKeyPem(string privateKeyPem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem);
            return ecdsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (CryptographicException)
        {
            // Try RSA below.
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (CryptographicException)
        {
            // Fall through and throw invalid format below.
        }

        throw new InvalidOperationException("Relay private key format is invalid.");
    }

    /// <summary>
    /// Parses an ECDSA or RSA public-key PEM and re-emits it in canonical
    /// SubjectPublicKeyInfo form via ExportSubjectPublicKeyInfoPem.
    /// </summary>
    private static string NormalizeRelayPublicKeyPem(string publicKeyPem)
    {
        // Follows the same ECDsa-then-RSA order as DeriveRelayPublicKeyPem, so both sides of
        // ToMaterial's comparison come from the same export call and equal keys give identical
        // strings.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (CryptographicException)
        {
            // Try RSA below.
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (CryptographicException)
        {
            // Fall through and throw invalid format below.
        }

        throw new InvalidOperationException("Relay public key format is invalid.");
    }
}
