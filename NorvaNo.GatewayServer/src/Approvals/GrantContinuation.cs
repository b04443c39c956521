/*
 * Holds the reserved grant-argument key names and converts a ContinuationToolCall to and from JSON
 * for storage under the continuation key.
 */
using System.Text.Json;

namespace NorvaNo.GatewayServer.Approvals;

/// <summary>The resume payload stored in the reserved "__lz_continuation__" grant argument.</summary>
internal static class GrantContinuation
{
    public const string ArgumentKey = "__lz_continuation__";
    public const string ExecAccessedFoldersKey = "__lz_exec_folders__";
    public const string ExecAccessedFolderFingerprintsKey = "__lz_exec_folder_fingerprints__";
    public const string ExecAccessedDomainsKey = "__lz_exec_domains__";

    public static string Serialize(ContinuationToolCall call) => JsonSerializer.Serialize(call);

    public static ContinuationToolCall? Deserialize(string json)
        => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<ContinuationToolCall>(json);
}
