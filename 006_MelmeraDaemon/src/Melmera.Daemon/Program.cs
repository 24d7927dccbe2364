/*
 * Builds and runs the daemon host. Main sets up logging, runs the host until shutdown, and turns
 * any exception that escapes into exit code 1 after logging it. BuildHost layers the legacy switch
 * overrides over the default configuration, binds the TapClient section, replaces the log
 * providers, and registers the services as singletons. Some of those singletons are also hosted
 * services backed by the same instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelmeraDaemon;
using RALRAREX.Logging.Logging;

namespace Melmera.Daemon;

/// <summary>melmerad: the Melmera daemon. Settings come from the TapClient section, overridden by the legacy switches.</summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        MjLoggingBootstrapper.Initialize(enableDebugLogs: false);
        try
        {
            // The using declaration disposes the host after RunAsync returns, or when an exception
            // leaves the try block.
            using var host = BuildHost(args);
            await host.RunAsync();
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception, with its stack, goes to the log; only the message goes to
            // stderr.
            Logger.Log($"melmerad failed: {ex}", LogRecordType.Error);
            Console.Error.WriteLine($"melmerad: {ex.Message}");
            return 1;
        }
        finally
        {
            // Runs on both exit paths, after the host has been disposed.
            MjLoggingBootstrapper.Shutdown();
        }
    }

    /// <summary>The daemon as it runs: configuration, logging, secrets, state and services, ready to start.</summary>
    internal static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder();
        // The builder gets no args, so raw arguments never become configuration. The overrides are
        // added after the default sources, so their keys win.
        builder.Configuration.AddInMemoryCollection(LegacyTapClientArgs.BuildOverrides(args)!);
        builder.Services.Configure<TapClientOptions>(builder.Configuration.GetSection("TapClient"));
        builder.Logging.ClearProviders();
        builder.Logging.AddLogProvider();
        // A level passes only when MjLoggingBootstrapper.IsLogLevelEnabled returns true for it.
        builder.Logging.AddFilter((_, level) => MjLoggingBootstrapper.IsLogLevelEnabled(level));

        // The runtime state file sits beside the node secret. For example, NodeSecretPath
        // "/srv/melmera/node.secret" gives "/srv/melmera/runtime-state.json".
        builder.Services.AddSingleton(services => new DaemonRuntimeState(
            Path.Combine(StateDirectory(services.GetRequiredService<IOptions<TapClientOptions>>().Value), "runtime-state.json")));
        // The store is loaded or created when the singleton is first resolved, not at
        // registration.
        builder.Services.AddSingleton(services => NodeSecretStore.LoadOrCreate(
            services.GetRequiredService<IOptions<TapClientOptions>>().Value.Secrets.NodeSecretPath,
            services.GetRequiredService<ILoggerFactory>().CreateLogger("melmerad")));
        builder.Services.AddSingleton<RelayEndpointResolver>();
        builder.Services.AddSingleton<NetworkDataPlaneManager>();
        builder.Services.AddSingleton<ControlPlaneSession>();
        builder.Services.AddSingleton<global::Daemon.Runtime.FlowLogAccumulator>();
        builder.Services.AddSingleton<ExitPointService>();
        builder.Services.AddSingleton<Platform.PlatformUpdater>();
        builder.Services.AddSingleton(services => new Melmera.Device.DnsHostsFileInjector(services.GetRequiredService<IOptions<TapClientOptions>>().Value.Dns.HostsFilePath));
        builder.Services.AddSingleton<PeerRoutingService>();
        builder.Services.AddSingleton<MembershipSynchronizationService>();
        // Resolves the same singleton on first Value, so a consumer can depend on the service
        // without building it during its own construction.
        builder.Services.AddSingleton(services => new Lazy<MembershipSynchronizationService>(services.GetRequiredService<MembershipSynchronizationService>));
        // Using a factory that returns the registered singleton keeps the hosted instance and the
        // injected instance the same object; AddHostedService<T>() would create a second one.
        builder.Services.AddHostedService(services => services.GetRequiredService<MembershipSynchronizationService>());
        builder.Services.AddSingleton<Shadowing.ShadowAuditSink>();
        builder.Services.AddSingleton<Shadowing.IShadowSessionResolver, Shadowing.UnsupportedShadowSessionResolver>();
        builder.Services.AddSingleton<Shadowing.IShadowHostLauncher, Shadowing.UnsupportedShadowHostLauncher>();
        builder.Services.AddSingleton<Shadowing.ShadowRouter>();
        builder.Services.AddHostedService(services => services.GetRequiredService<Shadowing.ShadowRouter>());
        builder.Services.AddSingleton<TapClientController>();
        // The control API and TapClientController are one object, so the listener's commands act
        // on the same controller.
        builder.Services.AddSingleton<ITapClientControlApi>(services => services.GetRequiredService<TapClientController>());
        builder.Services.AddSingleton<DaemonControlRequestProcessor>();
        // Hosted services start in registration order, so the control channel opens after
        // membership sync and the shadow router have started.
        builder.Services.AddHostedService<DaemonControlListener>();

        var host = builder.Build();
        // Runs before RunAsync, so the data plane is initialized before any hosted service starts.
        // A failure here leaves BuildHost, and Main returns 1.
        host.Services.GetRequiredService<NetworkDataPlaneManager>().Initialize(host.Services.GetRequiredService<NodeSecretMaterial>());
        return host;
    }

    /// <summary>The daemon keeps its state files beside its node secret.</summary>
    internal static string StateDirectory(TapClientOptions options) =>
        Path.GetDirectoryName(Path.GetFullPath(options.Secrets.NodeSecretPath)) ?? PlatformPaths.DataRoot;
}
