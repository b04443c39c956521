/*
 * Serves HTTP endpoints that read, save, validate and snapshot an agent's configuration. Each
 * request goes either to the Hermes path, which handles raw YAML text through HermesConfigManager,
 * or to the OpenClaw path, which handles a JSON file split into user and managed sections.
 * Agent-aware actions first call ResolveRequestedAgent and return its error before doing anything
 * else. OpenClaw saves and restores run inside WriteFullConfigUnderLock with a callback that
 * merges, hardens and validates; the callback passes errors and collisions out through captured
 * locals and returns null to abort the write. Nested classes define the snake_case JSON request
 * and response shapes.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace NorvaNo.GatewayServer.OpenClaw;

/// <summary>
/// Agent configuration endpoints. Protected by "AdminOrLocalSession".
/// Merge logic lives in the Bootstrap.Core layer; this controller is the thin wiring that also
/// requests a schema refresh when the full schema reports one is suggested.
/// </summary>
[ApiController]
[Route("api/openclaw/config")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class AgentConfigController : ControllerBase
{
    /// <summary>
    /// Used only by GetFullSchema, and only when the schema result reports that a refresh is
    /// suggested.
    /// </summary>
    private readonly IOpenClawSchemaRefreshTrigger _refreshTrigger;
    /// <summary>
    /// The active agent, installed agents and gateway URL are all read from this captured options
    /// value.
    /// </summary>
    private readonly GatewayOptions _options;

    public AgentConfigController(IOpenClawSchemaRefreshTrigger refreshTrigger, IOptions<GatewayOptions> options)
    {
        _refreshTrigger = refreshTrigger;
        _options = options.Value;
    }

    /// <summary>
    /// Ordinal, case-sensitive match, so only the exact string "hermes" selects the Hermes path.
    /// Callers pass names that have already been normalized by ResolveRequestedAgent.
    /// </summary>
    private static bool IsHermes(string agent)
        => string.Equals(agent, "hermes", System.StringComparison.Ordinal);

    // Null/absent -> the normalized ACTIVE agent. Explicit agent: must be in GatewayOptions.InstalledAgents
    // (or be the active one) else 404, never a fallback.
    private (string? agent, IActionResult? error) ResolveRequestedAgent(string? agent)
    {
        // A whitespace-only value counts as absent, so it resolves to the active agent instead of
        // failing the installed check.
        if (string.IsNullOrWhiteSpace(agent))
        {
            // The active agent is returned without an installed check; IsInstalled would accept it
            // anyway.
            return (ActiveAgentStore.Normalize(_options.ActiveAgent), null);
        }

        var normalized = ActiveAgentStore.Normalize(agent);
        // Example: ActiveAgent "hermes" with InstalledAgents empty lets "?agent=hermes" resolve,
        // while "?agent=other" gets a 404 rather than falling back to the active agent.
        if (!this.IsInstalled(normalized))
        {
            // The normalized name is returned along with the error, but every caller returns the
            // error without using the name.
            return (normalized, NotFound(new ConfigErrorResponse { Errors = [$"Agent '{normalized}' is not installed."] }));
        }

        return (normalized, null);
    }

    private bool IsInstalled(string normalizedAgent)
    {
        // The active agent counts as installed even when InstalledAgents does not list it.
        if (string.Equals(normalizedAgent, ActiveAgentStore.Normalize(_options.ActiveAgent), System.StringComparison.Ordinal))
        {
            return true;
        }

        // A null InstalledAgents is treated as empty. Each entry is normalized before the ordinal
        // comparison, so stored names need not be pre-normalized.
        return (_options.InstalledAgents ?? System.Array.Empty<string>()).Any(
            a => string.Equals(ActiveAgentStore.Normalize(a), normalizedAgent, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Passed to every HermesConfigManager write call (SaveRaw, SavePatch, RestoreRaw).
    /// </summary>
    private string GatewayUrl => _options.GatewayUrl;

    [HttpGet]
    public IActionResult GetConfig([FromQuery] string? agent = null)
    {
        // On the OpenClaw path the response carries the extracted user section plus counts that
        // describe the managed sections.
        var (resolved, error) = this.ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }
        if (IsHermes(resolved!))
        {
            return this.GetHermesConfig();
        }
        // A missing file is not an error: the response has an empty user config, zero counts, a
        // null LastModified and ConfigExists false.
        var configPath = OpenClawConfigManager.ResolveEditorConfigPath();
        var exists = System.IO.File.Exists(configPath);

        var liveConfig = new JsonObject();
        DateTime? lastModified = null;
        if (exists)
        {
            try
            {
                // If the top-level JSON value is an array or a scalar, the as-cast yields null and
                // the ?? falls back to an empty object. A file containing just null gives the same
                // result.
                liveConfig = JsonNode.Parse(System.IO.File.ReadAllText(configPath)) as JsonObject ?? new JsonObject();
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or System.IO.IOException)
            {
                // Corrupt JSON or a read failure degrades to an empty config instead of a 500.
                // ConfigExists still reports true and LastModified is still set.
                liveConfig = new JsonObject();
            }
            // UTC last-write time, taken after the parse attempt.
            lastModified = System.IO.File.GetLastWriteTimeUtc(configPath);
        }

        // Both views are derived from the same parsed object, so the counts describe the same file
        // contents as UserConfig.
        var userConfig = OpenClawConfigSplit.ExtractUserConfig(liveConfig);
        var managed = OpenClawConfigSplit.ExtractManagedSections(liveConfig);

        return Ok(new ReadConfigResponse
        {
            UserConfig = userConfig,
            ManagedSectionSummary = new ManagedSectionSummary
            {
                OwnedMcpCount = managed.OwnedMcpServers.Count,
                HasNorvaNoProvider = managed.NorvaNoSecretsProvider is not null,
                ProtectedPathsCount = managed.ProtectedValues.Count,
            },
            ConfigPath = configPath,
            LastModified = lastModified,
            ConfigExists = exists,
        });
    }

    /// <summary>
    /// For OpenClaw, only user_config is used; raw_text and patch matter only on the Hermes path.
    /// </summary>
    [HttpPut]
    public IActionResult SaveConfig([FromBody] SaveConfigRequest request, [FromQuery] string? agent = null)
    {
        var (resolved, error) = this.ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }
        // Hermes saves ignore user_config and take raw_text or patch instead.
        if (IsHermes(resolved!))
        {
            return this.SaveHermesConfig(request);
        }

        // A null body, or a user_config that is missing, an array or a scalar, gives 400 before
        // any file lock is taken.
        var userConfig = request?.UserConfig as JsonObject;
        if (userConfig is null)
        {
            return BadRequest(new ConfigErrorResponse { Errors = ["Request body must contain a 'user_config' JSON object."] });
        }

        // These locals are written from inside the callback, because the callback's return value
        // can only carry the config to write or null.
        var validationErrors = new List<OpenClawSchemaValidator.SchemaError>();
        IReadOnlyList<string> collisions = System.Array.Empty<string>();

        // The callback receives the live config read under the lock, so the managed sections come
        // from the file as it is now, not from what the client loaded earlier. The
        // "pre-write:editor" label distinguishes this write from restores.
        var result = OpenClawConfigManager.WriteFullConfigUnderLock(liveConfig =>
        {
            var managed = OpenClawConfigSplit.ExtractManagedSections(liveConfig);
            // merged.FinalConfig is the object that is hardened, validated and returned for
            // writing; merged.Collisions holds conflicts reported by the merge.
            var merged = OpenClawConfigSplit.MergeForWrite(userConfig, managed);

            // Secure-by-default floor: merged -> harden -> validate -> (abort) -> write, so the
            // validated candidate is byte-identical to the written bytes (spec invariant).
            OpenClawHardeningRules.Apply(merged.FinalConfig, OpenClawHardeningRules.ReadRelaxedIds(), out var hardeningCollisions);

            // Validation runs on the hardened object, so any value that hardening changes is
            // checked in its final form.
            var errors = ValidateConfig(merged.FinalConfig);
            if (errors.Count > 0)
            {
                validationErrors.AddRange(errors);
                // Returning null aborts the write; the schema errors are carried out through
                // validationErrors.
                return null;
            }

            // Merge and hardening collisions are combined and deduplicated with ordinal
            // comparison. Example: ["a.b"] from the merge and ["a.b","c"] from hardening give
            // ["a.b","c"]. Collisions are only set when validation passed.
            collisions = merged.Collisions.Concat(hardeningCollisions)
                .Distinct(System.StringComparer.Ordinal)
                .ToList();
            return merged.FinalConfig;
        }, snapshotTrigger: "pre-write:editor");

        // Checked before result.Success, so a validation abort is always reported as 422 with the
        // schema paths, whatever result says about the aborted write.
        if (validationErrors.Count > 0)
        {
            return UnprocessableEntity(new ValidationErrorResponse
            {
                Errors = validationErrors.Select(e => new ValidationErrorItem { Path = e.Path, Message = e.Message }).ToList(),
            });
        }

        // Any other failure becomes a 500 with the manager's error text, or a generic message when
        // that is null.
        if (!result.Success)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ConfigErrorResponse
            {
                Errors = [result.Error ?? "Failed to write configuration."],
            });
        }

        // Collisions can be empty; the client gets them only after a successful write.
        return Ok(new SaveConfigResponse
        {
            Saved = true,
            Collisions = collisions,
        });
    }

    /// <summary>
    /// Lists snapshots for the resolved agent's family, Hermes or non-Hermes.
    /// </summary>
    [HttpGet("snapshots")]
    public IActionResult ListSnapshots([FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }

        var all = OpenClawConfigSnapshotStore.List();
        // All agents share one store, so results are filtered after listing.
        var filtered = all.Where(m => BelongsToAgent(m, resolved!)).ToList();
        return Ok(new SnapshotListResponse
        {
            Snapshots = filtered.Select(ToMetadataDto).ToList(),
        });
    }

    /// <summary>
    /// Splits snapshots into exactly two groups. Hermes requests see only snapshots whose Agent is
    /// exactly "hermes"; every other agent sees the rest, including snapshots whose Agent is null.
    /// A stored "Hermes" with a capital letter therefore falls in the non-Hermes group.
    /// </summary>
    private static bool BelongsToAgent(ConfigSnapshotMetadata meta, string agent)
    {
        // Snapshots without an agent count as non-Hermes snapshots.
        var metaIsHermes = string.Equals(meta.Agent, "hermes", System.StringComparison.Ordinal);
        if (IsHermes(agent))
        {
            return metaIsHermes;
        }
        return !metaIsHermes;
    }

    /// <summary>
    /// The response shape follows the requested agent rather than the snapshot's own Agent field;
    /// the lookup itself uses the id only.
    /// </summary>
    [HttpGet("snapshots/{id}")]
    public IActionResult GetSnapshot(string id, [FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }

        var snapshot = OpenClawConfigSnapshotStore.Get(id);
        if (snapshot is null)
        {
            // An unknown id returns 404 for either agent.
            return NotFound(new ConfigErrorResponse { Errors = ["Snapshot not found."] });
        }

        if (IsHermes(resolved!))
        {
            // HermesVersion is read from the store's OpenClawVersion field. A null RawText becomes
            // an empty string because the DTO requires a value, and a null Agent is reported as
            // "hermes".
            return Ok(new HermesSnapshotDetailResponse
            {
                Id = snapshot.Id,
                CreatedAt = snapshot.CreatedAt,
                Trigger = snapshot.Trigger,
                Label = snapshot.Label,
                Agent = snapshot.Agent ?? "hermes",
                HermesVersion = snapshot.OpenClawVersion,
                RawText = snapshot.RawText ?? string.Empty,
            });
        }

        // OpenClaw detail returns the stored user section; no managed values are included.
        return Ok(new SnapshotDetailResponse
        {
            Id = snapshot.Id,
            CreatedAt = snapshot.CreatedAt,
            Trigger = snapshot.Trigger,
            Label = snapshot.Label,
            OpenClawVersion = snapshot.OpenClawVersion,
            UserConfig = snapshot.UserConfig,
        });
    }

    /// <summary>
    /// Snapshots created here always get the trigger "manual", which is the only trigger
    /// DeleteSnapshot accepts. The label is optional, and a null body leaves it null.
    /// </summary>
    [HttpPost("snapshots")]
    public IActionResult CreateSnapshot([FromBody] CreateSnapshotRequest request, [FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }

        // SaveRaw for Hermes (raw_text) vs Save for OpenClaw (user_config).
        if (IsHermes(resolved!))
        {
            // Hermes snapshot stores the current raw config.yaml text (the Hermes editor edits raw text, not a
            // decomposed user/managed split).
            var hermesRead = HermesConfigManager.Read();
            // Stores the raw text returned by Read with agent "hermes", so BelongsToAgent places
            // it in the Hermes list.
            var hermesSnapshot = OpenClawConfigSnapshotStore.SaveRaw("manual", request?.Label, hermesRead.RawText, "hermes");
            // Metadata is rebuilt with the six-argument form so the returned DTO includes the
            // agent.
            return Ok(ToMetadataDto(new ConfigSnapshotMetadata(
                hermesSnapshot.Id,
                hermesSnapshot.CreatedAt,
                hermesSnapshot.Trigger,
                hermesSnapshot.Label,
                hermesSnapshot.OpenClawVersion,
                hermesSnapshot.Agent)));
        }

        // Only the user section is stored; on restore the managed sections are taken from the live
        // file at that time.
        var userConfig = ReadCurrentUserConfig();
        // A null version is stored when detection fails, so a failed detection does not block
        // creating the snapshot.
        var version = ResolveInstalledVersion();
        var snapshot = OpenClawConfigSnapshotStore.Save("manual", request?.Label, userConfig, version);
        // Uses the five-argument metadata form, without an agent argument.
        return Ok(ToMetadataDto(new ConfigSnapshotMetadata(
            snapshot.Id,
            snapshot.CreatedAt,
            snapshot.Trigger,
            snapshot.Label,
            snapshot.OpenClawVersion)));
    }

    /// <summary>
    /// Takes only an id and has no agent parameter, so any agent's manual snapshot can be deleted
    /// by id.
    /// </summary>
    [HttpDelete("snapshots/{id}")]
    public IActionResult DeleteSnapshot(string id)
    {
        var snapshot = OpenClawConfigSnapshotStore.Get(id);
        if (snapshot is null)
        {
            return NotFound(new ConfigErrorResponse { Errors = ["Snapshot not found."] });
        }

        // Only the exact trigger "manual" can be deleted. Automatic triggers such as
        // "pre-write:editor" or "pre-write:restore" get 400.
        if (!string.Equals(snapshot.Trigger, "manual", System.StringComparison.Ordinal))
        {
            return BadRequest(new ConfigErrorResponse
            {
                Errors = ["Only manual snapshots can be deleted. Automatic snapshots are retention-managed."],
            });
        }

        OpenClawConfigSnapshotStore.Delete(id);
        return Ok(new SnapshotDeletedResponse { Deleted = true });
    }

    /// <summary>
    /// Restores for the resolved agent's path; which path runs depends on the query, not on the
    /// snapshot's Agent field.
    /// </summary>
    [HttpPost("snapshots/{id}/restore")]
    public IActionResult RestoreSnapshot(string id, [FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }

        var snapshot = OpenClawConfigSnapshotStore.Get(id);
        if (snapshot is null)
        {
            return NotFound(new ConfigErrorResponse { Errors = ["Snapshot not found."] });
        }

        // Hermes snapshots carry raw_text (not a user_config/managed split), so a Hermes restore writes the
        // raw text through the engine.
        if (IsHermes(resolved!))
        {
            // Only a null RawText is rejected here; an empty string passes this check and goes on
            // to RestoreRaw.
            if (snapshot.RawText is null)
            {
                return BadRequest(new ConfigErrorResponse
                {
                    Errors = ["Snapshot does not contain raw config.yaml text and cannot be restored for Hermes."],
                });
            }

            var hermesResult = HermesConfigManager.RestoreRaw(snapshot.RawText, this.GatewayUrl);
            // Shares SaveHermesConfig's result mapping, so restores return the same 422/500/200
            // shapes.
            return this.HermesSaveActionResult(hermesResult);
        }

        var validationErrors = new List<OpenClawSchemaValidator.SchemaError>();
        IReadOnlyList<string> collisions = Array.Empty<string>();

        // Same merge, harden, validate and write pipeline as SaveConfig, with the snapshot's user
        // section as input and "pre-write:restore" as the trigger label.
        var result = OpenClawConfigManager.WriteFullConfigUnderLock(liveConfig =>
        {
            var managed = OpenClawConfigSplit.ExtractManagedSections(liveConfig);
            // Managed sections come from the live file and not from the snapshot, so a restore
            // replaces only the user part. The snapshot's UserConfig is read inside the lock
            // callback.
            var merged = OpenClawConfigSplit.MergeForWrite(snapshot.UserConfig, managed);

            // Secure-by-default floor: merged -> harden -> validate -> (abort) -> write.
            OpenClawHardeningRules.Apply(merged.FinalConfig, OpenClawHardeningRules.ReadRelaxedIds(), out var hardeningCollisions);

            var errors = ValidateConfig(merged.FinalConfig);
            if (errors.Count > 0)
            {
                validationErrors.AddRange(errors);
                // Aborts the write; the errors are reported as 422 below.
                return null;
            }

            collisions = merged.Collisions.Concat(hardeningCollisions)
                .Distinct(System.StringComparer.Ordinal)
                .ToList();
            return merged.FinalConfig;
        }, snapshotTrigger: "pre-write:restore");

        // Validation errors take priority over result.Success, as in SaveConfig.
        if (validationErrors.Count > 0)
        {
            return UnprocessableEntity(new ValidationErrorResponse
            {
                Errors = validationErrors.Select(e => new ValidationErrorItem { Path = e.Path, Message = e.Message }).ToList(),
            });
        }

        if (!result.Success)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ConfigErrorResponse
            {
                Errors = [result.Error ?? "Failed to restore configuration."],
            });
        }

        // Reports the deduplicated collisions gathered inside the callback, the same way
        // SaveConfig does.
        return Ok(new RestoreSnapshotResponse { Restored = true, Collisions = collisions });
    }

    /// <summary>
    /// Field-for-field copy; Agent stays null when the metadata has none.
    /// </summary>
    private static SnapshotMetadataDto ToMetadataDto(ConfigSnapshotMetadata m) => new()
    {
        Id = m.Id,
        CreatedAt = m.CreatedAt,
        Trigger = m.Trigger,
        Label = m.Label,
        OpenClawVersion = m.OpenClawVersion,
        Agent = m.Agent,
    };

    /// <summary>
    /// Reads the same file as GetConfig and returns the extracted user section. A missing file,
    /// invalid JSON, a non-object root or an IO error each yield an empty object, so a manual
    /// snapshot in those cases stores {}.
    /// </summary>
    private static JsonObject ReadCurrentUserConfig()
    {
        var configPath = OpenClawConfigManager.ResolveEditorConfigPath();
        if (!System.IO.File.Exists(configPath))
        {
            return new JsonObject();
        }

        try
        {
            var text = System.IO.File.ReadAllText(configPath);
            var doc = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            return OpenClawConfigSplit.ExtractUserConfig(doc);
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
        catch (System.IO.IOException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Catches every exception, including any thrown by InstallModeResolver, and returns null.
    /// </summary>
    private static string? ResolveInstalledVersion()
    {
        try
        {
            return OpenClawSchemaCache.GetInstalledOpenClawVersion(InstallModeResolver());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// OpenClaw gets the cached slim form schema; Hermes gets its own form schema. Neither path
    /// triggers a refresh.
    /// </summary>
    [HttpGet("schema/form")]
    public IActionResult GetFormSchema([FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }
        if (!IsHermes(resolved!))
        {
            return Ok(OpenClawSchemaCache.GetSlimFormSchema());
        }

        return Ok(HermesConfigSchema.GetFormSchema());
    }

    /// <summary>
    /// Returns the gzipped full JSON Schema for OpenClaw; for Hermes it returns a 200 with a
    /// not-applicable body.
    /// </summary>
    [HttpGet("schema/full")]
    public IActionResult GetFullSchema([FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }
        if (IsHermes(resolved!))
        {
            return Ok(new HermesFullSchemaNotApplicableResponse
            {
                Applicable = false,
                Agent = "hermes",
                Message = "A full JSON Schema is not applicable for Hermes; its config.yaml is validated via `hermes config check`.",
            });
        }

        // The install mode is resolved on every call through the replaceable InstallModeResolver.
        var result = OpenClawSchemaCache.GetFullSchema(InstallModeResolver());
        if (result.RefreshSuggested)
        {
            // The refresh is only requested; this response still uses the schema already returned.
            _refreshTrigger.RequestRefresh();
        }

        // The body is compressed here and served with Content-Encoding gzip, so the client
        // decompresses it transparently. A null Version is sent as an empty header value.
        var gzipped = Gzip(result.Schema.ToJsonString());
        Response.Headers["X-Schema-Source"] = result.Source;
        Response.Headers["X-Schema-Version"] = result.Version ?? string.Empty;
        Response.Headers[HeaderNames.ContentEncoding] = "gzip";
        return File(gzipped, "application/json");
    }

    /// <summary>
    /// The inner using block must end before ToArray, because disposing the GZipStream writes the
    /// final compressed block. leaveOpen keeps the MemoryStream readable after that disposal;
    /// without it the returned bytes would be truncated.
    /// </summary>
    private static byte[] Gzip(string json)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            gz.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Maps HermesConfigManager.Read onto the response with fixed agent "hermes" and format "yaml";
    /// no exception handling is done here.
    /// </summary>
    private IActionResult GetHermesConfig()
    {
        var read = HermesConfigManager.Read();
        return Ok(new HermesReadConfigResponse
        {
            Agent = "hermes",
            Format = "yaml",
            RawText = read.RawText,
            ParsedValues = read.ParsedValues,
            ManagedSummary = new HermesManagedSummaryDto
            {
                BridgeEntryPresent = read.Managed.BridgeEntryPresent,
                LockdownApplied = read.Managed.LockdownApplied,
                ManagedPathsCount = read.Managed.ManagedPathsCount,
                SecretFieldCount = read.Managed.SecretFieldCount,
            },
            ConfigPath = read.ConfigPath,
            LastModified = read.LastModified,
            ConfigExists = read.ConfigExists,
        });
    }

    /// <summary>
    /// raw_text wins when both fields are sent. An empty raw_text string counts as present, because
    /// only null is checked.
    /// </summary>
    private IActionResult SaveHermesConfig(SaveConfigRequest request)
    {
        var rawText = request?.RawText;
        if (rawText is not null)
        {
            return this.HermesSaveActionResult(HermesConfigManager.SaveRaw(rawText, this.GatewayUrl));
        }

        var patch = request?.Patch;
        if (patch is not null)
        {
            // Entries with a blank path are dropped silently, and a null Value is passed through
            // unchanged. If every entry is dropped, an empty list still goes to SavePatch.
            var patches = patch
                .Where(p => !string.IsNullOrWhiteSpace(p.Path))
                .Select(p => new HermesConfigPatch(p.Path!, p.Value))
                .ToList();
            return this.HermesSaveActionResult(HermesConfigManager.SavePatch(patches, this.GatewayUrl));
        }

        // Reached when the body is null or has neither field, giving 400.
        return BadRequest(new ConfigErrorResponse
        {
            Errors = ["Hermes config save requires either a 'raw_text' string or a 'patch' array."],
        });
    }

    /// <summary>
    /// Checks parse failure first, then save failure, then builds the success body. RestartRequired
    /// is set to true on every successful save.
    /// </summary>
    private IActionResult HermesSaveActionResult(HermesSaveResult result)
    {
        if (result.ParseFailed)
        {
            return UnprocessableEntity(new ValidationErrorResponse
            {
                Errors = result.Errors.Select(e => new ValidationErrorItem
                {
                    Path = e.Line.HasValue ? $"line {e.Line.Value}" : string.Empty,
                    Message = e.Message,
                }).ToList(),
            });
        }

        if (!result.Saved)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ConfigErrorResponse
            {
                Errors = [result.Error ?? "Failed to write configuration."],
            });
        }

        return Ok(new HermesSaveConfigResponse
        {
            Saved = true,
            RestartRequired = true,
            RestartNote = result.RestartNote,
            IgnoredPaths = result.IgnoredPaths,
            Warnings = result.Warnings,
        });
    }

    /// <summary>
    /// Hermes only; other resolved agents get 404. A missing body or raw_text validates an empty
    /// string. This public action shares its name with the private static
    /// ValidateConfig(JsonObject), and calls are resolved by argument type.
    /// </summary>
    [HttpPost("validate")]
    public IActionResult ValidateConfig([FromBody] HermesValidateRequest request, [FromQuery] string? agent = null)
    {
        var (resolved, err) = this.ResolveRequestedAgent(agent);
        if (err is not null)
        {
            return err;
        }
        if (!IsHermes(resolved!))
        {
            return NotFound(new ConfigErrorResponse
            {
                Errors = ["Config validation endpoint is only available for the Hermes agent."],
            });
        }

        var validation = HermesConfigManager.Validate(request?.RawText ?? string.Empty);
        return Ok(new HermesValidateResponse
        {
            Valid = validation.Valid,
            Errors = validation.Errors.Select(e => new HermesValidationErrorItem { Line = e.Line, Message = e.Message }).ToList(),
        });
    }

    /// <summary>
    /// Static and settable, so a replacement applies to every controller instance and request until
    /// it is set back. It is used by the full-schema endpoint, default validation and version
    /// lookup.
    /// </summary>
    internal static Func<OpenClawInstallMode> InstallModeResolver { get; set; } = OpenClawInstallDetector.DetectInstallMode;

    /// <summary>
    /// Keeps the default delegate so Validator can be restored after it has been replaced.
    /// </summary>
    internal static readonly Func<JsonObject, IReadOnlyList<OpenClawSchemaValidator.SchemaError>> DefaultValidator = DefaultSchemaValidation;

    /// <summary>
    /// Static delegate called by both SaveConfig and RestoreSnapshot inside the write lock; a
    /// replacement applies to every request.
    /// </summary>
    internal static Func<JsonObject, IReadOnlyList<OpenClawSchemaValidator.SchemaError>> Validator { get; set; } = DefaultValidator;

    /// <summary>
    /// Single indirection, so the save and restore callbacks always go through the current
    /// Validator.
    /// </summary>
    private static IReadOnlyList<OpenClawSchemaValidator.SchemaError> ValidateConfig(JsonObject finalConfig)
    {
        return Validator(finalConfig);
    }

    /// <summary>
    /// Validates against the full schema. sourceVersion joins Source and Version with "|", using
    /// "?" when Version is null; for example, a source S with no version gives "S|?".
    /// </summary>
    private static IReadOnlyList<OpenClawSchemaValidator.SchemaError> DefaultSchemaValidation(JsonObject finalConfig)
    {
        try
        {
            var schemaResult = OpenClawSchemaCache.GetFullSchema(InstallModeResolver());
            var sourceVersion = schemaResult.Source + "|" + (schemaResult.Version ?? "?");
            return OpenClawSchemaValidator.Validate(schemaResult.Schema, sourceVersion, finalConfig);
        }
        catch (Exception)
        {
            // Structural floor (still well-formed JSON) when the schema is unavailable.
            return StructuralFloor(finalConfig);
        }
    }

    /// <summary>
    /// Serializes the object and parses it back. Only a failed round trip or a non-object result
    /// produces an error, with an empty path meaning the root.
    /// </summary>
    private static IReadOnlyList<OpenClawSchemaValidator.SchemaError> StructuralFloor(JsonObject finalConfig)
    {
        try
        {
            var reparsed = JsonNode.Parse(finalConfig.ToJsonString());
            if (reparsed is not JsonObject)
            {
                return [new OpenClawSchemaValidator.SchemaError(string.Empty, "Merged configuration did not round-trip to a JSON object.")];
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.NotSupportedException)
        {
            return [new OpenClawSchemaValidator.SchemaError(string.Empty, "Merged configuration is not well-formed JSON: " + ex.Message)];
        }

        // An empty list means the config passed, and the write goes ahead.
        return Array.Empty<OpenClawSchemaValidator.SchemaError>();
    }

    /// <summary>
    /// On the OpenClaw path, SaveConfig reads only UserConfig and returns 400 if it is not a JSON
    /// object.
    /// </summary>
    public sealed class SaveConfigRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("user_config")]
        public JsonNode? UserConfig { get; set; }

        // Hermes-specific write shapes.
        //   - RawText: edit-as-text whole-file YAML. Takes precedence over Patch when present.
        //   - Patch:   per-key writes (dotted path + value), expressed as the form-model produces them on save.
        // Both are ignored for non-Hermes agents, in which case the OpenClaw write path runs unchanged.
        [System.Text.Json.Serialization.JsonPropertyName("raw_text")]
        public string? RawText { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("patch")]
        public List<HermesPatchItem>? Patch { get; set; }
    }

    /// <summary>
    /// Entries with a null or whitespace Path are dropped by SaveHermesConfig.
    /// </summary>
    public sealed class HermesPatchItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string? Path { get; set; }

        // Value deserializes as JsonNode so the route can hand it directly to HermesConfigManager.SavePatch.
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public JsonNode? Value { get; set; }
    }

    /// <summary>
    /// OpenClaw read response; LastModified is null when the file does not exist.
    /// </summary>
    public sealed class ReadConfigResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("user_config")]
        public required JsonObject UserConfig { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("managed_section_summary")]
        public required ManagedSectionSummary ManagedSectionSummary { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("config_path")]
        public required string ConfigPath { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("last_modified")]
        public DateTime? LastModified { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("config_exists")]
        public required bool ConfigExists { get; init; }
    }

    /// <summary>
    /// Counts taken from ExtractManagedSections on the same parsed file as UserConfig.
    /// </summary>
    public sealed class ManagedSectionSummary
    {
        [System.Text.Json.Serialization.JsonPropertyName("owned_mcp_count")]
        public required int OwnedMcpCount { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("has_norvano_provider")]
        public required bool HasNorvaNoProvider { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("protected_paths_count")]
        public required int ProtectedPathsCount { get; init; }
    }

    /// <summary>
    /// Collisions holds the ordinal-deduplicated union of merge and hardening collisions.
    /// </summary>
    public sealed class SaveConfigResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("saved")]
        public required bool Saved { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("collisions")]
        public required IReadOnlyList<string> Collisions { get; init; }
    }

    /// <summary>
    /// Body for 400, 404 and 500 responses across both agent paths.
    /// </summary>
    public sealed class ConfigErrorResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("errors")]
        public required IReadOnlyList<string> Errors { get; init; }
    }

    /// <summary>
    /// 422 body shared by OpenClaw schema errors and Hermes parse failures; Path is empty for a
    /// root-level error or one with no line.
    /// </summary>
    public sealed class ValidationErrorResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("errors")]
        public required IReadOnlyList<ValidationErrorItem> Errors { get; init; }
    }

    public sealed class ValidationErrorItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public required string Path { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public required string Message { get; init; }
    }

    /// <summary>
    /// Agent is null for snapshots created through the five-argument metadata form.
    /// </summary>
    public sealed class SnapshotMetadataDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public required string Id { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("created_at")]
        public required DateTimeOffset CreatedAt { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("trigger")]
        public required string Trigger { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("label")]
        public string? Label { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("openclaw_version")]
        public string? OpenClawVersion { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("agent")]
        public string? Agent { get; init; }
    }

    public sealed class SnapshotListResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("snapshots")]
        public required IReadOnlyList<SnapshotMetadataDto> Snapshots { get; init; }
    }

    /// <summary>
    /// Non-Hermes snapshot detail; it carries the stored user section, not raw text.
    /// </summary>
    public sealed class SnapshotDetailResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public required string Id { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("created_at")]
        public required DateTimeOffset CreatedAt { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("trigger")]
        public required string Trigger { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("label")]
        public string? Label { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("openclaw_version")]
        public string? OpenClawVersion { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("user_config")]
        public required JsonObject UserConfig { get; init; }
    }

    /// <summary>
    /// A null body or a null Label both store a snapshot without a label.
    /// </summary>
    public sealed class CreateSnapshotRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("label")]
        public string? Label { get; set; }
    }

    public sealed class SnapshotDeletedResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("deleted")]
        public required bool Deleted { get; init; }
    }

    /// <summary>
    /// Same collision semantics as SaveConfigResponse.
    /// </summary>
    public sealed class RestoreSnapshotResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("restored")]
        public required bool Restored { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("collisions")]
        public required IReadOnlyList<string> Collisions { get; init; }
    }

    // Hermes config read response. Wraps HermesConfigManager.Read with managed_summary and agent: "hermes";
    // snake_case JSON matching the OpenClaw shape.
    public sealed class HermesReadConfigResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("agent")]
        public required string Agent { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("format")]
        public required string Format { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("raw_text")]
        public required string RawText { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("parsed_values")]
        public required JsonObject ParsedValues { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("managed_summary")]
        public required HermesManagedSummaryDto ManagedSummary { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("config_path")]
        public required string ConfigPath { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("last_modified")]
        public DateTime? LastModified { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("config_exists")]
        public required bool ConfigExists { get; init; }
    }

    /// <summary>
    /// Copied field by field from the Managed part of HermesConfigManager.Read.
    /// </summary>
    public sealed class HermesManagedSummaryDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("bridge_entry_present")]
        public required bool BridgeEntryPresent { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("lockdown_applied")]
        public required bool LockdownApplied { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("managed_paths_count")]
        public required int ManagedPathsCount { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("secret_field_count")]
        public required int SecretFieldCount { get; init; }
    }

    // Hermes save/restore success response. RestartRequired is always true.
    public sealed class HermesSaveConfigResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("saved")]
        public required bool Saved { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("restart_required")]
        public required bool RestartRequired { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("restart_note")]
        public required string RestartNote { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("ignored_paths")]
        public required IReadOnlyList<string> IgnoredPaths { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("warnings")]
        public required IReadOnlyList<string> Warnings { get; init; }
    }

    // GET schema/full?agent=hermes is not applicable — there is no full JSON Schema for
    // Hermes's plain config.yaml.
    public sealed class HermesFullSchemaNotApplicableResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("applicable")]
        public required bool Applicable { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("agent")]
        public required string Agent { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public required string Message { get; init; }
    }

    // POST body for the Hermes-only on-demand validate endpoint.
    public sealed class HermesValidateRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("raw_text")]
        public string? RawText { get; set; }
    }

    // POST /validate?agent=hermes response.
    public sealed class HermesValidateResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("valid")]
        public required bool Valid { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("errors")]
        public required IReadOnlyList<HermesValidationErrorItem> Errors { get; init; }
    }

    /// <summary>
    /// Line-aware error item for the Hermes validate endpoint, unlike ValidationErrorItem, which
    /// folds the line into a path string.
    /// </summary>
    public sealed class HermesValidationErrorItem
    {
        // Null when the validation error did not carry a YAML line.
        [System.Text.Json.Serialization.JsonPropertyName("line")]
        public int? Line { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public required string Message { get; init; }
    }

    // Raw snapshot detail: Hermes snapshots carry RawText instead of OpenClaw's user_config payload.
    public sealed class HermesSnapshotDetailResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public required string Id { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("created_at")]
        public required DateTimeOffset CreatedAt { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("trigger")]
        public required string Trigger { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("label")]
        public string? Label { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("agent")]
        public required string Agent { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("hermes_version")]
        public string? HermesVersion { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("raw_text")]
        public required string RawText { get; init; }
    }
}
