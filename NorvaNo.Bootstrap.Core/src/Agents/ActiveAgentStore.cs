using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// The agent selection the Setup Wizard records in <c>&lt;data&gt;/setup/active-agent.json</c>
/// (<see cref="ActiveAgentFile"/>): the active agent and every installed agent.
/// </summary>
public static class ActiveAgentStore
{
    public const string DefaultAgent = "openclaw";
    public const string HermesAgent = "hermes";

    public static string GetPath(string dataRoot) => Path.Combine(dataRoot, "setup", "active-agent.json");

    /// <summary>Trimmed, lower-case agent id; blank means the default agent (OpenClaw).</summary>
    public static string Normalize(string? agent)
        => string.IsNullOrWhiteSpace(agent) ? DefaultAgent : agent.Trim().ToLowerInvariant();

    public static bool IsHermes(string? agent)
        => string.Equals(Normalize(agent), HermesAgent, StringComparison.Ordinal);

    /// <summary>The active agent; the default agent when no readable selection exists.</summary>
    public static string Read(string dataRoot) => Normalize(ReadFile(dataRoot)?.Agent);

    /// <summary>Every installed agent, in recorded order; the active agent alone when none are listed.</summary>
    public static IReadOnlyList<string> ReadInstalled(string dataRoot)
    {
        var file = ReadFile(dataRoot);
        var installed = (file?.Installed ?? [])
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(Normalize)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return installed.Count > 0 ? installed : [Normalize(file?.Agent)];
    }

    /// <summary>Records the installed agents and the active one, atomically.</summary>
    public static async Task WriteInstalledAsync(
        IReadOnlyList<string> installed,
        string? activeAgent,
        string dataRoot,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        var file = new ActiveAgentFile
        {
            Schema = ActiveAgentFile.SchemaUrl,
            Version = 1,
            SelectedAt = DateTimeOffset.UtcNow.ToString("O"),
            Agent = Normalize(activeAgent),
            Installed = installed.Where(a => !string.IsNullOrWhiteSpace(a)).Select(Normalize).Distinct(StringComparer.Ordinal).ToArray(),
        };

        var path = GetPath(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(file, ActiveAgentJsonContext.Default.ActiveAgentFile), ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    private static ActiveAgentFile? ReadFile(string dataRoot)
    {
        var path = GetPath(dataRoot);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), ActiveAgentJsonContext.Default.ActiveAgentFile)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
