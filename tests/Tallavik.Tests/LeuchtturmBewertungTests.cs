using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class LeuchtturmBewertungTests
{
    /// <summary>Ein selbst signiertes Zertifikat wie das einer Firewall, abgelaufen Ende 2024.</summary>
    static readonly ZertInfo Zert = Erstellen();

    static ZertInfo Erstellen()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=fw.kunde.de", ec, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("*.kunde.de");
        san.AddDnsName("fw.kunde.de");
        req.CertificateExtensions.Add(san.Build());
        using var c = req.CreateSelfSigned(new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero),
            new DateTimeOffset(2024, 12, 31, 12, 0, 0, TimeSpan.Zero));
        return ZertInfo.Aus(c, vertrauenswuerdig: false);
    }

    [Fact]
    public void ZertInfoAusZertifikat()
    {
        Assert.Equal(["*.kunde.de", "fw.kunde.de"], Zert.Namen);
        Assert.True(Zert.SelbstSigniert);
        // Both normalize to 64 hex digits, that is 32 bytes.
        Assert.Equal((64, 64), (Hex.Normal(Zert.Schluessel).Length, Hex.Normal(Zert.Fingerabdruck).Length));
        Assert.Equal("Selbst signiertes Zertifikat für *.kunde.de, abgelaufen am 31.12.2024.",
            Zert.Beschreibung(new DateTime(2025, 6, 1)));
        Assert.StartsWith("Gültiges Zertifikat für *.kunde.de (fw.kunde.de, bis ",
            (Zert with { Vertrauenswuerdig = true }).Beschreibung(new DateTime(2025, 6, 1)));
    }

    /// <summary>
    /// A blank key is no pin; a name needs a trusted certificate; the wildcard covers exactly one
    /// label, so a.fw.kunde.de and .kunde.de fail.
    /// </summary>
    [Theory]
    [InlineData("schluessel", false, true)]
    [InlineData("zertifikat", false, true)]
    [InlineData("leer", true, false)]
    [InlineData("fw.kunde.de", false, false)]
    [InlineData("fw.kunde.de", true, true)]
    [InlineData("x.kunde.de", true, true)]
    [InlineData("a.fw.kunde.de", true, false)]
    [InlineData(".kunde.de", true, false)]
    public void Passt(string merkmal, bool vertraut, bool erwartet)
    {
        var l = new Leuchtturm { Adresse = "192.168.10.1" };
        // Gespeicherte Werte zählen in jeder Schreibweise.
        if (merkmal == "schluessel") l.Schluessel.Add(BitConverter.ToString(Convert.FromHexString(Zert.Schluessel)).ToLowerInvariant());
        else if (merkmal == "zertifikat") l.ZertifikatSha256 = Zert.Fingerabdruck.ToLowerInvariant();
        else if (merkmal == "leer") l.Schluessel.Add(" ");
        else l.Name = merkmal;
        Assert.Equal(erwartet, LeuchtturmBewertung.Passt(l, Zert with { Vertrauenswuerdig = vertraut }));
    }

    [Theory]
    [InlineData(" x.kunde.de:8443 ", true, "x.kunde.de")]
    [InlineData("192.168.10.1", true, "fw.kunde.de")]
    [InlineData("fw.kunde.de", false, null)]
    public void Vorschlag(string eingabe, bool vertraut, string? name)
    {
        var z = Zert with { Vertrauenswuerdig = vertraut };
        var l = LeuchtturmBewertung.Vorschlag(eingabe, z);
        Assert.Equal((eingabe.Trim(), name, z.Schluessel), (l.Adresse, l.Name, Assert.Single(l.Schluessel)));
        Assert.True(LeuchtturmBewertung.Passt(l, z));
    }

    [Theory]
    [InlineData("ab:cd", "ABCD")]
    [InlineData("00:11:22:33:44:55:66:77:88:99:aa:bb:cc:dd:ee:ff:01", "00112233…DDEEFF01")]
    public void HexKurz(string wert, string erwartet) => Assert.Equal(erwartet, Hex.Kurz(wert));
}
