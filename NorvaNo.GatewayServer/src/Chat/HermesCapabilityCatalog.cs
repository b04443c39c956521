/*
 * Declares three immutable records for model, toolset and skill details; they only hold data and
 * do no validation.
 */
using System.IO.Compression;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.GatewayServer.Chat;

public sealed record HermesModelInfo(string Id, string Root, string Parent);

/// <summary>
/// Record equality compares Tools by reference, so equal tool names in separate lists make unequal
/// toolsets.
/// </summary>
public sealed record HermesToolsetInfo(
    string Name,
    string Label,
    string Description,
    bool Enabled,
    bool Configured,
    IReadOnlyList<string> Tools);

public sealed record HermesSkillInfo(string Name, string Description, string Category);
