using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace TalriRel.Windows;

/// <summary>One packet on a live connection. Flags bit 1 marks a key frame.</summary>
internal sealed record LivePacket(int Type, int Flags, int Sequence, long PtsUs, byte[] Bytes);

/// <summary>
/// The stream settings a display gets first: the encoded size, the seconds between key frames
/// (the encoder's group is one second of frames), the parameter sets without start codes, and the
/// rates.
/// </summary>
internal sealed record VideoConfig(int Width, int Height, int KeySeconds, string Sps, string Pps, int Fps, int Kbps);

/// <summary>
/// The live source's TCP connection: each packet is an 18-byte big-endian header (type, flags,
/// sequence, PTS in µs, length) and its bytes. Control packets carry JSON.
/// </summary>
internal static class LiveWire
{
    // From the source: audio settings and frames, video settings and frames, the display's wall
    // tile and clock answers. From the display: its hello with the cast's code, and clock probes.
    public const int AudioConfig = 1, AudioFrame = 2, Video = 3, Frame = 4, Tile = 5, Hello = 6, Probe = 7, Answer = 8;
    private const int HeaderBytes = 18;
    // Far above any picture the encoder makes, so a broken header cannot claim the memory.
    private const int MaxBytes = 64 << 20;

    public static LivePacket Control<T>(int type, T value) =>
        new(type, 0, 0, 0, JsonSerializer.SerializeToUtf8Bytes(value));

    public static T Value<T>(LivePacket packet)
    {
        try { return JsonSerializer.Deserialize<T>(packet.Bytes) ?? throw new FormatException("Empty live control packet."); }
        catch (JsonException e) { throw new FormatException("Unreadable live control packet.", e); }
    }

    public static async Task Write(Stream stream, LivePacket packet, CancellationToken token)
    {
        var header = new byte[HeaderBytes];
        header[0] = (byte)packet.Type;
        header[1] = (byte)packet.Flags;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(2), packet.Sequence);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(6), packet.PtsUs);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(14), packet.Bytes.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(packet.Bytes, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The next packet, or null where the stream ends between packets; an end inside one throws
    /// EndOfStreamException.
    /// </summary>
    public static async Task<LivePacket?> Read(Stream stream, CancellationToken token)
    {
        var header = new byte[HeaderBytes];
        var read = await stream.ReadAtLeastAsync(header, HeaderBytes, false, token).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < HeaderBytes) throw new EndOfStreamException("The live stream ended inside a packet.");
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(14));
        if (length is < 0 or > MaxBytes) throw new FormatException("Live packet length out of range.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return new(header[0], header[1], BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(2)),
            BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(6)), bytes);
    }
}
