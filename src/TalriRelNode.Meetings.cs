using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalriRel.Windows;

/// <summary>A meeting that a display watching this screen holds with this computer.</summary>
sealed class MeetingLink(IPAddress address, int port, string token, string name)
{
    public IPAddress Address { get; } = address;
    public string Token { get; } = token;
    public string Name { get; } = name;
    internal int Port { get; } = port;
    // The live tools window opened for this meeting; only it may ask for control.
    internal string Window = "";
}

/// <summary>
/// Meetings: a display opens one, asks for this computer's camera or stops asking, and closes it;
/// the live tools panel answers it.
/// </summary>
internal sealed partial class TalriRelNode
{
    private sealed record MeetingMessage(string Token, string Name, int Port, string Op, bool Enable = false);

    // Open meetings by token, and those that have closed, which stay listed.
    private readonly Dictionary<string, MeetingLink> meetings = [];
    private readonly HashSet<MeetingLink> ended = [];

    private void MapMeetings(WebApplication app)
    {
        app.MapPost("/peer/meeting", (HttpContext http, MeetingMessage message) =>
        {
            var from = LanAddress.Normalize(http.Connection.RemoteIpAddress!);
            MeetingLink? link;
            lock (gate)
            {
                link = meetings.GetValueOrDefault(message.Token);
                // A token belongs to the display that opened it.
                if (link is not null && !link.Address.Equals(from)) return Results.NotFound();
                if (message.Op == "open" && link is null)
                    meetings[message.Token] = link = new MeetingLink(from, message.Port, message.Token, message.Name);
                if (message.Op == "close" && link is not null)
                {
                    meetings.Remove(message.Token);
                    ended.Add(link);
                }
            }
            if (link is null) return Results.NotFound();
            // Closing ends any camera it had asked for.
            if (message.Op is "camera" or "close") announceLive(link, message.Op == "camera" && message.Enable);
            return Results.Ok();
        });
    }

    /// <summary>The open meetings, or with active false also those that have closed.</summary>
    public MeetingLink[] Meetings(bool active)
    {
        lock (gate) return [.. meetings.Values, .. active ? [] : ended];
    }

    public bool MeetingCurrent(MeetingLink link)
    {
        lock (gate) return meetings.GetValueOrDefault(link.Token) == link;
    }

    /// <summary>
    /// Sends the panel's message to the display. The window key it comes from becomes the meeting's
    /// window, until that window's close.
    /// </summary>
    public async Task MeetingSend(MeetingLink link, string windowKey, JsonObject message)
    {
        lock (gate)
        {
            if (message["op"]?.GetValue<string>() == "close") { if (link.Window == windowKey) link.Window = ""; }
            else if (windowKey != "") link.Window = windowKey;
        }
        using var answer = await http.PostAsJsonAsync(Url(link.Address, link.Port, "/peer/meeting/" + link.Token), message);
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>Only the panel window opened for a current meeting may ask for control.</summary>
    public bool Permits(MeetingLink link, string windowKey)
    {
        lock (gate) return windowKey != "" && link.Window == windowKey && MeetingCurrent(link);
    }
}
