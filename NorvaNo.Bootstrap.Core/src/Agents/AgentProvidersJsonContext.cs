using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>资源代理 / 供应商白名单 JSON 的 source-gen 上下文。</summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AgentProviderCatalog.AllowlistRoot))]
internal sealed partial class AgentProvidersJsonContext : JsonSerializerContext;
