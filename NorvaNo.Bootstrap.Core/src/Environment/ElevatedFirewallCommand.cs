namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>One firewall command run elevated (pkexec, or UAC runas on Windows).</summary>
public sealed record ElevatedFirewallCommand(string FileName, IReadOnlyList<string> Arguments, bool WindowsRunas);
