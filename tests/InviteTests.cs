/*
 * Tests screen requests and meetings between started nodes on loopback. In a screen request, the
 * asker's RequestScreen completes only when the asked node's user answers the prompt that arrives
 * on its Asked channel. An accepted answer returns a ticket, and a later cast carrying that ticket
 * is marked on the asker as the requested screen. The meeting test stands up a small HTTP listener
 * as the display. The host's Live channel, Meetings, Permits and MeetingCurrent must follow the
 * display's open, camera and close messages.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace TalriRel.Windows;

public class InviteTests
{
    [Fact]
    public async Task AnAcceptedScreenRequestGivesTheReturnTicket()
    {
        await using var asker = await TestNode.Start();
        await using var asked = await TestNode.Start();
        asked.Node.ScreenPromptAvailable = true;
        // Not awaited yet: the request stays open until the asked side answers.
        var request = asker.Node.RequestScreen(asked.AsDisplay("d1"));
        var (viewer, ticket) = await asked.Asked.Next();
        var answer = await asked.Node.AnswerScreen(viewer, ticket, true);
        Assert.True(await request);
        Assert.Equal((true, ticket), (answer.Accepted, answer.Return));
        // The cast back carries the ticket; the asker knows it for the screen it asked for.
        await asked.Node.Send(CastingTests.TempFile(".png", 100), "image", [asker.AsDisplay("a")],
            new Dictionary<string, WallTile>(), "loop", null, null, answer.Return);
        // The file is sent back to the asker with answer.Return as its ticket. The asker marks
        // that cast as the screen it requested.
        Assert.True((await asker.Shown.Next()).RequestedScreen);
    }

    [Fact]
    public async Task AnAskerKnownOnlyByItsRequestIsListedAndALateAnswerHolds()
    {
        await using var asker = await TestNode.Start();
        await using var asked = await TestNode.Start();
        asked.Node.ScreenPromptAvailable = true;
        // The request is aimed at the LAN address, not loopback, so the asked node has not heard
        // of the asker through discovery.
        var request = asker.Node.RequestScreen(asked.AsDisplay("d1") with { Address = TestNode.LanHosts[0] });
        var (viewer, ticket) = await asked.Asked.Next();
        // The asker is listed from the request alone, at the asker's own port.
        Assert.Contains(asked.Node.Peers, peer => peer.Node == viewer.Node && peer.Port == asker.Port);
        // The user there takes longer than the node's short requests may.
        await Task.Delay(6000);
        Assert.True((await asked.Node.AnswerScreen(viewer, ticket, true)).Accepted);
        Assert.True(await request);
    }

    [Fact]
    public async Task ARefusalOrAnUnavailablePromptReturnsFalse()
    {
        await using var asker = await TestNode.Start();
        await using var asked = await TestNode.Start();
        asked.Node.ScreenPromptAvailable = true;
        var request = asker.Node.RequestScreen(asked.AsDisplay("d1"));
        var (viewer, ticket) = await asked.Asked.Next();
        Assert.False((await asked.Node.AnswerScreen(viewer, ticket, false)).Accepted);
        Assert.False(await request);

        asked.Node.ScreenPromptAvailable = false;
        // With no prompt available the request fails without asking anyone, and the asker counts
        // no rejection.
        Assert.False(await asker.Node.RequestScreen(asked.AsDisplay("d1")));
        Assert.False(asked.Asked.Reader.TryRead(out _));
        Assert.Equal(0, asker.Rejected);
    }

    [Fact]
    public async Task ADisplaysMeetingIsListedAnsweredAndGuarded()
    {
        await using var host = await TestNode.Start();
        // The display: a listener on loopback that keeps what the host sends it.
        var port = TestNode.FreePort();
        var received = Channel.CreateUnbounded<JsonObject>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        await using var display = builder.Build();
        // Each message the host sends to token t1's meeting arrives here and is queued for the
        // test to read.
        display.MapPost("/peer/meeting/{token}", (JsonObject message) => received.Writer.TryWrite(message));
        await display.StartAsync();

        using var http = new HttpClient();
        // Every message carries the same token, room name and this display's port. Only the op and
        // the enable flag change.
        async Task Say(string op, bool enable = false) =>
            (await http.PostAsJsonAsync($"http://127.0.0.1:{host.Port}/peer/meeting", new { Token = "t1", Name = "Room", Port = port, Op = op, Enable = enable }))
                .EnsureSuccessStatusCode();
        await Say("open");
        await Say("camera", true);
        // Opening alone produces nothing on Live. Turning the camera on gives the link with true.
        var (link, camera) = await host.Live.Next();
        Assert.True(camera);
        Assert.Same(link, host.Node.Meetings(true).Single());

        await host.Node.MeetingSend(link, "w1", new JsonObject { ["op"] = "ready" });
        Assert.Equal("ready", (await received.Next())["op"]!.GetValue<string>());
        // After MeetingSend under w1, that id is permitted on the link and an unused one is not.
        Assert.True(host.Node.Permits(link, "w1"));
        Assert.False(host.Node.Permits(link, "w2"));

        await Say("close");
        // Closing reports the link with false, ends the meeting, and takes back the permission w1
        // had.
        Assert.Equal((link, false), await host.Live.Next());
        Assert.False(host.Node.MeetingCurrent(link));
        Assert.False(host.Node.Permits(link, "w1"));
    }
}
