/*
 * Keeps the daemon's live status (membership and join state, connectable devices, name in the
 * network, user email) and three user preferences (want-running, exit-point advertising, selected
 * exit point), which are saved to a JSON file so they outlast a restart. The constructor reads
 * that file once. Setters for the three preferences change the field under stateLock, stamp
 * statusUpdatedAt, and then write the file after releasing that lock. CreateSnapshot joins the
 * locked fields with caller-supplied identity and network lists into one status object. Device
 * lists are deep-copied on the way in and out, so callers and the stored list hold separate
 * objects.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALRAREX.Networking.TapClient;

internal sealed class DaemonRuntimeState
{
    private static readonly string DefaultRuntimeStatePath = PlatformPaths.DefaultRuntimeStatePath;
    private readonly string runtimeStatePath;
    /// <summary>
    /// Guards every mutable field below. It is held only briefly and never while the file is
    /// written.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Serializes file writes. TryPersistState takes this lock before stateLock, and setters
    /// release stateLock before persisting, so the two locks are never taken in the opposite order.
    /// </summary>
    private readonly object persistLock = new();
    /// <summary>
    /// Both status strings read "starting" until the first UpdateMembershipState call replaces
    /// them.
    /// </summary>
    private string membershipState = "starting";
    private string joinStatus = "starting";
    private List<ConnectableDeviceSnapshot> connectableDevices = [];
    /// <summary>
    /// Moved forward by preference setters that report a change, by membership updates and by
    /// device updates, but not by SetNameInNetwork or SetUserEmail.
    /// </summary>
    private DateTimeOffset statusUpdatedAt = DateTimeOffset.UtcNow;
    private string nameInNetwork = string.Empty;
    private string userEmail = string.Empty;
    private bool wantRunning = true;
    private bool advertiseExitPoint;
    private string selectedExitPointClientId = string.Empty;

    public DaemonRuntimeState()
        : this(DefaultRuntimeStatePath)
    {
    }

    /// <summary>
    /// A missing, empty or unreadable file yields defaults, so the daemon starts with WantRunning
    /// true, advertising off and no selected exit point.
    /// </summary>
    internal DaemonRuntimeState(string runtimeStatePath)
    {
        this.runtimeStatePath = runtimeStatePath;
        var persisted = LoadPersistedState(runtimeStatePath);
        this.wantRunning = persisted.WantRunning;
        this.advertiseExitPoint = persisted.AdvertiseExitPoint;
        // A null in the file becomes empty here, so the getter never returns null.
        this.selectedExitPointClientId = persisted.SelectedExitPointClientId ?? string.Empty;
    }

    public bool WantRunning
    {
        get
        {
            lock (this.stateLock)
            {
                return this.wantRunning;
            }
        }
    }

    public string NameInNetwork
    {
        get
        {
            lock (this.stateLock)
            {
                return this.nameInNetwork;
            }
        }
    }

    public void SetNameInNetwork(string value)
    {
        // Null becomes empty and whitespace is trimmed. This value is kept in memory only and does
        // not touch statusUpdatedAt.
        var normalized = (value ?? string.Empty).Trim();
        lock (this.stateLock)
        {
            this.nameInNetwork = normalized;
        }
    }

    public string UserEmail
    {
        get
        {
            lock (this.stateLock)
            {
                return this.userEmail;
            }
        }
    }

    public void SetUserEmail(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        lock (this.stateLock)
        {
            this.userEmail = normalized;
        }
    }

    /// <summary>
    /// Returns true only on an actual change, and only then is the file written. For example,
    /// SetWantRunning(true) while already true returns false and leaves the file alone.
    /// </summary>
    public bool SetWantRunning(bool value)
    {
        lock (this.stateLock)
        {
            if (this.wantRunning == value)
            {
                return false;
            }

            this.wantRunning = value;
            this.statusUpdatedAt = DateTimeOffset.UtcNow;
        }

        this.TryPersistState();
        return true;
    }

    public bool AdvertiseExitPoint
    {
        get
        {
            lock (this.stateLock)
            {
                return this.advertiseExitPoint;
            }
        }
    }

    public string SelectedExitPointClientId
    {
        get
        {
            lock (this.stateLock)
            {
                return this.selectedExitPointClientId;
            }
        }
    }

    /// <summary>
    /// Fixed at true. It is reported in snapshots and written to the file, but it is never read
    /// back from the file.
    /// </summary>
    public bool ExitPointAllowLan => true;

    public bool SetAdvertiseExitPoint(bool value)
    {
        lock (this.stateLock)
        {
            if (this.advertiseExitPoint == value)
            {
                return false;
            }

            this.advertiseExitPoint = value;
            this.statusUpdatedAt = DateTimeOffset.UtcNow;
        }

        this.TryPersistState();
        return true;
    }

    public bool SetSelectedExitPoint(string clientId)
    {
        var normalized = (clientId ?? string.Empty).Trim();
        lock (this.stateLock)
        {
            // The comparison ignores case. If "abc" is stored and " ABC " arrives, the trimmed
            // "ABC" counts as equal, so false is returned and the stored casing stays "abc".
            if (string.Equals(this.selectedExitPointClientId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            this.selectedExitPointClientId = normalized;
            this.statusUpdatedAt = DateTimeOffset.UtcNow;
        }

        this.TryPersistState();
        return true;
    }

    /// <summary>
    /// The values are stored as given, with no trimming or null handling, and are not persisted.
    /// </summary>
    public void UpdateMembershipState(string state, string join)
    {
        lock (this.stateLock)
        {
            this.membershipState = state;
            this.joinStatus = join;
            this.statusUpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// The identity and network lists come from the caller. Only the fields owned here are read
    /// under the lock, so they form one consistent moment.
    /// </summary>
    public DaemonStatusSnapshot CreateSnapshot(
        string clientId,
        bool isRegistered,
        IReadOnlyList<string> networkIds,
        IReadOnlyList<string> assignedIps,
        bool isDataPlaneActive)
    {
        string membershipState;
        string joinStatus;
        List<ConnectableDeviceSnapshot> connectableDevices;
        DateTimeOffset updatedAtUtc;
        bool wantRunning;
        string userEmail;
        bool advertiseExitPoint;

        lock (this.stateLock)
        {
            membershipState = this.membershipState;
            joinStatus = this.joinStatus;
            // The clone is made while the lock is held. A concurrent UpdateConnectableDevices
            // therefore cannot swap the list halfway through the copy.
            connectableDevices = this.connectableDevices.Select(CloneConnectableDevice).ToList();
            updatedAtUtc = this.statusUpdatedAt;
            wantRunning = this.wantRunning;
            userEmail = this.userEmail;
            advertiseExitPoint = this.advertiseExitPoint;
        }

        // The first entry of each list fills the singular NetworkId and AssignedIp fields, and an
        // empty list gives an empty string.
        return new DaemonStatusSnapshot
        {
            ClientId = clientId,
            IsRegistered = isRegistered,
            NetworkId = networkIds.FirstOrDefault() ?? string.Empty,
            NetworkIds = networkIds.ToList(),
            MembershipState = membershipState,
            JoinStatus = joinStatus,
            AssignedIp = assignedIps.FirstOrDefault() ?? string.Empty,
            AssignedIps = assignedIps.ToList(),
            IsDataPlaneActive = isDataPlaneActive,
            ConnectableDevices = connectableDevices,
            UpdatedAtUtc = updatedAtUtc,
            WantRunning = wantRunning,
            UserEmail = userEmail,
            ExitPointAdvertised = advertiseExitPoint,
            ExitPointAllowLan = this.ExitPointAllowLan
        };
    }

    public void UpdateConnectableDevices(IReadOnlyList<ConnectableDeviceSnapshot> devices)
    {
        lock (this.stateLock)
        {
            // A null argument clears the list instead of throwing.
            this.connectableDevices = (devices ?? Array.Empty<ConnectableDeviceSnapshot>())
                .Select(CloneConnectableDevice)
                .ToList();
            this.statusUpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    public IReadOnlyList<ConnectableDeviceSnapshot> GetConnectableDevicesSnapshot()
    {
        lock (this.stateLock)
        {
            return this.connectableDevices.Select(CloneConnectableDevice).ToList();
        }
    }

    /// <summary>
    /// Every failure, whether a missing file, zero bytes, a JSON null or a parse or IO exception,
    /// produces a default instance.
    /// </summary>
    private static DaemonRuntimePersistedState LoadPersistedState(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new DaemonRuntimePersistedState();
            }

            var raw = File.ReadAllBytes(path);
            if (raw.Length == 0)
            {
                return new DaemonRuntimePersistedState();
            }

            return JsonSerializer.Deserialize(raw, TapClientJsonSerializerContext.Default.DaemonRuntimePersistedState) ?? new DaemonRuntimePersistedState();
        }
        catch
        {
            return new DaemonRuntimePersistedState();
        }
    }

    private void TryPersistState()
    {
        // One writer at a time: the snapshot and its move together, so a newer state is never overwritten by an older one.
        lock (this.persistLock)
        {
            try
            {
                DaemonRuntimePersistedState payload;
                lock (this.stateLock)
                {
                    payload = new DaemonRuntimePersistedState
                    {
                        WantRunning = this.wantRunning,
                        AdvertiseExitPoint = this.advertiseExitPoint,
                        SelectedExitPointClientId = this.selectedExitPointClientId,
                        ExitPointAllowLan = true
                    };
                }

                // A bare file name has no directory part, and then creation is skipped.
                var directory = Path.GetDirectoryName(this.runtimeStatePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var raw = JsonSerializer.SerializeToUtf8Bytes(payload, TapClientJsonSerializerContext.Default.DaemonRuntimePersistedState);
                // The bytes go to a sibling temp file first and are then moved over the target. A
                // reader sees the whole old file or the whole new one, not a partial write.
                var tempPath = this.runtimeStatePath + ".tmp";
                File.WriteAllBytes(tempPath, raw);
                File.Move(tempPath, this.runtimeStatePath, overwrite: true);
            }
            catch
            {
                // Persistence is best-effort.
            }
        }
    }

    /// <summary>
    /// Builds a new NodeConnectionStatusSnapshot as well, so the nested status object is not shared
    /// between copies.
    /// </summary>
    private static ConnectableDeviceSnapshot CloneConnectableDevice(ConnectableDeviceSnapshot source)
    {
        return new ConnectableDeviceSnapshot
        {
            NetworkId = source.NetworkId,
            NetworkName = source.NetworkName,
            ClientId = source.ClientId,
            ComputerName = source.ComputerName,
            HostName = source.HostName,
            Fqdn = source.Fqdn,
            AssignedIp = source.AssignedIp,
            Online = source.Online,
            ExitPoint = source.ExitPoint,
            ConnectionStatus = source.ConnectionStatus is null
                ? null
                : new NodeConnectionStatusSnapshot(
                    source.ConnectionStatus.State,
                    source.ConnectionStatus.Endpoint,
                    source.ConnectionStatus.RoundTripTimeMilliseconds)
        };
    }
}

/// <summary>
/// The on-disk shape of the saved preferences, with camel-case JSON keys. WantRunning starts as
/// true, so a file that lacks that key keeps the daemon running.
/// </summary>
internal sealed class DaemonRuntimePersistedState
{
    [JsonPropertyName("advertiseExitPoint")]
    public bool AdvertiseExitPoint { get; set; }

    [JsonPropertyName("selectedExitPointClientId")]
    public string? SelectedExitPointClientId { get; set; }

    [JsonPropertyName("exitPointAllowLan")]
    public bool ExitPointAllowLan { get; set; }

    [JsonPropertyName("wantRunning")]
    public bool WantRunning { get; set; } = true;
}
