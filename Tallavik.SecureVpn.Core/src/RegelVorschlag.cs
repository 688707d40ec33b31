using System.Net;
using System.Net.Sockets;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Die Bedingungen einer Büroregel aus einem vollständigen Netzüberblick ableiten.
/// </summary>
/// <remarks>
/// Vorgeschlagen wird die Kennung des Netzes, nicht die IP-Adresse. Die IP ist
/// so persönlich wie die MAC und in keinem Heimnetz eine Besonderheit.
/// </remarks>
public static class RegelVorschlag
{
    /// <summary>
    /// Regel aus einem vollständigen Netzüberblick.
    /// </summary>
    /// <remarks>
    /// Vorgeschlagen werden die Netze und die DNS-Suffixe der Adapter mit Gateway.
    /// </remarks>
    public static RegelFelder AusNetz(NetzBild netz, DateTime heute)
    {
        // Only networks and DNS suffixes are filled; gateway MACs, SSIDs and the beacon stay
        // empty.
        return new RegelFelder
        {
            Name = $"Büro (übernommen {heute:dd.MM.yyyy})",
            Ipv4Netze = Netze(netz),
            DnsSuffixe = Suffixe(netz)
        };
    }

    /// <summary>Die Adapter mit Standardgateway - sie bestimmen das laufende Netz.</summary>
    private static IEnumerable<Adapter> MitGateway(NetzBild netz)
        => netz.Adapter.Where(a => a.Gateway != null);

    /// <summary>Die Netze der tragenden Adapter, aus Adresse und Präfix berechnet.</summary>
    public static List<string> Netze(NetzBild netz)
    {
        return MitGateway(netz).SelectMany(a => a.Ipv4).Select(NetzVon).Distinct().ToList();
    }

    /// <summary>Aus einer Adresse das Netz "a.b.c.0/p" errechnen.</summary>
    public static string NetzVon(Ipv4Adresse ip)
    {
        uint maske = ip.Praefix == 0 ? 0u : unchecked((uint)(-1 << (32 - ip.Praefix)));
        uint basis = Ipv4Netz.Zahl(ip.Adresse) & maske;
        byte[] data = { (byte)(basis >> 24), (byte)(basis >> 16), (byte)(basis >> 8), (byte)basis };
        return $"{new IPAddress(data)}/{ip.Praefix}";
    }

    /// <summary>Die Namensendungen der tragenden Adapter, getrennt und ohne Doppelte.</summary>
    public static List<string> Suffixe(NetzBild netz)
    {
        // Eine Endung, die auf mehreren Adaptern steht, käme sonst zweimal in die Bedingung.
        return MitGateway(netz)
            .Select(a => a.DnsSuffix?.Trim().TrimStart('.'))
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Die Hardwareadressen der Gateways, in Großbuchstaben wie die Prüfung sie baut.</summary>
    public static List<string> Macs(NetzBild netz)
    {
        return MitGateway(netz)
            .Select(a => a.GatewayMac)
            .Where(m => !string.IsNullOrEmpty(m))
            .Select(m => m!.ToUpperInvariant().Replace('-', ':'))
            .Distinct()
            .ToList();
    }

    /// <summary>Die WLAN-Namen der tragenden Adapter.</summary>
    public static List<string> Ssids(NetzBild netz)
        => MitGateway(netz).Select(a => a.Ssid).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).Distinct().ToList();

    /// <summary>Das erste private Gateway im laufenden Netz - oder <c>null</c>.</summary>
    public static string? Gateway(NetzBild netz)
    {
        // Only private gateways are considered, in adapter order; a public one yields null.
        return MitGateway(netz).Select(a => a.Gateway).FirstOrDefault(Netzadresse.IstPrivat)?.ToString();
    }

    /// <summary>Neue Eintragungen ergänzen; bereits vorhandene bleiben unverändert an ihrer Stelle.</summary>
    public static int Ergaenzen(List<string> liste, IEnumerable<string> neu)
    {
        var n = 0;
        foreach (string eintrag in neu)
        {
            // Comparison ignores case, and entries in the new set that repeat one another are also
            // added only once.
            if (liste.Contains(eintrag, StringComparer.OrdinalIgnoreCase)) continue;
            liste.Add(eintrag);
            n++;
        }
        // The number actually added; 0 when everything was already present.
        return n;
    }
}
