using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Restricts the root key file to its owning user: the key is a file accessible to the current
/// user only. On Windows the ACL is made protected (inheritance disabled) and stripped down to
/// the owner.
/// </summary>
public static class KeyFilePermissions
{
    /// <summary>
    /// Throws for a null, empty or whitespace path before touching the file.
    /// </summary>
    public static void Restrict(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (OperatingSystem.IsWindows())
        {
            SetWindowsPermissions(filePath);
            return;
        }

        // Replaces the whole mode with owner read/write, so any group or other bits are cleared.
        File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    [SupportedOSPlatform("windows")]
    private static void SetWindowsPermissions(string filePath)
    {
        var file = new FileInfo(filePath);
        var acl = file.GetAccessControl();
        // Turns off inheritance and drops inherited entries, so the loop below only has explicit
        // rules left to remove.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        foreach (var rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            acl.RemoveAccessRule((FileSystemAccessRule)rule);
        }

        var owner = WindowsIdentity.GetCurrent().User;
        // Without a user SID the file is saved with no allow rules at all.
        if (owner is not null)
        {
            acl.AddAccessRule(new FileSystemAccessRule(
                owner,
                FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete,
                AccessControlType.Allow));
        }

        // Nothing changes on disk until this call.
        file.SetAccessControl(acl);
    }
}
