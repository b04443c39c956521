using System.Text.Encodings.Web;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Reads and writes the Local FastPath state file (<c>setup/local-fast-path.json</c> under the
/// NorvaNo data directory) atomically — the file is written to a temp path and then moved over
/// the final path so another process never observes a half-written file.
/// </summary>
public static class LocalFastPathStore
{
    private const string SetupDirName = "setup";
    private const string FileName = "local-fast-path.json";
    private const string TempSuffix = ".tmp";

    /// <summary>
    /// Returns the full path of <c>local-fast-path.json</c>:
    /// <c>GetNorvaNoDataDirectory()/setup/local-fast-path.json</c>.
    /// </summary>
    public static string GetPath() =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), SetupDirName, FileName);

    /// <summary>
    /// Reads the state file, or returns <c>null</c> when it is missing or unreadable. A corrupt
    /// file is treated as absent rather than fatal — callers simply see "no state yet".
    /// </summary>
    public static async Task<LocalFastPathStateFile?> ReadAsync(CancellationToken ct = default)
    {
        var path = GetPath();
        try
        {
            if (!File.Exists(path)) return null;
            var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize(json, LocalFastPathJsonContext.Default.LocalFastPathStateFile);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation the caller asked for must surface; it is caught here only so the
            // blanket catch below doesn't turn it into "no state".
            throw;
        }
        catch
        {
            // Missing access, a partial read or JSON that doesn't match the schema all land here,
            // so callers never have to handle a corrupt file.
            return null;
        }
    }

    /// <summary>
    /// Writes the state file atomically (temp file + move-over) and stamps
    /// <see cref="LocalFastPathStateFile.UpdatedAt"/> to now. Preserves the original
    /// <see cref="LocalFastPathStateFile.CreatedAt"/> when the supplied state already has one.
    /// </summary>
    public static async Task WriteAsync(LocalFastPathStateFile state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        var finalPath = GetPath();
        // The setup directory may not exist on first write; the move below would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        var now = DateTimeOffset.UtcNow.ToString("O");
        // A with-expression copies the record, so the caller's instance keeps its own timestamps.
        var stamped = state with
        {
            Schema = LocalFastPathStateFile.SchemaUrl,
            CreatedAt = string.IsNullOrWhiteSpace(state.CreatedAt) ? now : state.CreatedAt,
            UpdatedAt = now
        };

        var json = JsonSerializer.Serialize(
            stamped, LocalFastPathJsonContext.Default.LocalFastPathStateFile);

        // The temp file sits next to the final path, so the move stays on one volume.
        var tempPath = finalPath + TempSuffix;
        await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
        // Overwrite replaces an existing file in one step; without it the second and every later
        // write would throw.
        File.Move(tempPath, finalPath, overwrite: true);
    }
}
