using System;
using System.Threading.Tasks;

namespace TalriRel.Windows;

internal sealed class LiveWallTiming
{
    /// <summary>
    /// Holds up to 32 frame records; when full the oldest is dropped so the reader sees the latest
    /// metadata.
    /// </summary>
    readonly System.Threading.Channels.Channel<(long Index, long PtsMs)> outputs =
        System.Threading.Channels.Channel.CreateBounded<(long, long)>(new System.Threading.Channels.BoundedChannelOptions(32)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
        });
    readonly object clock = new();
    readonly System.Collections.Generic.LinkedList<Exchange> recent = new();
    long leastArrivalLag = long.MaxValue;
    long currentMin = long.MaxValue;
    long previousMin = long.MaxValue;
    long arrivalWindow;
    long pending;
    long lastProbe;
    bool scheduleWall = true;
    internal const long PresentationDelayNs = 850_000_000;
    (long Index, long PtsMs)? next;
    const long SampleWindowNs = 30_000_000_000;

    readonly record struct Exchange(long At, long Offset, long Rtt);

    Exchange? BestAt(long now)
    {
        foreach (var sample in recent)
        {
            if (now < sample.At) break;
            if (now - sample.At < SampleWindowNs)
                return sample;
        }
        return null;
    }

    // Track the smallest receive-to-source lag over the current and the
    // previous sample window.
    public void Received(long sourceUs, long now)
    {
        // The upper bound keeps sourceUs * 1000 within long range.
        if (sourceUs <= 0 || sourceUs > 9_223_372_036_854_775L) return;
        lock (clock)
        {
            if (arrivalWindow == 0 || now - arrivalWindow >= SampleWindowNs)
            {
                // The previous window's minimum is kept only if that window began less than 60 s
                // ago; after a longer gap it is discarded.
                previousMin = arrivalWindow != 0 && now - arrivalWindow < 60_000_000_000
                    ? currentMin : long.MaxValue;
                currentMin = long.MaxValue;
                arrivalWindow = now;
            }
            currentMin = Math.Min(currentMin, now - sourceUs * 1000);
            // Taking the minimum over two windows keeps the estimate from jumping upward at a
            // window boundary.
            leastArrivalLag = Math.Min(currentMin, previousMin);
        }
    }

    // One outstanding probe; cadence relaxes to 2 s once a recent sample has
    // a round trip of at most 60 ms, and is 200 ms otherwise.
    public long ProbeIfDue(long now)
    {
        lock (clock)
        {
            var sample = BestAt(now);
            var interval = sample is { Rtt: <= 60_000_000 } ? 2_000_000_000L : 200_000_000L;
            if (now - lastProbe < interval) return 0;
            // A nonzero result is the probe timestamp to send and becomes the only echo Pong
            // accepts; zero means no probe is due.
            return pending = lastProbe = now;
        }
    }

    public void Pong(long t0, long t1, long t2, long now)
    {
        lock (clock)
        {
            // Accept PONG only for the outstanding nonzero t0 and then
            // consume it, keeping old or forged echoes out of the estimator.
            if (pending == 0 || t0 != pending) return;
            pending = 0;
            if (now < t0 || t2 < t1 || t1 <= 0 ||
                now - t0 > 2_000_000_000) return;
            // Round trip minus the sender's hold time (t2 - t1); stored as Rtt. Example: t0=0,
            // t1=40 ms, t2=45 ms, now=100 ms gives 95 ms.
            var rtt = now - t0 - (t2 - t1);
            if (rtt < 0) return;
            // Expire by age first so a stale low-Rtt sample cannot block newer ones.
            while (recent.First is { } oldest && now - oldest.Value.At >= SampleWindowNs)
                recent.RemoveFirst();
            while (recent.Last is { } newest && rtt <= newest.Value.Rtt) recent.RemoveLast();
            // Offset averages the two one-way differences, halving each first so the sum of large
            // timestamps cannot overflow.
            var sample = new Exchange(now, (t1 - t0) / 2 + (t2 - now) / 2, rtt);
            recent.AddLast(sample);
            if (wallReference is not { } reference) { wallReference = sample; return; }
            var referenceUncertainty = ClockUncertainty(reference, now);
            var sampleUncertainty = ClockUncertainty(sample, now);
            // Adopt a sample at least as certain as the reference, or
            // re-center immediately if a step exceeds the combined
            // uncertainty of both estimates.
            if (sampleUncertainty <= referenceUncertainty ||
                Math.Abs((double)sample.Offset - reference.Offset) >
                referenceUncertainty + sampleUncertainty)
                wallReference = sample;
        }
    }

    Exchange? wallReference;
    internal bool TryMapCapture(long sourceMs, long now, out long capture, out long uncertainty)
    {
        lock (clock)
        {
            var sample = wallReference is { } stored && now >= stored.At
                ? stored : BestAt(now);
            uncertainty = sample is null ? 0 : ClockUncertainty(sample.Value, now);
            // Above 50 ms the probe estimate is set aside for the minimum arrival lag, which
            // carries no uncertainty margin.
            var calibrated = sample is not null && uncertainty <= 50_000_000;
            var lag = calibrated ? -sample!.Value.Offset : leastArrivalLag;
            if (!calibrated) uncertainty = 0;
            capture = 0;
            // MaxValue means neither a usable probe nor any arrival has been seen.
            if (lag == long.MaxValue) return false;
            try { capture = checked(sourceMs * 1_000_000 + lag); }
            catch (OverflowException) { return false; }
            return true;
        }
    }

    /// <summary>
    /// Half the round trip, plus 1 ns of drift per 10 µs of age, plus 1 ms. Example: Rtt 20 ms, age
    /// 10 s gives 10 + 1 + 1 = 12 ms.
    /// </summary>
    static long ClockUncertainty(Exchange sample, long now) =>
        sample.Rtt / 2 + (now - sample.At) / 10_000 + 1_000_000;

    public void Output(string? text)
    {
        // Only lines of the form "MuplexFrame <index> <pts> 1/1000" are taken, so the pts is in
        // milliseconds.
        if (text?.StartsWith("MuplexFrame ", StringComparison.Ordinal) != true) return;
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 4 && parts[3] == "1/1000" &&
            long.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var index) &&
            long.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out var ptsMs))
            outputs.Writer.TryWrite((index, ptsMs));
    }

    bool trackCopy;
    internal void StartCopy(long sourceUs, long now)
    {
        trackCopy = true;
        Received(sourceUs, now);
    }

    internal long FramePtsMs(long index) =>
        next is { Index: var i, PtsMs: var p } && i == index ? p : -1;

    long firstVisibleMs;
    public void SetOpening(long sourceUs, bool wall)
    {
        // Zero means no opening, which lets frames through when metadata is missing.
        firstVisibleMs = sourceUs / 1000;
        scheduleWall = wall;
    }
    bool openingReached;
    // Decides whether the frame with the given index is shown, waiting up to
    // the presentation deadline when wall-clock scheduling is enabled.
    public async ValueTask<bool> WaitForFrame(long index, System.Threading.CancellationToken token)
    {
        using var metadata = System.Threading.CancellationTokenSource
            .CreateLinkedTokenSource(token);
        // Wait at most 35 ms for frame metadata before deciding without it.
        metadata.CancelAfter(35);
        // Older records are skipped until one at or past the requested index arrives; a later
        // index is kept in next for its own call.
        while (next is null || next.Value.Index < index)
        {
            try { next = await outputs.Reader.ReadAsync(metadata.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // No frame metadata in time: show the frame only once the
                // opening was reached or when there is no opening.
                return openingReached || firstVisibleMs == 0;
            }
        }
        // No metadata for this index: same rule as a metadata timeout.
        if (next.Value.Index != index) return openingReached || firstVisibleMs == 0;
        // Frames before the first visible source picture stay hidden.
        if (next.Value.PtsMs < firstVisibleMs) return false;
        openingReached = true;
        if (!scheduleWall)
        {
            // Without wall scheduling, a copied stream drops frames whose
            // arrival lag exceeds the smallest observed lag by over 95 ms.
            var arrival = TalriRelNode.MonotonicNs();
            // ConfigureAwait(false) continuations can run off the UI thread,
            // so every access to the shared delay estimator is serialized.
            lock (clock) return !trackCopy || leastArrivalLag == long.MaxValue ||
                arrival - next.Value.PtsMs * 1_000_000 - leastArrivalLag <= 95_000_000;
        }
        var now = TalriRelNode.MonotonicNs();
        if (!TryMapCapture(next.Value.PtsMs, now, out var capture, out var uncertainty))
            return true;
        // Capture-to-display deadline: 850 ms minus the measured part already
        // spent, never negative, never beyond the established ceiling.
        var sleep = PresentationDelayNs - (now - capture);
        // Negative sleeps mean the deadline has passed; values over 900 ms come from a capture
        // time later than now and are not waited on.
        if (sleep > 0 && sleep <= 900_000_000)
            await Task.Delay(
                TimeSpan.FromTicks(sleep / 100),
                token).ConfigureAwait(false);
        // Drop the frame if it is older than 1.5 s less the clock uncertainty.
        return TalriRelNode.MonotonicNs() - capture <= 1_500_000_000 - uncertainty;
    }
}
