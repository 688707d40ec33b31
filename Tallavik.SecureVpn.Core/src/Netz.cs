using System.Net;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Momentaufnahme aller Netzwerke.
/// </summary>
public sealed record NetzBild(IReadOnlyList<Adapter> Adapter)
{
    /// <summary>Hat das Gerät überhaupt ein Netz?</summary>
    public bool HatNetz => Adapter.Any(a => a.Ipv4.Count > 0 && a.Gateway != null);

    /// <summary>Ein-Zeiler fürs Protokoll: alle Adapter, übersichtlich.</summary>
    public string Kurz()
    {
        // Adapters without IPv4 addresses still appear, as "Name=" with nothing after the equals
        // sign.
        var aktiv = Adapter
            .Select(a => $"{a.Name}=" +
                         $"{string.Join("|", a.Ipv4.Select(i => i.ToString()))}" +
                         $"{(a.DnsSuffix is { Length: > 0 } d ? "/" + d : "")}" +
                         $"{(a.Ssid is { Length: > 0 } w ? $" WLAN '{w}'" : "")}");
        return Adapter.Count == 0 ? "kein Netz" : string.Join(", ", aktiv);
    }
}

/// <summary>Ein Netzwerkadapter mit allem, was die Ortserkennung an Indizien braucht.</summary>
public sealed record Adapter(
    string Name,
    IReadOnlyList<Ipv4Adresse> Ipv4,
    string? DnsSuffix,
    IPAddress? Gateway,
    string? GatewayMac,
    string? Ssid);

/// <summary>Eine IPv4-Adresse mit Netzpräfix (z. B. 192.168.178.20/24).</summary>
public sealed record Ipv4Adresse(IPAddress Adresse, int Praefix)
{
    public override string ToString() => $"{Adresse}/{Praefix}";
}

/// <summary>Ein IPv4-Netz (Basisadresse + Präfixlänge), für die IP-Bereich-Erkennung.</summary>
public readonly record struct Ipv4Netz(uint Basis, int Praefix)
{
    /// <summary>„192.168.178.0/24" → Netz; false bei ungültiger Angabe.</summary>
    public static bool TryParse(string s, out Ipv4Netz netz)
    {
        netz = default;
        var teile = s.Trim().Split('/');
        // Split always yields at least one part, so only the upper bound matters; "a/b/c" is
        // rejected here.
        if (teile.Length is < 1 or > 2 ||
            !IPAddress.TryParse(teile[0], out var ip) ||
            ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }
        var praefix = 32;
        if (teile.Length == 2 && (!int.TryParse(teile[1], out praefix) || praefix is < 0 or > 32))
        {
            return false;
        }
        netz = new Ipv4Netz(Zahl(ip) & Maske(praefix), praefix);
        return true;
    }

    /// <summary>Liegt diese Adresse in diesem Netz?</summary>
    public bool Enthaelt(IPAddress ip) =>
        ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
        (Zahl(ip) & Maske(Praefix)) == Basis;

    /// <summary>IPv4 als vorzeichenlose Zahl (für Maskierung).</summary>
    public static uint Zahl(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    /// <summary>
    /// Shifting a uint by 32 keeps only the low five bits of the count and shifts by 0, so /0 needs
    /// its own case.
    /// </summary>
    private static uint Maske(int praefix) =>
        praefix == 0 ? 0 : 0xFFFFFFFFu << (32 - praefix);
}
