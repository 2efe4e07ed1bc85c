using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalriRel.Windows;

/// <summary>
/// Pre-opening: while a video is chosen and displays are selected, each selected display opens it
/// paused and hidden, so its cast starts at once.
/// </summary>
internal sealed partial class TalriRelNode
{
    /// <summary>The chosen video and the displays told about it.</summary>
    private sealed class Selection(string file)
    {
        public readonly string Id = NewId(), File = file, Suffix = Path.GetExtension(file).ToLowerInvariant();
        public readonly Dictionary<string, Peer> Displays = [];
    }

    private Selection? selection;
    // Announcements go out one after another, so a drop never overtakes the offer it undoes.
    private Task announcing = Task.CompletedTask;
    private readonly Dictionary<(string Node, string Cast), ReceivedOpening> openings = [];

    // ---- Sender ----

    /// <summary>
    /// Tells each newly selected display about the file, and the displays no longer selected, or all
    /// when the file is null, to drop it. Unchanged calls send nothing.
    /// </summary>
    public void UpdateSelectedVideos(string? file, Peer[] peers)
    {
        List<(Peer Peer, Selection Of, bool Open)> changes = [];
        lock (gate)
        {
            if (selection is { } old && old.File != file)
            {
                changes.AddRange(old.Displays.Values.Select(p => (p, old, false)));
                selection = null;
            }
            if (file is not null)
            {
                var current = selection ??= new Selection(file);
                foreach (var gone in current.Displays.Values.Where(d => !peers.Any(p => p.Node == d.Node)).ToArray())
                {
                    current.Displays.Remove(gone.Node);
                    changes.Add((gone, current, false));
                }
                foreach (var added in peers.Where(p => current.Displays.TryAdd(p.Node, p)))
                    changes.Add((added, current, true));
            }
            foreach (var change in changes)
                announcing = announcing.ContinueWith(_ => Announce(change.Peer, change.Of, change.Open)).Unwrap();
        }
    }

    private Task Announce(Peer display, Selection of, bool open)
    {
        if (!open) return Tell(display, "/peer/unselect", new CastReference(nodeId, of.Id));
        long length;
        try { length = new FileInfo(of.File).Length; }
        catch (IOException) { return Task.CompletedTask; }
        return Tell(display, "/peer/select", new Offer(nodeId, of.Id, Name, Port, "video",
            $"/peer/media/{of.Id}/media{of.Suffix}", length, of.Suffix, true, true));
    }

    private string? SelectionId(string? file)
    {
        lock (gate) return selection is { } current && current.File == file ? current.Id : null;
    }

    /// <summary>The announced file with that id, when the asking address is one of its displays.</summary>
    private string? Announced(string id, HttpContext http)
    {
        lock (gate) return selection is { } current && current.Id == id && Among(current.Displays.Values, http) ? current.File : null;
    }

    // ---- Receiver ----

    private void MapOpenings(WebApplication app)
    {
        app.MapPost("/peer/select", async (HttpContext http, Offer offer) =>
        {
            var uri = new Uri(Url(LanAddress.Normalize(http.Connection.RemoteIpAddress!), offer.Port, offer.Path));
            if (closing || await OpenCache(uri, offer.Length) is not { } opened) return Results.Ok(false);
            var opening = new ReceivedOpening(uri, opened.Cache, opened.Head);
            ReceivedOpening? replaced;
            lock (gate)
            {
                // One opening a sender: a newer announcement replaces the older.
                var older = openings.Keys.FirstOrDefault(k => k.Node == offer.Node);
                replaced = older.Node is null ? null : openings[older];
                if (older.Node is not null) openings.Remove(older);
                openings[(offer.Node, offer.Cast)] = opening;
            }
            if (replaced is not null) await Drop(replaced);
            prepare(opening);
            return Results.Ok(true);
        });
        app.MapPost("/peer/unselect", async (CastReference drop) =>
        {
            if (TakeOpening(drop.Node, drop.Cast) is { } opening) await Drop(opening);
            return Results.Ok();
        });
    }

    private async Task Drop(ReceivedOpening opening)
    {
        retire(opening);
        await opening.Cache.DisposeAsync();
    }

    /// <summary>Removes the opening from the pending ones; a cast takes it, or it is dropped.</summary>
    private ReceivedOpening? TakeOpening(string node, string cast)
    {
        lock (gate) return openings.Remove((node, cast), out var opening) ? opening : null;
    }

    public bool IsPendingOpening(ReceivedOpening opening)
    {
        lock (gate) return openings.ContainsValue(opening);
    }

    /// <summary>
    /// A cache over the sender's file, with its head fetched first so a player can start from it;
    /// null when the sender cannot be read.
    /// </summary>
    private async Task<(IncomingVideoCache Cache, byte[] Head)?> OpenCache(Uri uri, long length)
    {
        byte[] head;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri)
            { Headers = { Range = new RangeHeaderValue(0, Math.Min(length, HeadBytes) - 1) } };
            using var answer = await patientHttp.SendAsync(request);
            head = await answer.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
        // A server that ignored the range sent the whole file; only the head is kept.
        if (head.Length > HeadBytes) head = head[..HeadBytes];
        return (new IncomingVideoCache(http, uri, length, head), head);
    }
}
