using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Removes the NorvaNo-owned values NorvaNo wrote into the user's OpenClaw config: the
/// <c>mcp.servers.norvano</c> / adopted-server entries and the
/// <c>secrets.providers.norvano</c> block.
/// </summary>
public static class OpenClawNorvaNoConfigRemover
{
    /// <summary>
    /// Finds the active OpenClaw config file for the detected install mode and strips the
    /// NorvaNo-owned values. Returns what changed plus any lookup, parse or write failure.
    /// </summary>
    public static (bool ok, IReadOnlyList<string> removed, string? error) RemoveNorvaNoOwned()
    {
        try
        {
            // Lookup, detection and any unexpected exception are reported as an error string
            // rather than thrown.
            var mode = OpenClawInstallDetector.DetectInstallMode();
            string? path = OpenClawConfigManager.FindConfigPath(mode);
            if (path is null)
            {
                // No config file is not an error: there is nothing to clean.
                return (false, Array.Empty<string>(), null);
            }

            return RemoveNorvaNoOwned(path);
        }
        catch (Exception ex)
        {
            return (false, Array.Empty<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Removes the <c>mcp.servers.norvano</c> entry, the adopted-server entries, and the
    /// <c>secrets.providers.norvano</c> block from the config at
    /// <paramref name="configPath"/>, leaving every other key untouched. No-op when the file is
    /// missing, unparseable, or holds no NorvaNo-owned values. Returns which paths were
    /// removed; the file is only rewritten when at least one was present.
    /// </summary>
    public static (bool ok, IReadOnlyList<string> removed, string? error) RemoveNorvaNoOwned(string configPath)
    {
        if (!File.Exists(configPath))
        {
            return (false, Array.Empty<string>(), null);
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
        }
        catch (Exception ex)
        {
            return (false, Array.Empty<string>(), $"openclaw.json could not be parsed: {ex.Message}");
        }

        if (root is null)
        {
            return (false, Array.Empty<string>(), "openclaw.json is not a JSON object.");
        }

        var removed = new List<string>();

        // Only NorvaNo-owned entries: its own entry by key, adopted servers as classified by
        // the config manager.
        if (root["mcp"] is JsonObject mcp && mcp["servers"] is JsonObject servers)
        {
            var toRemove = new List<string>();
            if (servers.ContainsKey("norvano"))
            {
                toRemove.Add("norvano");
            }

            // The first item of the classification is taken as the adopted servers; duplicates of
            // "norvano" are skipped so each path is reported once.
            foreach (var adopted in OpenClawConfigManager.ClassifyMcpServers(servers).Item1.Keys)
            {
                if (!toRemove.Contains(adopted))
                {
                    toRemove.Add(adopted);
                }
            }

            foreach (var name in toRemove)
            {
                servers.Remove(name);
                removed.Add($"mcp.servers.{name}");
            }
        }

        if (root["secrets"] is JsonObject secrets
            && secrets["providers"] is JsonObject providers
            && providers.Remove("norvano"))
        {
            removed.Add("secrets.providers.norvano");
        }

        if (removed.Count == 0)
        {
            return (false, Array.Empty<string>(), null);
        }

        // Written via a temp file and a move so a failed write leaves the original intact.
        try
        {
            // Rewriting reformats the whole file with indentation; key order of the remaining
            // entries is kept by JsonObject.
            WriteAtomic(configPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            return (false, removed, $"Failed to write openclaw.json: {ex.Message}");
        }

        return (true, removed, null);
    }

    private static void WriteAtomic(string path, string content)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, content);
        try
        {
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // The temp file must not survive a failed rename next to the live config.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
