using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace TalriRel.Windows;

/// <summary>
/// Casting a file between installations. The sender serves the file and offers it to each display
/// over the peer API, then commands and watches them; the receiver turns an accepted offer into an
/// Incoming and applies the sender's commands to it.
/// </summary>
internal sealed partial class TalriRelNode
{
    /// <summary>How much of a video a display fetches before it accepts; players start from it.</summary>
    private const int HeadBytes = 1 << 20;
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private sealed record Offer(string Node, string Cast, string Name, int Port, string Kind, string Path,
        long Length, string Suffix, bool Loop, bool Wait, WallTile? Wall = null, string? Numbering = null, string? ReturnTicket = null,
        int LivePort = 0, string? Code = null);
    private sealed record Command(string Node, string Cast, string Op, long Position = 0, long StartInMs = 0);
    private sealed record CastReference(string Node, string Cast);
    private sealed record DisplayReport(string State, long Position, long Duration, bool Stall = false);

    /// <summary>One display of the current cast, as its reports leave it.</summary>
    private sealed class Display(Peer peer)
    {
        public readonly Peer Peer = peer;
        public string State = "Preparing";
        public long Position = -1, Duration;
        public bool Stall;
        public int Misses;
    }

    /// <summary>The cast this node sends: the file, its displays, and its start anchor.</summary>
    private sealed class Outgoing(string id, string kind, string? file, Peer[] peers, IReadOnlyDictionary<string, WallTile> layout)
    {
        public readonly string Id = id, Kind = kind;
        public readonly string? File = file;
        public readonly string Suffix = file is null ? "" : Path.GetExtension(file).ToLowerInvariant();
        public readonly Dictionary<string, Display> Displays = peers.DistinctBy(p => p.Node).ToDictionary(p => p.Node, p => new Display(p));
        public readonly IReadOnlyDictionary<string, WallTile> Layout = layout;
        public readonly CancellationTokenSource Life = new();
        public bool Loop;
        public string? Numbering, ReturnTicket;
        // Where the video was at monotonic StartAt.
        public long StartAt, StartPosition;
        public string Mode => Layout.Count > 0 ? "extend" : Kind;
    }

    private Outgoing? outgoing;
    private readonly Dictionary<(string Node, string Cast), Incoming> received = [];
    private readonly HashSet<(string Node, string Cast)> left = [];

    private void MapCasting(WebApplication app)
    {
        app.MapGet("/peer/media/{cast}/{name}", (HttpContext http, string cast) =>
        {
            // Only the displays the file was offered or announced to may read it.
            var file = outgoing is { } current && current.Id == cast && Among(current.Displays.Values.Select(d => d.Peer), http)
                ? current.File : Announced(cast, http);
            return file is null ? Results.NotFound() : Results.File(file, ContentType(Path.GetExtension(file)), enableRangeProcessing: true);
        });
        app.MapGet("/peer/incoming/{id:long}/{name}", ServeIncoming);
        app.MapPost("/peer/offer", (HttpContext http, Offer offer) => Accept(offer, http.Connection.RemoteIpAddress!));
        app.MapPost("/peer/command", (Command command) =>
        {
            if (Received(command.Node, command.Cast) is not { } cast) return Results.NotFound();
            Apply(cast, command);
            return Results.Ok();
        });
        app.MapPost("/peer/stop", async (CastReference stop) =>
        {
            if (Received(stop.Node, stop.Cast) is { } cast) await CloseIncoming(cast);
            return Results.Ok();
        });
        app.MapGet("/peer/state/{node}/{cast}", (string node, string cast) =>
        {
            lock (gate)
            {
                if (left.Contains((node, cast))) return Results.Ok(new DisplayReport("Left", -1, 0));
                if (!received.TryGetValue((node, cast), out var shown)) return Results.NotFound();
                return Results.Ok(new DisplayReport(shown.Failed ? "Failed" : shown.Prepared ? "Playing" : "Preparing",
                    shown.Position, shown.Duration,
                    // A picture that stood still on the network in the last five seconds.
                    Environment.TickCount64 - Interlocked.Read(ref shown.LastVisibleStallMs) < 5000));
            }
        });
    }

    private static string ContentType(string suffix) =>
        ContentTypes.TryGetContentType("file" + suffix, out var type) ? type : "application/octet-stream";

    private Incoming? Received(string node, string cast)
    {
        lock (gate) return received.GetValueOrDefault((node, cast));
    }

    // ---- Sender ----

    public bool IsSending => outgoing is not null;
    public bool SendingMode(string mode) => outgoing?.Mode == mode;
    public string[] PlayingModes => outgoing is { } current ? [current.Mode] : [];

    public SenderDisplay[] SenderDisplays
    {
        get
        {
            if (outgoing is not { } current) return [];
            lock (current)
                return [.. current.Displays.Values.Select(d => new SenderDisplay(d.Peer.Node, d.Peer.Name, d.State,
                    d.State == "Playing" ? d.Position : -1, d.Stall))];
        }
    }

    /// <summary>The sender's own clock of the video it sends, once a display has told its length.</summary>
    public VideoReference? PassiveVideoReference
    {
        get
        {
            if (outgoing is not { Kind: "video" } current) return null;
            lock (current)
            {
                var duration = current.Displays.Values.Max(d => d.Duration);
                return duration <= 0 ? null
                    : new VideoReference(current.StartPosition, duration, current.Loop, true, current.StartAt);
            }
        }
    }

    /// <summary>
    /// "" when this computer may cast in that mode now, else the reason, as a display would give it
    /// for this computer. Its own cast is no reason, since a new one replaces it.
    /// </summary>
    public string LocalCastBlock(string mode) => (Presence(false, 0) with { Sending = false, ScreenRequestState = 0 }).UnavailableReason(mode);

    /// <summary>
    /// Casts the file to the displays and returns how many accepted. A video is offered waiting, then
    /// started on every display from one anchor.
    /// </summary>
    public async Task<int> Send(string? file, string kind, Peer[] peers, IReadOnlyDictionary<string, WallTile> layout,
        string videoMode, LiveSource? live, Numbering? numbers, string? returnTicket)
    {
        await StopSending(live);
        // A video announced to the displays keeps its announcement's id, so they find what they opened.
        var current = new Outgoing(SelectionId(file) ?? NewId(), kind, file, peers, layout)
        { Loop = videoMode != "once" };
        outgoing = current;
        (current.Numbering, current.ReturnTicket) = (numbers?.Id, returnTicket);
        if (live is not null) Share(live, current);
        var accepted = await Task.WhenAll(current.Displays.Values.Select(d => OfferTo(current, d)));
        if (kind == "video")
        {
            lock (current) (current.StartAt, current.StartPosition) = (MonotonicNs(), 0);
            await CommandAll(current, "play");
        }
        _ = Watch(current);
        return accepted.Count(a => a);
    }

    private async Task<bool> OfferTo(Outgoing current, Display display)
    {
        var offer = new Offer(nodeId, current.Id, Name, Port, current.Kind, $"/peer/media/{current.Id}/media{current.Suffix}",
            current.File is null ? 0 : new FileInfo(current.File).Length, current.Suffix, current.Loop, current.Kind == "video",
            current.Layout.GetValueOrDefault(display.Peer.Node), current.Numbering, current.ReturnTicket,
            LiveSource.Port, SharedCapture?.Code);
        bool accepted;
        try
        {
            // The display fetches a video's head before it answers, which takes what the download needs.
            using var answer = await Reach(display.Peer, "/peer/offer", url => patientHttp.PostAsJsonAsync(url, offer, current.Life.Token), current.Life.Token);
            accepted = answer.IsSuccessStatusCode && await answer.Content.ReadFromJsonAsync<bool>(current.Life.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { accepted = false; }
        lock (current) (display.State, display.Misses) = (accepted ? "Preparing" : "Failed", 0);
        return accepted;
    }

    private static string NewId() => Convert.ToHexStringLower(Guid.NewGuid().ToByteArray());

    private static string Url(Peer peer, string path) => Url(peer.Address, peer.Port, path);
    private static string Url(IPAddress host, int port, string path) => "http://" + LanAddress.Authority(host, port, true) + path;

    /// <summary>Posts a message to another installation; one that cannot be reached is left to its state.</summary>
    private async Task Tell<T>(Peer display, string path, T message, CancellationToken token = default)
    {
        try { using var _ = await Reach(display, path, url => http.PostAsJsonAsync(url, message, token), token); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
    }

    /// <summary>
    /// Makes a request to a display at each of its routes in discovery's order until one answers,
    /// and reports each outcome; an answer with any status is reached. The last failure is thrown.
    /// </summary>
    private async Task<T> Reach<T>(Peer display, string path, Func<string, Task<T>> request, CancellationToken token)
    {
        var routes = discovery.Routes(display);
        for (var i = 0; ; i++)
            try
            {
                var answer = await request(Url(routes[i], path));
                discovery.ReportReachability(routes[i], true);
                return answer;
            }
            catch (Exception e) when (e is HttpRequestException { StatusCode: null } or TaskCanceledException && !token.IsCancellationRequested)
            {
                discovery.ReportReachability(routes[i], false);
                if (i == routes.Length - 1) throw;
            }
    }

    /// <summary>Whether the request comes from one of the displays, at any of their routes.</summary>
    private bool Among(IEnumerable<Peer> displays, HttpContext http)
    {
        var from = LanAddress.Wire(http.Connection.RemoteIpAddress!);
        return displays.SelectMany(discovery.Routes).Any(d => LanAddress.Wire(d.Address) == from);
    }

    /// <summary>
    /// The command goes to every display still in the cast, with the anchor as a delay from now, so
    /// each display places it on its own clock.
    /// </summary>
    private Task CommandAll(Outgoing current, string op) =>
        Task.WhenAll(current.Displays.Values.Where(d => d.State is "Preparing" or "Playing").Select(d => CommandOne(current, d, op)));

    private async Task CommandOne(Outgoing current, Display display, string op)
    {
        Command command;
        lock (current) command = new Command(nodeId, current.Id, op, current.StartPosition, (current.StartAt - MonotonicNs()) / 1_000_000);
        await Tell(display.Peer, "/peer/command", command, current.Life.Token);
    }

    /// <summary>
    /// Asks every display for its state each second. Three unanswered asks in a row make a display
    /// Failed; one that says Left stays so.
    /// </summary>
    private async Task Watch(Outgoing current)
    {
        using var clock = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await clock.WaitForNextTickAsync(current.Life.Token))
                await Task.WhenAll(current.Displays.Values.Where(d => d.State is "Preparing" or "Playing").Select(async display =>
                {
                    DisplayReport? report = null;
                    try
                    {
                        report = await Reach(display.Peer, $"/peer/state/{nodeId}/{current.Id}",
                            url => http.GetFromJsonAsync<DisplayReport>(url, current.Life.Token), current.Life.Token);
                    }
                    // A timed-out ask is an unanswered one; only the cast's end stops the watch.
                    catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !current.Life.IsCancellationRequested) { }
                    lock (current)
                    {
                        if (report is null) { if (++display.Misses >= 3) display.State = "Failed"; return; }
                        (display.State, display.Position, display.Duration, display.Stall, display.Misses) = (report.State, report.Position, report.Duration, report.Stall, 0);
                        // A display that left no longer reads the screen.
                        if (report.State == "Left") SharedCapture?.RemoveTargets([display.Peer]);
                    }
                }));
        }
        catch (OperationCanceledException) { }
    }

    public async Task SetVideoMode(string mode)
    {
        if (outgoing is not { Kind: "video" } current) return;
        lock (current)
        {
            if (mode == "replay") (current.StartAt, current.StartPosition) = (MonotonicNs(), 0);
            else current.Loop = mode == "loop";
        }
        await CommandAll(current, mode);
    }

    /// <summary>Offers the current cast again to one failed display; a video joins at the anchor.</summary>
    public async Task RetryDisplay(string displayId)
    {
        if (outgoing is not { } current || !current.Displays.TryGetValue(displayId, out var display)) return;
        if (await OfferTo(current, display) && current.Kind == "video") await CommandOne(current, display, "play");
    }

    /// <summary>Ends the cast on every display and releases the file; a new cast keeps the capture it shares.</summary>
    public async Task StopSending(LiveSource? keep = null)
    {
        if (Interlocked.Exchange(ref outgoing, null) is not { } current) return;
        current.Life.Cancel();
        var stop = new CastReference(nodeId, current.Id);
        await Task.WhenAll(current.Displays.Values.Where(d => d.State is not "Failed").Select(d => Tell(d.Peer, "/peer/stop", stop)));
        // The screen's capture ends with the cast that shared it.
        if (current.Kind == "live" && SharedCapture is { } live && live != keep)
        {
            SharedCapture = null;
            await live.DisposeAsync();
        }
    }

    // ---- Receiver ----

    /// <summary>
    /// Accepts an offer from another installation: a video's head is fetched first, so an accepted
    /// cast can start. A new cast from the same sender replaces its previous one.
    /// </summary>
    private async Task<bool> Accept(Offer offer, IPAddress from)
    {
        if (closing) return false;
        from = LanAddress.Normalize(from);
        var uri = new Uri(Url(from, offer.Port, offer.Path));
        IncomingVideoCache? cache = null;
        byte[] head = [];
        // A video this display opened when it was announced starts from that opening.
        var opening = offer.Kind == "video" ? TakeOpening(offer.Node, offer.Cast) : null;
        if (opening is not null) (cache, head) = (opening.Cache, opening.Head);
        else if (offer.Kind == "video")
        {
            if (await OpenCache(uri, offer.Length) is not { } opened) return false;
            (cache, head) = opened;
        }
        var cast = new Incoming(Interlocked.Increment(ref nextCast), offer.Kind, uri, offer.Wall, offer.Loop, offer.Wait, from,
            offer.Kind == "live" ? offer.LivePort : offer.Port, offer.Code)
        { Suffix = offer.Suffix, FileCache = cache, SelectionHead = head, SelectedOpening = opening, RequestedScreen = Invited(offer.ReturnTicket) };
        if (cache is not null) Renderings.Add(cast, new Uri($"http://127.0.0.1:{Port}/peer/incoming/{cast.Id}/media{cast.Suffix}"));
        Incoming? replaced;
        lock (gate)
        {
            if (closing) return false;
            replaced = received.GetValueOrDefault((offer.Node, offer.Cast));
            replaced ??= received.FirstOrDefault(r => r.Key.Node == offer.Node).Value;
            received[(offer.Node, offer.Cast)] = cast;
            left.Remove((offer.Node, offer.Cast));
            incoming.Add(cast);
        }
        if (replaced is not null) await CloseIncoming(replaced);
        if (offer.Kind == "live") TakePreview(offer.Node, cast);
        PresentExternal(cast);
        await Renumber(offer.Node, offer.Numbering, cast);
        return true;
    }

    /// <summary>Applies a command of the sender to its cast and tells the window.</summary>
    private void Apply(Incoming cast, Command command)
    {
        lock (cast)
        {
            var revision = Interlocked.Increment(ref cast.PlaybackCommandRevision);
            Interlocked.Exchange(ref cast.ControlRevision, revision);
            Interlocked.Exchange(ref cast.EffectivePlaybackRevision, revision);
            var at = MonotonicNs() + command.StartInMs * 1_000_000;
            switch (command.Op)
            {
                case "loop" or "once":
                    cast.Loop = command.Op == "loop";
                    // The anchor stands; it only moves to the new revision.
                    if (cast.FileStart is { } start) cast.FileStart = start with { Revision = revision };
                    break;
                case "pause":
                    cast.Play = false;
                    cast.SeekFile(command.Position);
                    break;
                case "play" or "seek" or "replay":
                    _ = Numbered(cast);
                    cast.Play = true;
                    cast.Completed = false;
                    if (command.Op == "replay") Interlocked.Exchange(ref cast.ScheduledReplay, revision);
                    // A display that starts after the anchor joins where the others already are.
                    cast.SeekFile(command.Position, command.Op == "replay", at, command.Position,
                        joining: command.Op == "play" && command.StartInMs < 0);
                    break;
            }
            cast.NotifyFileControl();
        }
        report(cast, command.Op);
    }

    /// <summary>
    /// The URI a player opens: for a cast with a file cache, this node's loopback address serving
    /// byte ranges from the cache; otherwise the cast's own.
    /// </summary>
    public static Uri RenderingUri(Incoming cast) => Renderings.TryGetValue(cast, out var uri) ? uri : cast.Uri;

    /// <summary>The loopback address of each cast with a file cache, on the web host of the node that received it.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Incoming, Uri> Renderings = new();

    private async Task ServeIncoming(HttpContext http, long id)
    {
        Incoming? cast;
        lock (gate) cast = incoming.FirstOrDefault(c => c.Id == id && c.FileCache is not null);
        if (cast?.FileCache is not { } cache || !IPAddress.IsLoopback(http.Connection.RemoteIpAddress!))
        {
            http.Response.StatusCode = 404;
            return;
        }
        long first = 0, last = cache.Length - 1;
        var range = http.Request.Headers.Range.Count > 0 && RangeHeaderValue.TryParse(http.Request.Headers.Range, out var parsed)
            ? parsed.Ranges.FirstOrDefault() : null;
        if (range is not null)
        {
            (first, last) = range.From is { } from ? (from, Math.Min(range.To ?? last, last)) : (Math.Max(0, cache.Length - range.To!.Value), last);
            if (first > last || first >= cache.Length)
            {
                http.Response.StatusCode = 416;
                http.Response.Headers.ContentRange = "bytes */" + cache.Length;
                return;
            }
            http.Response.StatusCode = 206;
            http.Response.Headers.ContentRange = $"bytes {first}-{last}/{cache.Length}";
        }
        http.Response.Headers.AcceptRanges = "bytes";
        http.Response.ContentType = ContentType(cast.Suffix);
        http.Response.ContentLength = cache.Length == 0 ? 0 : last - first + 1;
        if (cache.Length > 0) await cache.CopyTo(http.Response.Body, first, last, http.RequestAborted);
    }

    /// <summary>Downloads the cast's image and decodes it into a frozen bitmap.</summary>
    public async Task<System.Windows.Media.Imaging.BitmapSource> PrepareImage(Incoming cast, CancellationToken token)
    {
        var bytes = await patientHttp.GetByteArrayAsync(RenderingUri(cast), token);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
