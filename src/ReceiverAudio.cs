/*
 * Plays received audio through FFmpeg into a native output device, either from live AAC frames
 * wrapped in headers and piped to FFmpeg, or from a file's audio track read from a given position.
 * Each Start creates a Playback whose task decodes to 48 kHz stereo float, converts it to 16-bit
 * with gain and writes it to the device. State is guarded by gate; Retire cancels the current
 * Playback and closes the device, and a Playback's task writes and cleans up only while it is
 * still current.
 */
using System.Diagnostics;
using System.Threading.Channels;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TalriRel.Windows;

internal sealed class ReceiverAudio : IDisposable
{
    private sealed class Playback
    {
        public readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Holds up to 64 pending packets; when full the oldest is dropped so live audio does not
        /// back up.
        /// </summary>
        public readonly Channel<(byte[] Packet, long Due)> Packets =
            Channel.CreateBounded<(byte[], long)>(new BoundedChannelOptions(64) {
                SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    }

    private readonly object gate = new();
    private Playback? current;
    private nint output;
    /// <summary>
    /// Starts muted; while muted, frames are dropped and file playback is stopped.
    /// </summary>
    private bool muted = true, disposed;
    private float gain = 1, fileSpeed = 1;
    /// <summary>
    /// format holds the packed header fields from Configure, -1 while none is valid; fileSeek is -1
    /// whenever no file playback runs.
    /// </summary>
    private int format = -1, fileSeek = -1;
    private long lastFilePosition = -1;

    public void Volume(bool mute, double level) {
        lock (gate) { muted = mute; gain = (float)Math.Clamp(level, 0, 1); if (mute) Retire(); }
    }

    public void Configure(byte[] config)
    {
        int next = -1;
        if (config.Length >= 2) {
            // Reads profile, sample-rate index and channel count from the first two config bytes.
            // E.g. 0x12 0x10 gives profile 1, rate 4, channels 2, packed as 1<<14 | 4<<10 | 2<<6 =
            // 20608.
            int profile = (config[0] >> 3) - 1, rate = ((config[0] & 7) << 1) | (config[1] >> 7), channels = (config[1] >> 3) & 15;
            if (profile is >= 0 and <= 3 && rate < 13 && channels is >= 1 and <= 7)
                next = profile << 14 | rate << 10 | channels << 6;
        }
        // An unchanged format keeps the running decoder; a changed one stops it so the next frame
        // starts FFmpeg anew.
        lock (gate) { if (next == format) return; Retire(); format = next; }
    }

    public void Frame(byte[] data, long due) {
        lock (gate) {
            // The 13-bit length in the 7-byte ADTS header counts the header too, so packets over
            // 8191 bytes are dropped.
            int length = data.Length + 7;
            if (disposed || muted || format < 0 || data.Length == 0 || length > 8191) return;
            var packet = new byte[length];
            packet[0] = 0xff; packet[1] = 0xf1; packet[2] = (byte)(format >> 8);
            packet[3] = (byte)(format | (length >> 11)); packet[4] = (byte)(length >> 3);
            packet[5] = (byte)((length << 5) | 0x1f); packet[6] = 0xfc;
            // The first frame after a retire starts a decoder reading ADTS from stdin with minimal
            // probing.
            data.CopyTo(packet, 7);
            (current ??= Start(["-probesize","32","-analyzeduration","0","-f","aac","-i","pipe:0"], true)).Packets.Writer.TryWrite((packet, due));
        }
    }

    public void FollowFile(Incoming cast, long position) {
        lock (gate) {
            if (disposed || muted || !cast.Play || cast.Completed) { Retire(); return; }
            // A new seek, a backward jump in position or a speed change restarts the file decoder;
            // Retire sets fileSeek to -1 so the block below runs.
            if (fileSeek != cast.SeekSequence || position < lastFilePosition || fileSpeed != cast.Speed) Retire();
            if (fileSeek < 0) {
                fileSeek = cast.SeekSequence; fileSpeed = cast.Speed;
                // Position is divided by 1000 to give -ss in seconds; -readrate paces input at the
                // playback speed and atempo matches the tempo to it.
                string start = (Math.Max(0, position) / 1000.0).ToString(CultureInfo.InvariantCulture);
                string rate = fileSpeed.ToString(CultureInfo.InvariantCulture);
                Start(["-readrate",rate,"-ss",start,"-i",FileVideo.Input(cast),"-map","0:a:0","-vn",
                    "-af","atempo="+rate], false);
            }
            lastFilePosition = position;
        }
    }

    private Playback Start(string[] input, bool feed) {
        var playback = current = new();
        async Task decode() {
            var start = new ProcessStartInfo(TalriRelNode.FFmpeg, new string[] {
                "-hide_banner","-loglevel","warning"}) {
                RedirectStandardInput = feed, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true
            };
            foreach (string word in input) start.ArgumentList.Add(word);
            // The output's options come after the input, so FFmpeg does not take them for the input's.
            foreach (string word in new[] {"-f","f32le","-ar","48000","-ac","2","pipe:1"}) start.ArgumentList.Add(word);
            Process? decoder = null;
            CancellationTokenRegistration registration = default;
            try {
                decoder = Process.Start(start)!;
                registration = playback.Stop.Token.Register(() => LiveCodec.Stop(decoder));
                nint opened = DesktopAirPlay.muplex_sound_open_default_output(48_000, 2, 960);
                // Stopped while the device was opening: the device is closed again and output
                // stays untouched. Retire cancels under the same lock.
                lock (gate) {
                    // Checked under gate because Retire cancels and closes output under the same
                    // lock, so a device opened after cancelling is never stored.
                    if (playback.Stop.Token.IsCancellationRequested) { if (opened != 0) DesktopAirPlay.muplex_sound_close(opened); return; }
                    output = opened;
                }
                if (feed) _ = Task.Run(async () => {
                    await foreach (var item in playback.Packets.Reader.ReadAllAsync(playback.Stop.Token)) {
                        // Packets wait until their MonotonicNs due time, nanoseconds divided by
                        // 100 giving ticks; a wait already past or over 0.9 s is skipped and the
                        // packet written at once.
                        long wait = item.Due - TalriRelNode.MonotonicNs(); if (wait > 0 && wait <= 900000000)
                            await Task.Delay(TimeSpan.FromTicks(wait / 100), playback.Stop.Token);
                        await decoder.StandardInput.BaseStream.WriteAsync(item.Packet, playback.Stop.Token);
                    }
                });
                // 960 stereo frames of 4-byte floats: 7680 bytes, 1920 samples per device write.
                const int bytesPerRead = 960 * 2 * sizeof(float), samplesPerRead = 1920;
                var buffer = new byte[bytesPerRead];
                var samples = new short[samplesPerRead];
                while (!playback.Stop.IsCancellationRequested) {
                    await decoder.StandardOutput.BaseStream.ReadExactlyAsync(buffer, 0, bytesPerRead, playback.Stop.Token);
                    // Writing only while current and under gate keeps Retire from closing the
                    // device during a write.
                    lock (gate) if (ReferenceEquals(current, playback) && !disposed) {
                        for (int index = 0;index<samplesPerRead;index++) {
                            // Scaled to the 16-bit range with gain, clamped, then rounded half
                            // away from zero.
                            float value=BitConverter.ToSingle(buffer,index*sizeof(float))*32768*gain;
                            if (value>32767) {samples[index]=32767; continue;}
                            if (value<-32768) {samples[index]=-32768; continue;}
                            samples[index]=(short)(value>=0 ? value+.5f : value-.5f);
                        }
                        DesktopAirPlay.muplex_sound_write(output,samples,samplesPerRead);
                    }
                }
            } catch (OperationCanceledException) {} catch (Exception ex) {
                // Failures after cancellation come from the shutdown itself and are not logged.
                if (!playback.Stop.IsCancellationRequested) Program.Log.HandleError(ex);
            } finally {
                registration.Dispose(); playback.Packets.Writer.TryComplete();
                LiveCodec.Stop(decoder); decoder?.Dispose();
                // A retired Playback finds current changed and leaves its successor's device open.
                lock (gate) if (ReferenceEquals(current, playback)) { current = null; CloseOutput(); }
            }
        }
        _ = Task.Run(decode);
        return playback;
    }

    private void CloseOutput() { if (output != 0) { DesktopAirPlay.muplex_sound_close(output); output = 0; } }

    private void Retire() {
        // current is cleared before cancelling, so the old task's finally sees it is no longer
        // current.
        var old = current; current = null; old?.Stop.Cancel(); old?.Packets.Writer.TryComplete(); CloseOutput(); fileSeek = -1; lastFilePosition = -1;
    }

    public void Dispose() {
        lock (gate) {
            disposed = true;
            Retire();
        }
    }
}
