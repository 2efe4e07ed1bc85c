using System.Net;
using Xunit;

namespace TalriRel.Windows;

public class NodeTests
{
    [Theory]
    [InlineData(1000, 2500, 3000, true, 500)]
    [InlineData(1000, 2500, 3000, false, 3000)]
    [InlineData(1000, -50, 3000, true, 1000)]
    public void FilePositionWrapsWhenLoopingAndStopsOtherwise(long start, long elapsedMs, long duration, bool loop, long expected) =>
        Assert.Equal(expected, TalriRelNode.FilePositionAt(start, 1_000_000_000, 1_000_000_000 + elapsedMs * 1_000_000, duration, loop));

    [Fact]
    public void TheCatalogNamesEveryReasonADisplayOrThisComputerGives()
    {
        // Read as TalriRelText reads it, whose type cannot load without WPF.
        using var catalog = System.Text.Json.JsonDocument.Parse(
            typeof(TalriRelNode).Assembly.GetManifestResourceStream("TalriRel.Windows.catalog.json")!);
        var english = catalog.RootElement.GetProperty("locales").GetProperty("en");
        foreach (var reason in new[] { "wall_busy", "casting", "receiving_content", "quick_unavailable" })
            Assert.True(english.TryGetProperty(reason, out _), reason);
    }

    [Fact]
    public async Task AddDisplayIsTrueOnlyWhenAnInstallationAnswers()
    {
        await using var asking = await TestNode.Start();
        Assert.False(await asking.Node.AddDisplay(IPAddress.Loopback));
        await using var display = await TestNode.Start(TalriRelNode.DefaultPort);
        Assert.True(await asking.Node.AddDisplay(IPAddress.Loopback));
    }
}
