/*
 * Checks what configuring Hermes writes under the sandbox HOME: .env entries enabling the API
 * server on loopback, a secret-source module, a one-time patch of the secret-source registry and
 * config.yaml entries wiring the bridge and SecretStore. A second configure must find the registry
 * already patched and leave it unchanged. Direct patcher calls cover an unrecognised registry
 * shape and unpatching back to the original text.
 */
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Tests.BootstrapCore.Environment;

namespace NorvaNo.Tests.BootstrapCore.Agents;

[Collection(EnvironmentCollection.Name)]
public sealed class HermesConfigureTests
{
    /// <summary>
    /// A minimal registry with a module-level _SOURCES list and a register_source function; the
    /// appended newline is part of the exact text compared after patching and unpatching.
    /// </summary>
    private const string Registry = """
        _SOURCES = []


        def register_source(source):
            _SOURCES.append(source)
        """ + "\n";

    [Fact]
    public async Task Configure_enables_the_api_drops_the_secret_source_patches_the_registry_once_and_wires_the_bridge()
    {
        using var host = new AgentTestHost();
        var home = HermesHome.Resolve();
        // The registry file is written before configuring because configure patches an existing
        // file in place.
        Directory.CreateDirectory(Path.GetDirectoryName(home.SecretSourceRegistryPath)!);
        File.WriteAllText(home.SecretSourceRegistryPath, Registry);
        var installer = AgentInstallerFactory.Create("hermes", new OpenClawSetupService());

        var (configured, error) = await installer.ConfigureAsync("http://localhost:5100", CancellationToken.None);

        Assert.True(configured, error);
        var env = File.ReadAllLines(home.EnvFilePath);
        Assert.Contains("API_SERVER_ENABLED=true", env);
        Assert.Contains("API_SERVER_HOST=127.0.0.1", env);
        Assert.Contains("export", File.ReadAllText(home.NorvaNoSecretSourceModulePath));
        var patched = File.ReadAllText(home.SecretSourceRegistryPath);
        // StartsWith shows the original registry text stays intact at the front of the patched
        // file.
        Assert.StartsWith(Registry, patched);
        // A null result from VerifyPatched means the patched registry passed its check.
        Assert.Null(HermesAgentInstaller.VerifyPatched(patched));
        var config = File.ReadAllText(home.ConfigYamlPath);
        Assert.Contains("secretstore_path", config);
        Assert.Contains(host.Sandbox.BridgePath, config);
        // Configure also leaves a Hermes API key in the SecretStore.
        Assert.False(string.IsNullOrEmpty(OpenClawMcpBridgeConfig.ReadHermesApiKey()));

        // A second run finds the registry already patched and leaves it as it is.
        Assert.Equal(HermesSecretSourceRegistryPatcher.PatchStatus.AlreadyPatched, HermesSecretSourceRegistryPatcher.Patch(patched).Status);
        var (again, againError) = await installer.ConfigureAsync("http://localhost:5100", CancellationToken.None);
        Assert.True(again, againError);
        // The file on disk matches the first run's output, so no second patch block was added.
        Assert.Equal(patched, File.ReadAllText(home.SecretSourceRegistryPath));
    }

    [Fact]
    public async Task Configure_keeps_the_secret_sources_of_a_list_written_at_its_key_indent()
    {
        using var host = new AgentTestHost();
        var home = HermesHome.Resolve();
        Directory.CreateDirectory(Path.GetDirectoryName(home.SecretSourceRegistryPath)!);
        File.WriteAllText(home.SecretSourceRegistryPath, Registry);
        // The sequence items sit at the same indent as sources, which YAML allows; the result is
        // parsed rather than matched as text.
        File.WriteAllText(home.ConfigYamlPath, "secrets:\n  sources:\n  - env\n");

        var (configured, error) = await AgentInstallerFactory.Create("hermes", new OpenClawSetupService())
            .ConfigureAsync("http://localhost:5100", CancellationToken.None);

        Assert.True(configured, error);
        var yaml = new YamlDotNet.RepresentationModel.YamlStream();
        yaml.Load(new StringReader(File.ReadAllText(home.ConfigYamlPath)));
        var root = (YamlDotNet.RepresentationModel.YamlMappingNode)yaml.Documents[0].RootNode;
        var sources = (YamlDotNet.RepresentationModel.YamlSequenceNode)root["secrets"]["sources"];
        // The existing env source stays first and norvano is appended after it.
        Assert.Equal(["env", "norvano"], sources.Children.Select(item => item.ToString()));
    }

    [Fact]
    public void Registry_patch_refuses_an_unknown_shape_and_unpatch_restores_the_original()
    {
        // A dictionary named SOURCES has neither the _SOURCES list nor register_source, and the
        // patcher reports UnknownShape for it.
        Assert.Equal(HermesSecretSourceRegistryPatcher.PatchStatus.UnknownShape, HermesSecretSourceRegistryPatcher.Patch("SOURCES = {}\n").Status);

        var (status, patched) = HermesSecretSourceRegistryPatcher.Patch(Registry);
        Assert.Equal(HermesSecretSourceRegistryPatcher.PatchStatus.Patched, status);
        // Unpatching the patched text reports true and gives back the exact original.
        Assert.Equal((true, Registry), HermesSecretSourceRegistryPatcher.Unpatch(patched));
        // Unpatching text that was never patched reports false and returns the text as given.
        Assert.Equal((false, Registry), HermesSecretSourceRegistryPatcher.Unpatch(Registry));
    }
}
