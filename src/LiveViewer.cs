using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;

namespace TalriRel.Windows;

/// <summary>
/// The receiving side of a live source: reads its wire and decodes the pictures through FFmpeg
/// into 960×540 BGRA frames for the window.
/// </summary>
internal static class LiveViewer
{
    private const int Width = 960, Height = 540, FrameBytes = Width * Height * 4;
    /// <summary>
    /// Inputs further apart than this start a new run, and a picture left standing this long is a
    /// visible stall.
    /// </summary>
    internal const long InputGapMs = 500;

    /// <summary>
    /// The -vf value for 960×540 output. A single display keeps the picture's shape inside bars; a
    /// wall session stretches the whole picture over the frame, because the window maps it back
    /// onto the wall's content rectangle and crops its own tile from it.
    /// </summary>
    public static string OutputScale(bool wallSession) => wallSession
        ? $"scale={Width}:{Height}"
        : $"scale={Width}:{Height}:force_original_aspect_ratio=decrease,pad={Width}:{Height}:-1:-1";

    /// <summary>
    /// Reads one frame into a pooled buffer that the receiver returns; throws EndOfStreamException
    /// where FFmpeg's output ends.
    /// </summary>
    public static async Task<byte[]> ReadFrame(Stream stream, CancellationToken token)
    {
        var pixels = ArrayPool<byte>.Shared.Rent(FrameBytes);
        try
        {
            await stream.ReadExactlyAsync(pixels.AsMemory(0, FrameBytes), token).ConfigureAwait(false);
            return pixels;
        }
        catch
        {
            ArrayPool<byte>.Shared.Return(pixels);
            throw;
        }
    }

    /// <summary>
    /// Stops a decoder once: its work is cancelled, the process ended and its timestamp channels
    /// completed at once; the returned task waits for the exit before disposing.
    /// </summary>
    public static ValueTask StopProcess(Process process, CancellationTokenRegistration interrupt,
        CancellationTokenSource lifetime, Channel<(long, double)>[] channels, ref bool disposed)
    {
        if (disposed) return ValueTask.CompletedTask;
        disposed = true;
        lifetime.Cancel();
        interrupt.Dispose();
        LiveCodec.Stop(process);
        foreach (var channel in channels) channel.Writer.TryComplete();
        return new(Exited(process, lifetime));

        static async Task Exited(Process process, CancellationTokenSource lifetime)
        {
            try { await process.WaitForExitAsync().ConfigureAwait(false); }
            catch (InvalidOperationException) { }
            process.Dispose();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Plays the cast's live source until the token is cancelled or the stream ends. When SetRoute
    /// moves the cast to a newer route, the viewer connects there instead.
    /// </summary>
    public static async Task Play(Incoming cast, Action<byte[]> frame, Action<WallTile> layout, int screenW,
        int screenH, string name, CancellationToken token, ReceiverAudio? audio = null)
    {
        var hello = LiveWire.Control(LiveWire.Hello, new { Code = cast.Code ?? "", Name = name, Width = screenW, Height = screenH });
        while (true)
        {
            using var work = CancellationTokenSource.CreateLinkedTokenSource(token);
            var route = cast.BeginRoute(work);
            try
            {
                await Watch(cast, route, hello, frame, layout, audio, work.Token).ConfigureAwait(false);
                return;
            }
            // SetRoute cancelled the work for a newer route; whatever the old one failed with stays behind.
            catch (Exception) when (work.IsCancellationRequested && !token.IsCancellationRequested) { }
            finally { cast.EndRoute(work); }
        }
    }

    private static async Task Watch(Incoming cast, Incoming.LiveRoute route, LivePacket hello, Action<byte[]> frame,
        Action<WallTile> layout, ReceiverAudio? audio, CancellationToken token)
    {
        using var client = new TcpClient(route.Host.AddressFamily) { NoDelay = true };
        await client.ConnectAsync(route.Host, route.Port, token).ConfigureAwait(false);
        var stream = client.GetStream();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var wall = cast.WallSession;
        var timing = new LiveWallTiming();
        // Frames wait here for the decoder, so the reading goes on and clock answers are timed
        // when they arrive, not when FFmpeg takes more input; about three seconds of frames.
        var pending = Channel.CreateBounded<LivePacket>(new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = true });
        Process? decoder = null;
        var decoding = Task.CompletedTask;
        long received = 0;
        try
        {
            await LiveWire.Write(stream, hello, stop.Token).ConfigureAwait(false);
            while (await LiveWire.Read(stream, stop.Token).ConfigureAwait(false) is { } packet)
            {
                var now = TalriRelNode.MonotonicNs();
                switch (packet.Type)
                {
                    case LiveWire.Video when decoder is null:
                        var config = LiveWire.Value<VideoConfig>(packet);
                        timing.SetOpening(packet.PtsUs, wall);
                        decoder = StartDecoder(wall, timing);
                        decoding = Task.WhenAll(Guard(Feed(decoder, config, pending.Reader, stop.Token)),
                            Guard(Present(decoder, timing, frame, stop.Token)));
                        break;
                    case LiveWire.Frame when decoder is not null:
                        CountInput(cast);
                        if (received++ == 0) timing.StartCopy(packet.PtsUs, now);
                        else timing.Received(packet.PtsUs, now);
                        await pending.Writer.WriteAsync(packet, stop.Token).ConfigureAwait(false);
                        break;
                    case LiveWire.Tile:
                        layout(LiveWire.Value<WallTile>(packet));
                        break;
                    case LiveWire.Answer:
                        var times = LiveWire.Value<long[]>(packet);
                        timing.Pong(times[0], times[1], times[2], now);
                        break;
                    case LiveWire.AudioConfig:
                        audio?.Configure(packet.Bytes);
                        break;
                    case LiveWire.AudioFrame:
                        // On a wall the sound waits for its pictures' deadline; otherwise it plays now.
                        audio?.Frame(packet.Bytes, wall && timing.TryMapCapture(packet.PtsUs / 1_000, now, out var capture, out _)
                            ? capture + LiveWallTiming.PresentationDelayNs : now);
                        break;
                }
                // Only a wall schedules by the source's clock, so only a wall probes it.
                if (wall && timing.ProbeIfDue(now) is var probe and not 0)
                    await LiveWire.Write(stream, LiveWire.Control(LiveWire.Probe, new[] { probe }), stop.Token).ConfigureAwait(false);
            }
            // The source ended: the frames already received are still shown.
            pending.Writer.TryComplete();
            await decoding.ConfigureAwait(false);
        }
        finally
        {
            stop.Cancel();
            pending.Writer.TryComplete();
            LiveCodec.Stop(decoder);
            await decoding.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            decoder?.Dispose();
        }

        // A failed side of the decoder stops the other and the connection.
        async Task Guard(Task part)
        {
            try { await part.ConfigureAwait(false); }
            catch { stop.Cancel(); throw; }
        }
    }

    private static void CountInput(Incoming cast)
    {
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref cast.LastInputMs) >= InputGapMs) Interlocked.Exchange(ref cast.InputRunStartMs, now);
        Interlocked.Exchange(ref cast.LastInputMs, now);
        Interlocked.Increment(ref cast.LiveInputs);
    }

    private static Process StartDecoder(bool wall, LiveWallTiming timing)
    {
        long index = 0;
        // FFmpeg 5.1 has no per-frame statistics, so showinfo reports each frame that leaves the
        // filters; its pts is in the Matroska time base of 1/1000, and TimedAvcInput stamps the
        // frames with the source's clock. No -fflags nobuffer: with it, the frames read while
        // probing are dropped, and with them the opening group.
        return LiveCodec.Start([
            "-hide_banner", "-nostats", "-loglevel", "info",
            "-flags", "low_delay", "-probesize", "32", "-analyzeduration", "0",
            "-copyts", "-f", "matroska", "-i", "pipe:0", "-map", "0:v:0", "-an",
            "-vf", OutputScale(wall) + ",showinfo=checksum=0", "-fps_mode", "passthrough",
            // One encoder thread, or each picture waits in the pipe for the next.
            "-pix_fmt", "bgra", "-threads", "1", "-flush_packets", "1", "-f", "rawvideo", "pipe:1"
        ], true, line =>
        {
            var at = line?.IndexOf(" pts:", StringComparison.Ordinal) ?? -1;
            if (at < 0 || !line!.Contains("showinfo", StringComparison.Ordinal)) return;
            var pts = line[(at + 5)..].TrimStart().Split(' ')[0];
            timing.Output($"MuplexFrame {index++} {pts} 1/1000");
        });
    }

    private static async Task Feed(Process decoder, VideoConfig config, ChannelReader<LivePacket> frames, CancellationToken token)
    {
        var stream = decoder.StandardInput.BaseStream;
        var input = new TimedAvcInput(stream);
        input.Configure([0, 0, 0, 1, .. Convert.FromBase64String(config.Sps)], [0, 0, 0, 1, .. Convert.FromBase64String(config.Pps)]);
        await foreach (var frame in frames.ReadAllAsync(token).ConfigureAwait(false))
        {
            await input.Write(frame, config.Width, config.Height, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
        // Closing the input lets FFmpeg finish the frames it holds.
        stream.Close();
    }

    private static async Task Present(Process decoder, LiveWallTiming timing, Action<byte[]> frame, CancellationToken token)
    {
        var output = decoder.StandardOutput.BaseStream;
        for (long index = 0; ; index++)
        {
            byte[] pixels;
            try { pixels = await ReadFrame(output, token).ConfigureAwait(false); }
            catch (EndOfStreamException) { return; }
            var handed = false;
            try
            {
                // Ownership passes to the window with the frame.
                if (await timing.WaitForFrame(index, token).ConfigureAwait(false)) { handed = true; frame(pixels); }
            }
            finally { if (!handed) ArrayPool<byte>.Shared.Return(pixels); }
        }
    }
}
