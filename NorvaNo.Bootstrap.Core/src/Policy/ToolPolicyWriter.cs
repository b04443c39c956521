using System.Text.Json.Nodes;

using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Policy;

/// <summary>
/// Local-then-openclaw.json save for the tool policy editor. Writes the
/// policy JSON, reads the current NORVANO_POLICY_VERSION from openclaw.json,
/// and writes the bumped version back via OpenClawConfigManager.ModifyOwnedMcpServer.
///
/// Why a separate static class: this is the only place in the save path that
/// crosses two file boundaries; keeping it as a small helper gives the command
/// handler one method to call and makes the version-bump rule testable in
/// isolation.
///
/// Errors are returned as structured records rather than thrown so the caller
/// can render a concrete message without re-classifying exception types.
/// The two failure modes are:
///   - LocalIo: the policy file write itself threw; openclaw.json was
///     not touched.
///   - OpenClawWrite: the policy file was written but openclaw.json could
///     not be updated. The local file is now ahead of the agent.
/// </summary>
public static class ToolPolicyWriter
{
    public enum SaveErrorKind
    {
        None = 0,
        /// <summary>No owned NorvaNo-prefixed entry was found in openclaw.json for this instance — fail soft.</summary>
        NoOwnedEntry = 1,
        /// <summary>The policy file write threw (filesystem, permission, etc.).</summary>
        LocalIo = 2,
        /// <summary>The openclaw.json patch failed.</summary>
        OpenClawWrite = 3,
    }

    public sealed record SaveResult(SaveErrorKind Kind, string? Error, int Version)
    {
        /// <summary>
        /// NoOwnedEntry still counts as saved because the policy file was written; only the agent
        /// version bump was skipped.
        /// </summary>
        public bool Saved => Kind is SaveErrorKind.None or SaveErrorKind.NoOwnedEntry;
    }

    public static SaveResult SaveAndBump(string instanceId, string policyFile, IntegrationPolicy policy, string manifestVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyFile);
        ArgumentNullException.ThrowIfNull(policy);

        try
        {
            IntegrationPolicyLoader.Save(policy, policyFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Version 0 means no version was written; openclaw.json is left untouched on this
            // path.
            return new SaveResult(SaveErrorKind.LocalIo, ex.Message, Version: 0);
        }

        var serverName = OpenClawConfigManager.FindServerNameByInstanceId(instanceId);
        if (serverName is null)
        {
            // No owned entry means nothing to bump, so the reported version is 1 and no
            // openclaw.json write is attempted.
            return new SaveResult(SaveErrorKind.NoOwnedEntry, Error: null, Version: 1);
        }

        // Set inside the modify callback; stays 0 if the callback never runs, which only matters
        // on the failure path.
        var newVersion = 0;
        var (changed, error) = OpenClawConfigManager.ModifyOwnedMcpServer(
            serverName,
            (entry, currentMarker) =>
            {
                // The bump is read and written inside the modify callback so the read and the
                // write apply to the same entry.
                newVersion = BumpPolicyVersion(entry);
                // Defensive: ensure the env object exists before writing the version.
                if (entry["env"] is null)
                {
                    entry["env"] = new JsonObject();
                }
                ((JsonObject)entry["env"]!)["NORVANO_POLICY_VERSION"] =
                    newVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The ownership marker is returned with the manifest version updated, keeping it
                // in step with the saved policy.
                return currentMarker with { ManifestVersion = manifestVersion };
            });

        // A write that did not change anything is reported as OpenClawWrite even when no error
        // text came back.
        return changed
            ? new SaveResult(SaveErrorKind.None, Error: null, Version: newVersion)
            : new SaveResult(SaveErrorKind.OpenClawWrite, Error: error ?? "Unknown openclaw.json write error.", Version: 0);
    }

    /// <summary>
    /// The version is stored as a string in env. Missing, non-numeric or non-positive values
    /// restart at 2, so one successful bump is always above the implied starting value of 1.
    /// Example: "7" becomes 8, "0" or "abc" becomes 2.
    /// </summary>
    private static int BumpPolicyVersion(JsonObject entry)
    {
        var existing = (entry["env"] as JsonObject)?["NORVANO_POLICY_VERSION"];
        if (existing is null) return 2;
        try
        {
            // GetValue<string> throws when the JSON value is a number or bool rather than a
            // string; the catch below turns that into a restart at 2.
            if (int.TryParse(
                    existing.GetValue<string>(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var v) && v > 0)
            {
                return v + 1;
            }
        }
        catch { /* invalid value — restart at 2 */ }
        return 2;
    }
}
