/*
 * Defines immutable record shapes for Hermes HTTP API replies, plus a generic result that carries
 * either a value or an error. Callers test Success before reading Value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.Chat;

// Hermes HTTP API client model: the wire shapes Hermes emits, mirrored at the
// consumer boundary.

public sealed record HermesApiError(
    HermesApiFailureKind Kind,
    int? StatusCode,
    string Message,
    string? Code = null);

public sealed record HermesApiResult<T>(
    T? Value,
    HermesApiError? Error)
{
    /// <summary>
    /// Success depends only on Error being null, so a result built with a null Value still counts
    /// as success.
    /// </summary>
    public bool Success => Error is null;

    public static HermesApiResult<T> Ok(T value) => new(value, null);
    /// <summary>
    /// Fail leaves Value at its default, such as null for reference types or 0 for int.
    /// </summary>
    public static HermesApiResult<T> Fail(HermesApiError error) => new(default, error);
}

public sealed record HermesRunSubmitted(string RunId);

public sealed record HermesRunStatus(
    string RunId,
    string Status,
    string? Output,
    string? Error,
    string? SessionId,
    string? Model)
{
    /// <summary>
    /// The match is exact and case-sensitive, so "Completed" or any unknown status counts as
    /// non-terminal.
    /// </summary>
    public bool IsTerminal => Status is "completed" or "failed" or "cancelled";
}

public sealed record HermesApprovalOutcome(string? Choice, int Resolved);

public sealed record HermesCapabilities(
    bool RunSubmission,
    bool RunStatus,
    bool RunEventsSse,
    bool RunStop,
    bool RunApprovalResponse,
    bool ToolProgressEvents,
    bool ApprovalEvents,
    bool ChatCompletions,
    bool SkillsApi);
