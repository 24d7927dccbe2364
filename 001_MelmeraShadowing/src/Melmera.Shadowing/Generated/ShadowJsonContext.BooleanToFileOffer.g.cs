#pragma warning disable CS8669
#nullable disable annotations

namespace Melmera.Shadowing
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowListSessionsRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowListSessionsResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowSessionInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStartRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStartAccepted))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStartDenied))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowConsentPending))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStop))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowKeyframeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowHeartbeat))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStreamHello))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStreamConfig))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStreamStats))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowIdrRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowSasRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowHostNotice))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowSurfaceInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowMonitorInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowSelectMonitor))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowStreamPreferences))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowChatMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowLockKeyState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowFileOffer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Melmera.Shadowing.ShadowFileTransferStatus))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    public sealed partial class ShadowJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> _NullableBoolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<byte> _Byte;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowChatMessage> _ShadowChatMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowConsentPending> _ShadowConsentPending;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileOffer> _ShadowFileOffer;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileTransferStatus> _ShadowFileTransferStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowHeartbeat> _ShadowHeartbeat;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowHostNotice> _ShadowHostNotice;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowIdrRequest> _ShadowIdrRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowKeyframeRequest> _ShadowKeyframeRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowListSessionsRequest> _ShadowListSessionsRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowListSessionsResponse> _ShadowListSessionsResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowLockKeyState> _ShadowLockKeyState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowMonitorInfo> _ShadowMonitorInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSasRequest> _ShadowSasRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSelectMonitor> _ShadowSelectMonitor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSessionInfo> _ShadowSessionInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStartAccepted> _ShadowStartAccepted;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStartDenied> _ShadowStartDenied;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStartRequest> _ShadowStartRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStop> _ShadowStop;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamConfig> _ShadowStreamConfig;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamHello> _ShadowStreamHello;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamPreferences> _ShadowStreamPreferences;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowStreamStats> _ShadowStreamStats;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowSurfaceInfo> _ShadowSurfaceInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Melmera.Shadowing.ShadowMonitorInfo>> _ListShadowMonitorInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Melmera.Shadowing.ShadowSessionInfo>> _ListShadowSessionInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> _ListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> _UInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint?> _NullableUInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> _UInt64;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
            global::System.Reflection.BindingFlags.Public |
            global::System.Reflection.BindingFlags.NonPublic |
            global::System.Reflection.BindingFlags.Instance;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<byte> Byte
        {
            get => _Byte ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<byte>)Options.GetTypeInfo(typeof(byte));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<byte> Create_Byte(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<byte>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<byte> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<byte>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.ByteConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowChatMessage> ShadowChatMessage
        {
            get => _ShadowChatMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowChatMessage>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowChatMessage));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowChatMessage> Create_ShadowChatMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowChatMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowChatMessage> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowChatMessage>
                {
                    ObjectCreator = () => new global::Melmera.Shadowing.ShadowChatMessage(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ShadowChatMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Melmera.Shadowing.ShadowChatMessage).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ShadowChatMessageSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melmera.Shadowing.ShadowChatMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShadowChatMessagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowChatMessage),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowChatMessage)obj).Text,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowChatMessage)obj).Text = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = "text",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowChatMessage).GetProperty("Text", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowChatMessage),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowChatMessage)obj).SentAtMs,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowChatMessage)obj).SentAtMs = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SentAtMs",
                JsonPropertyName = "sentAtMs",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowChatMessage).GetProperty("SentAtMs", InstanceMemberBindingFlags, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            return properties;
        }
        private void ShadowChatMessageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowChatMessage? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_text, value.Text);

            writer.WriteNumber(PropName_sentAtMs, value.SentAtMs);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowConsentPending> ShadowConsentPending
        {
            get => _ShadowConsentPending ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowConsentPending>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowConsentPending));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowConsentPending> Create_ShadowConsentPending(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowConsentPending>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowConsentPending> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowConsentPending>
                {
                    ObjectCreator = () => new global::Melmera.Shadowing.ShadowConsentPending(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ShadowConsentPendingPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Melmera.Shadowing.ShadowConsentPending).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ShadowConsentPendingSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melmera.Shadowing.ShadowConsentPending>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShadowConsentPendingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowConsentPending),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowConsentPending)obj).RequestId,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowConsentPending)obj).RequestId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequestId",
                JsonPropertyName = "requestId",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowConsentPending).GetProperty("RequestId", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }
        private void ShadowConsentPendingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowConsentPending? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_requestId, value.RequestId);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileOffer> ShadowFileOffer
        {
            get => _ShadowFileOffer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileOffer>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowFileOffer));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileOffer> Create_ShadowFileOffer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melmera.Shadowing.ShadowFileOffer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileOffer> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melmera.Shadowing.ShadowFileOffer>
                {
                    ObjectCreator = () => new global::Melmera.Shadowing.ShadowFileOffer(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ShadowFileOfferPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Melmera.Shadowing.ShadowFileOffer).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ShadowFileOfferSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melmera.Shadowing.ShadowFileOffer>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShadowFileOfferPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileOffer),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowFileOffer)obj).TransferId,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileOffer)obj).TransferId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TransferId",
                JsonPropertyName = "transferId",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileOffer).GetProperty("TransferId", InstanceMemberBindingFlags, binder: null, typeof(uint), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileOffer),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowFileOffer)obj).Name,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileOffer)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileOffer).GetProperty("Name", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melmera.Shadowing.ShadowFileOffer),
                Converter = null,
                Getter = static obj => ((global::Melmera.Shadowing.ShadowFileOffer)obj).Size,
                Setter = static (obj, value) => ((global::Melmera.Shadowing.ShadowFileOffer)obj).Size = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = "size",
                AttributeProviderFactory = static () => typeof(global::Melmera.Shadowing.ShadowFileOffer).GetProperty("Size", InstanceMemberBindingFlags, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            return properties;
        }
        private void ShadowFileOfferSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Melmera.Shadowing.ShadowFileOffer? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_transferId, value.TransferId);

            writer.WriteString(PropName_name, value.Name);

            writer.WriteNumber(PropName_size, value.Size);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileTransferStatus> ShadowFileTransferStatus
        {
            get => _ShadowFileTransferStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melmera.Shadowing.ShadowFileTransferStatus>)Options.GetTypeInfo(typeof(global::Melmera.Shadowing.ShadowFileTransferStatus));
        }
    }
}
