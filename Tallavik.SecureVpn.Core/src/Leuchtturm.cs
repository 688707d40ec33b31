using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Ein Gerät im Büro mit HTTPS (meist die Firewall). Es gilt, wenn sein Zertifikat zu einem der
/// gespeicherten Merkmale passt: Schlüssel, Name oder alter Zertifikats-Fingerabdruck.
/// </summary>
public sealed class Leuchtturm
{
    /// <summary>So, wie der Anwender sie eingegeben hat: IP oder Name, mit oder ohne Port.</summary>
    public string Adresse { get; set; } = "";
    /// <summary>Der Name im Zertifikat; zählt nur bei einem vertrauenswürdigen Zertifikat.</summary>
    public string? Name { get; set; }
    /// <summary>SHA-256 der öffentlichen Schlüssel (SPKI).</summary>
    public List<string> Schluessel { get; set; } = new();
    /// <summary>SHA-256 des ganzen Zertifikats, aus älteren Konfigurationen.</summary>
    public string? ZertifikatSha256 { get; set; }

    /// <summary>Ist etwas gespeichert, woran der Leuchtturm erkannt wird?</summary>
    [JsonIgnore]
    public bool HatMerkmal => !string.IsNullOrWhiteSpace(Name)
                              || Schluessel.Any(s => !string.IsNullOrWhiteSpace(s))
                              || !string.IsNullOrWhiteSpace(ZertifikatSha256);

    public string AnzeigeAdresse() => (Adresse ?? "").Trim();
}

public static class LeuchtturmAdresse
{
    /// <summary>
    /// "host", "host:port" oder "[ipv6]:port" in Host und Port; ohne Port 443, denn der
    /// Leuchtturm ist ein HTTPS-Gerät. null bei einer ungültigen Adresse.
    /// </summary>
    public static (string Host, int Port)? Zerlegen(string adresse)
    {
        var a = adresse.Trim();
        string host;
        var port = 443;
        if (a.StartsWith('['))
        {
            var zu = a.IndexOf(']');
            if (zu < 0) return null;
            host = a[1..zu];
            var rest = a[(zu + 1)..];
            if (rest.Length > 0 && (!rest.StartsWith(':') || !int.TryParse(rest[1..], out port))) return null;
            if (!IPAddress.TryParse(host, out var v6) || v6.AddressFamily != AddressFamily.InterNetworkV6) return null;
        }
        else
        {
            var teile = a.Split(':');
            if (teile.Length > 2) return IPAddress.TryParse(a, out _) ? (a, 443) : null;
            host = teile[0];
            if (teile.Length == 2 && !int.TryParse(teile[1], out port)) return null;
            var istIp = host.All(c => char.IsAsciiDigit(c) || c == '.');
            if (istIp ? !IPAddress.TryParse(host, out _) || host.Count(c => c == '.') != 3 : !NameGueltig(host)) return null;
        }
        return port is >= 1 and <= 65535 ? (host, port) : null;
    }

    /// <summary>DNS-Name: Teile aus Buchstaben, Ziffern und Bindestrich, nicht am Rand.</summary>
    private static bool NameGueltig(string host)
        => host.Length is > 0 and <= 253 && host.TrimEnd('.').Split('.').All(t =>
            t.Length is > 0 and <= 63 && t[0] != '-' && t[^1] != '-'
            && t.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
}

public static class Netzadresse
{
    /// <summary>
    /// Nur von innen erreichbar: private Netze (10/8, 172.16/12, 192.168/16), Link-Local und die
    /// eigene Maschine; bei IPv6 fc00::/7, fe80::/10 und ::1.
    /// </summary>
    public static bool IstPrivat(IPAddress? ip)
    {
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
        var b = ip.GetAddressBytes();
        return b[0] == 10
               || (b[0] == 172 && (b[1] & 0xF0) == 16)
               || (b[0] == 192 && b[1] == 168)
               || (b[0] == 169 && b[1] == 254);
    }
}
