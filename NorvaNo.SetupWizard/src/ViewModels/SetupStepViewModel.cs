/*
 * Wizard step for choosing the data and install directories and the admin key. At construction,
 * and whenever the data directory changes, the key is reused if AdminKeySecretStore reports a
 * non-blank one for that directory; otherwise a new one is generated. Two flags record which case
 * applied, and they drive the recovery status text, state and glyph. Validate checks both paths
 * before the step is left.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Install;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.SetupWizard.Presentation;
using System;
using System.IO;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed partial class SetupStepViewModel : WizardStepBase
{
    [ObservableProperty] private string _dataDirectoryPath;
    [ObservableProperty] private string _installDirectoryPath;
    [ObservableProperty] private string _adminKey;
    [ObservableProperty] private bool _adminKeyRotated;
    /// <summary>
    /// Setting this raises change notifications for the three recovery status members, so the bound
    /// status line updates with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryStatusText))]
    [NotifyPropertyChangedFor(nameof(RecoveryStatusState))]
    [NotifyPropertyChangedFor(nameof(RecoveryStatusGlyph))]
    private bool _adminRecoveryKeyStored;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AdvancedToggleLabel))]
    private bool _showAdvanced;

    public string AdvancedToggleLabel => ShowAdvanced
        ? "Advanced options, expanded"
        : "Advanced options, collapsed";

    public string RecoveryStatusText => AdminRecoveryKeyStored
        ? "Admin recovery access is protected in SecretStore."
        : "Admin recovery access will be stored during configuration.";

    public NativeUiState RecoveryStatusState => AdminRecoveryKeyStored
        ? NativeUiState.Success
        : NativeUiState.Info;

    public string RecoveryStatusGlyph => AdminRecoveryKeyStored ? "✓" : "i";

    public SetupStepViewModel(string defaultDataDir)
    {
        _dataDirectoryPath = defaultDataDir;
        _installDirectoryPath = GetDefaultInstallDir();
        // The field is assigned directly, so OnDataDirectoryPathChanged does not run here; the key
        // lookup is called explicitly instead.
        _adminKey = LoadOrGenerateAdminKey(defaultDataDir);
        IsStepComplete = true;
        PrimaryButtonLabel = "Continue";
    }

    public override string Title => "Storage and recovery";

    [RelayCommand]
    private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    [RelayCommand]
    private void RegenerateKey()
    {
        // A manual regeneration marks the key as rotated and clears the stored flag, so the status
        // reverts to saying access will be stored during configuration.
        AdminKey = SecretGenerator.GenerateAdminKey(32);
        AdminKeyRotated = true;
        AdminRecoveryKeyStored = false;
    }

    /// <summary>
    /// Changing the directory replaces the current key, including a regenerated one; a key found
    /// for the new directory wins over a fresh one.
    /// </summary>
    partial void OnDataDirectoryPathChanged(string value)
        => AdminKey = LoadOrGenerateAdminKey(value);

    private string LoadOrGenerateAdminKey(string dataDir)
    {
        // Both flags are cleared first, so a blank path, a missing secret or a thrown exception
        // all leave them false.
        AdminKeyRotated = false;
        AdminRecoveryKeyStored = false;
        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            try
            {
                // The path is made absolute before the lookup; any exception is caught and falls
                // through to generating a new key.
                var (hasSecret, existing, _) = AdminKeySecretStore.Ensure(Path.GetFullPath(dataDir));
                if (hasSecret && !string.IsNullOrWhiteSpace(existing))
                {
                    AdminRecoveryKeyStored = true;
                    return existing;
                }
            }
            catch { }
        }
        return SecretGenerator.GenerateAdminKey(32);
    }

    public override string? Validate()
    {
        // Checks run in order and the first failure's message is returned; null means both paths
        // are non-blank and accepted by Path.GetFullPath.
        if (string.IsNullOrWhiteSpace(DataDirectoryPath))
            return "Data directory path is required.";

        try { Path.GetFullPath(DataDirectoryPath); }
        catch { return "The specified path is not valid."; }

        if (string.IsNullOrWhiteSpace(InstallDirectoryPath))
            return "Install directory path is required.";

        try { Path.GetFullPath(InstallDirectoryPath); }
        catch { return "The install directory path is not valid."; }

        return null;
    }

    private static string GetDefaultInstallDir()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorvaNo");

        // On macOS the resolver picks between /Applications and the user's Applications folder,
        // given a write probe and a way to create the directory.
        if (OperatingSystem.IsMacOS())
            return MacInstallLocationResolver.ResolveDefaultInstallDir(
                "/Applications",
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Applications"),
                DirectoryWriteProbe.CanCreateFilesIn,
                directory => Directory.CreateDirectory(directory));

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "norvano");
    }
}
