/*
 * ActivateAsync looks up the upstream record for the instance, loads its manifest, and stops if
 * OpenClaw already lists a server owned by this instance. It then stores the access token, and the
 * refresh token when present, in SecretStore under keys expanded from the manifest's templates.
 * Next it builds a server entry, proxied through McpProxy when the upstream has a policy file and
 * direct otherwise, and adds it to OpenClaw's config with an ownership marker. writtenKeys and
 * addedServerName record each change as it lands, so Rollback undoes only those changes.
 * Cancellation rolls back and rethrows, while any other exception rolls back and returns an error
 * result.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.ActionItems;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Activates an OAuth-connected integration config instance: stores its tokens in SecretStore and registers its
/// MCP server in OpenClaw's config. Any partial change is rolled back when a step fails.
/// </summary>
public static class OAuthActivation
{
    /// <summary>
    /// The checks before the try block return without writing anything, so none of them needs a
    /// rollback.
    /// </summary>
    public static async Task<ActivationResult> ActivateAsync(string instanceId, TokenBundle tokens, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentNullException.ThrowIfNull(tokens);
        ct.ThrowIfCancellationRequested();

        var upstream = McpUpstreams.Get(instanceId);
        if (upstream is null)
        {
            return new ActivationResult.InstanceNotFound();
        }

        var manifest = IntegrationCatalog.LoadManifest(upstream.IntegrationId);
        if (manifest is null)
        {
            return new ActivationResult.ManifestNotFound();
        }

        // A non-null server name means this instance was already activated, so no tokens are
        // written and no entry is added.
        if (OpenClawConfigManager.FindServerNameByInstanceId(instanceId) is not null)
        {
            return new ActivationResult.AlreadyActive();
        }

        var resolver = IntegrationInstaller.SecretStoreExeOverride ?? OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var secretStoreExe = resolver();
        if (string.IsNullOrWhiteSpace(secretStoreExe))
        {
            return new ActivationResult.SecretStoreError("SecretStore executable not found.");
        }

        var instanceDir = Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "integrations", upstream.IntegrationId, instanceId);
        var secretStoreKeys = manifest.Credentials.Storage.SecretStoreKeys;
        // Both templates are required even when the bundle has no refresh token; a missing
        // template is reported as ManifestNotFound.
        if (!secretStoreKeys.TryGetValue("access_token", out var accessTokenTemplate) ||
            !secretStoreKeys.TryGetValue("refresh_token", out var refreshTokenTemplate))
        {
            return new ActivationResult.ManifestNotFound();
        }

        var substitutions = new Dictionary<string, string>(StringComparer.Ordinal);
        var accessTokenKey = IntegrationInstaller.ExpandSubstitutions(accessTokenTemplate, instanceId, instanceDir, substitutions, secretStoreKeys);
        var refreshTokenKey = IntegrationInstaller.ExpandSubstitutions(refreshTokenTemplate, instanceId, instanceDir, substitutions, secretStoreKeys);
        // A null or empty refresh token skips the second write, so writtenKeys then holds only the
        // access token key.
        var hasRefreshToken = !string.IsNullOrEmpty(tokens.RefreshToken);

        var writtenKeys = new List<string>();
        string? addedServerName = null;
        try
        {
            var (accessOk, accessError) = await IntegrationInstaller.RunSecretStoreSetAsync(secretStoreExe, accessTokenKey, tokens.AccessToken, ct).ConfigureAwait(false);
            if (!accessOk)
            {
                // Nothing has been written yet, so this path returns without calling Rollback.
                return new ActivationResult.SecretStoreError($"Failed to store access_token: {accessError}");
            }
            writtenKeys.Add(accessTokenKey);
            ct.ThrowIfCancellationRequested();

            if (hasRefreshToken)
            {
                var (refreshOk, refreshError) = await IntegrationInstaller.RunSecretStoreSetAsync(secretStoreExe, refreshTokenKey, tokens.RefreshToken!, ct).ConfigureAwait(false);
                if (!refreshOk)
                {
                    // addedServerName is still null here, so Rollback only deletes the keys
                    // already written; the same holds for the two later failure paths before the
                    // config write succeeds.
                    Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
                    return new ActivationResult.SecretStoreError($"Failed to store refresh_token: {refreshError}");
                }
                writtenKeys.Add(refreshTokenKey);
                ct.ThrowIfCancellationRequested();
            }

            // A null entry can only come from the proxy path, when the McpProxy executable cannot
            // be resolved.
            var entry = !string.IsNullOrWhiteSpace(upstream.PolicyFile)
                ? BuildProxyServerEntry(instanceId, upstream)
                : BuildServerEntry(upstream);
            if (entry is null)
            {
                Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
                return new ActivationResult.OpenClawWriteError("McpProxy executable not found; cannot enforce integration policy.");
            }

            var marker = new OpenClawConfigManager.OwnershipMarker(instanceId, upstream.IntegrationId, DateTimeOffset.UtcNow, manifest.Version);
            var (writeOk, writeError) = OpenClawConfigManager.AddOrUpdateOwnedMcpServer(upstream.ServerName, entry, marker);
            if (!writeOk)
            {
                Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
                return new ActivationResult.OpenClawWriteError(writeError ?? "Unknown write error.");
            }
            // The name is recorded only after a successful write, so Rollback never removes an
            // entry that this call did not add.
            addedServerName = upstream.ServerName;

            // The action item id is built from the instance, so instance "abc" completes
            // "connect-oauth-abc".
            ActionItemStore.Complete($"connect-oauth-{instanceId}", "install_integration");
            return new ActivationResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Rolling back before rethrowing means a cancelled activation leaves no stored tokens,
            // and the caller still sees the cancellation.
            Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, including one from the config write, is returned as a
            // SecretStoreError carrying only the exception message.
            Rollback(secretStoreExe, writtenKeys, addedServerName, instanceId);
            return new ActivationResult.SecretStoreError(ex.Message);
        }
    }

    private static JsonObject BuildServerEntry(UpstreamRecord upstream)
    {
        // "args" is omitted when the list is empty, while "env" is always written, even as an
        // empty object.
        var entry = new JsonObject { ["command"] = upstream.Command };
        if (upstream.Args.Count > 0)
        {
            var args = new JsonArray();
            foreach (var arg in upstream.Args)
            {
                args.Add(arg);
            }
            entry["args"] = args;
        }

        var env = new JsonObject();
        foreach (var (name, value) in upstream.Env)
        {
            // Cloning is needed because a JsonNode can have only one parent, and attaching the
            // upstream's own node would throw if it already has one.
            env[name] = value.DeepClone();
        }
        entry["env"] = env;
        return entry;
    }

    private static JsonObject? BuildProxyServerEntry(string instanceId, UpstreamRecord upstream)
    {
        var resolver = IntegrationInstaller.McpProxyExeOverride ?? OpenClawMcpBridgeConfig.ResolveMcpProxyExePath;
        var proxyExe = resolver();
        if (string.IsNullOrWhiteSpace(proxyExe))
        {
            return null;
        }

        return McpProxyEntryBuilder.Build(proxyExe, instanceId, upstream, 1);
    }

    private static void Rollback(string secretStoreExe, IReadOnlyList<string> writtenKeys, string? addedServerName, string instanceId)
    {
        foreach (var key in writtenKeys)
        {
            try
            {
                // Each delete has its own try block, so one failed delete does not stop the
                // others.
                IntegrationInstaller.RunSecretStore(secretStoreExe, ["delete", key]);
            }
            catch
            {
                // Best effort.
            }
        }

        if (addedServerName is not null)
        {
            try
            {
                OpenClawConfigManager.RemoveOwnedMcpServer(addedServerName, instanceId);
            }
            catch
            {
                // Best effort.
            }
        }
    }
}
