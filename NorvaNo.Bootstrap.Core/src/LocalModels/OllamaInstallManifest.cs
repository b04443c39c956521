/*
 * Defines the JSON record of an Ollama install, where callers must set the method and binary path
 * while the schema, version and timestamp fill in by default.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.LocalModels {
    // The small JSON record the installer writes under the data root to record how Ollama was
    // installed.
    public sealed record OllamaInstallManifest {
        public const string SchemaUrl = "https://norvano.com/schemas/ollama-install/v1.json";

        /// <summary>
        /// Values stored in Method, one per install route.
        /// </summary>
        public const string MethodWindowsInstaller = "windows-installer";
        public const string MethodMacOsZip = "macos-zip";
        public const string MethodLinuxTarball = "linux-tarball";
        public const string MethodLinuxScript = "linux-script";

        [JsonPropertyName("schema")] public string Schema { get; init; } = SchemaUrl;
        [JsonPropertyName("version")] public int Version { get; init; } = 1;
        /// <summary>
        /// The required modifier forces object initializers to set this and BinaryPath, or
        /// compilation fails.
        /// </summary>
        [JsonPropertyName("method")] public required string Method { get; init; }
        [JsonPropertyName("ollama_version")] public string? OllamaVersion { get; init; }
        [JsonPropertyName("binary_path")] public required string BinaryPath { get; init; }
        /// <summary>
        /// Evaluated when each record is created, in the round-trip "O" format with a +00:00
        /// offset.
        /// </summary>
        [JsonPropertyName("installed_at")] public string InstalledAt { get; init; } = DateTimeOffset.UtcNow.ToString("O");
    }
}
