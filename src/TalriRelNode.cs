using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalriRel.Windows;

/// <summary>
/// This installation on the network: its identity, its web host, discovery of the other
/// installations, and the casts it receives. The window creates it with its callbacks and the
/// screen size it measured, starts it, and disposes it when it shuts down.
/// </summary>
internal sealed partial class TalriRelNode : IAsyncDisposable
{
    /// <summary>The web host's port when none is given; beside Beacon.Port.</summary>
    public const int DefaultPort = 48812;

    /// <summary>
    /// A video a sender announced while this display is selected for it, opened ahead of its cast
    /// from a cache over the sender's file.
    /// </summary>
    public sealed class ReceivedOpening(Uri playerUri, IncomingVideoCache cache, byte[] head)
    {
        public Uri PlayerUri { get; } = playerUri;
        public long Generation { get; } = NextFileGeneration();
        /// <summary>A file longer than its head has more that a reader may fetch ahead.</summary>
        public bool AllowReadAhead => cache.Length > head.Length;
        internal IncomingVideoCache Cache => cache;
        internal byte[] Head => head;
        public Stream OpenMedia() => new CacheReadStream(cache);
    }

    private static long fileGenerations;
    /// <summary>Received files and openings share one order, by which the window drops stale work.</summary>
    internal static long NextFileGeneration() => Interlocked.Increment(ref fileGenerations);

    /// <summary>Display numbers shown on a set of displays, 1, 2, … in their order, until closed.</summary>
    public sealed class Numbering(Peer[] displays, bool video)
    {
        public readonly string Id = NewId();
        public readonly Peer[] Displays = displays;
        /// <summary>A video wall keeps its numbers until the video starts, not until it is offered.</summary>
        public readonly bool Video = video;
    }

    /// <summary>A 960×540 BGRA picture of a private live preview.</summary>
    public sealed class OpeningPixels(byte[] bytes)
    {
        public byte[] Bytes { get; } = bytes;
    }

    public string InstallId { get; }
    public string Name { get; } = Environment.MachineName;
    public int Port { get; }

    private readonly string nodeId, boot = Convert.ToHexStringLower(Guid.NewGuid().ToByteArray()[..8]);
    // Each start of the program is a newer generation, so peers replace what they knew of the
    // previous one.
    private readonly long generation = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private long sequence, nextCast;
    private readonly int width, height;
    private readonly Action<Incoming> show;
    private readonly Func<Incoming, Task> remove;
    private readonly Action<Incoming, string> report;
    private readonly Action<ReceivedOpening> prepare, retire;
    private readonly Func<int?, Task> waitingNumber;
    private readonly Action<Peer, string> answerQuick;
    private readonly Action rejectQuick;
    private readonly Action<MeetingLink, bool> announceLive;
    private readonly Action startFailed;
    private readonly object gate = new();
    private readonly HashSet<Incoming> incoming = [], shown = [];
    // Hosts added by address, and askers known by their request, with their web ports.
    private readonly ConcurrentDictionary<IPAddress, int> added = new();
    private readonly HttpClient http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(4) };
    // For waits bounded by their own time: a screen request's answer, an offer and a download.
    private readonly HttpClient patientHttp = new(new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(4) })
    { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Discovery discovery;
    private readonly DesktopDlna dlna;
    private readonly DesktopAirPlay airPlay;
    private readonly DesktopCast cast;
    private readonly DesktopMiracast? miracast;
    private WebApplication? web;
    private volatile bool closing;

    /// <summary>
    /// The state folder keeps the install id; it is MUPLEX_STATE_DIR, else %LocalAppData%\Muplex.
    /// </summary>
    public TalriRelNode(int width, int height, Action<Incoming> show, Func<Incoming, Task> remove,
        Action<Incoming, string> report, Action<ReceivedOpening> prepare, Action<ReceivedOpening> retire,
        Func<int?, Task> waitingNumber, Action<Peer, string> answerQuick, Action rejectQuick,
        Action<MeetingLink, bool> announceLive, Action startFailed, int port = DefaultPort, string? stateFolder = null)
    {
        this.startFailed = startFailed;
        (this.answerQuick, this.rejectQuick, this.announceLive) = (answerQuick, rejectQuick, announceLive);
        (this.width, this.height, this.show, this.remove, this.report, Port) = (width, height, show, remove, report, port);
        (this.prepare, this.retire, this.waitingNumber) = (prepare, retire, waitingNumber);
        stateFolder ??= Environment.GetEnvironmentVariable("MUPLEX_STATE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Muplex");
        Directory.CreateDirectory(stateFolder);
        var file = Path.Combine(stateFolder, "install-id");
        if (!File.Exists(file) || !Guid.TryParse(File.ReadAllText(file).Trim(), out var install))
            File.WriteAllText(file, (install = Guid.NewGuid()).ToString());
        InstallId = install.ToString();
        nodeId = install.ToString("N");
        discovery = new Discovery(Self) { Beaconing = AskAdded };
        dlna = new DesktopDlna(this, InstallId, Name, port);
        airPlay = new DesktopAirPlay(this, InstallId);
        cast = new DesktopCast(this, InstallId);
        // Miracast is a WinRT receiver whose view lives on the WPF dispatcher: Windows only.
        miracast = OperatingSystem.IsWindows() ? new DesktopMiracast(this) : null;
    }

    public static long MonotonicNs()
    {
        var ticks = Stopwatch.GetTimestamp();
        return ticks / Stopwatch.Frequency * 1_000_000_000 + ticks % Stopwatch.Frequency * 1_000_000_000 / Stopwatch.Frequency;
    }

    /// <summary>A duration in TimeSpan ticks, in nanoseconds.</summary>
    public static long EpochNs(long ticks) => ticks * 100;

    /// <summary>
    /// Where a file that was at startPositionMs at monotonic startAtNs is at nowNs: it wraps when
    /// looping and stops at its end otherwise.
    /// </summary>
    public static long FilePositionAt(long startPositionMs, long startAtNs, long nowNs, long durationMs, bool loop)
    {
        var position = startPositionMs + Math.Max(0, nowNs - startAtNs) / 1_000_000;
        if (durationMs <= 0) return position;
        return loop ? position % durationMs : Math.Min(position, durationMs);
    }

    public static string FFmpeg => LiveCodec.Executable ?? "ffmpeg";

    /// <summary>This node as its beacon describes it; each beacon takes the next sequence.</summary>
    private Peer Self(bool request) => Presence(request, Interlocked.Increment(ref sequence));

    private Peer Presence(bool request, long number)
    {
        lock (gate)
            return new Peer(nodeId, boot, generation, number, IPAddress.None, Port, Name, width, height, Invitation,
                request, IsSending, Environment.TickCount64, ReceivingWall, IncomingCount: incoming.Count,
                // Another computer may ask for this screen only while it receives nothing and its user can be asked.
                ScreenRequestState: incoming.Count > 0 || SelectedSender == "pull" ? 2 : ScreenPromptAvailable ? 0 : 3);
    }

    public async Task Start()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Every address of both families, so displays reach it on whichever they found it.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(Port));
        web = builder.Build();
        dlna.Map(web);
        MapCasting(web);
        MapOpenings(web);
        MapNumbers(web);
        MapInvite(web);
        MapMeetings(web);
        MapLive(web);
        // Presence asked for by address carries sequence 0: it is not a beacon in order, and the
        // asker's discovery merges it with what it has heard.
        web.MapGet("/peer/presence", () => Results.Bytes(Beacon.Encode(Presence(false, 0), IncomingCount), "application/octet-stream"));
        await web.StartAsync();
        discovery.Start();
        dlna.Start();
        airPlay.Start();
        cast.Start();
        miracast?.Start();
    }

    private int IncomingCount { get { lock (gate) return incoming.Count; } }

    public bool ReceivingWall { get { lock (gate) return incoming.Any(c => c.WallSession); } }

    public IEnumerable<Peer> Peers => discovery.Snapshot();

    public async Task Refresh()
    {
        await discovery.Refresh();
        await AskAdded();
    }

    /// <summary>Asks the added hosts again, as discovery beacons, so they stay listed while they answer.</summary>
    private Task AskAdded() => Task.WhenAll(added.Select(host => AskPresence(host.Key, host.Value)));

    /// <summary>
    /// Asks the installation at host, on the default port, for its presence; true when it answered.
    /// </summary>
    public Task<bool> AddDisplay(IPAddress host) => AskPresence(host, DefaultPort);

    private async Task<bool> AskPresence(IPAddress host, int port)
    {
        var asked = Environment.TickCount64;
        try
        {
            var bytes = await http.GetByteArrayAsync(Url(host, port, "/peer/presence"));
            if (Beacon.Decode(bytes, host) is not { } peer) return false;
            added[host] = port;
            discovery.RememberPresence(peer, asked);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>
    /// A cast from an outside sender, or null when this node refuses it: while a wall is being
    /// received, or while closing. One with only a URI is shown at once; one with a picture
    /// stream when its first frame arrives.
    /// </summary>
    public Incoming? OpenExternal(string protocol, IPAddress source, string kind, Uri? media = null,
        DesktopMirrorStream? display = null, bool defer = false)
    {
        Incoming opened;
        lock (gate)
        {
            if (closing || incoming.Any(c => c.WallSession)) return null;
            opened = new Incoming(Interlocked.Increment(ref nextCast), kind, media ?? new Uri("about:blank"), null, false,
                defer, source) { Protocol = protocol, MirrorStream = display };
            incoming.Add(opened);
        }
        if (media is not null) PresentExternal(opened);
        return opened;
    }

    /// <summary>Shows the cast in the window, once.</summary>
    public void PresentExternal(Incoming cast)
    {
        lock (gate) if (!incoming.Contains(cast) || !shown.Add(cast)) return;
        show(cast);
    }

    public bool IsCurrent(Incoming cast) { lock (gate) return incoming.Contains(cast); }

    public void ExternalControl(Incoming cast, string command)
    {
        if (!IsCurrent(cast)) return;
        switch (command)
        {
            case "play" or "pause":
                // A deferred cast's first command starts it where its sender asked.
                if (cast.SeekSequence == 0) cast.SeekFile(cast.DesiredPosition);
                cast.Play = command == "play";
                cast.NotifyFileControl();
                break;
            case "seek": cast.SeekFile(cast.DesiredPosition); break;
        }
        report(cast, command);
    }

    /// <summary>
    /// Ends the cast: the window removes it, then its protocol side is told, a stream through its
    /// MirrorStream and a DLNA cast through the renderer.
    /// </summary>
    public async Task CloseIncoming(Incoming cast)
    {
        lock (gate)
        {
            if (!incoming.Remove(cast)) return;
            shown.Remove(cast);
            // A cast from another installation is remembered as left, which its sender reads.
            foreach (var key in received.Where(r => r.Value == cast).Select(r => r.Key).ToArray())
            {
                received.Remove(key);
                left.Add(key);
            }
        }
        try { await remove(cast); }
        finally
        {
            cast.MirrorStream?.Dispose();
            if (cast.Protocol == "DLNA") dlna.Closed(cast);
            if (cast.FileCache is { } cache) await cache.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        closing = true;
        await StopSending();
        if (miracast is not null) await miracast.DisposeAsync();
        await cast.DisposeAsync();
        await airPlay.DisposeAsync();
        await dlna.DisposeAsync();
        Incoming[] open;
        ReceivedOpening[] pending;
        lock (gate)
        {
            (open, pending) = ([.. incoming], [.. openings.Values]);
            openings.Clear();
        }
        foreach (var opening in pending) await Drop(opening);
        foreach (var remaining in open) await CloseIncoming(remaining);
        await discovery.DisposeAsync();
        if (web is not null) await web.DisposeAsync();
        http.Dispose();
        patientHttp.Dispose();
    }
}
