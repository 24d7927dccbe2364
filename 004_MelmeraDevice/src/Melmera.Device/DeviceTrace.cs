/*
 * Sends leveled diagnostic messages to one process-wide sink set by Configure. A message is
 * dropped when no sink is set or when its level is below the configured minimum. The sink and the
 * level are read and written with Volatile, so other threads see updates without taking locks. The
 * two writes in Configure are separate, so a concurrent writer may briefly pair a new sink with
 * the old level.
 */
using System;
using System.Threading;

namespace Melmera.Device;

public static class DeviceTrace
{
    /// <summary>
    /// Stored as an int so it can go through Volatile.Read/Write. It stays at Warning until
    /// Configure is first called.
    /// </summary>
    private static int minimumLevel = (int)DeviceTraceLevel.Warning;
    private static Action<DeviceTraceLevel, string>? sink;

    public static void Configure(Action<DeviceTraceLevel, string>? logSink, DeviceTraceLevel minLevel)
    {
        Volatile.Write(ref sink, logSink);
        Volatile.Write(ref minimumLevel, (int)minLevel);
    }

    public static bool IsLevelEnabled(DeviceTraceLevel level)
    {
        // Compares numeric enum values, so a message passes when its level value is at least the
        // minimum's value.
        return (int)level >= Volatile.Read(ref minimumLevel);
    }

    public static void Trace(string message)
    {
        Write(DeviceTraceLevel.Trace, message);
    }

    public static void Debug(string message)
    {
        Write(DeviceTraceLevel.Debug, message);
    }

    public static void Info(string message)
    {
        Write(DeviceTraceLevel.Info, message);
    }

    public static void Warning(string message)
    {
        Write(DeviceTraceLevel.Warning, message);
    }

    public static void Error(string message)
    {
        Write(DeviceTraceLevel.Error, message);
    }

    private static void Write(DeviceTraceLevel level, string message)
    {
        // Reading the sink once into a local means a concurrent Configure cannot swap it between
        // the null check and the call.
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
            // Diagnostics must never affect VPN control flow.
        }
    }
}
