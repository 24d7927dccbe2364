/*
 * Plain data classes for JSON control bodies, each property bound to an explicit camelCase wire
 * name, so renaming a C# property leaves the wire format unchanged. None holds logic beyond
 * defaults.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melmera.Shadowing;

public sealed class ShadowKeyframeRequest
{
    [JsonPropertyName("shadowSessionId")]
    public ulong ShadowSessionId { get; set; }
}

public sealed class ShadowSurfaceInfo
{
    public const int MaxMonitors = 16;

    [JsonPropertyName("surfaceEpoch")]
    public uint SurfaceEpoch { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("originX")]
    public int OriginX { get; set; }

    [JsonPropertyName("originY")]
    public int OriginY { get; set; }

    [JsonPropertyName("selected")]
    public int Selected { get; set; }

    [JsonPropertyName("backend")]
    public byte Backend { get; set; }

    /// <summary>
    /// Starts as an empty list, so a body without monitors yields an empty collection.
    /// </summary>
    [JsonPropertyName("monitors")]
    public List<ShadowMonitorInfo> Monitors { get; set; } = new();
}

public sealed class ShadowStreamPreferences
{
    [JsonPropertyName("maxFps")]
    public int MaxFps { get; set; }

    /// <summary>
    /// Defaults to auto when the body omits preset; an omitted maxFps stays 0.
    /// </summary>
    [JsonPropertyName("preset")]
    public string Preset { get; set; } = "auto";
}

public sealed class ShadowLockKeyState
{
    [JsonPropertyName("caps")]
    public bool Caps { get; set; }

    [JsonPropertyName("num")]
    public bool Num { get; set; }

    [JsonPropertyName("scroll")]
    public bool Scroll { get; set; }
}

public sealed class ShadowSasRequest
{
    [JsonPropertyName("shadowSessionId")]
    public ulong ShadowSessionId { get; set; }
}
