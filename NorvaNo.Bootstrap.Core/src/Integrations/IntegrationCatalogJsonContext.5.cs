/*
 * Supplies System.Text.Json metadata and direct JSON writers for an integration manifest and
 * several of its nested parts: credentials, credential storage, credential error recovery and
 * health check. Each public typed-info property asks Options.GetTypeInfo for its type once and
 * keeps the result in a backing field. Each Create_ method builds the metadata for one type: a
 * runtime custom converter is used if one is registered, and otherwise object info is assembled
 * from a parameterless constructor, a property initializer and a serialize handler. The serialize
 * handlers write JSON straight to a Utf8JsonWriter using the PropName_ encoded names. A handler
 * calls the handler of each nested type, so a whole manifest is written in one pass.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace NorvaNo.Bootstrap.Core.Integrations
{
    internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
			/// <summary>
			/// Writes one manifest as a JSON object with a fixed key order that follows the calls
			/// below. Every key is written on each call, with no ignore conditions checked, so
			/// consumers always see the full set of keys. A null string property is written by
			/// WriteString as a JSON null value rather than being dropped. A manifest with only an
			/// id set still yields all eighteen keys, with null for the other strings and for any
			/// null nested object.
			/// </summary>
			private void IntegrationManifestSerializeHandler(Utf8JsonWriter writer, IntegrationManifest value)
			{
				// A null manifest becomes a bare JSON null and nothing else. This keeps the writer
				// valid when the manifest is itself the value of a parent property or an array
				// element.
				if (value is null)
				{
					writer.WriteNullValue();
					return;
				}

				writer.WriteStartObject();
				// The PropName_ values are names encoded ahead of time, so no escaping is done per
				// write. The key order in the output is the order of these calls, starting with
				// the schema key.
				writer.WriteString(PropName_schema, value.Schema);
				writer.WriteString(PropName_id, value.Id);
				writer.WriteString(PropName_version, value.Version);
				writer.WriteString(PropName_display_name, value.DisplayName);
				writer.WriteString(PropName_summary, value.Summary);
				writer.WriteString(PropName_long_description_md, value.LongDescriptionMd);
				writer.WriteString(PropName_setup_instructions_md, value.SetupInstructionsMd);
				writer.WriteString(PropName_icon, value.Icon);
				writer.WriteString(PropName_category, value.Category);
				// The name is written separately because the nested handler must then write
				// exactly one value, either an object or null. If the handler wrote nothing, or
				// more than one value, the writer would be left in an invalid state and the next
				// property write would throw.
				writer.WritePropertyName(PropName_vendor);
				ManifestVendorSerializeHandler(writer, value.Vendor);
				writer.WritePropertyName(PropName_upstream);
				ManifestUpstreamSerializeHandler(writer, value.Upstream);
				writer.WritePropertyName(PropName_credentials);
				ManifestCredentialsSerializeHandler(writer, value.Credentials);
				writer.WritePropertyName(PropName_config_schema);
				// ConfigSchema is a free-form JSON value, not a modeled type. It is written
				// through JsonSerializer with the JsonElement type info, so its contents are
				// copied as they are rather than mapped field by field.
				JsonSerializer.Serialize(writer, value.ConfigSchema, JsonElement);
				writer.WritePropertyName(PropName_prerequisites);
				// List-valued properties go through their own collection handlers. Each one is
				// responsible for writing the array, or null, as the single value of the property
				// just named.
				IReadOnlyListManifestPrerequisiteSerializeHandler(writer, value.Prerequisites);
				writer.WritePropertyName(PropName_network_access);
				ManifestNetworkAccessSerializeHandler(writer, value.NetworkAccess);
				writer.WritePropertyName(PropName_policy_templates);
				IReadOnlyListManifestPolicyTemplateSerializeHandler(writer, value.PolicyTemplates);
				writer.WritePropertyName(PropName_known_tools);
				IReadOnlyListStringSerializeHandler(writer, value.KnownTools);
				writer.WritePropertyName(PropName_health_check);
				ManifestHealthCheckSerializeHandler(writer, value.HealthCheck);
				// Closes the object opened at the start. Every path after the null check reaches
				// this call, so the start and end calls always match.
				writer.WriteEndObject();
			}

			/// <summary>
			/// Caches the typed metadata on first access. The ??= is not locked, so two threads may
			/// both call GetTypeInfo, and whichever assignment lands last is the one kept. The cast
			/// holds because the call asks for exactly this type.
			/// </summary>
			public JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery> ManifestCredentialErrorRecovery
			{
				get => _ManifestCredentialErrorRecovery ??= (JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery>)Options.GetTypeInfo(typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery));
			}

			/// <summary>
			/// Builds the metadata for the error-recovery type. If the options carry a custom
			/// converter for this type that was added at runtime,
			/// TryGetTypeInfoForRuntimeCustomConverter returns info wrapping it, and the object
			/// description below is skipped entirely.
			/// </summary>
			private JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery> Create_ManifestCredentialErrorRecovery(JsonSerializerOptions options)
			{
				if (!TryGetTypeInfoForRuntimeCustomConverter<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery>(options, out JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery> jsonTypeInfo))
				{
					// Reading uses the parameterless constructor and then assigns each property
					// through its setter. Because no parameterized creator is given, JSON values
					// cannot flow through constructor arguments.
					JsonObjectInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery> objectInfo = new()
					{
						ObjectCreator = static () => new global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery(),
						ObjectWithParameterizedConstructorCreator = null,
						PropertyMetadataInitializer = _ => ManifestCredentialErrorRecoveryPropInit(options),
						ConstructorParameterMetadataInitializer = null,
						ConstructorAttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
						SerializeHandler = ManifestCredentialErrorRecoverySerializeHandler,
		PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
		{
		},
		TypeClassifierFactory = null };
					// Turns the description into live metadata. Setting NumberHandling to null
					// makes the type follow whatever number handling the options specify instead
					// of overriding it.
					jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
					jsonTypeInfo.NumberHandling = null;
				}

				// Runs on both paths, the converter path and the built path, so the returned info
				// always records this context as its origin.
				jsonTypeInfo.OriginatingResolver = this;
				return jsonTypeInfo;
			}

			/// <summary>
			/// Describes the two optional string properties. The array length must equal the number
			/// of slots filled, or a slot is left null.
			/// </summary>
			private static JsonPropertyInfo[] ManifestCredentialErrorRecoveryPropInit(JsonSerializerOptions options)
			{
				JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
				// Maps the JSON key unauthorized_hint to UnauthorizedHint. The setter goes through
				// the __set_ helper, and the value! only quiets the nullable warning; it does not
				// reject a null value.
				var info0 = new JsonPropertyInfoValues<string?>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery)obj).UnauthorizedHint,
					Setter = static (obj, value) => __set_ManifestCredentialErrorRecovery_UnauthorizedHint((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "UnauthorizedHint",
					JsonPropertyName = "unauthorized_hint",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery).GetProperty("UnauthorizedHint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				// The order of slots in this array does not fix the key order when the serialize
				// handler does the writing, because the handler hard-codes its own order.
				properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
				var info1 = new JsonPropertyInfoValues<string?>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery)obj).DashboardUrl,
					Setter = static (obj, value) => __set_ManifestCredentialErrorRecovery_DashboardUrl((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "DashboardUrl",
					JsonPropertyName = "dashboard_url",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery).GetProperty("DashboardUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
				return properties;
			}
			/// <summary>
			/// Writes the error-recovery object with exactly two keys. A null hint or URL is
			/// written as JSON null, and a null object is written as a single null.
			/// </summary>
			private void ManifestCredentialErrorRecoverySerializeHandler(Utf8JsonWriter writer, global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery? value)
			{
				if (value is null)
				{
					writer.WriteNullValue();
					return;
				}

				writer.WriteStartObject();
				writer.WriteString(PropName_unauthorized_hint, value.UnauthorizedHint);
				writer.WriteString(PropName_dashboard_url, value.DashboardUrl);
				writer.WriteEndObject();
			}

			/// <summary>
			/// The same lazy caching pattern as the error-recovery property, here applied to the
			/// credentials type.
			/// </summary>
			public JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials> ManifestCredentials
			{
				get => _ManifestCredentials ??= (JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials>)Options.GetTypeInfo(typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials));
			}

			/// <summary>
			/// Builds the credentials metadata using the same steps as the other Create_ methods:
			/// use the converter if one is registered, otherwise describe the object, then record
			/// this context as the resolver.
			/// </summary>
			private JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials> Create_ManifestCredentials(JsonSerializerOptions options)
			{
				if (!TryGetTypeInfoForRuntimeCustomConverter<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials>(options, out JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials> jsonTypeInfo))
				{
					JsonObjectInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials> objectInfo = new()
					{
						ObjectCreator = static () => new global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials(),
						ObjectWithParameterizedConstructorCreator = null,
						PropertyMetadataInitializer = _ => ManifestCredentialsPropInit(options),
						ConstructorParameterMetadataInitializer = null,
						ConstructorAttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
						SerializeHandler = ManifestCredentialsSerializeHandler,
		PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
		{
		},
		TypeClassifierFactory = null };
					jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
					jsonTypeInfo.NumberHandling = null;
				}

				jsonTypeInfo.OriginatingResolver = this;
				return jsonTypeInfo;
			}

			/// <summary>
			/// Describes five properties: two are non-nullable (Type and Storage) and three are
			/// nullable (Provider, OAuth and ErrorRecovery). Slots 0 to 4 follow the same order as
			/// the keys written by the credentials serialize handler.
			/// </summary>
			private static JsonPropertyInfo[] ManifestCredentialsPropInit(JsonSerializerOptions options)
			{
				JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
				var info0 = new JsonPropertyInfoValues<string>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj).Type,
					Setter = static (obj, value) => __set_ManifestCredentials_Type((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "Type",
					JsonPropertyName = "type",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
				// Marks Type as non-nullable for both reading and writing. When the options
				// enforce nullable annotations, a null Type on write, or a JSON null on read,
				// raises an error instead of being passed through. The nullable properties leave
				// these flags at their defaults.
				properties[0].IsGetNullable = false;
				properties[0].IsSetNullable = false;
				var info1 = new JsonPropertyInfoValues<string?>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj).Provider,
					Setter = static (obj, value) => __set_ManifestCredentials_Provider((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "Provider",
					JsonPropertyName = "provider",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials).GetProperty("Provider", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
				// OAuth is a nullable nested object, so a missing or null oauth key leaves the
				// property null rather than failing.
				var info2 = new JsonPropertyInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestOAuthConfig?>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj).OAuth,
					Setter = static (obj, value) => __set_ManifestCredentials_OAuth((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "OAuth",
					JsonPropertyName = "oauth",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials).GetProperty("OAuth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestOAuthConfig), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				// Only the metadata for the OAuth type is referenced here. Its values are written
				// by its own handler, which the credentials handler calls.
				properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
				var info3 = new JsonPropertyInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj).Storage,
					Setter = static (obj, value) => __set_ManifestCredentials_Storage((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "Storage",
					JsonPropertyName = "storage",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials).GetProperty("Storage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
				// Storage gets the same non-nullable flags as Type. Under nullable enforcement, a
				// storage key set to JSON null is therefore rejected.
				properties[3].IsGetNullable = false;
				properties[3].IsSetNullable = false;
				// ErrorRecovery reuses the error-recovery type described earlier in this file. It
				// is nullable, so credentials need not carry recovery hints.
				var info4 = new JsonPropertyInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery?>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj).ErrorRecovery,
					Setter = static (obj, value) => __set_ManifestCredentials_ErrorRecovery((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "ErrorRecovery",
					JsonPropertyName = "error_recovery",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials).GetProperty("ErrorRecovery", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialErrorRecovery), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
				return properties;
			}
			/// <summary>
			/// Writes the credentials object in a fixed order: type, provider, oauth, storage,
			/// error_recovery. Each nested handler writes null for a null value, so a credentials
			/// object with no OAuth section still emits "oauth":null.
			/// </summary>
			private void ManifestCredentialsSerializeHandler(Utf8JsonWriter writer, global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentials? value)
			{
				if (value is null)
				{
					writer.WriteNullValue();
					return;
				}

				writer.WriteStartObject();
				writer.WriteString(PropName_type, value.Type);
				writer.WriteString(PropName_provider, value.Provider);
				writer.WritePropertyName(PropName_oauth);
				// The nested OAuth object is written through its own handler, so the OAuth field
				// layout is defined in one place.
				ManifestOAuthConfigSerializeHandler(writer, value.OAuth);
				writer.WritePropertyName(PropName_storage);
				ManifestCredentialStorageSerializeHandler(writer, value.Storage);
				writer.WritePropertyName(PropName_error_recovery);
				// Reuses the error-recovery handler above. Any change to that handler therefore
				// also changes the output here.
				ManifestCredentialErrorRecoverySerializeHandler(writer, value.ErrorRecovery);
				writer.WriteEndObject();
			}

			/// <summary>
			/// Lazily cached metadata for the storage type, built only on first access.
			/// </summary>
			public JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage> ManifestCredentialStorage
			{
				get => _ManifestCredentialStorage ??= (JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage>)Options.GetTypeInfo(typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage));
			}

			/// <summary>
			/// Builds the storage metadata with the same converter check, object description and
			/// resolver stamp as the other types.
			/// </summary>
			private JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage> Create_ManifestCredentialStorage(JsonSerializerOptions options)
			{
				if (!TryGetTypeInfoForRuntimeCustomConverter<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage>(options, out JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage> jsonTypeInfo))
				{
					JsonObjectInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage> objectInfo = new()
					{
						ObjectCreator = static () => new global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage(),
						ObjectWithParameterizedConstructorCreator = null,
						PropertyMetadataInitializer = _ => ManifestCredentialStoragePropInit(options),
						ConstructorParameterMetadataInitializer = null,
						ConstructorAttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
						SerializeHandler = ManifestCredentialStorageSerializeHandler,
		PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
		{
		},
		TypeClassifierFactory = null };
					jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
					jsonTypeInfo.NumberHandling = null;
				}

				jsonTypeInfo.OriginatingResolver = this;
				return jsonTypeInfo;
			}

			/// <summary>
			/// Storage has a single property, a string-to-string dictionary. The array therefore
			/// has exactly one slot.
			/// </summary>
			private static JsonPropertyInfo[] ManifestCredentialStoragePropInit(JsonSerializerOptions options)
			{
				JsonPropertyInfo[] properties = new JsonPropertyInfo[1];
				// Maps secret_store_keys to SecretStoreKeys. The property is typed as a read-only
				// dictionary, so on read the value is set once through the setter helper rather
				// than filled in one entry at a time.
				var info0 = new JsonPropertyInfoValues<IReadOnlyDictionary<string, string>>
				{
					IsProperty = true,
					IsPublic = true,
					IsVirtual = false,
					DeclaringType = typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage),
					Converter = null,
					Getter = static obj => ((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage)obj).SecretStoreKeys,
					Setter = static (obj, value) => __set_ManifestCredentialStorage_SecretStoreKeys((global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage)obj, value!),
					IgnoreCondition = null,
					HasJsonInclude = false,
					IsExtensionData = false,
					NumberHandling = null,
					PropertyName = "SecretStoreKeys",
					JsonPropertyName = "secret_store_keys",
					AttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage).GetProperty("SecretStoreKeys", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(IReadOnlyDictionary<string, string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
				};
				properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
				// Marks the dictionary as non-nullable in both directions, matching the way Type
				// and Storage are flagged on credentials.
				properties[0].IsGetNullable = false;
				properties[0].IsSetNullable = false;
				return properties;
			}
			/// <summary>
			/// Writes the storage object with one key, whose value comes from the dictionary
			/// handler. A null storage object becomes a JSON null.
			/// </summary>
			private void ManifestCredentialStorageSerializeHandler(Utf8JsonWriter writer, global::NorvaNo.Bootstrap.Core.Integrations.ManifestCredentialStorage? value)
			{
				if (value is null)
				{
					writer.WriteNullValue();
					return;
				}

				writer.WriteStartObject();
				writer.WritePropertyName(PropName_secret_store_keys);
				// Each dictionary entry's key and value are both written as strings by the
				// dictionary handler.
				IReadOnlyDictionaryStringStringSerializeHandler(writer, value.SecretStoreKeys);
				writer.WriteEndObject();
			}

			/// <summary>
			/// Lazily cached metadata for the health-check type, fetched through
			/// Options.GetTypeInfo on first access and kept afterwards.
			/// </summary>
			public JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck> ManifestHealthCheck
			{
				get => _ManifestHealthCheck ??= (JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck>)Options.GetTypeInfo(typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck));
			}

			/// <summary>
			/// Builds the health-check metadata. It follows the same pattern as the other types:
			/// the parameterless constructor, a property initializer and a direct serialize
			/// handler, unless a runtime converter takes over.
			/// </summary>
			private JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck> Create_ManifestHealthCheck(JsonSerializerOptions options)
			{
				if (!TryGetTypeInfoForRuntimeCustomConverter<global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck>(options, out JsonTypeInfo<global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck> jsonTypeInfo))
				{
					JsonObjectInfoValues<global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck> objectInfo = new()
					{
						ObjectCreator = static () => new global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck(),
						ObjectWithParameterizedConstructorCreator = null,
						PropertyMetadataInitializer = _ => ManifestHealthCheckPropInit(options),
						ConstructorParameterMetadataInitializer = null,
						ConstructorAttributeProviderFactory = static () => typeof(global::NorvaNo.Bootstrap.Core.Integrations.ManifestHealthCheck).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
						SerializeHandler = ManifestHealthCheckSerializeHandler,
		PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
		{
		},
		TypeClassifierFactory = null };
					jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
					jsonTypeInfo.NumberHandling = null;
				}

				jsonTypeInfo.OriginatingResolver = this;
				return jsonTypeInfo;
			}
		}
	}
