/*
 * Runs both uninstall plans end to end against a scratch install, data folder and HOME, with shell
 * scripts named openclaw and hermes first on PATH that append their name and arguments to
 * calls.txt. The constructor saves and then redirects HOME, PATH, HERMES_HOME and
 * NORVANO_DATA_DIR, and Dispose puts the saved values back and deletes the scratch tree. The test
 * registers the install, writes agent configs that mix the user's own entries with the ones
 * NorvaNo's writers add, and then runs the plan through UninstallEngine. With keepAgents the agent
 * configs must lose only NorvaNo's entries and no agent CLI may run; without it, each CLI's own
 * uninstall must be called and the agent folders must be gone.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Install;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Uninstall;
using NorvaNo.Tests.BootstrapCore;
using NorvaNo.Uninstaller.Services;

namespace NorvaNo.Tests.Uninstaller;

/// <summary>
/// Builds both plans and runs them through the engine over a temporary install, data folder and
/// HOME whose agent configs were written by NorvaNo.Bootstrap.Core's own writers. The agents' CLIs are scripts that
/// record their arguments.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class UninstallPlanBuilderTests : IDisposable
{
    /// <summary>
    /// These are the variables the constructor changes; a variable that was unset is saved as null,
    /// and restoring null removes it again.
    /// </summary>
    private static readonly string[] Variables = ["HOME", "PATH", "HERMES_HOME", "NORVANO_DATA_DIR"];

    private readonly string _dir = Directory.CreateTempSubdirectory("norvano-uninstall-plan-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the runner's values
    /// before any of them are overwritten.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _home;
    private readonly string _calls;

    public UninstallPlanBuilderTests()
    {
        _home = Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName;
        _calls = Path.Combine(_dir, "calls.txt");
        var bin = Directory.CreateDirectory(Path.Combine(_dir, "bin")).FullName;
        foreach (var agent in new[] { "openclaw", "hermes" })
        {
            var script = Path.Combine(bin, agent);
            // $* joins the arguments with spaces, so a call such as `hermes uninstall --full
            // --yes` becomes the line "hermes uninstall --full --yes", which is the form the
            // removeEverything branch compares.
            File.WriteAllText(script, $"#!/bin/sh\necho \"{agent} $*\" >> '{_calls}'\n");
            // Without the execute bit, the scripts could not be run when found on PATH.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        Environment.SetEnvironmentVariable("HOME", _home);
        // Unset rather than left as inherited, so the runner's own value does not reach the code
        // under test.
        Environment.SetEnvironmentVariable("HERMES_HOME", null);
        Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", Path.Combine(_dir, "data"));
        // Prepending bin makes these scripts win over any real openclaw or hermes later on PATH.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _saved["PATH"]);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_dir, recursive: true);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task KeepAgentsDetachesNorvaNoAndRemoveEverythingRunsTheAgentsOwnUninstall(bool keepAgents)
    {
        // On other systems the test returns early and so passes without checking anything.
        if (!OperatingSystem.IsLinux()) return; // The agents' CLIs are shell scripts.
        // Creating install/uninstall and taking its parent gives the install root with an
        // uninstall subfolder in one call.
        var install = Directory.CreateDirectory(Path.Combine(_dir, "install", "uninstall")).Parent!.FullName;
        File.WriteAllText(Path.Combine(install, "norvano.sh"), "#!/bin/sh\n");
        Assert.True(InstallRegistration.RegisterAfterInstall(install).ok);
        // Same parent trick: the data folder exists with a logs subfolder inside it.
        var data = Directory.CreateDirectory(Path.Combine(_dir, "data", "logs")).Parent!.FullName;
        var (openClawConfig, hermesConfig, hermesEnv) = WriteAgentConfigs();
        // Starting with no calls file lets the keepAgents branch prove that no CLI ran by checking
        // that the file still does not exist.
        File.Delete(_calls); // the config writers may ask `openclaw --version`

        var options = UninstallOptions.Parse(["--from", install, "--data-dir", data]);
        // The sweep kills every NorvaNo process on this machine, other runs' too, so it stays out.
        var steps = UninstallPlanBuilder.Build(options, keepAgents).Where(s => s.Id != "stop-processes").ToList();
        // The report holds one result per step that was run, and each one must be Done.
        var report = await UninstallEngine.RunAsync(steps, null, CancellationToken.None);

        Assert.All(report.Steps, s => Assert.Equal(UninstallStepStatus.Done, s.Result.Status));
        Assert.False(Directory.Exists(install));
        Assert.False(Directory.Exists(data));
        Assert.False(File.Exists(LinuxDesktopEntry.GetDesktopFilePath()));
        // In this branch the CLIs stay untouched, and each file must keep the user's my-files
        // server while losing every norvano entry; the .env file must shrink to the user's key
        // line alone.
        if (keepAgents)
        {
            Assert.False(File.Exists(_calls));
            Assert.DoesNotContain("norvano", File.ReadAllText(openClawConfig));
            Assert.Contains("my-files", File.ReadAllText(openClawConfig));
            Assert.DoesNotContain("norvano", File.ReadAllText(hermesConfig));
            Assert.Contains("my-files", File.ReadAllText(hermesConfig));
            Assert.Equal("OPENAI_API_KEY=mine\n", File.ReadAllText(hermesEnv));
        }
        else
        {
            // One line per CLI, openclaw before hermes, in exactly this order.
            Assert.Equal(["openclaw uninstall --all --non-interactive --yes", "hermes uninstall --full --yes"], File.ReadAllLines(_calls));
            Assert.False(Directory.Exists(Path.Combine(_home, ".openclaw")));
            Assert.False(Directory.Exists(Path.Combine(_home, ".hermes")));
        }
    }

    /// <summary>
    /// Writes each agent's config as the user had it, then lets NorvaNo's own writers add to it, so
    /// the uninstall has to separate the two. Returns the three file paths.
    /// </summary>
    private (string OpenClawConfig, string HermesConfig, string HermesEnv) WriteAgentConfigs()
    {
        var openClawConfig = Path.Combine(Directory.CreateDirectory(Path.Combine(_home, ".openclaw")).FullName, "openclaw.json");
        // The user's config already holds a my-files server and a secrets provider called norvano.
        File.WriteAllText(openClawConfig,
            """{ "mcp": { "servers": { "my-files": { "command": "files-mcp" } } }, "secrets": { "providers": { "norvano": { "source": "exec" } } } }""");
        var (added, error) = OpenClawConfigManager.AddOrUpdateOwnedMcpServer("norvano",
            new JsonObject { ["command"] = "mcp-proxy/NorvaNo.McpProxy" },
            new OpenClawConfigManager.OwnershipMarker(OpenClawConfigManager.SystemBridgeInstanceId,
                OpenClawConfigManager.SystemBridgeIntegrationId, DateTimeOffset.UtcNow, "1.0.0"),
            OpenClawInstallMode.NpmGlobal);
        // The error returned by the writer becomes the assertion message if adding failed.
        Assert.True(added, error);

        var hermes = Directory.CreateDirectory(Path.Combine(_home, ".hermes")).FullName;
        File.WriteAllText(Path.Combine(hermes, "config.yaml"), "mcp_servers:\n  my-files:\n    command: files-mcp\n");
        // The .env file holds one user key and one NorvaNo line.
        File.WriteAllText(Path.Combine(hermes, ".env"), "OPENAI_API_KEY=mine\nNORVANO_GATEWAY_URL=http://localhost:5100\n");
        Assert.True(HermesMcpConfigWriter.RegisterBridgeServer("norvano", "hermes", "agentmailbridge/bridge", "http://localhost:5100").Success);
        Assert.True(HermesMcpConfigWriter.WriteAgentLockdown().Success);
        return (openClawConfig, Path.Combine(hermes, "config.yaml"), Path.Combine(hermes, ".env"));
    }
}
