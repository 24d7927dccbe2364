/*
 * Runs a loop that, every five seconds, asks for the active network ids and checks each one with
 * the health delegate. For each network that fails the check, it awaits the rebuild delegate. All
 * three behaviours come from delegates supplied by the caller. A failing rebuild is logged, and
 * the loop moves on to the next network. When the token is cancelled, RunAsync returns without
 * throwing.
 */
using Microsoft.Extensions.Logging;

namespace MelmeraDaemon;

/// <summary>Checks each active network's pipeline every few seconds and rebuilds the ones that stopped.</summary>
internal sealed class DataPlaneLivenessWatchdog
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(5);

    private readonly Func<IReadOnlyCollection<string>> activeNetworks;
    private readonly Func<string, bool> isHealthy;
    private readonly Func<string, CancellationToken, Task> rebuild;
    private readonly ILogger logger;

    public DataPlaneLivenessWatchdog(
        Func<IReadOnlyCollection<string>> activeNetworks,
        Func<string, bool> isHealthy,
        Func<string, CancellationToken, Task> rebuild,
        ILogger logger)
    {
        this.activeNetworks = activeNetworks;
        this.isHealthy = isHealthy;
        this.rebuild = rebuild;
        this.logger = logger;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // The delay comes first, so the first check happens five seconds after the loop
                // starts.
                await Task.Delay(Period, cancellationToken);
                foreach (var networkId in activeNetworks())
                {
                    if (isHealthy(networkId))
                    {
                        continue;
                    }

                    // An OperationCanceledException passes through to the outer handler, which
                    // swallows it only if this token was cancelled. Any other rebuild error is
                    // logged and skipped.
                    try
                    {
                        // Rebuilds run one at a time, so a slow rebuild delays the checks of the
                        // networks listed after it.
                        await rebuild(networkId, cancellationToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogWarning(ex, "Rebuilding the data plane of network {NetworkId} failed.", networkId);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
