using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.ActionItems;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Policy;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Orchestrates the entire integration install lifecycle: prerequisite check →
/// staging → secret storage → OpenClaw registration → health probe →
/// commit or rollback.
///
/// Design invariants enforced here:
/// - Prerequisites are a hard gate. Install must not proceed if any prereq
///   is unsatisfied; no partial state is written.
/// - Staged-then-committed install. Config and manifest snapshot are written to
///   <c>{data}/integrations/{id}/{instance}.staging/</c> first, then moved to
///   the final location. Any failure rolls back.
/// - Secrets never touch disk. Only SecretStore key references appear in the
///   MCP config.
/// </summary>
public static class IntegrationInstaller
{
    /// <summary>
    /// Test-only: override the HTTP probe function used during health check.
    /// Returns the HttpStatusCode of the probe response.
    /// When null, the production probe is used.
    /// </summary>
    internal static Func<HealthProbeRequest,CancellationToken,Task<HttpStatusCode>> HealthProbeOverride { get; set; }

    /// <summary>
    /// Test-only: override the SecretStore exe path.
    /// </summary>
    internal static Func<string> SecretStoreExeOverride { get; set; }

    /// <summary>
    /// Test-only: override the AgentMailBridge exe path used by Http-backend
    /// installs (e.g. AgentMail). Mirrors <see cref="SecretStoreExeOverride"/>.
    /// </summary>
    internal static Func<string> AgentMailBridgeExeOverride { get; set; }

    /// <summary>
    /// Test-only: override the McpProxy executable path. Mirrors
    /// <see cref="AgentMailBridgeExeOverride"/>; allows the policy-gated
    /// install path to be smoke-tested without a real proxy on disk.
    /// </summary>
    internal static Func<string> McpProxyExeOverride { get; set; }

    /// <summary>
    /// Test-only: override the npx package smoke test function. Returns
    /// (success, errorMessage).
    /// </summary>
    internal static Func<string,IReadOnlyList<string>,IReadOnlyDictionary<string,string>,CancellationToken,Task<(bool Success,string Error)>> NpxSmokeTestOverride { get; set; }

    /// <summary>
    /// Test-only: override the supply-chain integrity verification. When
    /// set, <see cref="VerifyNpmPackageIntegrityAsync"/> is bypassed and the
    /// delegate is called with (package, versionConstraint, expectedSha256)
    /// and returns (success, errorMessage).
    /// </summary>
    internal static Func<string,string,string,CancellationToken,Task<(bool Success,string Error)>> IntegrityVerifierOverride { get; set; }

    // -------------------------------------------------------------------------
    // Install
    // -------------------------------------------------------------------------

    /// <summary>
    /// Installs an integration. Runs prereq check, stages config to a
    /// staging directory, stores declared secrets via <c>secretstore.exe</c>,
    /// registers the MCP server with the active agent's tool-server catalog,
    /// performs a health probe (HTTP for Http-backend integrations; a
    /// stdio JSON-RPC smoke test for npx-backend integrations),
    /// commits on success, rolls back on any failure.
    /// </summary>
    /// <param name="catalogId">Stable integration identifier (e.g. "github").</param>
    /// <param name="desiredServerName">
    /// UX label for the MCP server. Defaults to <paramref name="catalogId"/> when blank.
    /// </param>
    /// <param name="configValues">
    /// User-supplied config conforming to the manifest's <c>config_schema</c>.
    /// Values whose field corresponds to a <c>secret_store_keys</c> entry are routed
    /// through <c>secretstore.exe</c>; others are persisted as plain config.
    /// </param>
    /// <param name="policyTemplateId">
    /// Id of a <c>policy_templates</c> entry in the manifest. The template
    /// selects which tools the integration is allowed to invoke. Required.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="writer">
    /// Agent MCP config writer. Defaults to
    /// <see cref="OpenClawMcpConfigWriter"/>.
    /// </param>
    /// <param name="gatewayUrl">
    /// Optional gateway URL passed to the policy proxy registration.
    /// </param>
    public static async Task<InstallResult> InstallAsync(
        string catalogId,
        string desiredServerName,
        IReadOnlyDictionary<string,string> configValues,
        string policyTemplateId,
        CancellationToken ct=default,
        IAgentMcpConfigWriter writer=null,
        string gatewayUrl=null
    ) {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogId);
        ArgumentNullException.ThrowIfNull(configValues);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyTemplateId);

        if ( writer==null ) {
            writer=new OpenClawMcpConfigWriter();
        }

        // Reserved-id guard: '__system_bridge' is the synthetic catalog id of
        // the always-on system bridge entry. Fail fast before any disk or
        // secret-store side effect.
        if ( string.Equals(catalogId,"__system_bridge",StringComparison.Ordinal) ) {
            return new InstallResult.InstallError(
                $"'{catalogId}' is a reserved integration id."
            );
        }

        if ( IntegrationCatalog.GetEntry(catalogId)==null ) {
            return new InstallResult.InstallError($"Unknown integration id '{catalogId}'.");
        }

        IntegrationManifest manifest=IntegrationCatalog.LoadManifest(catalogId);
        if ( manifest==null ) {
            return new InstallResult.InstallError(
                $"Manifest for '{catalogId}' could not be loaded or failed integrity check."
            );
        }

        // Step 1: Prerequisite gate. No partial state should be written if we fail here.
        PrerequisiteCheckResult prereqResult=await IntegrationPrerequisites
            .CheckAllAsync(manifest,ct)
            .ConfigureAwait(false);
        // Nothing has touched disk or the secret store yet, so no rollback is needed here.
        if ( !prereqResult.IsSatisfied ) {
            return new InstallResult.PrerequisiteUnsatisfied(prereqResult.Unsatisfied);
        }

        // The server name is also the key used by the writer's collision check and by uninstall.
        string serverName=string.IsNullOrWhiteSpace(desiredServerName)
            ? catalogId
            : desiredServerName;

        // The "N" format gives 32 hex digits with no hyphens. The id is used directly as a
        // directory name and as a secret-key substitution.
        string instanceId=Guid.NewGuid().ToString("N");
        string dataDir=OpenClawService.GetNorvaNoDataDirectory();
        string integrationDir=Path.Combine(
            dataDir,
            "integrations",
            catalogId
        );
        // Staging is a sibling of the final directory under the same parent, so the commit is a
        // single Directory.Move within one folder.
        string stagingDir=Path.Combine(integrationDir,instanceId+".staging");
        string finalDir=Path.Combine(integrationDir,instanceId);

        var session=new InstallSession();

        try {
            // Step 2: Stage config + secret metadata under the staging directory.
            InstallResult stageResult=await StageAndStoreSecretsAsync(
                session,
                manifest,
                catalogId,
                stagingDir,
                finalDir,
                instanceId,
                configValues,
                policyTemplateId,
                ct
            ).ConfigureAwait(false);

            if ( stageResult!=null ) {
                return stageResult;
            }

            // Resolve the upstream command + env. The supported substitution
            // forms in env templates are:
            //   {{config_dir}}             - the final (post-commit) instance dir
            //   {{instance_id}}            - the freshly generated instance id
            //   {{config.<field>}}         - a user-supplied config value
            //   {{secret.<field>}}         - a declared secret_store_keys field
            //                                (emitted as an exec SecretRef)
            string backend=string.IsNullOrWhiteSpace(manifest.Upstream.Backend)
                ? "http"
                : manifest.Upstream.Backend;

            string command;
            IReadOnlyList<string> args;
            IReadOnlyDictionary<string,JsonNode> env;
            string transport;
            Func<CancellationToken,Task<HealthProbeResult>> probe;
            switch ( backend ) {
            case "http": {
                // HTTP/SSE backend (e.g. AgentMail): the upstream is a remote
                // service, so the agent talks to it through the bridge exe.
                string agentMailBridgeExe=(AgentMailBridgeExeOverride ?? OpenClawMcpBridgeConfig.ResolveAgentMailBridgeExePath)();
                if ( string.IsNullOrWhiteSpace(agentMailBridgeExe) ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    return new InstallResult.InstallError("AgentMailBridge executable not found.");
                }

                command=agentMailBridgeExe;
                args=manifest.Upstream.Args;
                env=BuildResolvedEnv(
                    manifest.Upstream.Env,
                    instanceId,
                    finalDir,
                    configValues,
                    manifest.Credentials.Storage.SecretStoreKeys
                );
                transport=string.IsNullOrWhiteSpace(manifest.Upstream.Transport)
                    ? "http"
                    : manifest.Upstream.Transport;

                // The probe is only built here. It runs after commit and registration, so it
                // exercises the registered configuration.
                probe=probeCt=>RunHttpHealthProbeAsync(manifest,catalogId,instanceId,configValues,probeCt);
                break;
            }
            case "npx": {
                // Resolve npx / node to absolute paths so the smoke test spawn
                // and the registered command are identical. When npx is missing
                // we abort before anything is committed.
                string npxExe=PrerequisiteDetector.FindBinaryExtended("npx");
                string nodeExe=PrerequisiteDetector.FindBinaryExtended("node");
                // Both binaries must resolve, even though only npx is spawned.
                if ( string.IsNullOrWhiteSpace(npxExe)||string.IsNullOrWhiteSpace(nodeExe) ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    // Should be unreachable because CheckAllAsync above gates
                    // on these same prerequisites; defensive guard for the
                    // discovery race window.
                    return new InstallResult.InstallError(
                        "node present per prereq check but binary path not resolvable - check PATH configuration."
                    );
                }

                // Supply-chain integrity check. Resolves the package tarball
                // URL via `npm view <pkg>[@<constraint>] dist.tarball`,
                // downloads it, computes SHA-256, and compares to the manifest
                // pin. Manifests that omit `upstream.integrity_sha256` skip the
                // check entirely.
                if ( !string.IsNullOrWhiteSpace(manifest.Upstream.IntegritySha256) ) {
                    (bool Success,string Error) integrityResult=
                        await (IntegrityVerifierOverride ?? VerifyNpmPackageIntegrityAsync)(
                            manifest.Upstream.Package,
                            manifest.Upstream.VersionConstraint,
                            manifest.Upstream.IntegritySha256,
                            ct
                        ).ConfigureAwait(false);
                    if ( !integrityResult.Success ) {
                        await session.RollbackAsync().ConfigureAwait(false);
                        return new InstallResult.InstallError(
                            "Supply-chain integrity check failed: "+integrityResult.Error
                        );
                    }
                }

                command=npxExe;
                // When no constraint is declared, the bare package name is passed and npx resolves
                // whatever version it selects.
                string versionedPackage=manifest.Upstream.Package;
                if ( !string.IsNullOrWhiteSpace(manifest.Upstream.VersionConstraint) ) {
                    versionedPackage+="@"+manifest.Upstream.VersionConstraint;
                }

                var resolvedArgs=new List<string> { "-y",versionedPackage };
                resolvedArgs.AddRange(manifest.Upstream.Args);
                args=resolvedArgs;

                env=BuildResolvedEnv(
                    manifest.Upstream.Env,
                    instanceId,
                    finalDir,
                    configValues,
                    manifest.Credentials.Storage.SecretStoreKeys
                );
                transport="stdio";

                // These locals are captured by the probe lambda, which only runs after commit.
                string smokeCommand=command;
                IReadOnlyList<string> smokeArgs=args;
                // The env is flattened here, before CommitAndRegisterAsync. An npx env containing
                // a secret reference therefore aborts before anything is moved or registered.
                Dictionary<string,string> smokeEnv
                    =FlattenLiteralEnv(env);

                probe=async probeCt=>{
                    (bool Success,string Error)smoke
                        =await (NpxSmokeTestOverride ?? NpxSmokeTestAsync)(
                            smokeCommand,
                            smokeArgs,
                            smokeEnv,
                            probeCt
                        ).ConfigureAwait(false);

                    return new HealthProbeResult(
                        Ok:smoke.Success,
                        StatusCode:null,
                        UserMessage:smoke.Success ? "" : smoke.Error ?? "Health probe failed.",
                        RecoveryHint:null
                    );
                };
                break;
            }
            default: {
                await session.RollbackAsync().ConfigureAwait(false);
                return new InstallResult.InstallError(
                    $"Unsupported backend: '{backend}'."
                );
            }
            }

            // Commit + register before the health probe; the rollback path
            // undoes the registration when the probe fails.
            bool isOAuth=IsOAuthIntegration(manifest);
            // A null return means the directory is committed, the upstream record is added and,
            // for non-OAuth, the server is registered. Each of these has a matching rollback
            // handler.
            InstallResult commitResult=await CommitAndRegisterAsync(
                session,
                manifest,
                catalogId,
                serverName,
                instanceId,
                stagingDir,
                finalDir,
                command,
                args,
                env,
                transport,
                policyTemplateId,
                configValues,
                isOAuth,
                writer,
                dataDir,
                gatewayUrl,
                ct
            ).ConfigureAwait(false);
            if ( commitResult!=null ) {
                return commitResult;
            }

            // OAuth installs were not registered with the agent in CommitAndRegisterAsync. The
            // probe is replaced because no token exists yet.
            if ( isOAuth ) {
                // OAuth installs finish on Connect; seed the action item and
                // skip the health probe.
                InstallResult seedError=SeedConnectOAuthActionItem(
                    session,
                    instanceId,
                    catalogId,
                    manifest.DisplayName
                );
                if ( seedError!=null ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    return seedError;
                }

                // This stub always reports Ok, so ProbeAndFinalizeAsync discards the session and
                // keeps the committed directory, the upstream record and the seeded action item.
                probe=_=>Task.FromResult(new HealthProbeResult(
                    Ok:true,
                    StatusCode:null,
                    UserMessage:"",
                    RecoveryHint:null
                ));
            }

            InstallResult finalResult=await ProbeAndFinalizeAsync(session,instanceId,serverName,probe,ct)
                .ConfigureAwait(false);
            // Install action items are completed only on Success, so a failed install leaves the
            // inbox entry open for a retry.
            if ( finalResult is InstallResult.Success ) {
                CompleteMatchingInstallActionItems(catalogId);
            }

            return finalResult;
        } catch ( OperationCanceledException ) {
            await session.RollbackAsync().ConfigureAwait(false);
            throw;
        } catch ( Exception ex ) {
            await session.RollbackAsync().ConfigureAwait(false);
            return new InstallResult.InstallError(ex.Message);
        }
    }

    // -------------------------------------------------------------------------
    // Uninstall
    // -------------------------------------------------------------------------

    /// <summary>
    /// Uninstalls a previously-installed integration by instance id.
    /// Removes the agent MCP config entry, then deletes the install directory
    /// only after the MCP entry is confirmed removed.
    ///
    /// The ownership marker in the agent MCP config is verified before removal.
    /// If the marker doesn't match the expected instance, the uninstall refuses
    /// rather than removing a different install's entry.
    /// </summary>
    /// <param name="instanceId">Instance id (directory name) of the install to remove.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="writer">
    /// Agent MCP config writer. Defaults to
    /// <see cref="OpenClawMcpConfigWriter"/>.
    /// </param>
    public static async Task<UninstallResult> UninstallAsync(
        string instanceId,
        CancellationToken ct=default,
        IAgentMcpConfigWriter writer=null
    ) {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        if ( writer==null ) {
            writer=new OpenClawMcpConfigWriter();
        }

        UpstreamRecord upstream=McpUpstreams.Get(instanceId);
        if ( upstream==null ) {
            return new UninstallResult.NotFound();
        }

        // Remove agent MCP config entry (with ownership-marker check).
        // Prefer the persisted ServerName recorded at install time; otherwise
        // look the entry up by instance id.
        string serverName=!string.IsNullOrWhiteSpace(upstream.ServerName)
            ? upstream.ServerName
            : writer.FindServerNameByInstanceId(instanceId);

        // When neither a stored ServerName nor a lookup by instance id yields a name, the
        // agent-config removal is skipped and the local cleanup still runs.
        if ( serverName!=null ) {
            OpenClawConfigManager.RemoveOwnedResult removeResult=writer.RemoveProxyServer(serverName,instanceId);

            // An ownership mismatch returns before McpUpstreams.Remove, the secret deletes and the
            // directory delete, so a foreign entry leaves every local trace of this instance
            // intact.
            if ( removeResult is OpenClawConfigManager.RemoveOwnedResult.OwnershipMismatch mismatch2 ) {
                return new UninstallResult.OwnershipMismatch(mismatch2.Message);
            }

            if ( removeResult is OpenClawConfigManager.RemoveOwnedResult.WriteError writeErr2 ) {
                return new UninstallResult.UninstallError(
                    $"Failed to remove MCP server '{serverName}': {writeErr2.Message}"
                );
            }
        }

        // Cancellation is honoured only after the agent entry is gone. Cancelling here leaves the
        // in-memory record, the secrets and the directory in place.
        ct.ThrowIfCancellationRequested();

        // Remove from in-memory upstreams only after the agent MCP config entry
        // is confirmed gone.
        McpUpstreams.Remove(instanceId);

        // The manifest declares the secret keys, so it is needed to delete them.
        NorvaNo.Bootstrap.Core.Integrations.IntegrationManifest manifest
            =NorvaNo.Bootstrap.Core.Integrations.IntegrationCatalog.LoadManifest(upstream.IntegrationId);

        string dataDir=OpenClawService.GetNorvaNoDataDirectory();
        string installDir=Path.Combine(dataDir,"integrations",upstream.IntegrationId,instanceId);

        // When the manifest can no longer be loaded, the secret keys cannot be derived. Secrets
        // are left in the store while the directory is still removed.
        if ( manifest!=null ) {
            string secretStoreExe=SecretStoreExeOverride!=null
                ?SecretStoreExeOverride()
                :OpenClawMcpBridgeConfig.ResolveSecretStoreExePath();
            if ( !string.IsNullOrWhiteSpace(secretStoreExe) ) {
                foreach ( KeyValuePair<string,string> kv in manifest.Credentials.Storage.SecretStoreKeys ) {
                    // The key is rebuilt with the same instanceId and install directory used at
                    // install time. An empty config map makes any "{{config.x}}" in the prefix
                    // expand to "", which matches install only when the prefix has no config
                    // tokens.
                    string prefix=ExpandSubstitutions(
                        kv.Value,
                        instanceId,
                        installDir,
                        new Dictionary<string,string>(StringComparer.Ordinal),
                        manifest
                            .Credentials
                            .Storage
                            .SecretStoreKeys
                    );
                    // Best-effort - a failed delete does not block the
                    // directory cleanup below.
                    await RunSecretStoreAsync(secretStoreExe,["delete",prefix],ct).ConfigureAwait(false);
                }
            }
        }

        // Remove committed install directory (best-effort).
        await SafeDeleteDirectory(installDir).ConfigureAwait(false);

        // Install items are matched by catalog id and connect items by instance id.
        CompleteMatchingInstallActionItems(upstream.IntegrationId);
        CompleteMatchingConnectActionItems(instanceId);

        return new UninstallResult.Success();
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Creates the staging directory, writes config.json + manifest.snapshot.json,
    /// and stores each declared secret via secretstore.exe. Rolls back and
    /// returns an error result on any failure.
    /// Returns <c>null</c> on success.
    /// </summary>
    private static async Task<InstallResult> StageAndStoreSecretsAsync(
        InstallSession session,
        IntegrationManifest manifest,
        string catalogId,
        string stagingDir,
        string finalDir,
        string instanceId,
        IReadOnlyDictionary<string,string> configValues,
        string policyTemplateId,
        CancellationToken ct
    ) {
        // Cancellation is checked before the directory is created, so nothing needs undoing yet.
        ct.ThrowIfCancellationRequested();

        Directory.CreateDirectory(stagingDir);

        // A single handler covers both directory states. Before Directory.Move only stagingDir
        // exists; after the move only finalDir exists. Whichever is missing is skipped by
        // SafeDeleteDirectory. This handler is registered first, so it runs last during rollback.
        session.Register(async () => {
            await SafeDeleteDirectory(stagingDir).ConfigureAwait(false);
            await SafeDeleteDirectory(finalDir).ConfigureAwait(false);
        });

        // Write a marker file so on-disk scanners can tell staging from a
        // committed install.
        await File
            .WriteAllTextAsync(
                Path.Combine(stagingDir,".staging"),
                DateTimeOffset.UtcNow.ToString("O"),
                ct
            )
            .ConfigureAwait(false);

        // Write manifest snapshot.
        await WriteManifestSnapshotAsync(stagingDir,catalogId,ct).ConfigureAwait(false);

        // Write config.json but omit fields that are routed to the secret
        // store — their plaintext must never touch disk.
        await WriteConfigJsonAsync(
            stagingDir,
            configValues,
            manifest.Credentials.Storage.SecretStoreKeys,
            ct
        ).ConfigureAwait(false);

        // Validation runs after the files are written, so its failures rely on the directory
        // handler registered above.
        InstallResult.ValidationError validationError=ValidateUserConfig(
            manifest,
            configValues
        );

        if ( validationError!=null ) {
            await session.RollbackAsync().ConfigureAwait(false);
            return validationError;
        }

        // This check guarantees the template exists, which CommitAndRegisterAsync relies on when
        // it calls First.
        InstallResult.InstallError policyError=ValidatePolicyTemplateSelection(
            manifest,
            policyTemplateId
        );

        if ( policyError!=null ) {
            await session.RollbackAsync().ConfigureAwait(false);
            return policyError;
        }

        // Step 4: Store declared secrets via secretstore.exe.
        if ( manifest.Credentials.Storage.SecretStoreKeys.Count>0 ) {
            string secretStoreExe=SecretStoreExeOverride!=null
                ?SecretStoreExeOverride()
                :OpenClawMcpBridgeConfig.ResolveSecretStoreExePath();
            if ( string.IsNullOrWhiteSpace(secretStoreExe) ) {
                await session.RollbackAsync().ConfigureAwait(false);
                return new InstallResult.InstallError("SecretStore executable not found.");
            }

            bool isOAuth=IsOAuthIntegration(manifest);
            foreach ( KeyValuePair<string,string> kv in manifest.Credentials.Storage.SecretStoreKeys ) {
                (string secretField,string storePrefix) = kv;

                // Presence is all that is checked here. An empty value in configValues is still
                // sent to the store.
                if ( !configValues.TryGetValue(secretField,out string secretValue) ) {
                    // OAuth-type integrations don't pre-populate tokens in
                    // configValues — these are written after the user
                    // authenticates on Connect. Skip the SecretStore write so
                    // install succeeds without a user secret.
                    if ( isOAuth ) {
                        continue;
                    }

                    // Non-OAuth: missing secrets are a validation failure.
                    await session.RollbackAsync().ConfigureAwait(false);
                    return new InstallResult.ValidationError(
                        secretField,
                        $"Credential field '{secretField}' is missing from config values."
                    );
                }

                // The key is built with finalDir, not stagingDir, so "{{config_dir}}" matches the
                // path uninstall uses.
                string expandedKey=ExpandSubstitutions(
                    storePrefix,
                    instanceId,
                    finalDir,
                    configValues,
                    manifest.Credentials.Storage.SecretStoreKeys
                );

                // secretstore.exe set with the raw secret on stdin
                (bool Ok,string setErr)
                    =await RunSecretStoreSetAsync(secretStoreExe,expandedKey,secretValue,ct)
                        .ConfigureAwait(false);

                if ( !Ok ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    return new InstallResult.InstallError(
                        $"Failed to store secret '{expandedKey}': {setErr}"
                    );
                }

                string keyForClosure=expandedKey;
                // This handler is registered only after a successful set, so a failed set leaves
                // nothing to delete. CancellationToken.None lets the delete run even when rollback
                // follows a cancellation.
                session.Register(async () => {
                    await RunSecretStoreAsync(secretStoreExe,["delete",keyForClosure],CancellationToken.None)
                        .ConfigureAwait(false);
                });
            }
        }

        return null;
    }

    /// <summary>
    /// Promotes staging to committed, inserts the upstream record, and registers
    /// the MCP server with the agent's catalog (skipped for OAuth, which defers
    /// registration until Connect). Returns null on success; each step is
    /// queued on <paramref name="session"/> for rollback.
    /// </summary>
    private static async Task<InstallResult> CommitAndRegisterAsync(
        InstallSession session,
        IntegrationManifest manifest,
        string catalogId,
        string serverName,
        string instanceId,
        string stagingDir,
        string finalDir,
        string command,
        IReadOnlyList<string> args,
        IReadOnlyDictionary<string,JsonNode> env,
        string transport,
        string policyTemplateId,
        IReadOnlyDictionary<string,string> configValues,
        bool isOAuth,
        IAgentMcpConfigWriter writer,
        string dataDir,
        string gatewayUrl,
        CancellationToken ct
    ) {
        ct.ThrowIfCancellationRequested();

        // OAuth installs skip the collision check because they register nothing with the agent at
        // this stage.
        if ( !isOAuth&&writer.WouldCollide(serverName) ) {
            // Return the existing entry's metadata so the Conflict result
            // carries complete context.
            OpenClawConfigManager.ForeignServerInfo info=writer.GetForeignServerInfo(serverName)
                ??new OpenClawConfigManager.ForeignServerInfo(serverName,"",null);
            OpenClawConfigManager.ForeignServerInfo existing=info;
            await session.RollbackAsync().ConfigureAwait(false);
            return new InstallResult.Conflict(existing);
        }

        // Directory.Move throws if finalDir already exists. That exception reaches InstallAsync's
        // catch, and the directory handler removes both paths.
        Directory.Move(stagingDir,finalDir);

        // Remove the .staging marker from the committed install.
        string committedMarker=Path.Combine(finalDir,".staging");
        // If the delete fails, the committed directory keeps its ".staging" marker, but the
        // install continues.
        if ( File.Exists(committedMarker) ) {
            try {
                File.Delete(committedMarker);
            } catch {
                // Best-effort.
            }
        }

        // Materialize per-integration policy file when the selected template
        // requires enforcement (stdio upstream and a tools map, a `default`,
        // or a policy file declared on the template).
        string policyFile=null;
        // First cannot throw here because ValidatePolicyTemplateSelection already returned an
        // error for an unknown id.
        ManifestPolicyTemplate selectedTemplate=manifest.PolicyTemplates.First(
            t => string.Equals(t.Id,policyTemplateId,StringComparison.Ordinal)
        );
        // The decision reads manifest.Upstream.Transport, not the transport chosen in
        // InstallAsync. A blank manifest transport on an npx install therefore means no policy
        // file and no proxy.
        if ( ShouldMaterializePolicy(manifest,selectedTemplate) ) {
            policyFile=Path.Combine(finalDir,"policy.yaml");
            try {
                var policy
                    =IntegrationPolicyLoader.FromTemplate(
                        selectedTemplate,
                        catalogId,
                        IntegrationCatalog.GetManifestDirectory(catalogId)
                    );

                IntegrationPolicyLoader.Save(policy,policyFile);
            } catch ( Exception ex ) {
                await session.RollbackAsync().ConfigureAwait(false);
                return new InstallResult.InstallError(
                    $"Failed to write policy file for template '{policyTemplateId}': {ex.Message}"
                );
            }
        }

        // Step 6: Insert into the in-memory upstreams registry.
        //
        // The upstream record is fully determined at this point (command, args, env,
        // policyFile all materialized) so we insert it before registering the
        // MCP server with OpenClaw.
        var upstream=new UpstreamRecord {
            IntegrationId=catalogId,
            ServerName=serverName,
            DisplayName
                =configValues.TryGetValue(
                     "label",
                     out string label
                 )
                    ?label
                    :manifest.DisplayName,
            Transport=transport,
            Command=command,
            Args=[..args],
            Env=CloneEnvMap(env),
            CreatedAt=DateTimeOffset.UtcNow.ToString("O"),
            PolicyFile=policyFile,
            PolicyTemplateId=policyTemplateId
        };

        // The id is a fresh Guid, so this only fails on a duplicate already present in the
        // registry.
        if ( !McpUpstreams.TryAdd(instanceId,upstream) ) {
            await session.RollbackAsync().ConfigureAwait(false);
            return new InstallResult.InstallError(
                $"Upstream instance id '{instanceId}' already exists."
            );
        }

        // This handler is registered only after TryAdd succeeds, so rollback never removes a
        // record owned by another instance.
        session.Register(() => {
            McpUpstreams.Remove(instanceId);
            return Task.CompletedTask;
        });

        // Step 7: Register the MCP server with the active agent.
        if ( !isOAuth ) {
            var marker=new OpenClawConfigManager.OwnershipMarker(
                instanceId,
                catalogId,
                DateTimeOffset.UtcNow,
                manifest.Version
            );

            // RequiresProxy uses the same condition as ShouldMaterializePolicy, so policyFile is
            // non-null exactly when this branch is taken.
            if ( RequiresProxy(manifest,selectedTemplate) ) {
                string proxyExePath=McpProxyExeOverride!=null
                    ?McpProxyExeOverride()
                    :OpenClawMcpBridgeConfig.ResolveMcpProxyExePath();
                if ( string.IsNullOrWhiteSpace(proxyExePath) ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    return new InstallResult.InstallError(
                        "McpProxy executable not found; cannot enforce integration policy."
                    );
                }

                (bool Success,string Error)
                    regResult=writer.RegisterProxyServer(
                        serverName,
                        instanceId,
                        1,
                        proxyExePath,
                        dataDir,
                        gatewayUrl,
                        upstream,
                        marker
                    );
                bool bridgeOk=regResult.Success;
                string addErr=regResult.Error;

                if ( !bridgeOk ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    return new InstallResult.InstallError(
                        "Failed to register MCP server with the active agent: "+
                        addErr
                    );
                }

                // This undoes the proxy registration through the same writer, passing instanceId
                // for the ownership check.
                session.Register(() => {
                    writer.RemoveProxyServer(serverName,instanceId);
                    return Task.CompletedTask;
                });
            } else {
                // Build OpenClaw mcp.set payload.
                var upstreamConfig=new JsonObject { ["command"]=command };
                // The "args" property is omitted entirely when there are no arguments.
                if ( args.Count>0 ) {
                    var argsArr=new JsonArray();
                    foreach ( string a in args ) {
                        argsArr.Add(a);
                    }

                    upstreamConfig["args"]=argsArr;
                }

                // A JsonNode can only have one parent, so each env value is
                // deep-cloned before being embedded into the payload.
                var envObj=new JsonObject();
                foreach ( KeyValuePair<string,JsonNode> kv in env ) {
                    (string key,JsonNode value) = kv;
                    envObj[key]=value.DeepClone();
                }

                upstreamConfig["env"]=envObj;
                (bool Success,string Error)
                    r
                        =OpenClawConfigManager.AddOrUpdateOwnedMcpServer(
                              serverName,
                              upstreamConfig,
                              marker
                          );
                bool addOk=r.Success;
                string addErr=r.Error;

                if ( !addOk ) {
                    await session.RollbackAsync().ConfigureAwait(false);
                    return new InstallResult.InstallError(
                        $"Failed to register MCP server with OpenClaw: {addErr}"
                    );
                }

                // Rollback removes the entry only if its ownership marker still names this
                // instance.
                session.Register(() => {
                    OpenClawConfigManager.RemoveOwnedMcpServer(serverName,instanceId);
                    return Task.CompletedTask;
                });
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the supplied health probe, calls <see cref="InstallSession.RollbackAsync"/>
    /// on failure, and discards rollback handlers on success. Returns the
    /// terminal <see cref="InstallResult"/> for the caller to return.
    /// </summary>
    private static async Task<InstallResult> ProbeAndFinalizeAsync(
        InstallSession session,
        string instanceId,
        string serverName,
        Func<CancellationToken,Task<HealthProbeResult>> probe,
        CancellationToken ct
    ) {
        ct.ThrowIfCancellationRequested();

        HealthProbeResult result;
        try {
            result=await probe(ct).ConfigureAwait(false);
        } catch ( OperationCanceledException ) {
            throw;
        } catch ( Exception ex ) {
            await session.RollbackAsync().ConfigureAwait(false);
            return new InstallResult.InstallError($"Health probe failed: {ex.Message}");
        }

        // A failing probe with no message still gives the user a generic message.
        if ( !result.Ok ) {
            await session.RollbackAsync().ConfigureAwait(false);
            return new InstallResult.InstallError(
                string.IsNullOrWhiteSpace(result.UserMessage)
                    ?"Health probe failed."
                    :result.UserMessage,
                result.RecoveryHint
            );
        }

        // After Discard, any later RollbackAsync on this session does nothing, so the install
        // stays committed.
        session.Discard();
        return new InstallResult.Success(instanceId,serverName);
    }

    /// <summary>
    /// Marks any open install action item that matches <paramref name="catalogId"/>
    /// as completed so the operator inbox no longer lists it. Safe no-op when
    /// no such item exists.
    /// </summary>
    internal static void CompleteMatchingInstallActionItems(string catalogId) {
        try {
            List<ActionItem> open=ActionItemStore.ReadAllOpen();
            foreach ( ActionItem item in open ) {
                if ( !string.Equals(
                    item.Kind,
                    "install_integration",
                    StringComparison.Ordinal
                ) ) {
                    continue;
                }

                // A default ProducerRef has ValueKind Undefined and is skipped, as are arrays and
                // scalars.
                if ( item.ProducerRef.ValueKind!=JsonValueKind.Object ) {
                    continue;
                }

                if ( item.ProducerRef.TryGetProperty("catalog_id",out JsonElement idEl)
                    &&idEl.ValueKind==JsonValueKind.String
                    &&string.Equals(
                        idEl.GetString(),
                        catalogId,
                        StringComparison.Ordinal
                    )
                ) {
                    ActionItemStore.Complete(item.Id,"install_integration");
                }
            }
        } catch ( Exception ) {
            // Best-effort: don't fail the operation because the inbox is
            // unreadable.
        }
    }

    /// <summary>
    /// Marks any open <c>connect_oauth_integration</c> action item matched by
    /// its <c>instance_id</c> producer ref as completed.
    /// </summary>
    internal static void CompleteMatchingConnectActionItems(string instanceId) {
        try {
            List<ActionItem> open=ActionItemStore.ReadAllOpen();
            foreach ( ActionItem item in open ) {
                if ( !string.Equals(
                    item.Kind,
                    "connect_oauth_integration",
                    StringComparison.Ordinal
                ) ) {
                    continue;
                }

                if ( item.ProducerRef.ValueKind!=JsonValueKind.Object ) {
                    continue;
                }

                if (
                    item.ProducerRef.TryGetProperty("instance_id",out JsonElement instEl)
                    &&instEl.ValueKind==JsonValueKind.String
                    &&string.Equals(instEl.GetString(),instanceId,StringComparison.Ordinal)
                ) {
                    ActionItemStore.Complete(item.Id,"install_integration");
                }
            }
        } catch ( Exception ) {
            // Best-effort - matches CompleteMatchingInstallActionItems.
        }
    }

    private static bool IsOAuthIntegration(IntegrationManifest manifest) {
        return string.Equals(
            manifest.Credentials.Type,
            "oauth2",
            StringComparison.Ordinal
        );
    }

    /// <summary>
    /// Seeds a <c>connect_oauth_integration</c> action item for an OAuth
    /// install. The rollback completes the item only when this call added it.
    /// </summary>
    private static InstallResult SeedConnectOAuthActionItem(
        InstallSession session,
        string instanceId,
        string catalogId,
        string displayName
    ) {
        // The id is deterministic per instance, so seeding twice for one instance finds the
        // existing item.
        string itemId=$"connect-oauth-{instanceId}";
        string label=string.IsNullOrWhiteSpace(displayName)
            ?catalogId
            :displayName;
        using JsonDocument producerRef=JsonDocument.Parse(
            $"{{ \"instance_id\": \"{instanceId}\", \"catalog_id\": \"{catalogId}\" }}"
        );
        var item=new ActionItem {
            Id=itemId,
            Kind="connect_oauth_integration",
            Title=$"Connect {label}",
            BodyMd=$"Complete authorization to finish setting up {label}.",
            Priority=ActionItemPriority.Normal,
            CreatedAt=DateTimeOffset.UtcNow.ToString("O"),
            Producer="install_integration",
            ProducerRef=producerRef.RootElement.Clone(),
            Dismissible=true,
            Actions=[
                new ActionItemAction {
                    Id="connect",
                    Label="Connect",
                    Kind="connect_oauth",
                    Target=instanceId,
                    Primary=true
                }
            ]
        };

        // When TryAdd returns false, no rollback is registered, so a rollback leaves the existing
        // item open.
        if ( !ActionItemStore.TryAdd(item) ) {
            // Already open - fine.
        } else {
            // Only register the rollback action when we actually added, so a
            // rollback never completes an item this install did not create.
            session.Register(() => {
                ActionItemStore.Complete(itemId,"install_integration");
                return Task.CompletedTask;
            });
        }

        return null;
    }

    /// <summary>
    /// The delete is synchronous. The Task return only lets callers await it alongside the other
    /// rollback actions.
    /// </summary>
    private static Task SafeDeleteDirectory(string path) {
        try {
            if ( Directory.Exists(path) ) {
                Directory.Delete(path,recursive:true);
            }
        } catch ( Exception ) {
            // Best-effort - a locked directory should not mask an earlier
            // primary failure.
        }

        return Task.CompletedTask;
    }

    private static async Task WriteManifestSnapshotAsync(
        string stagingDir,
        string catalogId,
        CancellationToken ct
    ) {
        string snapshotPath=Path.Combine(stagingDir,"manifest.snapshot.json");

        // Capture the manifest as the catalog serves it at install time.
        IntegrationManifest manifestObj=IntegrationCatalog.LoadManifest(catalogId);
        if ( manifestObj==null ) {
            // Nothing to snapshot.
            return;
        }

        string manifestJson=JsonSerializer.Serialize(
            manifestObj,
            IntegrationCatalogJsonContext.Default.IntegrationManifest
        );

        await File.WriteAllTextAsync(snapshotPath,manifestJson,ct).ConfigureAwait(false);
    }

    private static async Task WriteConfigJsonAsync(
        string stagingDir,
        IReadOnlyDictionary<string,string> configValues,
        IReadOnlyDictionary<string,string> secretStoreKeys,
        CancellationToken ct
    ) {
        // Persist the non-secret config fields. Fields routed through the
        // SecretStore are omitted so no plaintext touches disk.
        string configPath=Path.Combine(stagingDir,"config.json");
        var safe=new JsonObject();
        foreach ( KeyValuePair<string,string> kv in configValues ) {
            (string field,string value) = kv;
            // Every key in secretStoreKeys is treated as a secret field, whether or not a value
            // was supplied.
            if ( !secretStoreKeys.ContainsKey(field) ) {
                safe[field]=value;
            }
        }

        await File
            .WriteAllTextAsync(
                configPath,
                safe.ToJsonString(new JsonSerializerOptions { WriteIndented=true }),
                ct
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// When true, materialize a per-install policy file at
    /// <c>{install dir}/policy.yaml</c> from the chosen template and route the
    /// upstream through McpProxy.
    ///
    /// Only stdio upstreams are eligible. A template is enforceable when it has
    /// either an explicit <c>tools</c> map, a non-empty <c>default</c>, or a
    /// declared policy file.
    /// </summary>
    private static bool ShouldMaterializePolicy(
        IntegrationManifest manifest,
        ManifestPolicyTemplate template
    ) {
        // Policy materialization is stdio-upstream-only.
        if ( !string.Equals(
            manifest.Upstream.Transport,
            "stdio",
            StringComparison.Ordinal
        ) ) {
            return false;
        }

        // A template needs a stdio transport and at least one of: a non-blank default, a non-empty
        // tools map, or a declared policy file.
        if ( string.IsNullOrWhiteSpace(template.Default)
            &&(template.Tools?.Count??0)<=0
        ) {
            return !string.IsNullOrWhiteSpace(template.PolicyFile);
        }

        return true;
    }

    /// <summary>
    /// Whether registration must go through McpProxy. Same condition as
    /// <see cref="ShouldMaterializePolicy"/>, framed in terms of routing.
    /// </summary>
    private static bool RequiresProxy(
        IntegrationManifest manifest,
        ManifestPolicyTemplate template
    ) {
        return ShouldMaterializePolicy(manifest,template);
    }

    /// <summary>
    /// Validates that the requested <paramref name="policyTemplateId"/> exists in
    /// the manifest and that every tool referenced in the template's tools map
    /// is declared in the manifest's <c>known_tools</c> list.
    /// Returns an <see cref="InstallResult.InstallError"/> with an operator-
    /// readable message on failure, or <c>null</c> when the template is usable.
    /// </summary>
    private static InstallResult.InstallError ValidatePolicyTemplateSelection(
        IntegrationManifest manifest,
        string policyTemplateId
    ) {
        ManifestPolicyTemplate selectedTemplate=manifest.PolicyTemplates.FirstOrDefault(
            t => string.Equals(t.Id,policyTemplateId,StringComparison.Ordinal)
        );
        if ( selectedTemplate==null ) {
            string available=string.Join(
                ", ",
                manifest.PolicyTemplates.Select(t => $"'{t.Id}'")
            );

            // The join is empty only when the manifest declares no templates.
            if ( string.IsNullOrEmpty(available) ) {
                available="(none declared)";
            }

            return new InstallResult.InstallError(
                $"Policy template '{policyTemplateId}' is not declared in the manifest. " +
                $"Available: {available}."
            );
        }

        IReadOnlyList<string> knownTools=manifest.KnownTools??[ ];
        IReadOnlyDictionary<string,string> templateTools
            =selectedTemplate.Tools??new Dictionary<string,string>(StringComparer.Ordinal);

        // With no known_tools list, any tool names in the template are accepted.
        if ( knownTools.Count==0||templateTools.Count==0 ) {
            // No known_tools to validate against, or template has no tool-specific
            // entries (may rely entirely on `default`) — nothing to check.
            return null;
        }

        var knownSet=new HashSet<string>(knownTools,StringComparer.Ordinal);
        // Names are compared ordinally, so "Read" and "read" count as different tools.
        var unknownToolsInTemplate=templateTools.Keys.Where(toolName => !knownSet.Contains(toolName)).ToList();

        if ( unknownToolsInTemplate.Count>0 ) {
            return new InstallResult.InstallError(
                $"Policy template '{policyTemplateId}' references tool(s) " +
                $"not in manifest.known_tools: {string.Join(", ",unknownToolsInTemplate.Select(t => $"'{t}'"))}."
            );
        }

        return null;
    }

    /// <summary>
    /// Validates <paramref name="configValues"/> against the manifest's
    /// <c>config_schema.required</c> list. Returns null when satisfied,
    /// or an InstallResult.ValidationError with the first unsatisfied field.
    /// Empty or whitespace-only values count as unsatisfied.
    /// </summary>
    private static InstallResult.ValidationError ValidateUserConfig(
        IntegrationManifest manifest,
        IReadOnlyDictionary<string,string> configValues
    ) {
        JsonElement root=manifest.ConfigSchema;

        // Non-object schemas have nothing to validate.
        if ( root.ValueKind!=JsonValueKind.Object ) {
            return null;
        }

        // Walk the schema's `required` array. Stop at the first failure to give
        // the caller a precise field name.
        if ( root.TryGetProperty("required",out JsonElement requiredEl)
            &&requiredEl.ValueKind==JsonValueKind.Array
        ) {
            foreach ( JsonElement requiredItem in requiredEl.EnumerateArray() ) {
                // A non-string entry in "required" makes GetString throw. Inside InstallAsync that
                // becomes a rollback and an InstallError.
                string fieldName=requiredItem.GetString();
                if ( string.IsNullOrWhiteSpace(fieldName) ) {
                    continue;
                }

                // A whitespace-only value is treated the same as a missing field.
                if (
                    !configValues.TryGetValue(fieldName,out string value)
                    ||string.IsNullOrWhiteSpace(value)
                ) {
                    return new InstallResult.ValidationError(
                        fieldName,
                        $"Field '{fieldName}' is required."
                    );
                }
            }
        }

        return null;
    }

    private static Dictionary<string,JsonNode> CloneEnvMap(
        IReadOnlyDictionary<string,JsonNode> env
    ) {
        var clone=new Dictionary<string,JsonNode>(env.Count,StringComparer.Ordinal);
        foreach (
            KeyValuePair<string,JsonNode> kv in env
        ) {
            (string key,JsonNode value) = kv;
            // Each value is deep-cloned because a JsonNode can belong to only one parent.
            clone[key]=value.DeepClone();
        }

        return clone;
    }

    /// <summary>
    /// Flattens a literal-only env map (every value is a string JsonValue) into
    /// the Dictionary&lt;string,string&gt; shape that the JSON-RPC smoke test
    /// child spawn consumes. Throws if a value is an object (SecretRef) since
    /// those cannot be resolved at smoke-test time.
    /// </summary>
    private static Dictionary<string,string> FlattenLiteralEnv(
        IReadOnlyDictionary<string,JsonNode> env
    ) {
        var flat=new Dictionary<string,string>(env.Count,StringComparer.Ordinal);

        foreach ( KeyValuePair<string,JsonNode> kv in env ) {
            (string key,JsonNode value) = kv;
            // A SecretRef JsonObject fails this test and throws. Inside InstallAsync that
            // exception reaches the general catch, which rolls back and returns an InstallError.
            if ( value is JsonValue jv&&jv.TryGetValue<string>(out string s) ) {
                flat[key]=s??"";
                continue;
            }

            throw new InvalidOperationException(
                $"Env value for '{key}' is not a literal string - SecretRef objects are not supported at smoke-test time."
            );
        }

        return flat;
    }

    /// <summary>
    /// Builds an env map for an upstream spawn. Any value whose template
    /// is exactly <c>{{secret.&lt;field&gt;}}</c> is resolved to an exec
    /// SecretRef object. Every other value is expanded as a literal string
    /// (<c>{{instance_id}}</c>, <c>{{config_dir}}</c>, <c>{{config.&lt;x&gt;}}</c>).
    /// </summary>
    /// <remarks>
    /// SecretRef form is intentionally narrow: the placeholder MUST be the
    /// entire template. Composite secrets like
    /// <c>"prefix-{{secret.foo}}-suffix"</c> are rejected.
    /// </remarks>
    /// <param name="templateEnv">Manifest <c>upstream.env</c> map.</param>
    /// <param name="instanceId">Substituted into <c>{{instance_id}}</c> tokens.</param>
    /// <param name="installDir">Substituted into <c>{{config_dir}}</c> tokens.</param>
    /// <param name="configValues">Substituted into <c>{{config.&lt;field&gt;}}</c>.</param>
    /// <param name="secretStoreKeys">Manifest's <c>credentials.storage.secret_store_keys</c>.</param>
    private static Dictionary<string, JsonNode>
        BuildResolvedEnv(
            IReadOnlyDictionary<string,string> templateEnv,
            string instanceId,
            string installDir,
            IReadOnlyDictionary<string, string>
                configValues,
            IReadOnlyDictionary<string,string> secretStoreKeys
        ) {
        var resolved=new Dictionary<string,JsonNode>(StringComparer.Ordinal);

        foreach ( KeyValuePair<string,string> kv in templateEnv ) {
            (string key, string template) = kv;
            resolved[key]=ResolveEnvValue(
                template,
                instanceId,
                installDir,
                configValues,
                secretStoreKeys
            );
        }

        return resolved;
    }

    /// <summary>
    /// Resolves a single env-template value into either a literal
    /// <see cref="JsonValue"/> or a SecretRef <see cref="JsonObject"/>. The
    /// SecretRef shape is recognised when the entire template (trimmed) is
    /// a single <c>{{secret.&lt;field&gt;}}</c> token; anything else falls
    /// through to literal substitution.
    /// </summary>
    private static JsonNode ResolveEnvValue(
        string template,
        string instanceId,
        string installDir,
        IReadOnlyDictionary<string,string> configValues,
        IReadOnlyDictionary<string,string> secretStoreKeys
    ) {
        // A null or empty template becomes an empty literal string. A key with no value is still
        // emitted in the env map.
        if ( string.IsNullOrEmpty(template) ) {
            return JsonValue.Create("");
        }

        // The stand-alone secret check runs first. Only a template that is exactly one
        // "{{secret.<field>}}" token (after trimming) becomes a SecretRef object.
        string soloSecretField=TryParseSoloSecretToken(template);
        if ( soloSecretField!=null ) {
            if (
                secretStoreKeys==null
                ||!secretStoreKeys.TryGetValue(
                    soloSecretField,
                    out string storePrefix
                )
            ) {
                throw new InvalidOperationException(
                    $"Manifest env template '{template}' references secret " +
                    $"field '{soloSecretField}' but it isn't declared in " +
                    $"credentials.storage.secret_store_keys."
                );
            }

            // The double-brace form must be replaced before the single-brace form. Otherwise
            // "{{instance_id}}" would become "{<id>}". Example: prefix "vz/{instance_id}/token"
            // with id "abc" gives "vz/abc/token".
            string expanded=storePrefix.Replace(
                                    "{{instance_id}}",
                                    instanceId,
                                    StringComparison.Ordinal
                                )
                                .Replace(
                                    "{instance_id}",
                                    instanceId,
                                    StringComparison.Ordinal
                                );

            return new JsonObject {
                ["source"]="exec",
                ["provider"]="norvano",
                ["id"]=expanded
            };
        }

        // Reject composite/embedded secret tokens - SecretRef objects are
        // only resolvable when they are the entire env value.
        if ( template.Contains("{{secret.",StringComparison.Ordinal) ) {
            throw new InvalidOperationException(
                $"Manifest env template '{template}' embeds a {{{{secret.*}}}} token " +
                $"inside surrounding text. Secret references must stand alone as " +
                $"the entire env value, e.g. \"MY_TOKEN\": \"{{{{secret.access_token}}}}\"."
            );
        }

        return JsonValue.Create(ExpandLiteralSubstitutions(
            template,
            instanceId,
            installDir,
            configValues
        ));
    }

    /// <summary>
    /// Returns the inner field name for a template that is exactly
    /// <c>{{secret.&lt;field&gt;}}</c>, or <c>null</c> if the template is
    /// anything else (composite, literal, or partial token).
    /// </summary>
    private static string TryParseSoloSecretToken(string template) {
        // Surrounding whitespace is ignored, so " {{secret.key}} " still counts as a stand-alone
        // token.
        string trimmed=template.Trim();
        const string prefix="{{secret.";
        const string suffix="}}";

        if ( !trimmed.StartsWith(prefix,StringComparison.Ordinal) ) {
            return null;
        }

        if ( !trimmed.EndsWith(suffix,StringComparison.Ordinal) ) {
            return null;
        }

        string inner=trimmed.Substring(
            prefix.Length,
            trimmed.Length-prefix.Length-suffix.Length
        );

        // Inner braces mean more than one token. Example: "{{secret.a}}{{secret.b}}" yields the
        // inner text "a}}{{secret.b", returns null here, and is then rejected as composite by the
        // caller.
        if ( inner.Contains("{{",StringComparison.Ordinal)
            ||inner.Contains("}}",StringComparison.Ordinal)
            ||string.IsNullOrWhiteSpace(inner)
        ) {
            return null;
        }

        return inner;
    }

    /// <summary>
    /// Literal-only substitution used by env-template resolution. Does NOT
    /// expand <c>{{secret.*}}</c> tokens.
    /// </summary>
    private static string ExpandLiteralSubstitutions(
        string template,
        string instanceId,
        string installDir,
        IReadOnlyDictionary<string,string> configValues
    ) {
        if ( string.IsNullOrEmpty(template) ) {
            return template;
        }

        // The same ordering rule applies here: "{{instance_id}}" is replaced before
        // "{instance_id}", so the double form never leaves a stray pair of braces.
        // "{{config_dir}}" has no single-brace variant.
        string result=template.Replace(
                                   "{{instance_id}}",
                                   instanceId,
                                   StringComparison.Ordinal
                               )
                               .Replace(
                                   "{instance_id}",
                                   instanceId,
                                   StringComparison.Ordinal
                               )
                               .Replace(
                                   "{{config_dir}}",
                                   installDir,
                                   StringComparison.Ordinal
                               );

        int idx=0;
        while ( (idx=result.IndexOf(
            "{{config.",
            idx,
            StringComparison.Ordinal
        ))>=0 ) {
            int end=result.IndexOf(
                "}}",
                idx+"{{config.".Length,
                StringComparison.Ordinal
            );
            // An unterminated "{{config." token is left in the output as-is, and the scan stops
            // there.
            if ( end<0 ) {
                break;
            }

            string field=result.Substring(
                idx+"{{config.".Length,
                end-idx-"{{config.".Length
            );
            // A config field that is absent from configValues expands to an empty string, not to
            // an error.
            string value=configValues.TryGetValue(
                field,
                out string resolved
            )
                ?resolved
                :"";
            result=string.Concat(
                result.AsSpan(0,idx),
                value,
                result.AsSpan(end+2)
            );
            // The scan resumes after the inserted value, so text inside a config value is never
            // expanded again. Example: in "a{{config.x}}b" with x="1", the result is "a1b" and the
            // scan resumes at index 2.
            idx+=value.Length;
        }

        return result;
    }

    /// <summary>
    /// Expands literal tokens and <c>{{secret.&lt;field&gt;}}</c> tokens. A
    /// secret token becomes the manifest-declared SecretStore key for that
    /// field; a token whose field is not declared (or with a null
    /// <c>secretStoreKeys</c>) is replaced with an empty string.
    /// </summary>
    /// <remarks>
    /// <c>internal</c> so tests can exercise the expansion directly.
    /// </remarks>
    internal static string ExpandSubstitutions(
        string template,
        string instanceId,
        string installDir,
        IReadOnlyDictionary<string,string> configValues,
        IReadOnlyDictionary<string,string> secretStoreKeys=null
    ) {
        if ( string.IsNullOrEmpty(template) ) {
            return template;
        }

        string result=ExpandLiteralSubstitutions(
            template,
            instanceId,
            installDir,
            configValues
        );

        // Expand {{secret.<field>}} into the manifest-declared SecretStore
        // key for that field.
        int secretIdx=0;
        while ( (secretIdx=result.IndexOf(
            "{{secret.",
            secretIdx,
            StringComparison.Ordinal
        ))>=0 ) {
            int secretEnd=result.IndexOf(
                "}}",
                secretIdx+"{{secret.".Length,
                StringComparison.Ordinal
            );
            if ( secretEnd<0 ) {
                break;
            }

            string secretField=result.Substring(
                secretIdx+"{{secret.".Length,
                secretEnd-secretIdx-"{{secret.".Length
            );
            string resolved="";
            if ( secretStoreKeys!=null&&secretStoreKeys.TryGetValue(
                secretField,
                out string storePrefix
            ) ) {
                resolved=storePrefix.Replace(
                                        "{{instance_id}}",
                                        instanceId,
                                        StringComparison.Ordinal
                                    )
                                    .Replace(
                                        "{instance_id}",
                                        instanceId,
                                        StringComparison.Ordinal
                                    );
            }

            result=string.Concat(
                result.AsSpan(0,secretIdx),
                resolved,
                result.AsSpan(secretEnd+2)
            );
            // Resume after the emitted text.
            secretIdx+=resolved.Length;
        }

        return result;
    }

    /// <summary>
    /// Converts an <see cref="HttpStatusCode"/> from an integration probe into
    /// the operator-facing UserMessage + RecoveryHint pair. The 401/403
    /// branch uses the manifest's <c>credentials.error_recovery</c> block.
    /// Status codes outside the curated catalog fall through to a generic
    /// unexpected-status message with no hint.
    /// </summary>
    /// <param name="manifest">Manifest whose <c>Credentials.ErrorRecovery</c>
    /// drives the per-status copy. Must not be null.</param>
    /// <param name="status">Captured upstream HTTP status code.</param>
    private static (string UserMessage,string RecoveryHint) BuildHttpProbeCopy(
        IntegrationManifest manifest,
        HttpStatusCode status
    ) {
        string name=string.IsNullOrWhiteSpace(manifest.DisplayName)
            ?manifest.Id
            :manifest.DisplayName;
        int code=(int)status;

        switch ( code ) {
        // 401 and 403 share the same copy, built from the manifest's error_recovery block.
        case 401:
        case 403: {
            string userMessage=$"{name} rejected the API key.";
            string hint=BuildUnauthorizedHint(manifest,name);
            return (userMessage,hint);
        }
        case 404: {
            return (
                $"{name}'s API endpoint could not be reached. The service may have changed.",
                "If this persists, please report it - the integration may need updating."
            );
        }
        // Timeouts and rate limits share one message and a retry hint.
        case 408:
        case 429:
            return (
                $"{name} rate-limited or timed out the credentials check.",
                "Wait a minute and try again."
            );
        default: {
            // Example: 503 gives "<name> reported a server error (503)…". 302 or 418 fall through
            // to the unexpected-status text with a null hint.
            if ( code>=500&&code<600 ) {
                return (
                    $"{name} reported a server error ({code}) while checking the credentials.",
                    $"This is on {name}'s side. Try again in a few minutes."
                );
            }

            return (
                $"{name} returned an unexpected status ({code}) during the credentials check.",
                null
            );
        }
        }
    }

    /// <summary>
    /// Resolves the 401/403 hint message from the manifest's
    /// <c>credentials.error_recovery</c> block. When the optional
    /// <c>dashboard_url</c> field is non-empty AND the hint does not already
    /// contain it (case-sensitive ordinal), appends a
    /// " You can generate a new key at &lt;url&gt;." suffix.
    ///
    /// Falls back to a generic hint when the manifest omits the hint.
    /// </summary>
    /// <param name="manifest">Manifest carrying the error_recovery block.</param>
    /// <param name="name">Display name of the integration.</param>
    private static string BuildUnauthorizedHint(
        IntegrationManifest manifest,
        string name
    ) {
        ManifestCredentialErrorRecovery recovery=manifest.Credentials.ErrorRecovery;
        string template=string.IsNullOrWhiteSpace(recovery?.UnauthorizedHint)
            ?"Check that the key is correct and still active."
            :recovery.UnauthorizedHint;

        string url=recovery?.DashboardUrl;
        if ( string.IsNullOrWhiteSpace(url) ) {
            return template;
        }

        // The check is ordinal, so a hint that already names the URL with different casing still
        // gets the suffix.
        if ( template.Contains(url,StringComparison.Ordinal) ) {
            return template;
        }

        string appendix=$"You can generate a new key at {url}.";
        // TrimEnd keeps exactly one space between the hint and the appended sentence.
        return $"{template.TrimEnd()} {appendix}";
    }

    private static async Task<HttpStatusCode> DefaultHealthProbe(
        HealthProbeRequest req,
        CancellationToken ct
    ) {
        // Only the "agentmail" id has a real probe. Every other Http-backend id reports 200 and
        // passes.
        if ( string.Equals(req.IntegrationId,"agentmail",StringComparison.Ordinal) ) {
            return await ProbeAgentMailAsync(req,ct).ConfigureAwait(false);
        }

        // Integrations without a known HTTP probe surface OK.
        return HttpStatusCode.OK;
    }

    private static async Task<HttpStatusCode> ProbeAgentMailAsync(
        HealthProbeRequest req,
        CancellationToken ct
    ) {
        // A missing or blank key is reported as 401 without any network call, so the user sees the
        // rejected-key message.
        if ( !req.ConfigValues.TryGetValue("api_key",out string apiKey)
            ||string.IsNullOrWhiteSpace(apiKey)
        ) {
            return HttpStatusCode.Unauthorized;
        }

        using HttpClient http=new HttpClient { Timeout=TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            apiKey
        );

        using HttpResponseMessage resp=await http
            .GetAsync((System.Environment.GetEnvironmentVariable("AGENTMAIL_API_BASE") ?? "https://api.agentmail.to/v0")+"/inboxes?limit=1",ct)
            .ConfigureAwait(false);
        return resp.StatusCode;
    }

    internal static async Task<(bool Success,string Error)> RunSecretStoreAsync(
        string exePath,
        string[] args,
        CancellationToken ct=default
    ) {
        try {
            // Supply the shared vault key so secretstore.exe decrypts the same
            // store as every other child process.
            string secretStoreKey=OpenClawMcpBridgeConfig.EnsureSecretStoreKey();
            var psi=new ProcessStartInfo(exePath) {
                RedirectStandardOutput=true,
                RedirectStandardError=true,
                UseShellExecute=false,
                CreateNoWindow=true
            };
            foreach ( string arg in args ) {
                psi.ArgumentList.Add(arg);
            }

            // The vault key is passed in the child's environment, not its argument list.
            psi.Environment["NORVANO_SECRETSTORE_KEY"]=secretStoreKey;
            using Process proc=Process.Start(psi);
            if ( proc==null ) {
                return (false,"Failed to start SecretStore process.");
            }

            using var timeoutCts=CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            // Stream-read concurrently with the exit-wait so a child process
            // that emits a lot of output cannot block on a full pipe buffer
            // while we wait for it to exit.
            Task<string> stdoutTask=proc.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            Task<string> stderrTask=proc.StandardError.ReadToEndAsync(timeoutCts.Token);

            try {
                await proc
                    .WaitForExitAsync(timeoutCts.Token)
                    .ConfigureAwait(false);
            } catch ( OperationCanceledException ) when ( !ct.IsCancellationRequested ) {
                try {
                    proc.Kill(entireProcessTree:true);
                } catch {
                    // Best-effort.
                }

                return (false,"SecretStore command timed out.");
            }

            string stdout=await stdoutTask.ConfigureAwait(false);
            string stderr=await stderrTask.ConfigureAwait(false);

            // On failure stderr is preferred, with stdout used when stderr is blank. On success
            // stdout is returned as the value.
            return proc.ExitCode==0
                ?(true,stdout.Trim())
                :(false,!string.IsNullOrWhiteSpace(stderr)?stderr.Trim():stdout.Trim());
        } catch ( OperationCanceledException ) when ( ct.IsCancellationRequested ) {
            throw;
        } catch ( Exception ex ) {
            return (false,ex.Message);
        }
    }

    internal static (bool Success,string Error) RunSecretStore(
        string exePath,
        string[] args
    ) {
        return RunSecretStoreAsync(exePath,args,CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Async SecretStore.exe invocation that writes the secret value for
    /// <paramref name="key"/> via stdin.
    /// </summary>
    public static async Task<(bool Success,string Error)> RunSecretStoreSetAsync(
        string exePath,
        string key,
        string value,
        CancellationToken ct
    ) {
        Process proc=null;
        try {
            // Pass the shared vault key so every child process encrypts and
            // decrypts with the same store.
            string secretStoreKey=OpenClawMcpBridgeConfig.EnsureSecretStoreKey();
            var psi=new ProcessStartInfo(exePath) {
                RedirectStandardInput=true,
                RedirectStandardOutput=true,
                RedirectStandardError=true,
                UseShellExecute=false,
                CreateNoWindow=true
            };
            psi.ArgumentList.Add("set");
            psi.ArgumentList.Add(key);
            psi.Environment["NORVANO_SECRETSTORE_KEY"]=secretStoreKey;

            proc=Process.Start(psi);
            if ( proc==null ) {
                return (false,"Failed to start SecretStore process.");
            }

            // The output readers start before stdin is written, so a child that writes output
            // early cannot stall the write.
            Task<string> stdoutTask=proc.StandardOutput.ReadToEndAsync(ct);
            Task<string> stderrTask=proc.StandardError.ReadToEndAsync(ct);

            // The secret travels on stdin so it never appears on the command line.
            await proc.StandardInput.WriteAsync(value.AsMemory(),ct).ConfigureAwait(false);
            // Closing stdin gives the child end-of-input, which marks where the secret value ends.
            proc.StandardInput.Close();

            using var timeoutCts=CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10-second budget starts only after the value has been written.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            try {
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            } catch ( OperationCanceledException ) when ( !ct.IsCancellationRequested ) {
                try {
                    proc.Kill(entireProcessTree:true);
                } catch {
                    // best-effort
                }

                return (false,"SecretStore set timed out.");
            }

            string stdout=await stdoutTask.ConfigureAwait(false);
            string stderr=await stderrTask.ConfigureAwait(false);

            return proc.ExitCode==0
                ?(true,stdout.Trim())
                :(false,!string.IsNullOrWhiteSpace(stderr)?stderr.Trim():stdout.Trim());
        } catch ( OperationCanceledException ) when ( ct.IsCancellationRequested ) {
            try {
                proc?.Kill(entireProcessTree:true);
            } catch {
                // best-effort
            }

            throw;
        } catch ( Exception ex ) {
            try {
                proc?.Kill(entireProcessTree:true);
            } catch {
                // best-effort
            }

            return (false,ex.Message);
        } finally {
            proc?.Dispose();
        }
    }

    /// <summary>
    /// async SecretStore.exe get.
    /// Mirrors the set variant: concurrent stdout/stderr reads so a child
    /// that writes large output cannot deadlock the OS pipe buffer before
    /// we observe the exit code.
    /// </summary>
    public static async Task<(bool Success,string Error)> RunSecretStoreGetAsync(
        string exePath,
        string id,
        CancellationToken ct=default
    ) {
        Process proc=null;
        try {
            // Share the vault key with the spawned process.
            string secretStoreKey=OpenClawMcpBridgeConfig.EnsureSecretStoreKey();

            var psi=new ProcessStartInfo(exePath) {
                RedirectStandardOutput=true,
                RedirectStandardError=true,
                UseShellExecute=false,
                CreateNoWindow=true
            };
            psi.ArgumentList.Add("get");
            psi.ArgumentList.Add(id);
            psi.Environment["NORVANO_SECRETSTORE_KEY"]=secretStoreKey;

            proc=Process.Start(psi);
            if ( proc==null ) {
                return (false,"Failed to start SecretStore process.");
            }

            Task<string> stdoutTask=proc.StandardOutput.ReadToEndAsync(ct);
            Task<string> stderrTask=proc.StandardError.ReadToEndAsync(ct);

            using var timeoutCts=CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            try {
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            } catch ( OperationCanceledException ) when ( !ct.IsCancellationRequested ) {
                try {
                    proc.Kill(entireProcessTree:true);
                } catch {
                    // suppress
                }

                return (false,"SecretStore get timed out.");
            }

            string stdout=await stdoutTask.ConfigureAwait(false);
            string stderr=await stderrTask.ConfigureAwait(false);

            // Exit code 2 means the key is absent. Treat as success with an
            // empty value so callers can prompt for credentials.
            if ( proc.ExitCode==2 ) {
                return (true,string.Empty);
            }

            return proc.ExitCode==0
                ?(true,stdout.Trim())
                :(false,!string.IsNullOrWhiteSpace(stderr)?stderr.Trim():stdout.Trim());
        } catch ( OperationCanceledException ) when ( ct.IsCancellationRequested ) {
            try {
                proc?.Kill(entireProcessTree:true);
            } catch {
                // suppress
            }

            throw;
        } catch ( Exception ex ) {
            try {
                proc?.Kill(entireProcessTree:true);
            } catch {
                // suppress
            }

            return (false,ex.Message);
        } finally {
            proc?.Dispose();
        }
    }

    /// <summary>
    /// HTTP health probe for Http-backend integrations (AgentMail).
    /// Maps non-2xx status codes through <see cref="BuildHttpProbeCopy(IntegrationManifest,HttpStatusCode)"/>
    /// into the operator-facing UserMessage + RecoveryHint. The captured
    /// HttpStatusCode is preserved on <see cref="HealthProbeResult"/>.
    /// </summary>
    /// <param name="manifest">Manifest driving the per-status copy.</param>
    /// <param name="catalogId">
    /// Integration id matched against hardcoded probes in
    /// <see cref="DefaultHealthProbe"/>.
    /// </param>
    /// <param name="instanceId">Live upstream instance id.</param>
    /// <param name="configValues">User-supplied config; passed to the probe delegate as-is.</param>
    /// <param name="ct">Cancellation token honoured by both the test override and the production probe.</param>
    private static async Task<HealthProbeResult> RunHttpHealthProbeAsync(
        IntegrationManifest manifest,
        string catalogId,
        string instanceId,
        IReadOnlyDictionary<string,string> configValues,
        CancellationToken ct
    ) {
        var req=new HealthProbeRequest(catalogId,configValues,instanceId);
        HttpStatusCode status=await (HealthProbeOverride ?? DefaultHealthProbe)(
              req,
              ct
        ).ConfigureAwait(false);

        // Any 2xx counts as healthy, and the status is kept on the result.
        if ( (int)status is>=200 and<300 ) {
            return new HealthProbeResult(
                Ok:true,
                StatusCode:status,
                UserMessage:"",
                RecoveryHint:null
            );
        }

        // Map the captured status code to a user-friendly message.
        (string userMessage,string recoveryHint)=BuildHttpProbeCopy(manifest,status);

        return new HealthProbeResult(
            Ok:false,
            StatusCode:status,
            UserMessage:userMessage,
            RecoveryHint:recoveryHint
        );
    }

    /// <summary>
    /// Stdio JSON-RPC smoke test for npx-backed integrations. Spawns the
    /// MCP upstream, performs `initialize` + `tools/list` handshake, and
    /// validates that <c>result.tools</c> is an array within a 30 s
    /// hard timeout. The child is killed and stderr drained on every path.
    /// </summary>
    /// <param name="command">Spawn command (typically <c>npx</c>).</param>
    /// <param name="args">Argv for <paramref name="command"/> (e.g. <c>-y pkg@version</c>).</param>
    /// <param name="env">Per-spawn env vars; values must be literal strings (no SecretRef at smoke test).</param>
    /// <param name="ct">Cancellation token combined with the 30 s budget.</param>
    internal static async Task<(bool Success,string Error)> NpxSmokeTestAsync(
        string command,
        IReadOnlyList<string> args,
        IReadOnlyDictionary<string,string> env,
        CancellationToken ct
    ) {
        try {
            using var timeoutCts=CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30-second budget covers spawn, npx download, initialize and tools/list together.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));

            var psi=BuildSpawnInfo(command,args,redirectStdin:true);
            foreach ( KeyValuePair<string,string> kv in env ) {
                string key=kv.Key;
                string value=kv.Value;
                psi.Environment[key]=value;
            }

            Process proc;
            try {
                proc=Process.Start(psi);
            } catch ( Exception ex ) {
                return (false,$"Failed to start MCP server process: {ex.Message}");
            }

            if ( proc==null ) {
                return (false,"Failed to start MCP server process.");
            }

            // stderr drains concurrently with the stdout JSON-RPC reads.
            // Some MCP servers write startup warnings to stderr before
            // responding on stdout; without a concurrent reader the OS pipe
            // buffer can fill and the child blocks on its own stderr write.
            // The captured text is not needed - the goal is to keep the pipe
            // drained.
            Task stderrDrainTask=Task.Run(
                async () => {
                    try {
                        var buf=new char[4096];
                        while ( !timeoutCts.Token.IsCancellationRequested ) {
                            // Stderr contents are read into a buffer and discarded.
                            int read=await proc.StandardError.ReadAsync(buf,timeoutCts.Token).ConfigureAwait(false);
                            if ( read<=0 ) {
                                break;
                            }
                        }
                    } catch {
                        // Drain failures (cancellation, stream closed) are
                        // not reported; the drain only prevents the child's
                        // stderr write from blocking.
                    }
                },
                timeoutCts.Token
            );

            try {
                try {
                    // 1. Send `initialize`.
                    const string InitializeLine=
                        "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\","+
                        "\"params\":{\"protocolVersion\":\"2024-11-05\","+
                        "\"capabilities\":{},\"clientInfo\":{\"name\":\"norvano\",\"version\":\"0.0.1\"}}}";
                    await proc.StandardInput.WriteLineAsync(InitializeLine.AsMemory(),timeoutCts.Token).ConfigureAwait(false);
                    await proc.StandardInput.FlushAsync(timeoutCts.Token).ConfigureAwait(false);

                    // 2. Read response (only its presence is checked).
                    string initResp=await ReadJsonRpcLineAsync(proc,timeoutCts.Token).ConfigureAwait(false);
                    // Only the presence of a JSON line is checked. The initialize result is not
                    // parsed.
                    if ( initResp==null ) {
                        return (false,"No response to initialize request.");
                    }

                    // 3. Send `initialized` notification.
                    const string InitializedLine=
                        "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}";
                    await proc.StandardInput.WriteLineAsync(InitializedLine.AsMemory(),timeoutCts.Token).ConfigureAwait(false);
                    await proc.StandardInput.FlushAsync(timeoutCts.Token).ConfigureAwait(false);

                    // 4. Send tools/list.
                    const string ListLine=
                        "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}";
                    await proc.StandardInput.WriteLineAsync(ListLine.AsMemory(),timeoutCts.Token).ConfigureAwait(false);
                    await proc.StandardInput.FlushAsync(timeoutCts.Token).ConfigureAwait(false);

                    // 5. Read response and validate result.tools is an array.
                    string toolsResp=await ReadJsonRpcLineAsync(proc,timeoutCts.Token).ConfigureAwait(false);
                    if ( toolsResp==null ) {
                        return (false,"No response to tools/list request.");
                    }

                    using JsonDocument doc=JsonDocument.Parse(toolsResp);
                    JsonElement root=doc.RootElement;
                    // A "result" that is not an object makes TryGetProperty throw, and the outer
                    // catch returns that message as a failure.
                    if ( !root.TryGetProperty("result",out JsonElement result)
                        ||!result.TryGetProperty("tools",out JsonElement tools)
                        ||tools.ValueKind!=JsonValueKind.Array
                    ) {
                        return (false,"tools/list response did not contain a tools array.");
                    }

                    return (true,null);
                } catch ( OperationCanceledException ) when ( timeoutCts.IsCancellationRequested&&!ct.IsCancellationRequested ) {
                    return (false,"Smoke test timed out.");
                }
            } finally {
                // Close stdin so the child sees EOF and releases the stderr
                // pipe before the drain task is awaited.
                try {
                    // Stdin is closed before the kill so a child that exits on EOF can stop by
                    // itself.
                    proc.StandardInput.Close();
                } catch {
                    // Already closed or child already gone - continue.
                }

                try {
                    if ( !proc.HasExited ) {
                        // The whole tree is killed because npx starts a separate node process that
                        // would otherwise outlive this one.
                        proc.Kill(entireProcessTree:true);
                    }
                } catch {
                    // Already gone - no action needed.
                }

                try {
                    // Final join on the drain task. The child has exited by
                    // now, so the stderr read ends promptly.
                    await stderrDrainTask.ConfigureAwait(false);
                } catch {
                    // Drain failure is non-fatal.
                }

                proc.Dispose();
            }
        } catch ( OperationCanceledException ) when ( ct.IsCancellationRequested ) {
            // Bubble the caller's cancellation verbatim so the install rollback
            // path treats this as a clean cancel rather than a smoke failure.
            throw;
        } catch ( Exception ex ) {
            return (false,ex.Message);
        }
    }

    /// <summary>
    /// Reads stdout lines, skipping blank and non-JSON lines (e.g. warnings
    /// emitted on stdout) until a line that starts with <c>{</c> arrives.
    /// Returns null at end of stream or on cancellation.
    /// </summary>
    private static async Task<string> ReadJsonRpcLineAsync(
        Process proc,
        CancellationToken ct
    ) {
        while ( !ct.IsCancellationRequested ) {
            string line=await proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
            if ( line==null ) {
                return null;
            }

            if ( string.IsNullOrWhiteSpace(line) ) {
                continue;
            }

            string trimmed=line.TrimStart();
            // The untrimmed line is returned. Leading whitespace is only ignored for the '{' test.
            if ( trimmed.StartsWith('{') ) {
                return line;
            }

            // Skip non-JSON lines until the next '{'-prefixed line.
        }

        return null;
    }

    /// <summary>
    /// Production supply-chain integrity verifier. Resolves the npm tarball
    /// URL via <c>npm view [pkg]@[range] dist.tarball</c>, downloads the
    /// tarball, computes SHA-256, then compares to the manifest pin.
    /// Case-insensitive hex compare. A missing npm binary, failed or empty
    /// <c>npm view</c>, or download failure also fails the check so the
    /// install rolls back rather than execute unverified bytes.
    /// </summary>
    private static async Task<(bool Success,string Error)> VerifyNpmPackageIntegrityAsync(
        string package,
        string versionConstraint,
        string expectedSha256,
        CancellationToken ct
    ) {
        string npmExe=PrerequisiteDetector.FindBinaryExtended("npm");
        if ( string.IsNullOrWhiteSpace(npmExe) ) {
            return (false,"Could not locate npm to resolve tarball URL.");
        }

        string versionedPackage=string.IsNullOrWhiteSpace(versionConstraint)
            ?package
            :$"{package}@{versionConstraint}";

        (int ExitCode,string StdOut,string StdErr)
            = await RunProcessCaptureAsync(
                npmExe,
                ["view",versionedPackage,"dist.tarball"],
                ct
            ).ConfigureAwait(false);
        // An empty stdout with exit code 0 still fails, because there is no URL to download.
        if ( ExitCode!=0||string.IsNullOrWhiteSpace(StdOut) ) {
            return (false,$"npm view failed (exit {ExitCode}): {StdErr}".Trim());
        }

        // Trim removes the trailing newline that npm prints after the URL.
        string tarballUrl=StdOut.Trim();

        using HttpClient http=new HttpClient { Timeout=TimeSpan.FromMinutes(2) };
        using HttpResponseMessage resp=await http.GetAsync(tarballUrl,ct).ConfigureAwait(false);
        // A non-2xx download throws HttpRequestException. That propagates to InstallAsync's catch
        // and rolls back.
        resp.EnsureSuccessStatusCode();
        byte[] data=await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        byte[] hash=System.Security.Cryptography.SHA256.HashData(data);
        // ToHexString produces upper-case hex, and the ignore-case compare lets pins be written in
        // either case.
        string hexActual=Convert.ToHexString(hash);

        if ( !string.Equals(hexActual,expectedSha256,StringComparison.OrdinalIgnoreCase) ) {
            return (
                false,
                $"expected SHA-256 {expectedSha256}, got {hexActual}"
            );
        }

        return (true,null);
    }

    /// <summary>
    /// Spawns a console exe and captures its stdout/stderr in full. Used by
    /// the supply-chain integrity verifier to invoke <c>npm view</c>.
    /// </summary>
    private static async Task<(int ExitCode,string StdOut,string StdErr)> RunProcessCaptureAsync(
        string exe,
        string[] args,
        CancellationToken ct
    ) {
        ProcessStartInfo psi=BuildSpawnInfo(exe,args,redirectStdin:false);

        using Process proc=Process.Start(psi);
        if ( proc==null ) {
            // -1 is this method's own marker for a process that did not start.
            return (-1,"","Failed to start process.");
        }

        Task<string> stdoutTask=proc.StandardOutput.ReadToEndAsync(ct);
        Task<string> stderrTask=proc.StandardError.ReadToEndAsync(ct);
        // The wait uses ct alone, with no timeout of its own. Only the caller's token bounds npm
        // view.
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);

        string stdout=await stdoutTask.ConfigureAwait(false);
        string stderr=await stderrTask.ConfigureAwait(false);
        return (proc.ExitCode,stdout,stderr);
    }

    /// <summary>
    /// Builds a <see cref="ProcessStartInfo"/> for a console command with
    /// redirected output. On Windows, <c>.cmd</c>/<c>.bat</c> commands are
    /// run through <c>cmd.exe /c</c>.
    /// </summary>
    private static ProcessStartInfo BuildSpawnInfo(
        string command,
        IReadOnlyList<string> args,
        bool redirectStdin
    ) {
        ProcessStartInfo psi;
        if ( OperatingSystem.IsWindows()&&(
            command.EndsWith(
                ".cmd",
                StringComparison.OrdinalIgnoreCase
            )
            ||command.EndsWith(
                ".bat",
                StringComparison.OrdinalIgnoreCase
            )
        ) ) {
            // Batch files such as npx.cmd cannot be started directly with UseShellExecute false,
            // so they run through "cmd.exe /c".
            psi=new ProcessStartInfo("cmd.exe");
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(command);
            foreach ( string arg in args ) {
                psi.ArgumentList.Add(arg);
            }
        } else {
            psi=new ProcessStartInfo(command);
            foreach ( string arg in args ) {
                psi.ArgumentList.Add(arg);
            }
        }

        psi.UseShellExecute=false;
        psi.CreateNoWindow=true;
        psi.RedirectStandardOutput=true;
        psi.RedirectStandardError=true;
        if ( redirectStdin ) {
            psi.RedirectStandardInput=true;
        }

        return psi;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Tracks rollback actions registered by install steps so the caller can
    /// undo side effects in reverse order on failure.
    /// </summary>
    internal sealed class InstallSession {
        /// <summary>
        /// Rollback actions run last-registered-first, so later steps are undone before the earlier
        /// steps they depend on. With a non-OAuth install the order of undo is: agent registration,
        /// then the upstream record, then each stored secret, then the staging and final directory
        /// delete.
        /// </summary>
        private readonly Stack<Func<Task>> _rollback=new Stack<Func<Task>>();

        public void Register(Func<Task> action) {
            _rollback.Push(action);
        }

        public void Discard() {
            _rollback.Clear();
        }

        /// <summary>
        /// Runs every registered rollback action in reverse order. Rollback
        /// exceptions are swallowed so one failing cleanup step cannot mask
        /// the primary failure the caller is reporting upward.
        /// </summary>
        public async Task RollbackAsync() {
            while ( _rollback.Count>0 ) {
                Func<Task> action=_rollback.Pop();
                try {
                    // A failing cleanup step does not stop the remaining ones. Each action is
                    // popped before it runs, so none is retried.
                    await action().ConfigureAwait(false);
                } catch ( Exception ) {
                    // Suppress - primary error has already been captured by
                    // the caller.
                }
            }
        }
    }
}
