/*
 * Restricts the Executor's Kestrel HTTP/1.1 server to one local IPC endpoint: a named pipe on
 * Windows, a Unix-domain socket elsewhere. Each configure method binds Kestrel to an empty
 * configuration, registers exactly one listen endpoint, and replaces the transport's pipe or
 * socket factory so that each pipe instance or bound socket gets owner-only access. On Unix, the
 * runtime directory and the absence of the socket path are checked when the builder is configured
 * and again inside the bind callback. The bound node's identity is then stored in
 * ExecutorTransportState, which refuses a second recording. Both configure methods act on the
 * builder and must run before it is built.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.NamedPipes;
using Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets;
using NorvaNo.ExecutorChannel;
using NorvaNo.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorvaNo.Executor;

/// <summary>
/// Holds no state of its own; state shared across calls is the ExecutorTransportState passed in and
/// the firstInstanceCreated flag captured by the pipe factory closure.
/// </summary>
internal static class ExecutorTransport
{
    /// <summary>
    /// Binds Executor's existing HTTP/1.1 request handler to NorvaNo's
    /// user-private Windows named pipe. This reuses Kestrel's HTTP parser
    /// and response writer while deliberately omitting ASP.NET Core's
    /// default Kestrel sockets transport.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static void ConfigureWindowsNamedPipe(
        WebApplicationBuilder builder,
        string pipeName
    )
    {
        // The SupportedOSPlatform attribute only produces analyzer warnings, so this runtime check
        // makes a non-Windows call fail before the builder is changed.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Windows named pipes are only supported on Windows."
            );
        }
        // The name is rejected before anything is registered, so an invalid descriptor leaves the
        // builder untouched.
        ValidatePipeName(pipeName);
        // Built once and shared by every pipe instance the factory creates; resolving the SID here
        // makes a failure surface while configuring rather than on the first accept.
        var security = CreateCurrentUserPipeSecurity();
        // Starts at 0 and is flipped to 1 by CompareExchange, so exactly one instance requests
        // FirstPipeInstance even when accepts run concurrently.
        var firstInstanceCreated = 0;
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Binding an empty configuration with reloadOnChange false stops any Kestrel section
            // in the app configuration from adding endpoints or reloading them later.
            options.Configure(
                new ConfigurationBuilder().Build(),
                reloadOnChange: false
            );
            // ListenNamedPipe() creates exactly one endpoint without another
            // default listener. Protocols must be assigned inside this delegate:
            // protocol selection for ListenNamedPipe is captured at endpoint
            // creation.
            options.ListenNamedPipe(pipeName, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
            });
        });
        builder.WebHost.UseNamedPipes(options =>
        {
            // The pipe's atomically created DACL is the security boundary.
            // We already grant only this exact user SID.
            options.CurrentUserOnly = false;
            // 64 KiB caps how much Kestrel buffers per connection in each direction before it
            // applies backpressure.
            options.MaxReadBufferSize = 64 * 1024;
            options.MaxWriteBufferSize = 64 * 1024;
            // Kestrel calls this factory for every pipe instance it creates to accept a
            // connection, so the name check, the ACL and the option rules below apply to each
            // instance.
            options.CreateNamedPipeServerStream = context =>
            {
                // Uses an ordinal comparison, so any endpoint other than the one registered above
                // is refused, including a name that differs only in case.
                if (!string.Equals(
                        context.NamedPipeEndPoint.PipeName,
                        pipeName,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Unexpected Executor named-pipe endpoint."
                    );
                }

                // The ACL and FILE_FLAG_FIRST_PIPE_INSTANCE are applied together
                // when the first instance is created. This denies any same-user
                // process that won the exact-name race. Later accepts must NOT
                // set the flag.
                var pipeOptions =
                    context.PipeOptions & ~PipeOptions.CurrentUserOnly;
                // Example: the first call sees 0, stores 1 and adds the flag. Every later call
                // sees 1 and keeps Kestrel's options minus CurrentUserOnly.
                if (Interlocked.CompareExchange(
                        ref firstInstanceCreated,
                        1,
                        0
                    ) == 0)
                {
                    pipeOptions |= PipeOptions.FirstPipeInstance;
                }
                // MaxAllowedServerInstances lets Kestrel keep several concurrent instances under
                // one name. Buffer sizes of 0 leave sizing to the OS, and
                // HandleInheritability.None keeps child processes from inheriting the handle.
                return NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    pipeOptions,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity: security,
                    inheritability: HandleInheritability.None
                );
            };
        });
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    internal static void ConfigureUnixDomainSocket(
        WebApplicationBuilder builder,
        ChannelEndpointDescriptor endpoint,
        ExecutorTransportState transportState)
    {
        // The runtime check backs up the UnsupportedOSPlatform attribute, so a Windows call throws
        // before any argument is examined.
        if (OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Unix-domain sockets are not used by Executor on Windows."
            );
        }
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(transportState);
        // The descriptor kind is rechecked here, so this method refuses a mismatched descriptor
        // whatever its caller checked.
        if (endpoint.Kind != ChannelTransportKind.UnixDomainSocket)
        {
            throw new InvalidOperationException(
                "Executor IPC transport does not match this platform."
            );
        }
        var socketPath = endpoint.Address;
        // The first validation runs while the builder is configured, so a wrong directory or a
        // leftover path aborts startup before the host is built.
        ValidateUnixEndpointBeforeBind(endpoint);
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Configure(
                new ConfigurationBuilder().Build(),
                reloadOnChange: false
            );
            // NorvaNo's supervisor-issued ordinal is the per-launch identity;
            // the endpoint proves the trusted same-user channel.
            options.ListenUnixSocket(socketPath, listen => listen.Protocols = HttpProtocols.Http1);
        });
        // The bind callback is replaced so that permissions are set and verified on the socket
        // node right after bind, before Kestrel gets the socket.
        builder.WebHost.UseSockets(options =>
        {
            options.MaxReadBufferSize = 64 * 1024;
            options.MaxWriteBufferSize = 64 * 1024;
            options.CreateBoundListenSocket = listenEndpoint =>
                CreateBoundUnixSocket(listenEndpoint, endpoint, transportState);
        });
    }

    /// <summary>
    /// Kestrel invokes this callback for the listen endpoint. It revalidates, binds, restricts the
    /// node to owner read and write, confirms it is still the same socket, and records its identity
    /// before returning the socket.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static Socket CreateBoundUnixSocket(
        EndPoint listenEndpoint,
        ChannelEndpointDescriptor descriptor,
        ExecutorTransportState transportState)
    {
        var socketPath = descriptor.Address;
        // Any endpoint type other than UnixDomainSocketEndPoint, or one whose string form differs
        // ordinally from the descriptor address, is refused.
        if (listenEndpoint is not UnixDomainSocketEndPoint endpoint
            || !string.Equals(endpoint.ToString(), socketPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Unexpected Executor Unix-domain-socket endpoint."
            );
        }
        // Checked again just before bind, because the directory or the path may have changed since
        // the builder was configured.
        ValidateUnixEndpointBeforeBind(descriptor);
        Socket? created = null;
        try
        {
            // Bind creates the socket node at socketPath; from here on, any failure disposes this
            // socket in the catch block.
            created = SocketTransportOptions.CreateDefaultBoundListenSocket(endpoint);
            // The identity is captured right after bind, so the read after chmod can prove it
            // changed this same node and not a replacement.
            var createdIdentity = UnixFileIdentityReader.ReadPath(socketPath);
            if (!createdIdentity.IsSocket)
            {
                throw new IOException("Executor bind did not create a Unix socket node.");
            }
            // Mode 0600 gives owner read and write only; connecting to a Unix socket needs write
            // permission on the node.
            var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            File.SetUnixFileMode(socketPath, mode);
            var boundIdentity = UnixFileIdentityReader.ReadPath(socketPath);
            // The mode must match exactly, so an extra bit such as group read fails, as does a
            // changed node or a node that is not a socket.
            if (!createdIdentity.IsSameObject(boundIdentity)
                || !boundIdentity.IsSocket
                || boundIdentity.Permissions != mode)
            {
                throw new UnauthorizedAccessException(
                    "Executor socket permissions are not owner-only."
                );
            }

            // Recorded only after every check passes; a second recording throws here, and the
            // catch block disposes the socket.
            transportState.RecordBoundUnixSocket(boundIdentity);
            return created;
        }
        catch
        {
            // The socket is disposed only if it had been created, and the original exception is
            // rethrown unchanged.
            created?.Dispose();
            throw;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static PipeSecurity CreateCurrentUserPipeSecurity()
    {
        // Query access is enough to read the token's user SID.
        using var current = WindowsIdentity.GetCurrent(
            TokenAccessLevels.Query
        );
        var user = current.User
            ?? throw new InvalidOperationException(
                "Unable to resolve the current Windows user SID."
            );
        var security = new PipeSecurity();
        // Do not inherit entries from the parent; the only allow rule names
        // the current user.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // The owner is set to the same SID that the allow rule names.
        security.SetOwner(user);
        security.AddAccessRule(new PipeAccessRule(
            user,
            PipeAccessRights.FullControl,
            AccessControlType.Allow
        ));

        // Explicitly deny network logons so remote clients cannot open the
        // pipe; Windows denies other principals by default.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny
        ));
        return security;
    }

    private static void ValidatePipeName(string pipeName)
    {
        // Example: a name made of the norvano-executor- prefix plus a suffix passes. A blank name,
        // one over 200 characters, one containing a slash or backslash, or one without that exact
        // prefix throws.
        if (string.IsNullOrWhiteSpace(pipeName)
            || pipeName.Length > 200
            || pipeName.Contains('\\')
            || pipeName.Contains('/')
            || !pipeName.StartsWith(
                   "norvano-executor-",
                   StringComparison.Ordinal
               ))
        {
            throw new InvalidOperationException(
                "Invalid Executor named-pipe descriptor."
            );
        }
    }

    /// <summary>
    /// This shared pre-bind check runs both while configuring and inside the bind callback. It only
    /// reads metadata and never creates, repairs or deletes anything.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static void ValidateUnixEndpointBeforeBind(ChannelEndpointDescriptor endpoint)
    {
        var socketPath = endpoint.Address;
        // Bootstrap validation rejects relative, traversing, and non-canonical
        // forms; never repair them here by changing directory semantics.
        if (string.IsNullOrWhiteSpace(socketPath) || !Path.IsPathFullyQualified(socketPath))
        {
            throw new InvalidOperationException("Invalid Executor Unix-domain-socket descriptor.");
        }
        // The runtime directory is compared by native (dev,inode) identity,
        // never by pathname. We do not test reachability and never delete an
        // existing endpoint.
        var directory = Path.GetDirectoryName(socketPath)
            ?? throw new InvalidOperationException("Executor socket has no runtime directory.");
        // The expected identity comes from the descriptor; if it is missing, the check fails
        // instead of falling back to a path comparison.
        var expectedRuntimeIdentity = endpoint.RuntimeDirectoryIdentity ?? throw new InvalidOperationException("Executor runtime directory identity is missing.");
        var runtimeIdentity = UnixFileIdentityReader.ReadPath(directory);
        // Mode 0700 exactly: owner read, write and execute, with no group or other bits.
        var expectedRuntimeMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        if (!runtimeIdentity.IsDirectory || runtimeIdentity.IsSymbolicLink
            || !runtimeIdentity.IsSameObject(expectedRuntimeIdentity)
            || runtimeIdentity.Permissions != expectedRuntimeMode)
        {
            throw new UnauthorizedAccessException("Executor runtime directory permissions are not owner-only.");
        }
        // File.Exists is false for a dangling symlink, so IsSymbolicLink also catches a link whose
        // target does not exist.
        if (File.Exists(socketPath) || Directory.Exists(socketPath) || IsSymbolicLink(socketPath))
        {
            throw new IOException("Executor socket endpoint already exists.");
        }
    }

    private static bool IsSymbolicLink(string path)
    {
        try
        {
            // LinkTarget is non-null only for a link, including a dangling one.
            return new FileInfo(path).LinkTarget is not null;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }
}

/// <summary>
/// Holds the single bound socket identity under a lock; the same instance is handed to the bind
/// callback and registered for dependency injection.
/// </summary>
internal sealed class ExecutorTransportState
{
    private readonly Lock _gate = new();
    private UnixFileIdentity? _boundUnixSocket;

    public void RecordBoundUnixSocket(UnixFileIdentity identity)
    {
        // Validated before the lock is taken, so a non-socket identity never reaches the field.
        if (!identity.IsSocket)
        {
            throw new ArgumentException(
                "The bound endpoint identity must be a Unix socket.",
                nameof(identity)
            );
        }
        lock (_gate)
        {
            // Write-once: a second recording throws instead of overwriting, so the stored identity
            // is always from the first bind.
            if (_boundUnixSocket is not null)
            {
                throw new InvalidOperationException(
                    "The Executor endpoint was bound more than once."
                );
            }
            _boundUnixSocket = identity;
        }
    }

    /// <summary>
    /// Returns null until a Unix bind has been recorded; the named-pipe path never records one.
    /// </summary>
    public UnixFileIdentity? GetBoundUnixSocket()
    {
        lock (_gate)
        {
            return _boundUnixSocket;
        }
    }
}
