/*
 * Activates an OAuth-connected integration instance once its tokens arrive. It loads the upstream
 * record and manifest and stops if a config entry already carries this instance id. It then writes
 * the access token, plus any refresh token, into SecretStore under keys expanded from the manifest
 * templates. Next it writes either a policy-enforcing proxy entry or a direct command entry into
 * the OpenClaw config with an ownership marker, and completes the matching action item. Written
 * keys and the added server name are tracked so later failures, exceptions or cancellation run
 * Rollback, which undoes them best-effort.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.ActionItems;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

public static class OAuthActivation
{
    /// <summary>
    /// Throws only for a blank instance id, null tokens or an already-cancelled token; every check
    /// before the try block returns an ActivationResult without having written anything.
    /// </summary>
    public static async Task<ActivationResult> ActivateAsync(
        string instanceId,
        TokenBundle tokens,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentNullException.ThrowIfNull(tokens);
        ct.ThrowIfCancellationRequested();

        // Step 1: Load UpstreamRecord.
        var upstream = McpUpstreams.Get(instanceId);
        if (upstream is null)
            return new ActivationResult.InstanceNotFound();

        // Step 2: Load manifest.
        var manifest = IntegrationCatalog.LoadManifest(upstream.IntegrationId);
        if (manifest is null)
            return new ActivationResult.ManifestNotFound();

        // Fail-fast: already active?
        if (OpenClawConfigManager.FindServerNameByInstanceId(instanceId) is not null)
            return new ActivationResult.AlreadyActive();

        // Resolve SecretStore binary.
        Func<string?> secretStoreExeResolver = IntegrationInstaller.SecretStoreExeOverride
                                               ?? OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var secretStoreExe = secretStoreExeResolver();
        if (string.IsNullOrWhiteSpace(secretStoreExe))
            return new ActivationResult.SecretStoreError("SecretStore executable not found.");

        // Compute integration data directory for $ paths.
        var dataRoot   = OpenClawService.GetNorvaNoDataDirectory();
        // For example, data root D, integration "x" and instance "i" give D/integrations/x/i,
        // which is passed to the key expansion.
        var dataPath   = Path.Combine(dataRoot, "integrations", upstream.IntegrationId, instanceId);

        // Expand SecretStore keys — reuse the same logic as IntegrationInstaller.
        var storageKeys = manifest.Credentials.Storage.SecretStoreKeys;
        // Both templates are required even when the server sent no refresh token; a missing one is
        // reported as ManifestNotFound.
        if (!storageKeys.TryGetValue("access_token", out var accessKeyTemplate) ||
            !storageKeys.TryGetValue("refresh_token", out var refreshKeyTemplate))
            return new ActivationResult.ManifestNotFound();

        // No OAuth env values are supplied to the expansion here; the full storageKeys map is
        // still passed alongside the template.
        var emptyOAuthEnv = new Dictionary<string, string>(StringComparer.Ordinal);
        var accessTokenKey  = IntegrationInstaller.ExpandSubstitutions(accessKeyTemplate,  instanceId, dataPath, emptyOAuthEnv, storageKeys);
        var refreshTokenKey = IntegrationInstaller.ExpandSubstitutions(refreshKeyTemplate, instanceId, dataPath, emptyOAuthEnv, storageKeys);

        // Determine if we actually have a refresh_token from the server.
        var hasRefreshToken = !string.IsNullOrEmpty(tokens.RefreshToken);

        // Track what we've written for rollback.
        var writtenKeys = new List<string>();
        // Stays null until the config write succeeds, so Rollback removes a server entry only if
        // this run added it.
        string? addedServerName = null;

        try
        {
            // Step 2c: Store access_token.
            var (atSet, atMsg) = await IntegrationInstaller.RunSecretStoreSetAsync(secretStoreExe, accessTokenKey, tokens.AccessToken, ct)
                .ConfigureAwait(false);
            // No rollback is needed here because writtenKeys is still empty.
            if (!atSet)
                return new ActivationResult.SecretStoreError($"Failed to store access_token: {atMsg}");
            writtenKeys.Add(accessTokenKey);
            // Cancellation from here on lands in the OperationCanceledException catch, which
            // deletes the key just stored.
            ct.ThrowIfCancellationRequested();

            // Step 2d: Store refresh_token only if non-empty.
            if (hasRefreshToken)
            {
                // The null-forgiving operator rests on hasRefreshToken, which is true only for a
                // non-empty refresh token.
                var (rtSet, rtMsg) = await IntegrationInstaller.RunSecretStoreSetAsync(secretStoreExe, refreshTokenKey, tokens.RefreshToken!, ct)
                    .ConfigureAwait(false);
                if (!rtSet)
                {
                    Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
                    return new ActivationResult.SecretStoreError($"Failed to store refresh_token: {rtMsg}");
                }
                writtenKeys.Add(refreshTokenKey);
                ct.ThrowIfCancellationRequested();
            }

            // Step 3 + 4: Build server entry and write openclaw.json.
            // Instances with a PolicyFile get the proxy entry (policy enforcement);
            // the others get the legacy env-var-lookup form.
            JsonObject? serverEntry = !string.IsNullOrWhiteSpace(upstream.PolicyFile)
                ? BuildProxyServerEntry(instanceId, upstream)
                : BuildServerEntry(upstream);
            // Only the proxy branch can yield null, when no McpProxy executable resolves; any
            // stored tokens are deleted first.
            if (serverEntry is null)
            {
                Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
                return new ActivationResult.OpenClawWriteError("McpProxy executable not found; cannot enforce integration policy.");
            }

            // The instance id in this marker is what FindServerNameByInstanceId and
            // RemoveOwnedMcpServer later match on.
            var ownership = new OpenClawConfigManager.OwnershipMarker(
                InstanceId:       instanceId,
                IntegrationId:    upstream.IntegrationId,
                InstalledAt:      DateTimeOffset.UtcNow,
                ManifestRevision: manifest.Version);

            var (written, writeMsg) = OpenClawConfigManager.AddOrUpdateOwnedMcpServer(upstream.ServerName, serverEntry, ownership);
            if (!written)
            {
                Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
                return new ActivationResult.OpenClawWriteError(writeMsg ?? "Unknown write error.");
            }
            // Set only after a confirmed write, so if completing the action item throws, the catch
            // removes this entry as well as the keys.
            addedServerName = upstream.ServerName;

            // Step 5: Success.
            ActionItemStore.Complete($"connect-oauth-{instanceId}", "install_integration");
            return new ActivationResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Cleanup runs before the rethrow, so the caller sees the cancellation with nothing
            // left behind.
            Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including one from the config or action-item stage, is reported
            // as a SecretStoreError carrying its message.
            Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
            return new ActivationResult.SecretStoreError(ex.Message);
        }
    }

    /// <summary>
    /// Legacy server entry form — bypasses policy enforcement. Used for instances
    /// that have no PolicyFile.
    /// </summary>
    private static JsonObject BuildServerEntry(UpstreamRecord upstream)
    {
        // "args" is added only when there are arguments, while "env" is always present, as an
        // empty object if the record has no env.
        var command = new JsonObject { ["command"] = upstream.Command };
        if (upstream.Args.Count > 0)
        {
            var argsArray = new JsonArray();
            foreach (var a in upstream.Args)
                argsArray.Add(a);
            command["args"] = argsArray;
        }

        // Clone each env node — JsonNodes are parent-owned and cannot move between parents.
        var envObj = new JsonObject();
        foreach (var (k, v) in upstream.Env)
            envObj[k] = v.DeepClone();
        command["env"] = envObj;

        return command;
    }

    /// <summary>
    /// Returns null instead of throwing when no proxy executable resolves, leaving ActivateAsync to
    /// roll back and report the error.
    /// </summary>
    private static JsonObject? BuildProxyServerEntry(string instanceId, UpstreamRecord upstream)
    {
        Func<string?> mcpProxyExeResolver = IntegrationInstaller.McpProxyExeOverride
                                            ?? OpenClawMcpBridgeConfig.ResolveMcpProxyExePath;
        var mcpProxyExe = mcpProxyExeResolver();

        if (string.IsNullOrWhiteSpace(mcpProxyExe))
            return null;

        // Always stamp policy version 1.
        return McpProxyEntryBuilder.Build(mcpProxyExe, instanceId, upstream, policyVersion: 1);
    }

    /// <summary>
    /// Runs synchronously and does not observe the cancellation token, so cleanup still completes
    /// after cancellation; each step swallows its own exception so one failure cannot stop the
    /// rest.
    /// </summary>
    private static void Rollback(
        string secretStoreExe,
        IReadOnlyList<string> writtenKeys,
        string? addedServerName,
        string? instanceId)
    {
        // Delete written SecretStore keys.
        foreach (var key in writtenKeys)
        {
            try { IntegrationInstaller.RunSecretStore(secretStoreExe, "delete", key); }
            catch { /* best-effort */ }
        }

        // Remove added OpenClaw server entry.
        if (addedServerName is not null)
        {
            // The null-forgiving operator is safe in practice because ActivateAsync sets
            // addedServerName only alongside a non-blank instanceId.
            try { OpenClawConfigManager.RemoveOwnedMcpServer(addedServerName, instanceId!); }
            catch { /* best-effort */ }
        }
    }
}
