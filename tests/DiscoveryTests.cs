/*
 * Tests how Discovery decides whether a heard peer replaces the one it knows. Within one boot the
 * sequence may only move forward, and a new boot wins only with a higher generation.
 */
using System.Net;
using Xunit;

namespace TalriRel.Windows;

public class DiscoveryTests
{
    /// <summary>
    /// Judging by the records built from it below, the 5 is the generation and the 10 the sequence.
    /// </summary>
    private static readonly Peer Other = new("aabbccddeeff00112233445566778899", "1111111111111111", 5, 10,
        IPAddress.Parse("192.168.1.30"), 48812, "Other", 1920, 1080, null, false, false, Environment.TickCount64);

    /// <summary>
    /// Discovery is given a self peer with an all-zero node, so Other is never mistaken for this
    /// node.
    /// </summary>
    private static Discovery Empty() =>
        new(_ => Other with { Node = "00000000000000000000000000000000" });

    [Fact]
    public void SequencesWithinOneBootOnlyMoveForward()
    {
        var discovery = Empty();
        Assert.True(discovery.Remember(Other));
        // A little older is taken without rolling the peer back; much older is refused.
        Assert.True(discovery.Remember(Other with { Sequence = 5, Name = "Late" }));
        Assert.Equal("Other", discovery.Snapshot().Single().Name);
        // Sequence 1 against the known 10 is far enough back to be refused outright.
        Assert.False(discovery.Remember(Other with { Sequence = 1 }));
        Assert.True(discovery.Remember(Other with { Sequence = 11, Name = "Newer" }));
        Assert.Equal("Newer", discovery.Snapshot().Single().Name);
    }

    [Fact]
    public void AnotherBootReplacesThePeerOnlyWithAHigherGeneration()
    {
        var discovery = Empty();
        discovery.Remember(Other);
        Assert.False(discovery.Remember(Other with { Boot = "2222222222222222", Generation = 4 }));
        // Same generation while the running one is fresh.
        Assert.False(discovery.Remember(Other with { Boot = "2222222222222222" }));
        // Generation 6 beats the running 5, so even sequence 1 of the new boot is taken.
        Assert.True(discovery.Remember(Other with { Boot = "2222222222222222", Generation = 6, Sequence = 1 }));
        Assert.Equal("2222222222222222", discovery.Snapshot().Single().Boot);
        // A different node reported from the loopback address is not added.
        Assert.False(discovery.Remember(Other with { Node = "ffffffffffffffffffffffffffffffff", Address = IPAddress.Loopback }));
    }
}
