/*
 * Discovers other installations on the local network through UDP beacons sent by IPv4 broadcast
 * and per-link IPv6 multicast, and keeps a table of installations keyed by node, holding the
 * addresses each was heard on. Start binds the sockets and launches one receive loop per bound
 * family plus an advertising loop. The advertising loop sends a request beacon, then every five
 * seconds prunes routes unheard for a minute, sends an answer beacon and runs Beaconing. Received
 * request beacons are answered by unicast. Snapshot and Routes read the table under peerGate, and
 * ReportReachability marks routes as failed for a while.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TalriRel.Windows;

/// <summary>
/// Learns other Muplex installations from periodic beacons.
/// </summary>
internal sealed class Discovery : IAsyncDisposable
{
    /// <summary>
    /// Called with true when building a request beacon and false otherwise; Start reads this node's
    /// own id from it.
    /// </summary>
    private Func<bool, Peer> Self;
    /// <summary>
    /// A route is fresh if heard within this many milliseconds. The same span sets how long a
    /// failure mark lasts and how long a same-generation, different-boot announcement is refused.
    /// </summary>
    private const long FreshMs = 17_000;
    private readonly object peerGate = new();
    /// <summary>
    /// Guards memberships only; JoinIPv6 never takes peerGate.
    /// </summary>
    private readonly object joinGate = new();
    private readonly Dictionary<string, Installation> peers = [];
    private readonly HashSet<int> memberships = [];
    private readonly CancellationTokenSource lifetime = new();
    private UdpClient? ipv4;
    private UdpClient? ipv6;
    private Task? receiver4;
    private Task? receiver6;
    private Task? advertiser;
    /// <summary>
    /// Empty until Start runs, so Remember filters out this node's own beacons only after that.
    /// </summary>
    private string selfNode = "";
    /// <summary>Runs after each beacon: the node asks the hosts it knows by address.</summary>
    public Func<Task> Beaconing { private get; init; } = () => Task.CompletedTask;

    public Discovery(Func<bool, Peer> self)
    {
        this.Self = self;
    }

    public Peer[] Snapshot()
    {
        lock (peerGate)
        {
            var now = Environment.TickCount64;
            // Each installation contributes at most its best fresh route; when none is fresh,
            // FirstOrDefault yields null and OfType drops it.
            return [.. peers.Values
                .Select(device => Ordered(device, now).FirstOrDefault())
                .OfType<Peer>()
                .OrderBy(peer => peer.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
    }

    /// <summary>
    /// False sorts before true, so routes without a pending failure mark come first, then IPv4
    /// before IPv6. Each result keeps Latest's fields with that route's own address, port and time.
    /// At now = 20000, a route heard at 5000 is fresh and one heard at 2000 is not.
    /// </summary>
    private static IEnumerable<Peer> Ordered(Installation device, long now) =>
        device.Addresses.Values
            .Where(peer => now - peer.HeardAt < FreshMs)
            .OrderBy(peer => device.FailedUntil.GetValueOrDefault(peer.Address) > now)
            .ThenBy(peer => peer.Address.AddressFamily == AddressFamily.InterNetworkV6)
            .Select(peer => device.Latest with
            {
                Address = peer.Address,
                Port = peer.Port,
                HeardAt = peer.HeardAt
            });

    public Peer[] Routes(Peer peer)
    {
        lock (peerGate)
        {
            // An unknown node, or one with no fresh route, yields the given peer alone, so the
            // caller always has one route to try.
            if (!peers.TryGetValue(peer.Node, out var device)) return [peer];
            var routes = Ordered(device, Environment.TickCount64).ToArray();
            return routes.Length == 0 ? [peer] : routes;
        }
    }

    public void ReportReachability(Peer peer, bool reachable)
    {
        lock (peerGate)
        {
            // Reports about an earlier boot are ignored.
            if (!peers.TryGetValue(peer.Node, out var device) ||
                device.Latest.Boot != peer.Boot) return;
            if (reachable) device.FailedUntil.Remove(peer.Address);
            else device.FailedUntil[peer.Address] = Environment.TickCount64 + FreshMs;
        }
    }

    public void Start()
    {
        selfNode = Self(false).Node;
        ipv4 = Bind(AddressFamily.InterNetwork);
        ipv6 = Socket.OSSupportsIPv6 ? Bind(AddressFamily.InterNetworkV6) : null;
        // Either family alone is enough to run.
        if (ipv4 is null && ipv6 is null) throw new IOException("Could not start LAN discovery.");
        if (ipv4 is not null) receiver4 = Receive(ipv4, lifetime.Token);
        if (ipv6 is not null) receiver6 = Receive(ipv6, lifetime.Token);
        advertiser = Advertise(lifetime.Token);
    }

    private static UdpClient? Bind(AddressFamily family)
    {
        UdpClient? client = null;
        try
        {
            client = new UdpClient(family);
            // Address reuse lets this socket share Beacon.Port with other sockets bound to it.
            client.Client.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (family == AddressFamily.InterNetwork) client.EnableBroadcast = true;
            else
            {
                // A TTL of 1 keeps IPv6 multicast beacons on the local link.
                client.Client.DualMode = false;
                client.Client.SetSocketOption(
                    SocketOptionLevel.IPv6, SocketOptionName.MulticastTimeToLive, 1);
            }
            client.Client.Bind(new IPEndPoint(
                family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
                Beacon.Port));
            return client;
        }
        catch (SocketException)
        {
            // Returning null lets Start continue with the other family.
            client?.Dispose();
            return null;
        }
    }

    private async Task Receive(UdpClient socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var input = await socket.ReceiveAsync(token).ConfigureAwait(false);
                var observed = Beacon.Decode(input.Buffer, input.RemoteEndPoint.Address);
                if (observed is null || !Remember(observed)) continue;
                // The reply goes to the sender's address at Beacon.Port, not to its source port.
                if (observed.Request)
                    await Send(false, input.RemoteEndPoint.Address, token).ConfigureAwait(false);
            }
            catch (SocketException) when (!token.IsCancellationRequested)
            {
                // Socket errors while running pause briefly and retry; cancellation ends the loop
                // by throwing, which DisposeAsync absorbs.
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Applies presence learned from another device unless this address has
    /// since received a newer state from that device.
    /// </summary>
    public bool RememberPresence(Peer peer, long requestedAt)
    {
        // A positive sequence is taken as is; only sequence zero or below is merged with the known
        // state.
        if (peer.Sequence > 0) return Remember(peer);

        lock (peerGate)
        {
            if (peers.TryGetValue(peer.Node, out var device) &&
                device.Latest.Boot == peer.Boot &&
                device.Latest.Generation == peer.Generation)
            {
                var current = device.Latest;
                // If the known state was heard no later than requestedAt, the relayed peer is kept
                // but given the known sequence. Otherwise the newer known state wins and takes
                // only the relayed address, port and time.
                peer = current.HeardAt <= requestedAt
                    ? peer with { Sequence = current.Sequence }
                    : current with
                    {
                        Address = peer.Address,
                        Port = peer.Port,
                        HeardAt = peer.HeardAt
                    };
            }
            return Remember(peer);
        }
    }

    public bool Remember(Peer peer)
    {
        // Beacons from this node and from non-unicast addresses are never stored.
        if (peer.Node == selfNode || !LanAddress.IsUnicast(peer.Address)) return false;
        lock (peerGate)
        {
            if (!peers.TryGetValue(peer.Node, out var device))
                peers[peer.Node] = device = new(peer);

            var current = device.Latest;
            // A new boot or generation replaces the whole installation, dropping its addresses and
            // failure marks. An older generation is refused, and so is the same generation while
            // the current state is still fresh. For the same boot and generation, with current
            // sequence 20, a sequence of 20 or more updates Latest, 12 to 19 reach only the
            // address table, and 11 or less is refused.
            if (peer.Boot != current.Boot || peer.Generation != current.Generation)
            {
                if (peer.Generation < current.Generation ||
                    (peer.Generation == current.Generation &&
                        Environment.TickCount64 - current.HeardAt < FreshMs)) return false;
                peers[peer.Node] = device = new(peer);
            }
            else if (peer.Sequence >= current.Sequence) device.Latest = peer;
            else if (peer.Sequence < current.Sequence - 8) return false;

            // An address keeps its newest beacon; an older sequence never overwrites it.
            if (!device.Addresses.TryGetValue(peer.Address, out var recorded) ||
                peer.Sequence >= recorded.Sequence)
            {
                device.Addresses[peer.Address] = peer;
            }
            return true;
        }
    }

    /// <summary>
    /// FailedUntil holds tick deadlines set by ReportReachability, keyed by the same addresses as
    /// Addresses.
    /// </summary>
    private sealed class Installation(Peer latest)
    {
        public Peer Latest = latest;
        public readonly Dictionary<IPAddress, Peer> Addresses = [];
        public readonly Dictionary<IPAddress, long> FailedUntil = [];
    }

    private async Task Advertise(CancellationToken token)
    {
        // The first request beacon goes out before the first tick, prompting peers to answer at
        // once.
        await Refresh(token).ConfigureAwait(false);
        using var clock = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await clock.WaitForNextTickAsync(token).ConfigureAwait(false))
        {
            lock (peerGate)
            {
                // Routes unheard for 60 seconds are removed with their failure marks, and an
                // installation left with no addresses is removed. The copies made by ToArray allow
                // removal while iterating.
                var then = Environment.TickCount64 - 60_000;
                foreach (var device in peers.ToArray())
                {
                    foreach (var route in device.Value.Addresses.Values.Where(
                        peer => peer.HeardAt < then).ToArray())
                    {
                        device.Value.Addresses.Remove(route.Address);
                        device.Value.FailedUntil.Remove(route.Address);
                    }
                    if (device.Value.Addresses.Count == 0) peers.Remove(device.Key);
                }
            }
            // Sending and Beaconing run outside the lock.
            await Send(false, null, token).ConfigureAwait(false);
            await Beaconing().ConfigureAwait(false);
        }
    }

    /// <summary>Requests prompt answers from peers on reachable local links.</summary>
    public Task Refresh(CancellationToken token = default) =>
        Send(true, null, token);

    private async Task Send(bool request, IPAddress? unicast, CancellationToken token)
    {
        var self = Self(request);
        var bytes = Beacon.Encode(self, self.IncomingCount);
        // With no unicast target, it sends to the IPv4 broadcast addresses if an IPv4 socket
        // exists, plus one scoped group address per joined IPv6 link.
        IPAddress[] destinations = unicast is null
            ?
            [.. (ipv4 is null ? [] : Beacon.BroadcastAddresses()),
                .. JoinIPv6()]
            :
            [unicast];
        foreach (var destination in destinations)
        {
            var socket = destination.AddressFamily == AddressFamily.InterNetwork ? ipv4 : ipv6;
            try
            {
                if (socket is not null)
                    await socket.SendAsync(bytes, new IPEndPoint(destination, Beacon.Port), token)
                        .ConfigureAwait(false);
            }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Matches memberships to the current links. Vanished links are dropped, new ones are joined,
    /// and a failed join is left unrecorded so the next call retries it.
    /// </summary>
    private IPAddress[] JoinIPv6()
    {
        if (ipv6 is null) return [];
        lock (joinGate)
        {
            var active = LanAddress.IPv6Links();
            foreach (var index in memberships.Where(index => !active.Contains(index)).ToArray())
            {
                try { ipv6.DropMulticastGroup(Beacon.IPv6Group, index); }
                catch (SocketException) { }
                memberships.Remove(index);
            }
            foreach (var index in active.Where(index => !memberships.Contains(index)))
            {
                try
                {
                    ipv6.JoinMulticastGroup(index, Beacon.IPv6Group);
                    memberships.Add(index);
                }
                catch (SocketException) { }
            }
            return [.. memberships.Select(index =>
            {
                var bytes = Beacon.IPv6Group.GetAddressBytes();
                // The interface index becomes the scope id, which directs the send out that link.
                return new IPAddress(bytes, index);
            })];
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and then disposing the sockets ends pending receives; the expected exceptions
        // from the loops are absorbed below.
        lifetime.Cancel();
        ipv4?.Dispose();
        ipv6?.Dispose();
        try
        {
            await Task.WhenAll(receiver4 ?? Task.CompletedTask,
                               receiver6 ?? Task.CompletedTask,
                               advertiser ?? Task.CompletedTask).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException
                or ObjectDisposedException or SocketException) { }
        lifetime.Dispose();
    }
}
