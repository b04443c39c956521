using System;
using System.Collections.Generic;

namespace NorvaNo.GatewayServer.Home;

/// <summary>One granted host and its add provenance.</summary>
/// <param name="Host">Registered hostname.</param>
/// <param name="AddedAt">Time the domain was added.</param>
/// <param name="Source">Originating surface recorded for the add.</param>
public sealed record HomeExposureDomainEntry(string Host, DateTimeOffset AddedAt, string Source);

/// <summary>Exec tier grant rows.</summary>
/// <param name="Count">Number of grant entries.</param>
/// <param name="Entries">Grant entries.</param>
public sealed record HomeExposureExecGrants(int Count, IReadOnlyList<HomeExposureExecGrantEntry> Entries);

/// <summary>One exec tier grant row.</summary>
/// <param name="Tier">Granted execution tier.</param>
/// <param name="ProgramPath">Program path recorded in the grant request.</param>
/// <param name="ArgvPreview">Preview of the argv recorded for the grant.</param>
/// <param name="CreatedAt">Time the grant was recorded.</param>
/// <param name="OriginTriggerSource">Originating surface recorded for the grant request.</param>
public sealed record HomeExposureExecGrantEntry(
    string Tier,
    string ProgramPath,
    string ArgvPreview,
    DateTimeOffset CreatedAt,
    string OriginTriggerSource);

/// <summary>Per-agent hardening exception summary.</summary>
public sealed record HomeExposureHardening(IReadOnlyList<HomeExposureHardeningAgent> PerAgent);

/// <summary>One agent's hardening exceptions.</summary>
/// <param name="Agent">Agent the exceptions belong to.</param>
/// <param name="RelaxedCount">Number of relaxed rules.</param>
/// <param name="RelaxedRules">Relaxed rules with their provenance.</param>
public sealed record HomeExposureHardeningAgent(
    string Agent,
    int RelaxedCount,
    IReadOnlyList<HomeExposureRelaxedRule> RelaxedRules);

/// <summary>One relaxed hardening rule.</summary>
/// <param name="Id">Hardening rule identifier.</param>
/// <param name="Title">Hardening rule title.</param>
/// <param name="RelaxedAt">Time the rule was relaxed.</param>
/// <param name="RelaxedBy">Actor who relaxed the rule.</param>
public sealed record HomeExposureRelaxedRule(
    string Id,
    string Title,
    DateTimeOffset RelaxedAt,
    string RelaxedBy);
