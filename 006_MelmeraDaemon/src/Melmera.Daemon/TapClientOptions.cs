/// <summary>The daemon's settings, bound from the configuration section "TapClient" (keys as LegacyTapClientArgs maps them).</summary>
internal sealed class TapClientOptions
{
    /// <summary>
    /// Each section starts out holding its defaults, so a section missing from configuration still
    /// gives usable values.
    /// </summary>
    public IpcOptions Ipc { get; set; } = new();
    public AdapterOptions Adapter { get; set; } = new();
    public RelayClientOptions Relay { get; set; } = new();
    public ControlPlaneOptions ControlPlane { get; set; } = new();
    public DnsOptions Dns { get; set; } = new();
    public SecretsOptions Secrets { get; set; } = new();
    public ShadowingOptions Shadowing { get; set; } = new();
}

internal sealed class IpcOptions
{
    public int Port { get; set; } = 47600;
    public int RequestTimeoutSeconds { get; set; } = 10;
}

internal sealed class AdapterOptions
{
    public string AdapterName { get; set; } = "Melmera";
    public string SubnetMask { get; set; } = "255.255.0.0";
    public int Mtu { get; set; } = 1280;
    public string? WintunDllPath { get; set; }
}

internal sealed class RelayClientOptions
{
    public string DefaultHost { get; set; } = "127.0.0.1";
    public int DefaultPort { get; set; } = 7443;
    public int LocalUdpPort { get; set; }
    public int UdpEchoPort { get; set; } = 3478;
    public List<string> LocalAnnouncedEndpoints { get; set; } = [];
    public PortMappingOptions PortMapping { get; set; } = new();
}

internal sealed class PortMappingOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The lease runs 900 seconds, which is 15 minutes. Discovery waits 1500 ms, which is 1.5
    /// seconds.
    /// </summary>
    public int LeaseSeconds { get; set; } = 900;
    public int DiscoveryTimeoutMilliseconds { get; set; } = 1500;
}

internal sealed class ControlPlaneOptions
{
    public string ServerUrl { get; set; } = "http://127.0.0.1:5080";
    /// <summary>
    /// The fallback URL is optional and null by default.
    /// </summary>
    public string? FallbackServerUrl { get; set; }
    public string ProtocolVersion { get; set; } = "1";
    /// <summary>
    /// Taken from the machine name when the options object is created, unless configuration
    /// overrides it.
    /// </summary>
    public string ComputerName { get; set; } = Environment.MachineName;
    public bool UnsafeSkipTlsValidation { get; set; }
    public int KeepAliveIntervalSeconds { get; set; } = 30;
    public int MembershipRefreshSeconds { get; set; } = 60;
    /// <summary>
    /// PeerRoutingService resolves a cached peer route again once the route is older than this many
    /// seconds.
    /// </summary>
    public int PeerRouteCacheSeconds { get; set; } = 30;
}

internal sealed class DnsOptions
{
    /// <summary>
    /// Hosts-file injection stays off unless it is enabled.
    /// </summary>
    public bool EnableHostsInjection { get; set; }
    public bool EnableShortNames { get; set; } = true;
    public string DomainSuffix { get; set; } = "melmera";
    public string? HostsFilePath { get; set; }
}

internal sealed class SecretsOptions
{
    /// <summary>
    /// Defaults to node.secret under the platform's data root.
    /// </summary>
    public string NodeSecretPath { get; set; } = Path.Combine(PlatformPaths.DataRoot, "node.secret");
}

internal sealed class ShadowingOptions
{
    public string? HostExecutablePath { get; set; }
}
