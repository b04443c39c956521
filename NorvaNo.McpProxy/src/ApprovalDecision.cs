/*
 * Immutable record of an approval decision: approval id, with nullable status and expiry time.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace NorvaNo.McpProxy;

internal sealed record ApprovalDecision(string? Status, string ApprovalId, DateTimeOffset? ExpiresAt);
