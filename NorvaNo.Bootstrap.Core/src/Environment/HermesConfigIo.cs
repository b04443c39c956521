using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Result of validating a config document against the embedded JSON Schema.
/// </summary>
public sealed record HermesValidateResult(
	bool Valid,
	IReadOnlyList<HermesConfigValidationError> Errors);

/// <summary>
/// Result of applying a hardening patch with backup + verify-lite.
/// </summary>
public sealed record HermesHardeningApplyResult(
	IReadOnlyList<string> Warnings,
	bool RestartRequired,
	string? SnapshotId);
