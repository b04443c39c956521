namespace NorvaNo.Tests;

/// <summary>Where the built programs and stand-ins are: the checkout that holds NorvaNo.slnx.</summary>
internal static class TestPaths
{
    public static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "NorvaNo.slnx")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("NorvaNo.slnx not found above the test output");
        return dir.FullName;
    }
}
