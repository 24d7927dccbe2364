using System.Net;
using Microsoft.Extensions.Options;
using RALRAREX.Networking;

namespace MelmeraDaemon;

/// <summary>Which relay this member homes on: the one the node map names, else Relay:DefaultHost/DefaultPort.</summary>
internal sealed class RelayEndpointResolver
{
    private readonly RelayClientOptions options;
    private RelayEndpoint? fromNodeMap;

    public RelayEndpointResolver(IOptions<TapClientOptions> optionsAccessor)
    {
        options = optionsAccessor.Value.Relay;
    }

    public RelayEndpoint ResolveOwn() => Volatile.Read(ref fromNodeMap) ?? new RelayEndpoint(options.DefaultHost, options.DefaultPort);

    /// <summary>Set from the node map; null returns to the configured default.</summary>
    public void SetOwnRelay(RelayEndpoint? endpoint) => Volatile.Write(ref fromNodeMap, endpoint);

    public IReadOnlyList<IPEndPoint> ParseLocalAnnouncedEndpoints() =>
        options.LocalAnnouncedEndpoints
            .Select(text => IPEndPoint.TryParse(text.Trim(), out var endpoint) ? endpoint : null)
            .OfType<IPEndPoint>()
            .ToArray();
}
