using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace TalriRel.Windows;

public class CastingTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// An empty wall map, because these casts go to single displays.
    /// </summary>
    private static readonly Dictionary<string, WallTile> NoWall = [];

    /// <summary>
    /// Random bytes make the byte comparisons prove that this very file arrived, and the Guid name
    /// keeps parallel tests apart.
    /// </summary>
    internal static string TempFile(string suffix, int length)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + suffix);
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task AnImageReachesTheDisplayWithItsBytes()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var file = TempFile(".png", 200_000);
        // Send answers how many displays took the offer.
        Assert.Equal(1, await sender.Node.Send(file, "image", [receiver.AsDisplay("d1")], NoWall, "loop", null, null, null));
        var cast = await receiver.Shown.Next();
        Assert.Equal(("image", true), (cast.Kind, cast.Play));
        // The URI the display is given serves the sender's file byte for byte.
        Assert.Equal(File.ReadAllBytes(file), await Http.GetByteArrayAsync(cast.Uri));
        Assert.True(sender.Node.IsSending);
        Assert.Equal(["image"], sender.Node.PlayingModes);
    }

    [Fact]
    public async Task AVideoFollowsTheSendersModesAndReadsThroughItsCache()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var file = TempFile(".mp4", 1_500_000);
        Assert.Equal(1, await sender.Node.Send(file, "video", [receiver.AsDisplay("d1")], NoWall, "loop", null, null, null));
        var cast = await receiver.Shown.Next();
        // Each mode change reaches the display as a report on the same cast object.
        Assert.Equal((cast, "play"), await receiver.Reports.Next());
        Assert.True(cast is { GroupFile: true, Play: true, Loop: true, FileStart: not null });

        await sender.Node.SetVideoMode("once");
        Assert.Equal((cast, "once"), await receiver.Reports.Next());
        Assert.False(cast.Loop);
        await sender.Node.SetVideoMode("replay");
        Assert.Equal((cast, "replay"), await receiver.Reports.Next());
        // Replay is a seek to 0, and its sequence is recorded as the replay's.
        Assert.Equal((0, cast.SeekSequence), (cast.SeekPosition, cast.ReplaySeekSequence));

        // A range across the end of the fetched head comes from the sender through the cache.
        using var request = new HttpRequestMessage(HttpMethod.Get, TalriRelNode.RenderingUri(cast))
        { Headers = { Range = new RangeHeaderValue(1_048_000, 1_049_999) } };
        using var answer = await Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, answer.StatusCode);
        // RangeHeaderValue's end is inclusive, so 1,049,999 becomes the exclusive slice end
        // 1,050,000.
        Assert.Equal(File.ReadAllBytes(file)[1_048_000..1_050_000], await answer.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task DisplaysReportTheirStateAndAFailedOneIsOfferedAgain()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        // Nothing listens on this port, so the offer to d2 fails while d1 still counts.
        var absent = TestNode.FreePort();
        var file = TempFile(".mp4", 1000);
        Assert.Equal(1, await sender.Node.Send(file, "video", [receiver.AsDisplay("d1"),
            receiver.AsDisplay("d2") with { Port = absent }], NoWall, "loop", null, null, null));
        string State(string id) => sender.Node.SenderDisplays.Single(d => d.Id == id).State;
        // Send returns before the player has opened the file, so d1 is still Preparing.
        Assert.Equal(("Preparing", "Failed"), (State("d1"), State("d2")));

        var cast = await receiver.Shown.Next();
        // The display's player has opened the file.
        cast.MediaFile.MediaInformation(2_000_000_000, true);
        await ChannelWait.Until(() => State("d1") == "Playing");
        // A cast closed on the receiving side shows at the sender as Left, not Failed.
        await receiver.Node.CloseIncoming(cast);
        await ChannelWait.Until(() => State("d1") == "Left");

        // A node started late on d2's port lets the retry reach it.
        await using var late = await TestNode.Start(absent);
        await sender.Node.RetryDisplay("d2");
        var retried = await late.Shown.Next();
        Assert.Equal("Preparing", State("d2"));

        await sender.Node.StopSending();
        // Stopping removes the very cast object that the retry showed.
        Assert.Same(retried, await late.Removed.Next());
        Assert.False(sender.Node.IsSending);
    }

    [Fact]
    public async Task AHangingDisplayDoesNotEndTheWatchOfTheOthers()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        // A display that takes the offer, then never answers an ask.
        var port = TestNode.FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        await using var hanging = builder.Build();
        // This listener takes any offer and then holds every state ask open until the asker gives
        // up.
        hanging.MapPost("/peer/offer", () => true);
        hanging.MapGet("/peer/state/{node}/{cast}", (HttpContext http) => Task.Delay(Timeout.Infinite, http.RequestAborted));
        await hanging.StartAsync();

        // Both offers are taken, so Send counts 2 even though d2 will never answer.
        Assert.Equal(2, await sender.Node.Send(TempFile(".mp4", 1000), "video",
            [receiver.AsDisplay("d1"), receiver.AsDisplay("d2") with { Port = port }], NoWall, "loop", null, null, null));
        var cast = await receiver.Shown.Next();
        // By now the first ask of the hanging display has timed out.
        await Task.Delay(5500);
        cast.MediaFile.MediaInformation(1_000_000_000, true);
        // d1 still reaches Playing, so the hung ask to d2 did not end the watch of d1.
        await ChannelWait.Until(() => sender.Node.SenderDisplays.Single(d => d.Id == "d1").State == "Playing");
    }

    [Fact]
    public async Task ASecondCastOfTheSelectedVideoPlays()
    {
        await using var sender = await TestNode.Start();
        await using var receiver = await TestNode.Start();
        var file = TempFile(".mp4", 1000);
        Peer[] displays = [receiver.AsDisplay("d1")];
        // Selecting the video ahead of time lets the display prepare it before any cast.
        sender.Node.UpdateSelectedVideos(file, displays);
        await receiver.Prepared.Next();
        await sender.Node.Send(file, "video", displays, NoWall, "loop", null, null, null);
        await sender.Node.StopSending();
        // The first cast is shown and removed as one object, and a second cast of the same file
        // must still play.
        Assert.Same(await receiver.Shown.Next(), await receiver.Removed.Next());

        await sender.Node.Send(file, "video", displays, NoWall, "loop", null, null, null);
        (await receiver.Shown.Next()).MediaFile.MediaInformation(1_000_000_000, true);
        await ChannelWait.Until(() => sender.Node.SenderDisplays.Single().State == "Playing");
    }

    [Fact]
    public async Task ReadDimensionsMeasuresAVideo()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        // This needs ffmpeg on the PATH. It makes a 2 s, 25 fps, 320x240 clip.
        using (var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2",
            "-c:v", "mpeg4", file])) await ffmpeg.WaitForExitAsync();
        var (width, height, duration, rate) = await MediaDetails.ReadDimensions(file, default);
        Assert.Equal((320, 240, 25.0), (width, height, rate));
        // Duration is in milliseconds, and ±100 around 2000 allows for the encoder's rounding.
        Assert.InRange(duration, 1900, 2100);
    }
}
