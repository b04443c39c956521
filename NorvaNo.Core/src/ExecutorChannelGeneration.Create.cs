/*
 * Builds one generation in a single static step and keeps its secrets tidy on every path: the root
 * is zeroed whether creation succeeds or fails, and on failure the epoch, any bootstrap already
 * encoded, and a runtime directory with a recorded identity are cleaned up before rethrowing. On
 * success the epoch and both bootstrap arrays pass to the constructor unwiped.
 */
using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core;

internal sealed partial class ExecutorChannelGeneration
{
    /// <summary>
    /// Makes a new generation: a fresh 16-byte epoch and 32-byte root, the keys derived from them,
    /// a fresh Executor endpoint, and one encoded bootstrap for each child. The supervisor keeps
    /// only copies of its four health keys; the root and the derived set are wiped here.
    /// </summary>
    public static ExecutorChannelGeneration Create(int gatewayPort, string? unixBaseDirectoryForTest = null)
    {
        // The endpoint is created before the try block, so a later failure can still reach its
        // runtime directory for cleanup.
        var (endpoint, runtimeDirectory) = CreateEndpoint(unixBaseDirectoryForTest);
        var epoch = RandomNumberGenerator.GetBytes(ExecutorChannelConstants.EpochSize);
        var root = RandomNumberGenerator.GetBytes(ExecutorChannelConstants.RootSecretSize);
        byte[]? gatewayBootstrap = null;
        byte[]? executorBootstrap = null;
        try
        {
            // The using block disposes the whole derived set on exit, even on success, so the four
            // health keys are copied out before returning.
            using var keys = ChannelKeyDerivation.DeriveKeys(root, epoch);
            // Each document carries only the key purposes its role requires; the document is
            // disposed after encoding, while the encoded bytes are kept.
            using (var gateway = new ChannelBootstrapDocument(ChannelRole.Gateway, endpoint, epoch,
                       Pairs(keys, ChannelBootstrapDocument.RequiredPurposes(ChannelRole.Gateway)), gatewayPort))
            {
                gatewayBootstrap = ChannelBootstrapCodec.Encode(gateway);
            }
            using (var executor = new ChannelBootstrapDocument(ChannelRole.Executor, endpoint, epoch,
                       Pairs(keys, ChannelBootstrapDocument.RequiredPurposes(ChannelRole.Executor)), gatewayPort))
            {
                executorBootstrap = ChannelBootstrapCodec.Encode(executor);
            }

            return new ExecutorChannelGeneration(
                endpoint,
                runtimeDirectory,
                epoch,
                gatewayBootstrap,
                executorBootstrap,
                keys.GetKey(ChannelKeyPurpose.SupervisorToGatewayHealthRequest).Copy(),
                keys.GetKey(ChannelKeyPurpose.GatewayToSupervisorHealthResponse).Copy(),
                keys.GetKey(ChannelKeyPurpose.SupervisorToExecutorHealthRequest).Copy(),
                keys.GetKey(ChannelKeyPurpose.ExecutorToSupervisorHealthResponse).Copy());
        }
        catch
        {
            CryptographicOperations.ZeroMemory(epoch);
            if (gatewayBootstrap is not null)
                CryptographicOperations.ZeroMemory(gatewayBootstrap);
            if (executorBootstrap is not null)
                CryptographicOperations.ZeroMemory(executorBootstrap);
            // The directory is removed only when the endpoint recorded its identity, which is
            // passed along so the delete can check it.
            if (runtimeDirectory is not null && endpoint.RuntimeDirectoryIdentity is { } identity)
                TryDeleteEmptyDirectory(runtimeDirectory, identity);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(root);
        }
    }
}
