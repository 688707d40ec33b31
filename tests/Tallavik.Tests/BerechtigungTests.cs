using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class BerechtigungTests
{
    /// <summary>
    /// null stands for a device without configuration; "gesperrt" only clears DarfSchalten, "auto"
    /// only sets the mode.
    /// </summary>
    static Konfiguration? Konfig(string? art) => art is null ? null : new Konfiguration
    {
        Modus = art == "auto" ? Modus.Auto : Modus.Standard,
        Benutzer = { DarfSchalten = art != "gesperrt" },
        LaufwerkeWiederherstellen = true,
    };

    /// <summary>
    /// Status needs no configuration; NeuVerbinden needs one but, unlike Ein and Aus, is allowed in
    /// auto mode.
    /// </summary>
    [Theory]
    [InlineData(PipeBefehl.Status, null, null)]
    [InlineData(PipeBefehl.NeuVerbinden, null, "nicht eingerichtet")]
    [InlineData(PipeBefehl.NeuVerbinden, "auto", null)]
    [InlineData(PipeBefehl.Ein, "auto", "Im automatischen Modus schaltet TALLAVIK Secure VPN selbst.")]
    [InlineData(PipeBefehl.Aus, "gesperrt", "Ein- und Ausschalten ist für dieses Gerät gesperrt.")]
    [InlineData(PipeBefehl.Aus, "standard", null)]
    public void Pruefen(PipeBefehl befehl, string? konfig, string? grund)
    {
        // Allowed exactly when no reason comes back.
        Assert.Equal((grund is null, grund), Berechtigung.Pruefen(befehl, Konfig(konfig)));
    }

    /// <summary>
    /// A locked licence beats a connected tunnel; no tunnel entry or a missing tunnel gives
    /// Support; a login page gives Anmeldung only when Eilig, otherwise Aus.
    /// </summary>
    [Theory]
    [InlineData(true, "standard", "frei", "an", "laeuft", "Verbunden", false, TrayZustand.Support)]
    [InlineData(false, "standard", "frei", null, null, "", false, TrayZustand.Support)]
    [InlineData(false, "standard", "anmeldeseite", "an", "aus", "", true, TrayZustand.Anmeldung)]
    [InlineData(false, "standard", "anmeldeseite", "aus", "aus", "", false, TrayZustand.Aus)]
    [InlineData(false, "auto", "ungeprueft", "aus", "aus", "", false, TrayZustand.Buero)]
    [InlineData(false, "standard", "frei", "an", "fehlt", "", false, TrayZustand.Support)]
    [InlineData(false, "standard", "frei", "an", "laeuft", "Verbunden", false, TrayZustand.Verbunden)]
    [InlineData(false, "standard", "frei", "an", "laeuft", "Verbindung wird aufgebaut", false, TrayZustand.Aufbau)]
    [InlineData(false, "auto", "keininternet", "an", "aus", "", true, TrayZustand.Aufbau)]
    [InlineData(false, "standard", "frei", "an", "aus", "Störung: VPN getrennt", false, TrayZustand.Stoerung)]
    public void ZustandAus(bool gesperrt, string modus, string internet, string? soll, string? ist, string anzeige,
        bool eilig, TrayZustand erwartet)
    {
        var s = new StatusDatei
        {
            LizenzGesperrt = gesperrt, Modus = modus, Ort = "buero", Internet = internet, Anzeige = anzeige, Eilig = eilig,
        };
        // Without a target state the status has no tunnel at all.
        if (soll is not null) s.Tunnel.Add(new TunnelStatus { Soll = soll, Ist = ist! });
        Assert.Equal(erwartet, Berechtigung.ZustandAus(s));
    }

    [Fact]
    public void TrayStatusAusDerStatusdatei()
    {
        var s = new StatusDatei
        {
            Anzeige = "Verbunden", Internet = "frei",
            Tunnel = { new TunnelStatus { Soll = "an", Ist = "laeuft", HandshakeAlterSek = 12, RxBytes = 7 } },
            TestBis = DateTimeOffset.Now.AddDays(3.5),
        };

        var t = Berechtigung.TrayStatusAus(s, Konfig("standard"));
        Assert.Equal((TrayZustand.Verbunden, true, true, 12, 7ul, true),
            (t.Zustand, t.DarfSchalten, t.TunnelAn, t.HandshakeAlterSek, t.RxBytes, t.LaufwerkeWiederherstellen));
        // 3.5 days remaining show as 4: partial days round up.
        Assert.StartsWith("Testversion: noch 4 Tage (bis ", t.LizenzHinweis);

        // Eine Lizenzwarnung geht dem Testhinweis vor; ohne Konfiguration darf niemand schalten.
        s.LizenzWarnung = true;
        s.Lizenz = "Lizenz läuft bald ab";
        t = Berechtigung.TrayStatusAus(s, null);
        Assert.Equal(("Lizenz läuft bald ab", false), (t.LizenzHinweis, t.DarfSchalten));
    }

    /// <summary>
    /// An expired trial gives no hint; 0.2 days left reads as 1 day, 1.2 as 2.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(-1.0, null)]
    [InlineData(0.2, "Testversion: noch 1 Tag (bis 01.03.2025)")]
    [InlineData(1.2, "Testversion: noch 2 Tage (bis 02.03.2025)")]
    public void TestHinweis(double? tage, string? erwartet)
    {
        var jetzt = new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal(erwartet, Berechtigung.TestHinweis(tage is { } t ? jetzt.AddDays(t) : null, jetzt));
    }
}
