namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>Opens the authorize URL for the user.</summary>
public interface IOAuthBrowserLauncher
{
    void Open(string url);
}
