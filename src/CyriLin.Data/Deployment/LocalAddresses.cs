/*
 * Lists this PC's IPv4 addresses from interfaces that are up and are neither loopback nor tunnel,
 * drops 169.254.x.x addresses, and puts addresses from interfaces with an IPv4 gateway first;
 * ApiUrl turns one of them into an http base address.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace CyriLin.Data.Deployment;

/// <summary>Direcciones IPv4 de esta PC. La interfaz con puerta de enlace va primero.</summary>
public static class LocalAddresses
{
    public static IReadOnlyList<string> IPv4()
    {
        var found = new List<(string Ip, bool HasGateway)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            var props = nic.GetIPProperties();
            var hasGw = props.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && !g.Address.Equals(IPAddress.Any));
            foreach (var addr in props.UnicastAddresses)
            {
                if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var ip = addr.Address.ToString();
                if (ip.StartsWith("169.254.", StringComparison.Ordinal)) continue;   // sin DHCP: inútil
                found.Add((ip, hasGw));
            }
        }
        // Sorting true before false keeps the interface order within each group, and Distinct
        // keeps the first copy of a repeated address.
        return found.OrderByDescending(x => x.HasGateway).Select(x => x.Ip).Distinct().ToList();
    }

    public static string ApiUrl(string ip, int port = DeploymentScripts.DefaultPort) => $"http://{ip}:{port}/";
}
