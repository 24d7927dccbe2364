/*
 * Deserializes a JSON control body through the given source-generated type info, returning false
 * instead of throwing when the body is empty, over MaxControlBodyBytes, malformed or the JSON
 * literal null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Melmera.Shadowing;

public static class ShadowControlBodyDecoder
{
    public const int MaxControlBodyBytes = 4096;

    public static bool TryDecode<T>(ReadOnlyMemory<byte> body, JsonTypeInfo<T> typeInfo, out T value)
        where T : class
    {
        value = null!;
        if (body.Length == 0 || body.Length > MaxControlBodyBytes)
        {
            return false;
        }

        try
        {
            value = JsonSerializer.Deserialize(body.Span, typeInfo)!;
        }
        catch (JsonException)
        {
            return false;
        }

        return value is not null;
    }
}
