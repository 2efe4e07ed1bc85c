using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace TalriRel.Windows;

sealed record Peer(string Node, string Boot, long Generation, long Sequence, IPAddress Address,
                   int Port, string Name, int Width, int Height, string? Invite, bool Request,
                   bool Sending, long HeardAt, bool WallBusy = false,
                   int CalibrationPosture = 0, int IncomingCount = 0,
                   int ScreenRequestState = 0)
{
    public override string ToString() => Name;

    // Short reason code for why a peer cannot take control now, computed from the fields
    // this build already carries. A busy wall outranks casting. Empty string means there is
    // no constraint to report.
    public string UnavailableReason(string mode) {
        if (WallBusy) return "wall_busy";
        // Control can never run while Sending.
        if (Sending) return "casting";
        return mode switch {
            "extend" when IncomingCount > 0 => "receiving_content",
            "pull" when ScreenRequestState == 2 => "receiving_content",
            "pull" when ScreenRequestState == 3 => "quick_unavailable",
            // Calibration deliberately moves to the display it is measuring, so the sender's
            // own posture is not a reason to refuse control.
            _ => "",
        };
    }
}

static class Beacon
{
    public const int Port = 48811;
    public static readonly IPAddress IPv6Group = IPAddress.Parse("ff12::464c:5847");
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    // IPv4 directed broadcast per network, not only 255.255.255.255. Prefix 31/32 have no
    // directed broadcast.
    public static IPAddress[] BroadcastAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(i => i.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask is not null && a.PrefixLength < 31)
        .Select(a => new IPAddress(a.Address.GetAddressBytes().Zip(a.IPv4Mask!.GetAddressBytes(), (address, mask) => (byte)(address | ~mask)).ToArray()))
        .Append(IPAddress.Broadcast).Distinct().ToArray();

    public static byte[] Encode(Peer self, int receivers) {
        using var s = new MemoryStream();
        s.Write("FGB1"u8);
        // Flag bits: 1 for Request, 2 for Sending, 4 when an invite follows.
        s.WriteByte((byte)(Convert.ToInt32(self.Request) | (Convert.ToInt32(self.Sending) << 1)
            | (Convert.ToInt32(self.Invite is not null) << 2)));
        // Node and Boot must be even-length hex strings, or FromHexString throws.
        s.Write(Convert.FromHexString(self.Node)); s.Write(Convert.FromHexString(self.Boot));
        Number(s, self.Generation); Number(s, self.Sequence);
        Number(s, Environment.TickCount64); Number(s, 5000);
        // The strict encoder throws on invalid surrogates rather than substituting characters.
        var name = StrictUtf8.GetBytes(self.Name); Number(s, name.Length); s.Write(name);
        Number(s, self.Port); Number(s, self.Width); Number(s, self.Height);
        Number(s, 0); Number(s, receivers);
        Number(s, 65535);
        // The invitation travels in the beacon, right after the fixed fields.
        if (self.Invite is not null) s.Write(Convert.FromHexString(self.Invite));
        // Each optional entry is three bytes, so this count is the byte length of the entries that
        // follow, from 0 to 9.
        Number(s, (self.WallBusy ? 3 : 0) + (self.CalibrationPosture == 0 ? 0 : 3) + (self.ScreenRequestState == 0 ? 0 : 3));
        // Entries are a tag, a length of 1 and a value; the posture and request state are
        // truncated to one byte.
        if (self.CalibrationPosture != 0) s.Write(stackalloc byte[] { 1, 1, (byte)self.CalibrationPosture });
        if (self.WallBusy) s.Write(stackalloc byte[] { 2, 1, 1 });
        if (self.ScreenRequestState != 0) s.Write(stackalloc byte[] { 3, 1, (byte)self.ScreenRequestState });
        return s.ToArray();
    }
    /// <summary>
    /// The reverse of Encode. Node is 16 bytes, Boot 8 and an invitation 8. Anything that is not
    /// one whole, valid beacon gives null.
    /// </summary>
    public static Peer? Decode(byte[] datagram, IPAddress source) {
        try {
            using var s = new MemoryStream(datagram, false);
            Span<byte> magic = stackalloc byte[4]; s.ReadExactly(magic);
            int flags = s.ReadByte();
            if (!magic.SequenceEqual("FGB1"u8) || flags is < 0 or > 7) return null;
            string node = Hex(s, 16), boot = Hex(s, 8);
            long generation = ReadNumber(s), sequence = ReadNumber(s);
            // The sender's clock and beacon interval are not used by this build.
            ReadNumber(s); ReadNumber(s);
            var name = new byte[Bounded(s, datagram.Length)]; s.ReadExactly(name);
            int port = Bounded(s, 65535), width = Bounded(s, 65535), height = Bounded(s, 65535);
            ReadNumber(s);
            int receivers = Bounded(s, 65535);
            ReadNumber(s);
            var invite = (flags & 4) != 0 ? Hex(s, 8) : null;
            int entries = Bounded(s, 9), posture = 0, request = 0;
            if (entries % 3 != 0) return null;
            bool wallBusy = false;
            for (int i = 0; i < entries / 3; i++) {
                int tag = s.ReadByte(), length = s.ReadByte(), value = s.ReadByte();
                if (value < 0 || length != 1) return null;
                // Tags this build does not know are skipped, as a newer sender may add them.
                if (tag == 1) posture = value;
                else if (tag == 2) wallBusy = value != 0;
                else if (tag == 3) request = value;
            }
            if (s.Position != s.Length) return null;
            return new Peer(node, boot, generation, sequence, source, port, StrictUtf8.GetString(name), width, height,
                invite, (flags & 1) != 0, (flags & 2) != 0, Environment.TickCount64, wallBusy, posture, receivers, request);
        }
        catch (Exception e) when (e is EndOfStreamException or InvalidDataException or ArgumentException) { return null; }
    }
    static string Hex(Stream s, int count) {
        Span<byte> b = stackalloc byte[count]; s.ReadExactly(b); return Convert.ToHexStringLower(b);
    }
    /// <summary>
    /// Little-endian base-128: seven bits per byte, high bit set while more follow. For example 300
    /// is written as 0xAC 0x02. Negative values are written as a single byte.
    /// </summary>
    static void Number(Stream s, long value) { for (; value >= 128; value >>= 7) s.WriteByte((byte)(value & 127 | 128)); s.WriteByte((byte)value); }
    static long ReadNumber(Stream s) {
        long value = 0;
        // Nine groups give 63 bits, enough for any non-negative long; a tenth continuation byte is
        // rejected instead of shifted past the sign bit.
        for (int i = 0; i < 9; i++) {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            value |= (long)(b & 127) << (7 * i);
            if ((b & 128) == 0) {
                // A zero high group in a multi-byte number means a shorter encoding existed, so
                // only the shortest form is accepted and each value has one byte sequence.
                if (i > 0 && (b & 127) == 0) throw new InvalidDataException("Non-canonical beacon number");
                return value;
            }
        }
        throw new InvalidDataException("Beacon number too large");
    }
    /// <summary>
    /// The cast is within range because the value was just checked against an int maximum.
    /// </summary>
    static int Bounded(Stream s, int max) { var v = ReadNumber(s); if (v > max) throw new InvalidDataException("Beacon field out of range"); return (int)v; }
}
