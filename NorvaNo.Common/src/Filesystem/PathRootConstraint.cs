namespace NorvaNo.Common.Filesystem;

/// <summary>
/// Specification for filesystem operations that are confined to a single root directory.
/// Holds the expected root and an optional expected fingerprint.
/// </summary>
public sealed record PathRootConstraint(string Path, string? ExpectedFingerprint = null);
