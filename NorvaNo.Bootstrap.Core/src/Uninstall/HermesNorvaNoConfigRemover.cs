using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Deep-detach step for the Hermes NorvaNo MCP bridge and write-back secret registration.
/// Used when the user pulls NorvaNo out of Hermes integration but
/// keeps the agent installed, so the agent no longer carries NorvaNo's MCP server or secret
/// source.
///
/// <para>This is narrower than a whole-home delete (<c>ScheduledDeletion.TryDeleteDirectoryWithRetryAsync(home.Root)</c>,
/// used for whole-agent removal) on purpose: it strips only NorvaNo-owned keys from
/// <c>config.yaml</c> (the <c>x-norvano-owned</c> MCP server entry, the <c>norvano</c> secrets
/// provider block and its name in <c>secrets.sources</c>) and from Hermes' own <c>.env</c> (the
/// <c>NORVANO_*</c> keys and the <c>API_SERVER_*</c> keys), leaving every user-configured
/// provider, source, and env var untouched.
/// </para>
/// </summary>
public static class HermesNorvaNoConfigRemover
{
    /// <summary>
    /// These are matched exactly. `NORVANO_*` keys are matched by prefix in
    /// RemoveNorvaNoKeysFromEnv.
    /// </summary>
    private static readonly string[] EnvKeysToRemove = ["API_SERVER_ENABLED", "API_SERVER_PORT", "API_SERVER_HOST"];

    /// <summary>
    /// Runs every cleanup step, aggregating notes/errors rather than stopping at the first failure
    /// — it is best-effort, not transactional.
    /// </summary>
    public static (bool AnyChange, IReadOnlyList<string> Notes, string? Error) RemoveAll(HermesHome home)
    {
        ArgumentNullException.ThrowIfNull(home);

        var notes = new List<string>();
        var errors = new List<string>();
        var anyChange = false;

        // Each step has its own try, so a malformed config.yaml does not stop the .env and
        // secret-source cleanup.
        try
        {
            if (RemoveBridgeAndSecretsFromConfigYaml(home.ConfigYamlPath, notes))
                anyChange = true;
        }
        catch (Exception ex)
        {
            errors.Add($"config.yaml: {ex.Message}");
        }

        try
        {
            if (RemoveNorvaNoKeysFromEnv(home.EnvFilePath))
            {
                anyChange = true;
                notes.Add("Removed NorvaNo keys from .env.");
            }
        }
        catch (Exception ex)
        {
            errors.Add($".env: {ex.Message}");
        }

        // Also remove the secret-source files and the registry patch, so a detached install
        // leaves no secret-source footprint behind.
        try
        {
            if (RemoveSecretSourceFiles(home, notes))
                anyChange = true;
        }
        catch (Exception ex)
        {
            errors.Add($"secret source: {ex.Message}");
        }

        // Error is null only when every step succeeded. AnyChange can still be true alongside an
        // Error.
        return (anyChange, notes, errors.Count == 0 ? null : string.Join("; ", errors));
    }

    /// <summary>
    /// Parses <c>config.yaml</c> and removes the NorvaNo structures only
    /// when they carry the installer's own marking: the <c>mcp_servers</c> entry tagged
    /// <c>x-norvano-owned: true</c>, the <c>secrets.norvano</c> provider block, and the
    /// <c>norvano</c> name inside <c>secrets.sources</c>. A user's own <c>mcp_servers</c> entry
    /// that happens to be named <c>norvano</c> but lacks the ownership marker is left untouched.
    /// </summary>
    internal static bool RemoveBridgeAndSecretsFromConfigYaml(string configYamlPath, List<string>? notes = null)
    {
        if (!File.Exists(configYamlPath))
            return false;

        // Owned names are collected from a separate parse before editing. If that parse fails, the
        // list is empty and no server is removed, but the other keys below are still processed.
        var ownedServerNames = FindOwnedMcpServerNames(configYamlPath);

        var editor = HermesConfigYamlEditor.Load(configYamlPath);
        var anyChange = false;

        foreach (var serverName in ownedServerNames)
        {
            if (editor.RemoveKey(["mcp_servers", serverName]))
            {
                anyChange = true;
                notes?.Add($"Removed mcp_servers.{serverName} from config.yaml.");
            }
        }

        if (editor.RemoveKey(["secrets", "norvano"]))
        {
            anyChange = true;
            notes?.Add("Removed secrets.norvano from config.yaml.");
        }

        if (editor.RemoveSequenceItems(["secrets", "sources"], ["norvano"]))
        {
            anyChange = true;
            notes?.Add("Removed norvano from secrets.sources in config.yaml.");
        }

        // Remove the `norvano` plugin registration.
        if (editor.RemoveSequenceItems(["plugins", "enabled"], ["norvano"]))
        {
            anyChange = true;
            notes?.Add("Removed norvano from plugins.enabled in config.yaml.");
        }

        // Revert NorvaNo's `agent.disabled_toolsets` lockdown on detach.
        if (editor.RemoveSequenceItems(["agent", "disabled_toolsets"], HermesReservedToolsets.DisabledToolsets))
        {
            anyChange = true;
            notes?.Add("Reverted NorvaNo's agent.disabled_toolsets lockdown.");
        }

        // The file is written only when something changed, so an untouched config.yaml keeps its
        // bytes.
        if (anyChange)
            editor.Save(configYamlPath);

        return anyChange;
    }

    /// <summary>
    /// Reads the current <c>mcp_servers</c> map and returns the keys whose mapping carries
    /// <c>x-norvano-owned: true</c> — the ownership marker the installer stamps itself.
    /// </summary>
    private static List<string> FindOwnedMcpServerNames(string configYamlPath)
    {
        var result = new List<string>();

        try
        {
            var stream = new YamlStream();
            using (var reader = new StringReader(File.ReadAllText(configYamlPath)))
                stream.Load(reader);
            // An empty file or a non-mapping root yields no owned servers.
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
                return result;

            foreach (var rootChild in root.Children)
            {
                if (rootChild.Key is not YamlScalarNode { Value: "mcp_servers" })
                    continue;
                if (rootChild.Value is not YamlMappingNode servers)
                    continue;

                foreach (var serverChild in servers.Children)
                {
                    if (serverChild.Key is not YamlScalarNode { Value: { } name })
                        continue;
                    if (serverChild.Value is not YamlMappingNode entry)
                        continue;

                    foreach (var entryChild in entry.Children)
                    {
                        if (entryChild.Key is not YamlScalarNode { Value: "x-norvano-owned" })
                            continue;
                        // The marker value is compared case-insensitively: `true`, `True` and
                        // `TRUE` match, but `yes` or `1` do not. One match is enough per entry.
                        if (entryChild.Value is YamlScalarNode { Value: { } ownedValue } &&
                            string.Equals(ownedValue, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(name);
                            break;
                        }
                    }
                }
            }
        }
        catch
        {
            // Any read or parse failure yields an empty list, so nothing is treated as owned.
            return result;
        }

        return result;
    }

    /// <summary>
    /// Removes NorvaNo's own <c>.env</c> additions only (<c>NORVANO_*</c> plus the
    /// <c>API_SERVER_*</c> keys) — exact-key matching. Every other line and comment is kept
    /// as-is; the file's detected line ending and final-newline convention are preserved, and the
    /// write is atomic (sibling temp + move). A missing <c>.env</c> or a file with none of the
    /// target keys is a no-op returning <c>false</c>.
    /// </summary>
    internal static bool RemoveNorvaNoKeysFromEnv(string envPath)
    {
        if (!File.Exists(envPath))
            return false;

        var contents = File.ReadAllText(envPath);
        var newline = LineEndings.Detect(contents);
        // An empty file counts as ending in a newline, but the check at the output step stops a
        // lone newline from being written.
        var hadTrailingNewline = contents.Length == 0 || contents.EndsWith('\n');

        var lines = LineEndings.SplitLines(contents);
        var keptLines = new List<string>(lines.Count);
        var removed = false;

        foreach (var line in lines)
        {
            // Matching is ordinal and case-sensitive. `NORVANO_TOKEN` and `API_SERVER_PORT` are
            // removed; `norvano_token` and `API_SERVER_OTHER` are kept.
            if (TryParseEnvKey(line, out var key) &&
                (Array.Exists(EnvKeysToRemove, k => string.Equals(k, key, StringComparison.Ordinal))
                 || key.StartsWith("NORVANO_", StringComparison.Ordinal)))
            {
                removed = true;
                continue;
            }

            keptLines.Add(line);
        }

        // Nothing is written when no line matched.
        if (!removed)
            return false;

        var joined = LineEndings.Join(keptLines, newline);
        // The trailing newline is restored only if some lines remain. When every line was removed,
        // the file becomes empty.
        var output = hadTrailingNewline && joined.Length > 0 ? joined + newline : joined;

        // The temp file sits beside the target so the move stays on one volume. If the move fails,
        // the temp file is deleted and the exception reaches RemoveAll's `.env` error.
        var tempPath = envPath + ".tmp";
        File.WriteAllText(tempPath, output, new System.Text.UTF8Encoding(false));
        try
        {
            File.Move(tempPath, envPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { /* best effort */ }
            throw;
        }

        return true;
    }

    private static bool TryParseEnvKey(string line, out string key)
    {
        key = string.Empty;

        var trimmedStart = line.TrimStart();
        if (trimmedStart.Length == 0 || trimmedStart[0] == '#')
            return false;

        var equalsIndex = line.IndexOf('=');
        // Zero rejects a line that starts with `=`; -1 means there is no `=` at all.
        if (equalsIndex <= 0)
            return false;

        // Whitespace around the key is dropped, so ` NORVANO_A = 1` yields `NORVANO_A`. A line
        // like `  =x` trims to an empty key and is rejected below.
        key = line[..equalsIndex].Trim();
        return key.Length > 0;
    }

    /// <summary>
    /// Removes the NorvaNo-owned secret-source artifacts only — the bundled
    /// <c>norvano.py</c> module, the NorvaNo registration block inside
    /// <c>registry.py</c> and its <c>.lz-backup</c> — plus the legacy NorvaNo plugin
    /// directory.
    /// </summary>
    internal static bool RemoveSecretSourceFiles(HermesHome home, List<string>? notes = null)
    {
        var removed = false;

        if (File.Exists(home.NorvaNoSecretSourceModulePath))
        {
            File.Delete(home.NorvaNoSecretSourceModulePath);
            removed = true;
            notes?.Add("Deleted the bundled NorvaNo secret-source module (norvano.py).");
        }

        if (File.Exists(home.SecretSourceRegistryPath))
        {
            var (unpatched, newContents) = HermesSecretSourceRegistryPatcher.Unpatch(File.ReadAllText(home.SecretSourceRegistryPath));
            // registry.py is rewritten only when Unpatch reports that it removed something.
            if (unpatched)
            {
                WriteTextAtomic(home.SecretSourceRegistryPath, newContents);
                removed = true;
                notes?.Add("Removed the NorvaNo registration block from registry.py.");
            }
        }

        // The backup is deleted whether or not the unpatch above changed anything.
        if (File.Exists(home.SecretSourceRegistryBackupPath))
        {
            File.Delete(home.SecretSourceRegistryBackupPath);
            removed = true;
            notes?.Add("Removed the registry.py.lz-backup.");
        }

        if (Directory.Exists(home.NorvaNoPluginDirPath))
        {
            Directory.Delete(home.NorvaNoPluginDirPath, recursive: true);
            removed = true;
            notes?.Add("Deleted the legacy secret-source plugin directory.");
        }

        return removed;
    }

    private static void WriteTextAtomic(string path, string content)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, content, new System.Text.UTF8Encoding(false));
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
