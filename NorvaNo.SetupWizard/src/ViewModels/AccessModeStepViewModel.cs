using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.Bootstrap.Core.Environment;
using Microsoft.AspNetCore.Identity;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// The access mode: Local 127.0.0.1 (default) or Server with a
/// credential and a LAN port. The password is hashed right away
/// (PasswordHasher&lt;T&gt;) so the cleartext never reaches a file.
/// </summary>
public sealed partial class AccessModeStepViewModel : WizardStepBase
{
    public const int MinimumPasswordLength = 12;

    public override string Title => "Access mode";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsServerMode))]
    private bool _isLocalMode = true;

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;
    [ObservableProperty] private string _publicPortText = 5101.ToString();
    [ObservableProperty] private string? _saveError;

    public AccessModeStepViewModel()
    {
        // Local is the default, so the step is satisfied as shown.
        IsStepComplete = true;
    }

    /// <summary>Two-way partner of the Local toggle (server is simply not-local).</summary>
    public bool IsServerMode
    {
        get => !IsLocalMode;
        set => IsLocalMode = !value;
    }

    public int PublicPort { get; private set; } = 5101;

    /// <summary>The hashed password, null until Server mode validates (Local, or kept pair).</summary>
    internal string? PendingPasswordHash { get; private set; }

    public string ElevationNotice => OperatingSystem.IsMacOS()
        ? "No elevation is needed on macOS: the system firewall asks once, per app, when NorvaNo first listens for connections. " +
          "NorvaNo itself never runs elevated."
        : "Enabling Server mode triggers one elevation prompt to add a single inbound firewall rule for the port above. " +
          "NorvaNo itself never runs elevated.";

    public override string? Validate()
    {
        if (IsLocalMode)
            return null;

        if (string.IsNullOrWhiteSpace(Username))
            return "Enter a username or email for remote sign-in.";
        // A stored hash from an earlier run stands in for an empty password box, so re-running the
        // wizard does not force a new password.
        if (Password.Length == 0 && PendingPasswordHash is null)
            return "Enter a password for remote sign-in.";
        if (Password.Length > 0)
        {
            if (Password.Length < MinimumPasswordLength)
                return $"The password must be at least {MinimumPasswordLength} characters. " +
                       "Length matters more than symbols - a passphrase works well.";
            // Ordinal comparison: passwords must match exactly, with no culture or case folding.
            if (!string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
                return "The passwords don't match.";
        }

        // Valid ports are 1024-65535 excluding 5100; for example " 8080 " trims and passes, while
        // "5100" or "1023" is rejected. The 80/443 test is already covered by the lower bound.
        if (!int.TryParse(PublicPortText.Trim(), out var port) ||
            port is 80 or 443 || port < 1024 || port > 65535 || port == 5100)
        {
            return "The public port must be 1024-65535 " +
                   "(not 80/443, not 5100).";
        }

        // PublicPort only changes after the text passes validation, so Persist writes the last
        // accepted port.
        PublicPort = port;
        return null;
    }

    public void Persist(string dataDir)
    {
        if (IsLocalMode)
        {
            // Local mode drops any pending hash so no credential is carried forward.
            PendingPasswordHash = null;
            NetworkModeFile.Write(dataDir, GatewayNetworkMode.LocalOnly, NetworkModeFile.DefaultLocalPort);
            return;
        }

        // An empty password box keeps the existing hash (re-running the wizard).
        if (Password.Length > 0)
        {
            PendingPasswordHash = new PasswordHasher<object>().HashPassword(this, Password);
            // Clears the cleartext boxes once hashed, so only the hash stays in memory and a later
            // Persist keeps that hash.
            Password = string.Empty;
            ConfirmPassword = string.Empty;
        }
        NetworkModeFile.Write(dataDir, GatewayNetworkMode.Server, PublicPort);
    }
}
