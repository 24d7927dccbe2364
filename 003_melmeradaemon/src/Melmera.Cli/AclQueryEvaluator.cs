/*
 * Turns a network's rule JSON into ParsedAclRule values, resolves the two endpoints to identities
 * and a port/protocol text to a candidate, and then walks the rules in order. A null from
 * ResolveIdentity or ParseCandidate means the name or the traffic text could not be understood.
 * Selects, InPrefix, MatchesProtocol and MatchesPort are the tests for each field. An empty port
 * or protocol list in a rule matches any traffic.
 */
using System.Net;
using System.Text.Json;
using Melmera.Daemon;

namespace Melmera.Cli;

/// <summary>
/// Answers "may FROM reach TO [on PORT/PROTO]" from a network's rules: the first enabled rule whose source,
/// destination, port and protocol match decides; with none, the traffic is denied.
/// Selectors: "*", "tag:NAME", "client:ID", "ip:ADDRESS[/PREFIX]", or a bare client id, address or prefix.
/// </summary>
internal static class AclQueryEvaluator
{
    /// <summary>
    /// Only the action "deny" or "drop", in any case, becomes Deny; every other value, including a
    /// missing one, becomes Accept.
    /// </summary>
    public static List<ParsedAclRule> ParseRules(IEnumerable<AclRuleJsonModel> rules) =>
        rules.Select(rule => new ParsedAclRule(
            rule.Name,
            Texts(rule.Source),
            Texts(rule.Destination),
            Texts(rule.Ports),
            Texts(rule.Protocol),
            string.Equals(rule.Action, "deny", StringComparison.OrdinalIgnoreCase) || string.Equals(rule.Action, "drop", StringComparison.OrdinalIgnoreCase)
                ? ParsedAclAction.Deny
                : ParsedAclAction.Accept,
            rule.Enabled)).ToList();

    /// <summary>A member of the network named by its name, assigned IP or client id.</summary>
    public static ParsedAclIdentity? ResolveIdentity(string text, DaemonNetworkAclSnapshot network)
    {
        // Self is checked before the members, so a text that matches both resolves to this device.
        // Names compare case-insensitively, while IPs and client ids must match exactly.
        var member = new[] { network.Self }.Concat(network.Members).FirstOrDefault(m =>
            string.Equals(m.Name, text, StringComparison.OrdinalIgnoreCase) || m.AssignedIp == text || m.ClientId == text);
        // Tags go into a case-insensitive set, so a "tag:Web" selector matches a member tagged
        // "web".
        return member is null ? null : new ParsedAclIdentity(member.ClientId, member.AssignedIp, member.Tags.ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>"443/tcp", "53/udp", "icmp", or nothing (any traffic).</summary>
    public static AclCandidate? ParseCandidate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Protocol 0 with no port: this candidate passes only rules whose protocol list is
            // empty or holds "any"/"*", and whose port list is empty or holds "*".
            return new AclCandidate(0, null, "any");
        }

        // Examples: "443/tcp" gives port 443 and protocol 6; a bare "443" gives port 443 with tcp;
        // "udp" gives protocol 17 and no port; "70000/tcp" returns null because the port overflows
        // ushort.
        var parts = text.Split('/');
        ushort? port = null;
        var protocolText = parts[^1];
        if (parts.Length == 2)
        {
            if (!ushort.TryParse(parts[0], out var parsed))
            {
                return null;
            }

            port = parsed;
        }
        else if (ushort.TryParse(parts[0], out var bare))
        {
            port = bare;
            protocolText = "tcp";
        }

        return ProtocolNumber(protocolText) is { } protocol ? new AclCandidate(protocol, port, text) : null;
    }

    public static DaemonAclQueryResult Evaluate(IReadOnlyList<ParsedAclRule> rules, ParsedAclIdentity from, ParsedAclIdentity to, AclCandidate candidate)
    {
        // Order matters: a broad rule ahead of a narrower one decides first, and disabled rules
        // are skipped as if they were absent.
        foreach (var rule in rules.Where(r => r.Enabled))
        {
            if (rule.SourceSelectors.Any(s => Selects(s, from)) && rule.DestinationSelectors.Any(s => Selects(s, to))
                && MatchesProtocol(rule.Protocols, candidate) && MatchesPort(rule.Ports, candidate))
            {
                var allowed = rule.Action == ParsedAclAction.Accept;
                return new DaemonAclQueryResult
                {
                    Allowed = allowed,
                    MatchedRuleLabel = rule.Name,
                    MatchReason = $"rule '{rule.Name}' {(allowed ? "accepts" : "denies")} {candidate.Label}",
                    EvaluationReason = "matched",
                };
            }
        }

        // MatchedRuleLabel stays unset here, which tells the default deny apart from a deny by a
        // rule.
        return new DaemonAclQueryResult { Allowed = false, MatchReason = $"no rule matches {candidate.Label}: denied by default", EvaluationReason = "no_match" };
    }

    /// <summary>
    /// A string element yields its text, and a number such as 443 yields "443" through ToString, so
    /// ports may be written either way in the JSON.
    /// </summary>
    private static List<string> Texts(IEnumerable<JsonElement> values) =>
        values.Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ToString()).ToList();

    /// <summary>
    /// A numeric protocol such as "47" passes through byte.TryParse; any other unknown name yields
    /// null, and MatchesProtocol then ignores that entry.
    /// </summary>
    private static byte? ProtocolNumber(string text) => text.ToLowerInvariant() switch
    {
        "*" or "any" => 0,
        "icmp" => 1,
        "tcp" => 6,
        "udp" => 17,
        _ => byte.TryParse(text, out var number) ? number : null,
    };

    private static bool Selects(string selector, ParsedAclIdentity identity)
    {
        if (selector == "*")
        {
            return true;
        }

        var colon = selector.IndexOf(':');
        // The kind is lowercased but the value is not. A colon at position 0 does not start a
        // kind, so the whole selector is then compared as a bare client id or address.
        var (kind, value) = colon > 0 ? (selector[..colon].ToLowerInvariant(), selector[(colon + 1)..]) : (string.Empty, selector);
        return kind switch
        {
            "tag" => identity.Tags.Contains(value),
            "client" => identity.ClientId == value,
            "ip" => InPrefix(identity.AssignedIp, value),
            _ => identity.ClientId == value || InPrefix(identity.AssignedIp, value),
        };
    }

    private static bool InPrefix(string address, string prefix)
    {
        if (!IPAddress.TryParse(address, out var ip))
        {
            return false;
        }

        return prefix.Contains('/') ? IPNetwork.TryParse(prefix, out var network) && network.Contains(ip) : IPAddress.TryParse(prefix, out var single) && single.Equals(ip);
    }

    private static bool MatchesProtocol(IReadOnlyList<string> protocols, AclCandidate candidate) =>
        protocols.Count == 0 || protocols.Any(p => ProtocolNumber(p) is { } number && (number == 0 || number == candidate.ProtocolNumber));

    private static bool MatchesPort(IReadOnlyList<string> ports, AclCandidate candidate) =>
        ports.Count == 0 || ports.Any(p =>
        {
            if (p == "*")
            {
                return true;
            }

            if (candidate.DestinationPort is not { } port)
            {
                return false;
            }

            var range = p.Split('-');
            // A range such as "80-90" accepts 85. A single "443" splits into one part, which
            // serves as both ends. An entry that fails to parse matches nothing.
            return ushort.TryParse(range[0], out var low) && ushort.TryParse(range[^1], out var high) && port >= low && port <= high;
        });
}
