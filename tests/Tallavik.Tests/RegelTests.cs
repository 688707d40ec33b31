using System.Net;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class RegelTests
{
    /// <summary>
    /// Builds a single-address adapter named "a"; a null gateway stays null.
    /// </summary>
    static Adapter A(string ip, int praefix, string? suffix, string? gateway, string? mac = null, string? ssid = null) =>
        new("a", [new Ipv4Adresse(IPAddress.Parse(ip), praefix)], suffix, gateway is null ? null : IPAddress.Parse(gateway), mac, ssid);

    [Fact]
    public void VorschlagAusDemNetz()
    {
        var netz = new NetzBild([
            A("192.168.178.20", 24, " .Firma.de", "203.0.113.1", "aa-bb-cc-00-11-22", "Buero"),
            A("10.1.2.3", 16, "firma.DE", "10.1.0.1"),
            A("172.16.0.5", 12, "vpn.firma.de", null),
        ]);

        // The date enters the suggested name as dd.MM.yyyy.
        var f = RegelVorschlag.AusNetz(netz, new DateTime(2025, 3, 1));

        Assert.Equal("Büro (übernommen 01.03.2025)", f.Name);
        Assert.Equal(["192.168.178.0/24", "10.1.0.0/16"], f.Ipv4Netze);
        // " .Firma.de" loses its blank and leading dot; "firma.DE" counts as the same suffix, so
        // the first spelling is kept.
        Assert.Equal(["Firma.de"], f.DnsSuffixe);
        Assert.Empty(f.GatewayMacs);
        // MACs are upper-cased with colons as separators.
        Assert.Equal(["AA:BB:CC:00:11:22"], RegelVorschlag.Macs(netz));
        Assert.Equal("10.1.0.1", RegelVorschlag.Gateway(netz));
    }

    [Fact]
    public void FelderAusRegelUndZurueck()
    {
        var regel = new BueroRegel
        {
            Name = " HQ ",
            Alle =
            {
                new Bedingung { Ipv4Netz = ["10.1.0.0/16"], Ssid = ["Buero"] },
                new Bedingung { Ipv4Netz = [" 10.2.0.0/16", "", "10.1.0.0/16"], Leuchtturm = new Leuchtturm
                {
                    Adresse = " fw.firma.de ", Name = " ", Schluessel = ["ab:cd", "ABCD", " "],
                } },
            },
        };

        // The round trip splits conditions into one per kind: merged networks, the SSID and the
        // beacon.
        var r = RegelFelder.Aus(regel).AlsRegel();

        Assert.Equal("HQ", r.Name);
        Assert.Equal(3, r.Alle.Count);
        // Blanks and duplicates are dropped and the networks are trimmed.
        Assert.Equal(["10.1.0.0/16", "10.2.0.0/16"], r.Alle[0].Ipv4Netz!);
        Assert.Equal(["Buero"], r.Alle[1].Ssid!);
        var l = r.Alle[2].Leuchtturm!;
        // A blank name becomes null; "ab:cd" and "ABCD" collapse into one key, blanks are dropped.
        Assert.Equal(("fw.firma.de", null, "ABCD"), (l.Adresse, l.Name, Assert.Single(l.Schluessel)));
    }

    [Theory]
    [InlineData("192.168.178.0/24", "", "", false, 2)]
    [InlineData("10.1.0.0/16", "", "Gast", true, 0)]
    [InlineData("", "", "Gast", false, 1)]
    public void Hinweise(string netz, string suffix, string ssid, bool leuchtturm, int anzahl)
    {
        var f = new RegelFelder();
        if (netz.Length > 0) f.Ipv4Netze.Add(netz);
        if (suffix.Length > 0) f.DnsSuffixe.Add(suffix);
        if (ssid.Length > 0) f.Ssids.Add(ssid);
        if (leuchtturm) f.LeuchtturmAdresseSetzen("10.1.0.1");
        Assert.Equal(anzahl, f.Hinweise().Count);
    }
}
