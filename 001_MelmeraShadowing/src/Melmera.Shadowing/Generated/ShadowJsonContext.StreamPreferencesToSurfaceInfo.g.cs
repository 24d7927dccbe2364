namespace Melmera.Shadowing
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Collections.Specialized;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Runtime;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    
    public sealed partial class ShadowJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void ShadowStreamHelloSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowStreamHello? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
        
            writer.WriteStartObject();
            writer.WriteNumber(PropName_protocolVersion, value.ProtocolVersion);
            writer.WritePropertyName(PropName_codecs);
            ListStringSerializeHandler(writer, value.Codecs);
            writer.WriteBoolean(PropName_fecSupported, value.FecSupported);
            writer.WriteNumber(PropName_maxWidth, value.MaxWidth);
            writer.WriteNumber(PropName_maxHeight, value.MaxHeight);
            writer.WriteNumber(PropName_desiredFps, value.DesiredFps);
            writer.WriteNumber(PropName_desiredBitrateKbps, value.DesiredBitrateKbps);
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamPreferences> ShadowStreamPreferences
        {
            get => _ShadowStreamPreferences ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamPreferences>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowStreamPreferences));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamPreferences> Create_ShadowStreamPreferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowStreamPreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamPreferences> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowStreamPreferences> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowStreamPreferences>
                {
                    ObjectCreator = static () => new global::Melmera.Shadowing.ShadowStreamPreferences(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ShadowStreamPreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamPreferences).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ShadowStreamPreferencesSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melmera.Shadowing.ShadowStreamPreferences>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShadowStreamPreferencesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
        
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamPreferences),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamPreferences)obj).Preset,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamPreferences)obj).Preset = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Preset",
                JsonPropertyName = "preset",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamPreferences).GetProperty("Preset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
        
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamPreferences),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamPreferences)obj).MaxFps,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamPreferences)obj).MaxFps = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxFps",
                JsonPropertyName = "maxFps",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamPreferences).GetProperty("MaxFps", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
        
            return properties;
        }
        private void ShadowStreamPreferencesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowStreamPreferences? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
        
            writer.WriteStartObject();
            writer.WriteString(PropName_preset, value.Preset);
            writer.WriteNumber(PropName_maxFps, value.MaxFps);
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamStats> ShadowStreamStats
        {
            get => _ShadowStreamStats ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamStats>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowStreamStats));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamStats> Create_ShadowStreamStats(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowStreamStats>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamStats> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowStreamStats> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowStreamStats>
                {
                    ObjectCreator = static () => new global::Melmera.Shadowing.ShadowStreamStats(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ShadowStreamStatsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ShadowStreamStatsSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melmera.Shadowing.ShadowStreamStats>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShadowStreamStatsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];
        
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FramesDecoded,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FramesDecoded = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FramesDecoded",
                JsonPropertyName = "framesDecoded",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("FramesDecoded", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
        
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FramesDropped,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FramesDropped = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FramesDropped",
                JsonPropertyName = "framesDropped",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("FramesDropped", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
        
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FragmentsLost,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FragmentsLost = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FragmentsLost",
                JsonPropertyName = "fragmentsLost",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("FragmentsLost", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
        
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FragmentsReceived,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FragmentsReceived = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FragmentsReceived",
                JsonPropertyName = "fragmentsReceived",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("FragmentsReceived", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);
        
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FragmentsRecovered,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).FragmentsRecovered = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FragmentsRecovered",
                JsonPropertyName = "fragmentsRecovered",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("FragmentsRecovered", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
        
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).RttMs,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).RttMs = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RttMs",
                JsonPropertyName = "rttMs",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("RttMs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);
        
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowStreamStats),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowStreamStats)obj).QueueDepth,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowStreamStats)obj).QueueDepth = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QueueDepth",
                JsonPropertyName = "queueDepth",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowStreamStats).GetProperty("QueueDepth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);
        
            return properties;
        }
        private void ShadowStreamStatsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowStreamStats? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
        
            writer.WriteStartObject();
            writer.WriteNumber(PropName_framesDecoded, value.FramesDecoded);
            writer.WriteNumber(PropName_framesDropped, value.FramesDropped);
            writer.WriteNumber(PropName_fragmentsLost, value.FragmentsLost);
            writer.WriteNumber(PropName_fragmentsReceived, value.FragmentsReceived);
            writer.WriteNumber(PropName_fragmentsRecovered, value.FragmentsRecovered);
            writer.WriteNumber(PropName_rttMs, value.RttMs);
            writer.WriteNumber(PropName_queueDepth, value.QueueDepth);
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSurfaceInfo> ShadowSurfaceInfo
        {
            get => _ShadowSurfaceInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSurfaceInfo>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowSurfaceInfo));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSurfaceInfo> Create_ShadowSurfaceInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowSurfaceInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSurfaceInfo> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowSurfaceInfo> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowSurfaceInfo>
                {
                    ObjectCreator = static () => new global::Melmera.Shadowing.ShadowSurfaceInfo(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ShadowSurfaceInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowSurfaceInfo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ShadowSurfaceInfoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melmera.Shadowing.ShadowSurfaceInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
