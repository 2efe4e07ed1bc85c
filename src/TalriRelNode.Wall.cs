using Microsoft.AspNetCore.Builder;

namespace TalriRel.Windows;

/// <summary>
/// Walls: display numbers while the wall is arranged, and which displays play the wall.
/// </summary>
internal sealed partial class TalriRelNode
{
    private sealed record NumberMessage(string Node, string Id, int? Number = null, bool Video = false);

    /// <summary>The number this display shows, whose numbering it is, and a video cast that ends it when it starts.</summary>
    private (string Node, string Id, bool Video, Incoming? Cast)? shownNumber;

    // ---- Sender ----

    public Numbering NumberDisplays(Peer[] displays, bool video)
    {
        var numbers = new Numbering(displays, video);
        _ = Task.WhenAll(displays.Select((display, i) =>
            Tell(display, "/peer/number", new NumberMessage(nodeId, numbers.Id, i + 1, video))));
        return numbers;
    }

    public Task CloseNumbers(Numbering? numbers) => numbers is null ? Task.CompletedTask
        : Task.WhenAll(numbers.Displays.Select(display => Tell(display, "/peer/unnumber", new NumberMessage(nodeId, numbers.Id))));

    /// <summary>True while the display is part of the wall this node sends and has not left or failed.</summary>
    public bool PlayingOnWall(string node)
    {
        if (outgoing is not { Layout.Count: > 0 } current || !current.Displays.TryGetValue(node, out var display)) return false;
        lock (current) return display.State is "Preparing" or "Playing";
    }

    // ---- Receiver ----

    private void MapNumbers(WebApplication app)
    {
        app.MapPost("/peer/number", async (NumberMessage number) =>
        {
            lock (gate) shownNumber = (number.Node, number.Id, number.Video, null);
            await waitingNumber(number.Number);
        });
        app.MapPost("/peer/unnumber", (NumberMessage number) => Renumber(number.Node, number.Id, null));
    }

    /// <summary>
    /// A cast that carries the numbering shown here replaces the number: at once, or for a video
    /// when it starts; closing the numbering without a cast clears it.
    /// </summary>
    private Task Renumber(string node, string? id, Incoming? cast)
    {
        lock (gate)
        {
            if (shownNumber is not { } shown || shown.Node != node || shown.Id != id) return Task.CompletedTask;
            if (cast is not null && shown.Video)
            {
                shownNumber = shown with { Cast = cast };
                return Task.CompletedTask;
            }
            shownNumber = null;
        }
        return waitingNumber(null);
    }

    private Task Numbered(Incoming cast)
    {
        lock (gate)
        {
            if (shownNumber?.Cast != cast) return Task.CompletedTask;
            shownNumber = null;
        }
        return waitingNumber(null);
    }
}
