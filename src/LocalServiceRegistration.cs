using System.Text;
using Makaretu.Dns;

namespace TalriRel.Windows;

/// <summary>
/// A DNS-SD service announced on the local link by multicast DNS, until Close withdraws it.
/// </summary>
internal sealed class LocalServiceRegistration
{
    private readonly ServiceDiscovery discovery = new();
    private readonly ServiceProfile profile;

    /// <summary>
    /// The TXT bytes are in wire form: each entry is a one-byte length followed by its text.
    /// </summary>
    public LocalServiceRegistration(string name, string serviceType, ushort port, byte[] txt)
    {
        profile = new ServiceProfile(name, serviceType, port);
        List<string> entries = [];
        for (var at = 0; at < txt.Length; at += 1 + txt[at])
            entries.Add(Encoding.UTF8.GetString(txt, at + 1, Math.Min(txt[at], txt.Length - at - 1)));
        profile.Resources.OfType<TXTRecord>().Single().Strings = entries;
        discovery.Advertise(profile);
        discovery.Announce(profile);
    }

    /// <summary>
    /// Sends the goodbye for the service and stops answering for it.
    /// </summary>
    public Task Close() => Task.Run(() =>
    {
        discovery.Unadvertise(profile);
        discovery.Dispose();
    });
}
