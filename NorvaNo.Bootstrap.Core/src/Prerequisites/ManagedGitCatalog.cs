using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// The catalog shipped beside the bundled Git archive (<c>managed-git/catalog.json</c>): the
/// Git version inside the archive and the archive's SHA-256, checked before it is unpacked.
/// </summary>
public static class ManagedGitCatalog
{
    public const string FileName = "catalog.json";
    public const string SchemaUrl = "https://norvano.example/schemas/managed-git-catalog/v1.json";

    public sealed record ManagedGitCatalogDocument
    {
        [JsonPropertyName("schema")]
        public string? Schema { get; init; }

        [JsonPropertyName("git_version")]
        public required string GitVersion { get; init; }

        [JsonPropertyName("archive_sha256")]
        public required string ArchiveSha256 { get; init; }
    }

    /// <summary>Reads the catalog beside <paramref name="archivePath"/>; null with a reason when it is absent or malformed.</summary>
    public static (ManagedGitCatalogDocument? Document, string? Error) LoadBeside(string archivePath)
    {
        var path = Path.Combine(Path.GetDirectoryName(archivePath)!, FileName);
        if (!File.Exists(path))
        {
            return (null, "The bundled Git catalog is missing: " + path);
        }

        try
        {
            var document = JsonSerializer.Deserialize(File.ReadAllText(path), ManagedGitCatalogJsonContext.Default.ManagedGitCatalogDocument);
            return document is not null
                   && document.ArchiveSha256.Length == 64
                   && document.ArchiveSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
                ? (document, null)
                : (null, "The bundled Git catalog does not name a lowercase SHA-256: " + path);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return (null, "The bundled Git catalog cannot be read: " + ex.Message);
        }
    }
}
