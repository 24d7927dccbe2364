using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System;
using System.Collections.Generic;

[JsonSerializable(typeof(DaemonControlRequest))]
[JsonSerializable(typeof(DaemonControlResponse))]
[JsonSerializable(typeof(DaemonPingSnapshot))]
[JsonSerializable(typeof(DaemonAclSnapshot))]
[JsonSerializable(typeof(DaemonNetworkAclSnapshot))]
[JsonSerializable(typeof(DaemonAclDeviceIdentitySnapshot))]
[JsonSerializable(typeof(DaemonAclQueryResult))]
[JsonSerializable(typeof(DaemonAclQueryOutput))]
[JsonSerializable(typeof(DaemonStatusSnapshot))]
[JsonSerializable(typeof(DaemonConnectableDeviceSnapshot))]
[JsonSerializable(typeof(DaemonNodeConnectionStatusSnapshot))]
[JsonSerializable(typeof(DaemonNetworkTelemetrySnapshot))]
[JsonSerializable(typeof(DaemonPeerTelemetrySnapshot))]
[JsonSerializable(typeof(List<DaemonConnectableDeviceSnapshot>))]
[JsonSerializable(typeof(List<AclRuleJsonModel>))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
internal partial class MelmeraJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<bool>? _Boolean;
    private JsonTypeInfo<bool?>? _NullableBoolean;
    private JsonTypeInfo<double>? _Double;
    private JsonTypeInfo<AclRuleJsonModel>? _AclRuleJsonModel;
    private JsonTypeInfo<DaemonAclDeviceIdentitySnapshot>? _DaemonAclDeviceIdentitySnapshot;
    private JsonTypeInfo<DaemonAclQueryOutput>? _DaemonAclQueryOutput;
    private JsonTypeInfo<DaemonAclQueryResult>? _DaemonAclQueryResult;
    private JsonTypeInfo<DaemonAclSnapshot>? _DaemonAclSnapshot;
    private JsonTypeInfo<DaemonConnectableDeviceSnapshot>? _DaemonConnectableDeviceSnapshot;
    private JsonTypeInfo<DaemonControlRequest>? _DaemonControlRequest;
    private JsonTypeInfo<DaemonControlResponse>? _DaemonControlResponse;
    private JsonTypeInfo<DaemonLoginSnapshot>? _DaemonLoginSnapshot;
    private JsonTypeInfo<DaemonMembershipSnapshot>? _DaemonMembershipSnapshot;
    private JsonTypeInfo<DaemonNetworkAclSnapshot>? _DaemonNetworkAclSnapshot;
    private JsonTypeInfo<DaemonNetworkTelemetrySnapshot>? _DaemonNetworkTelemetrySnapshot;
    private JsonTypeInfo<DaemonNodeConnectionStatusSnapshot>? _DaemonNodeConnectionStatusSnapshot;
    private JsonTypeInfo<DaemonPeerTelemetrySnapshot>? _DaemonPeerTelemetrySnapshot;
    private JsonTypeInfo<DaemonPingSnapshot>? _DaemonPingSnapshot;
    private JsonTypeInfo<DaemonStatusSnapshot>? _DaemonStatusSnapshot;
    private JsonTypeInfo<List<AclRuleJsonModel>>? _ListAclRuleJsonModel;
    private JsonTypeInfo<List<DaemonAclDeviceIdentitySnapshot>>? _ListDaemonAclDeviceIdentitySnapshot;
    private JsonTypeInfo<List<DaemonConnectableDeviceSnapshot>>? _ListDaemonConnectableDeviceSnapshot;
    private JsonTypeInfo<List<DaemonMembershipSnapshot>>? _ListDaemonMembershipSnapshot;
    private JsonTypeInfo<List<DaemonNetworkAclSnapshot>>? _ListDaemonNetworkAclSnapshot;
    private JsonTypeInfo<List<DaemonPeerTelemetrySnapshot>>? _ListDaemonPeerTelemetrySnapshot;
    private JsonTypeInfo<List<JsonElement>>? _ListJsonElement;
    private JsonTypeInfo<List<string?>?>? _ListString;
    private JsonTypeInfo<DateTimeOffset>? _DateTimeOffset;
    private JsonTypeInfo<DateTimeOffset?>? _NullableDateTimeOffset;
    private JsonTypeInfo<JsonElement>? _JsonElement;
    private JsonTypeInfo<int>? _Int32;
    private JsonTypeInfo<int?>? _NullableInt32;
    private JsonTypeInfo<string?>? _String;

    private const System.Reflection.BindingFlags InstanceMemberBindingFlags =
        System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.Public |
        System.Reflection.BindingFlags.NonPublic;

    public JsonTypeInfo<bool> Boolean =>
        _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> info))
        {
            info = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    public JsonTypeInfo<bool?> NullableBoolean =>
        _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));

    private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> info))
        {
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<bool>(options);
            info = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    public JsonTypeInfo<double> Double =>
        _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

    private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> info))
        {
            info = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    public JsonTypeInfo<AclRuleJsonModel> AclRuleJsonModel =>
        _AclRuleJsonModel ??= (JsonTypeInfo<AclRuleJsonModel>)Options.GetTypeInfo(typeof(AclRuleJsonModel));

    private JsonTypeInfo<AclRuleJsonModel> Create_AclRuleJsonModel(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<AclRuleJsonModel>(options, out JsonTypeInfo<AclRuleJsonModel> info))
        {
            var objectInfo = new JsonObjectInfoValues<AclRuleJsonModel>
            {
                ObjectCreator = static () => new AclRuleJsonModel(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => AclRuleJsonModelPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(AclRuleJsonModel).GetConstructor(InstanceMemberBindingFlags, binder: null, [], null),
                SerializeHandler = AclRuleJsonModelSerializeHandler
            };

            info = JsonMetadataServices.CreateObjectInfo<AclRuleJsonModel>(options, objectInfo);
            info.NumberHandling = null;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private static JsonPropertyInfo[] AclRuleJsonModelPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[8];
        var info0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Name,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = "name",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Name", InstanceMemberBindingFlags, binder: null, typeof(string), [], null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Description,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Description = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Description",
            JsonPropertyName = "description",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Description", InstanceMemberBindingFlags, binder: null, typeof(string), [], null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new JsonPropertyInfoValues<List<JsonElement>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Source,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Source = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Source",
            JsonPropertyName = "source",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Source", InstanceMemberBindingFlags, binder: null, typeof(List<JsonElement>), [], null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<List<JsonElement>?>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new JsonPropertyInfoValues<List<JsonElement>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Destination,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Destination = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Destination",
            JsonPropertyName = "destination",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Destination", InstanceMemberBindingFlags, binder: null, typeof(List<JsonElement>), [], null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<List<JsonElement>?>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        var info4 = new JsonPropertyInfoValues<List<JsonElement>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Ports,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Ports = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Ports",
            JsonPropertyName = "ports",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Ports", InstanceMemberBindingFlags, binder: null, typeof(List<JsonElement>), [], null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<List<JsonElement>?>(options, info4);
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        var info5 = new JsonPropertyInfoValues<List<JsonElement>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Protocol,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Protocol = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Protocol",
            JsonPropertyName = "protocol",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Protocol", InstanceMemberBindingFlags, binder: null, typeof(List<JsonElement>), [], null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<List<JsonElement>?>(options, info5);
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        var info6 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AclRuleJsonModel),
            Converter = null,
            Getter = static obj => ((AclRuleJsonModel)obj).Action,
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Action = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Action",
            JsonPropertyName = "action",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Action", InstanceMemberBindingFlags, binder: null, typeof(string), [], null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);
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
            Setter = static (obj, value) => ((AclRuleJsonModel)obj).Enabled = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = "enabled",
            AttributeProviderFactory = static () => typeof(AclRuleJsonModel).GetProperty("Enabled", InstanceMemberBindingFlags, binder: null, typeof(bool), [], null),
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);

        return properties;
    }

    private void AclRuleJsonModelSerializeHandler(Utf8JsonWriter writer, AclRuleJsonModel? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        writer.WriteString(PropName_name, value.Name);
        writer.WriteString(PropName_description, value.Description);
        writer.WritePropertyName(PropName_source);
        ListJsonElementSerializeHandler(writer, value.Source);
        writer.WritePropertyName(PropName_destination);
        ListJsonElementSerializeHandler(writer, value.Destination);
        writer.WritePropertyName(PropName_ports);
        ListJsonElementSerializeHandler(writer, value.Ports);
        writer.WritePropertyName(PropName_protocol);
        ListJsonElementSerializeHandler(writer, value.Protocol);
        writer.WriteString(PropName_action, value.Action);
        writer.WriteBoolean(PropName_enabled, value.Enabled);

        writer.WriteEndObject();
    }

    public JsonTypeInfo<DaemonAclDeviceIdentitySnapshot> DaemonAclDeviceIdentitySnapshot =>
        _DaemonAclDeviceIdentitySnapshot ??= (JsonTypeInfo<DaemonAclDeviceIdentitySnapshot>)Options.GetTypeInfo(typeof(DaemonAclDeviceIdentitySnapshot));

    private JsonTypeInfo<DaemonAclDeviceIdentitySnapshot> Create_DaemonAclDeviceIdentitySnapshot(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<DaemonAclDeviceIdentitySnapshot>(options, out JsonTypeInfo<DaemonAclDeviceIdentitySnapshot> info))
        {
            var objectInfo = new JsonObjectInfoValues<DaemonAclDeviceIdentitySnapshot>
            {
                ObjectCreator = static () => new DaemonAclDeviceIdentitySnapshot(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => DaemonAclDeviceIdentitySnapshotPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(DaemonAclDeviceIdentitySnapshot).GetConstructor(InstanceMemberBindingFlags, binder: null, [], null),
                SerializeHandler = DaemonAclDeviceIdentitySnapshotSerializeHandler
            };

            info = JsonMetadataServices.CreateObjectInfo<DaemonAclDeviceIdentitySnapshot>(options, objectInfo);
            info.NumberHandling = null;
        }

        info.OriginatingResolver = this;
        return info;
    }
}
