using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalriRel.Windows;

/// <summary>
/// Inviting a screen: the asker sends a request with a ticket and waits; the asked computer's user
/// answers, and an accepted request is answered with the live cast that carries the ticket back.
/// </summary>
internal sealed partial class TalriRelNode
{
    private sealed record ScreenRequest(string Node, string Boot, string Name, int Port, string Ticket);
    public sealed record ScreenAnswer(bool Accepted, string? Return);

    /// <summary>While false, a request is refused without asking; the window keeps it current.</summary>
    public bool ScreenPromptAvailable { get; set; }
    /// <summary>The mode the window's user chose to cast in; one who invites screens is receiving.</summary>
    public string SelectedSender { private get; set; } = "";
    // The asker's open requests, and the tickets whose screen is on its way.
    private readonly Dictionary<string, CancellationTokenSource> asking = [];
    private readonly HashSet<string> invited = [];
    // The asked side's requests waiting for their user's answer.
    private readonly Dictionary<string, TaskCompletionSource<bool>> asked = [];

    // ---- Asker ----

    /// <summary>True when the other side accepts; false when refused, unreachable or cancelled.</summary>
    public async Task<bool> RequestScreen(Peer peer)
    {
        var ticket = Convert.ToHexStringLower(Guid.NewGuid().ToByteArray()[..8]);
        using var cancel = new CancellationTokenSource();
        lock (gate) asking[ticket] = cancel;
        try
        {
            // The answer comes when the user there has decided, so the wait is long.
            using var answer = await Reach(peer, "/peer/screen", url => patientHttp.PostAsJsonAsync(url,
                new ScreenRequest(nodeId, boot, Name, Port, ticket), cancel.Token), cancel.Token).WaitAsync(TimeSpan.FromMinutes(2), cancel.Token);
            if (!answer.IsSuccessStatusCode || await answer.Content.ReadFromJsonAsync<ScreenAnswer>(cancel.Token) is not { Accepted: true }) return false;
            lock (gate) invited.Add(ticket);
            _ = AwaitScreen(ticket);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or TimeoutException) { return false; }
        finally { lock (gate) asking.Remove(ticket); }
    }

    /// <summary>An accepted screen that does not arrive is a refusal after all.</summary>
    private async Task AwaitScreen(string ticket)
    {
        await Task.Delay(TimeSpan.FromSeconds(20));
        bool missing;
        lock (gate) missing = invited.Remove(ticket);
        if (missing && !closing) rejectQuick();
    }

    /// <summary>Whether the offer carries the ticket of a screen this computer asked for; it is used once.</summary>
    private bool Invited(string? ticket)
    {
        lock (gate) return ticket is not null && invited.Remove(ticket);
    }

    public void CancelScreenRequests()
    {
        lock (gate) foreach (var request in asking.Values) request.Cancel();
    }

    /// <summary>A ticket of this computer's open request, which its beacon carries as the invitation.</summary>
    private string? Invitation
    {
        get { lock (gate) return asking.Keys.FirstOrDefault(); }
    }

    // ---- Asked ----

    private void MapInvite(WebApplication app)
    {
        app.MapPost("/peer/screen", async (HttpContext http, ScreenRequest request) =>
        {
            if (!ScreenPromptAvailable || closing) return new ScreenAnswer(false, null);
            var waiting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (gate) asked[request.Ticket] = waiting;
            var from = LanAddress.Normalize(http.Connection.RemoteIpAddress!);
            Peer? Known() => Peers.FirstOrDefault(p => p.Node == request.Node && p.Boot == request.Boot);
            // An asker never discovered is asked for its presence, so the window finds it to cast back to.
            var viewer = Known() ?? (await AskPresence(from, request.Port) ? Known() : null)
                ?? new Peer(request.Node, request.Boot, 0, 0, from, request.Port,
                    request.Name, 0, 0, null, false, false, Environment.TickCount64);
            answerQuick(viewer, request.Ticket);
            try { return new ScreenAnswer(await waiting.Task.WaitAsync(http.RequestAborted), request.Ticket); }
            catch (OperationCanceledException) { return new ScreenAnswer(false, null); }
            finally { lock (gate) asked.Remove(request.Ticket); }
        });
    }

    /// <summary>
    /// Gives the asker the user's answer. An accepted answer returns the ticket the live cast back
    /// must carry; a request the asker has withdrawn is accepted by nobody.
    /// </summary>
    public Task<ScreenAnswer> AnswerScreen(Peer viewer, string ticket, bool accept)
    {
        TaskCompletionSource<bool>? waiting;
        lock (gate) waiting = asked.GetValueOrDefault(ticket);
        var answered = waiting?.TrySetResult(accept) == true && accept;
        return Task.FromResult(new ScreenAnswer(answered, answered ? ticket : null));
    }
}
