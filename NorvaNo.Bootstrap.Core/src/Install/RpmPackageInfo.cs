using System.Collections.Generic;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// Metadata read straight out of an RPM's own header: pure .NET, no librpm.
/// <c>ScriptletTags</c> surfaces which of the <c>pre/post install/uninstall</c>
/// scriptlet tags are *present*, so a clean install can fail <i>before writing</i>
/// anything (dry-run) rather than discovering a scripted package mid-install.
/// </summary>
public sealed record RpmPackageInfo(
    string Name,
    string Version,
    string Release,
    string Arch,
    IReadOnlyList<string> Requires,
    IReadOnlyList<string> Files,
    IReadOnlyList<int> ScriptletTags);
