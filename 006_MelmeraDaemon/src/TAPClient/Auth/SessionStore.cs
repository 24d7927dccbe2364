/*
 * Persists one user session in a single file and reads it back. The serialized SessionDocument is
 * wrapped in a versioned envelope whose payload is DPAPI-sealed with machine scope on Windows and
 * plain base64 elsewhere. Save serializes, wraps, writes a sibling .tmp file and renames it over
 * the target. TryLoad detects the envelope shape, unwraps it through Decrypt and deserializes; it
 * also accepts a bare SessionDocument JSON file. Every load failure becomes a logged warning and a
 * null result, so callers see a broken file the same as no file.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TAPClient;

/// <summary>
/// Disk format for the persisted device-scoped user credential. The file is
/// encrypted at rest on Windows with DPAPI (LocalMachine scope); on non-Windows
/// the payload is written unencrypted inside the envelope.
/// </summary>
internal sealed class SessionDocument
{
    /// <summary>
    /// Marked required, so a stored document lacking either property fails deserialization with a
    /// JsonException, which TryLoad turns into a null session.
    /// </summary>
    public required string ClientId { get; init; }
    public required string SessionToken { get; init; }
    public DateTime? ExpiresAtUtc { get; init; }
    public string UserEmail { get; init; } = string.Empty;
    public string UserDisplayName { get; init; } = string.Empty;
    public string NameInNetwork { get; init; } = string.Empty;
}

internal static class SessionStore
{
    private const int FormatVersion = 1;
    private const string EncryptionLabelWindows = "dpapi-machine";
    private const string EncryptionLabelNone = "none";

    /// <summary>
    /// SHA-256 of a fixed string gives 32 bytes of extra entropy that must be identical for
    /// ProtectWindows and UnprotectWindows, or unprotecting fails.
    /// </summary>
    private static readonly byte[] DpapiEntropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("melmera-daemon/session-secret/v1")
    );

    /// <summary>
    /// Returns null rather than throwing for a blank path, a missing file, a JSON null envelope, or
    /// any exception during read, decrypt or parse; only CryptographicException and JsonException
    /// get their own warning text.
    /// </summary>
    public static SessionDocument? TryLoad(string sessionSecretPath, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(sessionSecretPath))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(sessionSecretPath);
        if (!File.Exists(fullPath))
        {
            return null;
        }

        try
        {
            var raw = File.ReadAllText(fullPath);
            using var probe = JsonDocument.Parse(raw);
            var root = probe.RootElement;

            // Only a root object carrying both Encryption and PayloadBase64 counts as an envelope;
            // any other JSON, including an object with just one of them, goes to the plaintext
            // branch and must itself be a SessionDocument.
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
                    return null;
                }
                // Decrypt throws for a DPAPI label read off Windows or for an unknown label; both
                // land in the general catch and yield null.
                var plain = Decrypt(envelope);
                return JsonSerializer.Deserialize(
                    plain,
                    TapClientJsonSerializerContext.Default.SessionDocument
                );
            }

            // Plaintext fallback path.
            return JsonSerializer.Deserialize(
                Encoding.UTF8.GetBytes(raw),
                TapClientJsonSerializerContext.Default.SessionDocument
            );
        }
        // DPAPI failure: log and treat as no session so the user can log in again.
        catch (CryptographicException ex)
        {
            logger.LogWarning(
                ex,
                "Persisted session at {Path} could not be decrypted (DPAPI failure — host SID changed?). Run `melmera login` to mint a fresh session; the existing file will be overwritten.",
                fullPath
            );
            return null;
        }
        catch (JsonException ex)
        {
            logger.LogWarning(
                ex,
                "Persisted session at {Path} is not valid JSON; treating as no session.",
                fullPath
            );
            return null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Failed to load persisted session at {Path}; treating as no session.",
                fullPath
            );
            return null;
        }
    }

    /// <summary>
    /// Expects a non-blank path, since Path.GetFullPath throws on an empty string; that exception
    /// reaches the caller, as do serialization, DPAPI and file errors.
    /// </summary>
    public static void Save(string sessionSecretPath, SessionDocument document, ILogger logger)
    {
        var fullPath = Path.GetFullPath(sessionSecretPath);
        SecretFileSecurity.HardenSecretDirectory(Path.GetDirectoryName(fullPath), logger);

        var payload = JsonSerializer.SerializeToUtf8Bytes(
            document,
            TapClientJsonSerializerContext.Default.SessionDocument
        );

        // The label follows the OS that writes the file, so a file saved on Windows reads back
        // only on Windows, while one labelled none reads anywhere.
        var envelope = new EncryptedSecretEnvelope
        {
            Version = FormatVersion,
            Encryption = OperatingSystem.IsWindows()
                ? EncryptionLabelWindows
                : EncryptionLabelNone,
            PayloadBase64 = OperatingSystem.IsWindows()
                ? Convert.ToBase64String(ProtectWindows(payload))
                : Convert.ToBase64String(payload),
        };

        var json = JsonSerializer.Serialize(
            envelope,
            TapClientJsonSerializerContext.Default.EncryptedSecretEnvelope
        );

        // The full JSON goes to path.tmp first and is then renamed over the target, so a partial
        // write lands only in the .tmp file; hardening is applied again to the final path after
        // the move.
        var tmpPath = fullPath + ".tmp";
        SecretFileSecurity.WriteRestricted(tmpPath, json);
        File.Move(tmpPath, fullPath, overwrite: true);
        SecretFileSecurity.HardenSecretFile(fullPath, logger);

        logger.LogDebug("Persisted user session at {Path}", fullPath);
    }

    /// <summary>
    /// A missing file is a silent no-op, and delete failures are logged and swallowed rather than
    /// thrown.
    /// </summary>
    public static void Delete(string sessionSecretPath, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(sessionSecretPath))
        {
            return;
        }

        var fullPath = Path.GetFullPath(sessionSecretPath);
        try
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                logger.LogInformation("Deleted persisted session at {Path}", fullPath);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Failed to delete persisted session at {Path}; will be overwritten on next login.",
                fullPath
            );
        }
    }

    /// <summary>
    /// Maps the stored label to a payload: none returns the decoded bytes unchanged, dpapi-machine
    /// unseals them on Windows, and any other label throws InvalidOperationException.
    /// </summary>
    private static byte[] Decrypt(EncryptedSecretEnvelope envelope)
    {
        var ciphertext = Convert.FromBase64String(envelope.PayloadBase64);
        return envelope.Encryption switch
        {
            EncryptionLabelWindows when OperatingSystem.IsWindows() => UnprotectWindows(ciphertext),
            EncryptionLabelWindows => throw new PlatformNotSupportedException(
                "DPAPI-encrypted session.secret can only be read on Windows."
            ),
            EncryptionLabelNone => ciphertext,
            _ => throw new InvalidOperationException(
                $"Unknown session.secret encryption label '{envelope.Encryption}'."
            ),
        };
    }

    /// <summary>
    /// LocalMachine scope binds the ciphertext to this machine rather than to the calling user, so
    /// any account on the same host using the same entropy can unprotect it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] plaintext)
    {
        return ProtectedData.Protect(
            plaintext,
            DpapiEntropy,
            DataProtectionScope.LocalMachine
        );
    }

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] ciphertext)
    {
        return ProtectedData.Unprotect(
            ciphertext,
            DpapiEntropy,
            DataProtectionScope.LocalMachine
        );
    }
}
