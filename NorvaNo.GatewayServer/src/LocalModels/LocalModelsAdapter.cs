/*
 * Defines immutable record shapes the gateway uses for local-model status reports, install and
 * pull requests, and operation results. A status record nests hardware data, recommendations, a
 * fast-path summary and Linux install options, and the install options carry the script consent
 * text. Properties are init-only, and each required one must be set in the object initializer.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.GatewayServer.LocalModels;

// ------------------------------------------------------------------
// 状态响应
// ------------------------------------------------------------------

/// <summary>本地模型系统状态（对应 check-status.js 的 JSON 输出 + 推荐 + 本地快速路径状态）。</summary>
public sealed record LocalModelsStatus
{
    public required bool Installed { get; init; }
    public required string InstallKind { get; init; }
    /// <summary>
    /// Mode and Detail default to an empty string rather than null, so readers need not null-check
    /// them.
    /// </summary>
    public string Mode { get; init; } = string.Empty;
    public required bool Running { get; init; }
    /// <summary>
    /// Version is nullable and stays null when no version is reported.
    /// </summary>
    public string? Version { get; init; }
    public string Detail { get; init; } = string.Empty;
    public required HardwareProfile Hardware { get; init; }
    public required RecommendationResult Recommendations { get; init; }
    // FeatureState（kind、path、ollamaModel、endpointUrl 等内部状态摘要）
    public LocalFastPathSummary FeatureState { get; init; }
    // LinuxInstallOptions：Linux 安装脚本路径选项和脚本执行确认
    public LinuxInstallOptions LinuxInstallOptions { get; init; }
    /// <summary>
    /// Defaults to the UTC time at which the record is constructed unless an initializer supplies a
    /// value.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>本地快速路径摘要（对应 .norvano/local_assistant.json 的 state 字段）。</summary>
public sealed record LocalFastPathSummary
{
    /// <summary>
    /// Status is the only required member; Path, OllamaModel and EndpointUrl stay null when unset.
    /// </summary>
    public required string Status { get; init; }
    public string? Path { get; init; }
    public string? OllamaModel { get; init; }
    public string? EndpointUrl { get; init; }
}

/// <summary>Linux 安装脚本路径选项和执行确认语句。</summary>
public sealed record LinuxInstallOptions
{
    // 脚本候选路径列表
    public required IReadOnlyList<string> Paths { get; init; }
    // 脚本执行确认语句（含风险摘要和手动命令）
    public required ScriptConsent ScriptConsent { get; init; }
}

/// <summary>脚本执行确认语句。</summary>
public sealed record ScriptConsent
{
    /// <summary>
    /// All three consent members are required, so a consent cannot be built without its text, risk
    /// list and manual command.
    /// </summary>
    public required string ConsentText { get; init; }
    public required IReadOnlyList<string> Risks { get; init; }
    public required string ManualCommand { get; init; }
}

// ------------------------------------------------------------------
// 安装请求/响应
// ------------------------------------------------------------------

/// <summary>安装请求参数。</summary>
public sealed record LocalModelsInstallRequest
{
    /// <summary>Linux 安装脚本候选路径（可选）。</summary>
    public string? LinuxPath { get; init; }
    /// <summary>版本 pin（如 1.0.0），空表示 latest。</summary>
    public string? Version { get; init; }
    /// <summary>用户已确认接受脚本语义。</summary>
    public bool? ConfirmScriptConsent { get; init; }
}

/// <summary>拉取模型请求。</summary>
public sealed record LocalModelsPullRequest
{
    /// <summary>模型名称（如 qwen2.5:0.5b）。</summary>
    public string? Model { get; init; }
}

/// <summary>本地模型操作成功/失败结果。</summary>
public sealed record LocalModelsOperationResult
{
    /// <summary>
    /// Only Success is required; Mode, Message and Error are left null when the initializer omits
    /// them.
    /// </summary>
    public required bool Success { get; init; }
    public string? Mode { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}
