/*
 * Tests the video opening a receiver prepares when a sender selects it for a file before casting.
 * The sender's UpdateSelectedVideos makes the receiver prepare an opening that serves the file
 * over HTTP and as a stream. A following Send of the same file uses that opening. Taking the
 * display out of the selection retires it.
 */
using System.IO;
using System.Net.Http;
using Xunit;

namespace TalriRel.Windows;

public class OpeningTests
{
    [Fact]
    public async Task ASelectedDisplayOpensTheVideoAndItsCastTakesTheOpening()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var file = CastingTests.TempFile(".mp4", 1_200_000);
        var display = receiver.AsDisplay("d1");
        sender.Node.UpdateSelectedVideos(file, [display]);
        var opening = await receiver.Prepared.Next();
        Assert.True(receiver.Node.IsPendingOpening(opening));
        // The opening's player URI serves the file byte for byte.
        Assert.Equal(File.ReadAllBytes(file), await new HttpClient().GetByteArrayAsync(opening.PlayerUri));
        using (var media = new MemoryStream())
        {
            await opening.OpenMedia().CopyToAsync(media);
            Assert.Equal(File.ReadAllBytes(file), media.ToArray());
        }

        Assert.Equal(1, await sender.Node.Send(file, "video", [display], new Dictionary<string, WallTile>(), "loop", null, null, null));
        var cast = await receiver.Shown.Next();
        // The cast takes the opening that was prepared, so it is no longer pending.
        Assert.Same(opening, cast.SelectedOpening);
        Assert.False(receiver.Node.IsPendingOpening(opening));
    }

    [Fact]
    public async Task ADeselectedDisplayRetiresItsOpening()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var file = CastingTests.TempFile(".mp4", 5000);
        sender.Node.UpdateSelectedVideos(file, [receiver.AsDisplay("d1")]);
        var opening = await receiver.Prepared.Next();
        // An empty selection retires the display's opening.
        sender.Node.UpdateSelectedVideos(file, []);
        Assert.Same(opening, await receiver.Retired.Next());
        Assert.False(receiver.Node.IsPendingOpening(opening));
    }
}
