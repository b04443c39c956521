/*
 * Defines the records that map the local fast path state to and from JSON, using snake_case
 * property names given by JsonPropertyName attributes. Several of the imported namespaces go
 * unused by these two records.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;

namespace NorvaNo.Bootstrap.Core.LocalModels
{
    /// <summary>
    /// The properties are init-only, so a changed state is a new instance, for example made with a
    /// with expression. A fresh instance has Version 1, Status "pending" and null everywhere else.
    /// </summary>
    public sealed record LocalFastPathStateFile
    {
        /// <summary>
        /// Nothing assigns this constant to Schema, so Schema stays null unless a caller sets it.
        /// </summary>
        public const string SchemaUrl = "https://fastpath.example/schemas/local-fast-path/v1.json";

        [JsonPropertyName("schema")]
        public string? Schema { get; init; }

        [JsonPropertyName("version")]
        public int Version { get; init; } = 1;

        [JsonPropertyName("status")]
        public string Status { get; init; } = StatusPending;

        [JsonPropertyName("path")]
        public string? Path { get; init; }

        [JsonPropertyName("model")]
        public LocalFastPathModelChoice? Model { get; init; }

        [JsonPropertyName("provider_id")]
        public string? ProviderId { get; init; }

        [JsonPropertyName("provider_config_baseline")]
        public string? ProviderConfigBaseline { get; init; }

        [JsonPropertyName("hardware_snapshot")]
        public HardwareProfile? HardwareSnapshot { get; init; }

        [JsonPropertyName("recommendation")]
        public RecommendationResult? Recommendation { get; init; }

        [JsonPropertyName("created_at")]
        public string? CreatedAt { get; init; }

        [JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; init; }

        /// <summary>
        /// The four allowed Status values are compared as exact, case-sensitive strings.
        /// </summary>
        public const string StatusPending = "pending";
        public const string StatusCompleted = "completed";
        public const string StatusDismissed = "dismissed";
        public const string StatusDisabled = "disabled";

        /// <summary>
        /// These are the values for Path, which is also a nullable plain string.
        /// </summary>
        public const string PathAutomatedOllama = "automated-ollama";
        public const string PathOwnEndpoint = "own-endpoint";
    }

    /// <summary>
    /// All four fields are nullable, and nothing in the type makes them be set together or apart.
    /// </summary>
    public sealed record LocalFastPathModelChoice
    {
        [JsonPropertyName("ollama_model")]
        public string? OllamaModel { get; init; }

        [JsonPropertyName("endpoint_url")]
        public string? EndpointUrl { get; init; }

        [JsonPropertyName("endpoint_model_id")]
        public string? EndpointModelId { get; init; }

        [JsonPropertyName("endpoint_api_key_secret_id")]
        public string? EndpointApiKeySecretId { get; init; }
    }
}
