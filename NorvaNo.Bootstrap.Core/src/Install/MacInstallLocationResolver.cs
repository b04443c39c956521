using System;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// Decides where a macOS bootstrap installs by default, and recognises an already-installed
/// NorvaNo.app as an upgrade/repair target: /Applications first, falling back to
/// ~/Applications when that directory is not user-writable.
/// </summary>
public static class MacInstallLocationResolver
{
    /// <summary>Pure decision seam: no filesystem access, fully unit-testable.</summary>
    public static string ResolveDefaultInstallDir(
        string applicationsDir,
        string userApplicationsDir,
        Func<string, bool> probeWritable,
        Action<string> ensureCreated)
    {
        // The probe decides alone: a writable /Applications always wins and the user folder is
        // then left untouched.
        if (probeWritable(applicationsDir))
            return applicationsDir;

        // The fallback folder is created before being returned so the caller can install into it
        // straight away.
        ensureCreated(userApplicationsDir);
        return userApplicationsDir;
    }

    /// <summary>
    /// True when <paramref name="appPath"/> is the root of the installed product bundle.
    /// </summary>
    public static bool IsInstalledProductBundle(string appPath)
        => MacBundleLayout.IsProductBundleRoot(appPath);
}
