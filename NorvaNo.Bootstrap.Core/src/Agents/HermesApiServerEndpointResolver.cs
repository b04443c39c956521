/*
 * Reads Hermes' .env to report whether its API server is enabled and its port; a missing or
 * unreadable file yields disabled on the installer's default port.
 */
namespace NorvaNo.Bootstrap.Core.Agents;

using NorvaNo.Bootstrap.Core;

using System.IO;

public sealed class HermesApiServerEndpointResolver : IHermesApiServerEndpointResolver
{
    private readonly Func<HermesHome> _homeResolver;

    public HermesApiServerEndpointResolver()
        : this(() => HermesHome.Resolve())
    {
    }

    internal HermesApiServerEndpointResolver(Func<HermesHome> homeResolver)
    {
        _homeResolver = homeResolver;
    }

    public HermesApiServerEndpoint Resolve()
    {
        // Resolved outside the try, so a failure in the home lookup reaches the caller.
        HermesHome home = _homeResolver();
        int port = HermesAgentInstaller.ApiServerPort;
        bool enabled = false;
        try
        {
            if (File.Exists(home.EnvFilePath))
            {
                string[] lines = File.ReadAllLines(home.EnvFilePath);
                // Only a value equal to "true" after trimming, in any case, enables it; "1", "yes"
                // or a missing key leave it false.
                enabled = string.Equals(
                    HermesAgentInstaller.ReadEnvValue(lines, "API_SERVER_ENABLED")?.Trim(),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                // A non-numeric, zero or negative value such as "0" keeps the default port.
                if (int.TryParse(HermesAgentInstaller.ReadEnvValue(lines, "API_SERVER_PORT")?.Trim(), out int configuredPort)
                    && configuredPort > 0)
                {
                    port = configuredPort;
                }
            }
        }
        catch
        {
            // An unreadable .env leaves the defaults in place.
        }

        return new HermesApiServerEndpoint(enabled, port);
    }
}
