namespace NorvaNo.Common.Filesystem;

/// <summary>
/// Declares what filesystem entity a caller intends to resolve.
/// Existing-entity intents are fail-closed: missing targets do not
/// silently become valid paths.
/// </summary>
public enum PathOperationIntent
{
    /// <summary>Read an existing regular file.</summary>
    ExistingFileRead,

    /// <summary>List an existing directory.</summary>
    ExistingDirectoryList,

    /// <summary>Use an existing directory as cwd.</summary>
    ExistingDirectoryCwd,

    /// <summary>Create a new file or replace an already-resolved file.</summary>
    CreateOrReplaceFile,

    /// <summary>Resolve an existing root directory itself.</summary>
    DirectoryRoot,

    /// <summary>Resolve a workspace root being configured; like <see cref="DirectoryRoot"/>, it needs no roots.</summary>
    WorkspaceConfiguration,
}

/// <summary>
/// Stable, caller-safe filesystem path resolution failures.
/// Enterprise host mappings to ACP/JSON-RPC codes should live at
/// those boundaries rather than leaking through shared enforcement APIs.
/// </summary>
public enum PathResolutionFailure
{
    None,
    InvalidPath,
    NoRoots,
    OutsideAllowedRoot,
    MissingTarget,
    BrokenLink,
    LinkLoop,
    AccessDenied,
    UnsupportedPathType,
    TypeMismatch,
    ChangedDuringResolution,
    Indeterminate,
}

/// <summary>
/// The filesystem object shape observed during safe resolution.
/// </summary>
public enum ResolvedEntryKind
{
    Missing,
    RegularFile,
    Directory,
    SymbolicLink,
    Other,
}
