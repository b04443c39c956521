/*
 * Reads, checks and writes the Hermes config.yaml. Every method that touches the file does so
 * under HermesMcpConfigWriter.FileLock. Each write path first snapshots the existing file, then
 * writes the user's text or edits, then re-asserts the managed entries (bridge server, tool
 * lockdown, hardening posture) so that no edit can remove them. Finalize then re-reads the file
 * and parses it again to build the result. Patch and structured edits skip any path under the
 * schema's managed or secret sets and report it as ignored. Read turns the YAML into a flat JSON
 * object keyed by the schema's dotted field paths.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Integrations;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

public static class HermesConfigManager
{
    /// <summary>
    /// Passed as the agent tag on every pre-write snapshot, so the snapshot store can tell these
    /// apart from other agents' snapshots.
    /// </summary>
    public const string AgentTag = "hermes";

    /// <summary>
    /// Called on every managed re-apply; tests can swap it. A null or whitespace result skips
    /// bridge registration and adds a warning instead of failing.
    /// </summary>
    internal static Func<string> BridgeExeResolver { get; set; } = OpenClawMcpBridgeConfig.ResolveMcpBridgeExePath;

    /// <summary>
    /// Holding the shared lock keeps the read from interleaving with a save that uses the same
    /// lock. A missing file gives empty raw text, a null timestamp, exists false and an empty
    /// parsed object.
    /// </summary>
    public static HermesConfigReadResult Read()
    {
        string path = HermesMcpConfigWriter.ResolvedConfigPath();
        lock (HermesMcpConfigWriter.FileLock)
        {
            bool exists = File.Exists(path);
            string raw = exists ? File.ReadAllText(path) : string.Empty;
            DateTime? lastModified = exists ? File.GetLastWriteTimeUtc(path) : null;

            JsonObject parsed = BuildParsedValues(raw);
            HermesManagedSummary managed = SummarizeManaged(raw);

            return new HermesConfigReadResult(raw, parsed, managed, path, lastModified, exists);
        }
    }

    /// <summary>
    /// The text is parsed before anything touches disk. Unparseable input returns at once with no
    /// snapshot and no write.
    /// </summary>
    public static HermesSaveResult SaveRaw(
        string rawText,
        string gatewayUrl,
        string? snapshotTrigger = null)
    {
        ArgumentNullException.ThrowIfNull(rawText);

        lock (HermesMcpConfigWriter.FileLock)
        {
            IReadOnlyList<HermesConfigValidationError> errors = ParseErrors(rawText);
            if (errors.Count > 0)
            {
                return HermesSaveResult.Unparseable(errors);
            }

            string path = HermesMcpConfigWriter.ResolvedConfigPath();
            // Taken before the write so the replaced content can be rolled back; null when no file
            // exists yet or the capture fails.
            string? priorSnapshotId = CapturePreWriteSnapshot(path, snapshotTrigger ?? "pre-write:editor");

            try
            {
                AtomicWrite(path, rawText);
            }
            catch (Exception ex)
            {
                // A failed write returns here, so the managed re-apply and the final parse never
                // run on a half-finished save.
                return HermesSaveResult.WriteError("Failed to write config.yaml: " + ex.Message);
            }

            // Runs after the user's text lands, so any managed entry that rawText dropped or
            // altered is written back. Re-apply problems become warnings and do not fail the save.
            List<string> warnings = ReapplyManaged(gatewayUrl);
            return Finalize(path, warnings, priorSnapshotId);
        }
    }

    /// <summary>
    /// Patch paths are dot-separated and empty segments are dropped. Whitespace-only paths are
    /// skipped silently, while protected paths are listed as ignored in the result.
    /// </summary>
    public static HermesSaveResult SavePatch(
        IReadOnlyList<HermesConfigPatch> patches,
        string gatewayUrl)
    {
        ArgumentNullException.ThrowIfNull(patches);

        lock (HermesMcpConfigWriter.FileLock)
        {
            string path = HermesMcpConfigWriter.ResolvedConfigPath();
            string? priorSnapshotId = CapturePreWriteSnapshot(path, "pre-write:editor");

            HermesConfigYamlEditor lines = HermesConfigYamlEditor.Load(path);

            List<string> ignored = new();
            int appliedEdits = 0;
            foreach (HermesConfigPatch patch in patches)
            {
                if (string.IsNullOrWhiteSpace(patch.Path))
                {
                    continue;
                }

                string[] segments = patch.Path.Split('.', StringSplitOptions.RemoveEmptyEntries);
                // Rejoining the split segments normalises stray dots before the check, e.g.
                // "a..b." is tested as "a.b".
                if (IsProtected(string.Join('.', segments)))
                {
                    ignored.Add(patch.Path);
                    continue;
                }

                lines.SetScalar(segments, ToScalar(patch.Value));
                appliedEdits++;
            }

            // The file is rewritten only if at least one patch applied. The snapshot above and the
            // managed re-apply below run either way.
            if (appliedEdits > 0)
            {
                try
                {
                    lines.Save(path);
                }
                catch (Exception ex)
                {
                    return HermesSaveResult.WriteError("Failed to write config.yaml: " + ex.Message);
                }
            }

            List<string> managedWarnings = ReapplyManaged(gatewayUrl);
            return Finalize(path, managedWarnings, priorSnapshotId, ignored);
        }
    }

    /// <summary>
    /// Applies <see cref="HermesStructuredEdit"/> primitives through the line editor.
    /// Protected paths (managed and secret) are ignored, mirroring <see cref="SavePatch"/>. Managed re-apply and
    /// the pre-write snapshot run exactly as on a save.
    /// </summary>
    public static HermesSaveResult ApplyStructuredEdits(
        IReadOnlyList<HermesStructuredEdit> edits,
        string gatewayUrl)
    {
        ArgumentNullException.ThrowIfNull(edits);

        lock (HermesMcpConfigWriter.FileLock)
        {
            string path = HermesMcpConfigWriter.ResolvedConfigPath();
            string? priorSnapshotId = CapturePreWriteSnapshot(path, "pre-write:editor");

            HermesConfigYamlEditor lines = HermesConfigYamlEditor.Load(path);

            List<string> ignored = new();
            int appliedEdits = 0;
            foreach (HermesStructuredEdit edit in edits)
            {
                if (string.IsNullOrWhiteSpace(edit.Path))
                {
                    continue;
                }

                string[] segments = edit.Path.Split('.', StringSplitOptions.RemoveEmptyEntries);
                if (IsProtected(string.Join('.', segments)))
                {
                    ignored.Add(edit.Path);
                    continue;
                }

                // A path made only of dots, such as "...", passes the whitespace check but yields
                // no segments, so it is skipped here.
                if (segments.Length == 0)
                {
                    continue;
                }

                // Kinds other than these three fall through the switch and change nothing.
                switch (edit.Kind)
                {
                    case HermesEditKind.SetScalar:
                        lines.SetScalar(segments, ToScalar(edit.Value));
                        appliedEdits++;
                        break;

                    case HermesEditKind.UpsertBlock:
                        // The JSON value may be an object or array; it is converted to a YAML node
                        // and serialized to text for the line editor.
                        lines.UpsertMappingBlock(segments, HermesConfigYamlEditor.SerializeNode(ToYamlNode(edit.Value)));
                        appliedEdits++;
                        break;

                    case HermesEditKind.RemoveKey:
                        // no-op (not counted as an applied edit) when the key is absent
                        if (lines.RemoveKeyPruningEmptyAncestors(segments))
                        {
                            appliedEdits++;
                        }
                        break;
                }
            }

            if (appliedEdits > 0)
            {
                try
                {
                    lines.Save(path);
                }
                catch (Exception ex)
                {
                    return HermesSaveResult.WriteError("Failed to write config.yaml: " + ex.Message);
                }
            }

            List<string> managedWarnings = ReapplyManaged(gatewayUrl);
            return Finalize(path, managedWarnings, priorSnapshotId, ignored);
        }
    }

    /// <summary>
    /// Checks YAML syntax only, without locking or touching the file; empty or whitespace text
    /// counts as valid.
    /// </summary>
    public static HermesValidateResult Validate(string rawText)
    {
        ArgumentNullException.ThrowIfNull(rawText);

        IReadOnlyList<HermesConfigValidationError> errors = ParseErrors(rawText);
        return new HermesValidateResult(errors.Count == 0, errors);
    }

    /// <summary>
    /// Restores a prior snapshot by writing its raw YAML through SaveRaw.
    /// </summary>
    public static HermesSaveResult RestoreRaw(string rawText, string gatewayUrl)
    {
        // The distinct trigger tags the snapshot of the file being replaced, and going through
        // SaveRaw means restoring an old snapshot still gets the managed entries re-asserted.
        return SaveRaw(rawText, gatewayUrl, "pre-write:restore");
    }

    private static List<string> ReapplyManaged(string gatewayUrl)
    {
        // Save paths have no use for the restart flag, so only the warnings are kept.
        return ReapplyManagedCore(gatewayUrl).Warnings;
    }

    /// <summary>
    /// Re-asserts the full managed set and reports whether any restart-tier domain was touched.
    /// </summary>
    private static (List<string> Warnings, bool RestartTierTouched) ReapplyManagedCore(string gatewayUrl)
    {
        // The three steps are independent: a failure in one adds a warning and the next still
        // runs.
        List<string> warnings = new();

        string? bridgePath = BridgeExeResolver();
        if (string.IsNullOrWhiteSpace(bridgePath))
        {
            warnings.Add("NorvaNo MCP bridge executable not found; the managed bridge entry was not re-applied.");
        }
        else
        {
            (bool ok, string message) =
                HermesMcpConfigWriter.RegisterBridgeServer(
                    "norvano",
                    "hermes-mcp-bridge",
                    bridgePath,
                    gatewayUrl);
            if (!ok)
            {
                warnings.Add("Managed bridge re-apply failed: " + message);
            }
        }

        (bool lockdownOk, string lockdownMessage) = HermesMcpConfigWriter.WriteAgentLockdown();
        if (!lockdownOk)
        {
            warnings.Add("Managed tool-lockdown re-apply failed: " + lockdownMessage);
        }

        // Only the hardening posture decides RestartTierTouched; bridge and lockdown writes never
        // set it.
        HermesMcpConfigWriter.HardeningReassertResult posture = HermesMcpConfigWriter.WriteHardeningPosture();
        if (posture.Warning is not null)
        {
            warnings.Add(posture.Warning);
        }

        return (warnings, posture.RestartTierTouched);
    }

    /// <summary>
    /// Editor-independent re-assertion of the full managed set plus the hardened security posture
    /// against whatever <c>config.yaml</c> is on disk right now. It captures a safety snapshot of the
    /// existing file first and reports whether a restart-tier value was written. Never restarts the runtime.
    /// </summary>
    public static HermesHardeningApplyResult ReassertHardening(string gatewayUrl)
    {
        // Unlike the save paths, this neither writes user content nor re-parses the file
        // afterwards; it returns the warnings, the restart flag and the snapshot id directly.
        lock (HermesMcpConfigWriter.FileLock)
        {
            string path = HermesMcpConfigWriter.ResolvedConfigPath();
            string? priorSnapshotId = CapturePreWriteSnapshot(path, "pre-write:editor");

            (List<string> warnings, bool restartTierTouched) = ReapplyManagedCore(gatewayUrl);
            return new HermesHardeningApplyResult(warnings, restartTierTouched, priorSnapshotId);
        }
    }

    /// <summary>
    /// Reads the file again after the managed re-apply, so the check covers what is actually on
    /// disk. A parse failure at this point is reported as Unparseable even though the write already
    /// happened, and the snapshot id is not carried in that result.
    /// </summary>
    private static HermesSaveResult Finalize(
        string path, List<string> warnings, string? snapshotId,
        IReadOnlyList<string>? ignoredPaths = null)
    {
        string raw = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        IReadOnlyList<HermesConfigValidationError> errors = ParseErrors(raw);
        if (errors.Count > 0)
        {
            return HermesSaveResult.Unparseable(errors);
        }

        return HermesSaveResult.Ok(
            warnings,
            ignoredPaths ?? Array.Empty<string>(),
            snapshotId);
    }

    private static string? CapturePreWriteSnapshot(string path, string trigger)
    {
        // No file means nothing to roll back to, so no snapshot id.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string priorRaw = File.ReadAllText(path);
            OpenClawConfigSnapshotRecord snapshot =
                OpenClawConfigSnapshotStore.SaveRaw(trigger, null, priorRaw, AgentTag, null);
            return snapshot.Id;
        }
        catch
        {
            // never abort the save just because we couldn't capture a rollback point
            return null;
        }
    }

    /// <summary>
    /// A path is protected if it equals or lies beneath any managed or secret path.
    /// </summary>
    private static bool IsProtected(string path)
    {
        return Matches(path, HermesConfigSchema.ManagedPaths)
               || Matches(path, HermesConfigSchema.SecretPaths);
    }

    /// <summary>
    /// Linear scan with ordinal comparison. For a protected "a.b", both "a.b" and "a.b.c" match,
    /// but "a.bc" and "a" do not, because of the appended dot.
    /// </summary>
    private static bool Matches(string path, IReadOnlySet<string> protectedPaths)
    {
        foreach (string protectedPath in protectedPaths)
        {
            if (string.Equals(path, protectedPath, StringComparison.Ordinal)
                || path.StartsWith(protectedPath + ".", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only schema field paths are read, and each is stored under its full dotted key, so the
    /// result is flat rather than nested. Bad YAML or a root that is not a mapping gives an empty
    /// object. Missing fields, mappings and sequences holding non-scalars are left out.
    /// </summary>
    private static JsonObject BuildParsedValues(string rawText)
    {
        JsonObject result = new();
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return result;
        }

        YamlMappingNode? root;
        try
        {
            root = RootMapping(rawText);
        }
        catch (YamlException)
        {
            return result;
        }

        if (root is null)
        {
            return result;
        }

        foreach (string fieldPath in HermesConfigSchema.GetFieldPaths())
        {
            string[] segments = fieldPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
            YamlNode? node = Resolve(root, segments);
            JsonNode? value = ToJsonNode(node);
            if (value is not null)
            {
                result[fieldPath] = value;
            }
        }

        return result;
    }

    private static HermesManagedSummary SummarizeManaged(string rawText)
    {
        bool bridgePresent = false;
        try
        {
            // Bridge presence counts only when mcp_servers.norvano is a mapping; a scalar or null
            // entry counts as absent.
            YamlMappingNode? root = string.IsNullOrWhiteSpace(rawText) ? null : RootMapping(rawText);
            if (root is not null)
            {
                YamlNode? entry = Resolve(root, new[] { "mcp_servers", "norvano" });
                bridgePresent = entry is YamlMappingNode;
            }
        }
        catch (YamlException)
        {
            bridgePresent = false;
        }

        // Lockdown status comes from HermesMcpConfigWriter's own check, not from rawText, so it
        // can disagree with the text just read if the file changed in between.
        bool lockdownPresent = HermesMcpConfigWriter.VerifyAgentLockdown().Verified;

        return new HermesManagedSummary(
            BridgeEntryPresent: bridgePresent,
            LockdownApplied: lockdownPresent,
            ManagedPathsCount: HermesConfigSchema.ManagedPaths.Count,
            SecretFieldCount: HermesConfigSchema.SecretPaths.Count);
    }

    /// <summary>
    /// Only the first YAML document is used. A root that is a scalar or sequence gives null, and
    /// syntax errors propagate as YamlException for callers to catch.
    /// </summary>
    private static YamlMappingNode? RootMapping(string rawText)
    {
        YamlStream stream = new();
        using StringReader reader = new(rawText);
        stream.Load(reader);
        return stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlMappingNode : null;
    }

    /// <summary>
    /// Walks one mapping per segment, matching scalar keys ordinally; the first matching key wins.
    /// For example, ["a","b"] against "a: 5" returns null, because 5 is not a mapping.
    /// </summary>
    private static YamlNode? Resolve(YamlMappingNode root, IReadOnlyList<string> segments)
    {
        YamlNode current = root;
        foreach (string segment in segments)
        {
            if (current is not YamlMappingNode mapping)
            {
                return null;
            }

            YamlNode? next = null;
            foreach (KeyValuePair<YamlNode, YamlNode> child in mapping.Children)
            {
                if (child.Key is YamlScalarNode key && string.Equals(key.Value, segment, StringComparison.Ordinal))
                {
                    next = child.Value;
                    break;
                }
            }

            if (next is null)
            {
                return null;
            }

            current = next;
        }

        return current;
    }

    /// <summary>
    /// A sequence converts only if every item is a scalar; a single nested item drops the whole
    /// array, not just that item.
    /// </summary>
    private static JsonNode? ToJsonNode(YamlNode? node)
    {
        switch (node)
        {
            case null:
                return null;

            case YamlScalarNode scalar:
                return ScalarToJson(scalar);

            case YamlSequenceNode sequence:
                JsonArray array = new();
                foreach (YamlNode child in sequence.Children)
                {
                    if (child is YamlScalarNode childScalar)
                    {
                        array.Add(ScalarToJson(childScalar));
                    }
                    else
                    {
                        return null;
                    }
                }

                return array;

            default:
                return null;
        }
    }

    /// <summary>
    /// Check order decides the type. Quoted "42" stays a string; plain True or FALSE become
    /// booleans regardless of case; 42 becomes a long; 1.5 or 1e3 become doubles. A plain integer
    /// too large for long falls through to double, and words like yes or null stay strings.
    /// </summary>
    private static JsonValue ScalarToJson(YamlScalarNode scalar)
    {
        string value = scalar.Value ?? string.Empty;

        // preserve genuinely quoted scalars as strings
        if (scalar.Style == ScalarStyle.DoubleQuoted || scalar.Style == ScalarStyle.SingleQuoted)
        {
            // The null-forgiving operator is used because JsonValue.Create is declared nullable.
            return JsonValue.Create(value)!;
        }

        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(true)!;
        }

        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(false)!;
        }

        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
        {
            return JsonValue.Create(integer)!;
        }

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dbl))
        {
            return JsonValue.Create(dbl)!;
        }

        return JsonValue.Create(value)!;
    }

    /// <summary>
    /// Null becomes an empty scalar. Booleans and numbers are forced to plain style so they are
    /// written unquoted and read back as typed values by ScalarToJson.
    /// </summary>
    private static YamlScalarNode ToScalar(JsonNode? value)
    {
        if (value is null)
        {
            return new YamlScalarNode(string.Empty);
        }

        if (value is JsonValue jv)
        {
            if (jv.TryGetValue(out bool b))
            {
                return new YamlScalarNode(b ? "true" : "false") { Style = ScalarStyle.Plain };
            }

            // Tried before double so whole numbers keep integer text, e.g. 3 is written as "3"
            // rather than going through double formatting; 2.5 fails here and is handled below.
            if (jv.TryGetValue(out long l))
            {
                return new YamlScalarNode(l.ToString(CultureInfo.InvariantCulture)) { Style = ScalarStyle.Plain };
            }

            if (jv.TryGetValue(out double d))
            {
                return new YamlScalarNode(d.ToString(CultureInfo.InvariantCulture)) { Style = ScalarStyle.Plain };
            }

            if (jv.TryGetValue(out string? s))
            {
                // keep the raw text; YamlDotNet quotes as needed on serialize
                return new YamlScalarNode(s);
            }
        }

        // Reached for objects, arrays or values that none of the tries above read; their JSON text
        // becomes a single scalar.
        return new YamlScalarNode(value.ToString());
    }

    /// <summary>
    /// Converts a <see cref="JsonNode"/> value (which may be a scalar or a nested object/array) into the
    /// equivalent YAML node, so structured edits can carry scalars and nested values alike.
    /// </summary>
    private static YamlNode ToYamlNode(JsonNode? value)
    {
        switch (value)
        {
            case null:
                return new YamlScalarNode(string.Empty);

            // Keys become plain scalar nodes and each child is converted recursively, so nested
            // objects and arrays keep their shape.
            case JsonObject obj:
                {
                    YamlMappingNode mapping = new();
                    foreach (var (key, child) in obj)
                    {
                        mapping.Add(new YamlScalarNode(key), ToYamlNode(child));
                    }

                    return mapping;
                }

            case JsonArray arr:
                {
                    YamlSequenceNode sequence = new();
                    foreach (JsonNode? child in arr)
                    {
                        sequence.Add(ToYamlNode(child));
                    }

                    return sequence;
                }

            case JsonValue scalarValue:
                return ToScalar(scalarValue);

            default:
                return new YamlScalarNode(value.ToString());
        }
    }

    /// <summary>
    /// Reports at most one error, since loading stops at the first failure. The line number is kept
    /// only when the exception gives a positive start line. Other exceptions are reported with no
    /// line.
    /// </summary>
    private static IReadOnlyList<HermesConfigValidationError> ParseErrors(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return Array.Empty<HermesConfigValidationError>();
        }

        try
        {
            YamlStream stream = new();
            using StringReader reader = new(rawText);
            stream.Load(reader);
            return Array.Empty<HermesConfigValidationError>();
        }
        catch (YamlException ex)
        {
            int? line = ex.Start.Line > 0 ? (int?)ex.Start.Line : null;
            return new[] { new HermesConfigValidationError(line, ex.Message) };
        }
        catch (Exception ex)
        {
            return new[] { new HermesConfigValidationError(null, ex.Message) };
        }
    }

    private static void AtomicWrite(string path, string contents)
    {
        // Creates the parent folder so the first save works even when the config directory does
        // not exist yet.
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits beside the target and is written as UTF-8 without a byte-order
        // mark.
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents, new UTF8Encoding(false));

        try
        {
            // Replacing by move with overwrite means readers see either the old file or the new
            // one, never a partial write.
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
                // best-effort cleanup
            }

            // Rethrown after cleanup so SaveRaw can report it as a write error.
            throw;
        }
    }
}
