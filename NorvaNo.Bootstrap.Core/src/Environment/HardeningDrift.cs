/*
 * Immutable record holding a rule id, a path, and expected versus actual strings.
 */
namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record HardeningDrift(
    string RuleId,
    string Path,
    string Expected,
    string Actual);
