/*
 * Checks how desktop update data is parsed, compared, stored and timed, against one sample release
 * and a fixed clock. Sample matches Body field for field, so Read's result can be compared as a
 * whole record. The other tests build variants with `with`. Because of that, each assertion
 * changes exactly one input.
 */
using System.Text.Json;
using Xunit;

namespace TalriRel.Windows;

public class UpdateTests
{
    private static readonly string Digest = new('a', 64);
    private static readonly string Body = "{\"versionName\":\"1.10 (4)\",\"shortVersion\":\"1.10\",\"forceUpdate\":false," +
        "\"fileName\":\"setup.exe\",\"size\":5242880,\"sha256\":\"" + Digest + "\"}";
    private static readonly DesktopRelease Sample = new("1.10 (4)", "1.10", false, "setup.exe", 5242880, Digest);
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ReadAcceptsOnlyAWholeValidRelease()
    {
        Assert.Equal(Sample, DesktopRelease.Read(Body));
        Assert.Null(DesktopRelease.Read(Body.Replace(",\"sha256\":\"" + Digest + "\"", "")));
        // The 'g' keeps the digest at 64 characters but makes it non-hex, so Read must check the
        // characters and not only the length.
        Assert.Null(DesktopRelease.Read(Body.Replace(Digest, Digest[..^1] + "g")));
        Assert.Null(DesktopRelease.Read(Body.Replace("5242880", "0")));
        Assert.Null(DesktopRelease.Read(Body.Replace("setup.exe", "../setup.exe")));
    }

    [Fact]
    public void IsNewerComparesVersionsAsNumbers()
    {
        // Compared as strings, "1.10" sorts before "1.9". Compared as numbers, 10 beats 9.
        Assert.True(Sample.IsNewer("1.9"));
        // "1.10.0" must count as equal to "1.10", so a missing trailing part acts as zero.
        Assert.False((Sample with { ShortVersion = "1.10.0" }).IsNewer("1.10"));
        Assert.False((Sample with { ShortVersion = "1.9" }).IsNewer("1.10"));
    }

    [Fact]
    public void StateFileRoundTripsWithItsRelease()
    {
        var state = new DesktopUpdateState(Now, Sample, Now.AddHours(-3), Sample.VersionName);
        Assert.Equal(state, JsonSerializer.Deserialize<DesktopUpdateState>(JsonSerializer.Serialize(state)));
    }

    [Fact]
    public void DueAfterOneIntervalOrWhenTheStampIsMissingOrAhead()
    {
        // The interval is two days. A default stamp is due, and so is one a minute ahead of the
        // clock. A stamp two days old is due; one a minute younger is not.
        Assert.True(DesktopUpdateState.Due(default, Now));
        Assert.True(DesktopUpdateState.Due(Now.AddMinutes(1), Now));
        Assert.False(DesktopUpdateState.Due(Now.AddDays(-2).AddMinutes(1), Now));
        Assert.True(DesktopUpdateState.Due(Now.AddDays(-2), Now));
    }

    [Fact]
    public void DeferralHoldsForItsOwnVersionAndOneIntervalUnlessForced()
    {
        var deferred = new DesktopUpdateState(Now, Sample, Now, Sample.VersionName);
        // A deferral made at Now still holds a day later and lapses at two days.
        Assert.False(deferred.ShouldOffer("1.9", Now.AddDays(1)));
        Assert.True(deferred.ShouldOffer("1.9", Now.AddDays(2)));
        // A deferral only covers the version it names.
        Assert.True((deferred with { DeferredVersion = "1.9.5" }).ShouldOffer("1.9", Now));
        Assert.True((deferred with { Release = Sample with { ForceUpdate = true } }).ShouldOffer("1.9", Now));
        // Once the running version is the release's own, it is never offered, however late.
        Assert.False(deferred.ShouldOffer("1.10", Now.AddDays(3)));
        // An empty state has no release to offer.
        Assert.False(new DesktopUpdateState().ShouldOffer("1.9", Now));
    }
}
