/*
 * Starts the Executor process. It accepts its bootstrap only through redirected standard input,
 * attaches to the supervisor named in that bootstrap, and builds a slim ASP.NET Core host that
 * listens only on the IPC endpoint the bootstrap describes. Bootstrap-read and supervisor-attach
 * failures return exit code 2 with a message naming TrayAgent; a normal run returns 0. The channel
 * state, transport state and rejection log gate are singletons shared with request handling. A
 * background task stops the host when the supervisor exits.
 */
using NorvaNo.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

public class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Supervisor handoff MUST use a private inherited anonymous pipe. Refuse
        // ordinary console launches before reading or mutating anything.
        if (!Console.IsInputRedirected)
        {
            Console.Error.WriteLine(
                "NorvaNo Executor requires a private supervisor bootstrap. "
                    + "Start NorvaNo through TrayAgent."
            );
            return 2;
        }
        ChannelBootstrapDocument bootstrap;
        try
        {
            // Standard input is disposed as soon as the bootstrap has been decoded for the
            // Executor role.
            await using var input = Console.OpenStandardInput();
            bootstrap = await ChannelBootstrapCodec.ReadAsync(
                input,
                ChannelRole.Executor,
                CancellationToken.None
            ).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is InvalidDataException
            or IOException
            or OperationCanceledException)
        {
            // Only decode, I/O and cancellation failures become exit code 2; any other exception
            // propagates out of Main.
            Console.Error.WriteLine(
                "NorvaNo Executor received an invalid private bootstrap. "
                    + "Start NorvaNo through TrayAgent."
            );
            return 2;
        }

        // The using keeps the bootstrap disposed on the early return below; the explicit Dispose
        // after the channel is built releases it sooner.
        using var bootstrapOwner = bootstrap;
        SupervisorProcessLifetime lifetime;
        try
        {
            // Only InvalidDataException maps to exit code 2 here; other attach failures propagate.
            lifetime = SupervisorProcessLifetime.Attach(bootstrap.Supervisor);
        }
        catch (InvalidDataException)
        {
            Console.Error.WriteLine(
                "NorvaNo Executor could not attach to its authenticated supervisor. "
                    + "Start NorvaNo through TrayAgent."
            );
            return 2;
        }
        using var lifetimeOwner = lifetime;
        // Built while the bootstrap is still open; moving this after the Dispose below would hand
        // it a disposed document.
        using var channel = new ExecutorChannelState(
            bootstrap,
            null
        );
        // The state copies everything it needs; the bootstrap owner closes
        // here rather than living for the host lifetime.
        bootstrapOwner.Dispose();
        // One instance reaches both the Unix bind callback and dependency injection, so readers
        // see the identity that the bind recorded.
        var transportState = new ExecutorTransportState();
        var builder = WebApplication.CreateSlimBuilder(args);
        // The configuration indexer yields null when NorvaNo:DataDirectory is unset, and that
        // value is passed on unchanged.
        builder.Logging.AddNorvaNoFileLog("executor", builder.Configuration["NorvaNo:DataDirectory"]);
        builder.Logging.Configure(options =>
        {
            options.ActivityTrackingOptions =
                Microsoft.Extensions.Logging.ActivityTrackingOptions.TraceId
                | Microsoft.Extensions.Logging.ActivityTrackingOptions.SpanId;
        });
        builder.Services.AddScoped<ExecutionPipeline>();
        // Uses the channel's TimeProvider, so the gate's 60-second windows follow the same clock
        // as the channel.
        builder.Services.AddSingleton(
            new PreVerificationRejectionLogGate(channel.TimeProvider));
        builder.Services.AddSingleton<ExecutorAuditClient>();
        // The interface resolves to the concrete singleton, so both service types share one
        // instance.
        builder.Services.AddSingleton<IExecutorAuditClient>(serviceProvider =>
            serviceProvider.GetRequiredService<ExecutorAuditClient>());
        builder.Services.AddSingleton<DirectRejectionAggregator>();
        // The hosted service is that same singleton, so the aggregator that callers resolve is the
        // one the host starts and stops.
        builder.Services.AddHostedService(serviceProvider =>
            serviceProvider.GetRequiredService<DirectRejectionAggregator>());
        builder.Services.AddSingleton(channel);
        builder.Services.AddSingleton(transportState);

        builder.Services.AddHttpClient("ExecutorHttp", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("User-Agent", "NorvaNo-Executor/1.0");
        }).ConfigurePrimaryHttpMessageHandler(() =>
        {
            // Redirects are not followed; a 3xx response reaches the caller as it is.
            return new HttpClientHandler
            {
                AllowAutoRedirect = false,
            };
        });

        // Calling UseUrls with no arguments adds no URL, leaving the explicit pipe or socket
        // listener as the only endpoint.
        builder.WebHost.UseUrls();
        // The platform and the descriptor kind must agree; a mismatch throws before any transport
        // is configured.
        if (OperatingSystem.IsWindows())
        {
            if (channel.Endpoint.Kind != ChannelTransportKind.NamedPipe)
            {
                throw new InvalidOperationException(
                    "Executor IPC transport does not match this platform."
                );
            }
            ExecutorTransport.ConfigureWindowsNamedPipe(builder, channel.Endpoint.Address);
        }
        else
        {
            if (channel.Endpoint.Kind != ChannelTransportKind.UnixDomainSocket)
            {
                throw new InvalidOperationException(
                    "Executor IPC transport does not match this platform."
                );
            }
            ExecutorTransport.ConfigureUnixDomainSocket(
                builder,
                channel.Endpoint,
                transportState
            );
        }
        var app = builder.Build();
        var startupLogger = app.Services
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger("NorvaNo.Executor.Startup");
        ExecutorLog.BootstrapConsumed(
            startupLogger,
            channel.Endpoint.Kind
        );
        // ApplicationStarted fires after the server is listening, so TransportBound is logged only
        // once the endpoint exists.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            ExecutorLog.TransportBound(
                startupLogger,
                channel.Endpoint.Kind
            );
            ExecutorLog.AuditClientReady(startupLogger);
        });
        app.Lifetime.ApplicationStopping.Register(() =>
            ExecutorLog.Stopping(startupLogger)
        );

        // Both endpoints are internal and authenticated.
        app.UseMiddleware<ExecutorChannelAuthenticationMiddleware>();
        // Both routes come after the authentication middleware in the pipeline.
        app.MapGet("/internal/health", ExecutorEndpoints.HandleHealthAsync);
        app.MapPost("/internal/run", ExecutorEndpoints.HandleRunAsync);

        // Cancelled in the finally block, so the watch ends when the host stops for any other
        // reason.
        using var supervisorWatchCancellation = new CancellationTokenSource();
        // Started before RunAsync and awaited only at shutdown: if the supervisor exits first,
        // StopApplication makes RunAsync return.
        var supervisorWatch = StopWhenSupervisorExitsAsync(
            lifetime,
            app.Lifetime,
            supervisorWatchCancellation.Token
        );
        try
        {
            await app.RunAsync().ConfigureAwait(false);
        }
        finally
        {
            // An orderly Executor shutdown does not own the supervisor's exit.
            supervisorWatchCancellation.Cancel();
            // Awaiting surfaces any other fault from the watch; cancellation caused by the token
            // above is expected and ignored.
            try { await supervisorWatch.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        return 0;
    }

    private static async Task StopWhenSupervisorExitsAsync(
        SupervisorProcessLifetime supervisor,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
        CancellationToken cancellationToken
    )
    {
        await supervisor.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // Runs only when the wait completes normally; a wait that ends in an exception skips
        // StopApplication.
        lifetime.StopApplication();
    }
}
