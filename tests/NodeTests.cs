/*
 * Tests node behaviour that needs no receiver apps. It covers file playback position, the text
 * catalog, displays added by address, and falling back to another route when an offer goes
 * unanswered. The network tests start real nodes on loopback and LAN addresses through TestNode.
 */
using System.Net.Http;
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
    public async Task ADisplayAddedByAddressAnswersAndStaysListed()
    {
        await using var asking = await TestNode.Start();
        // Nothing listens on the default port of the first LAN address yet, so adding it fails.
        Assert.False(await asking.Node.AddDisplay(TestNode.LanHosts[0]));
        await using var display = await TestNode.Start(TalriRelNode.DefaultPort);
        Assert.True(await asking.Node.AddDisplay(TestNode.LanHosts[0]));
        // Longer than discovery keeps a peer that it no longer hears.
        await Task.Delay(20_000);
        Assert.Equal(TalriRelNode.DefaultPort, asking.Node.Peers.Single().Port);
    }

    [Fact]
    public async Task AnOfferTakesTheNextRouteWhenTheFirstDoesNotAnswer()
    {
        await using var receiver = await TestNode.Start();
        await using var sender = await TestNode.Start();
        // The receiver as beacons leave it: first heard where nothing answers, then at its own port.
        using var http = new HttpClient();
        // A real presence beacon is fetched and decoded as if heard from the first LAN address.
        var heard = Beacon.Decode(await http.GetByteArrayAsync($"http://127.0.0.1:{receiver.Port}/peer/presence"),
            TestNode.LanHosts[0])! with { Sequence = 1 };
        var discovery = sender.Part<Discovery>("discovery");
        // The first route is remembered at a free port where nothing answers. The second, at
        // another LAN address, keeps the receiver's own port.
        discovery.Remember(heard with { Port = TestNode.FreePort() });
        discovery.Remember(heard with { Address = TestNode.LanHosts[1] });

        // The offer still goes through, on the second route.
        Assert.Equal(1, await sender.Node.Send(CastingTests.TempFile(".mp4", 1000), "video", [sender.Node.Peers.Single()],
            new Dictionary<string, WallTile>(), "loop", null, null, null));
        // The address that failed is passed over from now on.
        Assert.Equal(TestNode.LanHosts[1], sender.Node.Peers.Single().Address);
    }
}
