/*
 * Checks where the NorvaNo data folder is resolved from and what goes in it. NORVANO_DATA_DIR wins
 * when set; without it the folder is .norvano under the user profile. DataDirectory creates the
 * db, logs and keys subfolders and a setup-complete marker, and NetworkModeFile stores the
 * gateway's network mode and port, defaulting to local-only.
 */
using NorvaNo.Bootstrap.Core;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Tests.BootstrapCore.Environment;

[Collection(EnvironmentCollection.Name)]
public sealed class DataFolderTests
{
    [Fact]
    public void Data_folder_comes_from_NORVANO_DATA_DIR_else_the_profile_default()
    {
        // The using block disposes the sandbox before the fallback check, putting NORVANO_DATA_DIR
        // back first.
        using (var sandbox = new BootstrapCoreSandbox())
        {
            Assert.Equal(sandbox.DataDir, OpenClawService.GetNorvaNoDataDirectory());
            Assert.Equal(sandbox.DataDir, AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode()));
        }

        var previous = System.Environment.GetEnvironmentVariable("NORVANO_DATA_DIR");
        // Cleared explicitly because the variable may be set in the test process; finally restores
        // whatever it held.
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", null);
        try
        {
            Assert.Equal(
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".norvano"),
                OpenClawService.GetNorvaNoDataDirectory());
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", previous);
        }
    }

    [Fact]
    public void DataDirectory_creates_its_layout_and_the_setup_marker()
    {
        // The data subfolder does not exist yet, so EnsureCreated must create it along with its
        // layout.
        var dir = Path.Combine(Directory.CreateTempSubdirectory("norvano-data-").FullName, "data");
        try
        {
            DataDirectory.EnsureCreated(dir);
            Assert.All(new[] { "db", "logs", "keys" }, sub => Assert.True(Directory.Exists(Path.Combine(dir, sub))));
            // Creating the layout alone does not count as setup complete.
            Assert.False(DataDirectory.IsSetupComplete(dir));

            DataDirectory.MarkSetupComplete(dir);
            Assert.True(DataDirectory.IsSetupComplete(dir));
        }
        finally
        {
            // Deletes the temporary parent, not only the data folder.
            Directory.Delete(Path.GetDirectoryName(dir)!, recursive: true);
        }
    }

    [Fact]
    public void Network_mode_is_written_and_read_back()
    {
        using var sandbox = new BootstrapCoreSandbox();
        // With no file written, Read returns LocalOnly on the default local port.
        Assert.Equal(new NetworkModeRecord(GatewayNetworkMode.LocalOnly, NetworkModeFile.DefaultLocalPort), NetworkModeFile.Read(sandbox.DataDir));

        NetworkModeFile.Write(sandbox.DataDir, GatewayNetworkMode.Server, 8443);

        Assert.Equal(new NetworkModeRecord(GatewayNetworkMode.Server, 8443), NetworkModeFile.Read(sandbox.DataDir));
        // The mode is stored by name, not as a number.
        Assert.Contains("\"Server\"", File.ReadAllText(NetworkModeFile.GetPath(sandbox.DataDir)));
    }
}
