/// <summary>
/// Latency measured against a relay node.
/// <see cref="RttMs"/> is the round-trip time in milliseconds.
/// </summary>
internal readonly record struct RelayLatencyMeasurement(double RttMs, DateTime MeasuredAtUtc);
