namespace NorvaNo.Bootstrap.Core.Catalog;

public abstract record CatalogRefreshResult
{
    /// <summary>
    /// The private constructor means that only the records nested here can derive from this type,
    /// so a refresh result is always one of these seven cases.
    /// </summary>
    private CatalogRefreshResult() { }

    /// <summary>
    /// Carries both the new and the previous version of the catalog that was replaced.
    /// </summary>
    public sealed record Updated(string NewVersion, string PreviousVersion) : CatalogRefreshResult;
    public sealed record UpToDate(string Version) : CatalogRefreshResult;
    public sealed record RemoteUnavailable(string Reason) : CatalogRefreshResult;
    public sealed record SignatureInvalid(string Reason) : CatalogRefreshResult;
    /// <summary>
    /// Unlike the other failure cases, this one also names the affected catalog by its CatalogId.
    /// </summary>
    public sealed record ManifestIntegrityInvalid(string CatalogId, string Reason) : CatalogRefreshResult;
    public sealed record LocalIoError(string Reason) : CatalogRefreshResult;

    /// <summary>Remote feed version is lower than the persisted current catalog version.</summary>
    public sealed record VersionDowngradeRejected(string RemoteVersion, string CurrentVersion) : CatalogRefreshResult;
}
