/*
 * Runs end to end over loopback. A sender first numbers a receiver's display. It then sends an
 * image as a wall tile, passing that numbering along, and the receiver's callbacks are read to see
 * what the window got.
 */
using Xunit;

namespace TalriRel.Windows;

public class WallCastTests
{
    [Fact]
    public async Task AWallCastReplacesTheNumberAndGivesEachDisplayItsTile()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var display = receiver.AsDisplay("d1");
        var numbers = sender.Node.NumberDisplays([display], false);
        Assert.Equal(1, await receiver.Numbers.Next());

        // The content spans the whole 3840×1080 wall, and this display's screen is its right half.
        var tile = new WallTile(new WallRect(0, 0, 3840, 1080), new WallRect(1920, 0, 1920, 1080));
        var file = CastingTests.TempFile(".png", 1000);
        // Passing `numbers` lets the cast take over the numbering on the receiver.
        Assert.Equal(1, await sender.Node.Send(file, "image", [display], new Dictionary<string, WallTile> { ["d1"] = tile },
            "loop", null, numbers, null));
        var cast = await receiver.Shown.Next();
        // A null number means the receiver removed its number overlay when the cast arrived.
        Assert.Null(await receiver.Numbers.Next());
        Assert.Equal((tile, true), (cast.Wall, cast.WallSession));
        Assert.True(receiver.Node.ReceivingWall);
        Assert.True(sender.Node.PlayingOnWall("d1"));
        Assert.True(sender.Node.SendingMode("extend"));
        // A wall being received turns outside senders away.
        Assert.Null(receiver.Node.OpenExternal("DLNA", System.Net.IPAddress.Loopback, "video", new Uri("http://127.0.0.1/a.mp4")));
    }

    [Fact]
    public async Task ClosingTheNumbersClearsThem()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var numbers = sender.Node.NumberDisplays([receiver.AsDisplay("d1")], true);
        Assert.Equal(1, await receiver.Numbers.Next());
        // Closing the numbering on its own, with no cast, must still clear the receiver's number.
        await sender.Node.CloseNumbers(numbers);
        Assert.Null(await receiver.Numbers.Next());
    }
}
