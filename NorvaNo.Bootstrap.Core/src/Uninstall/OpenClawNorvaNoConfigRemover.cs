using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Deep-detach step for the OpenClaw NorvaNo MCP bridge.
/// Used when the user pulls NorvaNo out of OpenClaw integration but keeps the agent installed,
/// so OpenClaw no longer carries NorvaNo's MCP server.
///
/// Narrower than a whole-home delete on purpose (the same reasoning as
/// <see cref="HermesNorvaNoConfigRemover"/>): it removes only the NorvaNo-owned
/// <c>mcp.servers</c> entries — leaving every user-configured MCP server alone — plus the stale
/// <c>secrets.providers.norvano</c> provider entry.
/// </summary>
public static class OpenClawNorvaNoConfigRemover
{
    /// <summary>Detects the install mode/config path itself; returns no change (nothing to do)
    /// when no config is found.</summary>
    public static (bool Changed, IReadOnlyList<string> Notes, string? Error) RemoveNorvaNoOwned()
    {
        // Every failure, including install-mode detection, becomes an Error instead of an
        // exception.
        try
        {
            var mode = OpenClawInstallDetector.DetectInstallMode();
            var configPath = OpenClawConfigManager.FindConfigPath(mode);
            if (configPath is null)
                return (false, Array.Empty<string>(), null);

            return RemoveNorvaNoOwned(configPath);
        }
        catch (Exception ex)
        {
            return (false, Array.Empty<string>(), ex.Message);
        }
    }

    public static (bool Changed, IReadOnlyList<string> RemovedKeys, string? Error) RemoveNorvaNoOwned(string configPath)
    {
        if (!File.Exists(configPath))
            return (false, Array.Empty<string>(), null);

        JsonObject? root;
        try
        {
            // A root that parses to an array, scalar or `null` fails the cast and is reported as
            // not an object.
            root = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
        }
        catch (Exception ex)
        {
            return (false, Array.Empty<string>(), $"openclaw.json could not be parsed: {ex.Message}");
        }

        if (root is null)
            return (false, Array.Empty<string>(), "openclaw.json is not a JSON object.");

        var removedKeys = new List<string>();

        if (root["mcp"] is JsonObject mcpObject &&
            mcpObject["servers"] is JsonObject servers)
        {
            // Include a legacy `norvano` key on top of whatever classification finds, so the
            // detach sweep always catches a stale entry under that name.
            var toRemove = new List<string>();
            // The legacy key comes first and classifier names are appended without duplicates, so
            // each key is removed and reported once.
            if (servers.ContainsKey("norvano"))
                toRemove.Add("norvano");
            foreach (var name in OpenClawConfigManager.ClassifyMcpServers(servers).Item1.Keys)
            {
                if (!toRemove.Contains(name))
                    toRemove.Add(name);
            }

            foreach (var name in toRemove)
            {
                servers.Remove(name);
                removedKeys.Add($"mcp.servers.{name}");
            }
        }

        // Remove returns true only when the key existed, so an absent provider adds nothing.
        if (root["secrets"] is JsonObject secretsObject &&
            secretsObject["providers"] is JsonObject providers &&
            providers.Remove("norvano"))
        {
            removedKeys.Add("secrets.providers.norvano");
        }

        // An unchanged config is not rewritten.
        if (removedKeys.Count == 0)
            return (false, Array.Empty<string>(), null);

        try
        {
            // The whole document is re-serialized indented, so the original formatting is not
            // kept.
            WriteAtomic(configPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // Changed is false here, but RemovedKeys still lists what was dropped from the
            // in-memory copy.
            return (false, removedKeys, $"Failed to write openclaw.json: {ex.Message}");
        }

        return (true, removedKeys, null);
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
            try { File.Delete(tempPath); } catch { /* best effort */ }
            throw;
        }
    }
}
