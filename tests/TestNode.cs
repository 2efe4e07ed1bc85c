using System.IO;
using System.Threading.Channels;
using Xunit;

// Only one node at a time holds the receivers' fixed ports, so the tests run one after another.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace TalriRel.Windows;

/// <summary>
/// A started node on loopback with its own port and state folder, recording what it hands the
/// window.
/// </summary>
sealed class TestNode : IAsyncDisposable
{
    private static int nextPort = 49100;
    public readonly Channel<Incoming> Shown = Channel.CreateUnbounded<Incoming>();
    public readonly Channel<Incoming> Removed = Channel.CreateUnbounded<Incoming>();
    public readonly Channel<(Incoming Cast, string Command)> Reports = Channel.CreateUnbounded<(Incoming, string)>();
    public readonly Channel<TalriRelNode.ReceivedOpening> Prepared = Channel.CreateUnbounded<TalriRelNode.ReceivedOpening>();
    public readonly Channel<TalriRelNode.ReceivedOpening> Retired = Channel.CreateUnbounded<TalriRelNode.ReceivedOpening>();
    public readonly Channel<int?> Numbers = Channel.CreateUnbounded<int?>();
    public readonly Channel<(Peer Viewer, string Ticket)> Asked = Channel.CreateUnbounded<(Peer, string)>();
    public readonly Channel<(MeetingLink Link, bool Camera)> Live = Channel.CreateUnbounded<(MeetingLink, bool)>();
    public int Rejected;
    public readonly string State = Directory.CreateTempSubdirectory("talrirel-").FullName;
    public readonly TalriRelNode Node;
    public int Port => Node.Port;

    private TestNode(int port) => Node = new TalriRelNode(1920, 1080,
        cast => Shown.Writer.TryWrite(cast),
        cast => { Removed.Writer.TryWrite(cast); return Task.CompletedTask; },
        (cast, command) => Reports.Writer.TryWrite((cast, command)),
        opening => Prepared.Writer.TryWrite(opening), opening => Retired.Writer.TryWrite(opening),
        number => { Numbers.Writer.TryWrite(number); return Task.CompletedTask; },
        (viewer, ticket) => Asked.Writer.TryWrite((viewer, ticket)), () => Interlocked.Increment(ref Rejected),
        (link, camera) => Live.Writer.TryWrite((link, camera)), () => { },
        port, State);

    /// <summary>This node as a display that another node's window selected.</summary>
    public Peer AsDisplay(string node) => new(node, "00", 1, 1, System.Net.IPAddress.Loopback, Port, "Display " + node,
        1920, 1080, null, false, false, Environment.TickCount64);

    public static int FreePort() => Interlocked.Increment(ref nextPort);

    /// <summary>A part of the node that nothing outside it exposes.</summary>
    public T Part<T>(string field) => (T)typeof(TalriRelNode)
        .GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Node)!;

    /// <summary>This machine's addresses that discovery takes for a network's; test.sh puts two on loopback.</summary>
    public static readonly System.Net.IPAddress[] LanHosts = [.. System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(link => link.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address)
        .Where(LanAddress.IsUnicast).OrderBy(address => address.ToString())];

    public static async Task<TestNode> Start(int? port = null)
    {
        var test = new TestNode(port ?? FreePort());
        await test.Node.Start();
        return test;
    }

    public async ValueTask DisposeAsync()
    {
        await Node.DisposeAsync();
        Directory.Delete(State, true);
    }
}

static class ChannelWait
{
    /// <summary>Waits up to ten seconds for the condition to hold.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 10_000) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    public static async Task<T> Next<T>(this Channel<T> channel) =>
        await channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
}
