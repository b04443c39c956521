namespace NorvaNo.Bootstrap.Core.Agents;

using NorvaNo.Bootstrap.Core;

using System.IO;

/// <summary>
/// Resolution and well-known paths for the Hermes home directory — the single root Hermes
/// reads its config, secrets, plugins, and personas from.
/// </summary>
/// <remarks>
/// Hermes resolves its home from the <c>HERMES_HOME</c> environment variable and falls back to
/// a per-user default — <c>%LOCALAPPDATA%\hermes</c> on Windows, <c>~/.hermes</c> elsewhere.
/// NorvaNo pins <c>HERMES_HOME</c> to the Inspire folder, so every well-known path Hermes
/// uses internally (sibling plugins, the <c>hermes-agent</c> source tree, the bundled venv)
/// must be composed relative to this resolved root rather than hard-coded against
/// <c>%LOCALAPPDATA%\hermes</c>.
/// </remarks>
public sealed class HermesHome
{
    /// <summary>
    /// Name of the environment variable that, when set to a non-blank value, overrides the per-user
    /// default home.
    /// </summary>
    public const string EnvVarName = "HERMES_HOME";

    /// <summary>
    /// Private so every instance comes from Resolve or ForRoot; the root is stored as given and
    /// never normalised or checked for existence.
    /// </summary>
    private HermesHome(string root)
    {
        this.Root = root;
    }

    /// <summary>
    /// Absolute path to the resolved Hermes home directory.
    /// </summary>
    public string Root { get; }

    /// <summary>
    /// Path to the <c>.env</c> file Hermes reads for environment variables and API keys.
    /// </summary>
    public string EnvFilePath => Path.Combine(this.Root, ".env");

    /// <summary>
    /// Path to the <c>config.yaml</c> Hermes reads for default model and provider settings.
    /// </summary>
    public string ConfigYamlPath => Path.Combine(this.Root, "config.yaml");

    /// <summary>
    /// Path to the <c>cache/images/</c> directory where Hermes saves generated and attached
    /// image files.
    /// </summary>
    public string CacheImagesPath => Path.Combine(this.Root, "cache", "images");

    /// <summary>
    /// Path to the <c>hermes-agent</c> source tree the official installer cloned and installed
    /// the runtime from.
    /// </summary>
    public string AgentRepoPath => Path.Combine(this.Root, "hermes-agent");

    /// <summary>
    /// Path to the secret-source plugin directory inside the <c>hermes-agent</c> source tree.
    /// </summary>
    public string SecretSourcesDirPath =>
        Path.Combine(this.AgentRepoPath, "agent", "secret_sources");

    /// <summary>
    /// Path to NorvaNo's secret-source module inside the <c>hermes-agent</c> secret-source
    /// plugin directory. NorvaNo writes this file so Hermes' Python secret resolver can
    /// call into the Inspire Protected Secrets API.
    /// </summary>
    public string NorvaNoSecretSourceModulePath =>
        Path.Combine(this.SecretSourcesDirPath, "norvano.py");

    /// <summary>
    /// Path to the secret-source plugin registry Hermes imports at start-up.
    /// </summary>
    public string SecretSourceRegistryPath =>
        Path.Combine(this.SecretSourcesDirPath, "registry.py");

    /// <summary>
    /// Path to the captured baseline of Hermes' secret-source registry, taken before
    /// NorvaNo's first registry patch.
    /// </summary>
    public string SecretSourceRegistryBackupPath =>
        this.SecretSourceRegistryPath + ".lz-backup";

    /// <summary>
    /// Path to the Python interpreter inside the <c>hermes-agent</c>-managed virtual
    /// environment that hosts the Hermes runtime libraries. NorvaNo invokes this interpreter
    /// to run host scripts that introspect or extend Hermes' Python code (for example, patching
    /// Hermes' secret-source registry to list NorvaNo alongside other backends).
    /// </summary>
    public string VenvPythonPath
    {
        get
        {
            // The venv layout differs by platform: Windows puts executables under Scripts with an
            // .exe suffix, other platforms under bin with no suffix.
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(this.AgentRepoPath, "venv", "Scripts", "python.exe");
            }

            return Path.Combine(this.AgentRepoPath, "venv", "bin", "python");
        }
    }

    /// <summary>
    /// Path to the directory Hermes' plugin loader scans for first-party plugins such as
    /// NorvaNo's bridge plugin. Installing a plugin under this directory registers it with
    /// Hermes the next time the runtime starts.
    /// </summary>
    public string PluginsDirPath => Path.Combine(this.Root, "plugins");

    /// <summary>
    /// Path to the NorvaNo bridge plugin folder Hermes' loader scans on start-up.
    /// </summary>
    public string NorvaNoPluginDirPath => Path.Combine(this.PluginsDirPath, "norvano");

    /// <summary>
    /// Path to the <c>hermes-agent</c> Git checkout used for NorvaNo plugin source updates.
    /// </summary>
    public string AgentRepoGitPath => Path.Combine(this.AgentRepoPath, ".git");

    /// <summary>
    /// Path to the Hermes launcher executable inside the <c>hermes-agent</c>-managed virtual
    /// environment. NorvaNo invokes this executable as its authoritative health check after
    /// the official installer finishes.
    /// </summary>
    public string LauncherPath
    {
        get
        {
            // Same platform split as VenvPythonPath; both paths must stay in step with the venv
            // layout.
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(this.AgentRepoPath, "venv", "Scripts", "hermes.exe");
            }

            return Path.Combine(this.AgentRepoPath, "venv", "bin", "hermes");
        }
    }

    /// <summary>
    /// Path to the marker file Hermes' own installer writes inside the Hermes home to record
    /// how it was installed. NorvaNo must not delete this file because removing it would
    /// break Hermes' own update path.
    /// </summary>
    public string InstallMethodMarkerPath => Path.Combine(this.Root, ".install_method");

    /// <summary>
    /// Resolves the Hermes home, preferring the explicit <c>HERMES_HOME</c> environment variable
    /// and otherwise falling back to Hermes' documented per-user default for the host platform.
    /// Matches Hermes' own <c>hermes_constants.get_hermes_home</c> resolution order.
    /// </summary>
    /// <param name="getEnvironmentVariable">
    /// Optional environment-variable lookup; defaults to
    /// <see cref="System.Environment.GetEnvironmentVariable(string)"/> so tests can inject the
    /// environment without mutating process-wide state.
    /// </param>
    /// <param name="isWindows">
    /// Optional platform flag; defaults to <see cref="OperatingSystem.IsWindows"/> so tests can
    /// exercise the non-Windows branch on a Windows host.
    /// </param>
    public static HermesHome Resolve(
        Func<string, string?>? getEnvironmentVariable = null,
        bool? isWindows = null)
    {
        // Both fallbacks are resolved up front so tests can inject either one without touching
        // process-wide state.
        bool windows = isWindows ?? OperatingSystem.IsWindows();
        Func<string, string?> getEnv = getEnvironmentVariable ?? System.Environment.GetEnvironmentVariable;

        string? configured = getEnv(EnvVarName);
        // A blank or whitespace-only value counts as unset, so HERMES_HOME=" " falls through to
        // the platform default instead of producing a whitespace root.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // The configured value is used verbatim, so a relative HERMES_HOME stays relative to
            // the current directory.
            return new HermesHome(configured);
        }

        if (windows)
        {
            // Only this lookup ignores the injected environment; on Windows the default comes from
            // the real LocalApplicationData folder, e.g. C:\Users\x\AppData\Local\hermes.
            string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            return new HermesHome(Path.Combine(local, "hermes"));
        }

        // HOME is read through the injected lookup first, so tests can steer the non-Windows
        // default, e.g. HOME=/home/x gives /home/x/.hermes.
        string? homeVar = getEnv("HOME");
        if (string.IsNullOrWhiteSpace(homeVar))
        {
            // Falls back to the OS user profile when HOME is missing or blank.
            homeVar = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        }

        return new HermesHome(Path.Combine(homeVar, ".hermes"));
    }

    /// <summary>
    /// Test-only seam: builds a <see cref="HermesHome"/> directly from a known root so unit
    /// tests can exercise the path helpers without going through environment-resolution logic.
    /// </summary>
    public static HermesHome ForRoot(string root)
    {
        // Unlike Resolve, a null, empty or whitespace root is rejected here with an exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        return new HermesHome(root);
    }
}
