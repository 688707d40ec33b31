using System.Net;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class BueroErkennungTests
{
    /// <summary>Antwortet je Leuchtturm mit einem festen Stand; null heißt: die Abfrage wirft.</summary>
    sealed class Leuchttuerme(Func<Leuchtturm, LeuchtturmStand?> stand) : ILeuchtturmPruefer
    {
        public int Anfragen;

        public Task<LeuchtturmAntwort> PruefenAsync(Leuchtturm l, CancellationToken ct)
        {
            Anfragen++;
            // A null stand throws when called, not from the returned task.
            return stand(l) is { } s
                ? Task.FromResult(new LeuchtturmAntwort(s, "Zertifikat unbekannt"))
                : throw new IOException("Verbindung abgebrochen");
        }
    }

    static Adapter A(string name, string ip, string? suffix, bool gateway = true) =>
        new(name, [new Ipv4Adresse(IPAddress.Parse(ip), 24)], suffix, gateway ? IPAddress.Parse("10.1.2.1") : null, null, null);

    static BueroRegel Regel(string name, string leuchtturm) => new()
    {
        Name = name,
        Alle =
        {
            new Bedingung { Ipv4Netz = ["kaputt", "10.1.0.0/16"], DnsSuffix = [".Firma.DE"] },
            new Bedingung { Leuchtturm = new Leuchtturm { Adresse = leuchtturm } },
        },
    };

    static NetzBild Buero => new([A("wlan", "192.168.5.7", "home"), A("eth0", "10.1.2.3", "firma.de")]);

    [Theory]
    [InlineData("gemeinsam", Ort.Buero)]
    [InlineData("verteilt", Ort.Unterwegs)]
    [InlineData("ohneGateway", Ort.KeinNetz)]
    public async Task RegelGiltNurAnEinemAdapter(string fall, Ort erwartet)
    {
        // "verteilt" puts the suffix on one adapter and the address on another, which must not
        // match; without a gateway the result is KeinNetz.
        var netz = fall switch
        {
            "gemeinsam" => Buero,
            "verteilt" => new NetzBild([A("wlan", "192.168.5.7", "firma.de"), A("eth0", "10.1.2.3", null)]),
            _ => new NetzBild([A("eth0", "10.1.2.3", "firma.de", gateway: false)]),
        };
        var k = new Konfiguration { Buero = { Regeln = { Regel("HQ", "10.1.0.1") } } };
        var pruefer = new Leuchttuerme(_ => LeuchtturmStand.Passt);

        var e = await BueroErkennung.BestimmenAsync(k, netz, pruefer, default);

        Assert.Equal(erwartet, e.Ort);
        // Der Leuchtturm wird nur gefragt, wenn ein Adapter die übrigen Bedingungen erfüllt.
        Assert.Equal(erwartet == Ort.Buero ? 1 : 0, pruefer.Anfragen);
        if (erwartet == Ort.Buero) Assert.Equal("Regel 'HQ' ueber eth0", e.Begruendung);
    }

    /// <summary>
    /// The first rule whose beacon fits wins; if none fits, the reason is the first rule's failure
    /// and the warning names R2's foreign certificate.
    /// </summary>
    [Theory]
    [InlineData(LeuchtturmStand.Passt, LeuchtturmStand.KeinGeraet, Ort.Buero, "Regel 'R1' ueber eth0", null)]
    [InlineData(LeuchtturmStand.PortZu, LeuchtturmStand.Passt, Ort.Buero, "Regel 'R2' ueber eth0", null)]
    [InlineData(null, LeuchtturmStand.FremdesZertifikat, Ort.Unterwegs,
        "Regel 'R1': Leuchtturm 10.1.0.1 nicht erreichbar", "Büro-Netz erkannt (Regel 'R2'), aber der Leuchtturm 10.1.0.2 zeigt ein unbekanntes Zertifikat")]
    public async Task LeuchttuermeUndErsterFehlschlag(LeuchtturmStand? r1, LeuchtturmStand? r2, Ort ort, string grund, string? warnung)
    {
        // The spaces around R2's address are gone in the warning text.
        var k = new Konfiguration { Buero = { Regeln = { Regel("R1", "10.1.0.1"), Regel("R2", " 10.1.0.2 ") } } };
        var pruefer = new Leuchttuerme(l => l.AnzeigeAdresse() == "10.1.0.1" ? r1 : r2);

        var e = await BueroErkennung.BestimmenAsync(k, Buero, pruefer, default);

        Assert.Equal((ort, grund), (e.Ort, e.Begruendung));
        if (warnung is null) Assert.Null(e.Warnung);
        else Assert.StartsWith(warnung, e.Warnung);
    }
}
