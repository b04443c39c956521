/*
 * Defines the enums for the agent release and deploy flow: release observation states from the
 * official installer download through verification, mismatch or failure, the kind of release
 * target (npm version or git commit), per-agent deploy outcomes, and four ordered deploy stages.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Logging;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.Services;
using Microsoft.Extensions.Logging;

namespace NorvaNo.SetupWizard.ViewModels;

public enum AgentReleaseObservationState
{
    NotStarted,
    DownloadingOfficialInstaller,
    RunningOfficialInstaller,
    InstalledCliDetected,
    ResolvingLatestRelease,
    ReleaseSelected,
    InstallerDownloaded,
    InstallingRelease,
    ReleaseInstalled,
    InstalledTargetVerified,
    ExternallyManaged,
    ReleaseResolutionFailed,
    InstallerDownloadFailed,
    InstallFailed,
    InstalledTargetMismatch
}

public enum AgentReleaseTargetKind
{
    Unknown,
    NpmVersion,
    GitCommit
}

public enum AgentDeployState
{
    Pending,
    InProgress,
    Configured,
    Broken,
    Failed,
    Skipped
}

public enum AgentDeployStage
{
    /// <summary>
    /// Numbering starts at 1, so Detect is 1 and Verify is 4, and the default value 0 names no
    /// stage.
    /// </summary>
    Detect = 1,
    InstallOrUpdate,
    Connect,
    Verify
}
