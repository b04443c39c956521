using System.Text;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Removes every NorvaNo-owned reference from one Hermes Agent home: the
/// <c>mcp_servers.*</c> entries carrying <c>x-norvano-owned: true</c>, the whole
/// <c>secrets.norvano</c> block, the <c>norvano</c> names under
/// <c>secrets.sources</c> and <c>plugins.enabled</c>, the reserved disabled toolsets, the
/// NorvaNo keys (<c>API_SERVER_*</c>, <c>NORVANO_*</c>) in <c>.env</c>, and the bundled
/// NorvaNo secret-source module plus its <c>registry.py</c> registration block (and the
/// legacy plugin directory). Removal goes through <see cref="HermesConfigYamlEditor"/>, so
/// unrelated keys are preserved; content without the ownership marker is never touched.
/// </summary>
public static class HermesNorvaNoConfigRemover
{
    // The API server keys written for a NorvaNo-managed install; removed wholesale.
    private static readonly string[] EnvKeysToRemove = new[]
    {
        "API_SERVER_ENABLED",
        "API_SERVER_PORT",
        "API_SERVER_HOST",
    };

    /// <summary>
    /// Strips the NorvaNo mcp_servers entries / secrets.norvano block / owned sequence
    /// items from config.yaml, the NorvaNo keys from .env, and the bundled secret-source
    /// module + registry.py registration. Returns whether anything changed, the notes, and any
    /// per-step failures; safe when nothing NorvaNo-owned is present.
    /// </summary>
    public static (bool ok, IReadOnlyList<string> notes, string? error) RemoveAll(HermesHome home)
    {
        // Each of the three steps below runs in its own try, so a failure in one never stops the
        // others; errors are joined with "; ".
        ArgumentNullException.ThrowIfNull(home);

        var notes = new List<string>();
        var errors = new List<string>();
        bool anyRemoved = false;

        try
        {
            if (RemoveBridgeAndSecretsFromConfigYaml(home.ConfigYamlPath, notes))
            {
                anyRemoved = true;
            }
        }
        catch (Exception ex)
        {
            errors.Add($"config.yaml: {ex.Message}");
        }

        try
        {
            if (RemoveNorvaNoKeysFromEnv(home.EnvFilePath))
            {
                anyRemoved = true;
                notes.Add("Removed NorvaNo keys from .env.");
            }
        }
        catch (Exception ex)
        {
            errors.Add($".env: {ex.Message}");
        }

        try
        {
            if (RemoveSecretSourceFiles(home, notes))
            {
                anyRemoved = true;
            }
        }
        catch (Exception ex)
        {
            errors.Add($"secret source: {ex.Message}");
        }

        // The first value means something was removed, not that every step succeeded; both can be
        // true alongside a non-null error.
        return (anyRemoved, notes, errors.Count == 0 ? null : string.Join("; ", errors));
    }

    /// <summary>
    /// Missing file returns false without touching anything. The file is saved only when at least
    /// one removal took effect.
    /// </summary>
    internal static bool RemoveBridgeAndSecretsFromConfigYaml(string configYamlPath, List<string>? notes = null)
    {
        if (!File.Exists(configYamlPath))
        {
            return false;
        }

        // Server names are gathered with a throwaway YamlStream before the editor opens the
        // file; a parse failure there yields no names, so no server entry is removed.
        var ownedServers = FindOwnedMcpServerNames(configYamlPath);

        // The editor is loaded after the ownership scan, so a config the scan could not parse
        // still gets the secrets and sequence cleanups.
        var editor = HermesConfigYamlEditor.Load(configYamlPath);
        bool modified = false;

        foreach (var name in ownedServers)
        {
            if (editor.RemoveKey(["mcp_servers", name]))
            {
                modified = true;
                notes?.Add($"Removed mcp_servers.{name} from config.yaml.");
            }
        }

        if (editor.RemoveKey(["secrets", "norvano"]))
        {
            modified = true;
            notes?.Add("Removed secrets.norvano from config.yaml.");
        }

        if (editor.RemoveSequenceItems(
            ["secrets", "sources"],
            ["norvano"]))
        {
            modified = true;
            notes?.Add("Removed norvano from secrets.sources in config.yaml.");
        }

        if (editor.RemoveSequenceItems(
            ["plugins", "enabled"],
            ["norvano"]))
        {
            modified = true;
            notes?.Add("Removed norvano from plugins.enabled in config.yaml.");
        }

        // Only the reserved toolset names are taken out; any other toolsets the user disabled stay
        // in the list.
        if (editor.RemoveSequenceItems(
            ["agent", "disabled_toolsets"],
            HermesReservedToolsets.DisabledToolsets))
        {
            modified = true;
            notes?.Add("Reverted NorvaNo's agent.disabled_toolsets lockdown.");
        }

        if (modified)
        {
            editor.Save(configYamlPath);
        }

        return modified;
    }

    /// <summary>
    /// The top-level <c>mcp_servers</c> entries explicitly marked
    /// <c>x-norvano-owned: true</c> — the only entries removal is allowed to touch.
    /// </summary>
    private static List<string> FindOwnedMcpServerNames(string configYamlPath)
    {
        var owned = new List<string>();
        try
        {
            var stream = new YamlStream();
            using (var reader = new StringReader(File.ReadAllText(configYamlPath)))
            {
                stream.Load(reader);
            }

            // An empty file or a root that is not a mapping has no servers to claim.
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
            {
                return owned;
            }

            foreach (var pair in root.Children)
            {
                if (pair.Key is not YamlScalarNode key || key.Value != "mcp_servers")
                {
                    continue;
                }

                if (pair.Value is not YamlMappingNode servers)
                {
                    continue;
                }

                foreach (var entry in servers.Children)
                {
                    if (entry.Key is not YamlScalarNode name || name.Value is null)
                    {
                        continue;
                    }

                    if (entry.Value is not YamlMappingNode body)
                    {
                        continue;
                    }

                    foreach (var bodyPair in body.Children)
                    {
                        if (bodyPair.Key is not YamlScalarNode bodyKey
                            || bodyKey.Value != "x-norvano-owned")
                        {
                            continue;
                        }

                        // The marker matches "true" in any letter case; a non-scalar or other
                        // value leaves the server untouched.
                        if (bodyPair.Value is YamlScalarNode { Value: string ownedValue }
                            && string.Equals(ownedValue, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            owned.Add(name.Value);
                            // One matching marker is enough; the rest of that server's keys are
                            // not inspected.
                            break;
                        }
                    }
                }
            }
        }
        catch
        {
            // Unparseable config: no server entry is safe to remove by name.
        }

        return owned;
    }

    /// <summary>
    /// Removes the NorvaNo-managed lines from <c>.env</c>: the dedicated
    /// <c>API_SERVER_*</c> entries plus every <c>NORVANO_*</c> key. Every other line is
    /// kept, and the file's line-ending style and trailing newline are preserved.
    /// </summary>
    internal static bool RemoveNorvaNoKeysFromEnv(string envPath)
    {
        if (!File.Exists(envPath))
        {
            return false;
        }

        string content = File.ReadAllText(envPath);
        string detectedEol = LineEndings.Detect(content);
        // Empty content counts as newline-terminated, but the joined-length check below stops an
        // empty result from gaining a lone newline.
        bool hadTrailingNewline = content.Length == 0 || content.EndsWith('\n');
        var lines = LineEndings.SplitLines(content);
        var kept = new List<string>(lines.Count);
        bool removed = false;

        foreach (var line in lines)
        {
            // Keys compare case-sensitively, so "norvano_x" is kept while "NORVANO_X" goes.
            if (TryParseEnvKey(line, out var key)
                && (EnvKeysToRemove.Contains(key, StringComparer.Ordinal)
                    || key.StartsWith("NORVANO_", StringComparison.Ordinal)))
            {
                removed = true;
                continue;
            }

            kept.Add(line);
        }

        if (!removed)
        {
            return false;
        }

        // Rejoin with the file's detected style so a CRLF file isn't mixed-ending afterwards.
        string joined = LineEndings.Join(kept, detectedEol);
        string rewritten = hadTrailingNewline && joined.Length > 0 ? joined + detectedEol : joined;
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Written to a sibling temp file and moved over the original so a failed write cannot
        // leave a truncated .env.
        var tempPath = envPath + ".tmp";
        // Written without a byte-order mark, which would otherwise become part of the first key.
        File.WriteAllText(tempPath, rewritten, encoding);
        try
        {
            File.Move(tempPath, envPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
            throw;
        }

        return true;
    }

    private static bool TryParseEnvKey(string line, out string key)
    {
        key = string.Empty;
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] == '#')
        {
            return false;
        }

        // The equals sign is searched in the untrimmed line, so a line starting with "=" after
        // leading spaces still yields a position above zero; the key is trimmed below.
        int equals = line.IndexOf('=');
        // No equals sign, or one in the first column, means no key.
        if (equals <= 0)
        {
            return false;
        }

        key = line.Substring(0, equals).Trim();
        return key.Length > 0;
    }

    /// <summary>
    /// Undoes NorvaNo's secret-source install: deletes the bundled secret-source module,
    /// reverts the <c>registry.py</c> registration block, deletes <c>registry.py.lz-backup</c>,
    /// and deletes the legacy plugin directory. Returns whether anything on disk changed.
    /// </summary>
    internal static bool RemoveSecretSourceFiles(HermesHome home, List<string>? notes = null)
    {
        bool changed = false;

        if (File.Exists(home.NorvaNoSecretSourceModulePath))
        {
            File.Delete(home.NorvaNoSecretSourceModulePath);
            changed = true;
            notes?.Add("Deleted the bundled NorvaNo secret-source module (norvano.py).");
        }

        if (File.Exists(home.SecretSourceRegistryPath))
        {
            // The unpatched text is written back only when the patcher reports it found the
            // NorvaNo block.
            var (patched, text) = HermesSecretSourceRegistryPatcher.Unpatch(
                File.ReadAllText(home.SecretSourceRegistryPath));
            if (patched)
            {
                // Any exception from these deletes escapes to RemoveAll, which records it; later
                // steps in this method are then skipped.
                WriteTextAtomic(home.SecretSourceRegistryPath, text);
                changed = true;
                notes?.Add("Removed the NorvaNo registration block from registry.py.");
            }
        }

        if (File.Exists(home.SecretSourceRegistryBackupPath))
        {
            File.Delete(home.SecretSourceRegistryBackupPath);
            changed = true;
            notes?.Add("Removed the registry.py.lz-backup.");
        }

        if (Directory.Exists(home.NorvaNoPluginDirPath))
        {
            Directory.Delete(home.NorvaNoPluginDirPath, recursive: true);
            changed = true;
            notes?.Add("Deleted the legacy secret-source plugin directory.");
        }

        return changed;
    }

    private static void WriteTextAtomic(string path, string content)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
