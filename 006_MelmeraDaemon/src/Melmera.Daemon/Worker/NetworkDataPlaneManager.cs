/*
 * Runs one TUN-backed data plane per active network membership. Each plane has a read loop that
 * copies device packets into pooled buffers on a bounded outbound channel, forward loops that pass
 * those packets to a caller-supplied processor, and a bounded inbound channel drained by a write
 * loop back to the device. Inbound callers first try a direct, non-blocking device write and queue
 * only when that fails. A single relay NodeManager is created lazily and shared by every network,
 * and its peer UDP filter is rebuilt from the assigned IPs. Reconcile, watchdog rebuild and full
 * teardown serialize on one async gate, while a plain lock guards the maps for short sections with
 * no awaits inside. A liveness watchdog rebuilds any pipeline that stops being alive.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melmera.Daemon.Membership;
using Melmera.Device;
using RALRAREX.Networking;

namespace MelmeraDaemon;

internal sealed class NetworkDataPlaneManager : INetworkDataPlaneAccess
{
  /// <summary>
  /// Capacity of each network's outbound channel; when it is full, TryEnqueueOutboundPacket trims
  /// the oldest packets instead of blocking the TUN read loop.
  /// </summary>
  private const int OutboundPacketQueueCapacity = 16384;
  /// <summary>
  /// Capacity of each inbound channel; when it is full, inbound callers drop the packet instead of
  /// waiting.
  /// </summary>
  private const int InboundPacketQueueCapacity = 16384;
  /// <summary>
  /// Number of packets a trim leaves in a full outbound queue.
  /// </summary>
  private const int OutboundQueueRetainedPackets = 256;
  /// <summary>
  /// Equals 16384 - 256, so one trim pass of a completely full queue can cut it down to the
  /// retained 256 packets.
  /// </summary>
  private const int OutboundTrimBatchSize = 16128;
  /// <summary>
  /// Five seconds expressed in Stopwatch ticks so it can be compared directly with GetTimestamp
  /// differences; at a frequency of 10,000,000 this is 50,000,000 ticks.
  /// </summary>
  private static readonly long QueueLogIntervalTicks = (long)(TimeSpan.FromSeconds(5).TotalSeconds * Stopwatch.Frequency);
  /// <summary>
  /// Two seconds in Stopwatch ticks; a packet older than this when a forward loop dequeues it
  /// triggers a rate-limited age warning.
  /// </summary>
  private static readonly long OutboundQueueAgeWarnTicks = (long)(TimeSpan.FromSeconds(2).TotalSeconds * Stopwatch.Frequency);

  /// <summary>Claims the single log emission allowed per <see cref="QueueLogIntervalTicks"/> window. Returns false when a previous emission is still within the window, so the event can be dropped without further work.</summary>
  private static bool TryClaimQueueLogWindow(ref long lastLoggedTicks)
  {
    var now = Stopwatch.GetTimestamp();
    // Zero means nothing has been logged yet, so the first event always goes on to the
    // compare-exchange.
    var sampled = Volatile.Read(ref lastLoggedTicks);
    if (sampled != 0 && (now - sampled) < QueueLogIntervalTicks)
    {
      return false;
    }

    // Several threads can pass the window check with the same sampled value, but only one
    // compare-exchange can replace it, so only one of them logs.
    return Interlocked.CompareExchange(ref lastLoggedTicks, now, sampled) == sampled;
  }

  /// <summary>
  /// Builds the outbound queue, bounded to <see cref="OutboundPacketQueueCapacity"/>, with a single writer (the TUN read loop)
  /// and competing readers (the outbound forward loops).
  /// </summary>
  internal static Channel<OutboundPacket> CreateOutboundChannel() =>
    Channel.CreateBounded<OutboundPacket>(
      new BoundedChannelOptions(OutboundPacketQueueCapacity)
      {
        SingleReader = false,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false,
      });
  /// <summary>
  /// Guards every map below plus sharedNodeManager, peerPacketObserver, the subscription flag and
  /// lastOutboundPacketProcessor; it is held only for short sections that never await.
  /// </summary>
  private readonly object dataPlaneLock = new();
  /// <summary>
  /// Desired state from the last reconcile; it can hold networks that have no running context, for
  /// example when a start was skipped or failed.
  /// </summary>
  private readonly Dictionary<string, MembershipDescriptor> activeMembershipsByNetwork = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Running contexts; a network is here only between a successful registration in
  /// EnsureNetworkDataPlaneStartedAsync and StopNetworkDataPlaneAsync.
  /// </summary>
  private readonly Dictionary<string, NetworkDataPlaneContext> dataPlaneByNetwork = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Reverse index used to route inbound packets by assigned IP string; the string is stored
  /// exactly as the membership gave it.
  /// </summary>
  private readonly Dictionary<string, string> networkByAssignedIp = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Same index keyed by the parsed IPv4 value; an assigned IP that does not parse as IPv4 gets no
  /// entry here.
  /// </summary>
  private readonly Dictionary<uint, string> networkByAssignedIpv4 = new();
  /// <summary>
  /// Base64 public keys of nodes whose OnPacketReceived already carries the observer, so no node
  /// gets a second handler; only StopAllCoreAsync clears it.
  /// </summary>
  private readonly HashSet<string> subscribedPeerNodeKeyIds = new(StringComparer.Ordinal);
  /// <summary>
  /// Single-flight guard for relay re-homing; callers try it with a zero timeout and skip the work
  /// if another re-home is running.
  /// </summary>
  private readonly SemaphoreSlim rehomeGate = new(1, 1);
  /// <summary>
  /// Pool for outbound packet buffers; each buffer rented in the read loop goes back here from
  /// exactly one place: the forward loop, a trim, a drop or the shutdown drain.
  /// </summary>
  internal ArrayPool<byte> outboundArrayPool = ArrayPool<byte>.Shared;
  /// <summary>
  /// Serializes whole reconcile, rebuild and stop-all operations across their awaits, which
  /// dataPlaneLock cannot do.
  /// </summary>
  private readonly SemaphoreSlim dataPlaneMutationGate = new(1, 1);
  /// <summary>
  /// Guards watchdogCts and watchdogTask separately from dataPlaneLock.
  /// </summary>
  private readonly object watchdogLock = new();
  private readonly AdapterOptions adapterOptions;
  private readonly RelayClientOptions relayOptions;
  private readonly RelayEndpointResolver relayEndpointResolver;
  private readonly ILogger<NetworkDataPlaneManager> logger;
  private NodeManager? sharedNodeManager;
  private NodeSecretMaterial? secrets;
  /// <summary>
  /// At most one observer is allowed; it is attached to every node of the shared manager.
  /// </summary>
  private Action<Node, byte[]>? peerPacketObserver;
  /// <summary>
  /// Records whether NodeAdded is subscribed on the current shared manager, so the handler is added
  /// only once; StopAllCoreAsync resets it when the manager is discarded.
  /// </summary>
  private bool nodeAddedSubscriptionAttached;
  /// <summary>
  /// Processor from the most recent reconcile, kept so the watchdog can rebuild a pipeline without
  /// a reconcile call.
  /// </summary>
  private Func<string, string, ReadOnlyMemory<byte>, CancellationToken, Task>? lastOutboundPacketProcessor;
  private CancellationTokenSource? watchdogCts;
  private Task? watchdogTask;
  /// <summary>
  /// Counted when the TUN read returns, so packets later trimmed or dropped from the outbound queue
  /// are still included.
  /// </summary>
  private long totalBytesSent;
  /// <summary>
  /// Counted before the inbound write is tried, so packets dropped by backpressure are still
  /// included.
  /// </summary>
  private long totalBytesReceived;

  public NetworkDataPlaneManager(
    IOptions<TapClientOptions> optionsAccessor,
    RelayEndpointResolver relayEndpointResolver,
    ILogger<NetworkDataPlaneManager> logger)
  {
    // Adapter and relay options are read once here; later option changes are not picked up.
    var options = optionsAccessor.Value;
    this.adapterOptions = options.Adapter;
    this.relayOptions = options.Relay;
    this.relayEndpointResolver = relayEndpointResolver;
    this.logger = logger;
  }

  /// <summary>
  /// Must run before any network is started, because EnsureSharedNodeManagerStartedAsync throws
  /// when no secret material is set.
  /// </summary>
  public void Initialize(NodeSecretMaterial secretMaterial) => this.secrets = secretMaterial ?? throw new ArgumentNullException(nameof(secretMaterial));

  /// <summary>
  /// Active network IDs come from the desired memberships rather than the running contexts. Both
  /// arrays are sorted for stable output, and blank or duplicate IPs are dropped.
  /// </summary>
  public DataPlaneRuntimeSnapshot GetRuntimeSnapshot()
  {
    lock (this.dataPlaneLock)
    {
      var activeNetworkIds = this.activeMembershipsByNetwork.Keys
        .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
        .ToArray();
      var assignedIps = this.activeMembershipsByNetwork.Values
        .Select(membership => membership.AssignedIp)
        .Where(ip => !string.IsNullOrWhiteSpace(ip))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase)
        .ToArray();
      // Reports runtime state only when a shared manager exists and at least one context is
      // running.
      var hasRuntimeState = this.sharedNodeManager is not null && this.dataPlaneByNetwork.Count > 0;
      return new DataPlaneRuntimeSnapshot(activeNetworkIds, assignedIps, hasRuntimeState);
    }
  }

  public NetworkTelemetrySnapshot? GetNetworkTelemetrySnapshot()
  {
    lock (this.dataPlaneLock)
    {
      // Null when no shared manager has been created yet or after StopAll.
      return this.sharedNodeManager?.GetTelemetrySnapshot();
    }
  }

  /// <summary>
  /// Cumulative (bytesSent, bytesReceived) across every network's TUN data plane, read as atomic snapshots
  /// of counters updated alongside each packet forward.
  /// </summary>
  public (long BytesSent, long BytesReceived) GetByteTotals() => (Volatile.Read(ref this.totalBytesSent), Volatile.Read(ref this.totalBytesReceived));

  /// <summary>
  /// Returns a copy, so callers can enumerate it without holding the lock.
  /// </summary>
  public Dictionary<string, MembershipDescriptor> SnapshotActiveMemberships()
  {
    lock (this.dataPlaneLock)
    {
      return this.activeMembershipsByNetwork.ToDictionary(
        pair => pair.Key,
        pair => pair.Value,
        StringComparer.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// Serializes membership reconciliation on the mutation gate for its entire chain of awaits, so membership mutation,
  /// adapter add/remove, and filter refresh form one atomic unit.
  /// </summary>
  public async Task<IReadOnlyList<string>> ReconcileMembershipsAsync(
    IReadOnlyDictionary<string, MembershipDescriptor> nextMemberships,
    Func<string, string, ReadOnlyMemory<byte>, CancellationToken, Task> outboundPacketProcessor,
    CancellationToken cancellationToken)
  {
    // A cancelled wait throws before the try block, so Release runs only when the gate was
    // actually acquired.
    await this.dataPlaneMutationGate.WaitAsync(cancellationToken);
    try
    {
      return await this.ReconcileMembershipsCoreAsync(nextMemberships, outboundPacketProcessor, cancellationToken);
    }
    finally
    {
      this.dataPlaneMutationGate.Release();
    }
  }

  /// <summary>
  /// Reconciles in three phases. First it stops running networks that left the set. Then it deletes
  /// adapters of networks that were previously desired but never ran. Finally it starts or rechecks
  /// every desired network.
  /// </summary>
  private async Task<IReadOnlyList<string>> ReconcileMembershipsCoreAsync(
    IReadOnlyDictionary<string, MembershipDescriptor> nextMemberships,
    Func<string, string, ReadOnlyMemory<byte>, CancellationToken, Task> outboundPacketProcessor,
    CancellationToken cancellationToken)
  {
    Dictionary<string, MembershipDescriptor> previousMemberships;
    string[] activeNetworkIds;

    lock (this.dataPlaneLock)
    {
      // Saved here so a later watchdog rebuild uses the same processor.
      this.lastOutboundPacketProcessor = outboundPacketProcessor;
      // The previous memberships and the running IDs are taken in the same lock section, so the
      // phases below work from one consistent view.
      previousMemberships = this.activeMembershipsByNetwork.ToDictionary(
        pair => pair.Key,
        pair => pair.Value,
        StringComparer.OrdinalIgnoreCase);
      activeNetworkIds = this.dataPlaneByNetwork.Keys.ToArray();
      // Desired state is replaced as a whole, so any network missing from nextMemberships stops
      // being desired.
      this.activeMembershipsByNetwork.Clear();
      foreach (var (networkId, membership) in nextMemberships)
      {
        this.activeMembershipsByNetwork[networkId] = membership;
      }
    }

    // Runs after the swap so the filter reflects the new assigned IPs; it does nothing if no
    // shared manager exists yet.
    this.RefreshPeerUdpEndpointFilter();

    var activeNetworkSet = new HashSet<string>(activeNetworkIds, StringComparer.OrdinalIgnoreCase);
    var nextNetworkIds = new HashSet<string>(nextMemberships.Keys, StringComparer.OrdinalIgnoreCase);
    var removedNetworkSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Phase one: a network counts as removed only if StopNetworkDataPlaneAsync actually found and
    // stopped its context.
    foreach (var networkId in activeNetworkIds)
    {
      if (!nextNetworkIds.Contains(networkId))
      {
        var wasStopped = await this.StopNetworkDataPlaneAsync(networkId, deleteAdapter: true);
        if (wasStopped)
        {
          removedNetworkSet.Add(networkId);
        }
      }
    }

    // Phase two: a network that was desired but had no running context still may have an adapter,
    // so that adapter is deleted by name without a device instance.
    foreach (var (networkId, membership) in previousMemberships)
    {
      if (!nextNetworkIds.Contains(networkId) && !activeNetworkSet.Contains(networkId))
      {
        await this.DeleteAdapterForMembershipAsync(networkId, membership);
        removedNetworkSet.Add(networkId);
      }
    }

    // Phase three processes networks in case-insensitive NetworkId order, so activation and
    // conflict checks happen in a fixed order.
    foreach (var membership in nextMemberships.Values.OrderBy(c => c.NetworkId, StringComparer.OrdinalIgnoreCase))
    {
      var id = (membership.NetworkId ?? string.Empty).Trim();
      if (!activeNetworkSet.Contains(id)
        && previousMemberships.TryGetValue(id, out var previous)
        && !string.Equals(previous.AssignedIp, membership.AssignedIp, StringComparison.Ordinal))
      {
        await this.DeleteAdapterForMembershipAsync(id, previous);
      }

      // Running networks are handled inside the start method, which reuses a live context on the
      // same IP and otherwise stops and recreates it.
      await this.EnsureNetworkDataPlaneStartedAsync(membership, outboundPacketProcessor, cancellationToken);
    }

    // The set makes sure a network is reported once even if both removal phases touched it.
    return removedNetworkSet.ToList();
  }

  /// <summary>Networks that currently have a live data plane — the watchdog's supervision set.</summary>
  private IReadOnlyCollection<string> GetActiveNetworkIdsForSupervision()
  {
    lock (this.dataPlaneLock)
    {
      // A copy is returned so the watchdog can iterate it without holding the lock.
      return this.dataPlaneByNetwork.Keys.ToArray();
    }
  }

  /// <summary>True when the network is not registered or its data plane reports healthy. False triggers a rebuild.</summary>
  private bool IsNetworkPipelineHealthy(string networkId)
  {
    lock (this.dataPlaneLock)
    {
      // A missing or null context counts as healthy, so the watchdog never rebuilds a network that
      // was stopped on purpose.
      return !this.dataPlaneByNetwork.TryGetValue(networkId, out var context) || context is null || context.IsPipelineAlive();
    }
  }

  /// <summary>
  /// Rebuilds a degraded network's data plane from its last known membership. Stop + start runs under the same mutation gate as reconcile, so a concurrent reconcile can never leave a half-rebuilt state.
  /// </summary>
  private async Task RebuildNetworkPipelineAsync(string networkId, CancellationToken cancellationToken)
  {
    // Taking the reconcile gate here means a rebuild and a reconcile can never interleave their
    // stop and start steps.
    await this.dataPlaneMutationGate.WaitAsync(cancellationToken);
    try
    {
      MembershipDescriptor? membership;
      Func<string, string, ReadOnlyMemory<byte>, CancellationToken, Task>? processor;
      lock (this.dataPlaneLock)
      {
        // Health is rechecked under the lock after the gate is held, because the state may have
        // changed since the watchdog probed it.
        if (!this.dataPlaneByNetwork.TryGetValue(networkId, out var context) || context is null || context.IsPipelineAlive())
        {
          return; // stopped or recovered between the degradation check and this apply
        }

        // The membership may be missing if a reconcile dropped it; the null check below then skips
        // the rebuild.
        this.activeMembershipsByNetwork.TryGetValue(networkId, out membership);
        processor = this.lastOutboundPacketProcessor;
      }

      if (membership is null || processor is null)
      {
        logger.LogWarning("Cannot rebuild data plane for network={NetworkId}: no active membership/processor on record.", networkId);
        return;
      }

      logger.LogWarning("Rebuilding data-plane pipeline for network={NetworkId} assignedIp={AssignedIp} after its ingestion loop stopped.", networkId, membership.AssignedIp);
      // The old context is stopped with its adapter deleted, so the start creates a fresh device
      // and fresh loops instead of reusing the dead ones.
      await this.StopNetworkDataPlaneAsync(networkId, deleteAdapter: true);
      await this.EnsureNetworkDataPlaneStartedAsync(membership, processor, cancellationToken);
    }
    finally
    {
      this.dataPlaneMutationGate.Release();
    }
  }

  /// <summary>Starts the liveness watchdog if not already running. Restarts after an unexpected watchdog failure.</summary>
  private void EnsureLivenessWatchdogStarted()
  {
    DataPlaneLivenessWatchdog watchdog;
    lock (this.watchdogLock)
    {
      // A watchdog that is still running is left alone; a watchdog that completed or faulted is
      // replaced with a new one.
      if (this.watchdogTask is { IsCompleted: false })
      {
        return;
      }

      // The previous token source is disposed before it is replaced, because nothing else holds it
      // once its task has finished.
      this.watchdogCts?.Dispose();
      this.watchdogCts = new CancellationTokenSource();
      // The watchdog works only through these three delegates: the supervision set, the health
      // probe and the gated rebuild.
      watchdog = new DataPlaneLivenessWatchdog(
        this.GetActiveNetworkIdsForSupervision,
        this.IsNetworkPipelineHealthy,
        this.RebuildNetworkPipelineAsync,
        this.logger);
      // Task.Run starts the watchdog loop on the thread pool, so the caller (a data-plane start)
      // does not wait for it.
      this.watchdogTask = Task.Run(() => watchdog.RunAsync(this.watchdogCts.Token));
    }
  }

  private async Task StopLivenessWatchdogAsync()
  {
    CancellationTokenSource? cts;
    Task? task;
    lock (this.watchdogLock)
    {
      // Both fields are swapped to null under the lock, so a later EnsureLivenessWatchdogStarted
      // builds a new watchdog instead of seeing a stale one.
      cts = this.watchdogCts;
      task = this.watchdogTask;
      this.watchdogCts = null;
      this.watchdogTask = null;
    }

    if (cts is null)
    {
      return;
    }

    // Cancel, await and dispose happen outside the lock; AwaitSafely swallows any failure from the
    // watchdog loop.
    cts.Cancel();
    await AwaitSafely(task);
    cts.Dispose();
  }

  public async Task<IReadOnlyList<string>> StopAllAsync(bool deleteAdapters)
  {
    // The watchdog is stopped first, so it cannot rebuild a network while teardown is removing it.
    await this.StopLivenessWatchdogAsync();
    // Serializing teardown on the mutation gate lets an in-flight reconcile finish before dispatch state is cleared.
    await this.dataPlaneMutationGate.WaitAsync();
    try
    {
      return await this.StopAllCoreAsync(deleteAdapters);
    }
    finally
    {
      this.dataPlaneMutationGate.Release();
    }
  }

  /// <summary>
  /// Stops each running network, then clears all maps and discards the shared manager. It returns
  /// the IDs that had running contexts.
  /// </summary>
  private async Task<IReadOnlyList<string>> StopAllCoreAsync(bool deleteAdapters)
  {
    NodeManager? nodeManagerToDispose;
    string[] networkIds;

    lock (this.dataPlaneLock)
    {
      // The IDs are copied because StopNetworkDataPlaneAsync removes entries from the map while
      // this loop runs.
      networkIds = this.dataPlaneByNetwork.Keys.ToArray();
    }

    foreach (var networkId in networkIds)
    {
      // Networks are stopped one after another; each stop waits for that network's loops to end.
      await this.StopNetworkDataPlaneAsync(networkId, deleteAdapters);
    }

    lock (this.dataPlaneLock)
    {
      nodeManagerToDispose = this.sharedNodeManager;
      this.sharedNodeManager = null;
      this.networkByAssignedIp.Clear();
      this.networkByAssignedIpv4.Clear();
      this.activeMembershipsByNetwork.Clear();
      this.dataPlaneByNetwork.Clear();
      this.subscribedPeerNodeKeyIds.Clear();
      // Resetting the flag lets the next shared manager get its own NodeAdded subscription.
      this.nodeAddedSubscriptionAttached = false;
    }

    if (nodeManagerToDispose is not null)
    {
      // The handler is removed before disposal, and both happen outside the lock because
      // DisposeAsync is awaited.
      nodeManagerToDispose.NodeAdded -= this.OnNodeManagerNodeAdded;
      await nodeManagerToDispose.DisposeAsync();
    }

    return networkIds;
  }

  public NodeManager GetActiveNodeManager()
  {
    lock (this.dataPlaneLock)
    {
      // Throws until a data plane has started the shared manager, and again after StopAll.
      return this.sharedNodeManager ?? throw new InvalidOperationException("Node manager is not initialized.");
    }
  }

  public bool TryGetActiveNodeManager(out NodeManager? manager)
  {
    lock (this.dataPlaneLock)
    {
      manager = this.sharedNodeManager;
      return manager is not null;
    }
  }

  public bool IsKnownUnderlayIpv4(uint address)
  {
    // Returns false when no shared manager exists.
    return this.TryGetActiveNodeManager(out var manager) && manager is not null && manager.IsKnownUnderlayIpv4(address);
  }

  public IReadOnlyCollection<string> GetKnownUnderlayIpv4Addresses()
  {
    if (!this.TryGetActiveNodeManager(out var manager) || manager is null)
    {
      // An empty array stands in for the manager's list when no shared manager exists.
      return Array.Empty<string>();
    }

    return manager.GetKnownUnderlayIpv4Addresses();
  }

  public bool TryGetAssignedIpForNetwork(string networkId, out string assignedIp)
  {
    lock (this.dataPlaneLock)
    {
      // A running context's IP is preferred; a desired but not-running membership is the fallback.
      if (this.dataPlaneByNetwork.TryGetValue(networkId, out var context) && !string.IsNullOrWhiteSpace(context.AssignedIp))
      {
        assignedIp = context.AssignedIp;
        return true;
      }

      if (this.activeMembershipsByNetwork.TryGetValue(networkId, out var membership) && !string.IsNullOrWhiteSpace(membership.AssignedIp))
      {
        assignedIp = membership.AssignedIp;
        return true;
      }
    }

    assignedIp = string.Empty;
    return false;
  }

  public bool TryGetNetworkIdByAssignedIp(string assignedIp, out string networkId)
  {
    lock (this.dataPlaneLock)
    {
      // The match ignores case but needs the exact stored string; this method does not trim the
      // input.
      return this.networkByAssignedIp.TryGetValue(assignedIp, out networkId!);
    }
  }

  public bool TryGetNetworkIdByAssignedIp(uint assignedIp, out string networkId)
  {
    lock (this.dataPlaneLock)
    {
      // Only IPs that parsed as IPv4 when their network started can be found here.
      return this.networkByAssignedIpv4.TryGetValue(assignedIp, out networkId!);
    }
  }

  /// <summary>
  /// Injects an inbound packet for delivery to the local TUN device keyed by assigned IP.
  /// Returns false when no data plane owns this IP or the packet was dropped by backpressure.
  /// </summary>
  public bool TryQueueInboundPacket(string assignedIp, byte[] packet)
  {
    NetworkDataPlaneContext? context;
    lock (this.dataPlaneLock)
    {
      // The lookup runs under the lock, but the device work below does not, so a concurrent stop
      // can dispose the context; the fast path treats ObjectDisposedException as a miss.
      if (!this.networkByAssignedIp.TryGetValue(assignedIp, out var networkId)
        || !this.dataPlaneByNetwork.TryGetValue(networkId, out context)
      )
      {
        return false;
      }
    }

    // Bytes are counted before delivery is known, so dropped packets still add to the received
    // total.
    Interlocked.Add(ref this.totalBytesReceived, packet.Length);
    // Delivery order is a direct device write first, then the bounded queue, then a drop.
    if (this.TryInjectInboundPacketFast(context, packet))
    {
      return true;
    }

    // TryWrite never waits on a full bounded channel; it returns false, and the packet is dropped.
    if (context.InboundPacketChannel.Writer.TryWrite(packet))
    {
      Interlocked.Increment(ref context.InboundQueueEnqueued);
      return true;
    }

    // Dropped packets are counted per context; logging is rate-limited to one warning per window.
    Interlocked.Increment(ref context.InboundQueueDropped);
    this.TryLogInboundQueueBackpressure(context, packet.Length);
    return false;
  }

  /// <summary>
  /// Assigned-IPv4 lookup for callers that already hold the packet's parsed destination address,
  /// avoiding a dotted-decimal string rebuild per packet.
  /// </summary>
  public bool TryQueueInboundPacket(uint assignedIp, byte[] packet)
  {
    // Same delivery path as the string overload, but the route lookup uses the IPv4 index.
    NetworkDataPlaneContext? context;
    lock (this.dataPlaneLock)
    {
      if (!this.networkByAssignedIpv4.TryGetValue(assignedIp, out var networkId)
        || !this.dataPlaneByNetwork.TryGetValue(networkId, out context)
      )
      {
        return false;
      }
    }

    Interlocked.Add(ref this.totalBytesReceived, packet.Length);
    if (this.TryInjectInboundPacketFast(context, packet))
    {
      return true;
    }

    if (context.InboundPacketChannel.Writer.TryWrite(packet))
    {
      Interlocked.Increment(ref context.InboundQueueEnqueued);
      return true;
    }

    Interlocked.Increment(ref context.InboundQueueDropped);
    this.TryLogInboundQueueBackpressure(context, packet.Length);
    return false;
  }

  public bool TryQueueInboundPacketForNetwork(string networkId, byte[] packet)
  {
    NetworkDataPlaneContext? context;
    lock (this.dataPlaneLock)
    {
      // The network ID is trimmed and null is treated as empty before the lookup, unlike the
      // assigned-IP overloads.
      if (!this.dataPlaneByNetwork.TryGetValue((networkId ?? string.Empty).Trim(), out context))
      {
        return false;
      }
    }

    // Delivery from here on matches the assigned-IP overloads.
    Interlocked.Add(ref this.totalBytesReceived, packet.Length);
    if (this.TryInjectInboundPacketFast(context, packet))
    {
      return true;
    }

    if (context.InboundPacketChannel.Writer.TryWrite(packet))
    {
      Interlocked.Increment(ref context.InboundQueueEnqueued);
      return true;
    }

    Interlocked.Increment(ref context.InboundQueueDropped);
    this.TryLogInboundQueueBackpressure(context, packet.Length);
    return false;
  }

  private bool TryInjectInboundPacketFast(NetworkDataPlaneContext context, byte[] packet)
  {
    // Null or empty packets skip the fast path; if they reach the queue, the write loop discards
    // them.
    if (packet is null || packet.Length == 0)
    {
      return false;
    }

    // Fast path relies on ITunDevice.WritePacketAsync completing synchronously (never awaited); if it ever yields, fall back to the queue.
    try
    {
      // A zero-timeout wait never blocks. If the write loop or another caller holds the gate, the
      // packet goes to the queue, and device writes stay serialized.
      if (!context.InboundWriteGate.Wait(0))
      {
        return false;
      }
    }
    catch (ObjectDisposedException)
    {
      return false; // the network is being stopped
    }

    try
    {
      // The context's own token is used, so stopping the network cancels a pending write no matter
      // which caller started it.
      var valueTask = context.Device.WritePacketAsync(packet, context.Cancellation.Token);
      // A ValueTask that has not completed successfully is reported as a miss, and the caller then
      // queues the packet.
      if (!valueTask.IsCompletedSuccessfully)
      {
        return false;
      }

      return true;
    }
    catch (OperationCanceledException)
    {
      return false;
    }
    catch (ObjectDisposedException)
    {
      return false;
    }
    catch (Exception)
    {
      // Any other failure is also treated as a miss, so the packet still gets a chance through the
      // queue.
      return false;
    }
    finally
    {
      // The gate is released on every path that acquired it, including when the write throws.
      context.InboundWriteGate.Release();
    }
  }

  /// <summary>
  /// Emits at most one warning per <see cref="QueueLogIntervalTicks"/> no matter how many packets hit a full network context.
  /// </summary>
  private void TryLogInboundQueueBackpressure(NetworkDataPlaneContext context, int packetBytes)
  {
    // Only the caller that claims the five-second window logs; all other callers return at once.
    if (!TryClaimQueueLogWindow(ref context.LastInboundQueueLogTicks))
    {
      return;
    }

    // The counters are read atomically because other threads update them without the lock.
    var enqueued = Interlocked.Read(ref context.InboundQueueEnqueued);
    var dropped = Interlocked.Read(ref context.InboundQueueDropped);
    this.logger.LogWarning(
    "Inbound packet queue is saturated for network={NetworkId}. packetBytes={PacketBytes} enqueued={Enqueued} dropped={Dropped}",
    context.NetworkId,
    packetBytes,
    enqueued,
    dropped);
  }

  /// <summary>
  /// Slow path used by the write loop; waiting on the same gate as the fast path keeps every device
  /// write serialized.
  /// </summary>
  private async Task WriteInboundPacketAsync(NetworkDataPlaneContext context, byte[] packet, CancellationToken cancellationToken)
  {
    await context.InboundWriteGate.WaitAsync(cancellationToken);
    try
    {
      await context.Device.WritePacketAsync(packet, cancellationToken);
    }
    finally
    {
      context.InboundWriteGate.Release();
    }
  }

  /// <summary>
  /// Reuse needs a non-null context, the same assigned IP by case-sensitive ordinal comparison, and
  /// a live pipeline; anything else forces a restart.
  /// </summary>
  internal static bool CanReuseExistingContext(NetworkDataPlaneContext existingContext, string assignedIp) =>
       existingContext is not null
    && string.Equals(existingContext.AssignedIp, assignedIp, StringComparison.Ordinal)
    && existingContext.IsPipelineAlive();

  private async Task EnsureNetworkDataPlaneStartedAsync(
    MembershipDescriptor membership,
    Func<string, string, ReadOnlyMemory<byte>, CancellationToken, Task> outboundPacketProcessor,
    CancellationToken cancellationToken)
  {
    // A blank network ID is skipped without a log entry.
    if (string.IsNullOrWhiteSpace(membership.NetworkId))
    {
      return;
    }

    // A blank assigned IP is logged and skipped, so no context or adapter is created.
    if (string.IsNullOrWhiteSpace(membership.AssignedIp))
    {
      this.logger.LogWarning("Membership has empty assigned IP for network {NetworkId}.", membership.NetworkId);
      return;
    }

    var networkId = membership.NetworkId.Trim();
    var networkLabel = string.IsNullOrWhiteSpace(membership.NetworkName)
      ? networkId
      : membership.NetworkName.Trim();
    // BuildAdapterName ignores its arguments, so every network uses the configured adapter name.
    var adapterName = BuildAdapterName(networkLabel, networkId);

    uint assignedIpv4;
    // The IPv4 key is null when the IP does not parse, for example an IPv6 literal; such a network
    // is then reachable only through the string index.
    uint? assignedIpv4Key =
      Ipv4RouteScope.TryParseIpv4(membership.AssignedIp, out assignedIpv4)
        ? assignedIpv4
        : null;

    NetworkDataPlaneContext? existingContext;
    lock (this.dataPlaneLock)
    {
      this.dataPlaneByNetwork.TryGetValue(networkId, out existingContext);
    }

    // The null-forgiving operator only quiets the compiler; CanReuseExistingContext returns false
    // for null.
    if (CanReuseExistingContext(existingContext!, membership.AssignedIp))
    {
      return;
    }

    // Same IP but a dead pipeline; only the warning differs from an IP change, and both paths stop
    // and recreate the plane.
    if (existingContext is not null && string.Equals(existingContext.AssignedIp, membership.AssignedIp, StringComparison.Ordinal))
    {
      this.logger.LogWarning(
        "Data plane for network={NetworkId} exists on assignedIp={AssignedIp} but its ingestion loop has stopped; rebuilding on reconcile.",
        networkId,
        membership.AssignedIp);
    }

    // Any existing context that cannot be reused is stopped with its adapter deleted before a new
    // device is created.
    if (existingContext is not null)
    {
      await this.StopNetworkDataPlaneAsync(networkId, deleteAdapter: true);
    }

    try
    {
      // The shared relay manager must exist before any device is created; a non-cancellation
      // failure here is handled by the catch at the bottom.
      await this.EnsureSharedNodeManagerStartedAsync(cancellationToken);

      lock (this.dataPlaneLock)
      {
        // If another network already maps this IP, activation stops here with nothing created; the
        // conflicting network keeps the IP.
        if (this.networkByAssignedIp.TryGetValue(membership.AssignedIp, out var conflictingNetworkId)
          && !string.Equals(conflictingNetworkId, networkId, StringComparison.OrdinalIgnoreCase))
        {
          this.logger.LogWarning(
            "Cannot activate network {NetworkId} because assigned IP {AssignedIp} is already mapped to network {ConflictingNetworkId}.",
            networkId,
            membership.AssignedIp,
            conflictingNetworkId);
          return;
        }

        // Same conflict check on the parsed IPv4 index, which can match differently spelled
        // strings for the same address.
        if (assignedIpv4Key.HasValue
          && this.networkByAssignedIpv4.TryGetValue(assignedIpv4Key.Value, out var conflictingIpv4NetworkId)
          && !string.Equals(conflictingIpv4NetworkId, networkId, StringComparison.OrdinalIgnoreCase))
        {
          this.logger.LogWarning(
            "Cannot activate network {NetworkId} because assigned IP {AssignedIp} is already mapped to network {ConflictingNetworkId}.",
            networkId,
            membership.AssignedIp,
            conflictingIpv4NetworkId);
          return;
        }
      }

      // The device is created outside the lock; the conflict check above and the registration
      // below are two separate lock sections.
      var device = Melmera.Device.TunDevice.Create(new TunDeviceOptions(
        adapterName,
        membership.AssignedIp,
        this.adapterOptions.SubnetMask,
        this.adapterOptions.Mtu,
        WintunDllPath: this.adapterOptions.WintunDllPath));
      this.LogAdapterMtuSnapshot(networkId, adapterName);

      var outboundChannel = CreateOutboundChannel();

      // The inbound channel has many writers (the inbound entry points) and one reader (the write
      // loop).
      var inboundChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(InboundPacketQueueCapacity)
      {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait,
      });

      // The linked source cancels when either the caller's token or StopNetworkDataPlaneAsync
      // cancels it, so cancelling the reconcile or rebuild token later also stops this pipeline.
      var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      var context = new NetworkDataPlaneContext(
        networkId,
        membership.AssignedIp,
        assignedIpv4Key,
        adapterName,
        device,
        linkedCts,
        outboundChannel,
        inboundChannel);

      // The context is registered before its loops start, so inbound routing can find it as soon
      // as the loops run.
      lock (this.dataPlaneLock)
      {
        this.dataPlaneByNetwork[networkId] = context;
        this.networkByAssignedIp[membership.AssignedIp] = networkId;
        if (assignedIpv4Key.HasValue)
        {
          this.networkByAssignedIpv4[assignedIpv4Key.Value] = networkId;
        }
      }

      // Passing the token to Task.Run means a loop whose token is already cancelled never starts.
      context.DeviceReadLoopTask = Task.Run(
        () => this.RunDeviceReadLoopAsync(context, device, linkedCts.Token),
        linkedCts.Token);
      // Only one forwarder runs, although the outbound channel allows several readers.
      var forwarderCount = 1;
      context.OutboundForwardLoopTasks = [.. Enumerable
        .Range(0, forwarderCount)
        .Select(_ => Task.Run(
          () => this.RunOutboundForwardLoopAsync(context, outboundChannel.Reader, outboundPacketProcessor, linkedCts.Token),
          linkedCts.Token))];
      context.DeviceWriteLoopTask = Task.Run(
        () => this.RunDeviceWriteLoopAsync(context, device, inboundChannel.Reader, linkedCts.Token),
        linkedCts.Token);

      this.logger.LogInformation(
        "Data plane started: network={NetworkId}, adapter={AdapterName}, ip={AssignedIp}",
        networkId,
        adapterName,
        membership.AssignedIp);
      // The watchdog is started, or restarted if it had failed, after every successful activation.
      this.EnsureLivenessWatchdogStarted();
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex)
    {
      this.logger.LogError(
        ex,
        "Failed to start data plane for network={NetworkId} assignedIp={AssignedIp}",
        networkId,
        membership.AssignedIp);
      // Cleanup removes the context and its mappings if they were registered, cancels the loops
      // and deletes the adapter; it returns false when nothing was registered.
      await this.StopNetworkDataPlaneAsync(networkId, deleteAdapter: true);
    }
  }

  public async Task RehomeSharedNodeManagerIfNeededAsync(CancellationToken cancellationToken)
  {
    NodeManager? existing;
    lock (this.dataPlaneLock)
    {
      existing = this.sharedNodeManager;
    }

    // With no shared manager there is nothing to re-home; one is built with the current relay when
    // a network starts.
    if (existing is null)
    {
      return;
    }

    var target = this.relayEndpointResolver.ResolveOwn();
    var current = existing.PrimaryRelayEndpoint;
    // The host comparison ignores case and the port must match exactly; an unchanged relay needs
    // no work.
    if (string.Equals(current.Host, target.Host, StringComparison.OrdinalIgnoreCase) && current.Port == target.Port)
    {
      return;
    }

    // If a re-home is already running, this call returns instead of queuing a second switch.
    if (!await this.rehomeGate.WaitAsync(0, cancellationToken))
    {
      return;
    }

    try
    {
      this.logger.LogInformation(
        "Re-homing shared node manager relay ({OldHost}:{OldPort} → {NewHost}:{NewPort}).",
        current.Host,
        current.Port,
        target.Host,
        target.Port);

      // A false result is only logged, so a later call compares endpoints again and retries.
      var switched = await existing.SetPrimaryRelayAsync(target, cancellationToken);
      if (!switched)
      {
        this.logger.LogWarning(
          "Home-relay re-home to {NewHost}:{NewPort} failed; keeping {OldHost}:{OldPort} and retrying on a later tick.",
          target.Host,
          target.Port,
          current.Host,
          current.Port);
      }
    }
    finally
    {
      this.rehomeGate.Release();
    }
  }

  private async Task EnsureSharedNodeManagerStartedAsync(CancellationToken cancellationToken)
  {
    // Throws when Initialize has not been called.
    var secretMaterial = this.secrets ?? throw new InvalidOperationException("Secret material is not initialized.");
    var relayEndpoint = this.relayEndpointResolver.ResolveOwn();

    NodeManager? existing;
    lock (this.dataPlaneLock)
    {
      existing = this.sharedNodeManager;
    }

    if (existing is not null)
    {
      var currentEndpoint = existing.PrimaryRelayEndpoint;
      var targetMatches = string.Equals(currentEndpoint.Host, relayEndpoint.Host, StringComparison.OrdinalIgnoreCase)
        && currentEndpoint.Port == relayEndpoint.Port;

      // An existing manager on the right relay is kept as is, and only reconnected if its relay
      // connection is down.
      if (targetMatches)
      {
        if (existing.RelayConnection.IsConnected)
        {
          return;
        }

        await existing.ConnectAsync(cancellationToken);
        return;
      }

      // An existing manager on the wrong relay is switched in place rather than replaced, so its
      // nodes and subscriptions stay.
      await this.RehomeSharedNodeManagerIfNeededAsync(cancellationToken);
      return;
    }

    // Announced endpoints and traversal settings are read only when a new manager is built.
    var announceEndpoints = this.relayEndpointResolver.ParseLocalAnnouncedEndpoints();
    var traversalOptions = new UdpTraversalOptions
    {
      RelayStunPort = this.relayOptions.UdpEchoPort,
      PortMapping = new UdpPortMappingOptions
      {
        Enabled = this.relayOptions.PortMapping.Enabled,
        LeaseSeconds = this.relayOptions.PortMapping.LeaseSeconds,
        DiscoveryTimeoutMilliseconds = this.relayOptions.PortMapping.DiscoveryTimeoutMilliseconds,
      },
    };
    // The candidate gets its peer UDP filter before it is published; it is only installed if no other caller published one first.
    var candidate = new NodeManager(
      secretMaterial.RelayPrivateKeyPem,
      relayEndpoint,
      this.relayOptions.LocalUdpPort,
      announceEndpoints,
      this.relayOptions.UdpEchoPort,
      traversalOptions);

    // The override applies the filter to the candidate before it is published.
    this.RefreshPeerUdpEndpointFilter(candidate);

    var attached = false;
    lock (this.dataPlaneLock)
    {
      // This double-check handles a concurrent builder; only the first candidate to reach the lock
      // is published.
      if (this.sharedNodeManager is null)
      {
        this.sharedNodeManager = candidate;
        attached = true;
      }
    }

    if (!attached)
    {
      // A losing candidate is disposed, and the published manager is used instead.
      await candidate.DisposeAsync();
      return;
    }

    // The observer is attached before connecting, so nodes present at connect time get the
    // handler.
    this.AttachPeerPacketObserver(candidate);

    try
    {
      // A connect failure propagates, but the manager stays published; the next call finds it on
      // the matching relay and calls ConnectAsync again.
      await candidate.ConnectAsync(cancellationToken);
      this.logger.LogInformation(
          "Shared relay node manager started: relay={RelayHost}:{RelayPort}",
          relayEndpoint.Host,
          relayEndpoint.Port);
    }
    catch
    {
      throw;
    }
  }

  /// <summary>
  /// The override lets an unpublished candidate receive the filter; otherwise the published manager
  /// is used.
  /// </summary>
  private void RefreshPeerUdpEndpointFilter(NodeManager? managerOverride = null)
  {
    string[] assignedIps;
    var manager = managerOverride;
    lock (this.dataPlaneLock)
    {
      manager ??= this.sharedNodeManager;
      // IPs are trimmed, blank ones are skipped and duplicates are removed before they are
      // captured into the filter.
      assignedIps = this.activeMembershipsByNetwork.Values
        .Select(membership => (membership.AssignedIp ?? string.Empty).Trim())
        .Where(ip => !string.IsNullOrWhiteSpace(ip))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    // With no manager, the filter is built later when EnsureSharedNodeManagerStartedAsync
    // refreshes a new candidate.
    if (manager is null)
    {
      return;
    }

    if (assignedIps.Length == 0)
    {
      // Null clears the filter when no network has an assigned IP.
      manager.SetPeerUdpEndpointFilter(null);
      return;
    }

    // The predicate captures a snapshot of the IPs. It returns false when an endpoint is in the
    // same subnet as any assigned IP under the configured mask, and true otherwise; only the next
    // refresh updates it.
    manager.SetPeerUdpEndpointFilter(endpoint =>
    {
      foreach (var assignedIp in assignedIps)
      {
        if (Ipv4RouteScope.IsSameSubnet(assignedIp, this.adapterOptions.SubnetMask, endpoint.Address))
        {
          return false;
        }
      }

      return true;
    });
  }

  /// <returns><c>true</c> when the network's data plane existed and was stopped; <c>false</c> when there was nothing to stop (already torn down).</returns>
  private async Task<bool> StopNetworkDataPlaneAsync(string networkId, bool deleteAdapter)
  {
    NetworkDataPlaneContext? context;
    lock (this.dataPlaneLock)
    {
      // A second stop of the same network finds nothing and returns false, so stopping is
      // idempotent.
      if (!this.dataPlaneByNetwork.TryGetValue(networkId, out context) || context is null)
      {
        return false;
      }

      // The context is removed from the maps first, so new inbound lookups fail before teardown
      // starts.
      this.dataPlaneByNetwork.Remove(networkId);
      // The IP mapping is removed only while it still names this network, so a mapping owned by
      // another network is kept.
      if (this.networkByAssignedIp.TryGetValue(context.AssignedIp, out var mappedNetworkId)
        && string.Equals(mappedNetworkId, networkId, StringComparison.OrdinalIgnoreCase))
      {
        this.networkByAssignedIp.Remove(context.AssignedIp);
      }

      if (context.AssignedIpv4.HasValue
        && this.networkByAssignedIpv4.TryGetValue(context.AssignedIpv4.Value, out var mappedIpv4NetworkId)
        && string.Equals(mappedIpv4NetworkId, networkId, StringComparison.OrdinalIgnoreCase))
      {
        this.networkByAssignedIpv4.Remove(context.AssignedIpv4.Value);
      }
    }

    // Cancelling ends the loops; completing the channels below lets the readers leave
    // WaitToReadAsync once they are empty.
    context.Cancellation.Cancel();
    context.Cancellation.Dispose();
    context.OutboundPacketChannel.Writer.TryComplete();
    context.InboundPacketChannel.Writer.TryComplete();

    // Teardown order is fixed: the reader stops first so no new buffers are rented, then the
    // forwarders, then the leftover buffers are drained to the pool, then the write loop, and only
    // then is the gate disposed.
    await AwaitSafely(context.DeviceReadLoopTask);
    foreach (var task in context.OutboundForwardLoopTasks)
    {
      await AwaitSafely(task);
    }
    this.DrainOutboundQueue(context.OutboundPacketChannel.Reader);
    await AwaitSafely(context.DeviceWriteLoopTask);
    // Fast-path callers that raced past the lookup handle ObjectDisposedException from this
    // disposed gate.
    context.InboundWriteGate.Dispose();

    var outboundQueued = Interlocked.Read(ref context.OutboundQueueEnqueued);
    var outboundBackpressure = Interlocked.Read(ref context.OutboundQueueBackpressureCount);
    var outboundDropped = Interlocked.Read(ref context.OutboundQueueDropped);
    var inboundQueued = Interlocked.Read(ref context.InboundQueueEnqueued);
    var inboundDropped = Interlocked.Read(ref context.InboundQueueDropped);
    // The pressure summary is logged only when backpressure or drops actually happened.
    if (outboundBackpressure > 0 || outboundDropped > 0 || inboundDropped > 0)
    {
      this.logger.LogWarning(
        "Data plane queue pressure summary for network={NetworkId}: outboundQueued={OutboundQueued} outboundBackpressure={OutboundBackpressure} outboundDropped={OutboundDropped} inboundQueued={InboundQueued} inboundDropped={InboundDropped}",
        networkId,
        outboundQueued,
        outboundBackpressure,
        outboundDropped,
        inboundQueued,
        inboundDropped);
    }

    if (deleteAdapter)
    {
      try
      {
        // CancellationToken.None keeps the adapter deletion from being cut short by an already
        // cancelled pipeline token.
        await context.Device.DeleteAdapterAsync(CancellationToken.None);
      }
      catch (Exception ex)
      {
        this.logger.LogWarning(ex, "Failed to delete adapter {AdapterName} for network {NetworkId}", context.AdapterName, networkId);
      }
    }

    // The device is disposed whether or not the adapter was deleted; disposal errors are
    // swallowed.
    await DisposeSafely(context.Device);
    return true;
  }

  /// <summary>
  /// Deletes an adapter for a network that has no running context, using only the membership's IP
  /// and options.
  /// </summary>
  private async Task DeleteAdapterForMembershipAsync(string networkId, MembershipDescriptor membership)
  {
    var normalizedNetworkId = (networkId ?? string.Empty).Trim();

    // A blank ID or IP leaves nothing to identify the adapter, so nothing is deleted.
    if (string.IsNullOrWhiteSpace(normalizedNetworkId)
      || string.IsNullOrWhiteSpace(membership.AssignedIp))
    {
      return;
    }

    var adapterName = BuildAdapterName(
      string.IsNullOrWhiteSpace(membership.NetworkName) ? normalizedNetworkId : membership.NetworkName.Trim(),
      normalizedNetworkId);

    try
    {
      await global::Melmera.Device.TunDevice.DeleteAsync(new TunDeviceOptions(
        adapterName,
        membership.AssignedIp,
        this.adapterOptions.SubnetMask,
        this.adapterOptions.Mtu,
        WintunDllPath: this.adapterOptions.WintunDllPath));
    }
    catch
    {
      // Best-effort cleanup for activation failures before context creation.
    }
  }

  /// <summary>
  /// Returns buffers that were still queued once the forwarders stopped; these packets are not
  /// added to the drop counters.
  /// </summary>
  private void DrainOutboundQueue(ChannelReader<OutboundPacket> reader)
  {
    while (reader.TryRead(out var packet))
    {
      if (packet.Buffer is not null)
      {
        this.outboundArrayPool.Return(packet.Buffer);
      }
    }
  }

  public string GetAdapterNameForNetwork(string networkId)
  {
    lock (this.dataPlaneLock)
    {
      // An empty string is returned for unknown networks; null IDs are treated as empty and IDs
      // are trimmed.
      return this.dataPlaneByNetwork.TryGetValue((networkId ?? string.Empty).Trim(), out var context)
        ? context.AdapterName
        : string.Empty;
    }
  }

  /// <summary>
  /// Because the arguments are ignored, this equals the name used for every network.
  /// </summary>
  public string DefaultAdapterName => BuildAdapterName(string.Empty, string.Empty);

  private string BuildAdapterName(string networkName, string networkId)
  {
    // Every network gets the same configured adapter name.
    return this.adapterOptions.AdapterName;
  }

  private void LogAdapterMtuSnapshot(string networkId, string adapterName)
  {
    try
    {
      // The whole method is diagnostic, so each lookup step returns quietly on failure.
      NetworkInterface? @interface = null;
      try
      {
        // The interface is matched by name, ignoring case; a missing interface just skips the log.
        @interface = NetworkInterface.GetAllNetworkInterfaces()
          .FirstOrDefault(candidate => string.Equals(candidate.Name, adapterName, StringComparison.OrdinalIgnoreCase));
      }
      catch (NetworkInformationException)
      {
        return;
      }

      if (@interface is null)
      {
        return;
      }

      IPInterfaceProperties properties;
      try
      {
        properties = @interface.GetIPProperties();
      }
      catch (NetworkInformationException)
      {
        return;
      }

      // A protocol that is unavailable yields null, which is logged as -1.
      int? ipv4Mtu = TryReadProtocolMtu(() => properties.GetIPv4Properties(), properties => properties.Mtu);
      int? ipv6Mtu = TryReadProtocolMtu(() => properties.GetIPv6Properties(), properties => properties.Mtu);

      this.logger.LogInformation(
          "Adapter MTU snapshot: network={NetworkId}, adapter={AdapterName}, ipv4Mtu={Ipv4Mtu}, ipv6Mtu={Ipv6Mtu}",
          networkId,
          adapterName,
          ipv4Mtu ?? -1,
          ipv6Mtu ?? -1);
    }
    catch
    {
      // Best-effort diagnostic only.
    }
  }

  /// <summary>
  /// Returns null when the properties are null or reading them throws NetworkInformationException
  /// or NotSupportedException.
  /// </summary>
  private static int? TryReadProtocolMtu<T>(Func<T?> readProperties, Func<T, int> getMtu)
      where T : class
  {
    try
    {
      var properties = readProperties();
      return properties is null ? null : getMtu(properties);
    }
    catch (NetworkInformationException)
    {
      return null;
    }
    catch (NotSupportedException)
    {
      return null;
    }
  }

  private async Task RunDeviceReadLoopAsync(NetworkDataPlaneContext context, ITunDevice device, CancellationToken cancellationToken)
  {
    // 65535 bytes covers the largest IP packet; the buffer is reused for every read, so each
    // packet is copied out.
    var buffer = new byte[65535];
    try
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        var bytesRead = await device.ReadPacketAsync(buffer, cancellationToken);
        if (bytesRead > 0)
        {
          Interlocked.Add(ref this.totalBytesSent, bytesRead);

          // The rented array can be longer than the packet, so the real length travels with it in
          // OutboundPacket.
          byte[] outboundBuffer = this.outboundArrayPool.Rent(bytesRead);
          buffer.AsSpan(0, bytesRead).CopyTo(outboundBuffer.AsSpan(0, bytesRead));

          // The enqueue timestamp lets the forward loop measure how long the packet waited.
          var outboundPacket = new OutboundPacket(outboundBuffer, bytesRead, Stopwatch.GetTimestamp());
          // This call never blocks the read loop; on a full queue it trims or drops instead.
          this.TryEnqueueOutboundPacket(context, outboundPacket, bytesRead);
        }
      }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
    }
    catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      // The ingestion loop must never die silently: logging at Error lets the watchdog and operators distinguish a pipeline fault from a normal shutdown (cancellation returns above, before this handler).
      this.logger.LogError(ex, "TUN ingestion loop for network={NetworkId} terminated unexpectedly while active: {ErrorType}: {ErrorMessage}. Data-plane watchdog will rebuild the pipeline.", context.NetworkId, ex.GetType().Name, ex.Message);
      // A faulted loop returns quietly; the watchdog is what restores the pipeline.
      return;
    }

    if (!cancellationToken.IsCancellationRequested)
    {
      this.logger.LogError("TUN ingestion loop for network={NetworkId} ended without a fault while the network is still active. Data-plane watchdog will rebuild the pipeline.", context.NetworkId);
    }
  }

  /// <summary>
  /// On a successful write the channel takes the buffer; if both attempts fail, the buffer is
  /// returned here. For example, a full queue of 16384 is trimmed to 256, and the retry leaves 257
  /// packets queued.
  /// </summary>
  internal void TryEnqueueOutboundPacket(NetworkDataPlaneContext context, OutboundPacket outboundPacket, int packetBytes)
  {
    var written = context.OutboundPacketChannel.Writer.TryWrite(outboundPacket);
    if (written)
    {
      Interlocked.Increment(ref context.OutboundQueueEnqueued);
      return;
    }

    // Each full-queue event is counted once, even when the retry succeeds.
    Interlocked.Increment(ref context.OutboundQueueBackpressureCount);
    this.TryLogOutboundQueueBackpressure(context, packetBytes);
    this.TrimOldestOutboundPackets(context);

    written = context.OutboundPacketChannel.Writer.TryWrite(outboundPacket);
    if (written)
    {
      Interlocked.Increment(ref context.OutboundQueueEnqueued);
      return;
    }

    // Only the packet dropped here returns its buffer in this method; trimmed packets return
    // theirs inside TrimOldestOutboundPackets.
    this.outboundArrayPool.Return(outboundPacket.Buffer);
    Interlocked.Increment(ref context.OutboundQueueDropped);
  }

  /// <summary>
  /// Drops the oldest queued packets so that a fresh packet can enter a full queue.
  /// </summary>
  private void TrimOldestOutboundPackets(NetworkDataPlaneContext context)
  {
    var reader = context.OutboundPacketChannel.Reader;
    var maxTrimCount = OutboundTrimBatchSize;
    // Bounded channels can count, so the trim takes only the excess over 256; without a count it
    // takes at most a full batch.
    if (reader.CanCount)
    {
      var overflowCount = reader.Count - OutboundQueueRetainedPackets;
      // If the forwarders have already drained below 256 packets, nothing is trimmed.
      if (overflowCount <= 0)
      {
        return;
      }

      maxTrimCount = Math.Min(maxTrimCount, overflowCount);
    }

    var droppedCount = 0;

    for (var index = 0; index < maxTrimCount; index++)
    {
      // The forward loop may empty the queue at the same time, so reading stops early.
      if (!reader.TryRead(out var packet))
      {
        break;
      }

      if (packet.Buffer is not null)
      {
        this.outboundArrayPool.Return(packet.Buffer);
      }

      droppedCount++;
    }

    if (droppedCount > 0)
    {
      // Trimmed packets are added to the same drop counter as rejected new packets.
      Interlocked.Add(ref context.OutboundQueueDropped, droppedCount);
    }
  }

  internal async Task RunOutboundForwardLoopAsync(
    NetworkDataPlaneContext context,
    ChannelReader<OutboundPacket> reader,
    Func<string, string, ReadOnlyMemory<byte>, CancellationToken, Task> outboundPacketProcessor,
    CancellationToken cancellationToken)
  {
    try
    {
      // The loop ends when the channel is completed and empty, or when cancellation throws.
      while (await reader.WaitToReadAsync(cancellationToken))
      {
        while (reader.TryRead(out var packet))
        {
          // Invalid entries are skipped, and any buffer they carry is returned.
          if (packet.Buffer is null || packet.Length <= 0)
          {
            if (packet.Buffer is not null)
            {
              this.outboundArrayPool.Return(packet.Buffer);
            }

            continue;
          }

          // Age is measured at dequeue, before processing, so it reflects waiting time only.
          var queueAge = Stopwatch.GetTimestamp() - packet.EnqueuedTicks;
          if (queueAge > OutboundQueueAgeWarnTicks)
          {
            this.TryLogOutboundQueueAge(context, queueAge);
          }

          try
          {
            // The slice covers only the packet's bytes, since the rented array may be longer.
            await outboundPacketProcessor.Invoke(
              context.NetworkId,
              context.AssignedIp,
              packet.Buffer.AsMemory(0, packet.Length),
              cancellationToken);
          }
          catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
          {
            // Only cancellation of this pipeline's token ends the loop; the outer catch absorbs
            // it.
            throw;
          }
          catch (Exception ex)
          {
            // Any other processor failure drops that one packet, and the loop keeps running.
            this.logger.LogWarning(
              ex,
              "Outbound packet processing failed for network={NetworkId}. Dropping packet and continuing.",
              context.NetworkId);
          }
          finally
          {
            // The buffer returns to the pool once the processor's task completes, so the processor
            // must not keep the memory after that.
            this.outboundArrayPool.Return(packet.Buffer);
          }
        }
      }
    }
    catch (OperationCanceledException)
    {
    }
  }

  /// <summary>
  /// Emits at most one warning per <see cref="QueueLogIntervalTicks"/> no matter how many packets hit a full network context.
  /// </summary>
  private void TryLogOutboundQueueBackpressure(NetworkDataPlaneContext context, int packetBytes)
  {
    // Outbound backpressure has its own window field, separate from the inbound and age warnings.
    if (!TryClaimQueueLogWindow(ref context.LastOutboundQueueLogTicks))
    {
      return;
    }

    // The counters are read atomically because the read and forward loops update them without the
    // lock.
    var enqueued = Interlocked.Read(ref context.OutboundQueueEnqueued);
    var backpressureCount = Interlocked.Read(ref context.OutboundQueueBackpressureCount);
    var dropped = Interlocked.Read(ref context.OutboundQueueDropped);
    this.logger.LogWarning(
      "Outbound packet queue is saturated for network={NetworkId}. packetBytes={PacketBytes} enqueued={Enqueued} backpressureEvents={BackpressureEvents} dropped={Dropped}",
      context.NetworkId,
      packetBytes,
      enqueued,
      backpressureCount,
      dropped);
  }

  private void TryLogOutboundQueueAge(NetworkDataPlaneContext context, long ageTicks)
  {
    // Age warnings use a third window, so they are rate-limited on their own.
    if (!TryClaimQueueLogWindow(ref context.LastOutboundAgeLogTicks))
    {
      return;
    }

    // Converts ticks to milliseconds; for example 30,000,000 ticks at 10,000,000 per second is
    // 3000 ms.
    var ageMilliseconds = (ageTicks * 1000.0) / Stopwatch.Frequency;
    var thresholdMilliseconds = (OutboundQueueAgeWarnTicks * 1000.0) / Stopwatch.Frequency;
    this.logger.LogWarning(
      "Outbound packet spent {AgeMs:F0}ms queued before forwarding for network={NetworkId} (threshold {ThresholdMs:F0}ms); the data plane is latency-bound, not overflow-bound. enqueued={Enqueued} dropped={Dropped}",
      ageMilliseconds,
      context.NetworkId,
      thresholdMilliseconds,
      Interlocked.Read(ref context.OutboundQueueEnqueued),
      Interlocked.Read(ref context.OutboundQueueDropped));
  }

  /// <summary>
  /// The only reader of the inbound channel; each write goes through WriteInboundPacketAsync so it
  /// serializes with fast-path writers.
  /// </summary>
  private async Task RunDeviceWriteLoopAsync(NetworkDataPlaneContext context, ITunDevice device, ChannelReader<byte[]> reader, CancellationToken cancellationToken)
  {
    try
    {
      while (await reader.WaitToReadAsync(cancellationToken))
      {
        while (reader.TryRead(out var packet))
        {
          // Empty entries are discarded without touching the device.
          if (packet is null || packet.Length == 0)
          {
            continue;
          }

          try
          {
            await this.WriteInboundPacketAsync(context, packet, cancellationToken);
          }
          catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
          {
            throw;
          }
          catch (Exception ex)
          {
            // A failed write drops that packet, and the loop keeps running.
            this.logger.LogWarning(
              ex,
              "Inbound packet write failed for network {NetworkId}. Dropping packet and continuing.",
              context.NetworkId);
          }
        }
      }
    }
    catch (OperationCanceledException)
    {
    }
    catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      // Any other failure ends the write loop and is only logged.
      this.logger.LogWarning(ex, "Device write loop terminated unexpectedly.");
    }
  }

  /// <summary>
  /// Used only during teardown, where a loop that already failed must not stop the remaining
  /// shutdown steps.
  /// </summary>
  private static async Task AwaitSafely(Task? task)
  {
    if (task is null)
    {
      return;
    }

    try
    {
      await task;
    }
    catch
    {
      // Best-effort shutdown on already failed loops.
    }
  }

  /// <summary>
  /// Disposal failures are swallowed so the caller can still report the network as stopped.
  /// </summary>
  private static async Task DisposeSafely(IAsyncDisposable disposable)
  {
    try
    {
      await disposable.DisposeAsync();
    }
    catch
    {
      // Best-effort shutdown on already failed resources.
    }
  }

  public void RegisterPeerPacketObserver(Action<Node, byte[]> observer)
  {
    // Only one observer is accepted; registering the same delegate again is allowed and repeats
    // the attach.
    ArgumentNullException.ThrowIfNull(observer);

    NodeManager? existing;
    lock (this.dataPlaneLock)
    {
      if (this.peerPacketObserver is not null && !ReferenceEquals(this.peerPacketObserver, observer))
      {
        throw new InvalidOperationException("Peer packet observer is already registered.");
      }

      this.peerPacketObserver = observer;
      existing = this.sharedNodeManager;
    }

    // If no manager exists yet, the observer is attached when EnsureSharedNodeManagerStartedAsync
    // publishes one.
    if (existing is not null)
    {
      this.AttachPeerPacketObserver(existing);
    }
  }

  private void AttachPeerPacketObserver(NodeManager manager)
  {
    lock (this.dataPlaneLock)
    {
      // Without an observer there is nothing to attach, and NodeAdded stays unsubscribed.
      if (this.peerPacketObserver is null)
      {
        return;
      }

      // The flag makes sure NodeAdded gets only one handler per shared manager.
      if (!this.nodeAddedSubscriptionAttached)
      {
        manager.NodeAdded += this.OnNodeManagerNodeAdded;
        this.nodeAddedSubscriptionAttached = true;
      }
    }

    // Existing nodes are walked outside the lock; a node that is both added and enumerated is
    // deduplicated by its key.
    foreach (var node in manager.Nodes)
    {
      this.AttachPeerPacketObserver(node);
    }
  }

  /// <summary>
  /// Runs for nodes added after the subscription, so new peers also reach the observer.
  /// </summary>
  private void OnNodeManagerNodeAdded(Node node)
  {
    this.AttachPeerPacketObserver(node);
  }

  private void AttachPeerPacketObserver(Node node)
  {
    Action<Node, byte[]>? observer;
    // The node's public key is the identity used for deduplication.
    var nodeKeyId = Convert.ToBase64String(node.NodePublicKey);
    lock (this.dataPlaneLock)
    {
      observer = this.peerPacketObserver;
      // HashSet.Add returns false for a key already subscribed, so each node gets at most one
      // handler.
      if (observer is null || !this.subscribedPeerNodeKeyIds.Add(nodeKeyId))
      {
        return;
      }
    }

    // Subscribe without holding the manager lock to avoid lock-order inversion with peer packet callbacks.
    node.OnPacketReceived += packet => observer(node, packet);
  }
}
