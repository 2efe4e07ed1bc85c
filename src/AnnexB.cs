using System.IO;
using System.Runtime.CompilerServices;

namespace TalriRel.Windows;

/// <summary>H.264 in Annex B form: NAL units behind 00 00 01 start codes.</summary>
internal static class AnnexB
{
    /// <summary>One NAL unit of an access unit: its type, and where it lies after its start code.</summary>
    public readonly record struct NalUnit(int Type, int Start, int Length);

    private const int Delimiter = 9;
    private static ReadOnlySpan<byte> StartCode => [0, 0, 1];

    /// <summary>
    /// Splits the stream at its access-unit delimiters, which the encoder puts before every
    /// picture, so each unit is one whole picture with its delimiter; the last ends with the stream.
    /// </summary>
    public static async IAsyncEnumerable<byte[]> AccessUnits(Stream stream, [EnumeratorCancellation] CancellationToken token)
    {
        var buffer = new byte[1 << 16];
        int length = 0, scanned = 0;
        while (true)
        {
            if (length == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            var read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
            var from = scanned;
            int code;
            while ((code = Find(buffer, from, length)) >= 0 && code + 3 < length)
            {
                // A zero before the start code is its leading byte, not the end of the last unit.
                var cut = code > 0 && buffer[code - 1] == 0 ? code - 1 : code;
                if ((buffer[code + 3] & 0x1F) == Delimiter && cut > 0)
                {
                    yield return buffer[..cut];
                    Buffer.BlockCopy(buffer, cut, buffer, 0, length - cut);
                    length -= cut;
                    code -= cut;
                }
                from = code + 3;
            }
            // The next search starts at a start code whose type byte has not arrived, or early
            // enough to find one that straddles the end of what has been read.
            scanned = code >= 0 ? code : Math.Max(from, length - 2);
        }
        if (length > 0) yield return buffer[..length];
    }

    public static IEnumerable<NalUnit> Units(byte[] accessUnit)
    {
        var code = Find(accessUnit, 0, accessUnit.Length);
        while (code >= 0 && code + 3 < accessUnit.Length)
        {
            var start = code + 3;
            code = Find(accessUnit, start, accessUnit.Length);
            var end = code < 0 ? accessUnit.Length : code;
            // A unit never ends in a zero byte; zeros there lead the next start code or trail.
            while (end > start && accessUnit[end - 1] == 0) end--;
            yield return new(accessUnit[start] & 0x1F, start, end - start);
        }
    }

    private static int Find(byte[] bytes, int from, int length)
    {
        var at = bytes.AsSpan(from, length - from).IndexOf(StartCode);
        return at < 0 ? -1 : from + at;
    }
}
