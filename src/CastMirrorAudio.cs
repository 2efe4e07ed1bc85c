/*
 * Turns a live stream of raw Opus packets into an Ogg Opus stream and pipes it through an FFmpeg
 * process that decodes to 48 kHz mono 16-bit PCM, which is then written to a native sound output.
 * Push wraps each packet in an Ogg page and queues it in a bounded channel. The first Push also
 * queues the OpusHead and OpusTags pages and starts Decode. Decode's writer task drains the
 * channel into FFmpeg's stdin while its loop reads PCM back. Volume, the read loop and Dispose
 * share the mute flag, gain and sound handle under a lock on the instance.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;

namespace TalriRel.Windows;

/// <summary>
/// Wraps a live source's Opus packets in Ogg pages, decodes them to PCM through
/// FFmpeg and plays the result through the native sound output while unmuted.
/// </summary>
internal sealed class CastMirrorAudio : IDisposable
{
    /// <summary>
    /// Holds finished Ogg pages; when 48 are waiting the oldest is dropped, so Push never blocks on
    /// a slow decoder.
    /// </summary>
    private readonly Channel<byte[]> packets;
    private readonly CancellationTokenSource stop = new();
    private Action? firstOutput;
    /// <summary>
    /// sequence numbers the Ogg pages in write order; started flips to 1 once, on the first Push.
    /// </summary>
    private int sequence, started;
    private uint firstTimestamp;
    private long granule;
    private nint sound;
    private bool muted = true, shown;
    private double gain = 1;

    public CastMirrorAudio(Action firstOutput)
    {
        this.firstOutput = firstOutput;
        packets = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 48)
        { FullMode = BoundedChannelFullMode.DropOldest });
    }

    /// <summary>Applies the local mute and gain; muting closes the sound output.</summary>
    public void Volume(bool localMuted, double level)
    {
        lock (this)
        {
            muted = localMuted;
            gain = level;
            // The read loop reopens a fresh output on the first block it reads after unmute.
            if (muted && sound != 0) { DesktopAirPlay.velsaren_sound_close(sound); sound = 0; }
        }
    }

    public void Push(byte[] data, uint timestamp, int channels)
    {
        if (channels is not 1 and not 2 || data.Length == 0 || stop.IsCancellationRequested) return;
        // Only the first call sees 0, so the header pages and the decoder task are set up once,
        // and that packet's timestamp becomes the zero point for granules.
        if (Interlocked.Exchange(ref started, 1) == 0)
        {
            firstTimestamp = timestamp;
            byte[] head = new byte[19];
            "OpusHead"u8.CopyTo(head);
            // OpusHead layout: version 1 at byte 8, channel count at byte 9 and input rate 48000
            // at byte 12; pre-skip, output gain and mapping family stay zero.
            head[8] = 1; head[9] = (byte)channels;
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), 48000);
            // Flag 2 marks the beginning-of-stream page.
            packets.Writer.TryWrite(Page(head, 2, 0));
            byte[] tags = new byte[16]; "OpusTags"u8.CopyTo(tags);
            packets.Writer.TryWrite(Page(tags, 0, 0));
            _ = Task.Run(Decode);
        }
        // The granule position counts 48 kHz samples: the packet's duration
        // comes from its TOC byte and its frame count.
        int toc = data[0] >> 3;
        // Frame length in samples from the TOC config: 16 to 31 give 120, 240, 480 or 960; 12 to
        // 15 give 480 or 960; below 12 give 480, 960 or 1920, or 2880 when the low two bits are 3.
        // Config 19, for example, yields 120 << 3 = 960.
        int frame = toc >= 16 ? 120 << (toc & 3) : toc >= 12 ? 480 << (toc & 1) : (toc & 3) == 3 ? 2880 : 480 << (toc & 3);
        // Frame-count code 0 is one frame, codes 1 and 2 are two frames, and code 3 reads the
        // count from the low six bits of the second byte.
        int frames = (data[0] & 3) switch { 0 => 1, 3 when data.Length > 1 => data[1] & 63, 3 => 2, _ => 2 };
        // A packet 48000 past the first timestamp with one 960-sample frame gives granule 48960,
        // the end of that packet; Math.Max keeps a late packet from moving the granule back.
        granule = Math.Max(granule, timestamp - firstTimestamp + frame * frames);
        packets.Writer.TryWrite(Page(data, 0, granule));
    }

    private byte[] Page(byte[] packet, byte flags, long when)
    {
        // Ogg lacing: a 300-byte packet gets lacing values 255 and 45; a 510-byte packet gets 255,
        // 255 and 0, since a final 255 would mean the packet continues.
        int segments = packet.Length / 255 + 1;
        byte[] page = new byte[27 + segments + packet.Length];
        "OggS"u8.CopyTo(page);
        page[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), when);
        // Bytes 14 to 17 hold the stream serial, here always 1.
        page[14] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(18), sequence++);
        page[26] = (byte)segments;
        page.AsSpan(27, segments - 1).Fill(255);
        page[26 + segments] = (byte)(packet.Length % 255);
        packet.CopyTo(page, 27 + segments);
        // Ogg's CRC-32 is unreflected, with polynomial 0x04C11DB7.
        uint checksum = 0;
        // The checksum field at byte 22 is still zero while the CRC runs over the whole page, as
        // Ogg requires.
        foreach (byte item in page)
        {
            checksum ^= (uint)item << 24;
            for (int bit = 0; bit < 8; bit++) checksum = checksum << 1 ^ ((checksum & 0x80000000) != 0 ? 0x04c11db7u : 0);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), checksum);
        return page;
    }

    private async Task Decode()
    {
        if (LiveCodec.Executable is null) return;
        ProcessStartInfo start = new(LiveCodec.Executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // FFmpeg reads Ogg from stdin and writes raw little-endian 16-bit mono samples at 48 kHz
        // to stdout.
        foreach (string arg in new[] { "-hide_banner", "-loglevel", "error", "-f", "ogg", "-i", "pipe:0",
            "-f", "s16le", "-ac", "1", "-ar", "48000", "pipe:1" }) start.ArgumentList.Add(arg);
        using Process? process = Process.Start(start);
        if (process is null) return;
        process.BeginErrorReadLine();
        using CancellationTokenRegistration kill = stop.Token.Register(() =>
        { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        // Closing stdin once the channel ends or is cancelled lets FFmpeg finish, so the read loop
        // stops too.
        async Task Write()
        {
            try { await foreach (byte[] page in packets.Reader.ReadAllAsync(stop.Token))
                    await process.StandardInput.BaseStream.WriteAsync(page, stop.Token); }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
            finally { process.StandardInput.Close(); }
        }
        Task write = Task.Run(Write);
        byte[] raw = new byte[4096];
        short[] pcm = new short[raw.Length / 2];
        // However the loop ends, the finally cancels, runs Dispose, waits for the writer and stops
        // reading stderr.
        try { while (!stop.IsCancellationRequested)
            {
                // Each 4096-byte read is 2048 mono samples; ReadExactlyAsync throws at end of
                // stream, which ends the loop.
                await process.StandardOutput.BaseStream.ReadExactlyAsync(raw, stop.Token);
                Buffer.BlockCopy(raw, 0, pcm, 0, raw.Length);
                // The first decoded block tells the owner that audio has started, muted or not,
                // since only the tile that this shows can unmute it.
                if (!shown) { shown = true; firstOutput?.Invoke(); }
                lock (this)
                {
                    // While muted the block is read but dropped, and continue releases the lock.
                    if (muted) continue;
                    sound = sound != 0 ? sound : DesktopAirPlay.velsaren_sound_open();
                    if (sound != 0) DesktopAirPlay.velsaren_sound_write(sound, pcm, pcm.Length, (float)gain);
                }
            } }
        catch (Exception e) when (e is IOException or OperationCanceledException or InvalidOperationException)
        {
            // A warning is traced only when the loop failed on its own rather than through
            // cancellation.
            if (!stop.IsCancellationRequested) Trace.TraceWarning("Audio transmuter: {0}", e.Message);
        }
        finally { stop.Cancel(); Dispose(); await write; process.CancelErrorRead(); }
    }

    public void Dispose()
    {
        // Cancelling kills FFmpeg through the registration in Decode, completing the channel ends
        // the writer, and Volume(true, 0) closes the sound output; Decode's finally calls this
        // again after its loop.
        stop.Cancel(); packets.Writer.TryComplete(); Volume(true, 0);
    }
}
