/*
 * Starts the gateway only when a supervisor pipes a private channel bootstrap on stdin. It reads
 * that bootstrap and builds the supervisor health endpoint and the executor channel from it,
 * attaches to the supervisor, then disposes the bootstrap before any hosting code runs. It then
 * builds one shared GatewayOptions from the data directory, configuration and local stores, and
 * sets up a loopback listener plus an HTTPS listener in server mode. It registers the services,
 * migrates both SQLite databases, seeds Identity users, reloads caches and maps the pipeline. It
 * then runs until the host stops or the supervisor process exits. Bootstrap or attach failures
 * return 2, and a normal stop returns 0.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.Bootstrap.Core.Tuning;
using NorvaNo.Common.Time;
using NorvaNo.ExecutorChannel;
using NorvaNo.GatewayServer.Approvals;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;
using NorvaNo.GatewayServer.Chat;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Cost.Failover;
using NorvaNo.GatewayServer.Cost.Heartbeat;
using NorvaNo.GatewayServer.Cost.HermesAuxModels;
using NorvaNo.GatewayServer.Cost.HermesContextHygiene;
using NorvaNo.GatewayServer.Cost.HermesFailover;
using NorvaNo.GatewayServer.Cost.HermesLocalFastPath;
using NorvaNo.GatewayServer.Cost.Hygiene;
using NorvaNo.GatewayServer.Cost.PromptCache;
using NorvaNo.GatewayServer.Cost.Routing;
using NorvaNo.GatewayServer.Cost.Savings;
using NorvaNo.GatewayServer.Cost;
using NorvaNo.GatewayServer.Decisioning;
using NorvaNo.GatewayServer.ExecutorChannel;
using NorvaNo.GatewayServer.Integrations;
using NorvaNo.GatewayServer.LocalModels;
using NorvaNo.GatewayServer.Mcp;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;
using NorvaNo.GatewayServer.OpenClaw;
using NorvaNo.GatewayServer.Persistence;
using NorvaNo.GatewayServer.Status;
using NorvaNo.GatewayServer.Support;
using NorvaNo.Logging;

namespace NorvaNo.GatewayServer;

public class Program
{
    /// <summary>
    /// Only the bootstrap read and the supervisor attach are guarded; any exception from
    /// configuration, migration or hosting propagates out of Main instead of becoming an exit code.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // The supervisor (GatewayLauncher) hands the private channel bootstrap over on stdin.
        if (!Console.IsInputRedirected)
        {
            Console.Error.WriteLine("NorvaNo Gateway requires a private supervisor bootstrap. Start NorvaNo through TrayAgent.");
            return 2;
        }

        // Declared outside the try so it is definitely assigned afterwards; the catch always
        // returns, so the only way past the try is a successful read.
        ChannelBootstrapDocument bootstrap;
        try
        {
            // The stdin stream is disposed when the try block ends, after ReadAsync has read the
            // Gateway-role bootstrap without a cancellation token.
            await using var input = Console.OpenStandardInput();
            bootstrap = await ChannelBootstrapCodec.ReadAsync(input, ChannelRole.Gateway, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or OperationCanceledException)
        {
            // Only InvalidDataException, IOException and OperationCanceledException are mapped to
            // exit code 2; any other exception from ReadAsync escapes Main.
            Console.Error.WriteLine("NorvaNo Gateway received an invalid private bootstrap. Start NorvaNo through TrayAgent.");
            return 2;
        }

        // The using covers the early return when attaching fails; on success the bootstrap is
        // disposed explicitly further down, before the host is built.
        using var bootstrapOwner = bootstrap;
        // Constructed while the bootstrap is still alive; the endpoint is mapped later at
        // SupervisorHealthEndpoint.Route and disposed when Main returns.
        using var supervisorHealth = new SupervisorHealthEndpoint(bootstrap);
        // This one instance is registered as a singleton and also feeds the transport and message
        // handler of the "Executor" HttpClient.
        using var executorChannel = new GatewayExecutorChannel(bootstrap);
        // Copied out before the bootstrap is disposed; it sets the loopback listener's port and
        // the GatewayUrl.
        int gatewayPort = bootstrap.GatewayPort;
        SupervisorProcessLifetime supervisor;
        try
        {
            // If this throws InvalidDataException, the using declarations above dispose the
            // executor channel, health endpoint and bootstrap as Main returns 2.
            supervisor = SupervisorProcessLifetime.Attach(bootstrap.Supervisor);
        }
        catch (InvalidDataException)
        {
            Console.Error.WriteLine("NorvaNo Gateway could not attach to its authenticated supervisor. Start NorvaNo through TrayAgent.");
            return 2;
        }

        // Disposed when Main returns, which is after the finally block has awaited the supervisor
        // watch task.
        using var supervisorOwner = supervisor;
        // The health endpoint and the executor channel copied their keys; nothing else keeps the bootstrap.
        bootstrapOwner.Dispose();

        // ContentRootPath is the executable's folder, so the content root and the default wwwroot
        // for static files do not depend on the working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        OpenClawMcpBridgeConfig.TrySetInstallDirectoryHintFromProcess();
        string dataDirectory = OpenClawService.GetNorvaNoDataDirectory();
        // A no-op when the folder already exists; the file log and both SQLite databases below
        // need it in place.
        Directory.CreateDirectory(dataDirectory);
        builder.Logging.AddNorvaNoFileLog("gatewayserver", dataDirectory);

        // One shared options instance: the stores write the allowlist and workspace caches into it
        // and every IOptions/IOptionsMonitor reader sees the same object.
        var gatewayOptions = new GatewayOptions
        {
            DataDirectory = dataDirectory,
            GatewayUrl = $"http://localhost:{gatewayPort}",
        };
        // The agents come from the setup's active-agent file, as the supervisor's boot plan reads them;
        // a --Gateway:* setting still overrides.
        var gatewaySection = builder.Configuration.GetSection("Gateway");
        // Bind runs after DataDirectory and GatewayUrl are set, so matching Gateway:* keys replace
        // them; the local dataDirectory variable used for logs, databases and the certificate
        // stays unchanged.
        gatewaySection.Bind(gatewayOptions);
        // Exists() is true only when the section has a value or children, so the active-agent file
        // is read only when no Gateway:ActiveAgent setting was given.
        if (!gatewaySection.GetSection(nameof(GatewayOptions.ActiveAgent)).Exists()) gatewayOptions.ActiveAgent = ActiveAgentStore.Read(dataDirectory);
        if (!gatewaySection.GetSection(nameof(GatewayOptions.InstalledAgents)).Exists()) gatewayOptions.InstalledAgents = ActiveAgentStore.ReadInstalled(dataDirectory);
        // The ??= consults the secret store only when binding left AdminKey null.
        gatewayOptions.AdminKey ??= AdminKeySecretStore.Ensure(
            dataDirectory,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
            (exe, arguments) => OpenClawMcpBridgeConfig.RunSecretStoreCommand(exe, arguments)).AdminKey;
        // Registering the same object as itself, as IOptions and as IOptionsMonitor means later
        // changes made on it are seen by all three kinds of consumer.
        builder.Services.AddSingleton(gatewayOptions);
        builder.Services.AddSingleton<IOptions<GatewayOptions>>(Options.Create(gatewayOptions));
        builder.Services.AddSingleton<IOptionsMonitor<GatewayOptions>>(new StaticOptionsMonitor<GatewayOptions>(gatewayOptions));

        // Read once at startup; the Kestrel listeners below are fixed from this snapshot.
        var networkMode = NetworkModeFile.Read(dataDirectory);
        var networkModeState = new NetworkModeState
        {
            ServerModeActive = networkMode.Mode == GatewayNetworkMode.Server,
            PublicPort = networkMode.PublicPort,
        };
        builder.Services.AddSingleton(networkModeState);

        // An empty URL list, so the endpoints come only from the Listen calls below.
        builder.WebHost.UseUrls();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // The loopback listener always exists and serves plain HTTP on the bootstrap port.
            kestrel.Listen(IPAddress.Loopback, gatewayPort);
            if (networkModeState.ServerModeActive)
            {
                var bindAddress = IPAddress.Parse(builder.Configuration["Gateway:PublicBindAddress"] ?? IPAddress.Any.ToString());
                // Only in server mode: HTTPS on the public port, with a certificate loaded from
                // the data folder or created there on first use.
                kestrel.Listen(bindAddress, networkModeState.PublicPort, listen => listen.UseHttps(LoadOrCreateCertificate(dataDirectory)));
            }
        });

        // Database: SQLite in the data folder, pragmas on every connection, migrated below.
        SqliteProviderBootstrap.EnsureInitialized();
        var databasePath = Path.Combine(dataDirectory, "gateway.db");
        builder.Services.AddDbContext<GatewayDbContext>(db => db
            .UseSqlite($"Data Source={databasePath}")
            .AddInterceptors(new SqlitePragmaInterceptor()));
        builder.Services.AddDbContext<GatewayIdentityDbContext>(db => db
            .UseSqlite($"Data Source={Path.Combine(dataDirectory, "identity.db")}")
            .AddInterceptors(new SqlitePragmaInterceptor()));
        builder.Services.AddIdentityCore<IdentityUser>(identity =>
            {
                // Lockout applies to new users as well: five failed sign-in attempts in a row lock
                // the account for 15 minutes.
                identity.Lockout.AllowedForNewUsers = true;
                identity.Lockout.MaxFailedAccessAttempts = 5;
                identity.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            })
            .AddEntityFrameworkStores<GatewayIdentityDbContext>()
            .AddDefaultTokenProviders();

        builder.Services.AddSingleton<IClock, NorvaNo.Common.Time.SystemClock>();
        builder.Services.AddSingleton(_ => new LocalSessionTokenService());
        builder.Services.AddSingleton(_ => new LocalSessionBootstrapTickets());
        builder.Services.AddSingleton(_ => new NonceReplayGuard());
        builder.Services.AddScoped<AuditSink>();
        builder.Services.AddScoped<SelfCheckService>();
        builder.Services.AddSingleton<NetworkPolicyStore>();
        builder.Services.AddSingleton<WorkspaceStore>();
        builder.Services.AddSingleton<ExecGrantStore>();
        builder.Services.AddSingleton<SecurityPostureStore>();
        builder.Services.AddSingleton<SupportBundleJobs>();
        builder.Services.AddSingleton<SupportBundleAssembler>();
        builder.Services.AddHostedService<McpBridgeAgentSeeder>();
        builder.Services.AddHostedService<McpProxyAdminKeySeeder>();

        // OpenClaw control plane, agent configuration and model roles: one control-plane
        // client behind both its class and its interface, kept connected by its service.
        builder.Services.AddSingleton<OpenClawControlPlaneClient>();
        // Forwarding to the concrete registration keeps a single client; a second AddSingleton
        // with its own type would create another, separate instance.
        builder.Services.AddSingleton<IOpenClawControlPlaneClient>(sp => sp.GetRequiredService<OpenClawControlPlaneClient>());
        builder.Services.AddHostedService<OpenClawControlPlaneConnectionService>();
        builder.Services.AddSingleton<IOpenClawSchemaRefreshTrigger, OpenClawSchemaRefresher>();
        // Model roles: the Hermes tuners behind the fallback, background and sub-agent roles.
        builder.Services.AddSingleton<HermesFailoverTuner>();
        builder.Services.AddSingleton<HermesAuxModelTuner>();
        builder.Services.AddSingleton<HermesLocalFastPathTuner>();

        // Local models (Ollama): detection, supervision, one background job at a time, and the
        // "Ollama" client, whose streamed /api/pull must not be cut off at the default 100 s.
        var ollamaDetector = new OllamaDetector(dataDirectory);
        // The settings delegate blocks on the async store read each time it is called and falls
        // back to default ServerResourceSettings when there is no stored recommendation.
        var ollamaSupervisor = new OllamaSupervisor(dataDirectory, ollamaDetector.DetectAsync,
            () => LocalFastPathStore.ReadAsync(CancellationToken.None).GetAwaiter().GetResult()?.Recommendation?.ServerSettings ?? new ServerResourceSettings());
        var hardwareProfiler = new HardwareProfiler();
        builder.Services.AddSingleton(ollamaDetector);
        builder.Services.AddSingleton(ollamaSupervisor);
        builder.Services.AddSingleton(hardwareProfiler);
        builder.Services.AddSingleton<OllamaJobRunner>();
        // Each call of the factory builds a new OllamaInstaller that shares the singleton
        // detector, supervisor and profiler.
        builder.Services.AddSingleton<Func<OllamaInstaller>>(() => new OllamaInstaller(dataDirectory, ollamaDetector, ollamaSupervisor, hardwareProfiler));
        builder.Services.AddHttpClient("Ollama", client =>
        {
            client.BaseAddress = new Uri(OllamaSupervisor.BaseUrl);
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddSingleton<ILocalFastPathStateProvider, LocalFastPathStateProvider>();
        // The enricher is built on first resolve from the fast-path state provider, the Ollama
        // supervisor created above and the HttpClient factory.
        builder.Services.AddSingleton(sp => LocalModelInventoryEnricher.Create(
            sp.GetRequiredService<ILocalFastPathStateProvider>(), ollamaSupervisor, sp.GetRequiredService<IHttpClientFactory>()));

        // Cost: usage collectors (singletons that are also the hosted services, so
        // RequestRefreshAsync reaches the running instance), pricing, the cost queries and the
        // Hermes tuning settings stores.
        builder.Services.AddSingleton<PricingResolver>();
        builder.Services.AddSingleton<SavingsCalculator>();
        builder.Services.AddSingleton<CostSettingsStore>();
        builder.Services.AddSingleton<CollectorStatus>();
        builder.Services.AddSingleton<HermesCollectorStatus>();
        builder.Services.AddSingleton<HygieneStateStore>();
        builder.Services.AddSingleton<HeartbeatStateStore>();
        builder.Services.AddSingleton<HermesAuxModelsSettingsStore>();
        builder.Services.AddSingleton<HermesContextHygieneSettingsStore>();
        builder.Services.AddSingleton<HermesFailoverSettingsStore>();
        builder.Services.AddSingleton<HermesLocalFastPathSettingsStore>();
        builder.Services.AddSingleton<HermesAuxLocalOptionsProvider>();
        builder.Services.AddSingleton<FallbackChainCostOrderer>();
        builder.Services.AddSingleton<IAgentVersionProvider, AgentVersionProvider>();
        builder.Services.AddSingleton<IHermesUsageSource, HermesUsageSource>();
        builder.Services.AddSingleton<UsageCollectorService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UsageCollectorService>());
        builder.Services.AddSingleton<HermesUsageCollector>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<HermesUsageCollector>());
        builder.Services.AddScoped<CostQueryService>();
        builder.Services.AddSingleton<HeartbeatCollapseSettingsStore>();
        builder.Services.AddSingleton<PromptCacheSettingsStore>();
        builder.Services.AddSingleton<CachePlanService>();
        builder.Services.AddSingleton<FailoverCollectorStatus>();
        builder.Services.AddSingleton<TierRoutingSettingsStore>();
        builder.Services.AddSingleton<RoutingStateStore>();
        builder.Services.AddSingleton<RoutingChainResolver>();
        builder.Services.AddSingleton<TierRoutingControlLoop>();
        // Same forwarding pattern as the collectors: the hosted loop is the singleton other
        // services resolve.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TierRoutingControlLoop>());

        // No default scheme is set; every policy below names the schemes it accepts.
        builder.Services.AddAuthentication()
            .AddScheme<AuthenticationSchemeOptions, AgentAuthHandler>(AuthSchemes.Agent, null)
            .AddScheme<AuthenticationSchemeOptions, AdminAuthHandler>(AuthSchemes.Admin, null)
            .AddScheme<LocalSessionOptions, LocalSessionHandler>(AuthSchemes.LocalSession, null)
            .AddScheme<AuthenticationSchemeOptions, McpBridgeAuthHandler>(AuthSchemes.McpBridge, null)
            .AddCookie(AuthSchemes.ServerSession, cookie =>
            {
                cookie.Cookie.Name = ServerSessionDefaults.CookieName;
                cookie.Cookie.HttpOnly = true;
                // Strict SameSite keeps the cookie off cross-site requests; SameAsRequest marks it
                // Secure on the HTTPS listener but not on loopback HTTP.
                cookie.Cookie.SameSite = SameSiteMode.Strict;
                cookie.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                // Sessions last eight hours and, with sliding expiration, are renewed while they
                // are in use.
                cookie.ExpireTimeSpan = TimeSpan.FromHours(8);
                cookie.SlidingExpiration = true;
                cookie.Events.OnValidatePrincipal = ServerSessionDefaults.ValidatePrincipalAsync;
                // API callers get bare 401 and 403 status codes instead of the cookie handler's
                // default redirect to a login or access-denied page.
                cookie.Events.OnRedirectToLogin = context => { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
                cookie.Events.OnRedirectToAccessDenied = context => { context.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
            });
        builder.Services.AddAuthorization(authorization =>
        {
            authorization.AddPolicy(AuthPolicies.AgentRequired, p => p.AddAuthenticationSchemes(AuthSchemes.Agent).RequireAuthenticatedUser());
            authorization.AddPolicy(AuthPolicies.AdminRequired, p => p.AddAuthenticationSchemes(AuthSchemes.Admin).RequireAuthenticatedUser());
            // A request passes when any one of the three schemes authenticates it.
            authorization.AddPolicy(AuthPolicies.AdminOrLocalSession, p => p
                .AddAuthenticationSchemes(AuthSchemes.Admin, AuthSchemes.LocalSession, AuthSchemes.ServerSession)
                .RequireAuthenticatedUser());
            authorization.AddPolicy(AuthPolicies.LocalSessionRecovery, p => p.AddAuthenticationSchemes(AuthSchemes.LocalSession).RequireAuthenticatedUser());
            authorization.AddPolicy(AuthPolicies.McpBridgeRequired, p => p.AddAuthenticationSchemes(AuthSchemes.McpBridge).RequireAuthenticatedUser());
        });
        builder.Services.AddRateLimiter(limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Fixed windows per remote IP: for example, the 11th server-auth request from one
            // address within a minute gets 429; requests without a remote address share the
            // "unknown" partition.
            limiter.AddPolicy(RateLimitPolicies.ServerAuth, context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
            // Log uploads get 60 requests per minute per address, with the same partitioning.
            limiter.AddPolicy(RateLimitPolicies.ClientLogs, context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1) }));
        });
        // Tools: governed tool requests, the executor channel, approvals, executor audit receipts, host integrity.
        builder.Services.AddSingleton(executorChannel);
        // The connection goes through the transport that CreateTransport builds from the channel
        // endpoint, and an ExecutorChannelHandler wraps it in each handler chain the factory
        // creates.
        builder.Services.AddHttpClient("Executor", client => client.BaseAddress = new Uri("http://localhost"))
            .ConfigurePrimaryHttpMessageHandler(() => ExecutorChannelHandler.CreateTransport(executorChannel.Endpoint))
            .AddHttpMessageHandler(() => new ExecutorChannelHandler(executorChannel));
        builder.Services.AddSingleton<IExecutorClient, ExecutorClient>();
        builder.Services.AddSingleton<ApprovalWaitRegistry>();
        builder.Services.AddScoped<ApprovalStore>();
        builder.Services.AddScoped<ToolRequestPipeline>();
        builder.Services.AddSingleton<HostIntegrityClient>();
        // Forwards to the concrete registration, so the controller's Record and the trust-score
        // readers share one instance and its latest report.
        builder.Services.AddSingleton<IHostIntegrityClient>(services => services.GetRequiredService<HostIntegrityClient>());
        builder.Services.AddHostedService<ApprovalExpirySweep>();
        // Exposes GatewayMcpTools over HTTP; it is mapped at /mcp below with the bridge policy and
        // the loopback filter.
        builder.Services.AddMcpServer().WithHttpTransport().WithTools<GatewayMcpTools>();

        // Chat: sessions and messages, OpenClaw (WebSocket) and Hermes (runs API) replies, approvals in the chat.
        gatewayOptions.HermesApiKey ??= OpenClawMcpBridgeConfig.ReadHermesApiKey();
        builder.Services.AddHttpClient("Hermes");
        builder.Services.AddSingleton<PendingActionBroadcaster>();
        builder.Services.AddSingleton<ChatDiagnosticsService>();
        builder.Services.AddSingleton<OpenClawChatConnection>();
        builder.Services.AddHostedService<OpenClawChatConnectionService>();
        builder.Services.AddSingleton<OpenClawSessionBinder>();
        builder.Services.AddSingleton<OpenClawWsChatClient>();
        builder.Services.AddSingleton<HermesRunsApi>();
        builder.Services.AddSingleton<HermesSessionBinder>();
        builder.Services.AddSingleton<HermesApprovalCoordinator>();
        builder.Services.AddSingleton<HermesChatClient>();
        builder.Services.AddSingleton<HermesToolsService>();
        builder.Services.AddSingleton<IAgentChatClientResolver, AgentChatClientResolver>();
        builder.Services.AddScoped<IChatSessionService, ChatSessionService>();
        builder.Services.AddScoped<ChatFileStorageService>();
        builder.Services.AddScoped<OpenClawChatAdminService>();
        builder.Services.AddScoped<IAgentRuntimeGate, AgentRuntimeGate>();
        builder.Services.AddHostedService<ChatFileCleanupService>();

        builder.Services.AddControllers();

        // After Build the service collection is fixed; everything below configures the pipeline or
        // runs startup work.
        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            // Migrate applies pending gateway migrations; EnsureCreated creates the Identity
            // schema only when identity.db has none and never alters an existing one.
            scope.ServiceProvider.GetRequiredService<GatewayDbContext>().Database.Migrate();
            scope.ServiceProvider.GetRequiredService<GatewayIdentityDbContext>().Database.EnsureCreated();
            // The seed import runs after the Identity schema exists and completes before any
            // request is served.
            await IdentitySeedImporter.ImportAsync(
                scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>(),
                dataDirectory,
                app.Logger).ConfigureAwait(false);
        }

        // Both caches are reloaded from storage before RunAsync, so the first requests see stored
        // state.
        app.Services.GetRequiredService<NetworkPolicyStore>().RehydrateCache();
        app.Services.GetRequiredService<WorkspaceStore>().RehydrateCache();

        // UseDefaultFiles must precede UseStaticFiles so that a directory request is rewritten to
        // its index file before static files are served.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        // Routing runs before the guard, rate limiter and auth middleware so they can see the
        // selected endpoint; authentication must precede authorization.
        app.UseRouting();
        app.UsePublicBindingSurfaceGuard();
        app.UseRateLimiter();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        // MCP over HTTP at the path NorvaNo.Bootstrap.Core writes into the agents' configs: bridge Bearer token, loopback only.
        app.MapMcp("/mcp")
            .RequireAuthorization(AuthPolicies.McpBridgeRequired)
            .AddEndpointFilter(async (context, next) => LoopbackGuard.EnforceLoopback(context.HttpContext) ?? await next(context));
        // No authorization requirement is attached to this liveness probe.
        app.MapGet("/healthz", () => Results.Ok(new { status = "healthy" }));
        app.MapGet(SupervisorHealthEndpoint.Route, supervisorHealth.HandleAsync);
        // Any /admin path that matches no other endpoint serves index.html.
        app.MapFallbackToFile("/admin/{**path}", "index.html");

        // The watcher starts before RunAsync; when the supervisor exits it calls StopApplication,
        // which makes RunAsync return.
        using var supervisorWatchCancellation = new CancellationTokenSource();
        var supervisorWatch = StopWhenSupervisorExitsAsync(supervisor, app.Lifetime, supervisorWatchCancellation.Token);
        try
        {
            await app.RunAsync().ConfigureAwait(false);
        }
        finally
        {
            // Cancels the watcher when the host stopped for another reason; the cancellation
            // exception is expected and swallowed, while any other exception from the watcher
            // propagates.
            supervisorWatchCancellation.Cancel();
            try { await supervisorWatch.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        return 0;
    }

    /// <summary>
    /// Links the host's life to the supervisor process: no supervisor, no gateway.
    /// </summary>
    private static async Task StopWhenSupervisorExitsAsync(
        SupervisorProcessLifetime supervisor,
        IHostApplicationLifetime lifetime,
        CancellationToken cancellationToken)
    {
        await supervisor.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // Reached only when the wait completes without throwing.
        lifetime.StopApplication();
    }

    /// <summary>
    /// The public listener's self-signed certificate, kept owner-only in
    /// &lt;data&gt;/config/gateway-https.pfx so remote browsers can trust it once.
    /// </summary>
    private static X509Certificate2 LoadOrCreateCertificate(string dataDirectory)
    {
        // The certificate lives under the data directory's config folder and is created there on
        // first server-mode start.
        var path = Path.Combine(dataDirectory, "config", "gateway-https.pfx");
        if (File.Exists(path))
        {
            // An existing file is reused as is, without checks on expiry or host name, and loaded
            // without a password because it is written without one.
            return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }

        // A 2048-bit RSA key, disposed when the method returns; the certificate written to disk
        // carries its own copy.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=NorvaNo Gateway", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The OID is the TLS server-authentication extended key usage, marked non-critical.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var san = new SubjectAlternativeNameBuilder();
        // The subject alternative names are the machine's host name and localhost; no IP address
        // entries are added.
        san.AddDnsName(Dns.GetHostName());
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        // Valid from one day in the past, which tolerates small clock differences, for five years.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The certificate and its private key are exported as PKCS#12 without a password.
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12));
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the file is limited to owner read and write (0600); on Windows its default
            // permissions are kept.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // The certificate returned is reloaded from the file just written, and the in-memory one
        // is disposed.
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }
}
