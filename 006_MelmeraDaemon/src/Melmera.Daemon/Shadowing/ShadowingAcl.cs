using System.Text.Json;

namespace Melmera.Daemon.Shadowing;

/// <summary>Who is asking: device tags, client id, and assigned IP.</summary>
internal sealed record ShadowingViewerIdentity(
    string ClientId,
    string AssignedIp,
    IReadOnlySet<string> Tags,
    string DisplayName = "");

/// <summary>Outcome of evaluating this device's inbound shadowing ACL for a viewer.</summary>
internal sealed record ShadowingAclDecision(
    bool Allowed,
    string RuleName,
    IReadOnlyList<string> AllowedSessions,
    bool ControlAllowed,
    bool ConsentRequired)
{
    /// <summary>
    /// Shared by every deny path: not allowed, no control, no consent prompt, no sessions.
    /// </summary>
    public static readonly ShadowingAclDecision Deny = new(
        Allowed: false,
        RuleName: string.Empty,
        AllowedSessions: Array.Empty<string>(),
        ControlAllowed: false,
        ConsentRequired: false);
}

/// <summary>
/// Evaluates shadowing ACL rules given as a JSON array. This device is the target of
/// incoming shadow requests.
///
/// Rules are evaluated in order; the first enabled rule whose source selectors match the viewer
/// decides the outcome (deny by default).
/// </summary>
internal static class ShadowingAclEvaluator
{
    public static ShadowingAclDecision EvaluateInbound(string? shadowingJson, ShadowingViewerIdentity viewer)
    {
        // Null, empty or whitespace-only input denies without parsing.
        var json = (shadowingJson ?? string.Empty).Trim();
        if (json.Length == 0)
            return ShadowingAclDecision.Deny;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return ShadowingAclDecision.Deny;
        }

        // Every value is copied out as a string, list or bool before disposal, so the decision
        // holds no JsonElement.
        using (doc)
        {
            // An object or scalar root denies every viewer.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return ShadowingAclDecision.Deny;

            foreach (var rule in doc.RootElement.EnumerateArray())
            {
                // Non-object entries are skipped rather than failing the whole list.
                if (rule.ValueKind != JsonValueKind.Object)
                    continue;
                // A rule without "enabled", or with a non-boolean value there, counts as enabled.
                if (!ReadBool(rule, defaultValue: true, "enabled"))
                    continue;

                // A rule with no "source" array matches nobody.
                var sources = ReadStringList(rule, "source");
                if (!MatchesSelectors(sources, viewer))
                    continue;

                // The first matching rule decides, and later rules are never consulted even if
                // they are more permissive.
                var name = ReadString(rule, "name") ?? "unnamed";
                // The snake_case name is tried first. If it is missing or not an array, the
                // camelCase name is read.
                var allowedSessions = ReadStringList(rule, "allowed_sessions", "allowedSessions");
                // Control and consent default to false when they are absent or not booleans.
                var control = ReadBool(rule, defaultValue: false, "control");
                var consent = ReadBool(rule, defaultValue: false, "consent_required", "consentRequired");
                return new ShadowingAclDecision(true, name, allowedSessions, control, consent);
            }
        }

        return ShadowingAclDecision.Deny;
    }

    /// <summary>
    /// Whether this device's OUTBOUND shadowing ACL lets its user open shadow sessions on
    /// the specified target peer. Rules are evaluated in order; the first enabled rule whose
    /// destination selectors match the target decides (deny by default).
    /// </summary>
    public static bool OutboundTargetsPeer(string? shadowingJson, ShadowingViewerIdentity target)
    {
        var json = (shadowingJson ?? string.Empty).Trim();
        if (json.Length == 0)
            return false;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var rule in doc.RootElement.EnumerateArray())
            {
                if (rule.ValueKind != JsonValueKind.Object)
                    continue;
                if (!ReadBool(rule, defaultValue: true, "enabled"))
                    continue;

                // Rules carry no deny outcome here, so any enabled rule whose destination matches
                // yields true.
                var destination = ReadStringList(rule, "destination");
                if (!MatchesSelectors(destination, target))
                    continue;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the viewer's session user is permitted by the rule's <c>allowed_sessions</c>
    /// list. <c>*</c> permits any user; each other entry is matched case-insensitively against
    /// the session user name and its domain-less form (so <c>alice</c> matches <c>CORP\alice</c>);
    /// a <c>group:&lt;name&gt;</c> entry matches a member of that group (case-insensitive).
    /// </summary>
    public static bool MatchesSession(
        IReadOnlyList<string> allowedSessions,
        string sessionUserName,
        IReadOnlySet<string> sessionUserGroups)
    {
        // A null user name is treated as empty. sessionUserGroups must not be null.
        var userName = (sessionUserName ?? string.Empty).Trim();
        // Spaces and hyphens are treated alike so the rule may be written either way
        // (e.g. "jon-doe" matches a session user named "jon doe" and vice versa).
        var userNameFolded = Fold(userName);
        // LastIndexOf gives "CORP\alice" a short name of "alice". Without a backslash, the short
        // name is the whole name.
        var separator = userName.LastIndexOf('\\');
        var shortName = Fold(separator >= 0 ? userName[(separator + 1)..] : userName);
        // Groups are folded like entries, so "group:Help Desk" matches a member of "Help-Desk".
        var groups = new HashSet<string>(
            sessionUserGroups.Select(Fold),
            StringComparer.OrdinalIgnoreCase);

        foreach (var raw in allowedSessions)
        {
            var entry = (raw ?? string.Empty).Trim();
            if (entry.Length == 0)
                continue;
            // "*" matches even an empty session user.
            if (entry == "*")
                return true;
            // A group entry never falls through to user-name matching. "group:" with no name
            // matches nothing.
            if (entry.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            {
                var groupName = Fold(entry["group:".Length..]);
                if (groupName.Length > 0 && groups.Contains(groupName))
                    return true;
                continue;
            }
            var folded = Fold(entry);
            // "CORP\alice" matches only that exact domain, while "alice" matches any domain's
            // alice.
            if (string.Equals(folded, userNameFolded, StringComparison.OrdinalIgnoreCase)
                || string.Equals(folded, shortName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Trims the value and collapses each internal run of spaces into a single hyphen;
    /// rules and candidates are folded the same way.
    /// </summary>
    private static string Fold(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Only the space character is folded; tabs are left as they are. Example: "  jon   doe "
        // becomes "jon-doe".
        if (trimmed.Length == 0 || !trimmed.Contains(' '))
            return trimmed;
        return string.Join('-', trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool MatchesSelectors(IReadOnlyList<string> selectors, ShadowingViewerIdentity viewer)
    {
        foreach (var raw in selectors)
        {
            var selector = raw.Trim();
            if (selector.Length == 0)
                continue;

            if (selector == "*")
                return true;

            // Prefixes are case-insensitive, so "TAG:ops" works. Tag equality follows the comparer
            // of the viewer's Tags set.
            if (selector.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                var tag = selector["tag:".Length..].Trim();
                if (tag.Length > 0 && viewer.Tags.Contains(tag))
                    return true;
                continue;
            }

            if (selector.StartsWith("client:", StringComparison.OrdinalIgnoreCase))
            {
                var clientId = selector["client:".Length..];
                if (string.Equals(clientId, viewer.ClientId, StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }

            if (selector.StartsWith("ip:", StringComparison.OrdinalIgnoreCase))
            {
                var ip = selector["ip:".Length..];
                if (string.Equals(ip, viewer.AssignedIp, StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }

            if (string.Equals(selector, viewer.AssignedIp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(selector, viewer.ClientId, StringComparison.OrdinalIgnoreCase) ||
                viewer.Tags.Contains(selector))
            {
                return true;
            }
        }

        return false;
    }

    private static string? ReadString(JsonElement rule, string name)
    {
        // A missing or non-string value yields null, which the caller turns into "unnamed".
        if (!rule.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    private static bool ReadBool(JsonElement rule, bool defaultValue, params string[] names)
    {
        foreach (var name in names)
        {
            // A non-boolean value under an earlier name does not stop later names from being
            // tried.
            if (rule.TryGetProperty(name, out var el) &&
                (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False))
                return el.GetBoolean();
        }
        return defaultValue;
    }

    private static IReadOnlyList<string> ReadStringList(JsonElement rule, params string[] names)
    {
        foreach (var name in names)
        {
            if (!rule.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
                continue;
            // Non-string items and blank strings are dropped, and values are trimmed.
            return el.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => (x.GetString() ?? string.Empty).Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }
        return Array.Empty<string>();
    }
}
