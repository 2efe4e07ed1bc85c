/*
 * Drives a started node's DLNA renderer the way a UPnP control point does, over SOAP on loopback.
 * Soap wraps an action in an envelope and posts it to the service's control path. It returns the
 * HTTP status with the first child of the reply Body, which is either the action's response or a
 * fault. The tests follow a cast through the node's Shown, Reports and Removed channels and the
 * transport state GetTransportInfo reports.
 */
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace TalriRel.Windows;

public class DlnaTests
{
    private static readonly HttpClient Http = new();
    private static readonly XNamespace Envelope = "http://schemas.xmlsoap.org/soap/envelope/";

    private static async Task<(int Status, XElement Answer)> Soap(int port, string service, string action,
        params (string Name, string Value)[] args)
    {
        // Actions and the SOAPACTION header both use the version 1 service type.
        var type = "urn:schemas-upnp-org:service:" + service + ":1";
        var body = new XElement(Envelope + "Envelope", new XElement(Envelope + "Body",
            new XElement(XName.Get(action, type), args.Select(a => new XElement(a.Name, a.Value)))));
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/upnp/control/{service}")
        { Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml") };
        // The header is added without validation so its quoted "type#action" value is sent as
        // written.
        request.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{type}#{action}\"");
        using var response = await Http.SendAsync(request);
        var answer = XElement.Parse(await response.Content.ReadAsStringAsync());
        return ((int)response.StatusCode, answer.Element(Envelope + "Body")!.Elements().Single());
    }

    /// <summary>
    /// Matches on local name only, so it finds elements such as errorCode at any depth and in any
    /// namespace.
    /// </summary>
    private static string Value(XElement answer, string name) =>
        answer.Descendants().Single(e => e.Name.LocalName == name).Value;

    private static async Task<string> State(int port) =>
        Value((await Soap(port, "AVTransport", "GetTransportInfo", ("InstanceID", "0"))).Answer, "CurrentTransportState");

    [Fact]
    public async Task ControlPointCastsAVideoAndControlsIt()
    {
        await using var test = await TestNode.Start();
        // A control point reads the device and its services first.
        Assert.Contains("/upnp/control/AVTransport", await Http.GetStringAsync($"http://127.0.0.1:{test.Port}/upnp/device.xml"));
        Assert.Contains("SetAVTransportURI", await Http.GetStringAsync($"http://127.0.0.1:{test.Port}/upnp/AVTransport.xml"));
        var media = "http://127.0.0.1:9/clip.mp4";
        Assert.Equal(200, (await Soap(test.Port, "AVTransport", "SetAVTransportURI",
            ("InstanceID", "0"), ("CurrentURI", media), ("CurrentURIMetaData", ""))).Status);
        Assert.Equal(200, (await Soap(test.Port, "AVTransport", "Play", ("InstanceID", "0"), ("Speed", "1"))).Status);

        var cast = await test.Shown.Next();
        Assert.Equal(("DLNA", "video", media, true), (cast.Protocol, cast.Kind, cast.Uri.ToString(), cast.Play));
        Assert.Equal((cast, "play"), await test.Reports.Next());
        // The renderer reports TRANSITIONING, not PLAYING, right after Play.
        Assert.Equal("TRANSITIONING", await State(test.Port));

        await Soap(test.Port, "AVTransport", "Pause", ("InstanceID", "0"));
        Assert.Equal((cast, "pause"), await test.Reports.Next());
        Assert.Equal("PAUSED_PLAYBACK", await State(test.Port));

        await Soap(test.Port, "AVTransport", "Seek", ("InstanceID", "0"), ("Unit", "REL_TIME"), ("Target", "00:01:30"));
        Assert.Equal((cast, "seek"), await test.Reports.Next());
        // The REL_TIME target 00:01:30 is 90 s, kept in milliseconds as 90 × 1000 = 90 000.
        Assert.Equal(90_000, cast.SeekPosition);

        await Soap(test.Port, "AVTransport", "Stop", ("InstanceID", "0"));
        Assert.Same(cast, await test.Removed.Next());
        Assert.False(test.Node.IsCurrent(cast));
        Assert.Equal("STOPPED", await State(test.Port));
    }

    [Fact]
    public async Task RefusedControlsGetTheirUPnPFaults()
    {
        await using var test = await TestNode.Start();
        // Every refused action must answer HTTP 500, and the UPnP errorCode in the fault tells
        // which refusal it was.
        async Task<string> Fault(string action, params (string, string)[] args)
        {
            var (status, answer) = await Soap(test.Port, "AVTransport", action, args);
            Assert.Equal(500, status);
            return Value(answer, "errorCode");
        }
        // Each case hits a different refusal. Instance 7 is unknown, "zero" is not a number, and
        // an ftp URI is turned down. The last Play comes before any URI is set on this node.
        Assert.Equal("718", await Fault("Play", ("InstanceID", "7"), ("Speed", "1")));
        Assert.Equal("402", await Fault("Play", ("InstanceID", "zero"), ("Speed", "1")));
        Assert.Equal("716", await Fault("SetAVTransportURI", ("InstanceID", "0"), ("CurrentURI", "ftp://127.0.0.1/a.mp4"),
            ("CurrentURIMetaData", "")));
        Assert.Equal("701", await Fault("Play", ("InstanceID", "0"), ("Speed", "1")));
    }
}
