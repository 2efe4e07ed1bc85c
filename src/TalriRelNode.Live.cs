using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalriRel.Windows;

internal sealed partial class TalriRelNode
{
    /// <summary>
    /// Whether the picture just painted ends a stall of the network: it stood for InputGapMs or
    /// more since the last paint, and its inputs only came back since then, in a run that began
    /// after that paint. A still screen keeps its inputs coming, so their run began earlier.
    /// </summary>
    public static bool SustainedInputGap(Incoming cast, long paintedAtMs, long lastInputMs, long inputsSincePaint) =>
        paintedAtMs > 0 && inputsSincePaint > 0 && lastInputMs - paintedAtMs >= LiveViewer.InputGapMs
        && Interlocked.Read(ref cast.InputRunStartMs) > paintedAtMs;
}

/// <summary>
/// Mirroring this screen: the live cast's source, and the private preview that selected displays
/// show before the cast starts.
/// </summary>
internal sealed partial class TalriRelNode
{
    private sealed record LiveSelect(string Node, string Id, int Port);

    /// <summary>The capture the current live cast sends, held until the cast stops.</summary>
    public LiveSource? SharedCapture { get; private set; }

    /// <summary>Whether a display watching this screen reports that its pictures stall on the network.</summary>
    public bool ShowWifiAdvice => SenderDisplays.Any(d => d.VisibleStall);

    // The preview source and the displays told about it; the receiver's previews by sender.
    private (LiveSource Source, string Id, Dictionary<string, Peer> Displays)? preview;
    private readonly Dictionary<string, (string Id, CancellationTokenSource Stop, Task<OpeningPixels> Pixels)> previews = [];

    /// <summary>
    /// Lets the displays in on the source and publishes it with their wall tiles; the offers then
    /// carry its port and code. The source ends the cast when its encoder stops by itself.
    /// </summary>
    private void Share(LiveSource live, Outgoing current)
    {
        if (SharedCapture is { } old && old != live) _ = old.DisposeAsync();
        SharedCapture = live;
        foreach (var route in current.Displays.Values.SelectMany(d => discovery.Routes(d.Peer))) live.Allow(route);
        live.Publish(current.Layout);
        live.Ended += async () =>
        {
            if (outgoing != current) return;
            await StopSending();
            startFailed();
        };
    }

    /// <summary>
    /// Gives the selected displays a private preview of the source, a picture they show while the
    /// cast connects; a wall gets none, since each display shows only its tile.
    /// </summary>
    public void SelectLive(LiveSource? source, bool extend, Peer[] peers)
    {
        List<(Peer Display, string Path, LiveSelect Message)> changes = [];
        lock (gate)
        {
            if (extend) (source, peers) = (null, []);
            if (preview is { } old && old.Source != source)
            {
                changes.AddRange(old.Displays.Values.Select(d => (d, "/peer/unpreview", new LiveSelect(nodeId, old.Id, Port))));
                preview = null;
            }
            if (source is not null)
            {
                var current = preview ??= (source, NewId(), []);
                foreach (var gone in current.Displays.Values.Where(d => !peers.Any(p => p.Node == d.Node)).ToArray())
                {
                    current.Displays.Remove(gone.Node);
                    changes.Add((gone, "/peer/unpreview", new LiveSelect(nodeId, current.Id, Port)));
                }
                foreach (var added in peers.Where(p => current.Displays.TryAdd(p.Node, p)))
                    changes.Add((added, "/peer/preview", new LiveSelect(nodeId, current.Id, Port)));
            }
            foreach (var change in changes)
                announcing = announcing.ContinueWith(_ => Tell(change.Display, change.Path, change.Message)).Unwrap();
        }
    }

    private void MapLive(WebApplication app)
    {
        // The sender: the preview stream, for the displays told about it.
        app.MapGet("/peer/preview/{id}", async (HttpContext http, string id) =>
        {
            LiveSource? source;
            lock (gate) source = preview is { } current && current.Id == id && Among(current.Displays.Values, http) ? current.Source : null;
            if (source is null) { http.Response.StatusCode = 404; return; }
            try { await source.WriteSelected(http.Response.Body, http.RequestAborted); }
            catch (Exception e) when (e is IOException or OperationCanceledException or TimeoutException) { }
        });
        // The display: a preview fetched and decoded ahead of the cast, one a sender.
        app.MapPost("/peer/preview", (HttpContext http, LiveSelect select) =>
        {
            var stop = new CancellationTokenSource();
            var uri = Url(LanAddress.Normalize(http.Connection.RemoteIpAddress!), select.Port, "/peer/preview/" + select.Id);
            lock (gate)
            {
                if (previews.Remove(select.Node, out var old)) old.Stop.Cancel();
                previews[select.Node] = (select.Id, stop, FirstPicture(uri, stop.Token));
            }
        });
        app.MapPost("/peer/unpreview", (LiveSelect select) =>
        {
            lock (gate)
                if (previews.TryGetValue(select.Node, out var old) && old.Id == select.Id)
                {
                    previews.Remove(select.Node);
                    old.Stop.Cancel();
                }
        });
    }

    /// <summary>The first picture of a preview stream, decoded through FFmpeg to 960×540 BGRA.</summary>
    private async Task<OpeningPixels> FirstPicture(string uri, CancellationToken token)
    {
        using var answer = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        using var wire = await answer.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(token);
        if (await LiveWire.Read(wire, token) is not { Type: LiveWire.Video } settings) throw new IOException("The preview has no settings.");
        var config = LiveWire.Value<VideoConfig>(settings);
        using var decoder = LiveCodec.Start(["-hide_banner", "-loglevel", "error", "-f", "h264", "-i", "pipe:0",
            "-frames:v", "1", "-vf", LiveViewer.OutputScale(false), "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1"], true);
        using var stop = token.Register(() => LiveCodec.Stop(decoder));
        var input = decoder.StandardInput.BaseStream;
        await input.WriteAsync((byte[])[0, 0, 0, 1, .. Convert.FromBase64String(config.Sps), 0, 0, 0, 1, .. Convert.FromBase64String(config.Pps)], token);
        // The group starts with its key frame; once that is in, the decoder has its picture.
        while (await LiveWire.Read(wire, token) is { } packet)
            if (packet.Type == LiveWire.Frame)
            {
                await input.WriteAsync(packet.Bytes, token);
                if ((packet.Flags & 1) != 0) break;
            }
        input.Close();
        var pixels = new byte[960 * 540 * 4];
        await decoder.StandardOutput.BaseStream.ReadExactlyAsync(pixels, token);
        return new OpeningPixels(pixels);
    }

    /// <summary>A live cast from a sender whose preview this display has gets it as its opening picture.</summary>
    private void TakePreview(string node, Incoming cast)
    {
        lock (gate)
        {
            if (!previews.Remove(node, out var taken)) return;
            if (taken.Pixels.IsCompletedSuccessfully) cast.PrivateOpening = taken.Pixels.Result;
            else cast.NextPrivateOpening = taken.Pixels;
            cast.PrivateShowNs = MonotonicNs();
        }
    }
}
