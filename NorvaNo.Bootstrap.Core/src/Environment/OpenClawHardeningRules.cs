using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The catalog of hardenings NorvaNo manages over an OpenClaw
/// <c>openclaw.json</c>, plus the pure logic that enforces, checks, and
/// resolves them. Enforced values and floors are repaired toward the secure
/// value; the user may <b>relax</b> a relaxable rule through a persistent
/// marker that NorvaNo honors.
///
/// <para>Every rule has one apply/verify/fix shape (<see cref="HardeningStyle"/>).
/// Only <see cref="HardeningStyle.EnforceValue"/> and <see cref="HardeningStyle.Floor"/>
/// rules are applied and verified here; drift-watched and recommended rules are
/// catalog entries only.
/// </para>
///
/// <para>
/// <see cref="Apply"/> and <see cref="Verify"/> never read or write the config
/// file - they operate on a parsed <see cref="JsonObject"/> and a supplied
/// relaxed-id set, so the caller drives the I/O. Only
/// <see cref="ReadRelaxedIds"/> reads the posture marker.
/// </para>
/// </summary>
public static class OpenClawHardeningRules
{
    /// <summary>Optional <c>security-posture.json</c> field holding relaxation marginalia.</summary>
    public const string OverridesFieldName = "hardening_overrides";

    /// <summary>Per-hardening boolean: <c>true</c> ⇒ do not enforce this hardening.</summary>
    public const string OverrideRelaxedField = "relaxed";

    /// <summary>The marker file in the NorvaNo data directory carrying <see cref="OverridesFieldName"/>.</summary>
    public const string PostureFileName = "security-posture.json";

    // ---------------------------------------------------------------- catalog
    //
    // `id` values are forever (they appear in the posture marker, the UI, and
    // relax requests). Add new rules as new ids; never repurpose a shipped id.

    public const string SessionDmScopeId = "session-dm-scope";
    public const string ExecStrictInlineEvalId = "exec-strict-inline-eval";
    public const string ExecApplyPatchWorkspaceOnlyId = "exec-apply-patch-workspace-only";
    public const string ToolsElevatedOffId = "tools-elevated-off";
    public const string ToolsCodeModeOffId = "tools-code-mode-off";
    public const string LogRedactFloorId = "log-redact-floor";
    /// <summary>
    /// Match rules by the id strings, not by these constant names. This one's value is
    /// "session-maint-max-disk", and that is what the posture marker and relax requests carry.
    /// </summary>
    public const string SessionMaxDiskFloorId = "session-maint-max-disk";
    public const string SessionMaintModeFloorId = "session-maint-mode";
    public const string SessionMaxEntriesFloorId = "session-maint-max-entries";
    public const string SessionPruneAfterFloorId = "session-maint-prune-after";
    public const string WatchDmPolicyOpenId = "watch-dm-policy-open";
    public const string WatchBotLoopProtectionOffId = "watch-bot-loop-protection-off";
    public const string RecommendCommandOwnerId = "recommend-command-owner";
    public const string GatewayBindLoopbackId = "gateway-bind-loopback";
    public const string SkillsBlockUploadedArchivesId = "skills-block-uploaded-archives";
    public const string SkillsBlockSymlinkTargetWritesId = "skills-block-symlink-target-writes";
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes. The session disk floor stores this as an
    /// invariant-culture string, and ParseBytes reads it back when comparing or writing.
    /// </summary>
    public const long SessionMaxDiskBytesFloor = 500L * 1024 * 1024;

    /// <summary>
    /// The catalog, in the order it is applied and verified.
    /// </summary>
    public static readonly IReadOnlyList<HardeningRule> All =
    [
        // Pinned: keep each sender to their own DM session.
        new()
        {
            Id = SessionDmScopeId,
            Title = "DM session isolation",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "OpenClaw's default \"main\" DM scope shares one session across every DM sender; per-channel-peer isolates each sender into their own session.",
            Assignments = [new("session.dmScope", "per-channel-peer")]
        },
        // Pinned: inline interpreter eval ("python3 -c …") still requires
        // approval even under an allowlisted entry.
        new()
        {
            Id = ExecStrictInlineEvalId,
            Title = "Strict inline-eval",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "Requires reviewer/explicit approval for inline interpreter eval forms (python -c, node -e, ruby -e, …) even when the interpreter is allowlisted - the correct substrate for routing exec approvals into NorvaNo.",
            Assignments = [new("tools.exec.strictInlineEval", true)]
        },
        // Pinned: keep apply_patch file edits bounded to the workspace (the
        // audit treats workspaceOnly=false as insecure; true is the safe value).
        new()
        {
            Id = ExecApplyPatchWorkspaceOnlyId,
            Title = "apply_patch workspace-only",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "Keeps the apply_patch tool from writing or deleting outside the workspace even when sandboxing is off; the audit flags workspaceOnly=false as insecure, so it is pinned true.",
            Assignments = [new("tools.exec.applyPatch.workspaceOnly", true)]
        },
        // Pinned: elevated exec runs outside the sandbox, so it stays off unless
        // relaxed deliberately.
        new()
        {
            Id = ToolsElevatedOffId,
            Title = "Elevated exec disabled",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "tools.elevated.enabled opens elevated exec that runs OUTSIDE the sandbox via the escape path. It cannot override a deny, but it CAN broaden exec wherever exec is permitted - so with exec now ask-gated it is pinned off, an escalation door that must be relaxed deliberately.",
            Assignments = [new("tools.elevated.enabled", false)]
        },
        // Pinned: tools.codeMode.enabled swaps the model onto a SECOND exec interface,
        // so keep the gated exec surface the single, deliberate entry point.
        new()
        {
            Id = ToolsCodeModeOffId,
            Title = "Code-mode disabled",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "tools.codeMode.enabled makes exec the model's primary interface (normal tools move behind an in-sandbox catalog, the model sees only exec + wait) - a second door into the exec capability. Pinned off so the ask-gated exec surface stays the single, governed entry point.",
            Assignments = [new("tools.codeMode.enabled", false)]
        },
        // Floor: tokens and credentials are masked in output; "off" is repaired
        // to "tools".
        new()
        {
            Id = LogRedactFloorId,
            Title = "Log redaction floor",
            Style = HardeningStyle.Floor,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "Masks sensitive tokens before console, file-log, OTLP, and session-transcript output. Never allowed to drop to \"off\"; repaired to \"tools\" if weakened, while any stricter value is left in place.",
            FloorPath = "logging.redactSensitive",
            StrictnessOrder = ["off", "tools"],
            FloorValue = "tools"
        },

        // ------------------------------------------ drift-watched
        // Settings to flag when set to an insecure value. Apply and Verify skip
        // these; NorvaNo never writes them.
        new()
        {
            Id = "watch-control-ui-insecure-auth",
            Title = "Control UI insecure auth",
            Style = HardeningStyle.DriftWatch,
            ReloadTier = "gateway-restart",
            Rationale = "gateway.controlUi.allowInsecureAuth lets localhost Control UI sessions proceed without device identity over plain HTTP. A break-glass toggle - flag it when on.",
            WatchPath = "gateway.controlUi.allowInsecureAuth",
            WatchTrigger = DriftWatchTrigger.BooleanTrue
        },
        new()
        {
            Id = "watch-disable-device-auth",
            Title = "Device auth disabled",
            Style = HardeningStyle.DriftWatch,
            ReloadTier = "gateway-restart",
            Rationale = "gateway.controlUi.dangerouslyDisableDeviceAuth preserves Control UI WebSocket scopes without browser device identity - a severe security downgrade. Flag it when on.",
            WatchPath = "gateway.controlUi.dangerouslyDisableDeviceAuth",
            WatchTrigger = DriftWatchTrigger.BooleanTrue
        },
        new()
        {
            Id = "watch-name-matching",
            Title = "Mutable name matching",
            Style = HardeningStyle.DriftWatch,
            ReloadTier = "hot",
            Rationale = "channels.<id>.dangerouslyAllowNameMatching re-enables mutable name/tag/email allowlist matching (an attacker can rename to impersonate). Flag any channel that has it on.",
            WatchPath = "channels.*.dangerouslyAllowNameMatching",
            WatchTrigger = DriftWatchTrigger.ChannelBooleanTrue
        },
        new()
        {
            Id = "watch-node-allow-commands",
            Title = "Dangerous node commands",
            Style = HardeningStyle.DriftWatch,
            ReloadTier = "gateway-restart",
            Rationale = "gateway.nodes.allowCommands opts into privacy-heavy node commands (camera.snap, screen.record, system.run on unrecognized platforms). Flag it when non-empty.",
            WatchPath = "gateway.nodes.allowCommands",
            WatchTrigger = DriftWatchTrigger.NonEmptyArray
        },

        // ------------------------------------------ recommended (not enforced)
        // sandbox.mode is off by default; enabling it needs a Docker sandbox
        // runtime, so it is recommend-only.
        new()
        {
            Id = "recommend-sandbox",
            Title = "Tool sandbox",
            Style = HardeningStyle.Recommend,
            ReloadTier = "live",
            Rationale = "agents.defaults.sandbox.mode is off by default. Enabling it isolates tool execution, but requires a Docker sandbox runtime - enable only once that runtime is in place.",
            RecommendPath = "agents.defaults.sandbox.mode",
            DocUrl = "https://openclaw.ai/docs/concepts/sandbox"
        },
        // install-policy needs a policy executable to point at, so it is
        // recommend-only.
        new()
        {
            Id = "recommend-install-policy",
            Title = "Install policy gate",
            Style = HardeningStyle.Recommend,
            ReloadTier = "gateway-restart",
            Rationale = "security.installPolicy.enabled gates skill/plugin installs against an operator-owned policy hook. Enabling it WITHOUT a valid policy executable fails ALL installs closed - a NorvaNo-provided hook is not yet available.",
            RecommendPath = "security.installPolicy.enabled",
            DocUrl = "https://openclaw.ai/docs/security/install-policy"
        },

        // Session maintenance floors. Each is a one-sided floor: a stricter (or
        // larger) value is left in place.
        new()
        {
            Id = SessionMaxDiskFloorId,
            Title = "Session disk budget",
            Style = HardeningStyle.Floor,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "OpenClaw leaves session.maintenance.maxDiskBytes unset by default, so sessions.json and its transcript/trajectory files grow without limit. A 500 MiB budget bounds them; enforcement evicts oldest archived/orphan artifacts first, then the oldest sessions, so active conversations are never the first to go. Seeded when unset or below the floor; a larger budget is left in place.",
            FloorPath = "session.maintenance.maxDiskBytes",
            FloorComparison = FloorComparison.NumericMin,
            FloorValue = SessionMaxDiskBytesFloor.ToString(CultureInfo.InvariantCulture)
        },
        new()
        {
            Id = SessionMaintModeFloorId,
            Title = "Session cleanup enforced",
            Style = HardeningStyle.Floor,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "session.maintenance.mode defaults to \"enforce\" (cleanup actually runs). \"warn\" only reports what would be cleaned without deleting anything, letting the store grow unchecked. Repaired to \"enforce\" if downgraded; the safe default is left untouched.",
            FloorPath = "session.maintenance.mode",
            FloorComparison = FloorComparison.StringLadder,
            StrictnessOrder = ["warn", "enforce"],
            FloorValue = "enforce"
        },
        new()
        {
            Id = SessionMaxEntriesFloorId,
            Title = "Session entry cap",
            Style = HardeningStyle.Floor,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "session.maintenance.maxEntries defaults to 500, capping sessions.json. Repaired down to 500 only if raised past it (or set unbounded); a stricter, smaller cap is left in place. A no-op at the default - it only guards against a user disabling the cap.",
            FloorPath = "session.maintenance.maxEntries",
            FloorComparison = FloorComparison.NumericMax,
            FloorValue = "500"
        },
        new()
        {
            Id = SessionPruneAfterFloorId,
            Title = "Stale session cutoff",
            Style = HardeningStyle.Floor,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "session.maintenance.pruneAfter defaults to \"30d\": stale synthetic cron/hook/heartbeat/sub-agent sessions age out while durable group- and thread-scoped conversation pointers are preserved. Repaired to 30d only if lengthened past it; a shorter cutoff is left in place.",
            FloorPath = "session.maintenance.pruneAfter",
            FloorComparison = FloorComparison.DurationMax,
            FloorValue = "30d"
        },

        // Drift-watched: any channel whose dmPolicy is "open".
        new()
        {
            Id = WatchDmPolicyOpenId,
            Title = "Public DMs",
            Style = HardeningStyle.DriftWatch,
            ReloadTier = "hot",
            Rationale = "channels.<id>.dmPolicy defaults to \"pairing\" - an unknown DM sender needs an owner-approved one-time code before anything runs. \"open\" accepts DMs from anyone (and requires allowFrom [\"*\"]): you've opened DMs to the public. Flag any channel set to open.",
            WatchPath = "channels.*.dmPolicy",
            WatchTrigger = DriftWatchTrigger.ChannelStringEquals,
            WatchStringValue = "open"
        },
        // Drift-watched: bot-loop protection turned off; takes effect on gateway restart.
        new()
        {
            Id = WatchBotLoopProtectionOffId,
            Title = "Bot-loop protection off",
            Style = HardeningStyle.DriftWatch,
            ReloadTier = "gateway-restart",
            Rationale = "channels.defaults.botLoopProtection.enabled defaults to true - a sliding-window guard that stops two bots from amplifying each other into a runaway message loop. Setting it false lets bot-to-bot conversations spiral unchecked. Flag it when disabled.",
            WatchPath = "channels.defaults.botLoopProtection.enabled",
            WatchTrigger = DriftWatchTrigger.BooleanFalse
        },
        // Recommended: NorvaNo never chooses the command owner.
        new()
        {
            Id = RecommendCommandOwnerId,
            Title = "Command owner account",
            Style = HardeningStyle.Recommend,
            ReloadTier = "gateway-restart",
            Rationale = "commands.ownerAllowFrom names the human operator allowed to run owner-only commands and approve dangerous actions. OpenClaw's doctor warns when it is unset; the first approved DM pairing bootstraps it. NorvaNo can't choose your owner - configure it explicitly.",
            RecommendPath = "commands.ownerAllowFrom",
            DocUrl = "https://openclaw.ai/docs/security/commands"
        },

        // gateway.bind controls the network interface the gateway's WS/HTTP control
        // surface listens on. Pin to loopback so an install can't quietly come
        // up network-exposed.
        new()
        {
            Id = GatewayBindLoopbackId,
            Title = "Gateway bound to loopback",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "gateway-restart",
            Relaxable = true,
            Rationale = "gateway.bind defaults to \"loopback\" - the WS/HTTP control surface listens only on 127.0.0.1. Any other mode (lan/tailnet/custom) exposes the governed agent's control plane to the network, defeating the gateway's containment (and OpenClaw refuses a non-loopback bind without gateway auth). Pinned to loopback; relax only for a deliberately network-exposed, authenticated deployment.",
            Assignments = [new("gateway.bind", "loopback")]
        },

        // skills.install.allowUploadedArchives defaults to false; pin it false to
        // drift-protect the safe default.
        new()
        {
            Id = SkillsBlockUploadedArchivesId,
            Title = "Uploaded skill archives blocked",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "skills.install.allowUploadedArchives defaults to false: the admin skills.upload.* + skills.install(source:\"upload\") private zip-archive path is disabled (normal ClawHub installs never need it). Sideloaded archives bypass registry discovery, so this is pinned false to drift-protect the safe default; relax only to stage a trusted private skill.",
            Assignments = [new("skills.install.allowUploadedArchives", false)]
        },

        // skills.workshop.allowSymlinkTargetWrites defaults to false: Skill Workshop
        // apply will not write THROUGH a workspace skill symlink to its real target.
        // Pin it false to drift-protect that.
        new()
        {
            Id = SkillsBlockSymlinkTargetWritesId,
            Title = "Skill symlink-target writes blocked",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "live",
            Relaxable = true,
            Rationale = "skills.workshop.allowSymlinkTargetWrites defaults to false: Skill Workshop apply will not write THROUGH a workspace skill symlink to its real (trusted) target. Leaving it false keeps Workshop edits read-only across symlink boundaries; pinned false to drift-protect the safe default.",
            Assignments = [new("skills.workshop.allowSymlinkTargetWrites", false)]
        }
    ];

    /// <summary>
    /// The ids eligible to be relaxed. A marker carrying any other id is
    /// safely ignored.
    /// </summary>
    public static readonly IReadOnlySet<string> RelaxableIds =
        All.Where(r => r.Relaxable).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Looks up a rule by id, or <c>null</c> when unknown.
    /// </summary>
    public static HardeningRule? ById(string id) =>
        All.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Applies the config-state hardenings (Enforce + Floor) to a parsed
    /// <paramref name="config"/> in place, skipping every rule whose id is in
    /// <paramref name="relaxedRuleIds"/>. Floors move the value only if it is
    /// below the floor (so a user's hardening up is kept); Enforce rules set
    /// their value and remove their removal-paths. The caller owns loading and
    /// writing the file.
    /// </summary>
    /// <param name="config">The operator's <c>openclaw.json</c> content (mutated in place).</param>
    /// <param name="relaxedRuleIds">Ids the user has relaxed (from the posture marker).</param>
    /// <param name="enforcedOverPaths">
    /// The paths whose existing value NorvaNo overwrote or removed, plus
    /// floor paths it seeded.
    /// </param>
    public static void Apply(
        JsonObject config,
        IReadOnlySet<string> relaxedRuleIds,
        out IReadOnlyList<string> enforcedOverPaths)
    {
        // Both arguments are required. An empty relaxed set means everything is enforced.
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(relaxedRuleIds);

        var overWritten = new List<string>();
        // Rules run in catalog order. If two rules ever touched one path, the later rule would
        // win.
        foreach (var rule in All)
        {
            // A relaxed id skips all of that rule's assignments, removals and floor together. A
            // rule cannot be partly relaxed.
            if (relaxedRuleIds.Contains(rule.Id))
            {
                continue;
            }

            // DriftWatch and Recommend styles fall through this switch untouched, so Apply never
            // writes their paths.
            switch (rule.Style)
            {
                case HardeningStyle.EnforceValue:
                    foreach (var assignment in rule.Assignments)
                    {
                        // Record a path as overwritten only when a value already existed and
                        // differed. Setting an unset path is not reported here, though Verify does
                        // report it as drift.
                        var existing = OpenClawConfigSplit.GetAtPath(config, assignment.Path);
                        if (existing is not null && !ValueMatches(existing, assignment.Value))
                        {
                            overWritten.Add(assignment.Path);
                        }

                        // Write the value every time, even when it already matches. The result is
                        // the same, and this ensures the path and its parent objects exist.
                        OpenClawConfigSplit.SetAtPath(config, assignment.Path, ToNode(assignment.Value));
                    }

                    foreach (var removalPath in rule.RemovePaths)
                    {
                        // A removal path is reported and removed only when something is present,
                        // so absent paths add nothing to the list.
                        if (OpenClawConfigSplit.GetAtPath(config, removalPath) is not null)
                        {
                            overWritten.Add(removalPath);
                            OpenClawConfigSplit.RemoveAtPath(config, removalPath);
                        }
                    }

                    break;
                case HardeningStyle.Floor:
                    // Only NumericMin treats an unset value as below the floor. So the disk budget
                    // is seeded on a fresh config, while the other floors leave an unset value
                    // alone.
                    if (IsBelowFloor(OpenClawConfigSplit.GetAtPath(config, rule.FloorPath), rule))
                    {
                        overWritten.Add(rule.FloorPath);
                        // FloorNode writes byte floors as JSON numbers and every other floor as a
                        // string.
                        OpenClawConfigSplit.SetAtPath(config, rule.FloorPath, FloorNode(rule));
                    }

                    break;
            }
        }

        // The list can hold duplicates when several assignments share a path. It is empty when
        // nothing had to change.
        enforcedOverPaths = overWritten;
    }

    /// <summary>
    /// Pure, read-only check: returns one <see cref="HardeningDrift"/> per
    /// hardening that is missing from or diverges in
    /// <paramref name="config"/>, skipping rules whose id is in
    /// <paramref name="relaxedRuleIds"/>. Empty when the file already carries
    /// every non-relaxed hardening. The caller owns loading the file.
    /// </summary>
    public static IReadOnlyList<HardeningDrift> Verify(
        JsonObject config, IReadOnlySet<string> relaxedRuleIds)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(relaxedRuleIds);

        // The result is empty when every rule that is not relaxed holds. Multiple entries per rule
        // are possible when a rule has several paths.
        var drift = new List<HardeningDrift>();
        foreach (var rule in All)
        {
            if (relaxedRuleIds.Contains(rule.Id))
            {
                continue;
            }

            // As in Apply, watched and recommended rules produce no drift entries here.
            switch (rule.Style)
            {
                case HardeningStyle.EnforceValue:
                    foreach (var assignment in rule.Assignments)
                    {
                        var existing = OpenClawConfigSplit.GetAtPath(config, assignment.Path);
                        // Unlike Apply's overwritten list, an unset path counts as drift here. A
                        // fresh config therefore reports every pinned value.
                        if (existing is null || !ValueMatches(existing, assignment.Value))
                        {
                            drift.Add(new(
                                rule.Id,
                                assignment.Path,
                                Display(assignment.Value),
                                Display(existing)));
                        }
                    }

                    foreach (var removalPath in rule.RemovePaths)
                    {
                        if (OpenClawConfigSplit.GetAtPath(config, removalPath) is not null)
                        {
                            // The expected value for a removal path is the literal "(absent)", so
                            // the UI can show that the key should not exist.
                            drift.Add(new(rule.Id, removalPath, "(absent)", Display(OpenClawConfigSplit.GetAtPath(config, removalPath))));
                        }
                    }

                    break;
                case HardeningStyle.Floor:
                    var live = OpenClawConfigSplit.GetAtPath(config, rule.FloorPath);
                    // This uses the same IsBelowFloor as Apply, so Verify reports exactly the
                    // floors that Apply would rewrite.
                    if (IsBelowFloor(live, rule))
                    {
                        // The expected text is the raw FloorValue. For the disk budget that is
                        // "524288000", not a unit form.
                        drift.Add(new(rule.Id, rule.FloorPath, rule.FloorValue, Display(live)));
                    }

                    break;
            }
        }

        return drift;
    }

    /// <summary>
    /// Reads the relaxation markers (ids the user chose not to enforce) from the
    /// optional <c>hardening_overrides</c> object in
    /// <see cref="PostureFileName"/>. Only <see cref="RelaxableIds"/> ids
    /// honor a <c>relaxed:true</c> marker; any other id is ignored, and a
    /// malformed or unreadable file yields an empty set, never a throw.
    /// </summary>
    /// <param name="postureFilePathOverride">
    /// When set, read this exact path instead of
    /// <c>{data}/security-posture.json</c>. A missing file returns an empty
    /// set (nothing relaxed).
    /// </param>
    public static IReadOnlySet<string> ReadRelaxedIds(string? postureFilePathOverride = null)
    {
        // The override path is used as given. Only when it is null does the path come from the
        // data directory.
        var path = postureFilePathOverride
                   ?? Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), PostureFileName);
        // Ids are compared ordinally and case-sensitively, matching RelaxableIds.
        // "Session-DM-Scope" would not relax anything.
        var relaxed = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // A missing file is the normal case and means nothing is relaxed. It is not an error.
            if (!File.Exists(path))
            {
                return relaxed;
            }

            // A root that is an array or a scalar becomes null through the "as" cast and is
            // treated like a file with no overrides.
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root is null ||
                root[OverridesFieldName] is not JsonObject overrides)
            {
                return relaxed;
            }

            foreach (var (id, node) in overrides)
            {
                // Ids that are not relaxable are dropped even when marked relaxed, so the marker
                // can never turn off a rule with Relaxable false.
                if (id is null || !RelaxableIds.Contains(id))
                {
                    continue; // Unknown / non-relaxable ⇒ ignored.
                }

                // Only a JSON boolean true relaxes a rule. A string "true", a number 1, or an
                // entry that is not an object leaves the rule enforced.
                if (node is JsonObject entry &&
                    entry[OverrideRelaxedField] is JsonValue flag &&
                    flag.TryGetValue<bool>(out var isRelaxed) &&
                    isRelaxed)
                {
                    relaxed.Add(id);
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            // Malformed or unreadable marker - fall back to the (enforced)
            // defaults rather than letting a bad marker disable a hardening.
            return new HashSet<string>(StringComparer.Ordinal);
        }

        return relaxed;
    }

    // ----------------------------------------------------------- internals

    private static JsonNode ToNode(object value) => value switch
    {
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        _ => throw new NotSupportedException(
            $"Unsupported hardening value type '{value.GetType()}'.")
    };

    /// <summary>Whether the live node equals an expected string or bool value.</summary>
    private static bool ValueMatches(JsonNode live, object expected) => live is JsonValue value && expected switch
    {
        string s => value.TryGetValue<string>(out var actual) && string.Equals(actual, s, StringComparison.Ordinal),
        bool b => value.TryGetValue<bool>(out var actual) && actual == b,
        _ => false
    };

    /// <summary>
    /// Returns <c>true</c> when <paramref name="live"/> fails to meet a Floor
    /// per the rule's comparison. Only <see cref="FloorComparison.NumericMin"/>
    /// treats an unset value as below floor; a stricter value is never below
    /// floor, so a hardening above the floor is preserved.
    /// </summary>
    private static bool IsBelowFloor(JsonNode? live, HardeningRule rule)
    {
        switch (rule.FloorComparison)
        {
            case FloorComparison.NumericMin:
                if (live is null)
                {
                    return true;
                }

                // Once a value is present, anything TryReadBytes cannot read (an object, "lots", a
                // negative number) counts as below the floor and gets replaced by the floor.
                var minimumBytes = ParseBytes(rule.FloorValue);
                // Equal to the floor passes. For example, 524288000 passes and 524287999 is
                // repaired. "1gb" (1,073,741,824) stays.
                return !TryReadBytes(live, out var actual) ||
                       minimumBytes is null || actual < minimumBytes.Value;
            case FloorComparison.NumericMax:
                if (live is null)
                {
                    // NumericMax is a ceiling. Unset means the host's own default applies, so it
                    // is left alone.
                    return false; // no cap configured on this install is fine
                }

                var maximumBytes = ParseBytes(rule.FloorValue);
                // Here "below floor" means above the cap. For example, a maxEntries of 800 is
                // repaired to 500, while 200 stays.
                return !TryReadBytes(live, out var actualMax) ||
                       maximumBytes is null || actualMax > maximumBytes.Value;
            case FloorComparison.DurationMax:
                if (live is null)
                {
                    // An unset pruneAfter is not touched, for the same reason as an unset cap.
                    return false;
                }

                var floorSeconds = ParseDurationSeconds(rule.FloorValue);
                // Compared in seconds against 30d = 2,592,000. "45d" (3,888,000) is repaired,
                // while "1w" (604,800) or "720h" (2,592,000) stays. A non-string or unparseable
                // value such as "30 days" counts as below.
                return live is not JsonValue durationValue ||
                       !durationValue.TryGetValue<string>(out var durationText) ||
                       ParseDurationSeconds(durationText) is not { } actualSeconds ||
                       floorSeconds is null || actualSeconds > floorSeconds.Value;
            default: // StringLadder
                if (live is null)
                {
                    return false;
                }

                // An empty or missing StrictnessOrder gives a floor index of 0.
                var floorIndex = rule.StrictnessOrder is { Count: > 0 }
                    ? IndexOf(rule.StrictnessOrder, rule.FloorValue)
                    : 0;
                // A live value that is not a string counts as below. A string that is not in
                // StrictnessOrder gets index -1, which is below any floor index of 0 or more. So
                // for the redact floor, only "tools" passes and "off" is repaired.
                return live is not JsonValue value ||
                       !value.TryGetValue<string>(out var ladderText) ||
                       IndexOf(rule.StrictnessOrder!, ladderText!) < floorIndex;
        }
    }

    private static int IndexOf(IReadOnlyList<string> order, string value)
    {
        // Ladder matching is ordinal and case-sensitive, so "Enforce" is not the same rung as
        // "enforce".
        for (var i = 0; i < order.Count; i++)
        {
            if (string.Equals(order[i], value, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }

    private static JsonNode FloorNode(HardeningRule rule)
    {
        if (rule.FloorComparison is FloorComparison.NumericMin or FloorComparison.NumericMax)
        {
            // Byte floors are written as numbers, not strings, so the config gets 524288000 rather
            // than "524288000". A FloorValue that cannot be parsed throws instead of writing
            // garbage.
            return ParseBytes(rule.FloorValue) is { } valueBytes
                ? JsonValue.Create(valueBytes)
                : throw new NotSupportedException(
                    $"Floor '{rule.Id}' has a non-numeric FloorValue '{rule.FloorValue}'.");
        }

        // String ladders and durations are written exactly as stored, for example "tools",
        // "enforce" or "30d".
        return JsonValue.Create(rule.FloorValue);
    }

    private static bool TryReadBytes(JsonNode live, out long value)
    {
        if (live is JsonValue jsonValue)
        {
            // Try long first so that integral values compare exactly. A double would lose
            // precision above 2^53.
            if (jsonValue.TryGetValue<long>(out value))
            {
                return true;
            }

            // Fractional numbers are truncated toward zero, so 1.9 reads as 1. The NaN and
            // infinity checks keep the cast from producing an undefined long.
            if (jsonValue.TryGetValue<double>(out var decimalValue) && !double.IsNaN(decimalValue) &&
                !double.IsInfinity(decimalValue))
            {
                value = (long)decimalValue;
                return true;
            }

            // String sizes are accepted too, so "500mb" reads as 524,288,000.
            if (jsonValue.TryGetValue<string>(out var text) && ParseBytes(text) is { } parsedBytes)
            {
                value = parsedBytes;
                return true;
            }
        }

        // On failure the out value is 0. Callers must check the return value rather than the value
        // itself.
        value = 0;
        return false;
    }

    private static long? ParseBytes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The text is lowercased so "500MB", "500Mb" and "500mb" all parse the same way.
        var normalized = text.Trim().ToLowerInvariant();
        if (long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw))
        {
            // Negative counts are rejected as unreadable. Under NumericMin that makes them fall
            // below the floor.
            return raw < 0 ? null : raw;
        }

        // Suffix order matters. "b" must come last because "mb", "gb" and the others also end in
        // "b". Checking it first would leave "500m" to parse and fail. Units are binary: "1.5gb" =
        // 1,610,612,736.
        foreach (var (suffix, multiplier) in new[]
        {
            ("tb", 1099511627776L),
            ("gb", 1073741824L),
            ("mb", 1048576L),
            ("kb", 1024L),
            ("b", 1L)
        })
        {
            if (normalized.EndsWith(suffix, StringComparison.Ordinal))
            {
                // Whitespace before the unit is allowed ("500 mb"), and the fractional product is
                // truncated toward zero. A negative number makes the whole value unreadable.
                return double.TryParse(normalized[..^suffix.Length].Trim(), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out var multiplied) && multiplied >= 0
                    ? (long)(multiplied * multiplier)
                    : null;
            }
        }

        return null;
    }

    private static long? ParseDurationSeconds(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var normalized = text.Trim().ToLowerInvariant();
        // A bare integer is taken as seconds, so "2592000" equals "30d".
        if (long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            // Negative durations are rejected the same way as negative byte counts.
            return seconds < 0 ? null : seconds;
        }

        // Each suffix is a single trailing character, so their order does not matter here. Note
        // that "m" means minutes, not months: "30m" is 1,800 seconds.
        foreach (var (suffix, multiplier) in new[]
        {
            ('w', 604800L),
            ('d', 86400L),
            ('h', 3600L),
            ('m', 60L),
            ('s', 1L)
        })
        {
            if (normalized.Length > 0 && normalized[^1] == suffix)
            {
                // Only whole counts are accepted. "1.5d" or "-2h" returns null, which IsBelowFloor
                // treats as below the floor.
                return long.TryParse(normalized[..^1].Trim(), NumberStyles.Integer,
                           CultureInfo.InvariantCulture, out var count) && count >= 0
                    ? count * multiplier
                    : null;
            }
        }

        return null;
    }

    /// <summary>Renders a live/floor node for the UI (string, bool, or JSON).</summary>
    public static string Display(object? value) => value switch
    {
        null => "(unset)",
        string s => s,
        bool b => b ? "true" : "false",
        JsonValue v when v.TryGetValue<string>(out var str) => str,
        JsonValue v when v.TryGetValue<bool>(out var flag) => flag ? "true" : "false",
        JsonNode node => node.ToJsonString(),
        _ => value.ToString() ?? "(unset)"
    };
}
