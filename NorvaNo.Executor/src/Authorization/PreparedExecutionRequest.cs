/*
 * Moves validated execution policy through two ownership stages: a PreparedExecutionRequest owns
 * the validation context until TransferToAuthorized hands that same context to a new
 * AuthorizedExecutionRequest. Each stage swaps its context field to null atomically, so only one
 * of transfer or Dispose receives the context, and each stage disposes it at most once.
 * Afterwards, reading ValidationContext throws ObjectDisposedException, while the claims, roots,
 * domains and node bin directory stay readable.
 */
using NorvaNo.Common.Filesystem;
using NorvaNo.Executor.Canonicalization;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor.Authorization;

/// <summary>Carries capability-validated execution policy from authorization to running.</summary>
internal sealed class PreparedExecutionRequest : IDisposable
{
    private ExecutorValidationContext? _validationContext;

    internal PreparedExecutionRequest(
        CapabilityClaimsV1 claims,
        IReadOnlyList<PathRootConstraint> resolutionRoots,
        IReadOnlyList<string> allowedDomains,
        ExecutorValidationContext validationContext)
    {
        Claims = claims;
        ResolutionRoots = resolutionRoots;
        AllowedDomains = allowedDomains;
        _validationContext = validationContext;
        // SingleOrDefault throws if the claims carry more than one ManagedNodeBinDirectory authority; with
        // none the directory is null.
        ManagedNodeBinDirectory = claims.PathAuthorities
            .SingleOrDefault(authority => authority.Purpose == CapabilityPathPurpose.ManagedNodeBinDirectory)
            ?.ResolvedPath;
    }

    internal CapabilityClaimsV1 Claims { get; }

    internal IReadOnlyList<PathRootConstraint> ResolutionRoots { get; }

    internal IReadOnlyList<string> AllowedDomains { get; }

    internal string? ManagedNodeBinDirectory { get; }

    internal ExecutorValidationContext ValidationContext =>
        _validationContext ?? throw new ObjectDisposedException(nameof(PreparedExecutionRequest));

    internal AuthorizedExecutionRequest TransferToAuthorized()
    {
        // The atomic swap makes a second transfer, or a transfer after Dispose, throw rather than
        // leave two owners of one context.
        var validationContext = Interlocked.Exchange(ref _validationContext, null);
        if (validationContext is null)
        {
            throw new InvalidOperationException("Prepared execution state has already been transferred.");
        }

        return new AuthorizedExecutionRequest(
            Claims,
            ResolutionRoots,
            AllowedDomains,
            ManagedNodeBinDirectory,
            validationContext);
    }

    /// <summary>
    /// After a successful transfer this does nothing, so disposing the prepared request in a using
    /// block leaves alone the context the authorized request now owns.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _validationContext, null)?.Dispose();
}

/// <summary>Carries the authorized execution-policy state.</summary>
internal sealed class AuthorizedExecutionRequest : IDisposable
{
    private ExecutorValidationContext? _validationContext;

    internal AuthorizedExecutionRequest(
        CapabilityClaimsV1 claims,
        IReadOnlyList<PathRootConstraint> resolutionRoots,
        IReadOnlyList<string> allowedDomains,
        string? managedNodeBinDirectory,
        ExecutorValidationContext validationContext)
    {
        Claims = claims;
        ResolutionRoots = resolutionRoots;
        AllowedDomains = allowedDomains;
        ManagedNodeBinDirectory = managedNodeBinDirectory;
        _validationContext = validationContext;
    }

    internal CapabilityClaimsV1 Claims { get; }

    internal IReadOnlyList<PathRootConstraint> ResolutionRoots { get; }

    internal IReadOnlyList<string> AllowedDomains { get; }

    internal string? ManagedNodeBinDirectory { get; }

    internal ExecutorValidationContext ValidationContext =>
        _validationContext ?? throw new ObjectDisposedException(nameof(AuthorizedExecutionRequest));

    /// <summary>
    /// The context is disposed at most once, even if Dispose is called repeatedly or concurrently.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _validationContext, null)?.Dispose();
}
