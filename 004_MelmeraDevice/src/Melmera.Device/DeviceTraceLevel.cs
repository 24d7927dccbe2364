namespace Melmera.Device;

/// <summary>
/// Severity levels for device diagnostics.
/// </summary>
public enum DeviceTraceLevel
{
    /// <summary>
    /// Ordered least to most severe: Trace is 0, Error is 4.
    /// </summary>
    Trace,
    Debug,
    Info,
    Warning,
    Error,
}
