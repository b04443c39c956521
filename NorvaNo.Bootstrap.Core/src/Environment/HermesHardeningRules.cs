using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Security;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The single source of truth for the vetted Hermes hardening set.
/// No I/O in rule evaluation, pure - shared by the apply engine and the drift check
/// so the rule set lives in exactly one place.
/// </summary>
public static class HermesHardeningRules
{
    // ── rule ids (stable; the relaxation store references these) ─────────────────
    public const string ApprovalsNotOffId = "hermes-approvals-not-off";
    /// <summary>
    /// These ids are persisted as keys in security-posture.json. Renaming one silently drops an
    /// operator's relax or opt-in choice.
    /// </summary>
    public const string RedactSecretsOnId = "hermes-redact-secrets-on";
    public const string SsrfBlockOnId = "hermes-ssrf-block-on";
    public const string CronApprovalsDenyId = "hermes-cron-approvals-deny";
    public const string WebhookLoopbackId = "hermes-webhook-loopback";
    public const string LazyInstallsOffId = "hermes-lazy-installs-off";

    /// <summary>Repair value for an <c>off</c> approvals mode (Hermes's legacy manual approval).</summary>
    public const string ApprovalsRepairValue = "manual";

    /// <summary>Platforms whose inbound webhook listener defaults to <c>0.0.0.0</c> (all interfaces).</summary>
    public static readonly IReadOnlyList<string> WebhookPlatforms = ["webhook", "msgraph_webhook"];

    /// <summary>Host value a loopback rule pins a listener to.</summary>
    public const string WebhookLoopbackHost = "127.0.0.1";

    /// <summary>The "this exact check is on" field inside a <c>hardening_overrides</c> object.</summary>
    public const string OverrideEnabledField = "enabled";

    /// <summary>
    /// This set is compared after trimming and ignores case, so "LOCALHOST" counts as loopback.
    /// </summary>
    private static readonly IReadOnlySet<string> LoopbackHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "127.0.0.1", "localhost", "::1",
    };

    /// <summary>
    /// These are the text forms of a YAML false or off that disable prompting. Every one of them is
    /// repaired to manual.
    /// </summary>
    private static readonly IReadOnlySet<string> ForbiddenApprovalModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "off", "no", "false",
    };

    // Rules NorvaNo's own managed lockdown writes. The hardening apply never builds
    // edits for them; they are still checked for drift.
    private static readonly IReadOnlySet<string> LockdownOwnedIds = new HashSet<string>(StringComparer.Ordinal)
    {
        RedactSecretsOnId,
    };

    /// <summary>Every rule, in display order.</summary>
    public static readonly IReadOnlyList<HardeningRule> All =
    [
        new HardeningRule
        {
            Id = ApprovalsNotOffId,
            Title = "Tool approvals not disabled",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "hot",
            Relaxable = true,
            Rationale =
                "DEFENSE-IN-DEPTH + posture honesty, NOT the primary exec control. NorvaNo already " +
                "DENIES Hermes native exec (terminal + code_execution are reserved/disabled) and routes " +
                "commands through the human-gated norvano_exec tool, so approvals.mode's main gate - " +
                "the dangerous-shell-command prompt - is largely moot. This rule covers any OTHER native " +
                "dangerous action outside that deny, and keeps a governed agent from tacitly shipping " +
                "LLM-auto-approve as its default. approvals.mode gates such actions: \"off\" (and YAML " +
                "off/no/false) disables the prompt entirely - Hermes acts unattended. This rule FORBIDS " +
                "the off values (repaired to \"manual\") and SEEDS \"manual\" when the mode is UNSET, " +
                "because Hermes 0.18.2 flipped this key's shipped default manual->smart (an auxiliary-LLM " +
                "3-way auto-approve/deny/escalate); the seed restores manual-as-the-unset-default. " +
                "\"manual\" and \"smart\" are both legitimate EXPLICIT operator choices and are left in " +
                "place - a deliberately-set \"smart\" is never overridden.",
            Assignments = [new HardeningAssignment("approvals.mode", ApprovalsRepairValue)],
        },
        new HardeningRule
        {
            Id = RedactSecretsOnId,
            Title = "Secret redaction on",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "gateway-restart",
            Relaxable = true,
            Rationale = "security.redact_secrets strips secret-looking tokens from model-visible tool output. Pinned true. (Also written by the managed tool-lockdown guardrail; surfaced here for visibility.)",
            Assignments = [new HardeningAssignment("security.redact_secrets", true)],
        },
        new HardeningRule
        {
            Id = SsrfBlockOnId,
            Title = "SSRF / private-URL blocking on",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "gateway-restart",
            Relaxable = true,
            Rationale = "security.allow_private_urls=false blocks agent fetches to private/loopback/link-local and cloud-metadata IPs (SSRF). Enabling it lets the agent reach internal network services. Pinned false.",
            Assignments = [new HardeningAssignment("security.allow_private_urls", false)],
        },
        new HardeningRule
        {
            Id = CronApprovalsDenyId,
            Title = "Cron actions require approval-deny",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "hot",
            Relaxable = true,
            Rationale = "approvals.cron_mode governs whether scheduled (cron/chronos) jobs auto-approve their actions. \"deny\" keeps unattended scheduled runs from self-approving dangerous tools. Any approve/allow/yes/off value auto-approves; pinned deny.",
            Assignments = [new HardeningAssignment("approvals.cron_mode", "deny")],
        },
        new HardeningRule
        {
            Id = WebhookLoopbackId,
            Title = "Webhook listeners bound to loopback",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "gateway-restart",
            Relaxable = true,
            Rationale = "The webhook and msgraph_webhook platform listeners default to host 0.0.0.0 (every interface), exposing the ingress to the network. When one of these platforms is configured, its host is pinned to 127.0.0.1. Host keys are never written for a platform you have not enabled.",
            Assignments = [],
        },
        new HardeningRule
        {
            Id = LazyInstallsOffId,
            Title = "Block lazy dependency installs",
            Style = HardeningStyle.EnforceValue,
            ReloadTier = "gateway-restart",
            OptIn = true,
            Rationale = "TRADE-OFF (default off). security.allow_lazy_installs=false stops Hermes from auto-installing optional dependency packages on demand (supply-chain hardening). Once enabled, any feature that needs an optional backend package raises FeatureUnavailable until you install it manually. Enable only if you want that stricter posture.",
            Assignments = [new HardeningAssignment("security.allow_lazy_installs", false)],
        },
    ];

    /// <summary>Ids of every rule the operator may relax (legitimate-override escape hatch).</summary>
    public static readonly IReadOnlySet<string> RelaxableIds = All.Where(r => r.Relaxable).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>Ids whose <b>default</b> is OFF - a vetted opt-in hardening (managed exactly like any rule once enabled). They are managed NOT via the relax flag but via the explicit <c>hardening_overrides.&lt;id&gt;.enabled</c> flag (see <see cref="ReadOptedInIds"/>).</summary>
    public static readonly IReadOnlySet<string> OptInIds = All.Where(r => r.OptIn).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>Every relaxable or opt-in id.</summary>
    public static readonly IReadOnlySet<string> OverridableIds = RelaxableIds.Concat(OptInIds).ToHashSet(StringComparer.Ordinal);

    /// <summary>Looks up a rule by id; <c>null</c> when no rule has that id.</summary>
    public static HardeningRule? ById(string id)
    {
        // Ids are matched with ordinal comparison, the same as the rule sets, so any difference in
        // case finds no rule.
        return All.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// The config paths a rule manages. For the webhook loopback rule these are the host keys of
    /// the enabled webhook-family platforms (none when <paramref name="root"/> is <c>null</c>).
    /// </summary>
    public static IReadOnlyList<string> RulePaths(HardeningRule rule, YamlDotNet.RepresentationModel.YamlMappingNode? root)
    {
        if (!string.Equals(rule.Id, WebhookLoopbackId, StringComparison.Ordinal))
        {
            return rule.Assignments.Select(a => a.Path).ToArray();
        }

        var paths = new List<string>();
        foreach (string platform in WebhookPlatforms)
        {
            // With no parsed tree, no platform can be confirmed as enabled, so the webhook rule
            // reports no paths.
            if (root is not null && IsPlatformEnabled(root, platform))
            {
                paths.Add(HostPath(platform));
            }
        }

        return paths;
    }

    /// <summary>Reports every active rule whose config value drifted from the hardened value.</summary>
    public static IReadOnlyList<HardeningDrift> Verify(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        IReadOnlySet<string> relaxedRuleIds,
        IReadOnlySet<string> optedInRuleIds)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(relaxedRuleIds);
        ArgumentNullException.ThrowIfNull(optedInRuleIds);

        var drifts = new List<HardeningDrift>();
        foreach (HardeningRule rule in ActiveRules(relaxedRuleIds, optedInRuleIds))
        {
            EvaluateRule(root, rule, drifts, null);
        }

        return drifts;
    }

    /// <summary>
    /// Builds the scalar edits that bring every active rule back to its hardened value. Rules owned by
    /// the managed lockdown are skipped. <paramref name="restartTierTouched"/> is set when any edit
    /// belongs to a gateway-restart rule.
    /// </summary>
    public static IReadOnlyList<HermesStructuredEdit> BuildEdits(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        IReadOnlySet<string> relaxedRuleIds,
        IReadOnlySet<string> optedInRuleIds,
        out bool restartTierTouched)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(relaxedRuleIds);
        ArgumentNullException.ThrowIfNull(optedInRuleIds);

        var drifts = new List<HardeningDrift>();
        var edits = new List<HermesStructuredEdit>();
        bool restart = false;
        foreach (HardeningRule rule in ActiveRules(relaxedRuleIds, optedInRuleIds))
        {
            // Rules written by the managed lockdown get no edits here, so two writers never own
            // one key. Verify does not skip them, so their drift is still reported.
            if (LockdownOwnedIds.Contains(rule.Id))
            {
                continue;
            }

            int before = edits.Count;
            EvaluateRule(root, rule, drifts, edits);
            // The restart flag is raised only when this rule actually added an edit. A compliant
            // gateway-restart rule does not force a restart.
            if (edits.Count > before && string.Equals(rule.ReloadTier, "gateway-restart", StringComparison.Ordinal))
            {
                restart = true;
            }
        }

        restartTierTouched = restart;
        return edits;
    }

    private static IEnumerable<HardeningRule> ActiveRules(IReadOnlySet<string> relaxedRuleIds, IReadOnlySet<string> optedInRuleIds)
    {
        foreach (HardeningRule rule in All)
        {
            // A relaxed id is dropped before the opt-in test, so relaxing wins even when the rule
            // is also opted in.
            if (relaxedRuleIds.Contains(rule.Id))
            {
                continue;
            }

            // A default-on rule is always active. An opt-in rule is active only when its enabled
            // flag is set.
            if (!rule.OptIn || optedInRuleIds.Contains(rule.Id))
            {
                yield return rule;
            }
        }
    }

    private static void EvaluateRule(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        HardeningRule rule,
        List<HardeningDrift> drifts,
        List<HermesStructuredEdit>? edits)
    {
        // Each id needs its own case. A rule added to All without a case here is silently never
        // checked or repaired.
        switch (rule.Id)
        {
            case ApprovalsNotOffId:
                EvaluateApprovalsNotOff(root, rule, drifts, edits);
                break;
            case WebhookLoopbackId:
                EvaluateWebhookLoopback(root, rule, drifts, edits);
                break;
            case RedactSecretsOnId:
                // absentCompliant is true here, so a missing key is taken as already at the
                // hardened value and is never seeded.
                EvaluateBool(root, rule, "security.redact_secrets", true, true, drifts, edits);
                break;
            case SsrfBlockOnId:
                EvaluateBool(root, rule, "security.allow_private_urls", false, true, drifts, edits);
                break;
            case LazyInstallsOffId:
                // This rule is opt-in, so it runs only once enabled. Absence is then not
                // compliant, because Hermes would still allow lazy installs, so an unset key is
                // written false.
                EvaluateBool(root, rule, "security.allow_lazy_installs", false, false, drifts, edits);
                break;
            case CronApprovalsDenyId:
                EvaluateString(root, rule, "approvals.cron_mode", "deny", true, drifts, edits);
                break;
        }
    }

    private static void EvaluateApprovalsNotOff(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        HardeningRule rule,
        List<HardeningDrift> drifts,
        List<HermesStructuredEdit>? edits)
    {
        const string path = "approvals.mode";
        string? mode = ScalarText(Resolve(root, path));
        if (mode is null)
        {
            // A missing mode is drift, not compliance. The unset default would be smart, so an
            // edit seeds "manual" in its place.
            drifts.Add(new HardeningDrift(rule.Id, path, ApprovalsRepairValue, "(unset → 0.18.2 default smart)"));
            edits?.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, JsonValue.Create(ApprovalsRepairValue)));
            return;
        }

        // The value is trimmed and matched without regard to case, so " OFF " is forbidden. Any
        // other explicit value, including "smart" or an unknown word, is left in place and reports
        // no drift.
        if (!ForbiddenApprovalModes.Contains(mode.Trim()))
        {
            return;
        }

        drifts.Add(new HardeningDrift(rule.Id, path, ApprovalsRepairValue, mode));
        edits?.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, JsonValue.Create(ApprovalsRepairValue)));
    }

    private static void EvaluateWebhookLoopback(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        HardeningRule rule,
        List<HardeningDrift> drifts,
        List<HermesStructuredEdit>? edits)
    {
        foreach (string platform in WebhookPlatforms)
        {
            // A platform counts as disabled unless its enabled flag reads true, and then it is
            // skipped. This is how host keys are never written for a platform the operator has not
            // turned on.
            if (!IsPlatformEnabled(root, platform))
            {
                continue;
            }

            string path = HostPath(platform);
            string? host = ScalarText(Resolve(root, path));
            if (host is null || !LoopbackHosts.Contains(host.Trim()))
            {
                drifts.Add(new HardeningDrift(rule.Id, path, WebhookLoopbackHost, host ?? "(unset → 0.0.0.0)"));
                edits?.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, JsonValue.Create(WebhookLoopbackHost)));
            }
        }
    }

    private static void EvaluateBool(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        HardeningRule rule,
        string path,
        bool expected,
        bool absentCompliant,
        List<HardeningDrift> drifts,
        List<HermesStructuredEdit>? edits)
    {
        bool? actual = ReadBool(Resolve(root, path));
        if (actual is null)
        {
            if (absentCompliant)
            {
                return;
            }
        }
        else if (actual.Value == expected)
        {
            return;
        }

        // For example, a missing allow_private_urls with absentCompliant false yields the drift
        // "expected false, actual (unset)".
        string actualText = actual is null ? "(unset)" : actual.Value ? "true" : "false";
        drifts.Add(new HardeningDrift(rule.Id, path, expected ? "true" : "false", actualText));
        edits?.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, JsonValue.Create(expected)));
    }

    private static void EvaluateString(
        YamlDotNet.RepresentationModel.YamlMappingNode root,
        HardeningRule rule,
        string path,
        string expected,
        bool absentCompliant,
        List<HardeningDrift> drifts,
        List<HermesStructuredEdit>? edits)
    {
        string? actual = ScalarText(Resolve(root, path));
        if (actual is null)
        {
            if (absentCompliant)
            {
                return;
            }
        }
        else if (string.Equals(actual.Trim(), expected, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        drifts.Add(new HardeningDrift(rule.Id, path, expected, actual ?? "(unset)"));
        edits?.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, JsonValue.Create(expected)));
    }

    /// <summary>
    /// Reads which opt-in rules the operator has explicitly <b>enabled</b>, from the
    /// <c>security-posture.json</c> store, via the <c>hardening_overrides.&lt;id&gt;.enabled</c>
    /// flag. An opt-in rule (default-OFF) is active ONLY when its flag is explicitly <c>true</c>,
    /// so an absent flag, a non-object id value, a non-boolean flag, or a <c>false</c> flag all
    /// mean the rule is left at its default. Only <see cref="OptInIds"/> ids are consulted.
    /// Best-effort: any read/parse failure yields the empty set.
    /// </summary>
    public static IReadOnlySet<string> ReadOptedInIds(string? postureFilePathOverride = null)
    {
        return ReadFlaggedIds(postureFilePathOverride, OverrideEnabledField, OptInIds);
    }

    /// <summary>
    /// Reads which relaxable rules the operator has <b>relaxed</b>, from the same
    /// <c>security-posture.json</c> under <c>hardening_overrides</c>. A rule is relaxed when its
    /// entry is an object whose <c>relaxed</c> flag is <c>true</c>. Only <see cref="RelaxableIds"/>
    /// ids are consulted. Best-effort: any read/parse failure yields the empty set.
    /// </summary>
    public static IReadOnlySet<string> ReadRelaxedIds(string? postureFilePathOverride = null)
    {
        return ReadFlaggedIds(postureFilePathOverride, "relaxed", RelaxableIds);
    }

    private static IReadOnlySet<string> ReadFlaggedIds(string? postureFilePathOverride, string flagField, IReadOnlySet<string> allowedIds)
    {
        // With no override, the store lives in the NorvaNo data directory. Tests pass a path so
        // the real store is never read.
        string path = postureFilePathOverride ?? Path.Combine(
            OpenClawService.GetNorvaNoDataDirectory(),
            "security-posture.json");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // A missing store is the normal case before any override exists, and it means nothing
            // is flagged.
            if (!File.Exists(path))
            {
                return ids;
            }

            // A file whose top level is not an object, or that has no hardening_overrides object,
            // counts as having nothing flagged. It is not treated as an error.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root
                || root["hardening_overrides"] is not JsonObject overrides)
            {
                return ids;
            }

            foreach (KeyValuePair<string, JsonNode?> kvp in overrides)
            {
                // Ids outside the allowed set are ignored. A "relaxed" flag on a non-relaxable id,
                // or an "enabled" flag on a non-opt-in id, has no effect.
                if (!allowedIds.Contains(kvp.Key))
                {
                    continue;
                }

                // Only a JSON boolean true counts. The string "true", the number 1 or a bare true
                // outside an object leave the rule unflagged.
                if (kvp.Value is JsonObject entry
                    && entry[flagField] is JsonValue flag
                    && flag.TryGetValue<bool>(out bool flagged)
                    && flagged)
                {
                    ids.Add(kvp.Key);
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            // Unreadable/corrupt store: treat nothing as flagged.
            return new HashSet<string>(StringComparer.Ordinal);
        }

        return ids;
    }

    /// <summary>The config path of a platform's loopback <c>extra.host</c> key.</summary>
    private static string HostPath(string platform) => $"platforms.{platform}.extra.host";

    /// <summary>Whether a webhook-family platform is enabled in the config tree.</summary>
    private static bool IsPlatformEnabled(YamlDotNet.RepresentationModel.YamlMappingNode root, string platform)
    {
        return ReadBool(Resolve(root, $"platforms.{platform}.enabled")) ?? false;
    }

    /// <summary>
    /// Parses Hermes <c>config.yaml</c> text into a root mapping for rule evaluation
    /// (drift check + apply engine share this). <c>null</c> on any parse failure.
    /// </summary>
    public static YamlDotNet.RepresentationModel.YamlMappingNode? TryParseRoot(string rawText)
    {
        // Blank text never reaches the parser, so an empty config yields null rather than an empty
        // mapping.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        try
        {
            var stream = new YamlDotNet.RepresentationModel.YamlStream();
            using (var reader = new StringReader(rawText))
            {
                stream.Load(reader);
                // Only the first YAML document is used. A root that is a list or a scalar yields
                // null, the same as a parse failure.
                return stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlDotNet.RepresentationModel.YamlMappingNode : null;
            }
        }
        catch (YamlDotNet.Core.YamlException)
        {
            return null;
        }
    }

    /// <summary>Resolves a dotted <c>a.b.c</c> path to its scalar string value, or <c>null</c>.</summary>
    public static string? ReadScalar(YamlDotNet.RepresentationModel.YamlMappingNode root, string dottedPath)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Anything that is not a scalar node, such as a mapping at that path, reads as null.
        return ScalarText(Resolve(root, dottedPath) as YamlDotNet.RepresentationModel.YamlScalarNode);
    }

    private static YamlDotNet.RepresentationModel.YamlNode? Resolve(YamlDotNet.RepresentationModel.YamlMappingNode root, string dottedPath)
    {
        YamlDotNet.RepresentationModel.YamlNode? current = root;
        // Empty segments are dropped, so "a..b" resolves the same as "a.b".
        foreach (string segment in dottedPath.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // A path running through a scalar or a list, such as approvals being a string,
            // resolves to null and so counts as unset.
            if (current is not YamlDotNet.RepresentationModel.YamlMappingNode map)
            {
                return null;
            }

            current = Child(map, segment);
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }

    private static YamlDotNet.RepresentationModel.YamlNode? Child(YamlDotNet.RepresentationModel.YamlMappingNode map, string key)
    {
        foreach (KeyValuePair<YamlDotNet.RepresentationModel.YamlNode, YamlDotNet.RepresentationModel.YamlNode> kvp in map.Children)
        {
            // Keys are matched by exact case, and only keys that are scalars are considered. With
            // duplicate keys, the first one wins.
            if (kvp.Key is YamlDotNet.RepresentationModel.YamlScalarNode keyNode
                && string.Equals(keyNode.Value, key, StringComparison.Ordinal))
            {
                return kvp.Value;
            }
        }

        return null;
    }

    private static string? ScalarText(YamlDotNet.RepresentationModel.YamlNode? node)
    {
        // An empty scalar such as `mode: ""` comes back as null, the same as a missing key. It is
        // then seeded or reported as unset, never compared.
        return node is YamlDotNet.RepresentationModel.YamlScalarNode { Value: { Length: > 0 } v } ? v : null;
    }

    private static bool? ReadBool(YamlDotNet.RepresentationModel.YamlNode? node)
    {
        if (node is not YamlDotNet.RepresentationModel.YamlScalarNode { Value: { } raw })
        {
            return null;
        }

        // The text true, yes or on, and false, no or off, in any case, count as booleans. Other
        // spellings such as 1 read as null and so are treated as unset. A rule with
        // absentCompliant true therefore accepts them, and one with absentCompliant false reports
        // drift.
        return new[] { "true", "yes", "on" }.Contains(raw, StringComparer.OrdinalIgnoreCase) ? true :
            new[] { "false", "no", "off" }.Contains(raw, StringComparer.OrdinalIgnoreCase) ? false : null;
    }
}
