using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn;

/// <summary>Leuchtturmpruefung, die nur ueber den Tunnel gilt: die Schnittstelle,
/// ueber die das Ziel erreicht wird, wird per <c>GetBestInterface</c> (iphlpapi)
/// ermittelt und muss ein Tunnel-Adapter sein.</summary>
public sealed class LeuchtturmPruefer : ILeuchtturmPruefer
{
    private readonly LeuchtturmAbfrage _abfrage;

    public LeuchtturmPruefer(TimeSpan? zeitlimit = null) =>
        _abfrage = new LeuchtturmAbfrage(UeberTunnel, zeitlimit: zeitlimit);

    /// <summary>Die zum Ziel genommene Schnittstelle ist einer der Tunnel-Adapter
    /// (<see cref="NetzSystem.IstTunnelAdapter"/>).</summary>
    private static bool UeberTunnel(IPAddress ip)
    {
        // Adapters without IPv4 properties, or whose query throws, contribute -1.
        var tunnel = NetworkInterface.GetAllNetworkInterfaces().Where(NetzSystem.IstTunnelAdapter)
            .Select(n => { try { return n.GetIPProperties().GetIPv4Properties()?.Index ?? -1; }
                           catch { return -1; } })
            .ToHashSet();
        // GetAddressBytes yields network byte order and ToUInt32 keeps that byte layout, which is
        // the form GetBestInterface expects; a non-zero result counts as not through the tunnel.
        return GetBestInterface(BitConverter.ToUInt32(ip.GetAddressBytes(), 0), out var index) == 0
               && tunnel.Contains((int)index);
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint ziel, out uint index);

    public Task<LeuchtturmAntwort> PruefenAsync(Leuchtturm l, CancellationToken ct = default) => _abfrage.PruefenAsync(l, ct);

    public Task<LeuchtturmAntwort> HolenAsync(string adresse, CancellationToken ct = default) => _abfrage.HolenAsync(adresse, null, ct);
}
