using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using RALRAREX.Networking;

namespace Melmera.Daemon;

internal partial class TapClientJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<EncryptedSecretEnvelope> Create_EncryptedSecretEnvelope(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<EncryptedSecretEnvelope>(options, out JsonTypeInfo<EncryptedSecretEnvelope> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<EncryptedSecretEnvelope>
            {
                ObjectWithParameterizedConstructorCreator = static args => new EncryptedSecretEnvelope() { Version = (int)args[0], Encryption = (string)args[1], PayloadBase64 = (string)args[2] },
                PropertyMetadataInitializer = _ => EncryptedSecretEnvelopePropInit(options),
                ConstructorParameterMetadataInitializer = EncryptedSecretEnvelopeCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(EncryptedSecretEnvelope).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                SerializeHandler = EncryptedSecretEnvelopeSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<EncryptedSecretEnvelope>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] EncryptedSecretEnvelopePropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[]
        {
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EncryptedSecretEnvelope),
                Converter = null,
                Getter = static obj => ((EncryptedSecretEnvelope)obj).Version,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EncryptedSecretEnvelope).GetProperty("Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EncryptedSecretEnvelope),
                Converter = null,
                Getter = static obj => ((EncryptedSecretEnvelope)obj).Encryption,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Encryption",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EncryptedSecretEnvelope).GetProperty("Encryption", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EncryptedSecretEnvelope),
                Converter = null,
                Getter = static obj => ((EncryptedSecretEnvelope)obj).PayloadBase64,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PayloadBase64",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EncryptedSecretEnvelope).GetProperty("PayloadBase64", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
        };

        properties[0].IsRequired = true;
        properties[1].IsRequired = true;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        properties[2].IsRequired = true;
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        return properties;
    }

    private void EncryptedSecretEnvelopeSerializeHandler(Utf8JsonWriter writer, EncryptedSecretEnvelope? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteNumber(PropName_Version, value.Version);
        writer.WriteString(PropName_Encryption, value.Encryption);
        writer.WriteString(PropName_PayloadBase64, value.PayloadBase64);
        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] EncryptedSecretEnvelopeCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Version",
            ParameterType = typeof(int),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Encryption",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "PayloadBase64",
            ParameterType = typeof(string),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

    public JsonTypeInfo<NodeConnectionStatusSnapshot> NodeConnectionStatusSnapshot => _NodeConnectionStatusSnapshot ??= (JsonTypeInfo<NodeConnectionStatusSnapshot>)Options.GetTypeInfo(typeof(NodeConnectionStatusSnapshot));

    private JsonTypeInfo<NodeConnectionStatusSnapshot> Create_NodeConnectionStatusSnapshot(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<NodeConnectionStatusSnapshot>(options, out JsonTypeInfo<NodeConnectionStatusSnapshot> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<NodeConnectionStatusSnapshot>
            {
                ObjectWithParameterizedConstructorCreator = static args => new NodeConnectionStatusSnapshot((string)args[0], (string)args[1], (double)args[2]),
                PropertyMetadataInitializer = _ => NodeConnectionStatusSnapshotPropInit(options),
                ConstructorParameterMetadataInitializer = NodeConnectionStatusSnapshotCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(NodeConnectionStatusSnapshot).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(string), typeof(string), typeof(double)], null),
                SerializeHandler = NodeConnectionStatusSnapshotSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<NodeConnectionStatusSnapshot>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] NodeConnectionStatusSnapshotPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[]
        {
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeConnectionStatusSnapshot),
                Converter = null,
                Getter = static obj => ((NodeConnectionStatusSnapshot)obj).State,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = "state",
                AttributeProviderFactory = static () => typeof(NodeConnectionStatusSnapshot).GetProperty("State", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeConnectionStatusSnapshot),
                Converter = null,
                Getter = static obj => ((NodeConnectionStatusSnapshot)obj).Endpoint,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Endpoint",
                JsonPropertyName = "endpoint",
                AttributeProviderFactory = static () => typeof(NodeConnectionStatusSnapshot).GetProperty("Endpoint", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeConnectionStatusSnapshot),
                Converter = null,
                Getter = static obj => ((NodeConnectionStatusSnapshot)obj).RoundTripTimeMilliseconds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RoundTripTimeMilliseconds",
                JsonPropertyName = "roundTripTimeMilliseconds",
                AttributeProviderFactory = static () => typeof(NodeConnectionStatusSnapshot).GetProperty("RoundTripTimeMilliseconds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), Type.EmptyTypes, null)
            }),
        };

        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        return properties;
    }

    private void NodeConnectionStatusSnapshotSerializeHandler(Utf8JsonWriter writer, NodeConnectionStatusSnapshot? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteString(PropName_state, value.State);
        writer.WriteString(PropName_endpoint, value.Endpoint);
        writer.WriteNumber(PropName_roundTripTimeMilliseconds, value.RoundTripTimeMilliseconds);
        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] NodeConnectionStatusSnapshotCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            Name = "State",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Endpoint",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "RoundTripTimeMilliseconds",
            ParameterType = typeof(double),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    };

    public JsonTypeInfo<NodeSecretDocument> NodeSecretDocument => _NodeSecretDocument ??= (JsonTypeInfo<NodeSecretDocument>)Options.GetTypeInfo(typeof(NodeSecretDocument));

    private JsonTypeInfo<NodeSecretDocument> Create_NodeSecretDocument(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<NodeSecretDocument>(options, out JsonTypeInfo<NodeSecretDocument> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<NodeSecretDocument>
            {
                ObjectWithParameterizedConstructorCreator = static args => new NodeSecretDocument() { ControlPlanePrivateKeyBase64 = (string)args[0], ControlPlanePublicKeyBase64 = (string)args[1], RelayPrivateKeyPem = (string)args[2], RelayPublicKeyPem = (string)args[3] },
                PropertyMetadataInitializer = _ => NodeSecretDocumentPropInit(options),
                ConstructorParameterMetadataInitializer = NodeSecretDocumentCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(NodeSecretDocument).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                SerializeHandler = NodeSecretDocumentSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<NodeSecretDocument>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] NodeSecretDocumentPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[]
        {
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeSecretDocument),
                Converter = null,
                Getter = static obj => ((NodeSecretDocument)obj).ControlPlanePrivateKeyBase64,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ControlPlanePrivateKeyBase64",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(NodeSecretDocument).GetProperty("ControlPlanePrivateKeyBase64", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeSecretDocument),
                Converter = null,
                Getter = static obj => ((NodeSecretDocument)obj).ControlPlanePublicKeyBase64,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ControlPlanePublicKeyBase64",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(NodeSecretDocument).GetProperty("ControlPlanePublicKeyBase64", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeSecretDocument),
                Converter = null,
                Getter = static obj => ((NodeSecretDocument)obj).RelayPrivateKeyPem,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelayPrivateKeyPem",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(NodeSecretDocument).GetProperty("RelayPrivateKeyPem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
            JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NodeSecretDocument),
                Converter = null,
                Getter = static obj => ((NodeSecretDocument)obj).RelayPublicKeyPem,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelayPublicKeyPem",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(NodeSecretDocument).GetProperty("RelayPublicKeyPem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            }),
        };

        foreach (var property in properties)
        {
            property.IsRequired = true;
            property.IsGetNullable = false;
            property.IsSetNullable = false;
        }

        return properties;
    }
}
