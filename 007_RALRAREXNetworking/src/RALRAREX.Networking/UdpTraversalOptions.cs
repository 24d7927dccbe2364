/*
 * Holds init-only settings for UDP NAT traversal, grouped into STUN, port mapping, NAT64 and ICE
 * sections. Each property has a default that applies when an initializer does not set it. Times
 * are in milliseconds except LeaseSeconds.
 */
namespace RALRAREX.Networking;

public sealed class UdpTraversalOptions
{
    /// <summary>
    /// This alias reads and writes RelayStunPort. If both are set in one initializer, the later
    /// assignment wins.
    /// </summary>
    [Obsolete("Use RelayStunPort instead. The relay no longer hosts a UDP echo service.")]
    public int RelayUdpEchoPort
    {
        get => RelayStunPort;
        init => RelayStunPort = value;
    }

    public int RelayStunPort { get; init; } = 3478;

    public UdpStunOptions Stun { get; init; } = new();

    public UdpPortMappingOptions PortMapping { get; init; } = new();

    public UdpNat64Options Nat64 { get; init; } = new();

    public UdpIceOptions Ice { get; init; } = new();
}

public sealed class UdpStunOptions
{
    public bool Enabled { get; init; } = true;
    public int TimeoutMilliseconds { get; init; } = 1500;
    /// <summary>
    /// The list starts empty and stays mutable even though the property itself is init-only.
    /// </summary>
    public List<StunServerEndpoint> Servers { get; init; } = new();
}

public sealed record StunServerEndpoint(string Host, int Port = 3478)
{
    /// <summary>
    /// For example, Host "h" with the default port gives "h:3478".
    /// </summary>
    public override string ToString() => $"{Host}:{Port}";
}

public sealed class UdpPortMappingOptions
{
    public bool Enabled { get; init; } = true;
    public int LeaseSeconds { get; init; } = 900;
    public int DiscoveryTimeoutMilliseconds { get; init; } = 1500;
}

public sealed class UdpNat64Options
{
    public bool Enabled { get; init; } = true;
    public string WellKnownName { get; init; } = "ipv4only.arpa";
}

public sealed class UdpIceOptions
{
    public int ProbeIntervalMilliseconds { get; init; } = 1000;
    public int KeepAliveIntervalMilliseconds { get; init; } = 5000;
    public int EndpointStaleAfterMilliseconds { get; init; } = 20000;
    public int CandidateReprobeIntervalMilliseconds { get; init; } = 10000;
    public int RelayFallbackDelayMilliseconds { get; init; } = 750;
    public int DataIdleThresholdMilliseconds { get; init; } = 30000;
    public int InitialDiscoveryTimeoutMilliseconds { get; init; } = 30000;
    public int EndpointTrackerGraceMilliseconds { get; init; } = 20000;
    public int BirthdayPoolSize { get; init; } = 16;
    public int BirthdayPoolMaxSize { get; init; } = 64;
}
