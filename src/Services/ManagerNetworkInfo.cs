/*
 * Finds the machine's LAN IPv4 address from its network adapters, fetches the public IP from ipify
 * and tries a reverse DNS lookup of that IP. Every method swallows failures and returns a
 * placeholder: '-' for addresses and an empty string for the host name.
 * TryResolvePublicHostFromIpAsync treats '-' as no input, so it can take GetExternalIpAsync's
 * result directly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MobileDeviceManager.Services;

public static class ManagerNetworkInfo
{
    // Един общ HttpClient за заявките към ipify.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };

    public static string GetLocalIpv4Address()
    {
        try
        {
            // Candidates are up, not loopback or tunnel and not matched by IsVirtualOrVpn; those
            // with a real IPv4 gateway come first, then Ethernet, then Wi-Fi, then the rest.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && !IsVirtualOrVpn(n))
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                              && !g.Address.Equals(IPAddress.Any)))
                .ThenBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .ThenBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : 1);

            foreach (var adapter in interfaces)
            {
                // Takes the adapter's first IPv4 address that is not loopback or link-local
                // (169.254.x.x); an adapter with none is skipped for the next.
                var ip = adapter.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                                        && !IPAddress.IsLoopback(a)
                                        && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));

                if (ip != null)
                    return ip.ToString();
            }
        }
        catch { /* ignore */ }
        return "-";
    }

    internal static bool IsVirtualOrVpn(NetworkInterface n)
    {
        // Matching is a case-insensitive substring test on name plus description, so any adapter
        // whose text contains one of these fragments is excluded.
        var name = (n.Name + " " + n.Description).ToLowerInvariant();
        return name.Contains("vpn")
               || name.Contains("radmin")
               || name.Contains("virtual")
               || name.Contains("hyper-v")
               || name.Contains("vmware")
               || name.Contains("virtualbox")
               || name.Contains("loopback")
               || name.Contains("tap")
               || name.Contains("tun")
               || name.Contains("wireguard")
               || name.Contains("tailscale")
               || name.Contains("zerotier");
    }

    public static async Task<string> GetExternalIpAsync()
    {
        try
        {
            var r = (await Http.GetStringAsync("https://api.ipify.org")).Trim();
            // A blank response is mapped to '-' like a failure.
            return string.IsNullOrWhiteSpace(r) ? "-" : r;
        }
        catch
        {
            return "-";
        }
    }

    public static async Task<string> TryResolvePublicHostFromIpAsync(string externalIp)
    {
        var ipText = (externalIp ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(ipText) || ipText == "-")
            return string.Empty;
        if (!IPAddress.TryParse(ipText, out var ip))
            return string.Empty;

        try
        {
            var entry = await Dns.GetHostEntryAsync(ip);
            var host = (entry.HostName ?? string.Empty).Trim().Trim('.');
            if (string.IsNullOrWhiteSpace(host))
                return string.Empty;

            // Върни го само ако е наистина public/FQDN вид, не временен reverse/internal suffix.
            if (host.Equals(ipText, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            if (!host.Contains('.') || host.EndsWith(".arpa", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            return host;
        }
        catch
        {
            return string.Empty;
        }
    }

}
