/*
 * Exposes four MCP tools (read file, write file, list files, HTTP fetch) as thin wrappers that
 * pack their string arguments into a parameter dictionary and a readable intent line. They then
 * hand both to one shared helper. That helper builds a request with a fresh correlation id, asks
 * the host integrity client for a trust score, and runs the pipeline with a fixed source label and
 * agent origin. When the pipeline holds an action for approval and it is not an access grant, the
 * helper also publishes a pending proposed action to the broadcaster. Each outcome becomes a short
 * text reply for the MCP caller.
 */
using System.ComponentModel;
using NorvaNo.Contracts.Chat;
using NorvaNo.Contracts.Tools;
using NorvaNo.GatewayServer.Chat;
using NorvaNo.GatewayServer.Decisioning;
using NorvaNo.GatewayServer.Status;
using ModelContextProtocol.Server;

namespace NorvaNo.GatewayServer.Mcp;

/// <summary>
/// NorvaNo's governed action surface for OpenClaw, exposed as MCP tools.
///
/// Every action goes through the ToolRequestPipeline. Parameters are sent as
/// strings.
/// </summary>
[McpServerToolType]
public sealed class GatewayMcpTools
{
    private readonly ToolRequestPipeline pipeline;
    /// <summary>
    /// Queried on every tool call, so each pipeline decision uses a freshly fetched trust score.
    /// </summary>
    private readonly IHostIntegrityClient hostIntegrity;
    /// <summary>
    /// Receives proposed actions for approvals that MCP calls start, since these have no chat
    /// message behind them.
    /// </summary>
    private readonly PendingActionBroadcaster pendingActionBroadcaster;

    public GatewayMcpTools(ToolRequestPipeline pipeline, IHostIntegrityClient hostIntegrity, PendingActionBroadcaster pendingActionBroadcaster)
    {
        this.pipeline = pipeline;
        this.hostIntegrity = hostIntegrity;
        this.pendingActionBroadcaster = pendingActionBroadcaster;
    }

    [McpServerTool(Name = "norvano_read_file", ReadOnly = true)]
    [Description("Read a text file. Goes through NorvaNo's security pipeline.")]
    public async Task<string> ReadFileAsync(
        [Description("File path relative to workspace")] string path,
        CancellationToken ct = default)
    {
        return await ExecuteToolAsync(
            ToolCategory.Filesystem,
            ToolAction.ReadText,
            new Dictionary<string, string> { ["path"] = path },
            $"Read file: {path}",
            ct).ConfigureAwait(false);
    }

    [McpServerTool(Name = "norvano_write_file", Destructive = true)]
    [Description("Write content to a file. May require human approval.")]
    public async Task<string> WriteFileAsync(
        [Description("File path")] string path,
        [Description("Content to write")] string content,
        CancellationToken ct = default)
    {
        return await ExecuteToolAsync(
            ToolCategory.Filesystem,
            ToolAction.WriteText,
            new Dictionary<string, string>
            {
                ["path"] = path,
                ["content"] = content
            },
            $"Write file: {path}",
            ct).ConfigureAwait(false);
    }

    [McpServerTool(Name = "norvano_list_files", ReadOnly = true)]
    [Description("List files in a directory.")]
    public async Task<string> ListFilesAsync(
        [Description("Directory path")] string? path = null,
        CancellationToken ct = default)
    {
        // A null path becomes "." in both the parameter and the intent, so the dictionary never
        // holds a null value.
        return await ExecuteToolAsync(
            ToolCategory.Filesystem,
            ToolAction.List,
            new Dictionary<string, string> { ["path"] = path ?? "." },
            $"List: {path ?? "."}",
            ct).ConfigureAwait(false);
    }

    [McpServerTool(Name = "norvano_http_fetch", ReadOnly = true)]
    [Description("Fetch a URL (GET only). Only allowed domains pass.")]
    public async Task<string> HttpFetchAsync(
        [Description("URL to fetch")] string url,
        CancellationToken ct = default)
    {
        return await ExecuteToolAsync(
            ToolCategory.Network,
            ToolAction.HttpFetch,
            new Dictionary<string, string> { ["url"] = url },
            $"Fetch: {url}",
            ct).ConfigureAwait(false);
    }

    // ---------------- Pipeline plumbing ----------------

    private async Task<string> ExecuteToolAsync(
        ToolCategory tool,
        ToolAction action,
        Dictionary<string, string> parameters,
        string intent,
        CancellationToken ct)
    {
        // Each call gets its own correlation id; the "N" format gives 32 hex digits without
        // hyphens.
        var request = new ToolActionRequest
        {
            CorrelationId = Guid.NewGuid().ToString("N"),
            Intent = intent,
            Parameters = parameters
        };

        // Fetched before the pipeline runs; a failure or cancellation here ends the call before
        // any decision is made.
        var trustScore = await hostIntegrity.GetTrustScoreAsync(ct).ConfigureAwait(false);

        var result = await pipeline.ProcessAsync(
            tool,
            action,
            request,
            "openclaw-mcp-http",
            trustScore,
            Contracts.Origin.OriginContext.Agent,
            ct).ConfigureAwait(false);

        // Access grants are held for approval too, but are not broadcast as proposed actions.
        if (result.Outcome == "pending_approval" && !result.IsAccessGrant)
        {
            // ActionId is a second new GUID, unrelated to the request's correlation id.
            var pendingAction = new ProposedAction
            {
                ActionId = Guid.NewGuid().ToString("N"),
                MessageId = string.Empty, // No MessageId for MCP-initiated actions
                Tool = tool.ToString(),
                Action = action.ToString(),
                Arguments = parameters,
                Description = intent,
                Status = ProposedActionStatus.Pending,
                ApprovalId = result.ApprovalId,
                CanonicalActionHash = result.CanonicalActionHash
            };
            // The result of TryWrite is only logged; the caller gets the pending-approval reply
            // whether or not the write succeeded.
            var written = pendingActionBroadcaster.Writer.TryWrite(pendingAction);
            Console.WriteLine($"[MCP] Broadcast pending action: approvalId={result.ApprovalId}, written={written}");
        }

        // Any outcome not listed here is echoed back as raw text instead of failing.
        return result.Outcome switch
        {
            "executed" => result.ExecutionResult?.ToString() ?? "Executed successfully.",
            "pending_approval" => FormatPendingApproval(result),
            "denied" => $"🚫 Denied: {result.Message}",
            "execution_failed" => $"⚠️ Failed: {result.Message}",
            _ => $"Outcome: {result.Outcome}"
        };
    }

    private static string FormatPendingApproval(ToolDecisionResult result)
    {
        // Ids longer than 8 characters are cut to their first 8, so a 32-character id shows as 8.
        // A null or empty id leaves the reference text empty.
        var shortId = result.ApprovalId?.Length > 8 ? result.ApprovalId[..8] : result.ApprovalId;
        var reference = string.IsNullOrEmpty(shortId) ? "" : $" (ref {shortId})";

        var window = "";
        // With no expiry time, the reply carries no time window.
        if (result.ExpiresAt is { } expiresAt)
        {
            var remaining = expiresAt - DateTimeOffset.UtcNow;
            // Whole minutes are rounded up: 90 seconds left is 1.5 minutes, which rounds to "~2
            // min", and 10 seconds gives "~1 min". Zero or negative time left picks the expired
            // message.
            window = remaining > TimeSpan.Zero
                ? $" It expires in ~{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} min if not resolved."
                : " It has already expired - retry the action to request a fresh approval.";
        }

        return "⏳ NorvaNo paused this action for your approval" + reference +
               ". Approve or deny it in the NorvaNo dashboard → Approvals page (or the approval prompt in NorvaNo chat)." +
               window;
    }
}
