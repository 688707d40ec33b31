// Stellvertreter fuer Tunnel.Driver.Adapter aus dem Beispielcode des WireGuard-Clients (der Adapter
// des WireGuard-Treibers), nur ausserhalb von Windows, geschrieben nach dem Aufruf in TunnelSystem.
// Er liest, was der Tunnel-Stellvertreter (tunnel.dll, WireGuardTunnelService) aufgebaut hat: dieser
// schreibt, solange er laeuft, <Zustand>/tunnel/<Name>.adapter mit dem Endpunkt des Peers aus der
// Tunnel-Datei, dem letzten Handshake (Unix-Sekunden, 0 = keiner) und den Bytezaehlern.
using System.Net;

namespace Tunnel.Driver;

internal sealed class Adapter(string name)
{
    public Interface GetConfiguration()
    {
        var zustand = Environment.GetEnvironmentVariable("TALLAVIK_WINDOWS") is { Length: > 0 } z ? z : "/var/lib/tallavik-windows";
        var datei = Path.Combine(zustand, "tunnel", name + ".adapter");
        if (!File.Exists(datei)) throw new IOException($"Adapter {name} nicht gefunden.");
        var w = File.ReadAllLines(datei).Select(z => z.Split('=', 2)).Where(t => t.Length == 2).ToDictionary(t => t[0], t => t[1]);
        var handshake = long.Parse(w["handshake"]);
        return new Interface([new Peer(handshake == 0 ? DateTime.MinValue : DateTime.UnixEpoch.AddSeconds(handshake),
            IPEndPoint.TryParse(w["endpunkt"], out var e) ? e : null, ulong.Parse(w["rx"]), ulong.Parse(w["tx"]))]);
    }
}

internal sealed record Interface(Peer[] Peers);

internal sealed record Peer(DateTime LastHandshake, IPEndPoint? Endpoint, ulong RxBytes, ulong TxBytes);
