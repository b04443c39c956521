/*
 * Checks that the active-agent store falls back to openclaw on an empty data folder, and that a
 * written list of installed agents and the chosen active agent read back normalised.
 */
using NorvaNo.Bootstrap.Core.Agents;

namespace NorvaNo.Tests.BootstrapCore.Agents;

public sealed class ActiveAgentStoreTests
{
    [Fact]
    public async Task Writes_and_reads_back_the_installed_agents_and_the_active_one()
    {
        var data = Directory.CreateTempSubdirectory("norvano-agents-").FullName;
        try
        {
            Assert.Equal("openclaw", ActiveAgentStore.Read(data));
            Assert.Equal(["openclaw"], ActiveAgentStore.ReadInstalled(data));

            // The input mixes case, padding and a duplicate; the reads below expect lower-cased,
            // trimmed names with the repeat dropped, so three names become [openclaw, hermes] and
            // "Hermes" becomes hermes.
            await ActiveAgentStore.WriteInstalledAsync(["OpenClaw", " hermes ", "openclaw"], "Hermes", data);

            Assert.Equal("hermes", ActiveAgentStore.Read(data));
            Assert.Equal(["openclaw", "hermes"], ActiveAgentStore.ReadInstalled(data));
            Assert.True(ActiveAgentStore.IsHermes(ActiveAgentStore.Read(data)));
        }
        finally
        {
            Directory.Delete(data, recursive: true);
        }
    }
}
