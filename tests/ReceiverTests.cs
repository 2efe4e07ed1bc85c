using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace TalriRel.Windows;

/// <summary>The AirPlay and Google Cast receivers of a started node, on the stand-ins in stubs/.</summary>
public class ReceiverTests
{
    private const string Media = "urn:x-cast:com.google.cast.media";

    /// <summary>A node whose two receivers both listen, as the program starts them.</summary>
    private static async Task<TestNode> Start()
    {
        var test = await TestNode.Start();
        var (airPlay, cast) = (test.Part<DesktopAirPlay>("airPlay"), test.Part<DesktopCast>("cast"));
        await ChannelWait.Until(() => airPlay.State == "LISTENING 7000" && cast.State == "LISTENING");
        return test;
    }

    /// <summary>One frame as both stand-ins read them: [u32 big-endian length of the payload][head][payload].</summary>
    private static async Task Send(Stream stream, byte[] head, byte[] payload)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)payload.Length);
        await stream.WriteAsync((byte[])[.. length, .. head, .. payload]);
    }

    /// <summary>A Google Cast control message, and the receiver's answer.</summary>
    private static async Task<JsonNode> Ask(Stream stream, string ns, string dst, object body)
    {
        await Send(stream, [0], JsonSerializer.SerializeToUtf8Bytes(new { ns, dst, body }));
        var head = new byte[5];
        await stream.ReadExactlyAsync(head);
        var reply = new byte[BinaryPrimitives.ReadUInt32BigEndian(head)];
        await stream.ReadExactlyAsync(reply);
        return JsonNode.Parse(reply)!;
    }

    /// <summary>Connects a Google Cast sender and launches the app, giving its transport.</summary>
    private static async Task<(Stream Stream, string Transport)> Launch(TcpClient sender, string app)
    {
        await sender.ConnectAsync(IPAddress.Loopback, 8009);
        var status = await Ask(sender.GetStream(), "urn:x-cast:com.google.cast.receiver", "receiver-0", new { type = "LAUNCH", appId = app, requestId = 1 });
        return (sender.GetStream(), (string)status["status"]!["applications"]![0]!["transportId"]!);
    }

    [Fact]
    public async Task AGoogleCastSenderLoadsAVideoPausesItAndLeaves()
    {
        await using var receiver = await Start();
        using var sender = new TcpClient();
        var (stream, transport) = await Launch(sender, "CC1AD845");
        Task<JsonNode> ask(string ns, string dst, object body) => Ask(stream, ns, dst, body);
        var video = new Uri("http://127.0.0.1:9/clip.mp4");
        await ask(Media, transport, new { type = "LOAD", requestId = 2, currentTime = 12.5, media = new { contentId = video, contentType = "video/mp4" } });
        var cast = await receiver.Shown.Next();
        Assert.Equal(("Google Cast", video), (cast.Protocol, cast.Uri));
        await ask(Media, transport, new { type = "PAUSE", requestId = 3 });
        // A load sets the volume and plays before the pause.
        Assert.Equal([(cast, "volume"), (cast, "play"), (cast, "pause")],
            [await receiver.Reports.Next(), await receiver.Reports.Next(), await receiver.Reports.Next()]);
        // The load's play started it where the sender asked.
        Assert.Equal(12500, cast.SeekPosition);

        sender.Close();
        Assert.Same(cast, await receiver.Removed.Next());
    }

    [Fact]
    public async Task AGoogleCastMirrorWithOnlySoundIsShownOnceItsFirstSoundIsDecoded()
    {
        await using var receiver = await Start();
        using var sender = new TcpClient();
        var (stream, transport) = await Launch(sender, "0F5096E8");
        await Ask(stream, "local", transport, new { type = "OFFER" });

        // Mono Opus silence, 20 ms a packet, at the pace a sender keeps: [u32 time][key][channels][packet].
        var shown = receiver.Shown.Next();
        for (uint time = 0; !shown.IsCompleted && time < 960 * 400; time += 960)
        {
            var frame = new byte[] { 0, 0, 0, 0, 0, 1, 0xf8, 0xff, 0xfe };
            BinaryPrimitives.WriteUInt32BigEndian(frame, time);
            await Send(stream, [1], frame);
            await Task.Delay(20);
        }
        Assert.Equal("Google Cast", (await shown).Protocol);
    }

    [Fact]
    public async Task AnAirPlaySenderIsShownFromItsFirstPictureAndRemovedWhenItLeaves()
    {
        await using var receiver = await Start();
        using var sender = new TcpClient();
        await sender.ConnectAsync(IPAddress.Loopback, 7000);
        // Codec -1, big-endian: H.264 for the receiver's FFmpeg.
        await foreach (var unit in AnnexB.AccessUnits(new MemoryStream(LiveTests.Encode(20)), CancellationToken.None))
            await Send(sender.GetStream(), [0xff, 0xff, 0xff, 0xff], unit);
        var cast = await receiver.Shown.Next();
        Assert.Equal("AirPlay", cast.Protocol);

        sender.Close();
        Assert.Same(cast, await receiver.Removed.Next());
    }
}
