using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TalriRel.Windows;

/// <summary>
/// Addresses and interfaces of the local network, as the program names and reaches them.
/// </summary>
static class LanAddress
{
    /// <summary>
    /// An address typed by the user: an IPv4 or IPv6 literal, brackets allowed, of another host.
    /// </summary>
    public static bool TryParse(string text, out IPAddress host)
    {
        host = IPAddress.None;
        if (!IPAddress.TryParse(text.Trim().TrimStart('[').TrimEnd(']'), out var parsed) || !IsUnicast(parsed)) return false;
        host = Normalize(parsed);
        return true;
    }

    /// <summary>Interfaces that are up and reach other hosts: loopback and tunnels are left out.</summary>
    public static IEnumerable<NetworkInterface> Interfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(link => link.OperationalStatus == OperationalStatus.Up
            && link.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    /// <summary>
    /// An address of one host on the network: not loopback, unspecified, multicast or broadcast.
    /// Link-local addresses count, since displays on one link often have nothing else.
    /// </summary>
    public static bool IsUnicast(IPAddress address)
    {
        address = Normalize(address);
        if (IPAddress.IsLoopback(address)) return false;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var first = address.GetAddressBytes()[0];
            return !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast) && first is not (0 or >= 224);
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6Multicast;
    }

    /// <summary>The address as it is shown and sent: IPv4 plainly, IPv6 without its zone.</summary>
    public static string Wire(IPAddress address)
    {
        address = Normalize(address);
        return address.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPAddress(address.GetAddressBytes()).ToString() : address.ToString();
    }

    /// <summary>A listener on every address of both families where the system allows it; not started.</summary>
    public static TcpListener ListenTcp(int port) => TcpListener.Create(port);

    /// <summary>
    /// A peer's address as a dual-stack socket reports it, made comparable with the addresses
    /// learned from beacons: v4-mapped addresses become IPv4, and a link-local address without a
    /// zone takes the zone of the local end it arrived on.
    /// </summary>
    public static IPAddress OnLocalLink(IPAddress remote, IPAddress? local)
    {
        remote = Normalize(remote);
        if (remote.IsIPv6LinkLocal && remote.ScopeId == 0 && local is { AddressFamily: AddressFamily.InterNetworkV6, ScopeId: > 0 })
            return new IPAddress(remote.GetAddressBytes(), local.ScopeId);
        return remote;
    }

    /// <summary>
    /// The host and port part of a URL: IPv6 in brackets, with its zone only when scoped is set,
    /// since a zone means nothing to another host; the zone is written plainly, as the HTTP client
    /// reads it.
    /// </summary>
    public static string Authority(IPAddress address, int port, bool scoped)
    {
        address = Normalize(address);
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return address + ":" + port;
        var host = new IPAddress(address.GetAddressBytes()).ToString();
        return "[" + host + (scoped && address.ScopeId > 0 ? "%" + address.ScopeId : "") + "]:" + port;
    }

    public static IPAddress Normalize(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>Interface indexes of the links that carry IPv6 multicast.</summary>
    public static HashSet<int> IPv6Links() => [.. Interfaces()
        .Where(link => link.SupportsMulticast && link.Supports(NetworkInterfaceComponent.IPv6))
        .Select(link => link.GetIPProperties().GetIPv6Properties()?.Index ?? 0)
        .Where(index => index > 0)];
}
