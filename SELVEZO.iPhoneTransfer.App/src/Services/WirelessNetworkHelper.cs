/*
 * Finds local IPv4 addresses that other devices on the network could use to reach this PC, ranked
 * so Wi-Fi interfaces come first. It also builds the HTTP links for a wireless session from an
 * address, a port and a token, escaping the token into the query string. The inbox service uses
 * the address list to show its SMB addresses. A free port is obtained by briefly binding one.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SELVEZO.iPhoneTransfer.App.Services;

/// <summary>
/// Local-IPv4 discovery and the URLs of the local wireless session.
/// </summary>
public static class WirelessNetworkHelper
{
    /// <summary>
    /// Each address takes its interface's score: type weight times ten (Wi-Fi 0, Ethernet 1,
    /// anything else 2), plus 5 when the interface has no IPv4 gateway. So Wi-Fi without a gateway
    /// (5) still ranks above Ethernet with one (10).
    /// </summary>
    public static IReadOnlyList<IPAddress> GetCandidateIpv4Addresses()
    {
        var candidates = new List<(int Score, IPAddress Address)>();
        foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus != OperationalStatus.Up) continue;
            if (network.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            IPInterfaceProperties properties;
            try { properties = network.GetIPProperties(); }
            catch { continue; }
            bool hasGateway = properties.GatewayAddresses
                .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            int score = (network.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet => 1,
                NetworkInterfaceType.Wireless80211 => 0,
                _ => 2
            }) * 10 + (hasGateway ? 0 : 5);
            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                IPAddress address = unicast.Address;
                if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                    continue;
                byte[] octets = address.GetAddressBytes();
                if (octets[0] == 169 && octets[1] == 254) continue; // link-local
                candidates.Add((score, address));
            }
        }
        // Lower scores come first, and an address seen on two interfaces is kept once.
        return candidates.OrderBy(x => x.Score).Select(x => x.Address).Distinct().ToArray();
    }

    public static int FindAvailablePort()
    {
        // Port 0 makes the operating system choose an unused port. The listener is stopped before
        // returning, so only the port number is handed on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public static string BuildSessionUrl(IPAddress address, int port, string token)
        => $"http://{address}:{port}/?token={Uri.EscapeDataString(token)}";

    public static string BuildShortcutUploadUrl(
        IPAddress address,
        int port,
        string token,
        bool skipExisting = false)
        => $"http://{address}:{port}/api/shortcut-upload?token={Uri.EscapeDataString(token)}&skip={(skipExisting ? 1 : 0)}";

    public static string BuildShortcutGuideUrl(IPAddress address, int port, string token)
        => $"http://{address}:{port}/shortcuts?token={Uri.EscapeDataString(token)}";
}
