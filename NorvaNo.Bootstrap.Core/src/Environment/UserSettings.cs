namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The user's app preferences, <c>&lt;data&gt;/config/user-settings.json</c>. An absent or
/// unreadable file gives the defaults.
/// </summary>
public sealed class UserSettings
{
    public const string FileName = "user-settings.json";

    /// <summary>Start the desktop app in the tray instead of opening its window.</summary>
    public bool StartMinimized { get; set; }

    public static UserSettings Load(string dataDirectory) =>
        ConfigJsonFile.TryRead<UserSettings>(dataDirectory, FileName) ?? new UserSettings();

    public void Save(string dataDirectory) => ConfigJsonFile.Write(dataDirectory, FileName, this);
}
