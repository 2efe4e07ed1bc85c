/*
 * Tests the live video path: the H.264 encoder output, AnnexB splitting, LiveWire framing, the
 * viewer's decode and reconnection, and stall detection. Encode runs FFmpeg to make a real stream,
 * and AnnexB.AccessUnits splits it into whole pictures. The viewer test plays the source side
 * itself over a loopback TCP socket. It reads the viewer's hello, then sends the video settings,
 * the tile and the frames in that order, and checks what the viewer paints and counts.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Xunit;

namespace TalriRel.Windows;

public class LiveTests
{
    /// <summary>An H.264 stream as LiveSource's encoder makes it: a delimiter before every picture.</summary>
    internal static byte[] Encode(int frames)
    {
        // A 320x240 test pattern at 10 frames a second, baseline profile, and a keyframe every 6
        // frames (-g 6). Raw H.264 goes to stdout with an access unit delimiter inserted.
        using var ffmpeg = LiveCodec.Start(["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10",
            "-frames:v", frames.ToString(), "-c:v", "libx264", "-profile:v", "baseline", "-pix_fmt", "yuv420p", "-g", "6",
            "-bsf:v", "h264_metadata=aud=insert", "-f", "h264", "pipe:1"]);
        using var bytes = new MemoryStream();
        // All of stdout is read before the process is disposed, so the whole stream is in memory.
        ffmpeg.StandardOutput.BaseStream.CopyTo(bytes);
        return bytes.ToArray();
    }

    private static async Task<List<byte[]>> Units(Stream stream)
    {
        List<byte[]> units = [];
        await foreach (var unit in AnnexB.AccessUnits(stream, CancellationToken.None)) units.Add(unit);
        return units;
    }

    /// <summary>Hands out a few bytes per read, so start codes straddle the reads.</summary>
    private sealed class Trickle(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Each read is capped at 7 bytes, so a 4-byte start code often spans two reads.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) =>
            base.ReadAsync(buffer[..Math.Min(7, buffer.Length)], token);
    }

    [Fact]
    public async Task AnnexBSplitsAStreamIntoItsAccessUnits()
    {
        var stream = Encode(12);
        var units = await Units(new Trickle(stream));
        // Joining the units back gives the exact input: no byte is dropped or duplicated at the
        // splits.
        Assert.Equal(stream, units.SelectMany(unit => unit));
        Assert.Equal(12, units.Count);
        // Every unit begins with its delimiter, NAL type 9.
        Assert.All(units, unit => Assert.Equal(9, AnnexB.Units(unit).First().Type));
        // The first unit holds the delimiter, SPS (7), PPS (8), SEI (6) and an IDR slice (5).
        Assert.Equal([9, 7, 8, 6, 5], AnnexB.Units(units[0]).Select(nal => nal.Type));
        // With -g 6, units 0 and 6 of the 12 hold an IDR slice, which is why i % 6 == 0 is
        // expected.
        Assert.Equal(Enumerable.Range(0, 12).Select(i => i % 6 == 0),
            units.Select(unit => AnnexB.Units(unit).Any(nal => nal.Type == 5)));
        // A unit's bytes stop before the leading zero of the next one's start code.
        var sps = AnnexB.Units(units[0]).ElementAt(1);
        // Right after the SPS come a four-byte start code and 0x68, whose low five bits give type
        // 8, the PPS.
        Assert.Equal([0, 0, 0, 1, 0x68], units[0].AsSpan(sps.Start + sps.Length, 5).ToArray());
    }

    [Fact]
    public async Task LiveWireWritesAndReadsBackEachPacketKind()
    {
        var config = new VideoConfig(1920, 1080, 1, "Z0I=", "aM4=", 18, 3000);
        var tile = new WallTile(new WallRect(0, 0, 3840, 1080), new WallRect(1920, 0, 1920, 1080), 90);
        var frame = new LivePacket(LiveWire.Frame, 3, -7, 123_456_789, [0, 0, 1, 9, 0xF0]);
        using var wire = new MemoryStream();
        // One of each packet kind goes onto a single stream, so every read must end exactly where
        // the next packet starts.
        foreach (var packet in new[] { LiveWire.Control(LiveWire.Video, config), frame, LiveWire.Control(LiveWire.Tile, tile),
            LiveWire.Control(LiveWire.Hello, new { Code = "123456" }), LiveWire.Control(LiveWire.Answer, new long[] { 1, 2, 3 }) })
            await LiveWire.Write(wire, packet, CancellationToken.None);
        wire.Position = 0;
        async Task<LivePacket> next() => (await LiveWire.Read(wire, CancellationToken.None))!;

        Assert.Equal(config, LiveWire.Value<VideoConfig>(await next()));
        var read = await next();
        // Record equality compares arrays by reference, so Bytes is swapped in to compare the
        // other fields. The bytes are then checked by content.
        Assert.Equal(frame, read with { Bytes = frame.Bytes });
        Assert.Equal(frame.Bytes, read.Bytes);
        Assert.Equal(tile, LiveWire.Value<WallTile>(await next()));
        Assert.Equal("123456", LiveWire.Value<JsonElement>(await next()).Str("Code"));
        Assert.Equal(new long[] { 1, 2, 3 }, LiveWire.Value<long[]>(await next()));
        // A clean end of stream between packets reads as null, not as an error.
        Assert.Null(await LiveWire.Read(wire, CancellationToken.None));

        // A stream cut inside a packet, or a packet that is not what its type says, is an error.
        using var cut = new MemoryStream();
        await LiveWire.Write(cut, frame, CancellationToken.None);
        // Dropping the last 2 bytes leaves a packet incomplete, so the read throws
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => LiveWire.Read(new MemoryStream(cut.ToArray()[..^2]), CancellationToken.None));
        Assert.Throws<FormatException>(() => LiveWire.Value<VideoConfig>(frame));
    }

    [Fact]
    public async Task AViewerDecodesALiveStreamAndFollowsItsRouteUntilCancelled()
    {
        var units = await Units(new MemoryStream(Encode(40)));
        var nals = AnnexB.Units(units[0]).ToArray();
        // Base64 of the SPS (7) or PPS (8) NAL cut from the first unit. These are what the Video
        // settings carry.
        string parameters(int type) => Convert.ToBase64String(units[0], nals.First(n => n.Type == type).Start, nals.First(n => n.Type == type).Length);
        var tile = new WallTile(new WallRect(0, 0, 640, 240), new WallRect(320, 0, 320, 240));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The cast points the viewer at this listener's port, and "654321" is the code its hello
        // must carry.
        var cast = new Incoming(1, "live", new Uri("http://127.0.0.1/"), null, false, false, IPAddress.Loopback,
            ((IPEndPoint)listener.LocalEndpoint).Port, "654321");

        var source = Task.Run(async () =>
        {
            using var display = await listener.AcceptTcpClientAsync();
            var stream = display.GetStream();
            var hello = await LiveWire.Read(stream, CancellationToken.None);
            Assert.Equal("654321", LiveWire.Value<JsonElement>(hello!).Str("Code"));
            // The settings name the first frame as the opening, so pictures show only with FFmpeg's
            // timing of them.
            var first = TalriRelNode.MonotonicNs() / 1_000;
            await LiveWire.Write(stream, LiveWire.Control(LiveWire.Video, new VideoConfig(320, 240, 1, parameters(7), parameters(8), 10, 500))
                with { PtsUs = first }, CancellationToken.None);
            await LiveWire.Write(stream, LiveWire.Control(LiveWire.Tile, tile), CancellationToken.None);
            for (var i = 0; i < units.Count; i++)
            {
                var key = AnnexB.Units(units[i]).Any(n => n.Type == 5);
                // Only the first frame gets the opening timestamp. The rest are stamped with the
                // current monotonic time in microseconds.
                var pts = i == 0 ? first : TalriRelNode.MonotonicNs() / 1_000;
                await LiveWire.Write(stream, new LivePacket(LiveWire.Frame, key ? 3 : 2, i, pts, units[i]), CancellationToken.None);
                await Task.Delay(40);
            }
            // The source stays connected until the viewer leaves.
            await LiveWire.Read(stream, CancellationToken.None);
        });

        var frames = Channel.CreateUnbounded<byte[]>();
        var tiles = Channel.CreateUnbounded<WallTile>();
        using var stop = new CancellationTokenSource();
        var play = LiveViewer.Play(cast, pixels => frames.Writer.TryWrite(pixels), layout => tiles.Writer.TryWrite(layout),
            1920, 1080, "test-desktop", stop.Token);

        // The tile arrives before any picture.
        Assert.Equal(tile, await tiles.Next());
        for (var i = 0; i < 5; i++)
        {
            var pixels = await frames.Next();
            // At least 960×540 pixels at 4 bytes each, half the given 1920x1080 desktop in each
            // direction.
            Assert.True(pixels.Length >= 960 * 540 * 4);
            // The 4:3 picture keeps its shape between black bars.
            Assert.Contains(Enumerable.Range(120, 720), x => pixels[(270 * 960 + x) * 4 + 1] != 0);
            Assert.Equal(0, pixels[(270 * 960 + 10) * 4 + 1]);
            // Painted frames are rented from the shared ArrayPool and are handed back once
            // checked.
            ArrayPool<byte>.Shared.Return(pixels);
        }
        // Every unit sent must be counted as an input on the cast.
        await ChannelWait.Until(() => source.IsCompleted || Interlocked.Read(ref cast.LiveInputs) == units.Count);
        Assert.Equal(units.Count, Interlocked.Read(ref cast.LiveInputs));

        // A newer route moves the viewer to the new endpoint, and the old connection closes.
        using var moved = new TcpListener(IPAddress.Loopback, 0);
        moved.Start();
        // A route to the new listener is accepted. The viewer then connects there with a fresh
        // hello, and its old connection closes, which lets the source task finish.
        Assert.True(cast.SetRoute(new(IPAddress.Loopback, ((IPEndPoint)moved.LocalEndpoint).Port, 1)));
        using var again = await moved.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(LiveWire.Hello, (await LiveWire.Read(again.GetStream(), CancellationToken.None))!.Type);
        await source.WaitAsync(TimeSpan.FromSeconds(10));
        stop.Cancel();
        // Cancelling the token ends Play with an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => play.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void AStallOfTheNetworkIsToldFromAStillScreen()
    {
        var cast = new Incoming(1, "live", new Uri("http://127.0.0.1/"), null, false, false, IPAddress.Loopback, 1, "1");
        // Inputs stopped after the paint at 10 s and came back at 11 s in a new run.
        cast.InputRunStartMs = 11_000;
        // The paint at 10 000 ms came 1000 ms before the inputs resumed at 11 000 ms, which counts
        // as a sustained gap.
        Assert.True(TalriRelNode.SustainedInputGap(cast, 10_000, 11_000, 1));
        // No paint observed yet, or a short wait, is no stall.
        Assert.False(TalriRelNode.SustainedInputGap(cast, 0, 11_000, 1));
        // A paint at 10 800 ms leaves only 200 ms before the run restarted, which is not reported.
        Assert.False(TalriRelNode.SustainedInputGap(cast, 10_800, 11_000, 1));
        // Inputs kept coming through the wait: the screen was still, not the network.
        cast.InputRunStartMs = 5_000;
        Assert.False(TalriRelNode.SustainedInputGap(cast, 10_000, 11_000, 12));
    }
}
