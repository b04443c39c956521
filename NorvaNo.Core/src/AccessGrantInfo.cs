/*
 * Immutable record pairing a grant kind string with a target string.
 */
using NorvaNo.Bootstrap.Core;

namespace NorvaNo.Core;

public sealed record AccessGrantInfo(
    string Kind,
    string Target);
