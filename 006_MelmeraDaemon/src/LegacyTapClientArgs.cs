/// <summary>
/// Maps legacy daemon command-line switches onto TapClient configuration keys.
/// </summary>
internal static class LegacyTapClientArgs
{
    /// <summary>
    /// Switch names are stored without the leading dashes and matched case-insensitively; a switch
    /// not listed here (other than the announced-endpoint one) is silently ignored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SwitchMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["server-url"] = "TapClient:ControlPlane:ServerUrl",
            ["fallback-server-url"] = "TapClient:ControlPlane:FallbackServerUrl",
            ["protocol-version"] = "TapClient:ControlPlane:ProtocolVersion",
            ["computer-name"] = "TapClient:ControlPlane:ComputerName",
            ["unsafe-skip-tls-validation"] = "TapClient:ControlPlane:UnsafeSkipTlsValidation",
            ["keepalive-interval-seconds"] = "TapClient:ControlPlane:KeepAliveIntervalSeconds",
            ["membership-refresh-seconds"] = "TapClient:ControlPlane:MembershipRefreshSeconds",
            ["peer-route-cache-seconds"] = "TapClient:ControlPlane:PeerRouteCacheSeconds",
            ["relay-default-host"] = "TapClient:Relay:DefaultHost",
            ["relay-default-port"] = "TapClient:Relay:DefaultPort",
            ["relay-local-udp-port"] = "TapClient:Relay:LocalUdpPort",
            ["relay-udp-echo-port"] = "TapClient:Relay:UdpEchoPort",
            ["relay-port-mapping-enabled"] = "TapClient:Relay:PortMapping:Enabled",
            ["relay-port-mapping-lease-seconds"] = "TapClient:Relay:PortMapping:LeaseSeconds",
            ["relay-port-mapping-timeout-ms"] = "TapClient:Relay:PortMapping:DiscoveryTimeoutMilliseconds",
            ["adapter-name"] = "TapClient:Adapter:AdapterName",
            ["subnet-mask"] = "TapClient:Adapter:SubnetMask",
            ["mtu"] = "TapClient:Adapter:Mtu",
            ["wintun-dll-path"] = "TapClient:Adapter:WintunDllPath",
            ["dns-enable-hosts-injection"] = "TapClient:Dns:EnableHostsInjection",
            ["dns-enable-short-names"] = "TapClient:Dns:EnableShortNames",
            ["dns-domain-suffix"] = "TapClient:Dns:DomainSuffix",
            ["dns-hosts-file-path"] = "TapClient:Dns:HostsFilePath",
            ["node-secret-path"] = "TapClient:Secrets:NodeSecretPath",
            ["ipc-port"] = "TapClient:Ipc:Port",
            ["ipc-timeout-seconds"] = "TapClient:Ipc:RequestTimeoutSeconds",
        };

    /// <summary>
    /// Turns the argument array into a flat map of configuration paths to string values. For
    /// example, "--mtu=1400" yields TapClient:Adapter:Mtu = "1400", and "--server-url X" takes X
    /// from the next argument. If a switch repeats, the later value wins.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildOverrides(string[] args)
    {
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var announced = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            var raw = args[i];
            // Tokens without the "--" prefix are skipped, which includes stray positional words;
            // values consumed by a preceding switch never get here because the index was already
            // advanced.
            if (!raw.StartsWith("--", StringComparison.Ordinal))
                continue;

            var key = raw[2..];
            string? value = null;
            // Only the first '=' splits, so "--dns-domain-suffix=a=b" gives value "a=b"; "--mtu="
            // gives an empty string rather than null, and that empty value is still stored.
            var eq = key.IndexOf('=');
            if (eq >= 0)
            {
                value = key[(eq + 1)..];
                key = key[..eq];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // Advancing i consumes the value so it is not examined as a token on the next
                // pass; a value that itself begins with "--" can only be passed in the "=" form.
                value = args[++i];
            }

            // This switch may repeat; each non-blank value is kept in argument order and written
            // out as an indexed list after the loop.
            if (string.Equals(key, "local-announced-endpoint", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    announced.Add(value);
                continue;
            }

            if (!SwitchMap.TryGetValue(key, out var configKey))
                continue;

            // A bare "--unsafe-skip-tls-validation" acts as a flag meaning true; any other mapped
            // switch with no value is dropped below.
            if (value is null && string.Equals(key, "unsafe-skip-tls-validation", StringComparison.OrdinalIgnoreCase))
                value = "true";

            if (value is not null)
                overrides[configKey] = value;
        }

        // Indexed keys form an array-style configuration section; two endpoint switches produce
        // keys ending in :0 and :1.
        for (var index = 0; index < announced.Count; index++)
            overrides[$"TapClient:Relay:LocalAnnouncedEndpoints:{index}"] = announced[index];

        return overrides;
    }
}
