#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Field is assigned but its value is never used
#pragma warning disable IDE0060 // Remove unused parameter
#nullable enable annotations

  using System;
  using System.Text.Json;
  using System.Text.Json.Serialization;
  using System.Text.Json.Serialization.Metadata;
  using System.Diagnostics.CodeAnalysis;
  using AOT = System.Text.Json.Serialization;

  [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
  [JsonSerializable(typeof(NodeSecretDocument))]
  [JsonSerializable(typeof(SessionDocument))]
  [JsonSerializable(typeof(EncryptedSecretEnvelope))]
  [JsonSerializable(typeof(DaemonControlRequest))]
  [JsonSerializable(typeof(DaemonControlResponse))]
  [JsonSerializable(typeof(DaemonStatusSnapshot))]
  [JsonSerializable(typeof(DaemonPingSnapshot))]
  [JsonSerializable(typeof(DaemonAclSnapshot))]
  [JsonSerializable(typeof(DaemonNetworkAclSnapshot))]
  [JsonSerializable(typeof(DaemonAclDeviceIdentitySnapshot))]
  [JsonSerializable(typeof(ConnectableDeviceSnapshot))]
  [JsonSerializable(typeof(global::RALRAREX.Networking.NodeConnectionStatusSnapshot))]
  [JsonSerializable(typeof(DaemonTelemetrySnapshot))]
  [JsonSerializable(typeof(DaemonPeerTelemetrySnapshot))]
  [JsonSerializable(typeof(global::System.Collections.Generic.List<AclRuleJsonModel>))]
  [JsonSerializable(typeof(DaemonRuntimePersistedState))]
  [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
  internal partial class TapClientJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
  {
    private JsonTypeInfo<bool>? _Boolean;
    private JsonTypeInfo<bool?>? _NullableBoolean;
    private JsonTypeInfo<double>? _Double;
    private JsonTypeInfo<AclRuleJsonModel>? _AclRuleJsonModel;
    private JsonTypeInfo<global::ConnectableDeviceSnapshot>? _ConnectableDeviceSnapshot;
    private JsonTypeInfo<global::DaemonAclDeviceIdentitySnapshot>? _DaemonAclDeviceIdentitySnapshot;
    private JsonTypeInfo<global::DaemonAclSnapshot>? _DaemonAclSnapshot;
    private JsonTypeInfo<DaemonControlRequest>? _DaemonControlRequest;
    private JsonTypeInfo<DaemonControlResponse>? _DaemonControlResponse;
    private JsonTypeInfo<global::DaemonLoginSnapshot>? _DaemonLoginSnapshot;
    private JsonTypeInfo<global::DaemonMembershipSnapshot>? _DaemonMembershipSnapshot;
    private JsonTypeInfo<global::DaemonNetworkAclSnapshot>? _DaemonNetworkAclSnapshot;
    private JsonTypeInfo<global::DaemonPeerTelemetrySnapshot>? _DaemonPeerTelemetrySnapshot;
    private JsonTypeInfo<global::DaemonPingSnapshot>? _DaemonPingSnapshot;
    private JsonTypeInfo<DaemonRuntimePersistedState>? _DaemonRuntimePersistedState;
    private JsonTypeInfo<global::DaemonShadowSessionInfo>? _DaemonShadowSessionInfo;
    private JsonTypeInfo<global::DaemonShadowSnapshot>? _DaemonShadowSnapshot;
    private JsonTypeInfo<DaemonStatusSnapshot>? _DaemonStatusSnapshot;
    private JsonTypeInfo<global::DaemonTelemetrySnapshot>? _DaemonTelemetrySnapshot;
    private JsonTypeInfo<EncryptedSecretEnvelope>? _EncryptedSecretEnvelope;
    private JsonTypeInfo<global::RALRAREX.Networking.NodeConnectionStatusSnapshot>? _NodeConnectionStatusSnapshot;
    private JsonTypeInfo<NodeSecretDocument>? _NodeSecretDocument;
    private JsonTypeInfo<SessionDocument>? _SessionDocument;
    private JsonTypeInfo<global::System.Collections.Generic.List<AclRuleJsonModel>>? _ListAclRuleJsonModel;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::ConnectableDeviceSnapshot>>? _ListConnectableDeviceSnapshot;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::DaemonAclDeviceIdentitySnapshot>>? _ListDaemonAclDeviceIdentitySnapshot;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::DaemonMembershipSnapshot>>? _ListDaemonMembershipSnapshot;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::DaemonNetworkAclSnapshot>>? _ListDaemonNetworkAclSnapshot;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::DaemonPeerTelemetrySnapshot>>? _ListDaemonPeerTelemetrySnapshot;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::DaemonShadowSessionInfo>>? _ListDaemonShadowSessionInfo;
    private JsonTypeInfo<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>? _ListJsonElement;
    private JsonTypeInfo<global::System.Collections.Generic.List<string>>? _ListString;
    private JsonTypeInfo<global::System.DateTime>? _DateTime;
    private JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
    private JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
    private JsonTypeInfo<global::System.DateTimeOffset?>? _NullableDateTimeOffset;
    private JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
    private JsonTypeInfo<int>? _Int32;
    private JsonTypeInfo<int?>? _NullableInt32;
    private JsonTypeInfo<string>? _String;
    private JsonTypeInfo<uint>? _UInt32;
    private JsonTypeInfo<uint?>? _NullableUInt32;
    private JsonTypeInfo<ulong>? _UInt64;
    private JsonTypeInfo<ulong?>? _NullableUInt64;
    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;

    /// <inheritdoc/>
    public JsonTypeInfo<bool> Boolean
    {
        get => _Boolean ?? (_Boolean = (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
    }

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
        {
            { 
              jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <inheritdoc/>
    public JsonTypeInfo<bool?> NullableBoolean
    {
        get => _NullableBoolean ?? (_NullableBoolean = (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
    }

    private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
        {
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<bool>(options);
            { 
              jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <inheritdoc/>
    public JsonTypeInfo<double> Double
    {
        get => _Double ?? (_Double = (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double)));
    }

    private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
        {
            { 
              jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <inheritdoc/>
    public JsonTypeInfo<AclRuleJsonModel> AclRuleJsonModel
    {
        get => _AclRuleJsonModel ?? (_AclRuleJsonModel = (JsonTypeInfo<AclRuleJsonModel>)Options.GetTypeInfo(typeof(AclRuleJsonModel)));
    }

    private JsonTypeInfo<AclRuleJsonModel> Create_AclRuleJsonModel(JsonSerializerOptions options)
    {
        JsonTypeInfo<AclRuleJsonModel> objectInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<AclRuleJsonModel>(options, out objectInfo))
        {
            JsonObjectInfoValues<AclRuleJsonModel> objectInfoInitialized = new JsonObjectInfoValues<AclRuleJsonModel>
            {
                ObjectCreator = static () => new AclRuleJsonModel(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => AclRuleJsonModelPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = AclRuleJsonModelSerializeHandler
            };

            objectInfo = JsonMetadataServices.CreateObjectInfo<AclRuleJsonModel>(options, objectInfoInitialized);
            objectInfo.NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?);
        }
        objectInfo.OriginatingResolver = this;
        return objectInfo;
    }

    private static JsonPropertyInfo[] AclRuleJsonModelPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[8];

        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Name,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Name = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Name", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Description,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Description = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Description",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Description", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Source,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Source = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Source",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Source", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Destination,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Destination = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Destination",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Destination", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        var info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Ports,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Ports = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Ports",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Ports", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>(options, info4);
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        var info5 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Protocol,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Protocol = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Protocol",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Protocol", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::System.Text.Json.JsonElement>>(options, info5);
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        var info6 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Action,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Action = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Action",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Action", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        var info7 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Enabled,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Enabled = value!,
            IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Enabled", InstanceMemberBindingFlags, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);

        return properties;
    }

    private void AclRuleJsonModelSerializeHandler(Utf8JsonWriter writer, AclRuleJsonModel? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Name, value.Name);
        writer.WriteString(PropName_Description, value.Description);
        writer.WritePropertyName(PropName_Source);
        ListJsonElementSerializeHandler(writer, value.Source);
        writer.WritePropertyName(PropName_Destination);
        ListJsonElementSerializeHandler(writer, value.Destination);
        writer.WritePropertyName(PropName_Ports);
        ListJsonElementSerializeHandler(writer, value.Ports);
        writer.WritePropertyName(PropName_Protocol);
        ListJsonElementSerializeHandler(writer, value.Protocol);
        writer.WriteString(PropName_Action, value.Action);
        writer.WriteBoolean(PropName_Enabled, value.Enabled);
        writer.WriteEndObject();
    }

    /// <inheritdoc/>
    public JsonTypeInfo<global::ConnectableDeviceSnapshot> ConnectableDeviceSnapshot
    {
        get => _ConnectableDeviceSnapshot ?? (_ConnectableDeviceSnapshot = (JsonTypeInfo<global::ConnectableDeviceSnapshot>)Options.GetTypeInfo(typeof(global::ConnectableDeviceSnapshot)));
    }
  }
