/*
 * Checks for the API key, then builds a host that logs to stderr, shares one client and serves the
 * tools over stdio until the host stops.
 */
using NorvaNo.Integrations.AgentMailBridge;
using NorvaNo.Integrations.AgentMailBridge.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

static async Task<int> RunAsync(string[] args)
{
    var apiKey = Environment.GetEnvironmentVariable("AGENTMAIL_API_KEY");
    if (string.IsNullOrWhiteSpace(apiKey))
    {
        await Console.Error.WriteLineAsync(
            "AGENTMAIL_API_KEY is not set. The AgentMail bridge requires an API key.")
            .ConfigureAwait(false);
        // Exits with code 1 before the host is built.
        return 1;
    }

    var builder = Host.CreateApplicationBuilder(args);
    builder.Logging.AddConsole(opts =>
    {
        // Trace sends every log level to stderr, so stdout carries only the stdio transport's
        // protocol messages.
        opts.LogToStandardErrorThreshold = LogLevel.Trace;
    });

    builder.Services.AddSingleton(new AgentMailClient(apiKey));

    builder.Services
        .AddMcpServer()
        .WithStdioServerTransport()
        .WithToolsFromAssembly();

    var host = builder.Build();
    await host.RunAsync().ConfigureAwait(false);
    // Reached only after the host shuts down.
    return 0;
}

return await RunAsync(args).ConfigureAwait(false);
