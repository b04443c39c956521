/*
 * Restricts a file so only its owner can read and write it. On Windows it replaces the file's
 * access control list with a single allow rule for the current user. On other platforms it sets
 * the file mode to user read and write only.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Sets restrictive file permissions on private key material (owner-only on Windows NTFS and Unix).
/// </summary>
public static class KeyFilePermissions
{
    public static void Restrict(string filePath)
    {
        // A null, empty or whitespace path throws here, before any permission call runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (OperatingSystem.IsWindows())
        {
            SetWindowsPermissions(filePath);
        }
        else
        {
            // Group and others get no access, and execute is cleared for the owner too.
            File.SetUnixFileMode(
                filePath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void SetWindowsPermissions(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        var security = fileInfo.GetAccessControl();
        // Turning protection on without preserving inheritance stops the parent folder's rules
        // from applying to this file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Every rule still in the descriptor is removed, so the owner rule added below is the only
        // one left.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            includeExplicit: true,
            includeInherited: true,
            typeof(SecurityIdentifier)))
        {
            security.RemoveAccessRule(rule);
        }

        SecurityIdentifier? currentUser = WindowsIdentity.GetCurrent().User;
        if (currentUser is not null)
        {
            var rule = new FileSystemAccessRule(
                currentUser,
                FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete,
                AccessControlType.Allow);
            security.AddAccessRule(rule);
        }

        // Changes above exist only in memory until this call writes them to the file.
        fileInfo.SetAccessControl(security);
    }
}
