/*
 * Runs a UPnP media renderer: it announces itself over SSDP multicast on IPv4 and IPv6, serves the
 * device and service descriptions, answers SOAP control calls for AVTransport, RenderingControl
 * and ConnectionManager, and pushes GENA events to subscribers. Each control call is parsed and
 * checked, then executed one at a time against per-peer Route state, which opens, steers and
 * closes casts through the node. Notify runs after every action and after Closed or Subscribe, and
 * sends each subscriber its current state only when that state differs from the last body sent.
 * Map registers the HTTP endpoints, Start launches the listeners, and DisposeAsync stops them and
 * waits for queued deliveries.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using System.Xml;
using System.Xml.Linq;
namespace TalriRel.Windows;
/// <summary>
/// Minimal AVTransport renderer.  Control changes the existing cast lease and
/// aggregate event state observes it, with no independent polling loop.
/// </summary>
internal sealed class DesktopDlna : IAsyncDisposable
{
    private const string Renderer = "urn:schemas-upnp-org:device:MediaRenderer:1";
    /// <summary>
    /// Sink protocol list returned by GetProtocolInfo and by the SinkProtocolInfo event; each entry
    /// is protocol:network:mime:extra, with wildcards for the network and extra fields.
    /// </summary>
    private const string Types =
        "http-get:*:video/mp4:*,http-get:*:video/webm:*,http-get:*:video/x-msvideo:*,"
      + "http-get:*:audio/mpeg:*,http-get:*:audio/mp4:*,http-get:*:audio/wav:*,"
      + "http-get:*:audio/flac:*,http-get:*:image/jpeg:*,http-get:*:image/png:*";
    private const string ServerIdentity = "Windows/10 UPnP/1.0 Muplex/1.0";
    private const string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
    /// <summary>
    /// Drives the description's service list, the per-service routes in Map and the SSDP targets,
    /// so every name here also needs an embedded SCPD resource.
    /// </summary>
    private static readonly string[] Services = ["AVTransport", "RenderingControl", "ConnectionManager"];
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private readonly TalriRelNode node;
    private readonly string friendlyName;
    private readonly int port;
    private readonly string uuid;
    /// <summary>
    /// Instance state is keyed by the caller's address and the instance ID, so a peer that asks for
    /// another peer's ID misses the lookup and gets fault 718.
    /// </summary>
    private readonly ConcurrentDictionary<(IPAddress Owner, int Id), Route> routes = new();
    /// <summary>
    /// Single permit: control actions run one at a time, so a route change and the Notify that
    /// follows it cannot interleave with another action.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1);
    /// <summary>
    /// Shared counter for PrepareForConnection; the first ID issued is 1, which keeps 0 free as
    /// each peer's implicit default instance.
    /// </summary>
    private int lastConnectionId;
    private readonly CancellationTokenSource shutdown = new();
    private readonly List<Task> listeners = [];
    /// <summary>
    /// Event deliveries go direct, with no proxy and no redirects; after 4 s a send is cancelled,
    /// and SendAfter absorbs that cancellation.
    /// </summary>
    private readonly HttpClient notifications = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Keyed by the SID handed out in Subscribe.
    /// </summary>
    private readonly ConcurrentDictionary<string, Subscription> subs = new();
    /// <summary>
    /// installId must parse as a GUID or Guid.Parse throws; the same install id always gives the
    /// same UDN, "uuid:" plus the hyphenated GUID.
    /// </summary>
    public DesktopDlna(TalriRelNode node, string installId, string name, int port) =>
        (this.node, friendlyName, this.port, uuid) = (node, name, port, "uuid:" + Guid.Parse(installId).ToString());
    private static string Type(string name) => "urn:schemas-upnp-org:service:" + name + ":1";
    /// <summary>
    /// The middleware sets the Server header only on /upnp paths and leaves the app's other
    /// responses alone.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.Use(async (http, next) =>
        {
            if (http.Request.Path.StartsWithSegments("/upnp"))
                http.Response.Headers.Server = ServerIdentity;
            await next(http);
        });
        app.MapGet("/upnp/device.xml", () => Results.Text(Description(), "text/xml"));
        foreach (var service in Services)
        {
            app.MapGet("/upnp/" + service + ".xml", () => Results.Stream(
                typeof(DesktopDlna).Assembly.GetManifestResourceStream("Muplex.UPnP." + service + ".xml")!,
                "text/xml"));
            // Each lambda captures its own service from the foreach, so control and event requests
            // dispatch to the matching service.
            app.MapPost("/upnp/control/" + service, Task<IResult> (HttpContext http) => Control(http, service));
            app.MapMethods("/upnp/event/" + service, ["SUBSCRIBE", "UNSUBSCRIBE"],
                Task<IResult> (HttpContext http) => Subscribe(http, service));
        }
    }
    /// <summary>
    /// Rebuilt on every GET; the service URLs are relative, so the same document works whatever
    /// address the LOCATION header pointed at.
    /// </summary>
    private string Description()
    {
        XNamespace ns = "urn:schemas-upnp-org:device-1-0";
        return XmlDeclaration + new XElement(ns + "root",
            new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
            new XElement(ns + "device",
                new XElement(ns + "deviceType", Renderer),
                new XElement(ns + "friendlyName", friendlyName),
                new XElement(ns + "manufacturer", "EvvoLia"),
                new XElement(ns + "modelName", "Muplex"),
                new XElement(ns + "UDN", uuid),
                new XElement(ns + "serviceList", Services.Select(s => new XElement(ns + "service",
                    new XElement(ns + "serviceType", Type(s)),
                    new XElement(ns + "serviceId", "urn:upnp-org:serviceId:" + s),
                    new XElement(ns + "SCPDURL", "/upnp/" + s + ".xml"),
                    new XElement(ns + "controlURL", "/upnp/control/" + s),
                    new XElement(ns + "eventSubURL", "/upnp/event/" + s)))))).ToString();
    }
    /// <summary>
    /// Volume and Muted live on the route, not on the cast, so they survive casts coming and going
    /// and are copied into each new cast on Play.
    /// </summary>
    sealed class Route
    {
        public Uri? Uri; public string Metadata = "", Mime = ""; public int Volume = 100; public bool Muted;
        public Incoming? Cast;
        /// <summary>
        /// A live cast gives PLAYING (play and prepared), TRANSITIONING (play, not yet prepared) or
        /// PAUSED_PLAYBACK; otherwise no cast and no URI gives NO_MEDIA_PRESENT, and anything else
        /// gives STOPPED.
        /// </summary>
        public string State => Cast is { Failed: false, Completed: false }
            ? Cast.Play ? Cast.Prepared ? "PLAYING" : "TRANSITIONING" : "PAUSED_PLAYBACK"
            : Cast is null && Uri is null ? "NO_MEDIA_PRESENT" : "STOPPED";
    }
    /// <summary>
    /// Carries a UPnP error code that Control copies into the SOAP fault's errorCode.
    /// </summary>
    private sealed class Fault(int code, string message) : Exception(message) { public int Code => code; }

    /// <summary>
    /// IPv4-mapped addresses are folded to plain IPv4, so one client gets one key in routes and
    /// subs whichever socket family accepted it.
    /// </summary>
    private static IPAddress Peer(HttpContext http)
    {
        var peer = http.Connection.RemoteIpAddress!; return peer.IsIPv4MappedToIPv6 ? peer.MapToIPv4() : peer;
    }

    private async Task<IResult> Control(HttpContext http, string service)
    {
        try
        {
            // DTDs are prohibited, no resolver is set and the document is capped at 65536
            // characters.
            using var reader = XmlReader.Create(http.Request.Body, new XmlReaderSettings
            {
                Async = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536
            });
            var doc = await XDocument.LoadAsync(reader, LoadOptions.None, http.RequestAborted);
            // A Body with more than one child makes SingleOrDefault throw
            // InvalidOperationException, which the catch turns into 402.
            var action = doc.Root?.Element(Soap + "Body")?.Elements().SingleOrDefault();
            // The action element must sit in the service's namespace, and SOAPACTION, with its
            // quotes trimmed, must equal type#name exactly, for example
            // "urn:schemas-upnp-org:service:AVTransport:1#Play".
            if (action is null || action.Name.NamespaceName != Type(service)
                || http.Request.Headers["SOAPACTION"].ToString().Trim('"') is var soapAction && soapAction != Type(service) + "#" + action.Name.LocalName)
                throw new Fault(401, "Invalid Action");
            // The lock is taken only after the body is fully parsed, so a slow upload does not
            // hold up other control points.
            await commands.WaitAsync(http.RequestAborted);
            try
            {
                var changed = await Execute(Peer(http), service, action);
                // Runs inside the lock after every action, reads included; a subscriber whose body
                // is unchanged gets nothing.
                Notify();
                return Envelope(new XElement(XName.Get(action.Name.LocalName + "Response", Type(service)), changed));
            }
            finally { commands.Release(); }
        }
        catch (Exception error) when (error is Fault or XmlException or FormatException or OverflowException or InvalidOperationException)
        {
            XNamespace c = "urn:schemas-upnp-org:control-1-0"; return Envelope(new XElement(Soap + "Fault",
                new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
                new XElement("detail", new XElement(c + "UPnPError", new XElement(c + "errorCode", error is Fault f ? f.Code : 402),
                    new XElement(c + "errorDescription", error is Fault ? error.Message : "Invalid Args")))), 500);
        }
    }

    private static IResult Envelope(XElement body, int status = 200) => Results.Text(XmlDeclaration + new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", body)).ToString(), "text/xml", Encoding.UTF8, status);

    /// <summary>
    /// Deduplicates IDs across all peers and always lists 0; keys (A,0), (A,2) and (B,1) give
    /// "0,1,2".
    /// </summary>
    private string Ids() => string.Join(",", routes.Keys.Select(k => k.Id).Append(0).Distinct().Order());

    private async Task<XElement[]> Execute(IPAddress peer, string service, XElement action)
    {
        var name = action.Name.LocalName;
        if (service == "ConnectionManager" && name == "GetProtocolInfo")
            return [new("Source", ""), new("Sink", Types)];
        if (service == "ConnectionManager" && name == "GetCurrentConnectionIDs")
            return [new("ConnectionIDs", Ids())];
        if (service == "ConnectionManager" && name == "PrepareForConnection")
        {
            if (Arg("Direction") != "Input") throw new Fault(702, "Incompatible Directions");
            // One ID serves as the connection, AVTransport and RCS ID, and the new route is stored
            // under the caller's address.
            var created = Interlocked.Increment(ref lastConnectionId); routes[new(peer, created)] = new();
            return [new("ConnectionID", created), new("AVTransportID", created), new("RcsID", created)];
        }
        // ConnectionManager actions address by ConnectionID and the others by InstanceID; a
        // non-numeric value throws FormatException and ends as 402.
        int id = int.Parse(Arg(service == "ConnectionManager" ? "ConnectionID" : "InstanceID"), CultureInfo.InvariantCulture);
        if (!routes.TryGetValue((peer, id), out var route))
        {
            if (id != 0) throw new Fault(718, "Invalid InstanceID");
            // For an unknown instance 0, Set actions create and keep a route, while other actions
            // read a default that is thrown away, so GetVolume returns 100 and GetTransportInfo
            // returns NO_MEDIA_PRESENT without storing anything.
            route = name.StartsWith("Set", StringComparison.Ordinal) ? routes.GetOrAdd((peer, 0), _ => new()) : new();
        }
        switch ((service, name))
        {
            case ("ConnectionManager", "ConnectionComplete"):
                // Closes any cast on the route, then drops the route; for an unstored instance 0
                // the removal simply finds nothing.
                if (route.Cast is { } close) await node.CloseIncoming(close);
                routes.TryRemove((peer, id), out _); return [];
            case ("ConnectionManager", "GetCurrentConnectionInfo"):
                return [new("RcsID", id), new("AVTransportID", id), new("ProtocolInfo", route.Mime == "" ? "" : "http-get:*:" + route.Mime + ":*"),
                    new("PeerConnectionManager", ""), new("PeerConnectionID", -1), new("Direction", "Input"), new("Status", "OK")];
            case ("AVTransport", "SetAVTransportURI"):
                var value = Arg("CurrentURI");
                Uri? uri = null;
                // An empty CurrentURI is accepted and clears the media; any other value must be an
                // absolute http or https URI, or fault 716.
                if (value != "" && (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                    uri.Scheme is not ("http" or "https")))
                    throw new Fault(716, "Resource not found");
                // The running cast is closed before the URI changes, so Play opens a new cast for
                // the new media.
                if (route.Cast is { } old) await node.CloseIncoming(old);
                route.Uri = uri; route.Metadata = Arg("CurrentURIMetaData"); route.Mime = "";
                // The MIME type is the third field of the first res element's protocolInfo, so
                // "http-get:*:audio/flac:*" gives "audio/flac"; malformed metadata XML leaves it
                // empty.
                if (route.Metadata != "") try
                {
                    var res = System.Xml.Linq.XElement.Parse(route.Metadata).Descendants().FirstOrDefault(x => x.Name.LocalName == "res");
                    route.Mime = res?.Attribute("protocolInfo")?.Value.Split(':') is [_, _, var protocolMime, ..] ? protocolMime : "";
                }
                catch (System.Xml.XmlException) { }
                return [];
            case ("AVTransport", "Play"):
                if (route.Uri is null) throw new Fault(701, "Transition not available");
                if (route.Cast is null)
                {
                    // A route counts as an image when its MIME type says so or the URI path ends
                    // in a known image extension; the extension check is case-insensitive.
                    var image = route.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        || System.IO.Path.GetExtension(route.Uri.AbsolutePath).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".webp";
                    route.Cast = node.OpenExternal("DLNA", peer, image ? "image" : "video", route.Uri, null, true)
                        ?? throw new Fault(701, "Transition not available");
                    // Scales the 0–100 volume to 0–1, so a stored 35 becomes 0.35.
                    route.Cast.StreamVolume = route.Volume / 100.0; route.Cast.StreamMuted = route.Muted;
                }
                // With a cast already open, Play only sends "play", which resumes it.
                node.ExternalControl(route.Cast, "play"); return [];
            case ("AVTransport", "Pause"):
                // Pause with no cast does nothing and still succeeds.
                if (route.Cast is { } pausing) node.ExternalControl(pausing, "pause"); return [];
            case ("AVTransport", "Stop"):
                if (route.Cast is { } stopping) await node.CloseIncoming(stopping);
                return [];
            case ("AVTransport", "Seek"):
                if (route.Cast is { } seek)
                {
                    // The Target string is parsed as a TimeSpan, so "00:01:30" gives 90000 ms; an
                    // unparsable target ends as 402.
                    seek.DesiredPosition = (long)TimeSpan.Parse(Arg("Target"), CultureInfo.InvariantCulture).TotalMilliseconds;
                    node.ExternalControl(seek, "seek");
                }
                return [];
            case ("RenderingControl", "SetVolume"):
                // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0; a number
                // beyond int throws OverflowException and ends as 402.
                route.Volume = Math.Clamp(int.Parse(Arg("DesiredVolume"), CultureInfo.InvariantCulture), 0, 100);
                if (route.Cast is { } volume) { volume.StreamVolume = route.Volume / 100.0; node.ExternalControl(volume, "volume"); }
                return [];
            case ("RenderingControl", "SetMute"):
                // Only the exact strings "1" and "true" mute; "TRUE", "yes" or "0" all unmute.
                route.Muted = Arg("DesiredMute") is "1" or "true";
                if (route.Cast is { } muting) { muting.StreamMuted = route.Muted; node.ExternalControl(muting, "volume"); }
                return [];
            case ("RenderingControl", "GetVolume"):
                return [new("CurrentVolume", route.Volume)];
            case ("RenderingControl", "GetMute"):
                return [new("CurrentMute", route.Muted ? 1 : 0)];
            case ("AVTransport", "GetTransportInfo"):
                // The status reports ERROR_OCCURRED only while the route's cast is marked failed.
                return [new("CurrentTransportState", route.State), new("CurrentTransportStatus", route.Cast?.Failed == true ? "ERROR_OCCURRED" : "OK"), new("CurrentSpeed", "1")];
            case ("AVTransport", "GetPositionInfo"):
                // Track is 1 once a URI is set; duration and position come from the cast and read
                // 0 when there is none.
                return [new("Track", route.Uri is null ? 0 : 1), new("TrackDuration", Clock(route.Cast?.Duration ?? 0)),
                    new("TrackMetaData", route.Metadata), new("TrackURI", route.Uri?.ToString() ?? ""),
                    new("RelTime", Clock(route.Cast?.Position ?? 0)), new("AbsTime", Clock(route.Cast?.Position ?? 0)),
                    new("RelCount", 0), new("AbsCount", 0)];
            case ("AVTransport", "GetMediaInfo"): return [new("NrTracks", route.Uri is null ? 0 : 1), new("MediaDuration", Clock(route.Cast?.Duration ?? 0)),
                new("CurrentURI", route.Uri?.ToString() ?? ""), new("CurrentURIMetaData", route.Metadata), new("NextURI", ""), new("NextURIMetaData", ""),
                new("PlayMedium", "NETWORK"), new("RecordMedium", "NOT_IMPLEMENTED"), new("WriteStatus", "NOT_IMPLEMENTED")];
            case ("AVTransport", "GetCurrentTransportActions"):
                return [new("Actions", route.Uri is null ? "" : "Play,Pause,Stop,Seek")];
            case ("AVTransport", "GetTransportSettings"): return [new("PlayMode", "NORMAL"), new("RecQualityMode", "NOT_IMPLEMENTED")];
            case ("AVTransport", "GetDeviceCapabilities"): return [new("PlayMedia", "NETWORK"), new("RecMedia", "NOT_IMPLEMENTED"), new("RecQualityModes", "NOT_IMPLEMENTED")];
            default: throw new Fault(401, "Invalid Action");
        }

        // Matches the first child by local name in any namespace; a missing argument faults with
        // 402, while an empty one returns "".
        string Arg(string key) => action.Elements().FirstOrDefault(x => x.Name.LocalName == key)?.Value ?? throw new Fault(402, "Invalid Args");
    }

    /// <summary>
    /// Negative values clamp to zero; 3725000 ms formats as "01:02:05".
    /// </summary>
    internal static string Clock(long ms) => TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// CompareExchange clears Cast only on routes still holding this exact cast, so a route that
    /// has already switched to a newer cast keeps it.
    /// </summary>
    public void Closed(Incoming cast)
    {
        foreach (var route in routes.Values) Interlocked.CompareExchange(ref route.Cast, null, cast);
        Notify();
    }

    /// <summary>
    /// The six NT and ST values this device answers to: root device, UDN, device type and the three
    /// service types.
    /// </summary>
    private string[] Targets => [
        "upnp:rootdevice",
        uuid,
        Renderer,
        ..Services.Select(Type),
    ];
    /// <summary>
    /// "upnp:rootdevice" gives "uuid:X::upnp:rootdevice", while the UDN target's USN is the UDN
    /// alone.
    /// </summary>
    private string Usn(string target) => target == uuid ? uuid : uuid + "::" + target;
    private static IEnumerable<(int Id, IPAddress Addr)> Links(AddressFamily family)
    {
        foreach (var link in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (link.OperationalStatus != OperationalStatus.Up || !link.SupportsMulticast || link.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var props = link.GetIPProperties();
            foreach (var addr in props.UnicastAddresses.Select(u => u.Address).Where(a => a.AddressFamily == family && LanAddress.IsUnicast(a)))
            {
                int idx = family == AddressFamily.InterNetwork
                    ? props.GetIPv4Properties()?.Index ?? 0
                    : props.GetIPv6Properties()?.Index ?? 0;
                // An index of 0 is skipped, because the membership, the IPv6 scope and the reply
                // lookup all key on a real interface index.
                if (idx > 0) yield return (idx, addr);
            }
        }
    }

    public void Start()
    {
        listeners.Add(Task.Run(() => Listen(AddressFamily.InterNetwork, shutdown.Token)));
        // IPv6 gets its own listener only when the OS supports it; IPv4 always gets one.
        if (Socket.OSSupportsIPv6) listeners.Add(Task.Run(() => Listen(AddressFamily.InterNetworkV6, shutdown.Token)));
    }

    private async Task Listen(AddressFamily family, CancellationToken token)
    {
        bool v6 = family == AddressFamily.InterNetworkV6;
        var level = v6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP;
        var multicast = v6 ? IPAddress.Parse("ff02::c") : IPAddress.Parse("239.255.255.250");
        void Join(Socket socket, SocketOptionName option, int index, IPAddress local)
        {
            // IPv6 joins the group by interface index, IPv4 by the interface's local address.
            if (v6) socket.SetSocketOption(level, option, new IPv6MulticastOption(multicast, index));
            else socket.SetSocketOption(level, option, new MulticastOption(multicast, local));
        }
        async Task Send(Socket socket, int index, IPAddress local, bool alive)
        {
            if (v6) socket.SetSocketOption(level, SocketOptionName.MulticastInterface, index);
            else socket.SetSocketOption(level, SocketOptionName.MulticastInterface, local.GetAddressBytes());
            // The IPv6 destination carries the interface index as its scope, so link-local
            // multicast leaves on that interface.
            var address = v6 ? new IPAddress(multicast.GetAddressBytes(), index) : multicast;
            var to = new IPEndPoint(address, 1900);
            foreach (var nt in Targets)
            {
                var text = $"NOTIFY * HTTP/1.1\r\nHOST: {(v6 ? "[ff02::c]" : "239.255.255.250")}:1900\r\nNT: {nt}\r\nNTS: ssdp:{(alive ? "alive" : "byebye")}\r\nUSN: {Usn(nt)}\r\n";
                // Only alive messages carry LOCATION, CACHE-CONTROL and SERVER; byebye carries
                // just NT, NTS and USN.
                if (alive) text += $"LOCATION: {Location(local)}\r\nCACHE-CONTROL: max-age=1800\r\nSERVER: {ServerIdentity}\r\n";
                await socket.SendToAsync(Encoding.ASCII.GetBytes(text + "\r\n"), to);
            }
        }
        while (!token.IsCancellationRequested)
        {
            // Only the first address per interface index is kept, and the list is read again on
            // every rebuild.
            var interfaces = new Dictionary<int, IPAddress>();
            foreach (var (index, address) in Links(family))
                interfaces.TryAdd(index, address);
            using var socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            // The IPv6 socket takes IPv6 traffic only, because the IPv4 listener binds its own
            // socket to the same port.
            if (v6) socket.DualMode = false;
            try
            {
                // ReuseAddress lets this socket bind 1900 alongside other SSDP listeners on the
                // host.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 1900));
                foreach (var (index, address) in interfaces) Join(socket, SocketOptionName.AddMembership, index, address);
                var buffer = new byte[2048];
                // ReceiveMessageFromAsync reports the arrival interface, which is used to pick the
                // address placed in a reply's LOCATION.
                var receiveTask = socket.ReceiveMessageFromAsync(buffer, new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                foreach (var (index, address) in interfaces) await Send(socket, index, address, true);
                // The deadline is set once per socket, so datagrams arriving in between do not
                // put it off.
                var wait = Task.Delay(TimeSpan.FromMinutes(4), token);
                while (!token.IsCancellationRequested)
                {
                    // On shutdown the delay completes as cancelled, so it wins here too and takes
                    // the same exit, with byebye.
                    var winner = await Task.WhenAny(receiveTask, wait);
                    // When 4 minutes pass, the loop exits and the socket is rebuilt. This sends
                    // byebye, re-reads the interfaces, and announces alive again.
                    if (winner == wait) break;
                    // A reply sent to a searcher whose port has since closed makes a receive report
                    // a reset, which says nothing about this socket, so receiving goes on.
                    if (receiveTask.Exception?.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset })
                    {
                        receiveTask = socket.ReceiveMessageFromAsync(buffer, new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                        continue;
                    }
                    // Any other receive failure throws here, falls to the catch, and the socket is
                    // rebuilt after the 5 s pause.
                    var result = receiveTask.Result;
                    var message = Encoding.ASCII.GetString(buffer, 0, result.ReceivedBytes);
                    if (message.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the ST value after "ST:", trimmed; without an ST line the value is
                        // null and no target matches.
                        var wanted = message.Split("\r\n").FirstOrDefault(s => s.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))?[3..].Trim();
                        foreach (var target in Targets.Where(t => wanted == "ssdp:all" || string.Equals(wanted, t, StringComparison.OrdinalIgnoreCase)))
                        {
                            // LOCATION uses the address of the interface the search arrived on,
                            // falling back to the first known interface; with none, nothing is
                            // sent.
                            var local = interfaces.TryGetValue(result.PacketInformation.Interface, out var source) ? source : interfaces.Values.FirstOrDefault();
                            if (local is null) break;
                            await socket.SendToAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: {Location(local)}\r\nSERVER: {ServerIdentity}\r\nST: {target}\r\nUSN: {Usn(target)}\r\n\r\n"), result.RemoteEndPoint);
                        }
                    }
                    receiveTask = socket.ReceiveMessageFromAsync(buffer, new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                }
            }
            catch (Exception) { }
            // Every exit from the receive loop, error or timeout or shutdown, sends byebye on each
            // interface, ignoring send errors.
            foreach (var (index, address) in interfaces) { try { await Send(socket, index, address, false); } catch (Exception) { } }
            if (token.IsCancellationRequested) return;
            try { await Task.Delay(TimeSpan.FromSeconds(5), token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Points searchers at the description document on the HTTP port for the given local address.
    /// </summary>
    private string Location(IPAddress local) => "http://" + LanAddress.Authority(local, port, false) + "/upnp/device.xml";
    private async Task<IResult> Subscribe(HttpContext http, string service)
    {
        var headers = http.Request.Headers;
        var id = headers["SID"].ToString();
        var peer = Peer(http);
        Subscription? retained = null;
        // A request with a SID must name a known subscription for the same service and the same
        // peer address, otherwise 412.
        if (id != "" && (!subs.TryGetValue(id, out retained) || retained.Service != service || !Equals(retained.Owner, peer)))
            return Results.StatusCode(412);
        if (http.Request.Method == "UNSUBSCRIBE")
            return subs.TryRemove(id, out _) ? Results.Ok() : Results.StatusCode(412);
        if (retained is null)
        {
            var callback = headers["CALLBACK"].ToString().Trim('<', '>');
            // A new subscription needs NT upnp:event and a plain-http callback whose host is a
            // literal IP that normalizes to the requesting peer.
            if (headers["NT"] != "upnp:event" || !Uri.TryCreate(callback, UriKind.Absolute, out var target)
                || target.Scheme != "http" || !IPAddress.TryParse(target.DnsSafeHost, out var callbackAddress)
                || !Equals(LanAddress.Normalize(callbackAddress), peer)) return Results.StatusCode(412);
            id = "uuid:" + Guid.NewGuid();
            retained = new Subscription(peer, service, target); subs[id] = retained;
        }
        int timeout = 1800;
        // "Second-300" gives 300, "Second-0" is raised to 1, and "Second-infinite" or a missing
        // header leaves 1800.
        if (int.TryParse(headers["TIMEOUT"].ToString().Replace("Second-", "", StringComparison.OrdinalIgnoreCase), out int requested))
            timeout = Math.Clamp(requested, 1, 1800);
        // Expiry runs on the monotonic millisecond tick count, so wall-clock changes do not affect
        // it.
        retained.Expires = Environment.TickCount64 + timeout * 1000L;
        http.Response.Headers["SID"] = id;
        http.Response.Headers["TIMEOUT"] = "Second-" + timeout;
        // The response is finished before Notify, so the subscriber holds its SID before any
        // event; a new subscription's empty Last means its first Notify sends full state.
        await http.Response.CompleteAsync();
        Notify();
        return Results.Empty;
    }
    private void Notify()
    {
        XNamespace ns = "urn:schemas-upnp-org:event-1-0";
        foreach (var (id, sub) in subs)
        {
            // Expired subscriptions are removed only here, when the next event pass runs.
            if (sub.Expires < Environment.TickCount64) { subs.TryRemove(id, out _); continue; }
            var props = new XElement(ns + "propertyset", new XAttribute(XNamespace.Xmlns + "e", ns));
            if (sub.Service == "ConnectionManager")
                foreach (var (name, value) in new[] { ("SourceProtocolInfo", ""), ("SinkProtocolInfo", Types), ("CurrentConnectionIDs", Ids()) })
                    props.Add(new XElement(ns + "property", new XElement(name, value)));
            else
            {
                var instance = sub.Service == "RenderingControl" ? "RCS" : "AVT";
                XNamespace mns = "urn:schemas-upnp-org:metadata-1-0/" + instance + "/";
                var lastChange = new XElement(mns + "Event");
                // Each subscriber sees only the instances its own address owns, plus a default
                // instance 0 when that peer has none stored.
                var pairs = routes.Where(kv => Equals(kv.Key.Owner, sub.Owner)).Select(kv => (kv.Key.Id, Route: kv.Value)).ToList();
                if (!pairs.Any(p => p.Id == 0)) pairs.Add((0, new Route()));
                foreach (var (instanceId, route) in pairs)
                {
                    var entry = new XElement(mns + "InstanceID", new XAttribute("val", instanceId)); lastChange.Add(entry);
                    if (sub.Service == "RenderingControl") entry.Add(
                        new XElement(mns + "Volume", new XAttribute("channel", "Master"), new XAttribute("val", route.Volume)),
                        new XElement(mns + "Mute", new XAttribute("channel", "Master"), new XAttribute("val", route.Muted ? 1 : 0)));
                    else entry.Add(
                        new XElement(mns + "TransportState", new XAttribute("val", route.State)),
                        new XElement(mns + "AVTransportURI", new XAttribute("val", route.Uri?.ToString() ?? "")));
                }
                props.Add(new XElement(ns + "property", new XElement("LastChange", lastChange.ToString(SaveOptions.DisableFormatting))));
            }
            var body = XmlDeclaration + props.ToString(SaveOptions.DisableFormatting);
            lock (sub)
            {
                // An identical body is skipped, so a renewal or read-only action with no change
                // sends nothing and uses no sequence number.
                if (sub.Last == body) continue;
                // SEQ starts at 0 for each subscription and rises by one per body actually queued.
                sub.Last = body; var seq = sub.Sequence++;
                // Emission order and delivery order are different promises.
                // Keep them contiguous: an unreachable control point must never
                // let a later Transport/Volume event overtake an older one.
                sub.Delivery = SendAfter(sub.Delivery, id, sub, seq, body);
            }
        }
    }
    /// <summary>
    /// Each delivery waits for the one before it on the same subscription, so SEQ values reach the
    /// callback in order.
    /// </summary>
    private async Task SendAfter(Task previous, string id, Subscription sub, uint seq, string body)
    {
        await previous.ConfigureAwait(false);
        // Queued bodies are dropped once shutdown starts or the subscription is gone, whether it
        // was unsubscribed or pruned as expired.
        if (shutdown.IsCancellationRequested || !subs.ContainsKey(id)) return;
        try
        {
            using var msg = new HttpRequestMessage(new HttpMethod("NOTIFY"), sub.Target)
            {
                Content = new StringContent(body, Encoding.UTF8, "text/xml")
            };
            msg.Headers.TryAddWithoutValidation("NT", "upnp:event");
            msg.Headers.TryAddWithoutValidation("NTS", "upnp:propchange");
            msg.Headers.TryAddWithoutValidation("SID", id);
            msg.Headers.TryAddWithoutValidation("SEQ", seq.ToString(CultureInfo.InvariantCulture));
            // The response is disposed unread; delivery status does not affect the subscription.
            using var _ = await notifications.SendAsync(msg, shutdown.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }
    /// <summary>
    /// Cancellation makes the listeners send byebye and return, and queued deliveries end early;
    /// the HTTP client is disposed only after both have finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        shutdown.Cancel();
        await Task.WhenAll(listeners).ConfigureAwait(false);
        await Task.WhenAll(subs.Values.Select(sub => sub.Delivery)).ConfigureAwait(false);
        notifications.Dispose();
        shutdown.Dispose();
    }

    /// <summary>
    /// Last, Sequence and Delivery are read and written under lock(sub) in Notify, which keeps each
    /// subscription's chain and sequence consistent across concurrent notifies.
    /// </summary>
    private sealed class Subscription(IPAddress owner, string service, Uri target)
    {
        public readonly IPAddress Owner = owner;
        public readonly string Service = service;
        public readonly Uri Target = target;
        public long Expires;
        public uint Sequence;
        public string Last = "";
        public Task Delivery = Task.CompletedTask;
    }
}
