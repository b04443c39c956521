/*
 * Loads integration manifests through IntegrationCatalog, first from the embedded catalog and then
 * from a copy placed under data/catalog/current. The embedded case checks the two ids in order,
 * that each manifest loads with at least one recommended policy template, and one secret
 * placeholder in the env. The downloaded case shows that editing a manifest after hashing makes
 * LoadManifest return null for that manifest alone. The sandbox sets the data folder and resets
 * the catalog cache when it starts and when it is disposed.
 */
using NorvaNo.Bootstrap.Core.Integrations;

namespace NorvaNo.Tests.BootstrapCore.Integrations;

public sealed class IntegrationCatalogTests : IDisposable
{
    private readonly IntegrationSandbox _sandbox = new();

    public void Dispose() => _sandbox.Dispose();

    [Fact]
    public void Embedded_catalog_loads_and_every_manifest_passes_its_hash()
    {
        var entries = IntegrationCatalog.GetEntries();

        Assert.Equal(["agentmail", "memory"], entries.Select(e => e.Id));
        foreach (var entry in entries)
        {
            var manifest = IntegrationCatalog.LoadManifest(entry.Id);
            Assert.NotNull(manifest);
            Assert.Equal(entry.Id, manifest.Id);
            Assert.Contains(manifest.PolicyTemplates, t => t.Recommended);
        }
        Assert.Equal("{{secret.api_key}}", IntegrationCatalog.LoadManifest("agentmail")!.Upstream.Env["AGENTMAIL_API_KEY"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_downloaded_catalog_is_used_and_a_tampered_manifest_is_refused(bool tamper)
    {
        // {data}/catalog/current: a copy of the shipped catalog, with one manifest changed after hashing.
        var current = Path.Combine(_sandbox.DataDir, "catalog", "current");
        CopyDirectory(Path.Combine(IntegrationSandbox.RepoRoot, "NorvaNo.Bootstrap.Core", "src", "Resources", "catalog.v1"), current);
        var manifestPath = Path.Combine(current, "integrations", "memory", "manifest.json");
        // Changing the memory policy default from deny to allow alters the file's bytes, so the
        // file no longer matches its recorded hash.
        if (tamper)
            File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("\"default\": \"deny\"", "\"default\": \"allow\""));

        var manifest = IntegrationCatalog.LoadManifest("memory");

        Assert.Equal(tamper, manifest is null);
        // The untouched agentmail manifest still loads, so a rejection applies to one manifest,
        // not to the whole catalog.
        Assert.NotNull(IntegrationCatalog.LoadManifest("agentmail"));
        // A relative policy_file resolves against the downloaded manifest's own folder.
        Assert.Equal(Path.GetDirectoryName(manifestPath), IntegrationCatalog.GetManifestDirectory("memory"));
    }

    private static void CopyDirectory(string from, string to)
    {
        // Copies every file recursively, creating each target folder first. File.Copy throws if a
        // target file already exists, so the destination is expected to start empty.
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
