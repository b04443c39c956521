namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The Linux install route: the vendor tarball under the data root, or the vendor install script
/// (opt-in, see <see cref="LinuxOllamaScriptFallback"/>).
/// </summary>
public enum LinuxInstallPath
{
    Primary,
    ScriptFallback
}
