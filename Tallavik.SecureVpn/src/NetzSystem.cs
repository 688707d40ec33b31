using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn;

/// <summary>Die Netzwerkkarten des Geraets fuer die Ortserkennung und die Sonde zum Pruefziel.</summary>
public sealed class NetzSystem : INetzSystem
{
    /// <summary>Die Adapter mit IPv4, ohne Loopback und ohne Tunnel-Adapter: Adressen mit Praefix,
    /// DNS-Suffix, Gateway, dessen MAC (<c>SendARP</c>, iphlpapi) und das WLAN.</summary>
    public NetzBild Erfassen()
    {
        var ssids = Wlan.Ssids();
        var adapter = new List<Adapter>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || IstTunnelAdapter(n)) continue;
            var p = n.GetIPProperties();
            // The prefix is counted from the mask bits, e.g. 255.255.255.0 gives 24.
            var ipv4 = p.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(u => new Ipv4Adresse(u.Address,
                    u.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'))))
                .ToList();
            if (ipv4.Count == 0) continue;
            var gateway = p.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any));
            // Wlan keys its SSIDs by the adapter GUID in lower case without braces.
            ssids.TryGetValue(n.Id.Trim('{', '}').ToLowerInvariant(), out var ssid);
            adapter.Add(new Adapter(n.Name, ipv4, string.IsNullOrEmpty(p.DnsSuffix) ? null : p.DnsSuffix,
                gateway, gateway is null ? null : Mac(gateway), ssid));
        }
        return new NetzBild(adapter);
    }

    /// <summary>Die Hardwareadresse des Gateways, z. B. 00-1A-2B-3C-4D-5E; null, wenn es nicht antwortet.</summary>
    private static string? Mac(IPAddress gateway)
    {
        var mac = new byte[6];
        var laenge = (uint)mac.Length;
        // GetAddressBytes yields network byte order, the form SendARP expects (as in LeuchtturmPruefer).
        if (SendARP(BitConverter.ToUInt32(gateway.GetAddressBytes(), 0), 0, mac, ref laenge) != 0 || laenge == 0)
            return null;
        return string.Join("-", mac.Take((int)laenge).Select(b => b.ToString("X2")));
    }

    [DllImport("iphlpapi.dll")]
    private static extern int SendARP(uint ziel, uint quelle, byte[] mac, ref uint laenge);

    /// <summary>Ein WireGuard-Adapter, eigener wie fremder Tunnel.</summary>
    public static bool IstTunnelAdapter(NetworkInterface n) =>
        n.Description.StartsWith("WireGuard", StringComparison.OrdinalIgnoreCase);

    /// <summary>TCP-Verbindung zum Pruefziel, hoechstens drei Sekunden.</summary>
    public Task<bool> PruefzielAsync(string host, int port, CancellationToken ct)
        => VerbindenAsync(host, port, TimeSpan.FromSeconds(3), ct);

    /// <summary>TCP-Verbindung, hoechstens fuer die Zeitspanne; ein Abbruch von aussen geht weiter.</summary>
    internal static async Task<bool> VerbindenAsync(string host, int port, TimeSpan zeit, CancellationToken ct)
    {
        using var kurz = CancellationTokenSource.CreateLinkedTokenSource(ct);
        kurz.CancelAfter(zeit);
        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, kurz.Token);
            return true;
        }
        catch when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
