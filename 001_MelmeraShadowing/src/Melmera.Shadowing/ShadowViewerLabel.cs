namespace Melmera.Shadowing;

/// <summary>
/// Display name for who is viewing a shadow. When no usable display name exists, the label
/// falls back to the device name and the connecting client's id.
/// </summary>
/// <remarks>
/// <para>Input is hostile: anything that could forge a second identity or splinter a toolbar
/// line is dropped. Only ASCII letters, digits and a few punctuation marks are kept.</para>
/// </remarks>
public static class ShadowViewerLabel
{
    /// <summary>Longest accepted identity.</summary>
    public const int MaxLength = 64;

    /// <summary>What remains when a value has nothing usable in it.</summary>
    public const string Fallback = "operator";

    /// <summary>
    /// Composes a label from a device name and a client id.
    /// </summary>
    public static string Compose(string? computerName, string? clientId)
    {
        // Parts are cleaned with an empty fallback, so a missing part drops out instead of
        // becoming the word operator.
        var device = Sanitize(computerName ?? string.Empty, fallback: string.Empty);
        var client = Sanitize(clientId ?? string.Empty, fallback: string.Empty);
        // A device whose name came back empty must not prepend a stray separator to the bare id.
        var composed = device.Length > 0 && client.Length > 0
            ? $"{device} ({client})"
            : device.Length > 0 ? device : client;
        // A second pass enforces MaxLength on the combined text; for example, two 40-char parts
        // give 84 chars, which are cut to 64. It yields Fallback when both parts were empty.
        return Sanitize(composed);
    }

    /// <summary>
    /// Trims hostile markup and structure from a possibly missing value and bounds it, always
    /// returning something, with <see cref="Fallback"/> standing in for an empty result.
    /// </summary>
    public static string Sanitize(string? value) => Sanitize(value, fallback: Fallback);

    private static string Sanitize(string? value, string fallback)
    {
        if (string.IsNullOrEmpty(value))
        {
            return fallback;
        }

        var builder = new System.Text.StringBuilder(Math.Min(value.Length, MaxLength));
        var pendingSpace = false;

        foreach (var raw in value)
        {
            // Leading whitespace sets no pending space, and a space is written only before a kept
            // character, so a label never starts or ends with one.
            if (char.IsWhiteSpace(raw))
            {
                // Whitespace collapses to a single space.
                pendingSpace = builder.Length > 0;
                continue;
            }

            var safe = raw is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                    || raw is '-' or '_' or '.' or '@' or '(' or ')';
            if (!safe)
            {
                // Markup, quotes, backslashes, and ", " itself all alter how the label renders or
                // parses. Dropping them forbids a syntax and a second identity outright.
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(raw);
            // The cap counts output characters, so longer input is cut rather than rejected.
            if (builder.Length >= MaxLength)
            {
                break;
            }
        }

        var trimmed = builder.ToString().Trim();
        return trimmed.Length > 0 ? trimmed : fallback;
    }
}
