using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.State;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Durable tray-extension state: the live handoff between the setup wizard
/// and the tray's red dot.
/// </summary>
public static class TrayExtensionStore
{
    private const string SetupDirName = "setup";
    private const string FileName = "tray-extension.json";
    private const string TempSuffix = ".tmp";
    private const string SchemaUri = TrayExtensionStateFile.SchemaUrl;

    public static string GetPath() =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), SetupDirName, FileName);

    /// <summary>
    /// Reads the state file, or null when missing, malformed, or unreadable.
    /// Only a requested cancellation is rethrown: a bad file is treated as
    /// "no handoff in flight" rather than surfacing an error to the tray.
    /// </summary>
    public static async Task<TrayExtensionStateFile?> ReadAsync(
        CancellationToken ct = default) {
        var path = GetPath();
        try {
            if (!File.Exists(path))
                return null;
            var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize(
                json,
                TrayExtensionJsonContext.Default.TrayExtensionStateFile);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        }
        catch {
            return null;
        }
    }

    /// <summary>True once the handoff has been resolved (the cue is
    /// cleared) — the tray's red dot is suppressed.</summary>
    public static async Task<bool> IsResolvedAsync(CancellationToken ct = default) {
        var state = await ReadAsync(ct).ConfigureAwait(false);
        // Any other status, a null status or no file at all counts as unresolved, so the red dot
        // stays on.
        return state is { Status: "completed" or "dismissed" };
    }

    /// <summary>
    /// Writes the state file atomically: serializes to a temp file, then
    /// moves it over the final path. A torn write between the two steps is
    /// the temp file only, never a half-written state file.
    /// </summary>
    public static async Task WriteAsync(
        TrayExtensionStateFile state,
        CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(state);

        var finalPath = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        // Round-trip "O" format in UTC, so stamps sort as text and parse back exactly.
        var now = DateTimeOffset.UtcNow.ToString("O");
        var stamped = state with {
            Schema = SchemaUri,
            CreatedAt = string.IsNullOrWhiteSpace(state.CreatedAt)
                ? now
                : state.CreatedAt,
            UpdatedAt = now
        };
        var json = JsonSerializer.Serialize(
            stamped,
            TrayExtensionJsonContext.Default.TrayExtensionStateFile);

        var tempPath = finalPath + TempSuffix;
        await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
        // Move with overwrite replaces the old file in one step, so a reader sees either the
        // previous state or the new one. If the write above throws or is cancelled, only the temp
        // file is left and the existing state stays intact.
        File.Move(tempPath, finalPath, overwrite: true);
    }
}
