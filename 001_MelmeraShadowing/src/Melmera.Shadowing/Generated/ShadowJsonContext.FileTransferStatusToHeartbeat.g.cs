namespace Melmera.Shadowing;

public sealed partial class ShadowJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileTransferStatus> Create_ShadowFileTransferStatus(global::System.Text.Json.JsonSerializerOptions options)
    {

        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowFileTransferStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileTransferStatus> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowFileTransferStatus> objectInfo = new()
            {
                ObjectCreator = static () => new global::Melmera.Shadowing.ShadowFileTransferStatus(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ShadowFileTransferStatusPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileTransferStatus).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = ShadowFileTransferStatusSerializeHandler
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShadowFileTransferStatusPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        var info0Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileTransferStatus),
            Converter = null,
            Getter = static obj => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).TransferId,
            Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).TransferId = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "TransferId",
            JsonPropertyName = "transferId",
            AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileTransferStatus).GetProperty("TransferId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(uint), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info0Values);

        var info1Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileTransferStatus),
            Converter = null,
            Getter = static obj => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).State,
            Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).State = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "State",
            JsonPropertyName = "state",
            AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileTransferStatus).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1Values);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileTransferStatus),
            Converter = null,
            Getter = static obj => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).BytesReceived,
            Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).BytesReceived = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "BytesReceived",
            JsonPropertyName = "bytesReceived",
            AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileTransferStatus).GetProperty("BytesReceived", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2Values);

        var info3Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileTransferStatus),
            Converter = null,
            Getter = static obj => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).Reason,
            Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).Reason = value,
            IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Reason",
            JsonPropertyName = "reason",
            AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileTransferStatus).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3Values);

        var info4Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileTransferStatus),
            Converter = null,
            Getter = static obj => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).NextChunk,
            Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileTransferStatus)obj).NextChunk = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "NextChunk",
            JsonPropertyName = "nextChunk",
            AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileTransferStatus).GetProperty("NextChunk", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(uint), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info4Values);

        return properties;
    }

    private void ShadowFileTransferStatusSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowFileTransferStatus? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_transferId, value.TransferId);
        writer.WriteString(PropName_state, value.State);
        writer.WriteNumber(PropName_bytesReceived, value.BytesReceived);
        global::System.String? __value_Reason = value.Reason;
        if (__value_Reason != null)
        {
            writer.WriteString(PropName_reason, __value_Reason);
        }

        writer.WriteNumber(PropName_nextChunk, value.NextChunk);
        writer.WriteEndObject();
    }
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowHeartbeat> ShadowHeartbeat => _ShadowHeartbeat ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowHeartbeat>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowHeartbeat));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowHeartbeat> Create_ShadowHeartbeat(global::System.Text.Json.JsonSerializerOptions options)
    {

        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowHeartbeat>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowHeartbeat> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowHeartbeat> objectInfo = new()
            {
                ObjectCreator = static () => new global::Melmera.Shadowing.ShadowHeartbeat(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ShadowHeartbeatPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowHeartbeat).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = ShadowHeartbeatSerializeHandler
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

}
