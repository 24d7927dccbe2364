/*
 * Process-wide logging gate. Configure installs a sink and a minimum level, and Debug, Info and
 * Warning forward only messages at or above that level, swallowing anything the sink throws.
 */
using System;
using System.Threading;

namespace RALRAREX.Networking;

public static class NetworkTrace
{
    /// <summary>
    /// Stored as an int so that Volatile reads and writes apply; the default passes only Warning
    /// and above.
    /// </summary>
    private static int minimumLevel = (int)NetworkTraceLevel.Warning;
    private static Action<NetworkTraceLevel, string>? sink;

    public static void Configure(Action<NetworkTraceLevel, string>? logSink, NetworkTraceLevel minLevel)
    {
        Volatile.Write(ref sink, logSink);
        Volatile.Write(ref minimumLevel, (int)minLevel);
    }

    /// <summary>
    /// Compares numeric enum values, so severity follows NetworkTraceLevel's declared order.
    /// </summary>
    public static bool IsLevelEnabled(NetworkTraceLevel level) => (int)level >= Volatile.Read(ref minimumLevel);

    public static void Debug(string message) => Write(NetworkTraceLevel.Debug, message);

    public static void Info(string message) => Write(NetworkTraceLevel.Info, message);

    public static void Warning(string message) => Write(NetworkTraceLevel.Warning, message);

    private static void Write(NetworkTraceLevel level, string message)
    {
        // The sink is read once, so a concurrent Configure cannot null it between the check and
        // the call.
        var current = Volatile.Read(ref sink);
        if (current is null || !IsLevelEnabled(level))
        {
            return;
        }

        try
        {
            current(level, message);
        }
        catch
        {
            // Diagnostics must never affect networking.
        }
    }
}
