/*
 * Sets up the process-wide logger once and routes trace output from the networking and device
 * libraries into it, with a debug switch that can change at runtime. Initialize configures file
 * plus console output on Windows, or console only elsewhere, and then applies the debug flag.
 * SetDebugLogsEnabled reapplies the flag later. Shutdown detaches network tracing, stops the
 * logger and clears the initialized mark, so Initialize can run again. All three take the same
 * lock. The flag is an int accessed with Volatile, so IsLogLevelEnabled reads it without locking.
 */
using RALRAREX.Logging.Logging;
using RALRAREX.Networking;
using Microsoft.Extensions.Logging;
using Melmera.Device;

internal static class MjLoggingBootstrapper
{
    private const string DaemonLogSubfolder = "logs";
    private static readonly object Sync = new();
    private static bool initialized;
    /// <summary>
    /// Holds 1 or 0; it starts at 1, so debug checks report enabled until Initialize or
    /// SetDebugLogsEnabled changes it.
    /// </summary>
    private static int debugLogsEnabled = 1;

    public static void Initialize(bool enableDebugLogs)
    {
        lock (Sync)
        {
            // A repeated call returns without reapplying enableDebugLogs; later changes must go
            // through SetDebugLogsEnabled.
            if (initialized)
                return;

            // Windows: file sink under PlatformPaths.DataRoot plus console.
            // Linux/systemd: console only — journald captures stdout.
            var isWindows = OperatingSystem.IsWindows();

            Logger.Instance.MaxFilesToKeep = 5;
            Logger.Instance.LogToFileEnabled = isWindows;
            Logger.Instance.LogToConsoleEnabled = true;

            if (isWindows)
            {
                // The override is set before Start so the log folder resolves to DataRoot/logs.
                Logger.Instance.SetBaseDirectoryOverride(PlatformPaths.DataRoot);
                Logger.Instance.Start(DaemonLogSubfolder);
                Logger.Log(
                    $"Melmera logger initialized: folder={Path.Combine(PlatformPaths.DataRoot, DaemonLogSubfolder)} console=true file=true",
                    LogRecordType.Info);
            }
            else
            {
                // Start is still called here even though file output was disabled above.
                Logger.Instance.Start(DaemonLogSubfolder);
                Logger.Log(
                    "Melmera logger initialized: console=true file=false (systemd/journald)",
                    LogRecordType.Info);
            }

            // The initial setting is not written as an audit line, since it is not a change.
            ApplyDebugLogsEnabled(enableDebugLogs, writeAuditLog: false);
            initialized = true;
        }
    }

    public static bool IsDebugLogsEnabled() =>
        Volatile.Read(ref debugLogsEnabled) != 0;

    /// <summary>
    /// Information and higher always pass; Debug and Trace pass only while the flag is 1, e.g.
    /// LogLevel.Debug with the flag at 0 gives false.
    /// </summary>
    public static bool IsLogLevelEnabled(LogLevel logLevel) =>
        IsDebugLogsEnabled() || logLevel >= LogLevel.Information;

    public static void SetDebugLogsEnabled(bool enabled)
    {
        lock (Sync)
        {
            // Before Initialize, the flag and trace hooks are still applied, but no audit line is
            // written.
            ApplyDebugLogsEnabled(enabled, writeAuditLog: initialized);
        }
    }

    public static void Shutdown()
    {
        lock (Sync)
        {
            if (!initialized)
                return;

            // Network tracing is detached (null callback) before Logger.Stop, so the networking
            // library no longer forwards messages to the stopped logger.
            Volatile.Write(ref debugLogsEnabled, 0);
            NetworkTrace.Configure(null, NetworkTraceLevel.Warning);
            Logger.Log("Stopping RALRAREX logger.", LogRecordType.Info);
            Logger.Stop();
            initialized = false;
        }
    }

    private static void ApplyDebugLogsEnabled(bool enabled, bool writeAuditLog)
    {
        Volatile.Write(ref debugLogsEnabled, enabled ? 1 : 0);

        // Debug on lowers both libraries to Trace; off raises networking to Warning and device to
        // Info.
        NetworkTrace.Configure(LogNetworkTrace, enabled ? NetworkTraceLevel.Trace : NetworkTraceLevel.Warning);

        DeviceTrace.Configure(LogDeviceTrace, enabled ? DeviceTraceLevel.Trace : DeviceTraceLevel.Info);

        if (writeAuditLog)
        {
            Logger.Log($"Debug logs {(enabled ? "enabled" : "disabled")}.", LogRecordType.Info);
        }
    }

    private static void LogNetworkTrace(NetworkTraceLevel level, string message)
    {
        // Debug and any unknown level both become Trace records; the bracketed prefix marks the
        // source library.
        var recordType = level switch
        {
            NetworkTraceLevel.Trace => LogRecordType.Trace,
            NetworkTraceLevel.Debug => LogRecordType.Trace,
            NetworkTraceLevel.Info => LogRecordType.Info,
            NetworkTraceLevel.Warning => LogRecordType.Warning,
            NetworkTraceLevel.Error => LogRecordType.Error,
            _ => LogRecordType.Trace
        };
        Logger.Log($"[RALRAREX.Networking] {message}", recordType);
    }

    private static void LogDeviceTrace(DeviceTraceLevel level, string message)
    {
        // The mapping mirrors the networking one, so device messages get the same record types.
        var recordType = level switch
        {
            DeviceTraceLevel.Trace => LogRecordType.Trace,
            DeviceTraceLevel.Debug => LogRecordType.Trace,
            DeviceTraceLevel.Info => LogRecordType.Info,
            DeviceTraceLevel.Warning => LogRecordType.Warning,
            DeviceTraceLevel.Error => LogRecordType.Error,
            _ => LogRecordType.Trace
        };
        Logger.Log($"[Melmera.Device] {message}", recordType);
    }
}
