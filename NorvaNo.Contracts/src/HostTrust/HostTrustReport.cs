/*
 * Immutable records for a host trust assessment: a report with a score, time, findings and the
 * signals it lists.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace NorvaNo.Contracts.HostTrust
{
    // ── HostTrustReport ──

    public sealed record HostTrustReport
    {
        public required int Score { get; init; }
        public required DateTimeOffset AssessedAt { get; init; }
        public IReadOnlyList<TrustSignal> Signals { get; init; } = Array.Empty<TrustSignal>();
        public IReadOnlyList<string> Findings { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Defaults to true, so a partial report must set false explicitly.
        /// </summary>
        public bool IsComplete { get; init; } = true;
    }

    // ── TrustSignal ──

    public sealed record TrustSignal
    {
        public required string SignalId { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// An unset signal adds 0 to the score and counts as collected.
        /// </summary>
        public int ScoreImpact { get; init; } = 0;
        public bool Collected { get; init; } = true;
        public string? Finding { get; init; }
    }
}
