using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TalriRel.Windows;

internal sealed partial class LiveSource
{
    /// <summary>
    /// Serves one allowed display: after its hello with the right code, the settings, the
    /// buffered group while it is fresh, then live frames, with the display's wall tile whenever
    /// Publish stored a new one for its node. The display's clock probes are answered meanwhile.
    /// </summary>
    private async Task Serve(TcpClient socket, IPAddress address, CancellationToken token)
    {
        var subscription = new Subscription();
        targets.TryGetValue(address, out var node);
        relays.TryGetValue(address, out var relay);
        var stream = socket.GetStream();
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var writing = new SemaphoreSlim(1);
        var answers = Task.CompletedTask;
        WallTile? tile = null;
        try
        {
            // The code reaches only the displays the cast was offered to.
            if (await LiveWire.Read(stream, token) is not { Type: LiveWire.Hello } hello
                || LiveWire.Value<JsonElement>(hello).Str("Code") != Code) return;
            var video = await firstConfig.Task.WaitAsync(token).ConfigureAwait(false);
            LivePacket[] drain;
            lock (publication)
            {
                if (encoderEnded) return;
                // The same freshness rule as WriteSelected: a stale group would start on old
                // references, so the display waits for the next keyframe instead.
                drain = opening.Count == 0
                        || TalriRelNode.MonotonicNs() / 1_000 - opening[0].PtsUs > OpeningAgeUs
                    ? [] : opening.ToArray();
                if (drain.Length == 0) subscription.AwaitKey();
                sessions[socket] = subscription;
            }
            if (relay is not null) relaySockets[socket] = relay;
            answers = Answer(stream, writing, session);
            // The settings carry the newest buffered frame's time: the display decodes the group
            // but shows pictures from that frame on.
            await Send(video with { PtsUs = drain.Length == 0 ? 0 : drain[^1].PtsUs });
            foreach (var frame in drain) await Forward(frame);
            await foreach (var frame in subscription.Queue.Reader.ReadAllAsync(session.Token))
                if (!subscription.Retired(frame)) await Forward(frame);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException
            or SocketException or FormatException) { }
        finally
        {
            lock (publication) sessions.Remove(socket);
            relaySockets.TryRemove(socket, out _);
            session.Cancel();
            socket.Dispose();
            await answers.ConfigureAwait(false);
        }

        async Task Forward(LivePacket frame)
        {
            // A later Publish may give this display another tile; it goes ahead of the next frame.
            if (node is not null && layout.TryGetValue(node, out var next) && next != tile)
                await Send(LiveWire.Control(LiveWire.Tile, tile = next));
            await Send(frame);
            if (relay is not null) relayProgress[relay] = Environment.TickCount64;
        }

        async Task Send(LivePacket packet)
        {
            await writing.WaitAsync(session.Token).ConfigureAwait(false);
            try { await LiveWire.Write(stream, packet, session.Token).ConfigureAwait(false); }
            finally { writing.Release(); }
        }
    }

    /// <summary>
    /// Answers clock probes with the probe's time, this clock at receipt and this clock at sending,
    /// until the display closes its side, which ends serving it.
    /// </summary>
    private static async Task Answer(Stream stream, SemaphoreSlim writing, CancellationTokenSource session)
    {
        try
        {
            while (await LiveWire.Read(stream, session.Token).ConfigureAwait(false) is { } packet)
            {
                if (packet.Type != LiveWire.Probe) continue;
                var received = TalriRelNode.MonotonicNs();
                var sent = LiveWire.Value<long[]>(packet)[0];
                await writing.WaitAsync(session.Token).ConfigureAwait(false);
                // Taken once the line is free, so time spent behind a frame counts as hold time.
                try { await LiveWire.Write(stream, LiveWire.Control(LiveWire.Answer, new[] { sent, received, TalriRelNode.MonotonicNs() }), session.Token).ConfigureAwait(false); }
                finally { writing.Release(); }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException
            or SocketException or FormatException) { }
        finally { session.Cancel(); }
    }
}
