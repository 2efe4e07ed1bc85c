/*
 * Captures the screen through an external encoder process, splits its H.264 output into access
 * units and fans each one out to network and stream subscribers. Prepare starts the encoder and
 * the Encode loop, then waits until a keyframe carrying SPS and PPS yields the video config.
 * Publish then starts the listener, and Accept admits only sockets whose address was registered
 * with Allow or AllowRelay. Under the publication lock, PublishFrame keeps the current group of
 * pictures in a bounded opening buffer so that late joiners can start at a keyframe, and offers
 * every frame to each subscription queue. When the encoder ends, every queue is completed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace TalriRel.Windows;

internal sealed partial class LiveSource : IAsyncDisposable
{
    private int captureWidth;
    private int captureHeight;

    public LiveSource(int width, int height)
    {
        captureWidth = width;
        captureHeight = height;
        // A six-digit value drawn uniformly from 100000 to 999999, since the upper bound of
        // GetInt32 is exclusive.
        Code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
        session = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lifetime = new CancellationTokenSource();
        // The listener is only created here; Publish starts it the first time it is called.
        listener = LanAddress.ListenTcp(Port);
    }

    public string Code { get; }
    /// <summary>The port displays connect to for the stream.</summary>
    public const int Port = 48765;
    public event Action? Ended;

    private const int OpeningFrames = 24;
    private const int OpeningBytes = 6 * 1024 * 1024;
    private const long OpeningAgeUs = 1_250_000;
    private readonly long session;
    private readonly CancellationTokenSource lifetime;
    private readonly TcpListener listener;
    private readonly ConcurrentDictionary<TcpClient, Task> tasks = new();
    private readonly Dictionary<TcpClient, Subscription> sessions = new();
    private readonly object publication = new();
    private readonly List<LivePacket> opening = [];
    private int openingBytes;
    private readonly HashSet<Subscription> privateStreams = [];
    // Only read and written under publication.
    private bool encoderEnded;
    private readonly TaskCompletionSource<LivePacket> firstConfig = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private Process? encoder;
    private Task? accept;
    private Task? capture;
    private readonly ConcurrentDictionary<IPAddress, string> targets = new();
    private readonly ConcurrentDictionary<IPAddress, string> relays = new();
    private readonly ConcurrentDictionary<TcpClient, string> relaySockets = new();
    private readonly ConcurrentDictionary<string, long> relayProgress = new();
    private readonly ConcurrentDictionary<string, WallTile> layout = new();
    /// <summary>
    /// One consumer's bounded queue, plus the state that lets it skip frames it could not decode
    /// after an overflow.
    /// </summary>
    private sealed class Subscription
    {
        /// <summary>
        /// A capacity of 24 matches OpeningFrames. Several publishers may write, but only the one
        /// loop that owns the subscription reads.
        /// </summary>
        public readonly Channel<LivePacket> Queue = Channel.CreateBounded<LivePacket>(new BoundedChannelOptions(24)
        {
            SingleReader = true, SingleWriter = false,
        });
        private bool needsKey;
        // Frames at or below this sequence are already rendered.
        private long retiredThrough = -1;

        public void AwaitKey() => needsKey = true;

        public void Offer(LivePacket frame)
        {
            // While a key is awaited, non-key frames are dropped. Bit 0 of Flags marks a keyframe,
            // which Encode sets as 3 versus 2.
            if (needsKey && (frame.Flags & 1) == 0) return;
            // Do not block under publication lock; a saturated subscriber restarts
            // from the next keyframe instead of receiving undecodable references.
            if (Queue.Writer.TryWrite(frame)) needsKey = false;
            else
            {
                // On overflow, the dropped frame's sequence is recorded. The cast to uint keeps
                // the stored value non-negative, so it is never mistaken for the -1 "no
                // retirement" marker.
                Volatile.Write(ref retiredThrough, (uint)frame.Sequence);
                needsKey = true;
            }
        }

        /// <summary>
        /// Called by the reader for each dequeued packet. It reports whether the packet lies at or
        /// before the last dropped sequence and should therefore be skipped.
        /// </summary>
        public bool Retired(LivePacket packet)
        {
            if (packet.Type != LiveWire.Frame) return false;
            var through = Volatile.Read(ref retiredThrough);
            if (through < 0) return false;
            // Sequences are modular, so retirement is decided against
            // the gap from the newest rendered frame rather than by ordering.
            if (unchecked(packet.Sequence - (int)through) <= 0) return true;
            // The stream moved past the retired point; clear it with a
            // compare-exchange so a newer retirement stored by the publisher
            // is never discarded.
            Interlocked.CompareExchange(ref retiredThrough, -1, through);
            return false;
        }
    }

    public long SelectionPts
    {
        // The timestamp of the newest buffered frame, or 0 when nothing is buffered.
        get { lock (publication) return opening.Count == 0 ? 0 : opening[^1].PtsUs; }
    }

    /// <summary>
    /// Streams the video config, then a snapshot of the opening buffer, then live frames until the
    /// queue completes or the token is cancelled.
    /// </summary>
    internal async Task WriteSelected(Stream output, CancellationToken token)
    {
        var video = await firstConfig.Task.WaitAsync(token).ConfigureAwait(false);
        var subscription = new Subscription();
        LivePacket[] drain;
        // Snapshotting the buffer and registering the subscription under the same lock as
        // PublishFrame means no frame falls between the drained snapshot and the live queue, and
        // none is sent twice.
        lock (publication)
        {
            if (encoderEnded) return; // the encoder exited between capture and registration
            // The buffer is replayed only if its oldest frame is at most 1.25 s old on the
            // monotonic clock. Otherwise the subscriber waits for the next keyframe.
            drain = opening.Count == 0
                    || TalriRelNode.MonotonicNs() / 1_000 - opening[0].PtsUs > OpeningAgeUs
                ? [] : opening.ToArray();
            if (drain.Length == 0) subscription.AwaitKey();
            privateStreams.Add(subscription);
        }
        try
        {
            await LiveWire.Write(output, video, token);
            foreach (var frame in drain)
                await LiveWire.Write(output, frame, token);
            await foreach (var frame in subscription.Queue.Reader.ReadAllAsync(token))
            {
                if (subscription.Retired(frame)) continue;
                await LiveWire.Write(output, frame, token);
            }
        }
        finally
        {
            // Unregistering in finally stops PublishFrame from offering frames to a queue whose
            // reader has gone, whether the write failed or was cancelled.
            lock (publication) privateStreams.Remove(subscription);
        }
    }

    public int BitrateKbps { get; private set; }
    /// <summary>
    /// True only while the listener loop was started, the capture loop is still running and the
    /// object is not disposed.
    /// </summary>
    public bool Published => accept is not null && capture?.IsCompleted == false && disposed == 0;

    public void RemoveTargets(Peer[] peers)
    {
        foreach (var display in peers)
        {
            targets.TryRemove(display.Address, out _);
            layout.TryRemove(display.Node, out _);
        }
    }
    private int disposed;
    public async Task Prepare(CancellationToken token)
    {
        // Clearing the low bit rounds each dimension down to even, which yuv420p needs; for
        // example, 1367 becomes 1366.
        var width = captureWidth & ~1;
        var height = captureHeight & ~1;
        var pixels = (long)width * height;
        // Bitrate tiers by pixel count. For 1920x1080 = 2,073,600 pixels, the count is at most
        // 3,000,000 but above 1,000,000, giving 3000 kbps; 1280x720 = 921,600 gives 2000.
        var kbps = pixels <= 3_000_000
            ? (pixels <= 250_000 ? 500 : pixels <= 500_000 ? 1200 : pixels <= 1_000_000 ? 2000 : 3000)
            : (pixels <= 5_000_000 ? 4000 : 6000);
        BitrateKbps = kbps;
        var env = Environment.GetEnvironmentVariable("TALRIREL_CAPTURE_WINDOW");
        string[] source = !string.IsNullOrWhiteSpace(env)
            // gdigrab captures one top-level window's own client surface (its
            // coordinates, clipped by whatever hides it) instead of a fixed
            // virtual-desktop rectangle. No match is a hard error.
            ? ["-f", "gdigrab", "-framerate", 18.ToString(), "-i", "title=" + env]
            : ["-f", "gdigrab", "-framerate", 18.ToString(),
                "-video_size", $"{width}x{height}", "-i", "desktop"];
        token.ThrowIfCancellationRequested();
        // A GOP of 18 at 18 fps puts a keyframe about once a second. AUD insertion gives
        // AnnexB.AccessUnits delimiters to split on.
        encoder = LiveCodec.Start([
            "-hide_banner", "-loglevel", "error", .. source,
            "-an",
            "-vf", $"scale={width}:{height}",
            "-c:v", "libopenh264", "-pix_fmt", "yuv420p", "-profile:v", "constrained_baseline",
            "-rc_mode", "bitrate", "-b:v", kbps + "k", "-maxrate", kbps + "k", "-bufsize", kbps + "k",
            "-g", 18.ToString(), "-bsf:v", "h264_metadata=aud=insert", "-f", "h264", "pipe:1"
        ]);
        capture = Encode(width, height, 18, kbps, lifetime.Token);
        // Fails with a timeout after 6 s, or with the exception Encode stored if the encoder ended
        // first.
        await firstConfig.Task.WaitAsync(TimeSpan.FromSeconds(6), token).ConfigureAwait(false);
    }

    public void Publish(IReadOnlyDictionary<string, WallTile> assignments)
    {
        // Requires a ready config and a running capture loop. Repeated calls only merge layout
        // entries, and the listener is started once.
        if (!firstConfig.Task.IsCompletedSuccessfully || capture?.IsCompleted != false)
            throw new InvalidOperationException("Screen capture is not ready.");
        lock (publication)
        {
            foreach (var assignment in assignments) layout[assignment.Key] = assignment.Value;
            if (accept is not null) return;
            listener.Start();
            accept = Accept(lifetime.Token);
        }
    }
    public void Allow(Peer display) { targets[display.Address] = display.Node; }
    public void AllowRelay(IPAddress address, string id) { relays[address] = "relay-" + id; }

    public bool RelayIsSending(string id) =>
        relayProgress.TryGetValue("relay-" + id, out var at) && Environment.TickCount64 - at < 1_500;

    public void RetireRelay(IPAddress address, string id)
    {
        var relay = "relay-" + id;
        // The pair overload removes the entry only if the address still maps to this relay, so a
        // newer registration from the same address survives.
        relays.TryRemove(new KeyValuePair<IPAddress, string>(address, relay));
        foreach (var (socket, owner) in relaySockets)
            if (owner == relay) socket.Dispose();
        relayProgress.TryRemove(relay, out _);
    }

    private void PublishFrame(LivePacket frame)
    {
        lock (publication)
        {
            var keyframe = (frame.Flags & 1) != 0;
            // When the previous group no longer fits the budget, it is dropped whole.
            if (keyframe || opening.Count != 0 && (opening.Count >= OpeningFrames
                || frame.Bytes.Length > OpeningBytes - openingBytes
                || frame.PtsUs - opening[0].PtsUs > OpeningAgeUs))
            { opening.Clear(); openingBytes = 0; }
            // Non-key frames are appended only to a buffer that already starts with a keyframe, so
            // a cleared buffer stays empty until the next key.
            if (keyframe || opening.Count != 0)
                if (frame.Bytes.Length <= OpeningBytes)  // a lone oversized picture is never drained; it rejoins at the next keyframe
                { opening.Add(frame); openingBytes += frame.Bytes.Length; }
            foreach (var subscription in sessions.Values) subscription.Offer(frame);
            foreach (var subscription in privateStreams) subscription.Offer(frame);
        }
    }

    private async Task Encode(int w, int h, int fps, int kbps, CancellationToken token)
    {
        // Sequence numbers start at 1, and units that arrive before a usable config are discarded
        // rather than numbered.
        var units = AnnexB.AccessUnits(encoder!.StandardOutput.BaseStream, token);
        try
        {
            var sequence = 0;
            await foreach (var unit in units.ConfigureAwait(false))
            {
                var nalUnits = AnnexB.Units(unit).ToArray();
                // In H.264, NAL type 5 is an IDR slice; types 7 and 8 are the SPS and PPS that the
                // first config is built from.
                var key = nalUnits.Any(u => u.Type == 5);
                if (!firstConfig.Task.IsCompleted && key)
                {
                    var sps = nalUnits.FirstOrDefault(u => u.Type == 7);
                    var pps = nalUnits.FirstOrDefault(u => u.Type == 8);
                    if (sps.Length > 0 && pps.Length > 0) // never publish an unparameterized key
                        firstConfig.TrySetResult(LiveWire.Control(LiveWire.Video, new VideoConfig(
                            w, h, 1, Convert.ToBase64String(unit, sps.Start, sps.Length),
                            Convert.ToBase64String(unit, pps.Start, pps.Length), fps, kbps)));
                }
                if (firstConfig.Task.IsCompletedSuccessfully)
                {
                    var frame = new LivePacket(LiveWire.Frame, key ? 3 : 2, ++sequence,
                        TalriRelNode.MonotonicNs() / 1_000, unit);
                    PublishFrame(frame);
                }
            }

            // Has no effect if the config was already set; otherwise, Prepare learns that the
            // encoder produced nothing.
            firstConfig.TrySetException(new IOException("Screen encoder ended before it produced a frame."));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        { firstConfig.TrySetException(ex); }
        finally
        {
            // Setting encoderEnded and completing every queue under the lock lets readers finish
            // their queued frames and makes later WriteSelected calls return at once.
            lock (publication)
            {
                encoderEnded = true;
                foreach (var subscription in sessions.Values)
                    subscription.Queue.Writer.TryComplete();
                foreach (var subscription in privateStreams)
                    subscription.Queue.Writer.TryComplete();
            }
            // Ended is raised only for an exit that neither cancellation nor disposal caused.
            if (!lifetime.IsCancellationRequested && Volatile.Read(ref disposed) == 0)
                Ended?.Invoke();
        }
    }

    private async Task Accept(CancellationToken token)
    {
        try
        {
            while (true)
            {
                var socket = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                if (socket.Client.RemoteEndPoint is not IPEndPoint remote) { socket.Dispose(); continue; }
                // A dual-stack listener reports IPv4 senders in the v4-mapped v6 form.
                var local = socket.Client.LocalEndPoint as IPEndPoint;
                // Maps the remote address to the form that Allow and AllowRelay store it under, so
                // the lookups below can match.
                var address = LanAddress.OnLocalLink(remote.Address, local?.Address);
                if (!targets.ContainsKey(address) && !relays.ContainsKey(address)) { socket.Dispose(); continue; }
                socket.NoDelay = true;
                var task = Serve(socket, address, token);
                tasks[socket] = task;
                // Each served socket is tracked until its task ends, so DisposeAsync can close it
                // and await it.
                _ = task.ContinueWith(_ => tasks.TryRemove(socket, out _), TaskScheduler.Default);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        listener.Stop();
        // Stopping the encoder ends its output pipe, which lets the Encode loop finish; closing
        // the sockets unblocks the serving tasks awaited below.
        LiveCodec.Stop(encoder);
        foreach (var socket in tasks.Keys) socket.Dispose();
        Task[] background = [accept ?? Task.CompletedTask, capture ?? Task.CompletedTask];
        await Task.WhenAll(background).ConfigureAwait(false);
        await Task.WhenAll(tasks.Values).ConfigureAwait(false);
        encoder?.Dispose();
        lifetime.Dispose();
    }
}
