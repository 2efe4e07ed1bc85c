using System.Net;
using Xunit;

namespace TalriRel.Windows;

public class BeaconTests
{
    private static readonly IPAddress Sender = IPAddress.Parse("192.168.1.20");
    private static readonly Peer Sample = new("00112233445566778899aabbccddeeff", "0011223344556677", 42, 300, Sender,
        48812, "Café", 1920, 1080, "8899aabbccddeeff", true, true, 0, WallBusy: true, CalibrationPosture: 2,
        IncomingCount: 3, ScreenRequestState: 2);

    [Fact]
    public void DecodeReversesEncode()
    {
        var peer = Beacon.Decode(Beacon.Encode(Sample, 3), Sender);
        // Decode stamps HeardAt itself, so it is zeroed before the field-by-field comparison.
        Assert.Equal(Sample, peer! with { HeardAt = 0 });
        // With no invite and every flag off, the other form of each optional field is
        // round-tripped too.
        var plain = Sample with { Invite = null, Request = false, WallBusy = false, CalibrationPosture = 0, ScreenRequestState = 0 };
        Assert.Equal(plain, Beacon.Decode(Beacon.Encode(plain, 3), Sender)! with { HeardAt = 0 });
    }

    [Fact]
    public void DecodeRejectsAnythingButOneWholeBeacon()
    {
        // Generation 0 fits in one byte at offset 29, where a case below inserts a padding byte.
        var bytes = Beacon.Encode(Sample with { Generation = 0 }, 3);
        // Both a missing last byte and one extra trailing byte must be refused.
        Assert.Null(Beacon.Decode(bytes[..^1], Sender));
        Assert.Null(Beacon.Decode([.. bytes, 0], Sender));
        Assert.Null(Beacon.Decode([(byte)'X', .. bytes[1..]], Sender));
        // An unknown flag bit.
        Assert.Null(Beacon.Decode([.. bytes[..4], (byte)(bytes[4] | 8), .. bytes[5..]], Sender));
        // Generation 0 written in two bytes is not the shortest form.
        Assert.Null(Beacon.Decode([.. bytes[..29], 0x80, .. bytes[29..]], Sender));
        // "é" made into invalid UTF-8.
        var name = bytes.AsSpan().IndexOf("é"u8);
        // In UTF-8 "é" is two bytes, so replacing the second leaves a lead byte without its
        // continuation.
        var broken = bytes.ToArray(); broken[name + 1] = (byte)'A';
        Assert.Null(Beacon.Decode(broken, Sender));
    }
}
