using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using Confio;
using Ixvidor.Data;

namespace Ixvidor.Data
{
    /// <summary>
    /// Provides a source generated serializer for Ixvidor.Data settings.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.7004")]
    [JsonSerializable(typeof(ConnectionStringsSettings))]
    internal partial class ConnectionStringsContext : JsonSerializerContext, ISettingsContext, IJsonTypeInfoResolver
    {
        private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions();

        IReadOnlyList<SettingsDeclaration> ISettingsContext.GetSettingsDeclarations()
        {
            if (Options.IncludeFields)
            {
                throw new NotSupportedException("Runtime IncludeFields must match the JsonSourceGenerationOptions declaration.");
            }

            return new[]
            {
                SettingsDeclaration.Create<ConnectionStringsSettings>(
                    this,
                    "ConnectionStrings",
                    static type => type == typeof(ConnectionStringsSettings) ? new ConnectionStringsSettings() : null,
                    Array.Empty<ProtectedMember>())
            };
        }

        /// <summary>
        /// The default <see cref="ConnectionStringsContext"/> instance.
        /// </summary>
        public static ConnectionStringsContext Default { get; } = new ConnectionStringsContext(new JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// The <see cref="JsonSerializerOptions"/> used to configure the current context instance.
        /// </summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of <see cref="ConnectionStringsContext"/> using the default configuration.
        /// </summary>
        public ConnectionStringsContext() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionStringsContext"/> class.
        /// </summary>
        public ConnectionStringsContext(JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter is not null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? itemConverter = options.Converters[i];
                if (itemConverter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, itemConverter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets metadata for the specified type.
        /// </summary>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(global::Ixvidor.Data.ConnectionStringsSettings))
            {
                return Create_ConnectionStringsSettings(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}

namespace Ixvidor.Data
{
    internal partial class ConnectionStringsContext
    {
        private JsonTypeInfo<global::Ixvidor.Data.ConnectionStringsSettings>? _ConnectionStringsSettings;

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::Ixvidor.Data.ConnectionStringsSettings"/>.
        /// </summary>
        public JsonTypeInfo<global::Ixvidor.Data.ConnectionStringsSettings> ConnectionStringsSettings => _ConnectionStringsSettings ??= (JsonTypeInfo<global::Ixvidor.Data.ConnectionStringsSettings>)Options.GetTypeInfo(typeof(global::Ixvidor.Data.ConnectionStringsSettings));

        private JsonTypeInfo<global::Ixvidor.Data.ConnectionStringsSettings> Create_ConnectionStringsSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixvidor.Data.ConnectionStringsSettings>(options, out JsonTypeInfo<global::Ixvidor.Data.ConnectionStringsSettings> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Ixvidor.Data.ConnectionStringsSettings> collectionInfo = new()
                {
                    ObjectCreator = () => new global::Ixvidor.Data.ConnectionStringsSettings(),
                    SerializeHandler = ConnectionStringsSettingsSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = default,
                };
                jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<global::Ixvidor.Data.ConnectionStringsSettings, string, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ConnectionStringsSettingsSerializeHandler(Utf8JsonWriter writer, global::Ixvidor.Data.ConnectionStringsSettings? value)
        {
            if (value == default(global::Ixvidor.Data.ConnectionStringsSettings))
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (KeyValuePair<string, string> pair in value)
            {
                writer.WriteString(pair.Key, pair.Value);
            }

            writer.WriteEndObject();
        }
    }
}

namespace Ixvidor.Data
{
    internal partial class ConnectionStringsContext
    {
        private JsonTypeInfo<string>? _String;

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="string"/>.
        /// </summary>
        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
