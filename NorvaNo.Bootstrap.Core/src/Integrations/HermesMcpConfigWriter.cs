using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Hermes Agent MCP configuration writer. Implements
/// <see cref="IAgentMcpConfigWriter"/> by editing Hermes' <c>~/.hermes/config.yaml</c>
/// under the <c>mcp_servers:</c> block through the comment-preserving
/// <see cref="HermesConfigYamlEditor"/> — the only served-config edit path.
/// Reimplements the removed logic against Hermes' verified schema differences.
///
/// Hermes has no STDIO-capable <c>mcp</c> subcommand, so the proxy
/// registers with <c>command: &lt;proxy exe&gt;</c> and
/// <c>args: [--instance-id, &lt;id&gt;]</c>
/// and carries its configuration in an <c>env:</c> block
/// (<c>NORVANO_DATA_DIR</c>, <c>NORVANO_GATEWAY_URL</c>,
/// <c>NORVANO_POLICY_VERSION</c>).
///
/// <b>Ownership marker.</b> The <c>x-norvano-owned:
/// "true"</c> key rides alongside <c>command</c> and <c>env</c>. Hermes
/// documents that unknown sibling keys pass through untouched (the
/// warn-not "unknown config keys are never errors" guarantee), so the
/// marker survives a Hermes round-trip. <see cref="RemoveProxyServer"/>
/// checks the marker before acting; <see cref="FindServerNameByInstanceId"/>
/// is likewise marker-gated — a foreign entry carrying the same
/// <c>--instance-id</c> value is never claimed, updated, or removed.
///
/// <b>Agent lockdown.</b> <see cref="WriteAgentLockdown"/> merges
/// NorvaNo's reserved toolsets into <c>agent.disabled_toolsets</c>,
/// asserts the principal-spoofing guardrails, and ceils
/// <c>approvals.timeout</c>. <see cref="VerifyAgentLockdown"/> is the
/// spawn-time read-back the engine card mounts.
///
/// The NorvaNo MCP *bridge* (<c>mcp_servers.norvano</c>) is registered
/// separately via <see cref="RegisterBridgeServer"/> at configure/repair
/// time; its secret is carried as a <c>${NORVANO_AGENT_SECRET}</c>
/// placeholder in its <c>env:</c> block.
/// </summary>
public sealed class HermesMcpConfigWriter : IAgentMcpConfigWriter
{
    // Hermes' YAML shape differs from OpenClaw's (verified against
    // hermes_cli/config.py DEFAULT_CONFIG + cli-config.yaml.example).
    private const string McpServersKey = "mcp_servers";
    private const string AgentKey = "agent";
    private const string DisabledToolsetsKey = "disabled_toolsets";
    private const string ApprovalsKey = "approvals";
    private const string ApprovalsTimeoutKey = "timeout";

    /// <summary>
    /// MCP server name under <c>mcp_servers:</c> for the NorvaNo bridge:
    /// Hermes discovers an agent's tools as
    /// <c>mcp_&lt;server&gt;_&lt;tool&gt;</c>, and writes to this name (not
    /// to a dynamically prefixed key) hot-reload via the yaml watcher.
    /// </summary>
    public const string BridgeServerName = "norvano";

    private const string OwnershipMarkerKey = "x-norvano-owned";
    private const string InstanceIdArg = "--instance-id";

    /// <summary>
    /// Test-only config-path override. Internal so production call sites
    /// cannot reach it.
    /// </summary>
    internal static string? ConfigPathOverride { get; set; }

    /// <summary>
    /// Serializes config-file access. Internal (not private) so an
    /// orchestrator can hold it across its whole register walk:
    /// per-call locking inside each method alone left the compensating
    /// remove unlocked and let a concurrent writer interleave.
    /// </summary>
    internal static readonly object FileLock = new();

    private static string ResolveConfigPath()
    {
        // A blank override, meaning whitespace only, falls back to the Hermes home path.
        return !string.IsNullOrWhiteSpace(ConfigPathOverride)
            ? ConfigPathOverride
            : HermesHome.Resolve().ConfigYamlPath;
    }

    /// <summary>
    /// The Hermes config.yaml path this writer targets (the test
    /// <c>ConfigPathOverride</c> when set, else <c>~/.hermes/config.yaml</c>).
    /// <see cref="HermesLifecycleExecutor"/> stamps it into the lifecycle
    /// ledger's lockdown <c>written_by</c> for the typed-shape verify.
    /// </summary>
    internal static string ResolvedConfigPath() => ResolveConfigPath();

    /// <summary>
    /// Registers a NorvaNo-owned MCP server entry (the MCP proxy) under
    /// <c>mcp_servers:</c>. Any pre-existing entry with the same name is
    /// only overwritten when it is confirmed owned (carries the ownership
    /// marker); otherwise the call fails rather than clobber a user entry.
    /// </summary>
    public (bool Success, string? Error) RegisterProxyServer(
        string serverName,
        string instanceId,
        int policyVersion,
        string proxyExePath,
        string dataDir,
        string? gatewayUrl,
        UpstreamRecord? upstream,
        OpenClawConfigManager.OwnershipMarker? ownership)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(proxyExePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        // The shared static lock serializes all config access in this process. It does not guard
        // against other processes writing the file.
        lock (FileLock)
        {
            try
            {
                var configPath = ResolveConfigPath();
                var existing = TryReadServerEntry(configPath, serverName);
                // An entry whose marker is absent or not "true" blocks the write. An owned entry
                // with the same name is replaced even if its instance id differs.
                if (existing is not null && !IsOwned(existing))
                {
                    return (false,
                        $"MCP server '{serverName}' exists in Hermes config and is not owned by NorvaNo.");
                }

                // The upsert replaces the whole entry under mcp_servers.<serverName>. The
                // ownership check above is what keeps a user's entry from being overwritten here.
                var entry = BuildEntry(proxyExePath, instanceId, dataDir, gatewayUrl, policyVersion);
                var editor = HermesConfigYamlEditor.Load(configPath);
                editor.UpsertMappingBlock(
                    new[] { McpServersKey, serverName },
                    HermesConfigYamlEditor.SerializeNode(entry));
                editor.Save(configPath);

                return (true, null);
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error or an IO error, comes back as a result
                // instead of an exception, so callers must check Success.
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Registers the NorvaNo MCP bridge MCP server entry under
    /// <c>mcp_servers.norvano</c> — the standalone bridge exe
    /// that relays an MCP-native agent's tool calls to the broker. Carries
    /// the gateway url, the agent id and a secret placeholder in its
    /// <c>env:</c> block. The entry is registered enabled.
    /// </summary>
    public static (bool Success, string? Error) RegisterBridgeServer(
        string serverName,
        string agentId,
        string bridgeExePath,
        string? gatewayUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(bridgeExePath);

        lock (FileLock)
        {
            try
            {
                var configPath = ResolveConfigPath();
                var existing = TryReadServerEntry(configPath, serverName);
                // Shares the same ownership gate as the proxy path. A foreign entry named like the
                // bridge is never replaced.
                if (existing is not null && !IsOwned(existing))
                {
                    return (false,
                        $"MCP server '{serverName}' exists in Hermes config and is not owned by NorvaNo.");
                }

                var entry = BuildBridgeEntry(bridgeExePath, agentId, gatewayUrl);
                var editor = HermesConfigYamlEditor.Load(configPath);
                editor.UpsertMappingBlock(
                    new[] { McpServersKey, serverName },
                    HermesConfigYamlEditor.SerializeNode(entry));
                editor.Save(configPath);

                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes NorvaNo's hard agent lockdown posture into Hermes
    /// config.yaml:
    /// <list type="bullet">
    /// <item><description>merges the reserved toolsets into
    /// <c>agent.disabled_toolsets</c> (union, never a replacement);</description></item>
    /// <item><description>asserts the principal-spoofing guardrails
    /// true;</description></item>
    /// <item><description>ceils <c>approvals.timeout</c> at 60 seconds.</description></item>
    /// </list>
    /// Comment-preserving, surgical: sibling policy keys stay byte-stable;
    /// Hermes' default-on reserved toolsets are overridden by re-asserting
    /// them, never left to the (non-host) default. Reached only through
    /// install (ownership-marker discipline: nothing is
    /// written until the operator installs); cross-OS —
    /// Hermes resolves its own home via <c>get_hermes_home()</c>.
    /// Hardening-only keys (deny rules, allowlist, sandbox/auto-approval)
    /// are <c>hardening/configure</c>'s lane.
    /// </summary>
    public static (bool Success, string? Error) WriteAgentLockdown()
    {
        lock (FileLock)
        {
            try
            {
                var configPath = ResolveConfigPath();
                var editor = HermesConfigYamlEditor.Load(configPath);

                // The sequence is merged as a union, so toolsets the user already disabled are
                // kept, and running this twice adds nothing new.
                editor.SetSequenceUnion(
                    new[] { AgentKey, DisabledToolsetsKey },
                    NorvaNo.Bootstrap.Core.Policy.HermesReservedToolsets.DisabledToolsets);

                foreach (var guardrail in NorvaNo.Bootstrap.Core.Policy.HermesReservedToolsets.GuardrailScalars)
                {
                    editor.SetScalar([guardrail.TopLevelKey, guardrail.ChildKey], BuildTrueScalar());
                }

                // Writes a fixed 60 regardless of the current value, so any larger or smaller
                // timeout is replaced.
                editor.SetScalar(
                    [ApprovalsKey, ApprovalsTimeoutKey],
                    new YamlScalarNode("60") { Style = ScalarStyle.Plain });

                editor.Save(configPath);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Re-asserts the Hermes hardening-tier state
    /// (<see cref="HermesHardeningRules"/> — a pure function of the operator
    /// cheat sheet) into <c>config.yaml</c> if it has drifted. This is the
    /// hook that makes the cheat sheet's "only changed when hardening
    /// resets" promise true (it was comment-only before — a relaxation was
    /// reverted by the next setup). Called at the device-claim seam
    /// (<c>AuthenticateAgentAsync</c>), where a relaxation takes effect
    /// immediately: agents reconnect, not re-run setup. Comment-preserving
    /// and surgical, like install + lockdown; only drifted keys are written.
    ///
    /// <b>Safety property:</b> unreadable/unparseable config is
    /// never rewritten — the result carries a <c>Warning</c> instead, so the
    /// caller can surface it (and route it into the attention digest) rather
    /// than silently leaving the seam unhardened.
    /// </summary>
    public static HardeningReassertResult WriteHardeningPosture()
    {
        lock (FileLock)
        {
            var configPath = ResolveConfigPath();
            // A missing config means there is nothing to harden yet. That returns None, not a
            // warning, so no file is created here.
            if (!File.Exists(configPath))
            {
                return HardeningReassertResult.None;
            }

            string yamlText;
            try
            {
                yamlText = File.ReadAllText(configPath);
            }
            catch (Exception ex)
            {
                return HardeningReassertResult.Warn(
                    $"Hermes config.yaml could not be read; hardening posture was not re-asserted: {ex.Message}");
            }

            // Parsing happens before any edit is built, so a file that will not parse is never
            // rewritten. It produces a warning instead.
            var root = HermesHardeningRules.TryParseRoot(yamlText);
            if (root is null)
            {
                return HardeningReassertResult.Warn(
                    "Hermes config.yaml did not parse; hardening posture was not re-asserted.");
            }

            var edits = HermesHardeningRules.BuildEdits(
                root,
                HermesHardeningRules.ReadRelaxedIds(null),
                HermesHardeningRules.ReadOptedInIds(null),
                out var restartTierTouched);

            // No drift means no Load or Save, so the file is left untouched.
            if (edits.Count == 0)
            {
                return HardeningReassertResult.None;
            }

            try
            {
                var editor = HermesConfigYamlEditor.Load(configPath);
                // Every edit is applied in memory and saved once. If an edit throws, nothing is
                // written.
                foreach (var edit in edits)
                {
                    // The hardening tier only ever *sets* (scalar keys and the
                    // toolset union) — never removes. A remove edit is a
                    // lifecycle-executor concept that Hermes hardening does
                    // not produce.
                    if (edit.Kind == HermesEditKind.SetScalar)
                    {
                        // A dotted path such as "a.b" becomes the segments ["a","b"]. Empty
                        // segments from doubled or trailing dots are dropped.
                        var segments = edit.Path.Split('.', StringSplitOptions.RemoveEmptyEntries);
                        editor.SetScalar(segments, ToPlainScalar(edit.Value));
                    }
                }

                editor.Save(configPath);
            }
            catch (Exception ex)
            {
                return HardeningReassertResult.Warn(
                    $"Hermes hardening posture could not be written: {ex.Message}");
            }

            // This is reached only after a successful save of at least one edit, so Applied is
            // true exactly when the file changed.
            return new HardeningReassertResult(true, restartTierTouched, null);
        }
    }

    /// <summary>Hardening expectations are JSON scalars (bool/string); Hermes
    /// persists them through its own scalar conventions. Non-scalar values
    /// never appear here (every edit is a leaf <c>Set</c>).</summary>
    private static YamlScalarNode ToPlainScalar(System.Text.Json.Nodes.JsonNode? value)
    {
        string text;
        switch (value)
        {
            // Booleans are checked before strings, so a JSON true becomes plain true rather than
            // the text of the node.
            case System.Text.Json.Nodes.JsonValue jv when jv.TryGetValue<bool>(out var b):
                text = b ? "true" : "false";
                break;
            case System.Text.Json.Nodes.JsonValue jv when jv.TryGetValue<string>(out var s):
                text = s;
                break;
            // A null value becomes an empty plain scalar.
            case null:
                text = string.Empty;
                break;
            default:
                // Numbers and other values fall back to the node's own text form.
                text = value.ToString();
                break;
        }

        return new YamlScalarNode(text) { Style = ScalarStyle.Plain };
    }

    /// <summary>
    /// Spawn-time read-back of the lockdown for the engine card mount:
    /// the reserved toolsets must be present in
    /// <c>agent.disabled_toolsets</c>. Returns (true, null) when the
    /// lockdown holds; (false, reason) when config.yaml is absent
    /// ("not yet reflected" → the engine proceeds unlocked with a warning),
    /// non-parseable, or has drifted. The check is intentionally on the
    /// toolsets — the sibling <c>guardrails</c>/<c>approvals</c> keys are
    /// pinned by the fragment golden test. A missing <c>agent:</c> block IS
    /// drift (the toolsets are lost).
    /// </summary>
    public static (bool Verified, string? Warning) VerifyAgentLockdown()
    {
        lock (FileLock)
        {
            var configPath = ResolveConfigPath();
            if (!File.Exists(configPath))
            {
                return (false, "Hermes config.yaml not found; agent toolset lockdown is not applied.");
            }

            YamlMappingNode? root;
            try
            {
                // TryLoad can throw on an IO error or malformed YAML. Both are reported as a parse
                // failure rather than escaping to the spawn path.
                var stream = TryLoad(configPath);
                root = stream is null ? null : RootMapping(stream);
            }
            catch (Exception ex)
            {
                return (false, $"Hermes config.yaml could not be parsed: {ex.Message}");
            }

            if (root is null)
            {
                return (false, "Hermes config.yaml is empty or not a mapping; agent toolset lockdown is not applied.");
            }

            var disabled = new HashSet<string>(StringComparer.Ordinal);
            // A missing agent block, a non-mapping agent value, or a disabled_toolsets that is not
            // a sequence all leave the set empty, so every required toolset reports missing.
            if (TryGetChild(root, AgentKey, out _, out var agentNode)
                && agentNode is YamlMappingNode agentMapping
                && TryGetChild(agentMapping, DisabledToolsetsKey, out _, out var disabledNode)
                && disabledNode is YamlSequenceNode disabledSequence)
            {
                foreach (var item in disabledSequence.Children)
                {
                    if (item is YamlScalarNode scalar && scalar.Value is not null)
                    {
                        disabled.Add(scalar.Value);
                    }
                }
            }

            // Only the required core set is checked, not the full disabled set that the lockdown
            // writes. Extra user-added entries and non-scalar items are ignored.
            var missing = NorvaNo.Bootstrap.Core.Policy.HermesReservedToolsets.RequiredCore
                .Where(t => !disabled.Contains(t))
                .ToList();
            if (missing.Count > 0)
            {
                return (false,
                    "Hermes agent.disabled_toolsets is missing required toolset(s): " +
                    string.Join(", ", missing) + ". Re-run configuration.");
            }

            return (true, null);
        }
    }

    /// <summary>
    /// Removes the NorvaNo-owned MCP server entry from <c>mcp_servers:</c>,
    /// verifying its ownership marker AND its <c>--instance-id</c> value
    /// before deleting (a foreign entry carrying the
    /// same instance-id may not be deleted). Other entries are left
    /// byte-stable.
    /// </summary>
    public OpenClawConfigManager.RemoveOwnedResult RemoveProxyServer(string serverName, string expectedInstanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedInstanceId);

        lock (FileLock)
        {
            try
            {
                var configPath = ResolveConfigPath();
                // A missing file, a missing block, or a missing name all report NotFound. Only an
                // existing entry can produce a mismatch.
                if (!File.Exists(configPath))
                {
                    return new OpenClawConfigManager.RemoveOwnedResult.NotFound();
                }

                var stream = TryLoad(configPath);
                var root = stream is null ? null : RootMapping(stream);
                if (root is null ||
                    !TryGetChild(root, McpServersKey, out _, out var servers) ||
                    servers is not YamlMappingNode serversMapping ||
                    !TryGetChild(serversMapping, serverName, out _, out var entry))
                {
                    return new OpenClawConfigManager.RemoveOwnedResult.NotFound();
                }

                if (!IsOwned(entry))
                {
                    return new OpenClawConfigManager.RemoveOwnedResult.OwnershipMismatch(
                        $"MCP server '{serverName}' exists but has no NorvaNo ownership marker.");
                }

                var actualInstanceId = ReadInstanceId(entry);
                // Both the marker and the instance id must match before anything is removed. An
                // owned entry from a different install is kept.
                if (!string.Equals(actualInstanceId, expectedInstanceId, StringComparison.Ordinal))
                {
                    return new OpenClawConfigManager.RemoveOwnedResult.OwnershipMismatch(
                        $"MCP server '{serverName}' ownership marker references a different install " +
                        $"(expected instance_id '{expectedInstanceId}', found '{actualInstanceId}').");
                }

                var editor = HermesConfigYamlEditor.Load(configPath);
                // Only this one key is removed. Sibling entries under mcp_servers are left as they
                // are.
                editor.RemoveKey([McpServersKey, serverName]);
                editor.Save(configPath);
                return new OpenClawConfigManager.RemoveOwnedResult.Success();
            }
            catch (Exception ex)
            {
                // Parse errors hit while checking ownership are also reported as WriteError.
                return new OpenClawConfigManager.RemoveOwnedResult.WriteError(ex.Message);
            }
        }
    }

    /// <summary>
    /// Ownership-gated lookup by instance id: returns the <c>mcp_servers</c>
    /// key whose entry is owned and whose <c>--instance-id</c> matches
    /// (a foreign entry is never claimed).
    /// </summary>
    public string? FindServerNameByInstanceId(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);

        lock (FileLock)
        {
            var configPath = ResolveConfigPath();
            if (!File.Exists(configPath))
            {
                return null;
            }

            // Unlike Register and Remove, this has no try/catch, so a malformed file throws to the
            // caller.
            var stream = TryLoad(configPath);
            var root = stream is null ? null : RootMapping(stream);
            if (root is null ||
                !TryGetChild(root, McpServersKey, out _, out var servers) ||
                servers is not YamlMappingNode serversMapping)
            {
                return null;
            }

            foreach (var pair in serversMapping.Children)
            {
                // Keys that are not scalars, or scalars with a null value, are skipped, since no
                // name could be returned for them.
                if (pair.Key is not YamlScalarNode { Value: not null } keyScalar)
                {
                    continue;
                }

                // The first owned match in file order wins. With duplicates, later ones are not
                // reported.
                if (IsOwned(pair.Value) &&
                    string.Equals(ReadInstanceId(pair.Value), instanceId, StringComparison.Ordinal))
                {
                    return keyScalar.Value;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="serverName"/> already exists in Hermes
    /// config under <c>mcp_servers:</c> and is not owned by NorvaNo.
    /// </summary>
    public bool WouldCollide(string serverName)
    {
        return GetForeignServerInfo(serverName) is not null;
    }

    /// <summary>
    /// Snapshot of a non-NorvaNo-owned MCP server entry at
    /// <paramref name="serverName"/>, or <c>null</c> when no entry exists or
    /// the existing entry is owned by NorvaNo (so callers can show the
    /// operator what is already present and what they would be replacing).
    /// </summary>
    public OpenClawConfigManager.ForeignServerInfo? GetForeignServerInfo(string serverName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);

        lock (FileLock)
        {
            var configPath = ResolveConfigPath();
            if (!File.Exists(configPath))
            {
                return null;
            }

            // A malformed file throws from here too, rather than coming back as null.
            var stream = TryLoad(configPath);
            var root = stream is null ? null : RootMapping(stream);
            if (root is null ||
                !TryGetChild(root, McpServersKey, out _, out var servers) ||
                servers is not YamlMappingNode serversMapping ||
                !TryGetChild(serversMapping, serverName, out _, out var entry))
            {
                return null;
            }

            if (IsOwned(entry))
            {
                return null;
            }

            return new OpenClawConfigManager.ForeignServerInfo(
                Name: serverName,
                CommandSummary: SummarizeCommand(entry as YamlMappingNode),
                FirstSeenAt: null);
        }
    }

    private static YamlMappingNode BuildEntry(
        string proxyExePath,
        string instanceId,
        string dataDir,
        string? gatewayUrl,
        int policyVersion)
    {
        var env = new YamlMappingNode
        {
            { "NORVANO_DATA_DIR", dataDir }
        };
        // The gateway URL key is left out entirely when the URL is blank, rather than written as
        // empty.
        if (!string.IsNullOrWhiteSpace(gatewayUrl))
        {
            env.Add("NORVANO_GATEWAY_URL", gatewayUrl);
        }

        // YAML 1.1 would resolve a bare `1` to an integer node; pin it
        // quoted so Hermes receives the string "1".
        env.Add(
            new YamlScalarNode("NORVANO_POLICY_VERSION"),
            new YamlScalarNode(policyVersion.ToString(CultureInfo.InvariantCulture)) { Style = ScalarStyle.DoubleQuoted });

        // The instance id sits right after its flag. ReadInstanceId depends on this adjacency to
        // find it again.
        var args = new YamlSequenceNode(
            new YamlScalarNode(InstanceIdArg),
            new YamlScalarNode(instanceId));

        // Plain-scalar mapping: no real value here collides with YAML 1.1
        // scalar resolution (the policy version is pinned quoted above).
        var entry = new YamlMappingNode();
        entry.Add("command", proxyExePath);
        entry.Add(new YamlScalarNode("args"), args);
        entry.Add(new YamlScalarNode("env"), env);
        // The marker is the plain string "true", which IsOwned accepts.
        entry.Add(OwnershipMarkerKey, "true");

        return entry;
    }

    /// <summary>
    /// Builds the bridge entry: the standalone bridge exe with
    /// <c>NORVANO_GATEWAY_URL</c>/<c>NORVANO_AGENT_ID</c> env and the
    /// per-instance agent secret carried as a <c>${NORVANO_AGENT_SECRET}</c>
    /// placeholder (literal in config.yaml, interpolated by Hermes at
    /// spawn; the real secret lives in the credential store, never in Hermes
    /// config). <c>enabled</c> and <c>timeout</c> are written as plain scalars.
    /// </summary>
    private static YamlMappingNode BuildBridgeEntry(
        string bridgeExePath,
        string agentId,
        string? gatewayUrl)
    {
        var env = new YamlMappingNode();
        if (!string.IsNullOrWhiteSpace(gatewayUrl))
        {
            env.Add("NORVANO_GATEWAY_URL", gatewayUrl);
        }

        // The agent id is always written, while the gateway URL is optional.
        env.Add("NORVANO_AGENT_ID", agentId);

        // Secret carried as Hermes' native ${VAR} placeholder:
        // config.yaml holds only the placeholder; Hermes interpolates it from
        // its own environment at spawn (verified against the pinned SHA —
        // hermes_cli/config.py:532-539) and the bridge inherits it.
        env.Add("NORVANO_AGENT_SECRET", "${NORVANO_AGENT_SECRET}");

        var entry = new YamlMappingNode();
        entry.Add("command", bridgeExePath);
        entry.Add(new YamlScalarNode("env"), env);
        entry.Add(
            new YamlScalarNode("enabled"),
            new YamlScalarNode("true") { Style = ScalarStyle.Plain });
        // The bridge timeout reuses the key name "timeout" and is written as 300.
        entry.Add(
            new YamlScalarNode(ApprovalsTimeoutKey),
            new YamlScalarNode(GovernedExecTimeouts.AgentMcpTimeoutSeconds.ToString(CultureInfo.InvariantCulture))
            { Style = ScalarStyle.Plain });
        entry.Add(OwnershipMarkerKey, "true");

        return entry;
    }

    private static YamlScalarNode BuildTrueScalar()
    {
        return new YamlScalarNode("true") { Style = ScalarStyle.Plain };
    }

    private static YamlNode? TryReadServerEntry(string path, string serverName)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var stream = TryLoad(path);
        var root = stream is null ? null : RootMapping(stream);
        if (root is null ||
            !TryGetChild(root, McpServersKey, out _, out var servers) ||
            servers is not YamlMappingNode serversMapping ||
            !TryGetChild(serversMapping, serverName, out _, out var entry))
        {
            return null;
        }

        return entry;
    }

    private static YamlStream? TryLoad(string path)
    {
        var text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var stream = new YamlStream();
        using var reader = new StringReader(text);
        stream.Load(reader);
        // An empty or whitespace-only file yields null instead of a parse, so callers treat it the
        // same as a file with no mapping root. Malformed YAML still throws from Load.
        return stream.Documents.Count == 0 ? null : stream;
    }

    private static YamlMappingNode? RootMapping(YamlStream stream)
    {
        // Only the first document of a multi-document stream is consulted. A root that is a
        // sequence or scalar yields null.
        return stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlMappingNode : null;
    }

    private static bool IsOwned(YamlNode? entry)
    {
        // Ownership is the marker `x-norvano-owned: "true"` (the marker
        // this writer always emits), compared case-insensitively and without
        // trimming. Any other value is foreign data, never removable by claim.
        if (entry is not YamlMappingNode entryMapping)
        {
            return false;
        }

        // Only a scalar marker whose value equals "true" in any letter case counts as owned. A
        // mapping, a sequence, a null value, or "yes" all read as foreign.
        return TryGetChild(entryMapping, OwnershipMarkerKey, out _, out var marker)
               && marker is YamlScalarNode markerScalar
               && markerScalar.Value is not null
               && string.Equals(markerScalar.Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ReadInstanceId(YamlNode? entry)
    {
        if (entry is not YamlMappingNode entryMapping ||
            !TryGetChild(entryMapping, "args", out _, out var args) ||
            args is not YamlSequenceNode argsSequence)
        {
            return null;
        }

        // The loop stops one before the end, so a trailing "--instance-id" with no value after it
        // yields null rather than an index out of range. Only the first matching pair counts.
        for (var i = 0; i + 1 < argsSequence.Children.Count; i++)
        {
            if (argsSequence.Children[i] is YamlScalarNode arg &&
                string.Equals(arg.Value, InstanceIdArg, StringComparison.Ordinal) &&
                argsSequence.Children[i + 1] is YamlScalarNode value)
            {
                return value.Value;
            }
        }

        return null;
    }

    private static string SummarizeCommand(YamlMappingNode? entry)
    {
        if (entry is null)
        {
            return "";
        }

        var command = TryGetChild(entry, "command", out _, out var commandNode) &&
                      commandNode is YamlScalarNode commandScalar
            ? commandScalar.Value ?? ""
            : "";

        // Caps the summary at 120 characters: longer commands keep their first 117 characters plus
        // "...", so a 200-character path comes out as 117 + 3 = 120.
        return command.Length <= 120 ? command : command[..117] + "...";
    }

    private static bool TryGetChild(
        YamlMappingNode node,
        string key,
        out YamlScalarNode keyNode,
        out YamlNode value)
    {
        foreach (var pair in node.Children)
        {
            // Keys are matched ordinally and only when they are scalars, and the first match wins.
            // With duplicate keys, later duplicates are never seen by this lookup.
            if (pair.Key is YamlScalarNode scalar && string.Equals(scalar.Value, key, StringComparison.Ordinal))
            {
                keyNode = scalar;
                value = pair.Value;
                return true;
            }
        }

        keyNode = null!;
        value = null!;
        return false;
    }

    /// <summary>
    /// Outcome of <see cref="WriteHardeningPosture"/> — surfaces the two cases
    /// the caller must act on that a bare bool could not distinguish.
    /// </summary>
    /// <param name="Applied">Drifted posture was found and written into config.yaml.</param>
    /// <param name="RestartTierTouched">A written key was restart-bound (the
    /// change takes effect after the agent restarts, not immediately).</param>
    /// <param name="Warning">Config present but unreadable/unparseable, so the
    /// posture was deliberately NOT rewritten; surface this (agent surface /
    /// attention digest) so the seam still gets hardened.</param>
    public readonly record struct HardeningReassertResult(bool Applied, bool RestartTierTouched, string? Warning)
    {
        public static readonly HardeningReassertResult None = new(false, false, null);

        public static HardeningReassertResult Warn(string message) => new(false, false, message);
    }
}
