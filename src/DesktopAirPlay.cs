/*
 * Runs a native AirPlay receiver and ties its callbacks to the node's incoming sessions. Start
 * calls velsaren_start on a pool thread with five managed callbacks. Register publishes service
 * records, and Begin creates a Peer per connection and opens an external session on the node.
 * Packet copies each payload and sends negative codecs to the peer's FFmpeg video pipeline and the
 * rest to its native audio decoder. ChangeVolume sets the gain, and End disposes the peer and
 * closes its session. DisposeAsync stops the receiver, ends the remaining peers, closes the
 * records and then releases the callbacks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace TalriRel.Windows;

/// <summary>AirPlay receiver: audio decoded natively, video transmuted through FFmpeg into an attached display.</summary>
internal sealed class DesktopAirPlay : IAsyncDisposable
{
    /// <summary>
    /// Per-connection state; a lock on the instance guards the decoder, sound handle, mute and
    /// gain, shared by the native audio callback and the display's mute event.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        public Incoming? Cast;
        public readonly DesktopMirrorStream Display = new();
        /// <summary>
        /// Queues compressed video for FFmpeg; when 48 are waiting the oldest is dropped rather
        /// than blocking the native caller.
        /// </summary>
        private readonly Channel<byte[]> video = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 48)
        { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest });
        private readonly CancellationTokenSource end = new();
        private int videoStarted;
        private int codecType;
        private bool muted = true;
        private float gain = 1f;
        private bool closed, audioPresented;
        private nint decoder, sound;
        private readonly short[] pcm = new short[2048 * 2];

        /// <summary>
        /// Muting from the display closes the sound output at once; the next unmuted Audio call
        /// opens a new one.
        /// </summary>
        public Peer(ulong id) => Display.MuteChanged = mute =>
        {
            lock (this) { muted = mute; if (mute) CloseSound(); }
        };

        public void SetVolume(float db)
        {
            // Converts decibels to linear amplitude as 10^(db/20), clamped to 0..1: 0 dB gives 1,
            // -6 dB gives about 0.5, and any positive value is held at 1.
            lock (this) { gain = Math.Clamp((float)Math.Pow(10, db / 20), 0f, 1f); }
        }

        public void Video(byte[] bytes, int codec)
        {
            // Only the first video packet starts the transmuter, using that packet's codec; later
            // codec values do not restart it.
            if (Interlocked.Exchange(ref videoStarted, 1) == 0) _ = Task.Run(() => Decode(codec));
            video.Writer.TryWrite(bytes);
        }

        private async Task Decode(int codec)
        {
            if (LiveCodec.Executable is null) return;
            Process? process = null;
            CancellationToken token = end.Token;
            try
            {
                ProcessStartInfo start = new(LiveCodec.Executable)
                { UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // -3 selects IVF, -2 raw HEVC, and any other negative code raw H.264.
                string type = codec == -3 ? "ivf" : codec == -2 ? "hevc" : "h264";
                // Minimal probing and low_delay favour getting the first frame out quickly; each
                // decoded frame comes back on stdout as a 32-bit BGRA BMP file.
                foreach (string argument in new[] { "-hide_banner", "-loglevel", "error", "-probesize", "32",
                    "-analyzeduration", "0", "-flags", "low_delay", "-f", type, "-i", "pipe:0", "-an",
                    "-pix_fmt", "bgra", "-threads", "1", "-c:v", "bmp", "-f", "image2pipe", "pipe:1" })
                    start.ArgumentList.Add(argument);
                process = Process.Start(start) ?? throw new IOException("FFmpeg did not start");
                process.BeginErrorReadLine();
                using CancellationTokenRegistration stop = token.Register(() =>
                { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
                Stream input = process.StandardInput.BaseStream;
                // Drains the video channel into stdin; closing stdin lets FFmpeg flush and exit.
                Task write = Task.Run(async () =>
                {
                    try { await foreach (byte[] bytes in video.Reader.ReadAllAsync(token))
                            await input.WriteAsync(bytes, token).ConfigureAwait(false); }
                    catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
                    finally { input.Close(); }
                });
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        Stream output = process.StandardOutput.BaseStream;
                        // 54 bytes cover the 14-byte file header and the 40-byte info header.
                        byte[] header = new byte[54];
                        await output.ReadExactlyAsync(header, token).ConfigureAwait(false);
                        // Offsets 2, 10, 18 and 22 hold file size, pixel data offset, width and
                        // height; byte 28 is the bits per pixel.
                        int size = BitConverter.ToInt32(header, 2),
                            offset = BitConverter.ToInt32(header, 10),
                            width = BitConverter.ToInt32(header, 18),
                            height = BitConverter.ToInt32(header, 22);
                        // Accepts only a 32-bit "BM" bitmap whose pixel bytes exactly fill the
                        // rest of the file; 640 by 480, for example, needs size - offset =
                        // 1228800.
                        if (header[0] != 66 || header[1] != 77 || header[28] != 32 || offset < header.Length
                            || size <= offset || width <= 0 || height == 0 || Math.Abs((long)height) * width * 4 != size - offset)
                            throw new IOException("Unexpected FFmpeg bitmap layout");
                        // A longer header is read and discarded so the next read starts at the
                        // pixels.
                        if (offset > 54) await output.ReadExactlyAsync(new byte[offset - 54], token).ConfigureAwait(false);
                        int rows = Math.Abs(height), stride = width * 4;
                        byte[] frame = new byte[size - offset];
                        await output.ReadExactlyAsync(frame, token).ConfigureAwait(false);
                        // Positive height means rows are stored bottom-up, so swapping row y with
                        // row rows-1-y turns them top-down; with 3 rows, rows 0 and 2 swap and row
                        // 1 stays. Negative height is already top-down.
                        if (height > 0)
                        {
                            byte[] row = new byte[stride];
                            for (int y = 0; y < rows / 2; y++)
                            {
                                int top = y * stride, bottom = (rows - y - 1) * stride;
                                Buffer.BlockCopy(frame, top, row, 0, stride);
                                Buffer.BlockCopy(frame, bottom, frame, top, stride);
                                Buffer.BlockCopy(row, 0, frame, bottom, stride);
                            }
                        }
                        Display.Frame(width, rows, frame);
                    }
                }
                finally { video.Writer.TryComplete(); await write.ConfigureAwait(false); }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or InvalidOperationException
                or System.ComponentModel.Win32Exception)
            {
                // A transmuter ending is normal when video stops.
            }
            finally { process?.Dispose(); }
        }

        public void Audio(byte[] data, int type)
        {
            lock (this)
            {
                // After Dispose no audio is decoded or played.
                if (closed) return;
                // A change of codec type closes the old decoder and sound output through Flush
                // before a decoder for the new type is opened.
                if (decoder == 0 || codecType != type) { Flush(); decoder = velsaren_audio_open(type); codecType = type; }
                if (decoder == 0) return;
                int count = velsaren_audio_decode(decoder, data, data.Length, pcm, pcm.Length);
                if (count <= 0) return;
                // Audio-only sessions tell the display once that audio is ready; after video has
                // started this signal is skipped.
                if (!audioPresented && videoStarted == 0) { audioPresented = true; Display.AudioReady(); }
                // Muted packets are still decoded, so the decoder's state keeps following the
                // stream.
                if (muted) return;
                if (sound == 0) sound = velsaren_sound_open();
                if (sound != 0) velsaren_sound_write(sound, pcm, count, gain);
            }
        }

        private void CloseSound()
        {
            if (sound != 0) { velsaren_sound_close(sound); sound = 0; }
        }

        public void Flush()
        {
            lock (this)
            {
                // Media also reaches this on an empty payload; the next Audio call then opens a
                // fresh decoder and output.
                if (decoder != 0) { velsaren_audio_close(decoder); decoder = 0; }
                CloseSound();
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                // The closed flag makes repeat calls harmless and stops Audio from reopening
                // handles.
                if (closed) return;
                closed = true;
                Flush();
            }
            // Outside the lock, completing the channel ends the writer, and cancelling kills
            // FFmpeg through the registration in Decode.
            video.Writer.TryComplete();
            end.Cancel();
        }
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint velsaren_sound_open();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void velsaren_sound_write(nint stream, short[] samples, int count, float gain);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void velsaren_sound_close(nint stream);

    // The receivers' shared sound output: 16-bit interleaved samples to the default device.
    [DllImport("muplex_airplay", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint muplex_sound_open_default_output(int rate, int channels, int frames);
    [DllImport("muplex_airplay", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void muplex_sound_write(nint stream, short[] samples, int count);
    [DllImport("muplex_airplay", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void muplex_sound_close(nint stream);

    private readonly TalriRelNode node;
    private readonly string installId;
    private const string Library = "velsaren_airplay";
    private readonly ConcurrentDictionary<ulong, Peer> peers = new();
    /// <summary>
    /// Filled by Publish while velsaren_start runs, and closed in DisposeAsync.
    /// </summary>
    private readonly List<LocalServiceRegistration> records = [];
    /// <summary>
    /// Keeps the callback delegates alive while native code holds pointers to them; they are
    /// released only after velsaren_stop.
    /// </summary>
    private readonly List<Delegate> callbacks = [];
    private Task? starting;
    private bool started;
    private volatile bool closing;
    /// <summary>
    /// Read from other threads: STARTING, LISTENING with the port, START_FAILED, or the message of
    /// an exception thrown during start.
    /// </summary>
    public volatile string State = "STARTING";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Begin(ulong id, [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Packet(ulong id, nint bytes, int size, int codec);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void End(ulong id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Register([MarshalAs(UnmanagedType.LPUTF8Str)] string name, ushort port,
        nint txt, int bytes, int mirror);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ChangeVolume(ulong id, float db);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int velsaren_start([MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id, byte[] mac,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        Begin begin, End end, Packet packet, ChangeVolume volume, Register register);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void velsaren_stop();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void velsaren_disconnect(ulong id);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint velsaren_audio_open(int type);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int velsaren_audio_decode(nint handle, byte[] packet, int count,
        [Out] short[] pcm, int capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void velsaren_audio_close(nint handle);

    public DesktopAirPlay(TalriRelNode node, string installId)
    {
        this.node = node;
        this.installId = installId;
    }

    public void Start()
    {
        // DisposeAsync awaits this task before deciding whether to stop the native receiver.
        starting = Task.Run(() =>
        {
            try
            {
                Begin begin = Open;
                End end = Ended;
                Packet packet = Media;
                ChangeVolume volume = (id, db) =>
                {
                    if (peers.TryGetValue(id, out Peer? peer)) peer.SetVolume(db);
                };
                Register register = Publish;
                callbacks.AddRange([begin, end, packet, volume, register]);
                // An install id that is not a GUID throws here, and its message becomes State.
                Guid guid = Guid.Parse(installId);
                // The MAC is the first six bytes of the install GUID; clearing bit 0 and setting
                // bit 1 of the first byte makes it a unicast, locally administered address, so
                // 0xA5 becomes 0xA6.
                byte[] mac = [.. Convert.FromHexString(guid.ToString("N"))[..6]];
                mac[0] = (byte)((mac[0] & 0xfe) | 2);
                // VELSAREN_STATE_DIR overrides the default local application data folder that
                // holds the key file.
                string directory = Environment.GetEnvironmentVariable("VELSAREN_STATE_DIR")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velsaren");
                Directory.CreateDirectory(directory);
                int port = velsaren_start(node.Name, guid.ToString(), mac,
                    Path.Combine(directory, "airplay_keys"),
                    begin, end, packet, volume, register);
                // Only a positive return from velsaren_start counts as a port; zero or negative
                // means the start failed.
                started = port > 0;
                State = started ? "LISTENING " + port : "START_FAILED";
            }
            catch (Exception e) { State = e.GetBaseException().Message; }
        });
    }

    private int Publish(string name, ushort port, nint ptr, int count, int mirror)
    {
        try
        {
            byte[] data = new byte[count];
            Marshal.Copy(ptr, data, 0, count);
            // A nonzero mirror flag publishes the record as _airplay._tcp, otherwise as
            // _raop._tcp; native code gets 0 on success and -1 on failure.
            records.Add(new LocalServiceRegistration(name, mirror != 0 ? "_airplay._tcp" : "_raop._tcp", port, data));
            return 0;
        }
        catch (Exception e) { Trace.TraceWarning("AirPlay publish: {0}", e.Message); return -1; }
    }

    /// <summary>
    /// Returns 1 to accept the connection and 0 to refuse it.
    /// </summary>
    private int Open(ulong id, string address)
    {
        try
        {
            // Connections are refused once DisposeAsync has begun, or when the address does not
            // parse.
            if (closing || !System.Net.IPAddress.TryParse(address, out var ip)) return 0;
            Peer peer = new(id);
            Incoming? cast = node.OpenExternal("AirPlay", ip, "live", null, peer.Display, true);
            // If the node declines the session, the peer is disposed before refusing.
            if (cast is null) { peer.Dispose(); return 0; }
            peer.Cast = cast;
            // The node presents the session only when the display's first frame arrives.
            peer.Display.FirstFrame = () => node.PresentExternal(cast);
            // Stopping from the display disconnects natively and removes the peer; whichever of
            // this and Ended removes it first disposes it.
            peer.Display.Stop = () =>
            {
                velsaren_disconnect(id);
                if (peers.TryRemove(id, out Peer? removed)) removed.Dispose();
            };
            peers[id] = peer;
            return 1;
        }
        catch (Exception e)
        {
            Trace.TraceWarning("AirPlay connection: {0}", e.Message);
            return 0;
        }
    }

    private void Ended(ulong id)
    {
        // Unknown or already removed ids are ignored, so a repeated end for the same id does
        // nothing.
        if (!peers.TryRemove(id, out Peer? peer)) return;
        peer.Dispose();
        if (peer.Cast is not null) node.CloseIncoming(peer.Cast);
    }

    private void Media(ulong id, nint ptr, int count, int codec)
    {
        if (!peers.TryGetValue(id, out Peer? peer)) return;
        // Errors are traced here so that no exception leaves the native callback.
        try
        {
            // An empty payload resets the peer's audio decoder and sound output.
            if (count <= 0) { peer.Flush(); return; }
            byte[] data = new byte[count];
            Marshal.Copy(ptr, data, 0, count);
            // Negative codec values mean video; others are passed as the audio decoder type.
            if (codec < 0) peer.Video(data, codec);
            else peer.Audio(data, codec);
        }
        catch (Exception e) { Trace.TraceWarning("AirPlay media: {0}", e.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so Open refuses connections that arrive during shutdown.
        closing = true;
        // Waiting for Start means started holds velsaren_start's result before the stop decision.
        if (starting is not null) await starting.ConfigureAwait(false);
        // velsaren_stop runs off the calling thread; records are closed and delegates released
        // only after it returns.
        if (started) await Task.Run(velsaren_stop).ConfigureAwait(false);
        // Remaining peers are ended as if native code had reported them, which also closes their
        // sessions on the node.
        foreach (ulong id in peers.Keys) Ended(id);
        await Task.WhenAll(records.Select(r => r.Close())).ConfigureAwait(false);
        callbacks.Clear();
    }
}
