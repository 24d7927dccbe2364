// Internal helpers for reading network interface data where calling
// NetworkInterface.GetAllNetworkInterfaces() or reading properties from a
// stale interface can throw transiently (wrapped as
// NetworkInformationException). The daemon can retry/ignore transient
// interface-inspection failures instead of failing.

using System;
using System.Net.NetworkInformation;

namespace Melmera.Device.Internal;

/// <summary>
/// Internal NIC reading helpers that turn transient interface-inspection
/// failures into <c>null</c>.
/// </summary>
internal static class SafeNicReader
{
    /// <summary>
    /// Invokes <paramref name="readProperties"/> and returns the value of
    /// <paramref name="getMtu"/> clamped to zero or above, without
    /// throwing on transient I/O failures. Returns <c>null</c> when reading
    /// fails, which callers are expected to treat as "no MTU data available".
    /// </summary>
    /// <typeparam name="T">
    /// The properties type produced by <paramref name="readProperties"/>.
    /// </typeparam>
    internal static uint? TryReadMtu<T>(
        Func<T> readProperties,
        Func<T, int> getMtu)
        where T : class
    {
        // Argument checks sit outside the try, so a missing delegate always throws instead of
        // becoming null.
        if (readProperties is null) throw new ArgumentNullException(nameof(readProperties));
        if (getMtu is null) throw new ArgumentNullException(nameof(getMtu));

        // Only these two exception types become null; any other exception, including one thrown by
        // getMtu, propagates.
        try
        {
            var properties = readProperties();
            // A null properties object returns null, indistinguishable from a failed read.
            if (properties is null) return null;
            // A negative MTU clamps to 0 before the cast, so -1 yields 0 rather than wrapping to
            // 4294967295.
            return (uint)Math.Max(getMtu(properties), 0);
        }
        catch (NetworkInformationException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// Reads an object via the supplied factory and returns <c>null</c> on a
    /// transient I/O error rather than propagating, so callers need not
    /// handle <see cref="NetworkInformationException"/> at every call site.
    /// </summary>
    internal static T? TryRead<T>(Func<T?> read)
        where T : class
    {
        if (read is null) throw new ArgumentNullException(nameof(read));
        try
        {
            return read();
        }
        catch (NetworkInformationException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
